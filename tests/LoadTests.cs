/*
 * Checks what the plugin reports when it loads: in this process from the cfg Game writes, and in
 * the example program started with and without a cfg and with the host argument.
 */
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingAppliesEveryPatch()
    {
        Assert.Contains("BigLobby 1.7.1 loaded: all 37 patches applied, max players 12", Game.Log);
        Assert.DoesNotContain("Could not patch", Game.Log);
        Assert.DoesNotContain("The game may have updated", Game.Log);
    }

    [Fact]
    public void SettingsAreReadFromTheCfgAndClampedToTheirRanges()
    {
        // MaxPlayers 20 -> 12, TeamCount 1 -> 2, HuntAfterSeconds 900 -> 600; "yes" is no bool
        Assert.Equal("12,2,True,False,600,3,True,False", Game.Loaded);
    }

    [Fact]
    public void TheExampleStartsThePluginWithTheGamesArguments()
    {
        // With no cfg the default of 8 players shows; the host argument brings the patch count
        // from 37 to 50.
        Assert.Contains("loaded: all 37 patches applied, max players 8", Game.Run("Example", null));
        Assert.Contains("max players 12", Game.Run("Example", "[General]\nMaxPlayers = 20\n"));
        var host = Game.Run("Example", null, "-biglobby-host");
        Assert.Contains("loaded: all 50 patches applied", host);
        Assert.Contains("Local test: Steam check in OnStartClient patched", host);
    }
}
