/*
 * Checks the open-slot marker, spawn-index wrapping and weapon respawn time against the lobby
 * size, the host role and the settings. Each test starts from New(), and the Spawner helper reads
 * the lobby and the settings only when Start runs, so each new spawner shows the current state.
 */
using BigLobby;
using UnityEngine;
using Xunit;
using static Game;

public class SwarmTests
{
    [Fact]
    public void OpenSlotsShowUpToTheCap()
    {
        New();
        // The patch writes this line to the log while New() sets things up.
        Assert.Contains("Patched open slots (1 spot)", Log);
        var lobby = Lobby(5);
        var slot = Make<OpenSlot>();
        slot.marker = Go("Open");
        slot.Update();
        Assert.True(slot.marker.activeSelf);
        // Three entries are duplicated, which pushes the list past the cap, so the marker hides.
        lobby.players.AddRange(lobby.players.Take(3));
        slot.Update();
        Assert.False(slot.marker.activeSelf);
    }

    [Fact]
    public void SpawnIndexesPastTheMapsPointsWrapAround()
    {
        New();
        Players(0, 1);
        var manager = Make<PlayerManager>();
        manager.CurrentSpawnPoints = Enumerable.Range(0, 6).Select(i => Make<SpawnPoint>(x: i)).ToArray();
        // Index 9 over six points wraps to 9 % 6 = 3, which is the point at x 3.
        manager.SpawnPlayer(0, 9);
        Assert.Equal(3f, ClientInstance.playerInstances[0].transform.position.x);
    }

    /// <summary>
    /// Start reads the respawn time once, so each check needs a fresh spawner.
    /// </summary>
    private static Spawner Spawner()
    {
        var spawner = Make<Spawner>();
        spawner.weapon = Go("Weapon");
        spawner.Start();
        return spawner;
    }

    [Fact]
    public void WeaponsRespawnFasterOnTheHostWithMoreThanFourPlayers()
    {
        New();
        var lobby = Lobby(8);
        // Off the host, the time stays 10 seconds. As host with eight players it halves to 5, and
        // the weapon is back after 5 seconds. Turning the setting off or dropping to four players
        // gives 10 again.
        Assert.Equal(10f, Spawner().respawnTime);
        Network(host: true);
        var fast = Spawner();
        Assert.Equal(5f, fast.respawnTime);
        fast.WeaponTaken();
        Frames.Step(5f);
        Assert.True(fast.weapon.activeSelf);
        Plugin.FasterWeaponsCfg.Value = false;
        Assert.Equal(10f, Spawner().respawnTime);
        Plugin.FasterWeaponsCfg.Value = true;
        lobby.players.RemoveRange(4, 4);
        Assert.Equal(10f, Spawner().respawnTime);
    }
}
