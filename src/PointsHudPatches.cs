/*
 * Before the match points HUD starts, grows its plate array to Cap - 2 entries and its material
 * and text arrays to Cap entries. It does this by cloning the last plate and text and recolouring
 * the last material. The grown arrays are written back through field refs. Patches.ClampSecondary
 * and Patches.PointsHudTeam_Prefix still guard any entry this leaves short.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using TMPro;

namespace BigLobby;

/// <summary>
/// Team logic indexes the match points HUD's plates, materials and texts by team number, so extra teams need
/// real objects to point at.
/// </summary>
internal static class PointsHudPatches
{
    internal static void Start_Prefix(MatchPoitnsHUD __instance)
    {
        try
        {
            int cap = Plugin.Cap;
            var secondary = Secondary(__instance);
            var mats = ActiveMats(__instance);
            var texts = Texts(__instance);

            // A stripped-down copy of this screen may not have the arrays set up.
            if (secondary == null || secondary.Length < 2 ||
                mats == null || mats.Length == 0 ||
                texts == null || texts.Length < 4)
                return;
            // A HUD that already has room for Cap teams is left as is.
            if (secondary.Length >= cap - 2 && mats.Length >= cap && texts.Length >= cap)
                return;

            var extraMeshes = secondary.ToList();
            var extraTexts = texts.ToList();
            var extraMats = mats.ToList();

            // Clone the last existing plate and text, continuing their spacing.
            var plateBase = secondary[secondary.Length - 1];
            var plateStep = plateBase.transform.position - secondary[secondary.Length - 2].transform.position;
            var textBase = texts[texts.Length - 1];
            var textStep = textBase.transform.position - texts[texts.Length - 2].transform.position;

            // The text may be parented to its bar or placed on its own, and we copy whichever it is.
            bool follows = textBase.transform.IsChildOf(plateBase.transform);

            // Team n uses plate n - 2, so the loop starts at the first team without a plate. With
            // 2 plates and Cap 6, teams 4 and 5 get offsets 1 and 2 past the last plate.
            for (int number = 2 + secondary.Length; number < cap; number++)
            {
                int offset = number - 1 - secondary.Length;

                var plate = Object.Instantiate(plateBase.gameObject, plateBase.transform.parent);
                plate.name = $"{plateBase.name}_BigLobby{number + 1}";
                plate.transform.position = plateBase.transform.position + plateStep * offset;
                // New plates start hidden.
                plate.SetActive(false);
                extraMeshes.Add(plate.GetComponent<MeshRenderer>());

                // When the text sits under the plate, the matching child inside the cloned plate
                // is used, so no separate text is created or moved.
                var text = follows
                    ? CloneUtil.FindSame(textBase.transform, plateBase.transform, plate.transform).GetComponent<TMP_Text>()
                    : Object.Instantiate(textBase.gameObject, textBase.transform.parent).GetComponent<TMP_Text>();
                if (!follows)
                    text.transform.position = textBase.transform.position + textStep * offset;
                text.text = "";
                // Text index equals team number. A clone is appended when the list reaches exactly
                // this number and replaces an entry when the list is longer; otherwise it is not
                // stored.
                if (extraTexts.Count == number)
                    extraTexts.Add(text);
                else if (extraTexts.Count > number)
                    extraTexts[number] = text;
            }

            // Each extra team gets its own colour of plate.
            for (int i = extraMats.Count; i < cap; i++)
                extraMats.Add(CloneUtil.Recolor(mats[mats.Length - 1], CloneUtil.ExtraColors[(i - mats.Length) % CloneUtil.ExtraColors.Length]));

            // Field refs write the new arrays back onto the HUD.
            Secondary(__instance) = extraMeshes.ToArray();
            Texts(__instance) = extraTexts.ToArray();
            ActiveMats(__instance) = extraMats.ToArray();
            Plugin.Log.LogInfo($"Team points HUD: room for {2 + extraMeshes.Count} teams");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("MatchPoitnsHUD.Start prefix: " + ex);
        }
    }

    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer[]> Secondary =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer[]>("secondaryPointObjects");
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, Material[]> ActiveMats =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, Material[]>("activeMaterials");
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, TMP_Text[]> Texts =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, TMP_Text[]>("pointsTexts");
}
