/*
 * Teams mode with 2 to 4 teams. After the game's stock split of ids 0-3 into two teams,
 * Default2v2_Postfix places everyone else: with TeamCount 2 each player from id 4 up joins the
 * team with fewer players at that moment; with 3 or 4 every player, in id order, is dealt
 * round-robin over the teams. Team ids are written through the ScoreManager. A player added
 * after the split joins a smallest team, and a lobby list entry gets one colour per team, and
 * at least up to its own player's team, the extra ones taken from CloneUtil.ExtraColors.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BigLobby;

internal static class TeamPatches
{
    /// <summary>
    /// The ScoreManager whose lobby Default2v2 has split. Late joiners are only placed in that one,
    /// so a new match starts unsplit.
    /// </summary>
    private static ScoreManager splitBy;

    internal static void Default2v2_Postfix(ScoreManager __instance)
    {
        try
        {
            int teams = Plugin.TeamCountCfg.Value;
            var ids = ClientInstance.playerInstances.Keys.OrderBy(id => id).ToList();
            for (int i = 0; i < ids.Count; i++)
            {
                // With 3 or 4 teams, 6 players give 0, 1, 2, 0, 1, 2: a 2v2v2.
                if (teams > 2)
                    __instance.SetTeamId(ids[i], i % teams);
                // With 2, the game's split of ids 0-3 stands and later ids fill the smaller team,
                // counting only the players placed before them.
                else if (ids[i] >= 4)
                    __instance.SetTeamId(ids[i], Smallest(__instance, teams, ids.Take(i)));
            }
            splitBy = __instance;
            var sizes = Enumerable.Range(0, teams).Select(t => ids.Count(id => __instance.GetTeamId(id) == t));
            Plugin.Log.LogInfo($"Teams: {ids.Count} players in {teams} teams ({string.Join("v", sizes)})");
        }
        catch (System.Exception ex) { Plugin.Log.LogError("Default2v2 postfix: " + ex); }
    }

    internal static void AddNewPlayer_Postfix(int id)
    {
        try
        {
            var scores = ScoreManager.Instance;
            if (scores == null || scores != splitBy)
                return;
            int team = Smallest(scores, Plugin.TeamCountCfg.Value, ClientInstance.playerInstances.Keys.Where(p => p != id));
            scores.SetTeamId(id, team);
            Plugin.Log.LogInfo($"Teams: player {id + 1} joins team {team + 1}");
        }
        catch (System.Exception ex) { Plugin.Log.LogError("AddNewPlayer postfix: " + ex); }
    }

    /// <summary>
    /// The lowest team number among those with the fewest of the given players.
    /// </summary>
    private static int Smallest(ScoreManager scores, int teams, IEnumerable<int> players)
    {
        var sizes = new int[teams];
        foreach (int id in players)
        {
            int team = scores.GetTeamId(id);
            if (team >= 0 && team < teams)
                sizes[team]++;
        }
        return System.Array.IndexOf(sizes, sizes.Min());
    }

    internal static void PlayerListItemStart_Prefix(PlayerListItem __instance)
    {
        try
        {
            var colors = TeamColors(__instance);
            // Team ids come from the host, whose TeamCount may be higher than this side's.
            int teams = System.Math.Max(Plugin.TeamCountCfg.Value, ScoreManager.Instance.GetTeamId(PlayerId(__instance)) + 1);
            if (colors == null || colors.Length >= teams)
                return;
            // With the stock two colours, team 3 (id 2) gets ExtraColors[0] and team 4 the next.
            var list = colors.ToList();
            while (list.Count < teams)
                list.Add(CloneUtil.ExtraColors[list.Count - colors.Length]);
            TeamColors(__instance) = list.ToArray();
        }
        catch (System.Exception ex) { Plugin.Log.LogError("PlayerListItem.Start prefix: " + ex); }
    }

    private static readonly AccessTools.FieldRef<PlayerListItem, Color[]> TeamColors =
        AccessTools.FieldRefAccess<PlayerListItem, Color[]>("teamColors");

    private static readonly AccessTools.FieldRef<PlayerListItem, int> PlayerId =
        AccessTools.FieldRefAccess<PlayerListItem, int>("playerId");
}
