/*
 * Stand-in for the game's own classes (global namespace), as a four-player game has them: each
 * member the plugin reaches, and for each patched method a short body doing the four-player thing
 * that its patch changes or guards. Scene objects (dropdowns, seats, rows, plates, texts) are
 * made by whoever plays the game, as a Unity scene would hold them. No other game logic.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Managing.Transporting;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public TMP_Dropdown MaxPlayersDropdown;
    public int maxPlayers = 4;
    public List<CSteamID> players = new List<CSteamID>();
    public Toggle enemyOutlineToggle;
    public GameObject LobbyWindow, LobbiesBrowser, HostButton, StopButton;
    public bool inSteamLobby, hudActive;
    public List<CSteamID> listedLobbies = new List<CSteamID>();
    public float afkSeconds;

    public void Awake() => Instance = this;

    public void Start() => StartCoroutine(AfkTimer());

    private IEnumerator AfkTimer()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);
            AFKTimerThing();
        }
    }

    // counted once a second
    public void AFKTimerThing() => afkSeconds += 1f;

    public void OnLobbyEntered(LobbyEnter_t callback) =>
        inSteamLobby = callback.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;

    public void SetMaxPlayers(TMP_Dropdown dropdown) => maxPlayers = dropdown.value + 2;

    // the lobby browser leaves out lobbies bigger than the game
    public void OnGetLobbyData(CSteamID lobby)
    {
        if (SteamMatchmaking.GetLobbyMemberLimit(lobby) > 4) return;
        listedLobbies.Add(lobby);
    }

    public void SetHUDActive(bool active) => hudActive = active;

    public bool ValidateSteamIDisInLobby(CSteamID steamId) => players.Contains(steamId);
}

public class LobbyController : MonoBehaviour
{
    public static LobbyController Instance;
    public AboubiPreviewLobby[] previews;
    public Transform[] clientPosition, tabclientPosition;
    public ClientInstance LocalPlayerController;

    public void Start() => Instance = this;

    public void ReadyPlayer() => LocalPlayerController.Ready = true;

    public bool HasEnoughPlayers() => ClientInstance.playerInstances.Count >= 2;
}

public class AboubiPreviewLobby : MonoBehaviour
{
    public Vector3 initialPosition;
    public Transform hatToWearPosition;
    public GameObject parentObj, previewObject;
}

public class PopulateMenuSlots : MonoBehaviour
{
    public int id;
}

public class SpawnPoint : MonoBehaviour { }

public class ClientInstance : MonoBehaviour
{
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public bool nonSteamworksTransport, Ready;
    public ulong PlayerSteamID;

    public void Awake() => Awake___UserLogic();

    public void Awake___UserLogic() => nonSteamworksTransport = !OnSteam();

    internal static bool OnSteam()
    {
        var manager = InstanceFinder.TransportManager;
        return manager != null && manager.Transport is FishySteamworks.FishySteamworks;
    }

    public void OnStartClient()
    {
        TransportManager manager = InstanceFinder.TransportManager;
        if (manager.Transport == manager.GetComponent<FishySteamworks.FishySteamworks>())
            PlayerSteamID = SteamUser.GetSteamID().m_SteamID;
    }

    public void RpcLogic___RunIntoLobby_2166136261(int id)
    {
        var seat = LobbyController.Instance.previews[id];
        seat.parentObj = gameObject;
        seat.previewObject.SetActive(true);
    }

    public void RpcLogic___MenuAnimationObservers_3322419437(int id, bool ready) =>
        LobbyController.Instance.previews[id].previewObject.SetActive(ready);

    public void RpcLogic___DressAboubiObservers_1187962843(int id, int hat) =>
        new GameObject("Hat " + hat).transform.SetParent(LobbyController.Instance.previews[id].hatToWearPosition, false);

    public void RpcLogic___AddNewPlayer_2823157307(int id) => playerInstances[id] = this;
}

public class PlayerManager : MonoBehaviour
{
    public SpawnPoint[] CurrentSpawnPoints, SpawnPoint1v1, SpawnPoint4v4;

    public void SetActiveSpawnPoints() =>
        CurrentSpawnPoints = SteamLobby.Instance.players.Count <= 2 ? SpawnPoint1v1 : SpawnPoint4v4;

    public void SpawnPlayer(int playerId, int spawnIndex) =>
        ClientInstance.playerInstances[playerId].transform.position = CurrentSpawnPoints[spawnIndex].transform.position;
}

public class RoundManager : MonoBehaviour
{
    public TextMeshProUGUI[] enemyName, enemyScore;
    public GameObject[] enemyPlusOne;
    public Transform nextRoundImageFour, nextRoundImageFive, nextRoundImageSix;
    public Transform nextRoundImageFiveRestPos, nextRoundImageSixRestPos, nextRoundImageFiveActivePos, nextRoundImageSixActivePos;
    public float tweenTime = 0.5f;
    public GameObject container, background;
    public string[] roundNames;
    public int[] roundScores;
    public int localPlayerId;
    private Coroutine setup;

    public void Start() => container.transform.localScale = Vector3.zero;

    // the local player's end of a take: every player's name and team points, then the screen
    public void NextRoundCall(int playerId)
    {
        roundNames = new string[4];
        roundScores = new int[4];
        foreach (var p in ClientInstance.playerInstances)
        {
            roundNames[p.Key] = p.Value.name;
            roundScores[p.Key] = ScoreManager.Instance.GetPoints(ScoreManager.Instance.GetTeamId(p.Key));
        }
        localPlayerId = playerId;
        setup = StartCoroutine(InterfaceSetup());
    }

    public void StopCoroutine()
    {
        if (setup != null) StopCoroutine(setup);
        container.transform.localScale = Vector3.zero;
    }

    // the row of another player: players before the local one keep their id, the rest move up one
    private int Row(int id) => id < localPlayerId ? id : id - 1;

    private bool Shown(int id) => id != localPlayerId && ClientInstance.playerInstances.ContainsKey(id);

    // called from a patched method, whose Harmony replacement would inline it past its own patch
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator InterfaceSetup()
    {
        PauseManager.Instance.onEndRoundScreen = true;
        container.transform.localScale = Vector3.one;
        background.transform.localScale = Vector3.one;
        for (int i = 0; i < 4; i++)
        {
            if (i == localPlayerId) continue;
            enemyName[Row(i)].text = "";
            enemyScore[Row(i)].text = "";
            enemyPlusOne[Row(i)].transform.localScale = Vector3.zero;
        }
        for (int i = 0; i < 4; i++)
        {
            if (!Shown(i)) continue;
            enemyName[Row(i)].text = roundNames[i];
            enemyScore[Row(i)].text = (roundScores[i] - 1).ToString();
        }
        yield return new WaitForSeconds(tweenTime);
        for (int i = 0; i < 4; i++)
            if (Shown(i)) enemyPlusOne[Row(i)].transform.localScale = Vector3.one;
        yield return new WaitForSeconds(1f);
        for (int i = 0; i < 4; i++)
            if (Shown(i)) enemyScore[Row(i)].text = roundScores[i].ToString();
        yield return new WaitForSeconds(3f);
        for (int i = 0; i < 4; i++)
        {
            if (i == localPlayerId) continue;
            enemyName[Row(i)].text = "";
            enemyScore[Row(i)].text = "";
            enemyPlusOne[Row(i)].transform.localScale = Vector3.zero;
        }
        container.transform.localScale = Vector3.zero;
        background.transform.localScale = Vector3.zero;
        SceneMotor.Instance.ShowLoadingScreen();
        PauseManager.Instance.onEndRoundScreen = false;
    }
}

public class SceneMotor : MonoBehaviour
{
    public static SceneMotor Instance;
    public GameObject loadingScreen;

    public void Awake() => Instance = this;

    public void ShowLoadingScreen() => loadingScreen.SetActive(true);

    // a player with no team plays on a team of its own
    public void ServerStartGameScene()
    {
        for (int i = 0; i < 4; i++)
            if (ClientInstance.playerInstances.ContainsKey(i) && ScoreManager.Instance.GetTeamId(i) < 0)
                ScoreManager.Instance.SetTeamId(i, i);
    }
}

public class MatchPoitnsHUD : MonoBehaviour
{
    public MeshRenderer[] secondaryPointObjects;
    public Material[] activeMaterials;
    public TMP_Text[] pointsTexts;

    public void Start()
    {
        foreach (var plate in secondaryPointObjects) plate.gameObject.SetActive(false);
    }

    // teams 0 and 1 have their own bars; each team past them is shown on a plate
    public void UpdateVisuals(int localTeam, Dictionary<int, int> points)
    {
        int extraTeams = points.Count - 2;
        for (int i = 0; i < extraTeams; i++) secondaryPointObjects[i].gameObject.SetActive(true);
        foreach (var team in points) UpdateVisuals(team.Key, team.Value, team.Key == localTeam, activeMaterials);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals(int teamNumber, int points, bool isLocalTeam, Material[] materials)
    {
        pointsTexts[teamNumber].text = points.ToString();
        if (teamNumber >= 2) secondaryPointObjects[teamNumber - 2].material = materials[teamNumber];
    }
}

public class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;
    public int RoundScoreRequiredToWin = 5;
    private readonly Dictionary<int, int> teams = new Dictionary<int, int>(), points = new Dictionary<int, int>();

    public void Awake() => Instance = this;

    public int GetPoints(int teamId) => points.TryGetValue(teamId, out var p) ? p : 0;
    public void AddPoints(int teamId, int amount) => points[teamId] = GetPoints(teamId) + amount;
    public int GetTeamId(int playerId) => teams.TryGetValue(playerId, out var t) ? t : -1;
    public void SetTeamId(int playerId, int teamId) => teams[playerId] = teamId;

    // ids 0 and 1 against 2 and 3
    public void Default2v2()
    {
        for (int id = 0; id < 4; id++) SetTeamId(id, id / 2);
    }
}

public class GameManager : MonoBehaviour
{
    public uint currentTakeGeneration;
    public bool EnemyOutlinesEnabled;

    public void sync___set_value_EnemyOutlinesEnabled(bool value, bool asServer) => EnemyOutlinesEnabled = value;

    // the game's per-frame work is not stood in
    public void Update() { }

    public void StartGame() => currentTakeGeneration++;

    // after a draw the next take starts a little later
    public IEnumerator WaitForDraw()
    {
        yield return new WaitForSeconds(3f);
        currentTakeGeneration++;
    }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public bool inMainMenu = true, inVictoryMenu, onEndRoundScreen, nonSteamworksTransport;

    public void Awake()
    {
        Instance = this;
        nonSteamworksTransport = !ClientInstance.OnSteam();
    }

    // alone in the match: back to the menu
    public void HandleServerStateWhenOnePlayerIsLeft() => inMainMenu = true;
}

public class TabScreen : MonoBehaviour
{
    public TextMeshProUGUI scoreThree, scoreFour;
    public PauseManager pauseManager;

    public void Start() => pauseManager = PauseManager.Instance;

    public void Update()
    {
        if (pauseManager.inMainMenu) return;
        scoreThree.text = ScoreManager.Instance.GetPoints(ScoreManager.Instance.GetTeamId(2)).ToString();
        scoreFour.text = ScoreManager.Instance.GetPoints(ScoreManager.Instance.GetTeamId(3)).ToString();
    }
}

public class VictoryMenuUI : MonoBehaviour
{
    public GameObject cellParent;

    // one leaderboard cell for each player
    public void Start()
    {
        for (int i = 0; i < cellParent.transform.childCount; i++)
            cellParent.transform.GetChild(i).gameObject.SetActive(ClientInstance.playerInstances.ContainsKey(i));
    }
}

public class VictoryMenu : MonoBehaviour
{
    public void Start()
    {
        PauseManager.Instance.inVictoryMenu = true;
        PauseManager.Instance.inMainMenu = false;
    }

    // the back-to-lobby button
    public void ReturnToLobby()
    {
        PauseManager.Instance.inVictoryMenu = false;
        PauseManager.Instance.inMainMenu = true;
    }
}

public class PlayerListItem : MonoBehaviour
{
    public int playerId;
    public Color[] teamColors = { new Color(1f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 1f) };
    public TextMeshProUGUI playerName;

    public void Start() => playerName.color = teamColors[ScoreManager.Instance.GetTeamId(playerId)];
}

public class OpenSlot : MonoBehaviour
{
    public GameObject marker;

    public void Update() => marker.SetActive(SteamLobby.Instance.players.Count < 4);
}

public class Spawner : MonoBehaviour
{
    public GameObject weapon;
    public float respawnTime = 10f;

    public void Start() => weapon.SetActive(true);

    // a player took the weapon
    public void WeaponTaken()
    {
        weapon.SetActive(false);
        StartCoroutine(Respawn());
    }

    private IEnumerator Respawn()
    {
        yield return new WaitForSeconds(respawnTime);
        weapon.SetActive(true);
    }
}

public class ItemSpawner : MonoBehaviour
{
    public GameObject weapon;

    // 'Weapon Invisible' until the snowball toss reveals the map's pickups
    public void Start() => weapon.SetActive(false);
}

public class MenuController : MonoBehaviour
{
    public static MenuController Instance;
    public GameObject gameMenu;

    public void Awake() => Instance = this;

    public void OpenGame() => gameMenu.SetActive(true);
}
