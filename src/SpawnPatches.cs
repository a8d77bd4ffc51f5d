/*
 * A Harmony postfix runs after PlayerManager picks its active spawn points and, when the Steam
 * lobby holds more than four players and more players than points, merges in the map's 4v4 and
 * then 1v1 points. It writes the merged array back through a field reference, and logs the change
 * once per scene and player count.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BigLobby
{
    // When more than four players are in the lobby and the current spawn points are too few,
    // the map's 4v4 and 1v1 spawn points are added to them.
    internal static class SpawnPatches
    {
        internal static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Current =
            AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("CurrentSpawnPoints");
        private static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Small =
            AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("SpawnPoint1v1");
        private static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Big =
            AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("SpawnPoint4v4");

        private static string lastLogged;

        internal static void SetActiveSpawnPoints_Postfix(PlayerManager __instance)
        {
            try
            {
                if (SteamLobby.Instance == null) return;

                int players = SteamLobby.Instance.players.Count;
                // A null array is treated as empty so the length checks below still work.
                SpawnPoint[] current = Current(__instance) ?? Array.Empty<SpawnPoint>();
                if (players <= current.Length || players <= 4) return;

                // Points closer than two units to one already kept are skipped.
                var keep = new List<SpawnPoint>(current.Where(p => p != null));
                // The 4v4 points come first, so when a 4v4 point and a 1v1 point are close
                // together, the 4v4 one is kept.
                foreach (SpawnPoint p in (Big(__instance) ?? Array.Empty<SpawnPoint>())
                         .Concat(Small(__instance) ?? Array.Empty<SpawnPoint>()))
                {
                    if (p == null || keep.Contains(p)) continue;
                    // The squared distance is compared with 4 so no square root is needed. For
                    // example, an offset of (1, 1, 0) gives 2, so that point is skipped.
                    if (keep.Any(m => (m.transform.position - p.transform.position).sqrMagnitude < 4f)) continue;
                    keep.Add(p);
                }
                // If no point was added, the game's array is left as it is.
                if (keep.Count <= current.Length) return;

                Current(__instance) = keep.ToArray();

                // The key joins the scene name and the player count, so a change in either one
                // logs again.
                string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "/" + players;
                if (scene != lastLogged)
                {
                    lastLogged = scene;
                    Plugin.Log.LogInfo($"Spawns on {scene.Split('/')[0]}: {current.Length} -> {keep.Count} points for {players} players" +
                        (keep.Count < players ? " (map has fewer spots than players, some will share)" : ""));
                }
            }
            catch (Exception e) { Plugin.Log.LogError("SetActiveSpawnPoints postfix: " + e); }
        }
    }
}
