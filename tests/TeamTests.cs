/*
 * Fills ClientInstance.playerInstances and calls Default2v2 with different team counts, then
 * counts how players spread over the teams, including a player who joins after the split and a
 * client whose team count differs from the host's.
 */
using BigLobby;
using Xunit;
using static Game;

public class TeamTests
{
    /// <summary>
    /// For each team 0 to teams-1, this counts the registered ids on that team, so players with
    /// team -1 are not counted.
    /// </summary>
    private static int[] Sizes(ScoreManager scores, int teams) =>
        Enumerable.Range(0, teams).Select(t => ClientInstance.playerInstances.Keys.Count(id => scores.GetTeamId(id) == t)).ToArray();

    [Fact]
    public void ThreeTeamsSplitSixPlayersTwoByTwo()
    {
        New();
        Plugin.TeamCountCfg.Value = 3;
        var scores = Make<ScoreManager>();
        Players(0, 6);
        scores.Default2v2();
        Assert.Equal([2, 2, 2], Sizes(scores, 3));
        Assert.Contains("Teams: 6 players in 3 teams (2v2v2)", Log);
    }

    [Fact]
    public void WithTwoTeamsPlayersPastFourJoinTheSmallerTeam()
    {
        New();
        var scores = Make<ScoreManager>();
        Players(0, 6);
        scores.Default2v2();
        // The first four players keep 0,0,1,1, and players 4 and 5 go to different teams, making
        // three against three.
        Assert.Equal([0, 0, 1, 1], Enumerable.Range(0, 4).Select(scores.GetTeamId));
        Assert.NotEqual(scores.GetTeamId(4), scores.GetTeamId(5));
    }

    [Fact]
    public void APlayerAddedAfterTheSplitJoinsASmallestTeam()
    {
        New();
        Plugin.TeamCountCfg.Value = 3;
        var scores = Make<ScoreManager>();
        Players(0, 5);
        var late = Make<ClientInstance>();
        // before the split nobody is placed
        late.RpcLogic___AddNewPlayer_2823157307(7);
        // Before any split the late id gets -1, and it is removed so that the split counts only
        // ids 0 to 4.
        Assert.Equal(-1, scores.GetTeamId(7));
        ClientInstance.playerInstances.Remove(7);
        // Five players in three teams split 2,2,1, so the late id 5 joins team 2 and evens the
        // teams to 2,2,2.
        scores.Default2v2();
        late.RpcLogic___AddNewPlayer_2823157307(5);
        Assert.Same(late, ClientInstance.playerInstances[5]);
        Assert.Equal(2, scores.GetTeamId(5));
        Assert.Equal([2, 2, 2], Sizes(scores, 3));
    }

    [Fact]
    public void AListEntryShowsTheHostsTeamEvenPastThisSidesTeamCount()
    {
        New();
        Plugin.TeamCountCfg.Value = 4;
        var scores = Make<ScoreManager>();
        Players(0, 4);
        scores.Default2v2();
        // a client keeps the default TeamCount of 2
        Plugin.TeamCountCfg.Value = 2;
        var stock = Make<PlayerListItem>().teamColors;
        // Id i is expected in colour i: stock colours for 0 and 1, then ExtraColors for 2 and 3.
        // The host's team id sets the colour even though this side now counts only 2 teams.
        UnityEngine.Color[] expected = [stock[0], stock[1], CloneUtil.ExtraColors[0], CloneUtil.ExtraColors[1]];
        for (int id = 0; id < 4; id++)
        {
            var entry = Make<PlayerListItem>();
            entry.playerName = Make<TMPro.TextMeshProUGUI>();
            entry.playerId = id;
            entry.Start();
            Assert.Equal(expected[id], entry.playerName.color);
        }
    }
}
