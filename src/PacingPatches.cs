/*
 * Runs on the server only, from a GameManager update postfix and a StartGame prefix. The update
 * postfix watches the take generation counter. A change marks a new take and, if this class forced
 * outlines on, restores them to the lobby toggle's state. Otherwise, once a take in a lobby of
 * more than four players has lasted HuntAfterCfg seconds outside the menus, it turns enemy
 * outlines on. The start prefix sets the round score needed to win from TakesToWinCfg when that
 * value is positive.
 */
using HarmonyLib;
using UnityEngine;

namespace BigLobby;

// Round pacing for very large lobbies.
//   - The take wins needed per map is set from the config when a game starts.
//   - After a take has run for a while with no winner in a lobby of more than 4,
//     enemy outlines go on and are reset on the next take.
internal static class PacingPatches
{
    /// <summary>
    /// uint.MaxValue makes the first update count as a new take, so takeStart is set before any
    /// timing starts.
    /// </summary>
    private static uint lastGen = uint.MaxValue;
    private static float takeStart;
    private static bool hunting;
    private static readonly AccessTools.FieldRef<GameManager, uint> Generation =
        AccessTools.FieldRefAccess<GameManager, uint>("currentTakeGeneration");
    private static readonly AccessTools.FieldRef<GameManager, bool> Outlines =
        AccessTools.FieldRefAccess<GameManager, bool>("EnemyOutlinesEnabled");

    internal static void GameManagerUpdate_Postfix(GameManager __instance)
    {
        try
        {
            if (!FishNet.InstanceFinder.IsServer) return;
            var gen = Generation(__instance);
            if (gen != lastGen)
            {
                lastGen = gen;
                takeStart = Time.time;
                // Outlines are restored only if this class turned them on, so a host's own setting
                // is otherwise left alone.
                if (hunting)
                {
                    hunting = false;
                    var keep = SteamLobby.Instance != null && SteamLobby.Instance.enemyOutlineToggle != null &&
                               SteamLobby.Instance.enemyOutlineToggle.isOn;
                    SetOutlines(__instance, keep);
                }
                return;
            }
            var after = Plugin.HuntAfterCfg.Value;
            // A value of 0 or less turns this off, and outlines that are already on are left as
            // they are.
            if (after <= 0 || hunting || Outlines(__instance)) return;
            if (SteamLobby.Instance == null || SteamLobby.Instance.players.Count <= 4) return;
            if (PauseManager.Instance != null && (PauseManager.Instance.inMainMenu || PauseManager.Instance.inVictoryMenu)) return;
            // For example, with HuntAfterCfg at 90 and a take starting at Time.time 100, outlines
            // turn on at the first update from 190.
            if (Time.time - takeStart < after) return;
            hunting = true;
            SetOutlines(__instance, true);
            Plugin.Log.LogInfo($"Hunt: take ran {after}s, enemy outlines on until the next take");
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"Hunt timer: {ex}"); }
    }

    /// <summary>
    /// Sets the value through the generated sync setter by name, passing the new value and true,
    /// rather than writing the field directly.
    /// </summary>
    private static void SetOutlines(GameManager gm, bool on) =>
        Traverse.Create(gm).Method("sync___set_value_EnemyOutlinesEnabled", [typeof(bool), typeof(bool)]).GetValue(on, true);

    internal static void StartGame_Prefix()
    {
        try
        {
            var n = Plugin.TakesToWinCfg.Value;
            // Clients, a missing ScoreManager and non-positive values all leave the game's own
            // setting unchanged.
            if (n > 0 && ScoreManager.Instance != null && FishNet.InstanceFinder.IsServer)
            {
                ScoreManager.Instance.RoundScoreRequiredToWin = n;
                Plugin.Log.LogInfo($"Take wins needed per map: {n}");
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"StartGame prefix: {ex}"); }
    }
}
