/*
 * Replaces the networking transport with a FishNet Tugboat on localhost when the game is launched
 * with -biglobby-host or -biglobby-client, and otherwise leaves every patched method running as
 * before. The transport prefix installs the Tugboat first. The FishySteamworks prefixes then
 * send start, stop, shutdown and client-limit calls to it; the manager's iteration drives it.
 * Other patches keep the game on its Steam code path: connection addresses become Steam-style IDs,
 * lobby validation and the Steam check in OnStartClient pass, and the client joins and readies
 * itself from a coroutine. Host and Client are read once from the command line, so both stay fixed
 * for the whole process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using FishNet;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace BigLobby;

// Test harness for running on a LAN box without Steam:
//   -biglobby-host   host a local game
//   -biglobby-client join a host on 127.0.0.1
//
// When neither flag is set, everything here is inert.
internal static class LocalTest
{
    /// <summary>
    /// Read once when the type initialises. The match ignores case but must equal the whole
    /// argument, so an argument such as -biglobby-host=1 does not count.
    /// </summary>
    internal static readonly bool Host = HasArg("-biglobby-host");
    internal static readonly bool Client = HasArg("-biglobby-client");
    /// <summary>
    /// Passing both flags sets both Host and Client, so the client-only join coroutine and the AFK
    /// skip also apply to the host.
    /// </summary>
    internal static bool On => Host || Client;
    private const ushort Port = 7790;

    private static bool HasArg(string a) =>
        Environment.GetCommandLineArgs().Any(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when there is no TransportManager or when its Transport is not a Tugboat; the prefixes
    /// below use this to fall back to the original methods.
    /// </summary>
    private static Tugboat Tug =>
        InstanceFinder.TransportManager != null
            ? InstanceFinder.TransportManager.Transport as Tugboat
            : null;

    // add a Tugboat, repoint the manager at it, and switch FishySteamworks off.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TransportManager), "InitializeOnce_Internal")]
    internal static void TransportInit_Prefix(TransportManager __instance)
    {
        if (!On)
            return;
        try
        {
            // Reuses a Tugboat already on the manager's object, so running again does not add a
            // second one.
            var tug = __instance.gameObject.GetComponent<Tugboat>() ?? __instance.gameObject.AddComponent<Tugboat>();
            tug.SetPort(Port);
            tug.SetClientAddress("127.0.0.1");
            // The client limit follows Plugin.Cap, so the transport also accepts the raised lobby
            // size.
            tug.SetMaximumClients(Plugin.Cap);
            // From here on, Tug resolves to this component for every patch below.
            __instance.Transport = tug;

            // The Steam transport component stays on the object but is disabled, so Unity stops
            // updating it.
            var fs = __instance.gameObject.GetComponent<FishySteamworks.FishySteamworks>();
            if (fs != null)
                fs.enabled = false;

            // keep running when the window is in the background
            Application.runInBackground = true;
            Plugin.Log.LogInfo($"Local test mode ({(Host ? "host" : "client")}): using localhost port {Port} instead of Steam");
        }
        catch (Exception ex)
        {
            // A failure is logged and swallowed, so the manager's own initialisation still
            // completes.
            Plugin.Log.LogError("Local test transport: " + ex);
        }
    }

    // Transport now resolves to our Tugboat, so drive it directly.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.StartConnection), [typeof(bool)])]
    internal static bool FishyStart_Prefix(bool server, ref bool __result)
    {
        if (!On || Tug == null)
            return true;
        // A client always targets localhost, even if the address was changed after initialisation.
        if (!server)
            Tug.SetClientAddress("127.0.0.1");
        __result = Tug.StartConnection(server);

        // Wait for the listener to come up.
        if (server && __result)
        {
            // Polls the transport on the calling thread, sleeping 10 ms between passes, until the
            // ServerManager reports Started or 3000 ms pass (about 300 passes at most). This
            // blocks the frame. If time runs out, the call still returns the transport's result.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 3000 &&
                   !(InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started))
            {
                Tug.IterateIncoming(true);
                Thread.Sleep(10);
            }
            Plugin.Log.LogInfo($"Local test: server ready after {sw.ElapsedMilliseconds} ms (started={InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started})");
        }

        Plugin.Log.LogInfo($"Local test: started {(server ? "server" : "client")} -> {__result}");
        // Returning false skips the original StartConnection, and __result replaces its return
        // value.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.SetMaximumClients))]
    internal static bool FishyMaxClients_Prefix()
    {
        if (!On) return true;
        if (Tug != null)
            Tug.SetMaximumClients(Plugin.Cap);
        // In test mode the original is always skipped, even when Tug is null, so the requested
        // value is ignored and the limit stays at Plugin.Cap.
        return false;
    }

    /// <summary>
    /// Whenever test mode is on, the Steam transport's client address is never set. The manager's
    /// own iteration keeps running, and it iterates the Tugboat.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.SetClientAddress))]
    internal static bool FishySkip_Prefix() => !On;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.Shutdown))]
    internal static bool FishyShutdown_Prefix()
    {
        // In test mode only the Tugboat is shut down, and any error is logged instead of thrown.
        if (!On) return true;
        try
        {
            if (Tug != null)
                Tug.Shutdown();
        }
        catch (Exception ex) { Plugin.Log.LogError("Local test shutdown: " + ex); }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.StopConnection), [typeof(bool)])]
    internal static bool FishyStop_Prefix(bool server, ref bool __result)
    {
        if (!On || Tug == null)
            return true;
        // The Tugboat's stop result replaces the original, which is skipped.
        __result = Tug.StopConnection(server);
        return false;
    }

    // the host connection reports our own SteamID, every other connection a distinct fake one
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Tugboat), nameof(Tugboat.GetConnectionAddress))]
    internal static void GetConnectionAddress_Postfix(int connectionId, ref string __result)
    {
        if (!On)
            return;
        try
        {
            // This calls into Steamworks, so if it throws, the catch logs the error and the
            // original address string is kept.
            var steamId = Steamworks.SteamUser.GetSteamID().m_SteamID;
            // the first connection seen is taken as the host's own
            if (hostConnection < 0)
                hostConnection = connectionId;
            // The host connection maps to the local user's SteamID. Any other connection id c maps
            // to that ID plus 1000 plus c. With SteamID S, connection 3 reads as S + 1003, so each
            // connection gets its own value.
            __result = (connectionId == hostConnection
                ? steamId
                : steamId + 1000UL + (ulong)connectionId).ToString();
        }
        catch (Exception ex) { Plugin.Log.LogError("Local test address: " + ex); }
    }

    /// <summary>
    /// Set only by the first address lookup and never reset in this class, so the first connection
    /// id seen stays the host's for the rest of the process.
    /// </summary>
    private static int hostConnection = -1;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SteamLobby), "ValidateSteamIDisInLobby")]
    internal static bool ValidateInLobby_Prefix(ref bool __result)
    {
        if (!On)
            return true;
        // Skipping the original makes every lobby validation succeed in test mode.
        __result = true;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.Awake))]
    internal static void PauseManagerAwake_Postfix()
    {
        // Clearing the flag puts the pause manager on its Steam path, matching the client
        // instances below.
        if (On && PauseManager.Instance != null)
            PauseManager.Instance.nonSteamworksTransport = false;
    }

    // keep every client instance on the Steam code path in local test mode
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ClientInstance), "Awake___UserLogic")]
    internal static void ClientInstanceAwake_Postfix(ClientInstance __instance)
    {
        if (On)
            __instance.nonSteamworksTransport = false;
    }

    // the first Unity equality check in OnStartClient is forced to pass in local test mode
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ClientInstance), "OnStartClient")]
    internal static IEnumerable<CodeInstruction> OnStartClient_Transpiler(IEnumerable<CodeInstruction> ins)
    {
        // Unity's Object equality operator. The call stays in place, and its bool result is then
        // passed through SteamCheck.
        var eq = AccessTools.Method(typeof(Object), "op_Equality");
        var done = false;
        foreach (var ci in ins)
        {
            yield return ci;
            // Only the first matching call is followed, so later equality checks in the enumerator
            // are untouched. The inserted call takes the bool from the stack and pushes
            // SteamCheck's result in its place.
            if (!done && ci.Calls(eq))
            {
                done = true;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LocalTest), nameof(SteamCheck)));
            }
        }
        // Logs once per transpile, so a comparison that is not found shows up in the log.
        Plugin.Log.LogInfo("Local test: Steam check in OnStartClient " + (done ? "patched" : "NOT found"));
    }

    /// <summary>
    /// Outside test mode this returns its input unchanged, so the patched comparison behaves as
    /// before.
    /// </summary>
    internal static bool SteamCheck(bool isSteam) => isSteam || On;

    // the AFK timer does not run on the local test client
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SteamLobby), "AFKTimerThing")]
    internal static bool AfkTimer_Prefix() => !Client;

    // the local test client joins the host on its own once the lobby exists
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobby), "Start")]
    internal static void SteamLobbyStart_Postfix(SteamLobby __instance)
    {
        if (Client)
            __instance.StartCoroutine(JoinLocal(__instance));
    }

    private static IEnumerator JoinLocal(SteamLobby lobby)
    {
        Application.runInBackground = true;
        Application.targetFrameRate = 30;

        AudioListener.volume = 0f;

        // Waits a fixed 4 s before touching the menu objects, which are still null-checked one by
        // one.
        yield return new WaitForSeconds(4.0f);

        // mimic the Steam browser menu transitions
        try
        {
            // maxPlayers is set to Plugin.Cap before the window opens. Any exception in this block
            // is logged, and the join loop below still runs.
            lobby.maxPlayers = Plugin.Cap;
            if (MenuController.Instance != null)
                MenuController.Instance.OpenGame();
            if (lobby.LobbyWindow != null) lobby.LobbyWindow.SetActive(true);
            if (lobby.LobbiesBrowser != null) lobby.LobbiesBrowser.SetActive(false);
            lobby.SetHUDActive(true);
            if (lobby.HostButton != null) lobby.HostButton.SetActive(true);
            if (lobby.StopButton != null) lobby.StopButton.SetActive(false);
            lobby.inSteamLobby = true;
        }
        catch (Exception ex) { Plugin.Log.LogError("Local test join: " + ex); }

        // retry until the connection takes
        var tries = 0;
        // Loops every 5 s until the ClientManager reports Started. The Tugboat is started only
        // while its client state is Stopped, so an attempt already in progress is not restarted.
        while (InstanceFinder.ClientManager == null || !InstanceFinder.ClientManager.Started)
        {
            bool ok = false;
            try
            {
                if (Tug != null && Tug.GetConnectionState(false) == LocalConnectionState.Stopped)
                    ok = Tug.StartConnection(false);
            }
            catch (Exception ex) { Plugin.Log.LogError("Local test join: " + ex); }
            // The post-increment logs attempts 1, 7, 13 and so on, about once every 30 s. ok stays
            // false on passes where no start was tried.
            if (tries++ % 6 == 0)
                Plugin.Log.LogInfo($"Local test client: joining 127.0.0.1 (attempt {tries}) -> {ok}");
            yield return new WaitForSeconds(5f);
        }
        Plugin.Log.LogInfo("Local test client: connected");

        // on the lobby screen, press Ready whenever the local player isn't ready
        while (true)
        {
            // Checks every 3 s for as long as the coroutine lives, and sets the volume back to
            // zero on each pass.
            yield return new WaitForSeconds(3f);
            AudioListener.volume = 0f;
            var lc = LobbyController.Instance;
            if (lc == null || lc.LocalPlayerController == null)
                continue;
            // only from the lobby screen
            if (PauseManager.Instance != null && !PauseManager.Instance.inMainMenu)
                continue;
            // Readies whenever the local player is not ready, so being set back to unready is
            // undone within about 3 s.
            if (!lc.LocalPlayerController.Ready)
            {
                try
                {
                    lc.ReadyPlayer();
                    Plugin.Log.LogInfo("Local test client: ready");
                }
                catch (Exception ex) { Plugin.Log.LogError("Local test ready: " + ex); }
            }
        }
    }
}
