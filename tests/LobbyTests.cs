/*
 * Drives the plugin's lobby patches through scenes built with the Game helpers: the max-players
 * menus, the lobby size taken on entering a Steam lobby, the transport's client limit, the lobby
 * browser, the lobby room's extra seats and markers, preview RPCs and solo start. Each test begins
 * with New(), so the settings are back at their defaults (8 players, solo start and test
 * characters off) and no object from an earlier test remains.
 */
using BigLobby;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;
using static Game;

public class LobbyTests
{
    private static TMP_Dropdown Dropdown(params string[] options)
    {
        var dropdown = Make<TMP_Dropdown>();
        dropdown.options = options.Select(o => new TMP_Dropdown.OptionData(o)).ToList();
        return dropdown;
    }

    [Fact]
    public void MaxPlayersMenusGoUpToTheCapAndFollowSetMaxPlayers()
    {
        New();
        var lobby = Lobby(1);
        lobby.MaxPlayersDropdown = Dropdown("2 Players", "3 Players", "4 Players");
        var other = Dropdown("Max 2", "Max 3", "Max 4");
        other.onValueChanged.AddPersistentListener("SetMaxPlayers");
        var unrelated = Dropdown("Low", "High");
        lobby.Start();
        // Range(2, 7) is 2 to 8, one option for each size up to the default cap of 8; index 6 is 8
        // players, since index = players − 2.
        Assert.Equal(Enumerable.Range(2, 7).Select(n => n + " Players"), lobby.MaxPlayersDropdown.options.Select(o => o.text));
        Assert.Equal(6, lobby.MaxPlayersDropdown.value);
        Assert.Equal(8, lobby.maxPlayers);
        // The dropdown with a persistent SetMaxPlayers listener grows too, its new entries
        // following its own "Max n" form; the one without such a listener keeps its two options.
        Assert.Equal("Max 8", other.options[6].text);
        Assert.Equal(2, unrelated.options.Count);

        lobby.MaxPlayersDropdown.value = 3;
        // Index 3 means 3 + 2 = 5 players, and the other menu moves to the same index.
        lobby.SetMaxPlayers(lobby.MaxPlayersDropdown);
        Assert.Equal(5, lobby.maxPlayers);
        Assert.Equal(3, other.value);
    }

    private static LobbyEnter_t Enter(CSteamID lobby, EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) =>
        new() { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };

    [Fact]
    public void JoiningTakesTheLobbySizeFromItsDataElseItsLimit()
    {
        New();
        var lobby = Lobby(1);
        var withData = SteamMatchmaking.CreateLobby(8);
        SteamMatchmaking.SetLobbyData(withData, "maxPlayers", "6");
        // The lobby's maxPlayers data of 6 wins over its member limit of 8.
        lobby.OnLobbyEntered(Enter(withData));
        Assert.Equal(6, lobby.maxPlayers);
        // This lobby has no maxPlayers data, so its member limit of 5 is used.
        lobby.OnLobbyEntered(Enter(SteamMatchmaking.CreateLobby(5)));
        Assert.Equal(5, lobby.maxPlayers);
        // a failed entry, or a size outside 2..Cap, leaves it
        lobby.OnLobbyEntered(Enter(withData, EChatRoomEnterResponse.k_EChatRoomEnterResponseFull));
        lobby.OnLobbyEntered(Enter(SteamMatchmaking.CreateLobby(9)));
        var tooSmall = SteamMatchmaking.CreateLobby(4);
        SteamMatchmaking.SetLobbyData(tooSmall, "maxPlayers", "1");
        // The data says 1, below 2, and the limit of 4 is not taken in its place: the size stays
        // at 5.
        lobby.OnLobbyEntered(Enter(tooSmall));
        Assert.Equal(5, lobby.maxPlayers);
    }

    [Fact]
    public void ServerStartGivesTheTransportRoomForAllButTheHost()
    {
        New();
        var lobby = Lobby(1);
        lobby.maxPlayers = 6;
        var fishy = Network(host: false);
        Assert.True(fishy.StartConnection(true));
        // The host needs no client slot, so 6 players give 6 − 1 = 5.
        Assert.Equal(5, fishy.GetMaximumClients());
        fishy.StopConnection(true);
        // 20 is above the cap of 8, so restarting gives 8 − 1 = 7; the connection is stopped first
        // so the start reads the new size.
        lobby.maxPlayers = 20;
        fishy.StartConnection(true);
        Assert.Equal(7, fishy.GetMaximumClients());
    }

    [Fact]
    public void LobbyBrowserListsLobbiesUpToTheCap()
    {
        New();
        var lobby = Lobby(1);
        var eight = SteamMatchmaking.CreateLobby(8);
        lobby.OnGetLobbyData(eight);
        // A lobby for 9 is above the cap of 8 and is left out of the list.
        lobby.OnGetLobbyData(SteamMatchmaking.CreateLobby(9));
        Assert.Equal([eight], lobby.listedLobbies);
    }

    /// <summary>
    /// Four seats stand 2 apart on x, each with a hat spot holding a hat and a model; the three
    /// list markers step down by 0.5 and the three tab markers by 1, and four menu slots with ids 0
    /// to 3 stand 1 apart.
    /// </summary>
    private static LobbyController Room()
    {
        var controller = Make<LobbyController>();
        controller.previews = new AboubiPreviewLobby[4];
        for (int i = 0; i < 4; i++)
        {
            var seat = Make<AboubiPreviewLobby>(x: i * 2f);
            seat.initialPosition = seat.transform.position;
            seat.hatToWearPosition = Go("Hat spot", seat.transform).transform;
            Go("Hat", seat.hatToWearPosition);
            seat.previewObject = Go("Model", seat.transform);
            controller.previews[i] = seat;
        }
        var list = Go("List");
        controller.clientPosition = [Go("1", list.transform, y: 1f).transform, Go("2", list.transform, y: 0.5f).transform, Go("3", list.transform, y: 0f).transform];
        controller.tabclientPosition = [Go("1", y: 3f).transform, Go("2", y: 2f).transform, Go("3", y: 1f).transform];
        for (int i = 0; i < 4; i++) Make<PopulateMenuSlots>(x: i).id = i;
        return controller;
    }

    [Fact]
    public void LobbyRoomGetsSlotsMarkersAndHiddenSeatsBehindTheRow()
    {
        New();
        var controller = Room();
        controller.Start();
        Assert.Equal(7, controller.clientPosition.Length);
        // Seven markers for 8 players; the list goes on in its step, 1 − 6 × 0.5 = −2, and the tab
        // markers give 3 − 6 × 1 = −3.
        Assert.Equal(-2f, controller.clientPosition[6].position.y, 3);
        Assert.Equal(-3f, controller.tabclientPosition[6].position.y, 3);
        Assert.Equal(Enumerable.Range(0, 8), UnityEngine.Object.FindObjectsOfType<PopulateMenuSlots>(true).Select(s => s.id).Order());
        // The new slots run to id 7 and keep the 1-unit spacing, so slot 7 stands at x = 7.
        Assert.Equal(7f, UnityEngine.Object.FindObjectsOfType<PopulateMenuSlots>(true).Single(s => s.id == 7).transform.position.x);
        Assert.Equal(8, controller.previews.Length);
        var seat = controller.previews[4];
        // Seat 4 is an added seat: its hat spot starts empty while the original seats keep their
        // hats, its model is hidden, and it stands at RowDepth on negative x.
        Assert.Equal(0, seat.hatToWearPosition.childCount);
        Assert.Equal(1, controller.previews[3].hatToWearPosition.childCount);
        Assert.False(seat.previewObject.activeSelf);
        Assert.Equal(LobbyCharacters.RowDepth, seat.transform.position.z);
        Assert.True(seat.transform.position.x < 0f);

        Plugin.TestCharactersCfg.Value = true;
        // A camera at z = −10 is made before Start runs again with test characters on.
        Make<Camera>(z: -10f);
        controller.Start();
        Frames.Step(4f);
        Assert.All(controller.previews, p => Assert.True(p.previewObject.activeSelf));
        // mark keeps only what is logged after it, so the check sees only the next 5 seconds.
        int mark = Log.Length;
        Frames.Step(5f);
        Assert.Contains("[8] w=", Log[mark..]);
    }

    [Fact]
    public void PreviewRpcsRunOnlyForSeatedIds()
    {
        New();
        var controller = Room();
        controller.Start();
        var player = Make<ClientInstance>();
        // None of the seats answers to id 9, and the three calls with it pass only if none of them
        // throws.
        player.RpcLogic___RunIntoLobby_2166136261(9);
        player.RpcLogic___MenuAnimationObservers_3322419437(9, true);
        player.RpcLogic___DressAboubiObservers_1187962843(9, 1);
        player.RpcLogic___RunIntoLobby_2166136261(5);
        Assert.Equal(player.gameObject, controller.previews[5].parentObj);
    }

    [Fact]
    public void SoloStartLetsTheHostPlayAlone()
    {
        New();
        var controller = Make<LobbyController>();
        var pause = Make<PauseManager>();
        Players(0, 1);
        pause.inMainMenu = false;
        // One player with solo start off is not enough, and the one-player-left handling sends the
        // host back to the main menu.
        Assert.False(controller.HasEnoughPlayers());
        pause.HandleServerStateWhenOnePlayerIsLeft();
        Assert.True(pause.inMainMenu);

        Plugin.SoloStartCfg.Value = true;
        pause.inMainMenu = false;
        // With solo start on, one player is enough and the host stays out of the main menu.
        Assert.True(controller.HasEnoughPlayers());
        pause.HandleServerStateWhenOnePlayerIsLeft();
        Assert.False(pause.inMainMenu);
    }
}
