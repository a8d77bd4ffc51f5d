/*
 * Loads the plugin once for the test process, as the example does, from a cfg written first, and
 * keeps what it logs. New() clears the scene and puts the settings back to their defaults; the
 * other helpers build scene objects as a Unity scene holds them.
 */
using System.Diagnostics;
using BigLobby;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using Steamworks;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    /// <summary>
    /// Everything written to Console for the rest of the process ends up here, including the
    /// plugin's load messages; Log reads it whole.
    /// </summary>
    private static readonly StringWriter log = new();
    /// <summary>The settings as the plugin read them from the cfg at load.</summary>
    public static readonly string Loaded;

    /// <summary>
    /// Runs once, on the first use of Game by any test; the cfg it writes holds values outside
    /// their ranges and one value that is not a bool, so loading shows the clamping that LoadTests
    /// checks.
    /// </summary>
    static Game()
    {
        var dir = Directory.CreateTempSubdirectory("biglobby").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"),
            "[General]\nMaxPlayers = 20\n[Teams]\nTeamCount = 1\n[Display]\nSkipEndOfRoundScreen = true\n" +
            "[Gameplay]\nFasterWeaponRespawn = false\nHuntAfterSeconds = 900\nTakeWinsPerMap = 3\n" +
            "[Debug]\nAllowSoloStart = true\nShowTestLobbyCharacters = yes\n");
        var home = Directory.GetCurrentDirectory();
        // The current directory is the temp folder only while the plugin component is added; the
        // stub's AddComponent runs Awake within that call, and the old directory comes back right
        // after.
        Directory.SetCurrentDirectory(dir);
        // Set before the plugin loads so its load lines are caught; the synchronized wrapper keeps
        // writes from several threads from mixing inside the writer.
        Console.SetOut(TextWriter.Synchronized(log));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Directory.SetCurrentDirectory(home);
        // Read straight after loading, before any New() puts the settings back to their defaults.
        Loaded = $"{Plugin.MaxPlayersCfg.Value},{Plugin.TeamCountCfg.Value},{Plugin.SkipRoundScreenCfg.Value},{Plugin.FasterWeaponsCfg.Value}," +
            $"{Plugin.HuntAfterCfg.Value},{Plugin.TakesToWinCfg.Value},{Plugin.SoloStartCfg.Value},{Plugin.TestCharactersCfg.Value}";
    }

    public static string Log => log.ToString();

    public static void New()
    {
        // The object holding the plugin is kept; destroying a parent takes its children along, and
        // reaching an already destroyed one later in the list does nothing. A coroutine whose
        // owner was destroyed ends at its next step.
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.name != "BepInEx_Manager") UnityEngine.Object.Destroy(go);
        ClientInstance.playerInstances.Clear();
        // These defaults differ from the cfg values read at load, so every test starts from 8
        // players, 2 teams and solo start off, whatever the cfg held.
        Plugin.MaxPlayersCfg.Value = 8;
        Plugin.TeamCountCfg.Value = 2;
        Plugin.SkipRoundScreenCfg.Value = false;
        Plugin.FasterWeaponsCfg.Value = true;
        Plugin.HuntAfterCfg.Value = 90;
        Plugin.TakesToWinCfg.Value = 0;
        Plugin.SoloStartCfg.Value = false;
        Plugin.TestCharactersCfg.Value = false;
    }

    /// <summary>
    /// The coordinates are world ones: under a parent at x = 2, asking for x = 0 gives the new
    /// object localPosition x = -2.
    /// </summary>
    public static GameObject Go(string name, Transform parent = null, float x = 0f, float y = 0f, float z = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = new Vector3(x, y, z);
        return go;
    }

    public static T Make<T>(Transform parent = null, float x = 0f, float y = 0f, float z = 0f) where T : Component =>
        Go(typeof(T).Name, parent, x, y, z).AddComponent<T>();

    public static void Players(int from, int to)
    {
        // Ids run from from up to, but not including, to, so Players(0, 1) makes one player, id 0.
        for (int id = from; id < to; id++)
            ClientInstance.playerInstances[id] = Go("Player" + id).AddComponent<ClientInstance>();
    }

    public static SteamLobby Lobby(int players)
    {
        var lobby = Make<SteamLobby>();
        // Member IDs are 100, 101 and so on, one per player.
        for (int i = 0; i < players; i++) lobby.players.Add(new CSteamID(100UL + (ulong)i));
        return lobby;
    }

    /// <summary>The network manager's object; as the host, its server is started.</summary>
    public static FishySteamworks.FishySteamworks Network(bool host)
    {
        var net = Go("NetworkManager");
        var fishy = net.AddComponent<FishySteamworks.FishySteamworks>();
        net.AddComponent<TransportManager>().InitializeOnce_Internal();
        net.AddComponent<ServerManager>();
        net.AddComponent<ClientManager>();
        if (host)
        {
            fishy.StartConnection(true);
            // One 0.02-second frame lets whatever waits for the next frame run once after the host
            // starts.
            Frames.Step(0.02f);
        }
        return fishy;
    }

    /// <summary>Runs a program built beside the tests in a new empty folder, with the game's arguments.</summary>
    public static string Run(string program, string cfg, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("biglobby-run").FullName;
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        }
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // All output is read before waiting for the exit, so the child can't block on a full
        // output pipe while the test waits on it.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
