/*
 * Plays the game's part for the local-test cases, in a process started with the game's arguments
 * as a person starts it: loads the plugin as the example does, builds the network and lobby
 * objects, goes through the host's or the client's path, and prints what came of it.
 */
using BigLobby;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using FishNet.Transporting.Tugboat;
using Steamworks;
using UnityEngine;

// The plugin is added before anything reads its settings, and the settings line prints its eight
// values in the order the no-flag test compares, for example 8,2,False,True,90,0,False,False.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine($"settings={Plugin.MaxPlayersCfg.Value},{Plugin.TeamCountCfg.Value},{Plugin.SkipRoundScreenCfg.Value},{Plugin.FasterWeaponsCfg.Value}," +
    $"{Plugin.HuntAfterCfg.Value},{Plugin.TakesToWinCfg.Value},{Plugin.SoloStartCfg.Value},{Plugin.TestCharactersCfg.Value}");

var net = new GameObject("NetworkManager");
var fishy = net.AddComponent<FishySteamworks.FishySteamworks>();
var manager = net.AddComponent<TransportManager>();
net.AddComponent<ServerManager>();
net.AddComponent<ClientManager>();
// InitializeOnce_Internal runs only after all four network components exist, so the Transport read
// on the next line is whichever one initialisation settled on.
manager.InitializeOnce_Internal();
var transport = manager.Transport;
// When the transport is not a Tugboat, the null-conditional makes the port null and the
// interpolation prints nothing, which gives the "localhost:" seen in the no-flag expectation.
Console.WriteLine($"transport={transport.GetType().Name},{transport.GetClientAddress()}:{(transport as Tugboat)?.GetPort()},{transport.GetMaximumClients()} fishy={fishy.enabled}");

var lobby = new GameObject("Lobby").AddComponent<SteamLobby>();
// GetField with no binding flags finds only public fields, and a name that matched none would
// return null and make SetValue throw.
foreach (var name in new[] { "LobbyWindow", "LobbiesBrowser", "HostButton", "StopButton" })
    typeof(SteamLobby).GetField(name).SetValue(lobby, new GameObject(name));
// The window starts hidden so that the later activeSelf print shows whether the run opened it:
// True for the client flag, False with no flag.
lobby.LobbyWindow.SetActive(false);
new GameObject("Menu").AddComponent<MenuController>().gameMenu = new GameObject("Game menu");
var pause = new GameObject("Pause").AddComponent<PauseManager>();
var me = new GameObject("Player").AddComponent<ClientInstance>();
me.OnStartClient();
var controller = new GameObject("LobbyController").AddComponent<LobbyController>();
controller.LocalPlayerController = me;
var steamId = SteamUser.GetSteamID().m_SteamID;
// The ID 5 is compared against the lobby. The host case expects True here and the no-flag case
// expects False.
Console.WriteLine($"steam={!me.nonSteamworksTransport},{me.PlayerSteamID == steamId},{!pause.nonSteamworksTransport} valid={lobby.ValidateSteamIDisInLobby(new CSteamID(5))}");

// Only the client flag skips this block, so the no-flag run also starts a connection, printing
// server=True,False.
if (!args.Contains("-biglobby-client"))
{
    // the Host button
    Console.WriteLine($"server={fishy.StartConnection(true)},{InstanceFinder.IsServer}");
    // The host test compares the two halves of this line, so connection 0 must map to steamId and
    // connection 3 to steamId + 1003.
    Console.WriteLine($"addresses={manager.GetConnectionAddress(0)},{manager.GetConnectionAddress(3)} expected={steamId},{steamId + 1003}");
}

lobby.Start();
controller.Start();
// 610 steps of 1/30 second come to about 20.3 seconds. The no-flag run expects afk=20 after them,
// and the client run expects 0.
for (int frame = 0; frame < 610; frame++)
    Frames.Step(1f / 30f);
Console.WriteLine($"client={InstanceFinder.ClientManager.Started},{me.Ready},{lobby.LobbyWindow.activeSelf} afk={lobby.afkSeconds}");

var game = new GameObject("Game").AddComponent<GameManager>();
var pickup = new GameObject("Pickup").AddComponent<ItemSpawner>();
pickup.weapon = new GameObject("Weapon");
pickup.Start();
new GameObject("Victory").AddComponent<VictoryMenu>().Start();
// MoveNext returns false when the coroutine ends without yielding. The client run expects False,
// meaning no draw wait, and the no-flag run expects True.
Console.WriteLine($"drawWaits={game.WaitForDraw().MoveNext()} pickup={pickup.weapon.activeSelf} backInLobby={pause.inMainMenu}");
