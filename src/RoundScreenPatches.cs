/*
 * These patches grow RoundManager's end-of-round screen past its stock rows. Start_Postfix clones
 * the sixth band for each extra row and lengthens the enemyName, enemyScore and enemyPlusOne
 * arrays to the player cap minus one, keeping the clones per RoundManager in Bands.
 * Loops_Transpiler turns the game's loop bounds of four into Plugin.Cap, so stock loops reach the
 * new entries. NextRoundCall_Postfix then runs Animate to slide the extra bands in and back out,
 * and StopCoroutine_Postfix resets them. When the skip setting is on, InterfaceSetup_Prefix puts a
 * loading-only coroutine in place of the setup, and no animation runs.
 */
using DG.Tweening;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace BigLobby
{
    // The end-of-round screen shows one row per other player.
    // Extra rows are cloned from the last stock row and placed by this mod.
    internal static class RoundScreenPatches
    {
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI[]> EnemyName =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI[]>("enemyName");
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI[]> EnemyScore =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI[]>("enemyScore");
        private static readonly AccessTools.FieldRef<RoundManager, GameObject[]> EnemyPlusOne =
            AccessTools.FieldRefAccess<RoundManager, GameObject[]>("enemyPlusOne");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> BandFour =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageFour");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> BandFive =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageFive");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> BandSix =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageSix");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> FiveRest =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageFiveRestPos");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> SixRest =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageSixRestPos");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> FiveActive =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageFiveActivePos");
        private static readonly AccessTools.FieldRef<RoundManager, Transform> SixActive =
            AccessTools.FieldRefAccess<RoundManager, Transform>("nextRoundImageSixActivePos");
        private static readonly AccessTools.FieldRef<RoundManager, float> TweenTime =
            AccessTools.FieldRefAccess<RoundManager, float>("tweenTime");
        /// <summary>
        /// Start_Postfix fills this, and the NextRoundCall and StopCoroutine postfixes read it. A
        /// RoundManager with no entry has no extra rows.
        /// </summary>
        private static readonly Dictionary<RoundManager, List<Transform>> Bands = new Dictionary<RoundManager, List<Transform>>();
        private static readonly AccessTools.FieldRef<RoundManager, GameObject> Container =
            AccessTools.FieldRefAccess<RoundManager, GameObject>("container");
        private static readonly AccessTools.FieldRef<RoundManager, GameObject> Background =
            AccessTools.FieldRefAccess<RoundManager, GameObject>("background");

        // Same path from two roots, used to find the text components that are not the first
        // of their kind in the clone.
        private static Transform FindSame(Transform original, Transform originalRoot, Transform cloneRoot)
        {
            // The sibling indices from original up to originalRoot are collected root-first and
            // then replayed from cloneRoot. A path of [0, 2] gives
            // cloneRoot.GetChild(0).GetChild(2). Callers check IsChildOf first, so the walk up
            // reaches originalRoot.
            var path = new List<int>();
            for (Transform t = original; t != originalRoot; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            Transform result = cloneRoot;
            foreach (int i in path) result = result.GetChild(i);
            return result;
        }

        internal static void Start_Postfix(RoundManager __instance)
        {
            try
            {
                // The local player has no row, so a cap of 8 gives 7 rows.
                int max = Plugin.Cap - 1;
                TextMeshProUGUI[] names = EnemyName(__instance);
                TextMeshProUGUI[] scores = EnemyScore(__instance);
                GameObject[] plus = EnemyPlusOne(__instance);
                Transform five = BandFive(__instance);
                Transform six = BandSix(__instance);
                // Indices 1 and 2 of the stock arrays set the spacing, so at least three rows are
                // needed. When there are already enough rows, nothing is added.
                if (names == null || names.Length >= max || names.Length < 3 || six == null || five == null) return;

                var nameList = names.ToList();
                var scoreList = scores.ToList();
                var plusList = plus.ToList();
                var bands = new List<Transform>();
                // The gap from the fifth band to the sixth is repeated for each extra band.
                Vector3 step = six.position - five.position;
                Vector3 scoreStep = scores[2].transform.position - scores[1].transform.position;
                Vector3 plusStep = plus[2].transform.position - plus[1].transform.position;

                // With a cap of 8, ids 3 to 6 get rows 1 to 4, so the first extra band sits one
                // step past the sixth.
                for (int id = 3; id < max; id++)
                {
                    int row = id - 2;
                    Transform band = UnityEngine.Object.Instantiate(six.gameObject, six.parent).transform;
                    band.name = $"Score_BigLobby{id + 1}";
                    band.position = six.position + step * row;
                    bands.Add(band);
                    // The name text is taken from the band's first child.
                    nameList.Add(band.GetChild(0).GetComponent<TextMeshProUGUI>());

                    // If the score text sits inside the sixth band, the cloned band already holds
                    // a copy, found by the same path. Otherwise a separate copy is made and moved
                    // by scoreStep per row.
                    TextMeshProUGUI score = scores[2].transform.IsChildOf(six)
                        ? FindSame(scores[2].transform, six, band).GetComponent<TextMeshProUGUI>()
                        : UnityEngine.Object.Instantiate(scores[2].gameObject, scores[2].transform.parent).GetComponent<TextMeshProUGUI>();
                    if (!scores[2].transform.IsChildOf(six)) score.transform.position = scores[2].transform.position + scoreStep * row;
                    // Cleared so the clone doesn't show the score copied from the sixth row.
                    score.text = "";
                    scoreList.Add(score);

                    GameObject point = plus[2].transform.IsChildOf(six)
                        ? FindSame(plus[2].transform, six, band).gameObject
                        : UnityEngine.Object.Instantiate(plus[2], plus[2].transform.parent);
                    if (!plus[2].transform.IsChildOf(six)) point.transform.position = plus[2].transform.position + plusStep * row;
                    // Scaled to zero so the cloned point marker starts hidden.
                    point.transform.localScale = Vector3.zero;
                    plusList.Add(point);
                }

                // The lengthened arrays are written back so game code indexing them reaches the
                // new rows.
                EnemyName(__instance) = nameList.ToArray();
                EnemyScore(__instance) = scoreList.ToArray();
                EnemyPlusOne(__instance) = plusList.ToArray();
                Bands[__instance] = bands;
                Plugin.Log.LogInfo($"End-of-round screen: {names.Length} -> {max} other-player rows");
            }
            catch (Exception e) { Plugin.Log.LogError("RoundManager.Start postfix: " + e); }
        }

        // Player loops that stop at four get the player cap as their bound instead.
        internal static IEnumerable<CodeInstruction> Loops_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            MethodInfo cap = AccessTools.PropertyGetter(typeof(Plugin), "Cap");
            int replaced = 0;
            // The bound stops one short so the following instruction can be read.
            for (int i = 0; i + 1 < list.Count; i++)
            {
                // A constant 4 followed directly by a less-than branch is the `< 4` of a loop. A
                // call to the Cap getter also pushes one int, so the stack stays the same. Editing
                // the instruction in place keeps any labels and blocks attached to it.
                if (list[i].opcode == OpCodes.Ldc_I4_4 &&
                    (list[i + 1].opcode == OpCodes.Blt || list[i + 1].opcode == OpCodes.Blt_S))
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = cap;
                    replaced++;
                }
            }
            // Fewer than four rewrites logs a warning instead.
            if (replaced >= 4) Plugin.Log.LogInfo($"Patched end-of-round player loops ({replaced} spots)");
            else Plugin.Log.LogWarning($"End-of-round player loops: found {replaced}, expected 5. The game may have updated.");
            return list;
        }

        // When the round screen is set to be skipped, its setup is replaced by the loading screen only.
        internal static bool InterfaceSetup_Prefix(RoundManager __instance, ref IEnumerator __result)
        {
            // Returning true lets the game's own setup run.
            if (!Plugin.SkipRoundScreenCfg.Value) return true;
            // The original is skipped, and the caller gets the loading-only coroutine as its
            // enumerator.
            __result = LoadingOnly(__instance);
            return false;
        }

        // Hides the scores screen and shows the loading screen.
        private static IEnumerator LoadingOnly(RoundManager rm)
        {
            // C# allows no yield return inside a try that has a catch, so the one-frame wait comes
            // before the try.
            yield return null;
            try
            {
                // Scaling to zero hides the objects without deactivating them.
                if (Container(rm) != null) Container(rm).transform.localScale = Vector3.zero;
                if (Background(rm) != null) Background(rm).transform.localScale = Vector3.zero;
                if (SceneMotor.Instance != null) SceneMotor.Instance.ShowLoadingScreen();
                if (PauseManager.Instance != null) PauseManager.Instance.onEndRoundScreen = false;
            }
            catch (Exception e) { Plugin.Log.LogError("Skip end-of-round screen: " + e); }
        }

        /// <summary>
        /// One slot shared by all RoundManagers, so only one Animate runs at a time.
        /// </summary>
        private static Coroutine running;

        internal static void NextRoundCall_Postfix(RoundManager __instance, int playerId)
        {
            try
            {
                if (Plugin.SkipRoundScreenCfg.Value) return;
                if (!Bands.TryGetValue(__instance, out List<Transform> bands) || bands.Count == 0) return;
                // The previous animation is stopped so two tweens don't drive the same bands.
                if (running != null) __instance.StopCoroutine(running);
                running = __instance.StartCoroutine(Animate(__instance, bands, playerId));
            }
            catch (Exception e) { Plugin.Log.LogError("NextRoundCall postfix: " + e); }
        }

        private static bool SlotUsed(int localId, int slot)
        {
            // Slots leave out the local player. Slots below localId map straight to a player id,
            // and the rest shift up by one. With localId 2, slot 1 is player 1 and slot 2 is
            // player 3.
            int joined = slot < localId ? slot : slot + 1;
            return ClientInstance.playerInstances.ContainsKey(joined);
        }

        private static void Place(RoundManager rm, List<Transform> bands, bool active, float time)
        {
            Transform rest5 = FiveRest(rm), rest6 = SixRest(rm), act5 = FiveActive(rm), act6 = SixActive(rm);
            for (int i = 0; i < bands.Count; i++)
            {
                int row = i + 1;
                // Band i sits i + 1 steps past the sixth position, using the fifth-to-sixth gap.
                // The second extra band goes to act6 + 2 × (act6 − act5).
                Vector3 target = active
                    ? act6.position + (act6.position - act5.position) * row
                    : rest6.position + (rest6.position - rest5.position) * row;
                bands[i].DOMove(target, time).SetEase(Ease.InOutSine);
            }
        }

        private static IEnumerator Animate(RoundManager rm, List<Transform> bands, int localId)
        {
            // The bands first jump to rest, and each extra band is shown only if its slot (i + 3)
            // is taken.
            Place(rm, bands, false, 0f);
            for (int i = 0; i < bands.Count; i++) bands[i].localScale = SlotUsed(localId, i + 3) ? Vector3.one : Vector3.zero;
            // For players five and up, the stock rows are shown only for seats that are taken.
            if (localId >= 4)
            {
                // Here the stock fourth, fifth and sixth bands are checked as slots 0, 1 and 2.
                Transform[] host = { BandFour(rm), BandFive(rm), BandSix(rm) };
                for (int seat = 0; seat < 3; seat++)
                    if (host[seat] != null) host[seat].localScale = SlotUsed(localId, seat) ? Vector3.one : Vector3.zero;
            }
            // The bands wait one frame at rest before sliding in.
            yield return null;
            Place(rm, bands, true, TweenTime(rm));
            // The rows stay in for three seconds, then slide back out.
            yield return new WaitForSeconds(3f);
            Place(rm, bands, false, TweenTime(rm));
            // Cleared so later calls don't try to stop a finished coroutine.
            running = null;
        }

        // Puts the extra rows back at their rest positions and hides their point markers.
        internal static void StopCoroutine_Postfix(RoundManager __instance)
        {
            try
            {
                if (!Bands.TryGetValue(__instance, out List<Transform> bands)) return;
                // The animation is stopped first so it can't move the bands again after the reset.
                if (running != null) { __instance.StopCoroutine(running); running = null; }
                Place(__instance, bands, false, 0f);
                GameObject[] plus = EnemyPlusOne(__instance);
                // Only entries from index 3 on are hidden.
                for (int i = 3; i < plus.Length; i++)
                    if (plus[i] != null) plus[i].transform.localScale = Vector3.zero;
            }
            catch (Exception e) { Plugin.Log.LogError("RoundManager.StopCoroutine postfix: " + e); }
        }
    }
}
