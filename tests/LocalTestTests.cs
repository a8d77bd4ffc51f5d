/*
 * Runs the LocalRun program three times: with the host flag, with the client flag, and with
 * neither. Each test checks its printed lines by substring. The no-flag case pins the game's own
 * behaviour, so any change in the flagged paths must leave that output untouched.
 */
using Xunit;

// LocalTest reads its flags once from the command line, so each case runs in a process of its own.
public class LocalTestTests
{
    [Fact]
    public void HostRunsOnATugboatOnThisMachine()
    {
        var output = Game.Run("LocalRun", null, "-biglobby-host");
        // The host flag replaces the Steam transport with a Tugboat on loopback port 7790 for 8
        // clients, and FishySteamworks is left disabled.
        Assert.Contains("transport=Tugboat,127.0.0.1:7790,8 fishy=False", output);
        Assert.Contains("steam=True,True,True valid=True", output);
        Assert.Contains("server=True,True", output);
        var addresses = output.Split('\n').Single(l => l.StartsWith("addresses="));
        // Ranges cut the "expected=" and "addresses=" prefixes off the two space-separated halves,
        // so the remainders must match character for character.
        Assert.Equal(addresses.Split(' ')[1]["expected=".Length..], addresses.Split(' ')[0]["addresses=".Length..]);
        // pickups show at start, since bots don't throw the snowball
        Assert.Contains("pickup=True", output);
    }

    [Fact]
    public void ClientJoinsReadiesAndSkipsTheWaits()
    {
        var output = Game.Run("LocalRun", null, "-biglobby-client");
        // The client's AFK counter must still read 0 after the roughly 20 seconds of frames.
        Assert.Contains("client=True,True,True afk=0", output);
        Assert.Contains("drawWaits=False pickup=True backInLobby=True", output);
    }

    [Fact]
    public void WithoutAFlagTheGameRunsAsItsOwnCode()
    {
        var output = Game.Run("LocalRun", null);
        Assert.Contains("settings=8,2,False,True,90,0,False,False", output);
        Assert.Contains("transport=FishySteamworks,localhost:,4095 fishy=True", output);
        Assert.Contains("steam=True,True,True valid=False", output);
        // The connection call succeeds, but InstanceFinder.IsServer stays false without the flag.
        Assert.Contains("server=True,False", output);
        Assert.Contains("client=False,False,False afk=20", output);
        Assert.Contains("drawWaits=True pickup=False backInLobby=False", output);
    }
}
