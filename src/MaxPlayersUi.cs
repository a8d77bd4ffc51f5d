/*
 * Rebuilds the host's Max Players dropdowns so they list every player count from 2 to Plugin.Cap,
 * and keeps their selection matching SteamLobby.maxPlayers. ExtendAll finds the dropdowns, stores
 * them in a shared array and refills their options. SetMaxPlayers_Postfix updates only the
 * dropdowns found by the latest ExtendAll. Option index i always stands for i + 2 players.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

namespace BigLobby;

// Extends the Max Players dropdowns to offer every count from 2 up to the mod's cap.
internal static class MaxPlayersUi
{
    /// <summary>
    /// Starts empty, so the postfix does nothing until ExtendAll has run.
    /// </summary>
    private static TMP_Dropdown[] menus = [];

    // Dropdowns wired to SteamLobby.SetMaxPlayers are the host's Max Players setting.
    private static bool CallsSetMaxPlayers(TMP_Dropdown dd)
    {
        // Only persistent listeners are inspected; listeners added from code at runtime are not
        // seen here.
        var ds = dd.onValueChanged;
        for (var i = 0; i < ds.GetPersistentEventCount(); i++)
            if ((ds.GetPersistentMethodName(i) ?? "") == "SetMaxPlayers")
                return true;
        return false;
    }

    internal static void ExtendAll(SteamLobby lobby)
    {
        // Extend only dropdowns that are Max Players-wired and belong to a valid scene.
        menus = Resources.FindObjectsOfTypeAll<TMP_Dropdown>()
            .Where(d => d != null && d.gameObject.scene.IsValid() &&
                        (d == lobby.MaxPlayersDropdown || CallsSetMaxPlayers(d)))
            .ToArray();
        foreach (var dd in menus)
        {
            // keep whatever text surrounds the "2" of the first option
            var label = dd.options.Count > 0 ? dd.options[0].text : "2";
            // For example, a first option "Max 2" gives n = 4, and the options run "Max 2", "Max
            // 3" up to "Max Cap". A label with no '2' gives plain numbers.
            var n = label.IndexOf('2');
            dd.options.Clear();
            for (var p = 2; p <= Plugin.Cap; p++)
                dd.options.Add(new TMP_Dropdown.OptionData(
                    n >= 0 ? label.Substring(0, n) + p + label.Substring(n + 1) : p.ToString()));
            // open at the extended max
            dd.SetValueWithoutNotify(Plugin.Cap - 2);
            dd.RefreshShownValue();
        }
        Plugin.Log.LogInfo($"Max Players menus extended: {menus.Length}");
    }

    // keep the extended dropdowns in step with the lobby's maxPlayers
    internal static void SetMaxPlayers_Postfix(SteamLobby __instance)
    {
        try
        {
            // With Cap 16 and maxPlayers 20, the index clamps to 14, the 16 entry. Counts below 2
            // clamp to index 0.
            var ix = Mathf.Clamp(__instance.maxPlayers - 2, 0, Plugin.Cap - 2);
            foreach (var dd in menus)
                if (dd != null && dd.value != ix)
                {
                    // Setting without notify stops the dropdown from calling SetMaxPlayers again
                    // and re-entering this postfix.
                    dd.SetValueWithoutNotify(ix);
                    dd.RefreshShownValue();
                }
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"SetMaxPlayers postfix: {ex}"); }
    }
}
