/*
 * Scales the leaderboard's cell parent on start so that more than four visible entries take the
 * space of four.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BigLobby;

/// <summary>
/// Scales the end-of-match leaderboard down when it shows more than four players, so it keeps its original size.
/// </summary>
internal static class VictoryPatches
{
    internal static void Start_Postfix(VictoryMenuUI __instance)
    {
        try
        {
            var parent = CellParent(__instance);
            if (parent == null)
                return;

            // Only active children are counted, so hidden cells do not shrink the board.
            int visible = 0;
            foreach (Transform child in parent.transform)
            {
                if (child.gameObject.activeSelf)
                    visible++;
            }

            if (visible <= 4)
                return;

            // Six visible cells give 4/6, about 0.67, which multiplies the current scale.
            float scale = 4f / visible;
            parent.transform.localScale *= scale;
            Plugin.Log.LogInfo($"End-of-match leaderboard: {visible} players, scaled to {scale:0.00} to fit");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("VictoryMenuUI.Start postfix: " + ex);
        }
    }

    private static readonly AccessTools.FieldRef<VictoryMenuUI, GameObject> CellParent =
        AccessTools.FieldRefAccess<VictoryMenuUI, GameObject>("cellParent");
}
