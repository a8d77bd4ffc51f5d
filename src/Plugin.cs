/*
 * Registers the plugin with BepInEx and, when Unity calls Awake, binds every config entry and then
 * hooks game methods through one Harmony instance. Each hook goes through Apply, which counts
 * successes and failures and logs instead of throwing, so a game method that cannot be found or
 * patched only loses that one change. Patch methods are reached two ways: the short helpers look a
 * name up on the Patches class by reflection, while the longer calls pass a HarmonyMethod that
 * points at a dedicated patch class. The local-test hooks are registered only when LocalTest.On is
 * true during Awake. One summary line at the end reports the counts.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace BigLobby
{
    /// <summary>
    /// Guid is the identity BepInEx loads the plugin under. The incompatibility attribute makes
    /// BepInEx skip loading this plugin when the named other plugin is present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInIncompatibility("com.nitrogenia.morestrafts")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch made here is grouped under
        /// this string.
        /// </summary>
        public const string Guid = "biglobby.straftat";
        public const string Name = "BigLobby";
        public const string Version = "1.7.1";
        /// <summary>
        /// Assigned first thing in Awake. It is static so the patch classes can log through it, and
        /// it is null until then.
        /// </summary>
        internal static ManualLogSource Log;

        // max lobby size
        internal static ConfigEntry<int> MaxPlayersCfg;
        /// <summary>
        /// Debug switches. Both default to false and are bound near the end of the config block.
        /// </summary>
        internal static ConfigEntry<bool> TestCharactersCfg, SoloStartCfg;
        // teams mode: how many teams (default 2; 3/4 = even split, e.g. 2v2v2)
        internal static ConfigEntry<int> TeamCountCfg;
        // skip the victory / defeat screen loop after every round
        internal static ConfigEntry<bool> SkipRoundScreenCfg;
        // gameplay fixes for bigger lobbies
        internal static ConfigEntry<bool> FasterWeaponsCfg;
        /// <summary>
        /// Both ints accept 0, which the descriptions define as off for the hunt timer and as the
        /// game default for take wins.
        /// </summary>
        internal static ConfigEntry<int> HuntAfterCfg, TakesToWinCfg;

        /// <summary>
        /// Created in Awake before any Apply call. Apply dereferences it, so it must be set first.
        /// </summary>
        Harmony harmony;
        /// <summary>
        /// Counters written only by Apply and read only by the summary log. After Awake, ok plus
        /// failed equals the number of Apply calls made.
        /// </summary>
        int ok, failed;

        /// <summary>
        /// Reads the config entry on every access, so a value changed after startup is seen on the
        /// next read. It would throw before Awake has bound MaxPlayersCfg.
        /// </summary>
        public static int Cap => MaxPlayersCfg.Value;

        void Awake()
        {
            Log = Logger;
            // AcceptableValueRange makes BepInEx clamp values outside 4..12, for example 20
            // becomes 12 and 2 becomes 4.
            MaxPlayersCfg = Config.Bind("General", "MaxPlayers", 8,
                new ConfigDescription("Largest lobby size you can pick in the Max Players menu. It is also selected " +
                "by default when you host. Everyone in the lobby needs this mod.",
                new AcceptableValueRange<int>(4, 12)));
            // Clamped to 2..4, so 1 reads back as 2 and 6 as 4.
            TeamCountCfg = Config.Bind("Teams", "TeamCount", 2,
                new ConfigDescription("How many teams teams mode splits players into (host setting). 2 = the game default, players 5+ join the smaller team. 3 or 4 = everyone split evenly, e.g. 2v2v2.",
                new AcceptableValueRange<int>(2, 4)));
            // A plain bool with a string description and no range. It affects only the local
            // screen, unlike the host settings below.
            SkipRoundScreenCfg = Config.Bind("Display", "SkipEndOfRoundScreen", false,
                "Skip the victory/defeat screen between rounds and go straight to loading the next round " +
                "(only affects your own screen).");
            // On by default. Per its description the speed-up scales with player count, from
            // normal at 4 players to double at 8.
            FasterWeaponsCfg = Config.Bind("Gameplay", "FasterWeaponRespawn", true,
                "With more than 4 players, weapons respawn faster (4 players: normal; 8 players: twice as fast). Host setting.");
            // Range 0..600 seconds. The default of 90 means outlines appear once a take has lasted
            // a minute and a half.
            HuntAfterCfg = Config.Bind("Gameplay", "HuntAfterSeconds", 90,
                new ConfigDescription("With more than 4 players: if a take lasts this long, enemy outlines turn on until the next take so campers get found. 0 = off. Host setting.",
                new AcceptableValueRange<int>(0, 600)));
            // 0 is the default and leaves the game's own count in place. Anything up to 20 is
            // accepted.
            TakesToWinCfg = Config.Bind("Gameplay", "TakeWinsPerMap", 0,
                new ConfigDescription("Take wins needed to win a map. 0 = game default (5). Lower it (e.g. 3) for faster big games. Host setting.",
                new AcceptableValueRange<int>(0, 20)));
            // Lets a host start a match alone, for testing the mod without friends.
            SoloStartCfg = Config.Bind("Debug", "AllowSoloStart", false,
                "Let the host start a match alone (for testing the mod without friends).");
            TestCharactersCfg = Config.Bind("Debug", "ShowTestLobbyCharacters", false,
                "Show characters for players 5+ in the main menu even when nobody is in those slots (to check where they stand).");

            // Must come before the first Apply, which calls harmony.Patch.
            harmony = new Harmony(Guid);

            // lobby: host gets the max player count, clients copy it and refuse incompatible lobbies
            Postfix(typeof(SteamLobby), "Start", "SteamLobbyStart_Postfix");
            // With the Start postfix above, this covers both the host creating a lobby and a
            // client joining one.
            Postfix(typeof(SteamLobby), "OnLobbyEntered", "OnLobbyEntered_Postfix");
            // Called through Apply directly because the patch lives on MaxPlayersUi, and H only
            // searches the Patches class.
            Apply(AccessTools.Method(typeof(SteamLobby), "SetMaxPlayers"), "SteamLobby.SetMaxPlayers",
                postfix: new HarmonyMethod(typeof(MaxPlayersUi), nameof(MaxPlayersUi.SetMaxPlayers_Postfix)));
            // A transpiler rewrites the IL of OnGetLobbyData instead of wrapping it.
            Transpile(typeof(SteamLobby), "OnGetLobbyData", "LobbyBrowser_Transpiler");
            // Hooks the transport's server start, where the client limit is applied to the network
            // layer.
            Postfix(typeof(FishySteamworks.FishySteamworks), "StartServer", "StartServer_Postfix");

            // per-player room (Patches.cs)
            Postfix(typeof(LobbyController), "Start", "LobbyControllerStart_Postfix");
            // A client can have at most one RunIntoLobby/MenuAnimation/DressAboubi in flight; the skin
            // preview sends one per value change. Without this, rapid changes stack them the engine marks
            // should-never-happen and assert, killing the connection.
            string[] previewRpcs = { "RpcLogic___RunIntoLobby_", "RpcLogic___MenuAnimationObservers_", "RpcLogic___DressAboubiObservers_" };
            // The same guard prefix is attached to all three RPC bodies. Each gets its own label,
            // so a missing one is reported by name.
            foreach (string rpc in previewRpcs)
            {
                // The generated RPC method names carry a suffix after these prefixes, so the match
                // is on the start of the name with ordinal comparison. If nothing matches,
                // FirstOrDefault yields null and Apply records it as missing.
                var m = AccessTools.GetDeclaredMethods(typeof(ClientInstance)).FirstOrDefault(x => x.Name.StartsWith(rpc, StringComparison.Ordinal));
                Prefix(m, rpc, "PreviewGuard_Prefix");
            }

            // spawn points (SpawnPatches.cs)
            Apply(AccessTools.Method(typeof(PlayerManager), "SetActiveSpawnPoints"), "PlayerManager.SetActiveSpawnPoints",
                postfix: new HarmonyMethod(typeof(SpawnPatches), nameof(SpawnPatches.SetActiveSpawnPoints_Postfix)));

            // END-OF-ROUND SCREEN (RoundScreenPatches.cs, Patches.cs)
            Apply(AccessTools.Method(typeof(RoundManager), "Start"), "RoundManager.Start",
                postfix: new HarmonyMethod(typeof(RoundScreenPatches), nameof(RoundScreenPatches.Start_Postfix)));
            // The "(rows)" label tells this postfix apart from the transpiler on the same method
            // further down. Harmony lets one target carry several patches.
            Apply(AccessTools.Method(typeof(RoundManager), "NextRoundCall"), "RoundManager.NextRoundCall(rows)",
                postfix: new HarmonyMethod(typeof(RoundScreenPatches), nameof(RoundScreenPatches.NextRoundCall_Postfix)));
            // DeclaredMethod with Type.EmptyTypes picks only a parameterless StopCoroutine
            // declared on RoundManager itself. That skips the inherited MonoBehaviour overloads,
            // which take arguments.
            Apply(AccessTools.DeclaredMethod(typeof(RoundManager), "StopCoroutine", Type.EmptyTypes), "RoundManager.StopCoroutine",
                postfix: new HarmonyMethod(typeof(RoundScreenPatches), nameof(RoundScreenPatches.StopCoroutine_Postfix)));
            // InterfaceSetup is a coroutine, so the loop code lives in its enumerator's MoveNext,
            // which EnumeratorMoveNext locates. A second transpiler below targets the same
            // MoveNext, and Harmony chains them, so each sees IL already changed by the other.
            Apply(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RoundManager), "InterfaceSetup")),
                "RoundManager.InterfaceSetup(loops)",
                transpiler: new HarmonyMethod(typeof(RoundScreenPatches), nameof(RoundScreenPatches.Loops_Transpiler)));
            // Transpiles the scene motor's game-scene start so a loop bound there suits larger
            // lobbies.
            Transpile(typeof(SceneMotor), "ServerStartGameScene", "LoopBound_Transpiler");
            // A second patch on NextRoundCall, adding to the postfix above. It rewrites the IL
            // instead of running after the method.
            Transpile(typeof(RoundManager), "NextRoundCall", "RoundArrays_Transpiler");
            // The second transpiler on the same InterfaceSetup MoveNext as the loops transpiler
            // above.
            Transpile(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RoundManager), "InterfaceSetup")),
                "RoundManager.InterfaceSetup", "RoundScreen_Transpiler");

            // MORE THAN 4 PLAYERS: compact points HUD in a column (Patches.cs)
            Transpile(AccessTools.Method(typeof(MatchPoitnsHUD), "UpdateVisuals", new[] { typeof(int), typeof(Dictionary<int, int>) }),
                "MatchPoitnsHUD.UpdateVisuals(outer)", "PointsHud_Transpiler");
            // UpdateVisuals is overloaded, and the parameter type arrays choose which one: the
            // two-argument outer version is transpiled, and the four-argument inner version gets a
            // prefix.
            Prefix(AccessTools.Method(typeof(MatchPoitnsHUD), "UpdateVisuals", new[] { typeof(int), typeof(int), typeof(bool), typeof(UnityEngine.Material[]) }),
                "MatchPoitnsHUD.UpdateVisuals(inner)", "PointsHudTeam_Prefix");

            // TEAMS MODE, more than 2 teams + free colors (TeamPatches.cs)
            Apply(AccessTools.Method(typeof(ScoreManager), "Default2v2"), "ScoreManager.Default2v2",
                postfix: new HarmonyMethod(typeof(TeamPatches), nameof(TeamPatches.Default2v2_Postfix)));
            // Finds the AddNewPlayer RPC body by name prefix, the same way as the preview RPCs. A
            // null result becomes a logged failure in Apply.
            Apply(AccessTools.GetDeclaredMethods(typeof(ClientInstance)).FirstOrDefault(x => x.Name.StartsWith("RpcLogic___AddNewPlayer_", StringComparison.Ordinal)), "ClientInstance.AddNewPlayer",
                postfix: new HarmonyMethod(typeof(TeamPatches), nameof(TeamPatches.AddNewPlayer_Postfix)));
            Apply(AccessTools.Method(typeof(PlayerListItem), "Start"), "PlayerListItem.Start",
                prefix: new HarmonyMethod(typeof(TeamPatches), nameof(TeamPatches.PlayerListItemStart_Prefix)));

            // FILL SLOTS WITH BOTS (SwarmPatches.cs)
            Apply(AccessTools.Method(typeof(OpenSlot), "Update"), "OpenSlot.Update",
                transpiler: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.OpenSlotUpdate_Transpiler)));
            // A prefix on the WaitForDraw coroutine's MoveNext runs before every step of the
            // coroutine, not just once when it starts.
            Apply(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GameManager), "WaitForDraw")), "GameManager.WaitForDraw",
                prefix: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.WaitForDrawMoveNext_Prefix)));
            // The type array selects the SpawnPlayer(int, int) overload.
            Apply(AccessTools.Method(typeof(PlayerManager), "SpawnPlayer", new[] { typeof(int), typeof(int) }), "PlayerManager.SpawnPlayer",
                prefix: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.SpawnPlayer_Prefix)));
            // Spawner.Start gets a postfix from the same bot-slot patch class.
            Apply(AccessTools.Method(typeof(Spawner), "Start"), "Spawner.Start",
                postfix: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.SpawnerStart_Postfix)));
            // item spawners boot to 'Weapon Invisible' and rely on the snowball toss (RoundManager.ThrowingBall)
            // to reveal the map's pickups - bots don't throw, so map weapons stay hidden
            Apply(AccessTools.DeclaredMethod(typeof(ItemSpawner), "Start"), "ItemSpawner.Start",
                postfix: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.ItemSpawnerStart_Postfix)));
            // VictoryMenu.Start gets a postfix from the same bot-slot patch class.
            Apply(AccessTools.Method(typeof(VictoryMenu), "Start"), "VictoryMenu.Start",
                postfix: new HarmonyMethod(typeof(SwarmPatches), nameof(SwarmPatches.VictoryMenuStart_Postfix)));

            // OPTIONAL: skip the victory/defeat screen loop between rounds (RoundScreenPatches.cs)
            Apply(AccessTools.Method(typeof(RoundManager), "InterfaceSetup"), "RoundManager.InterfaceSetup(skip)",
                prefix: new HarmonyMethod(typeof(RoundScreenPatches), nameof(RoundScreenPatches.InterfaceSetup_Prefix)));

            // PACE FIXES: faster weapon respawn, hunt mode when a take camps too long (PacingPatches.cs)
            Apply(AccessTools.Method(typeof(GameManager), "Update"), "GameManager.Update",
                postfix: new HarmonyMethod(typeof(PacingPatches), nameof(PacingPatches.GameManagerUpdate_Postfix)));
            // Runs before StartGame, so any pacing state it sets is in place when the match
            // begins.
            Apply(AccessTools.Method(typeof(GameManager), "StartGame"), "GameManager.StartGame",
                prefix: new HarmonyMethod(typeof(PacingPatches), nameof(PacingPatches.StartGame_Prefix)));

            // SOLO: host can stay in and start a match alone (LobbyCharacters.cs)
            Apply(AccessTools.Method(typeof(PauseManager), "HandleServerStateWhenOnePlayerIsLeft"), "PauseManager.OnePlayerLeft",
                prefix: new HarmonyMethod(typeof(LobbyCharacters), nameof(LobbyCharacters.SoloStay_Prefix)));
            // The prefix on HasEnoughPlayers is the hook for the solo-start switch.
            Apply(AccessTools.Method(typeof(LobbyController), "HasEnoughPlayers"), "LobbyController.HasEnoughPlayers",
                prefix: new HarmonyMethod(typeof(LobbyCharacters), nameof(LobbyCharacters.SoloStart_Prefix)));

            // LOCAL TEST: fake a lobby inside this one process
            if (LocalTest.On)
            {
                // Short alias for the transport type used by the six hooks that follow.
                var fishy = typeof(FishySteamworks.FishySteamworks);
                // LocalTest.On is checked only once, here in Awake. Changing it later neither adds
                // nor removes these patches, and the success count at the end varies with it.
                Apply(AccessTools.Method(typeof(FishNet.Managing.Transporting.TransportManager), "InitializeOnce_Internal"), "Local:TransportManager.Init",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.TransportInit_Prefix)));
                Apply(AccessTools.Method(fishy, "StartConnection", new[] { typeof(bool) }), "Local:FishySteamworks.StartConnection",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.FishyStart_Prefix)));
                Apply(AccessTools.Method(fishy, "StopConnection", new[] { typeof(bool) }), "Local:FishySteamworks.StopConnection",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.FishyStop_Prefix)));
                Apply(AccessTools.Method(fishy, "SetMaximumClients"), "Local:FishySteamworks.SetMaximumClients",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.FishyMaxClients_Prefix)));
                Apply(AccessTools.Method(fishy, "SetClientAddress"), "Local:FishySteamworks.SetClientAddress",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.FishySkip_Prefix)));
                Apply(AccessTools.Method(fishy, "Shutdown"), "Local:FishySteamworks.Shutdown",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.FishyShutdown_Prefix)));
                // Tugboat, the built-in FishNet transport, gets a postfix on connection address
                // lookup.
                Apply(AccessTools.Method(typeof(FishNet.Transporting.Tugboat.Tugboat), "GetConnectionAddress"), "Local:Tugboat.GetConnectionAddress",
                    postfix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.GetConnectionAddress_Postfix)));
                Apply(AccessTools.Method(typeof(SteamLobby), "ValidateSteamIDisInLobby"), "Local:ValidateSteamIDisInLobby",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.ValidateInLobby_Prefix)));
                Apply(AccessTools.Method(typeof(PauseManager), "Awake"), "Local:PauseManager.Awake",
                    postfix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.PauseManagerAwake_Postfix)));
                // ClientInstance's Awake___UserLogic method gets a postfix.
                Apply(AccessTools.Method(typeof(ClientInstance), "Awake___UserLogic"), "Local:ClientInstance.Awake",
                    postfix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.ClientInstanceAwake_Postfix)));
                Apply(AccessTools.Method(typeof(ClientInstance), "OnStartClient"), "Local:ClientInstance.OnStartClient",
                    transpiler: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.OnStartClient_Transpiler)));
                // A prefix on the AFK timer, registered only in local test mode.
                Apply(AccessTools.Method(typeof(SteamLobby), "AFKTimerThing"), "Local:SteamLobby.AFKTimer",
                    prefix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.AfkTimer_Prefix)));
                // A second postfix on SteamLobby.Start. It adds to the general one registered at
                // the top and runs only in local test mode.
                Apply(AccessTools.Method(typeof(SteamLobby), "Start"), "Local:SteamLobby.Start",
                    postfix: new HarmonyMethod(typeof(LocalTest), nameof(LocalTest.SteamLobbyStart_Postfix)));
            }

            // HUD snowball icons scale with the lobby (PointsHudPatches.cs)
            Apply(AccessTools.Method(typeof(MatchPoitnsHUD), "Start"), "MatchPoitnsHUD.Start",
                prefix: new HarmonyMethod(typeof(PointsHudPatches), nameof(PointsHudPatches.Start_Prefix)));

            // VICTORY/DEFEAT SCREEN for bigger lobbies (VictoryPatches.cs)
            Apply(AccessTools.Method(typeof(VictoryMenuUI), "Start"), "VictoryMenuUI.Start",
                postfix: new HarmonyMethod(typeof(VictoryPatches), nameof(VictoryPatches.Start_Postfix)));

            // TAB SCOREBOARD / END GAME LIST for any lobby size (TabScreenPatches.cs)
            Apply(AccessTools.Method(typeof(TabScreen), "Start"), "TabScreen.Start",
                postfix: new HarmonyMethod(typeof(TabScreenPatches), nameof(TabScreenPatches.Start_Postfix)));
            // A postfix on TabScreen.Update runs every frame that the tab screen updates.
            Apply(AccessTools.Method(typeof(TabScreen), "Update"), "TabScreen.Update",
                postfix: new HarmonyMethod(typeof(TabScreenPatches), nameof(TabScreenPatches.Update_Postfix)));

            // Either summary line reports max players through Cap, so it shows the clamped config
            // value.
            if (failed == 0) Log.LogInfo($"{Name} {Version} loaded: all {ok} patches applied, max players {Cap}");
            else Log.LogWarning($"{Name} {Version} loaded with problems: {ok} patches applied, {failed} failed (see errors above), max players {Cap}");
        }

        /// <summary>
        /// Finds a static method, public or not, on the Patches class. It runs as an argument
        /// before Apply's try block, so anything it throws, such as an ambiguous match on an
        /// overloaded name, is outside Apply's catch.
        /// </summary>
        HarmonyMethod H(string name) => new HarmonyMethod(typeof(Patches).GetMethod(name,
            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic));

        /// <summary>
        /// Builds the log label from the type name and method name. A missing method comes back as
        /// null from AccessTools.Method and is reported by Apply under that label.
        /// </summary>
        void Postfix(Type t, string method, string patch) => Apply(AccessTools.Method(t, method), t.Name + "." + method, postfix: H(patch));
        /// <summary>
        /// The overloads that take a MethodBase cover targets found some other way, such as by name
        /// prefix or by EnumeratorMoveNext.
        /// </summary>
        void Prefix(MethodBase m, string label, string patch) => Apply(m, label, prefix: H(patch));
        void Transpile(Type t, string method, string patch) => Apply(AccessTools.Method(t, method), t.Name + "." + method, transpiler: H(patch));
        void Transpile(MethodBase m, string label, string patch) => Apply(m, label, transpiler: H(patch));

        /// <summary>
        /// Each kind of patch is optional. Harmony skips the null ones, so one call can add a
        /// prefix, a postfix, a transpiler or any mix.
        /// </summary>
        void Apply(MethodBase target, string label, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            try
            {
                // Turns a missing target into an exception, so it lands in the same catch and
                // failure counter as a Harmony error.
                if (target == null) throw new MissingMethodException(label);
                harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: transpiler);
                // Counted only after Patch returns without throwing.
                ok++;
            }
            catch (Exception ex) { failed++; Log.LogError($"Could not patch {label}: {ex.Message}"); }
        }
    }
}
