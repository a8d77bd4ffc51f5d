/*
 * Adds tab-screen score texts for player ids 4 to Cap - 1. On Start, each is cloned from scoreFour
 * and spaced by the gap between scoreThree and scoreFour, then stored per screen in Extra. On each
 * Update they are filled with the team points of the matching player id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace BigLobby;

/// <summary>
/// The tab screen has score texts for four players; the extra ones are cloned after the fourth.
/// </summary>
internal static class TabScreenPatches
{
    internal static void Start_Postfix(TabScreen __instance)
    {
        try
        {
            var first = Three(__instance);
            var last = Four(__instance);
            // A screen already in Extra is skipped, so a repeated Start adds no second set.
            if (first == null || last == null || Extra.ContainsKey(__instance))
                return;

            var gap = last.transform.position - first.transform.position;
            var extras = new List<TextMeshProUGUI>();
            for (int id = 4; id < Plugin.Cap; id++)
            {
                var text = Object.Instantiate(last.gameObject, last.transform.parent).GetComponent<TextMeshProUGUI>();
                text.name = $"{last.name}_BigLobby{id + 1}";
                // Id 4 sits one gap past scoreFour, id 5 two gaps, and so on.
                text.transform.position = last.transform.position + gap * (id - 3);
                text.text = "";
                extras.Add(text);
            }
            Extra[__instance] = extras;
            Plugin.Log.LogInfo($"Tab screen: score slots 4 -> {4 + extras.Count}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("TabScreen.Start postfix: " + ex);
        }
    }

    internal static void Update_Postfix(TabScreen __instance)
    {
        if (!Extra.TryGetValue(__instance, out var texts))
            return;

        var pause = Pause(__instance);
        // Nothing is written in the main menu or before a score manager exists.
        if (pause == null || pause.inMainMenu || ScoreManager.Instance == null)
            return;

        for (int i = 0; i < texts.Count; i++)
        {
            int id = i + 4;
            if (texts[i] == null)
                continue;

            // List entry i belongs to player id i + 4; the text is blank when no player instance
            // has that id.
            texts[i].text = ClientInstance.playerInstances.ContainsKey(id)
                ? ScoreManager.Instance.GetPoints(ScoreManager.Instance.GetTeamId(id)).ToString()
                : "";
        }
    }

    private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI> Three =
        AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreThree");
    private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI> Four =
        AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreFour");
    private static readonly AccessTools.FieldRef<TabScreen, PauseManager> Pause =
        AccessTools.FieldRefAccess<TabScreen, PauseManager>("pauseManager");
    /// <summary>
    /// Keyed by screen instance; entries are never removed here.
    /// </summary>
    private static readonly Dictionary<TabScreen, List<TextMeshProUGUI>> Extra = new();
}
