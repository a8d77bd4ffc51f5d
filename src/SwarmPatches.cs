/*
 * Filling a lobby's slots with bots, the local-test clients, and keeping big matches moving.
 * Open slots show up to Plugin.Cap. On a local-test client the draw wait is skipped and the
 * victory menu goes straight back to the lobby, where the client readies again; in local test
 * mode the map's pickups are revealed at start, since bots never throw the snowball that would.
 * Spawn indexes past the map's points wrap around, so players share points, and with more than
 * four players the host's weapon spawners respawn faster when FasterWeaponRespawn is on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BigLobby;

internal static class SwarmPatches
{
    /// <summary>
    /// The 4 that OpenSlot.Update compares the player count with becomes the cap.
    /// </summary>
    internal static IEnumerable<CodeInstruction> OpenSlotUpdate_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        int patched = 0;
        foreach (var ins in il)
        {
            if (ins.opcode != OpCodes.Ldc_I4_4)
                continue;
            ins.opcode = OpCodes.Call;
            ins.operand = Patches.CapGetter;
            patched++;
        }
        Patches.Report("open slots", patched, 1);
        return il;
    }

    /// <summary>
    /// A false return skips MoveNext, which then reports the coroutine finished.
    /// </summary>
    internal static bool WaitForDrawMoveNext_Prefix() => !LocalTest.Client;

    internal static void SpawnPlayer_Prefix(PlayerManager __instance, ref int spawnIndex)
    {
        try
        {
            // Index 9 on a map of 6 points uses point 3.
            var points = SpawnPatches.Current(__instance);
            if (points != null && points.Length > 0)
                spawnIndex %= points.Length;
        }
        catch (System.Exception ex) { Plugin.Log.LogError("SpawnPlayer prefix: " + ex); }
    }

    internal static void SpawnerStart_Postfix(Spawner __instance)
    {
        try
        {
            if (!Plugin.FasterWeaponsCfg.Value || !FishNet.InstanceFinder.IsServer || SteamLobby.Instance == null)
                return;
            int players = SteamLobby.Instance.players.Count;
            if (players <= 4)
                return;
            // 8 players halve the delay, 6 make it two thirds.
            RespawnTime(__instance) *= 4f / players;
            Plugin.Log.LogInfo($"Weapon respawn for {players} players: {RespawnTime(__instance):0.##} s");
        }
        catch (System.Exception ex) { Plugin.Log.LogError("Spawner.Start postfix: " + ex); }
    }

    internal static void ItemSpawnerStart_Postfix(ItemSpawner __instance)
    {
        if (!LocalTest.On)
            return;
        try
        {
            if (Weapon(__instance) != null)
                Weapon(__instance).SetActive(true);
        }
        catch (System.Exception ex) { Plugin.Log.LogError("ItemSpawner.Start postfix: " + ex); }
    }

    internal static void VictoryMenuStart_Postfix(VictoryMenu __instance)
    {
        if (!LocalTest.Client)
            return;
        try
        {
            __instance.ReturnToLobby();
            Plugin.Log.LogInfo("Local test client: back to the lobby");
        }
        catch (System.Exception ex) { Plugin.Log.LogError("VictoryMenu.Start postfix: " + ex); }
    }

    private static readonly AccessTools.FieldRef<Spawner, float> RespawnTime =
        AccessTools.FieldRefAccess<Spawner, float>("respawnTime");
    private static readonly AccessTools.FieldRef<ItemSpawner, GameObject> Weapon =
        AccessTools.FieldRefAccess<ItemSpawner, GameObject>("weapon");
}
