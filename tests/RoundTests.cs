/*
 * Builds scene objects with the Game helpers and calls patched round code directly, then reads
 * fields, positions, scales and texts to check how the round code handles more than four players
 * and more than two teams. Each test first calls New() and then sets the plugin settings it needs.
 * Frames.Step moves coroutines and timers forward, so the assertions around each step compare the
 * state before and after.
 */
using BigLobby;
using TMPro;
using UnityEngine;
using Xunit;
using static Game;

public class RoundTests
{
    [Fact]
    public void SpawnPointsMergeTheMapsOtherPointsApartFromTheKeptOnes()
    {
        New();
        Lobby(6);
        var manager = Make<PlayerManager>();
        // The four 4v4 points sit one unit apart on x. Near, at (1,1), is close to the point at x
        // 0, while far, at 50, is away from all of them.
        manager.SpawnPoint4v4 = [Make<SpawnPoint>(x: 0f), Make<SpawnPoint>(x: 10f), Make<SpawnPoint>(x: 20f), Make<SpawnPoint>(x: 30f)];
        var near = Make<SpawnPoint>(x: 1f, y: 1f);
        var far = Make<SpawnPoint>(x: 50f);
        manager.SpawnPoint1v1 = [near, far];
        manager.SetActiveSpawnPoints();
        // Only far is merged in, after the four 4v4 points in their original order, and near is
        // dropped.
        Assert.Equal(manager.SpawnPoint4v4.Append(far), manager.CurrentSpawnPoints);
    }

    /// <summary>
    /// Builds a RoundManager with three stock bands at y 0, -1 and -2, rest positions at x -10 and
    /// active positions at x 0, plus a hidden loading screen that SceneMotor holds, and then calls
    /// Start.
    /// </summary>
    private static RoundManager Screen(out GameObject loading)
    {
        var round = Make<RoundManager>();
        round.container = Go("Container");
        round.background = Go("Background");
        var bands = new Transform[3];
        round.enemyName = new TextMeshProUGUI[3];
        round.enemyScore = new TextMeshProUGUI[3];
        round.enemyPlusOne = new GameObject[3];
        for (int i = 0; i < 3; i++)
        {
            // The names are Score4 to Score6; for example i = 2 gives "Score6" at y -2.
            bands[i] = Go("Score" + (i + 4), round.container.transform, y: -i).transform;
            round.enemyName[i] = Make<TextMeshProUGUI>(bands[i]);
            round.enemyScore[i] = Make<TextMeshProUGUI>(bands[i]);
            round.enemyPlusOne[i] = Go("PlusOne", bands[i]);
        }
        (round.nextRoundImageFour, round.nextRoundImageFive, round.nextRoundImageSix) = (bands[0], bands[1], bands[2]);
        round.nextRoundImageFiveRestPos = Go("Rest5", x: -10f, y: -1f).transform;
        round.nextRoundImageSixRestPos = Go("Rest6", x: -10f, y: -2f).transform;
        round.nextRoundImageFiveActivePos = Go("Active5", y: -1f).transform;
        round.nextRoundImageSixActivePos = Go("Active6", y: -2f).transform;
        loading = Go("Loading");
        loading.SetActive(false);
        Make<SceneMotor>().loadingScreen = loading;
        Make<PauseManager>();
        Make<ScoreManager>();
        round.Start();
        return round;
    }

    [Fact]
    public void EndOfRoundScreenHasARowForEveryOtherPlayer()
    {
        New();
        Players(0, 6);
        var round = Screen(out var loading);
        // Start grows the three stock rows to seven, and the last band continues the one-unit
        // spacing: index 6 lands at y -6.
        Assert.Equal(7, round.enemyName.Length);
        Assert.Equal(7, round.enemyPlusOne.Length);
        var band = round.enemyName[6].transform.parent;
        Assert.Equal(-6f, band.position.y, 3);

        round.NextRoundCall(0);
        // The round arrays hold eight entries, one more than the enemy rows.
        Assert.Equal(8, round.roundNames.Length);
        Assert.Equal(8, round.roundScores.Length);
        Assert.Equal("Player5", round.enemyName[4].text);
        // extra bands show for taken slots, then slide in
        Assert.Equal(Vector3.one, round.enemyName[3].transform.parent.localScale);
        Assert.Equal(Vector3.zero, band.localScale);
        // One step of 0.02 moves band 3 onto its active position at (0,-3). Stopping the coroutine
        // sends it back to x -10 and hides its +1.
        Frames.Step(0.02f);
        Assert.Equal(new Vector3(0f, -3f, 0f), round.enemyName[3].transform.parent.position);
        round.StopCoroutine();
        Assert.Equal(new Vector3(-10f, -3f, 0f), round.enemyName[3].transform.parent.position);
        Assert.Equal(Vector3.zero, round.enemyPlusOne[3].transform.localScale);

        // with a cap above the rows, reads past the arrays land on the hidden spare
        Plugin.MaxPlayersCfg.Value = 12;
        Players(6, 10);
        round.NextRoundCall(0);
        // Ten one-second steps reach the loading screen, and band 3 stays at rest even though the
        // player count is above the rows.
        for (int i = 0; i < 10; i++) Frames.Step(1f);
        Assert.True(loading.activeSelf);
        Assert.Equal(new Vector3(-10f, -3f, 0f), round.enemyName[3].transform.parent.position);
    }

    [Fact]
    public void SkippingTheEndOfRoundScreenShowsOnlyTheLoadingScreen()
    {
        New();
        var round = Screen(out var loading);
        // The scale is set to one first, so the zero read after the step shows that the skip
        // shrank the container.
        round.container.transform.localScale = Vector3.one;
        Plugin.SkipRoundScreenCfg.Value = true;
        round.StartCoroutine(round.InterfaceSetup());
        Frames.Step(0.02f);
        Assert.Equal(Vector3.zero, round.container.transform.localScale);
        Assert.Equal(Vector3.zero, round.background.transform.localScale);
        Assert.True(loading.activeSelf);
        Assert.Equal("", round.enemyName[0].text);
    }

    [Fact]
    public void PointsHudHasPlatesColoursAndTextsForEveryTeam()
    {
        New();
        Plugin.MaxPlayersCfg.Value = 6;
        var hud = Make<MatchPoitnsHUD>();
        // The two plates are one unit apart on y, so added plate 3 lands at -3. Texts 2 and 3 step
        // by one on x, so text 5 lands at x 4.
        hud.secondaryPointObjects = [Make<MeshRenderer>(y: 0f), Make<MeshRenderer>(y: -1f)];
        hud.activeMaterials = [new Material(), new Material(), new Material(), new Material()];
        hud.pointsTexts = [Make<TextMeshProUGUI>(), Make<TextMeshProUGUI>(), Make<TextMeshProUGUI>(x: 1f), Make<TextMeshProUGUI>(x: 2f)];
        hud.Start();
        Assert.Equal(4, hud.secondaryPointObjects.Length);
        Assert.Equal(-3f, hud.secondaryPointObjects[3].transform.position.y);
        Assert.Equal(CloneUtil.ExtraColors[1], hud.activeMaterials[5].GetColor("_Color"));
        Assert.Equal(4f, hud.pointsTexts[5].transform.position.x);

        // eight teams: no more extra teams shown than plates, and teams 6 and 7 are skipped
        hud.UpdateVisuals(0, Enumerable.Range(0, 8).ToDictionary(t => t, t => t * 10));
        Assert.All(hud.secondaryPointObjects, p => Assert.True(p.gameObject.activeSelf));
        Assert.Equal("50", hud.pointsTexts[5].text);
        Assert.Equal(hud.activeMaterials[5], hud.secondaryPointObjects[3].material);
    }

    [Fact]
    public void HuntTurnsOutlinesOnWhenATakeLastsTooLong()
    {
        New();
        Network(host: true);
        var lobby = Lobby(6);
        lobby.enemyOutlineToggle = Make<UnityEngine.UI.Toggle>();
        var game = Make<GameManager>();
        game.StartGame();
        game.Update();
        // HuntAfter is 90 by default, so outlines stay off at 89 seconds and turn on at 90.
        Frames.Step(89f);
        game.Update();
        Assert.False(game.EnemyOutlinesEnabled);
        Frames.Step(1f);
        game.Update();
        Assert.True(game.EnemyOutlinesEnabled);
        // a new take puts the lobby's own setting back
        game.StartGame();
        game.Update();
        Assert.False(game.EnemyOutlinesEnabled);

        // With HuntAfter at 0, the hunt never starts, even after 600 seconds.
        Plugin.HuntAfterCfg.Value = 0;
        Frames.Step(600f);
        game.Update();
        Assert.False(game.EnemyOutlinesEnabled);
    }

    [Fact]
    public void TakeWinsPerMapIsSetByTheHostWhenAboveZero()
    {
        New();
        var game = Make<GameManager>();
        var scores = Make<ScoreManager>();
        Plugin.TakesToWinCfg.Value = 3;
        game.StartGame();
        // Without the host network the setting is ignored and the score needed stays 5. As host, 0
        // also keeps 5, while 3 sets 3.
        Assert.Equal(5, scores.RoundScoreRequiredToWin);
        Network(host: true);
        Plugin.TakesToWinCfg.Value = 0;
        game.StartGame();
        Assert.Equal(5, scores.RoundScoreRequiredToWin);
        Plugin.TakesToWinCfg.Value = 3;
        game.StartGame();
        Assert.Equal(3, scores.RoundScoreRequiredToWin);
    }

    [Fact]
    public void TabScreenShowsTheTeamPointsOfPlayersPastFour()
    {
        New();
        var pause = Make<PauseManager>();
        var scores = Make<ScoreManager>();
        Players(0, 6);
        scores.Default2v2();
        scores.SetTeamId(4, 1);
        scores.SetTeamId(5, 0);
        // Team 0 has 3 points and team 1 has 2. Player 4 is on team 1 and player 5 on team 0,
        // which gives the "2","3" read later.
        scores.AddPoints(0, 3);
        scores.AddPoints(1, 2);
        var tab = Make<TabScreen>();
        tab.scoreThree = Make<TextMeshProUGUI>(y: -2f);
        tab.scoreFour = Make<TextMeshProUGUI>(y: -3f);
        tab.Start();
        var extra = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true).Where(t => t.name.Contains("_BigLobby")).OrderBy(t => -t.transform.position.y).ToList();
        Assert.Equal(4, extra.Count);
        // The four added texts continue the -1 spacing below scoreFour at -3, and the first one
        // lands at -4.
        Assert.Equal(-4f, extra[0].transform.position.y);
        tab.Update();
        // The texts stay empty while inMainMenu is true and fill only after it is cleared.
        Assert.Equal(["", "", "", ""], extra.Select(t => t.text));
        pause.inMainMenu = false;
        tab.Update();
        Assert.Equal(["2", "3", "", ""], extra.Select(t => t.text));
    }

    [Theory]
    [InlineData(6, 4f / 6f)]
    [InlineData(4, 1f)]
    public void LeaderboardScalesDownPastFourPlayers(int players, float scale)
    {
        New();
        Players(0, players);
        var menu = Make<VictoryMenuUI>();
        menu.cellParent = Go("Cells");
        for (int i = 0; i < 8; i++) Go("Cell", menu.cellParent.transform);
        menu.Start();
        // Eight cells; six players give 4/6 ≈ 0.6667, while four players keep 1.
        Assert.Equal(scale, menu.cellParent.transform.localScale.x, 4);
    }
}
