/*
 * Player select's slot markers are grown up to Plugin.Cap. The method takes the highest
 * PopulateMenuSlots id among all markers, including inactive ones, and the marker just below it.
 * It clones the highest one for each missing id, offset by the gap between those two, and sets
 * each clone's id through a field reference. Errors are logged, not thrown.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace BigLobby
{
    // Player select shows a marker for each player slot.
    // Markers are added up to the player cap, continuing the spacing of the last two.
    internal static class SlotMarkers
    {
        private static readonly AccessTools.FieldRef<PopulateMenuSlots, int> Id =
            AccessTools.FieldRefAccess<PopulateMenuSlots, int>("id");

        internal static void Extend()
        {
            try
            {
                PopulateMenuSlots[] all = UnityEngine.Object.FindObjectsOfType<PopulateMenuSlots>(true);
                PopulateMenuSlots endSlot = null, before = null;
                int last = -1;
                foreach (PopulateMenuSlots s in all) if (Id(s) > last) last = Id(s);
                // The method needs at least two ids and room below the cap. With ids 0 to 3 and a
                // cap of 8, ids 4 to 7 are added.
                if (last < 1 || last + 1 >= Plugin.Cap) return;
                foreach (PopulateMenuSlots s in all)
                {
                    if (Id(s) == last) endSlot = s;
                    else if (Id(s) == last - 1) before = s;
                }
                if (endSlot == null || before == null) return;
                Vector3 step = endSlot.transform.position - before.transform.position;

                int added = 0;
                for (int id = last + 1; id < Plugin.Cap; id++)
                {
                    GameObject marker = UnityEngine.Object.Instantiate(endSlot.gameObject, endSlot.transform.parent);
                    marker.name = $"{endSlot.gameObject.name}_BigLobby{id + 1}";
                    // With last at 3, id 5 sits two gaps past the end marker.
                    marker.transform.position = endSlot.transform.position + step * (id - last);
                    // Each clone is given its own id, not the end marker's copied one.
                    Id(marker.GetComponent<PopulateMenuSlots>()) = id;
                    added++;
                }
                Plugin.Log.LogInfo($"Open-slot markers added: {added}");
            }
            catch (Exception e) { Plugin.Log.LogError("Open-slot markers: " + e); }
        }
    }
}
