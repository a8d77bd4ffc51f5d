/*
 * Harmony hooks that let a lobby hold up to Plugin.Cap players. Postfixes on the lobby start,
 * lobby entry and server start rebuild the size menu, read the room size from the joined lobby,
 * and give the transport its client limit. Transpilers swap hard-coded 4s for calls to the Cap
 * getter (CapGetter), or route end-of-round array reads through SafeText and SafeObject. Those two
 * fall back to one shared hidden spare object when an index is out of range. The points HUD hooks
 * keep team indexing inside the plates and texts that exist, and Report logs whether each
 * transpiler found the expected number of spots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BigLobby;

internal static class Patches
{
    internal static void SteamLobbyStart_Postfix(SteamLobby __instance)
    {
        try
        {
            var dropdown = __instance.MaxPlayersDropdown;
            if (dropdown == null)
            {
                Plugin.Log.LogWarning("Max Players menu not found");
                return;
            }

            // The first existing option serves as the label pattern, with "2 Players" used when
            // the menu starts empty.
            string template = dropdown.options.Count > 0 ? dropdown.options[0].text : "2 Players";
            dropdown.options.Clear();
            // Option index always equals player count minus 2, which the SetValueWithoutNotify
            // call below relies on; with Cap 8 the options run 2..8 and index 6 is "8 Players".
            for (int count = 2; count <= Plugin.Cap; count++)
            {
                // Only the first '2' in the pattern is replaced, so "2 Players" with count 10
                // becomes "10 Players"; a pattern without a '2' falls back to a plain label.
                int digit = template.IndexOf('2');
                string label = digit >= 0
                    ? template.Substring(0, digit) + count + template.Substring(digit + 1)
                    : count + " Players";
                dropdown.options.Add(new TMP_Dropdown.OptionData(label));
            }

            // Default to the new maximum.
            dropdown.SetValueWithoutNotify(Plugin.Cap - 2);
            dropdown.RefreshShownValue();
            MaxPlayersUi.ExtendAll(__instance);

            try
            {
                // If the game's SetMaxPlayers throws when handed the menu, maxPlayers is set to
                // Cap directly, matching the selected option.
                __instance.SetMaxPlayers(dropdown);
            }
            catch (System.Exception ex)
            {
                __instance.maxPlayers = Plugin.Cap;
                Plugin.Log.LogDebug("SetMaxPlayers at start: " + ex.Message);
            }

            Plugin.Log.LogInfo($"Max Players menu now goes up to {Plugin.Cap} (selected {__instance.maxPlayers})");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("SteamLobby.Start postfix: " + ex);
        }
    }

    /// <summary>
    /// Someone who joins picks the room size up from the lobby's own record.
    /// </summary>
    internal static void OnLobbyEntered_Postfix(SteamLobby __instance, LobbyEnter_t callback)
    {
        try
        {
            // Failed or refused entries leave maxPlayers untouched.
            if (callback.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                return;

            var lobby = new CSteamID(callback.m_ulSteamIDLobby);
            // The lobby's "maxPlayers" data entry is preferred; when it is missing or not a
            // number, Steam's member limit is used instead.
            if (!int.TryParse(SteamMatchmaking.GetLobbyData(lobby, "maxPlayers"), out int size))
                size = SteamMatchmaking.GetLobbyMemberLimit(lobby);

            // Sizes outside 2..Cap are ignored, so the joiner keeps its current maxPlayers.
            if (size >= 2 && size <= Plugin.Cap && size != __instance.maxPlayers)
            {
                __instance.maxPlayers = size;
                Plugin.Log.LogInfo($"Joined lobby with room for {size} players");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("OnLobbyEntered postfix: " + ex);
        }
    }

    /// <summary>
    /// The transport is told how many clients may join: the lobby size minus the host.
    /// </summary>
    internal static void StartServer_Postfix(FishySteamworks.FishySteamworks __instance, bool __result)
    {
        try
        {
            // Runs only when the server actually started and a lobby instance exists.
            if (!__result || SteamLobby.Instance == null)
                return;

            // The host takes one place: maxPlayers 6 gives 5 clients, and maxPlayers 20 with Cap 8
            // is clamped to 8, giving 7.
            int clients = Mathf.Clamp(SteamLobby.Instance.maxPlayers, 2, Plugin.Cap) - 1;
            __instance.SetMaximumClients(clients);
            Plugin.Log.LogInfo($"Server started: room for {clients} joining players (lobby size {clients + 1})");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("StartServer postfix: " + ex);
        }
    }

    internal static IEnumerable<CodeInstruction> LobbyBrowser_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        var getLimit = AccessTools.Method(typeof(SteamMatchmaking), nameof(SteamMatchmaking.GetLobbyMemberLimit));
        int patched = 0;

        // The first hard-coded 4 shortly after the member limit is read becomes the cap.
        for (int i = 0; i < il.Count && patched == 0; i++)
        {
            // Only the first GetLobbyMemberLimit call that has a 4 within its next 11 instructions
            // is changed, because patched becoming 1 ends the outer loop.
            if (!il[i].Calls(getLimit))
                continue;

            for (int j = i + 1; j < System.Math.Min(il.Count, i + 12); j++)
            {
                if (il[j].opcode != OpCodes.Ldc_I4_4)
                    continue;
                // A static getter call with no arguments pushes one int, just as ldc.i4.4 did, so
                // the stack stays balanced.
                il[j].opcode = OpCodes.Call;
                il[j].operand = CapGetter;
                patched++;
                break;
            }
        }

        Patches.Report("lobby browser size filter", patched, 1);
        return il;
    }

    /// <summary>
    /// Shared by every transpiler here as the replacement for a constant 4.
    /// </summary>
    internal static readonly MethodInfo CapGetter =
        AccessTools.PropertyGetter(typeof(Plugin), nameof(Plugin.Cap));

    internal static void LobbyControllerStart_Postfix(LobbyController __instance)
    {
        try
        {
            // Each position list is lengthened to Cap - 1 entries; lists already that long come
            // back unchanged.
            __instance.clientPosition = ExtendSlots(__instance.clientPosition, Plugin.Cap - 1, "client");
            __instance.tabclientPosition = ExtendSlots(__instance.tabclientPosition, Plugin.Cap - 1, "tab");
            SlotMarkers.Extend();
            // Ids 0 to 3 are not passed here; only ids 4 to Cap - 1 go through Ensure.
            for (int id = 4; id < Plugin.Cap; id++)
                LobbyCharacters.Ensure(id);
            if (Plugin.TestCharactersCfg.Value)
                __instance.StartCoroutine(LobbyCharacters.ShowAllForTestLater());
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("LobbyController.Start postfix: " + ex);
        }
    }

    /// <summary>
    /// Lengthens a list of slot positions to the needed count, continuing the spacing of its last two entries.
    /// </summary>
    private static Transform[] ExtendSlots(Transform[] slots, int needed, string what)
    {
        // Null, empty or already long-enough arrays are returned as the same object.
        if (slots == null || slots.Length == 0 || slots.Length >= needed)
            return slots;

        var last = slots[slots.Length - 1];
        // Slots at y 1.0 and 0.5 give a step of -0.5, so new slots land at 0.0, -0.5 and so on; a
        // single slot uses 0.5 downward.
        var step = slots.Length >= 2
            ? last.position - slots[slots.Length - 2].position
            : new Vector3(0f, -0.5f, 0f);

        var list = new List<Transform>(slots);
        for (int i = slots.Length; i < needed; i++)
        {
            var spot = new GameObject($"BigLobby_{what}Slot{i + 1}");
            spot.transform.SetParent(last.parent, false);
            // The spot is parented first and then placed in world space, so the parent's transform
            // does not shift it.
            spot.transform.position = last.position + step * (i - slots.Length + 1);
            list.Add(spot.transform);
        }

        Plugin.Log.LogInfo($"Lobby {what} list: {slots.Length} -> {list.Count} slots");
        return list.ToArray();
    }

    /// <summary>
    /// Lets the original method run only when a lobby character exists for this id.
    /// </summary>
    internal static bool PreviewGuard_Prefix(int id)
    {
        // A false return from a Harmony prefix skips the original method.
        return LobbyCharacters.Ensure(id);
    }

    internal static IEnumerable<CodeInstruction> LoopBound_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        int patched = 0;

        // Matches a 4 loaded right before a less-than branch, as in a loop bound i < 4. Every
        // match is replaced, and Report expects exactly one.
        for (int i = 0; i + 1 < il.Count; i++)
        {
            if (il[i].opcode != OpCodes.Ldc_I4_4)
                continue;
            if (il[i + 1].opcode != OpCodes.Blt && il[i + 1].opcode != OpCodes.Blt_S)
                continue;
            il[i].opcode = OpCodes.Call;
            il[i].operand = CapGetter;
            patched++;
        }

        Patches.Report("team check loop", patched, 1);
        return il;
    }

    internal static IEnumerable<CodeInstruction> RoundArrays_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        int patched = 0;

        // The name and score arrays are both created with a hard-coded size of 4.
        for (int i = 0; i + 1 < il.Count; i++)
        {
            // Only a 4 used directly as an array length is replaced.
            if (il[i].opcode != OpCodes.Ldc_I4_4 || il[i + 1].opcode != OpCodes.Newarr)
                continue;
            il[i].opcode = OpCodes.Call;
            il[i].operand = CapGetter;
            patched++;
        }

        Patches.Report("end-of-round name/score arrays", patched, 2);
        return il;
    }

    internal static IEnumerable<CodeInstruction> RoundScreen_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        var names = AccessTools.Field(typeof(RoundManager), nameof(RoundManager.enemyName));
        var scores = AccessTools.Field(typeof(RoundManager), nameof(RoundManager.enemyScore));
        var plusOne = AccessTools.Field(typeof(RoundManager), nameof(RoundManager.enemyPlusOne));
        var safeText = AccessTools.Method(typeof(Patches), nameof(SafeText));
        var safeObject = AccessTools.Method(typeof(Patches), nameof(SafeObject));
        int patched = 0;
        MethodInfo? replacement = null;

        // A load of the names or scores field arms SafeText, and a load of enemyPlusOne arms
        // SafeObject. The next ldelem.ref becomes a call that takes the same array and index from
        // the stack. The choice is cleared after each replacement, so only one element read
        // follows each field load.
        foreach (var ins in il)
        {
            if (ins.LoadsField(names) || ins.LoadsField(scores))
            {
                replacement = safeText;
                continue;
            }

            if (ins.LoadsField(plusOne))
            {
                replacement = safeObject;
                continue;
            }

            if (replacement == null || ins.opcode != OpCodes.Ldelem_Ref)
                continue;

            ins.opcode = OpCodes.Call;
            ins.operand = replacement;
            replacement = null;
            patched++;
        }

        // Each slot read counts separately, so only a lower bound of 10 is checked.
        Patches.Report("end-of-round player slots", patched, 10, atLeast: true);
        return il;
    }

    /// <summary>
    /// Both helpers share one inactive object kept across scene loads, so writes to slots past the
    /// array end land on it and never show.
    /// </summary>
    private static GameObject spare = null;
    private static TextMeshProUGUI spareText = null;

    private static void EnsureSpare()
    {
        if (spare != null)
            return;

        spare = new GameObject("BigLobby_HiddenSpare");
        Object.DontDestroyOnLoad(spare);
        spare.SetActive(false);
        spareText = spare.AddComponent<TextMeshProUGUI>();
    }

    internal static TextMeshProUGUI SafeText(TextMeshProUGUI[]? arr, int i)
    {
        // A null array or an out-of-range index yields the spare text instead of throwing.
        if (arr != null && i >= 0 && i < arr.Length)
            return arr[i];
        EnsureSpare();
        return spareText!;
    }

    /// <summary>
    /// The array element, or a hidden spare object when the index is out of range.
    /// </summary>
    internal static GameObject SafeObject(GameObject[]? arr, int i)
    {
        if (arr != null && i >= 0 && i < arr.Length)
            return arr[i];
        EnsureSpare();
        return spare!;
    }

    internal static IEnumerable<CodeInstruction> PointsHud_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        var clamp = AccessTools.Method(typeof(Patches), nameof(ClampSecondary));
        int patched = 0;

        // The number of extra teams (count - 2) is limited to the plates that exist.
        for (int i = 0; i + 2 < il.Count; i++)
        {
            // Looks for callvirt get_Count, ldc.i4.2, sub, which leaves count - 2 on the stack. It
            // then inserts ldarg.0 and the ClampSecondary call after the sub, and stops at the
            // first match.
            if (!il[i].opcode.Name.StartsWith("callvirt"))
                continue;
            if (!(il[i].operand is MethodInfo called) || called.Name != "get_Count")
                continue;
            if (il[i + 1].opcode != OpCodes.Ldc_I4_2 || il[i + 2].opcode != OpCodes.Sub)
                continue;

            il.InsertRange(i + 3, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, clamp)
            });
            patched++;
            break;
        }

        Patches.Report("match points HUD team count", patched, 1);
        return il;
    }

    internal static int ClampSecondary(int extraTeams, MatchPoitnsHUD hud)
    {
        var secondary = Secondary(hud);
        // With 6 teams (4 extra) and 2 plates this returns 2; a HUD with no plate array returns 0.
        return secondary != null ? Mathf.Min(extraTeams, secondary.Length) : 0;
    }

    internal static bool PointsHudTeam_Prefix(MatchPoitnsHUD __instance, int teamNumber)
    {
        var mats = ActiveMats(__instance);
        var secondary = Secondary(__instance);
        var texts = PointTexts(__instance);

        // Returns false, skipping the original, whenever teamNumber cannot index the materials,
        // the texts or, for teams from 2 on, the plate at teamNumber - 2.
        if (teamNumber < 0 || mats == null || teamNumber >= mats.Length)
            return false;
        if (teamNumber >= 2 && (secondary == null || teamNumber - 2 >= secondary.Length))
            return false;
        if (texts == null || teamNumber >= texts.Length)
            return false;
        return true;
    }

    internal static void Report(string what, int changed, int expected, bool atLeast = false)
    {
        // With atLeast the count is a minimum, otherwise it must match exactly; a mismatch only
        // logs a warning.
        if (atLeast ? changed >= expected : changed == expected)
        {
            Plugin.Log.LogInfo($"Patched {what} ({changed} spot{(changed == 1 ? "" : "s")})");
            return;
        }

        Plugin.Log.LogWarning($"Patched {what}: found {changed} spot(s), expected {(atLeast ? "at least " : "")}{expected}. The game may have updated.");
    }

    /// <summary>
    /// These read and write the HUD's private arrays by field name.
    /// </summary>
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer[]> Secondary =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer[]>("secondaryPointObjects");
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, Material[]> ActiveMats =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, Material[]>("activeMaterials");
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, TMP_Text[]> PointTexts =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, TMP_Text[]>("pointsTexts");
}
