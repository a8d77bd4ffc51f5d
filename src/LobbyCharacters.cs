/*
 * Lobby seats live in LobbyController.previews. Ensure lengthens that array to Plugin.Cap and
 * clones the fourth seat for players five and up, clearing its hat, placing it to the side of and
 * behind the stock row, and leaving it hidden. ShowAllForTest makes every seat visible, and
 * ShowAllForTestLater logs each seat's world and screen position for a while afterwards. When the
 * solo-start setting is on, SoloStart_Prefix forces a true result and SoloStay_Prefix skips its
 * method.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace BigLobby
{
    // The lobby only has four character seats, so players five and up get extra
    // ones cloned from the fourth seat and placed behind the row.
    internal static class LobbyCharacters
    {
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Vector3> InitialPos =
            AccessTools.FieldRefAccess<AboubiPreviewLobby, Vector3>("initialPosition");
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Transform> HatSpot =
            AccessTools.FieldRefAccess<AboubiPreviewLobby, Transform>("hatToWearPosition");

        // How far past the back seat the second row stands while showing.
        internal const float RowDepth = 1.8f;

        // Shows every seat, for seeing whether the extra characters fit the screen.
        internal static void ShowAllForTest()
        {
            LobbyController ctrl = LobbyController.Instance;
            if (ctrl == null) return;
            for (int id = 0; id < Plugin.Cap; id++)
            {
                // Seats Ensure can't provide, or that already have a parentObj, are skipped.
                if (!Ensure(id) || ctrl.previews[id].parentObj != null) continue;
                AboubiPreviewLobby p = ctrl.previews[id];
                p.parentObj = ctrl.gameObject;
                if (p.previewObject != null) p.previewObject.SetActive(true);
            }
            Plugin.Log.LogInfo("Debug: showing test lobby characters for players 5-" + Plugin.Cap);
        }

        internal static bool SoloStart_Prefix(ref bool __result)
        {
            if (!Plugin.SoloStartCfg.Value) return true;
            // The forced result is returned and the original method is skipped.
            __result = true;
            return false;
        }

        internal static bool SoloStay_Prefix()
        {
            // When solo start is on, false skips the original method.
            return !Plugin.SoloStartCfg.Value;
        }

        internal static IEnumerator ShowAllForTestLater()
        {
            yield return new WaitForSeconds(4f);
            ShowAllForTest();
            // Thirty passes five seconds apart log for about 150 seconds.
            for (int i = 0; i < 30; i++)
            {
                yield return new WaitForSeconds(5f);
                LobbyController ctrl = LobbyController.Instance;
                Camera cam = Camera.main;
                if (ctrl == null || cam == null) continue;
                var sb = new StringBuilder("Debug screen x (cam ");
                sb.Append(cam.name).Append(" at ").Append(cam.transform.position).Append("): ");
                for (int j = 0; j < ctrl.previews.Length; j++)
                {
                    if (ctrl.previews[j] == null) continue;
                    Vector3 w = ctrl.previews[j].transform.position;
                    // Gives pixel x and y plus the depth in front of the camera.
                    Vector3 s = cam.WorldToScreenPoint(w);
                    sb.Append($"[{j + 1}] w={w} s=({s.x:0},{s.y:0},{s.z:0.0})  ");
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        // Where a seat stands, whether it is showing or not.
        private static Vector3 HomeOf(AboubiPreviewLobby p)
        {
            Vector3 v = InitialPos(p);
            // A zero initialPosition counts as unset, so the current transform position is used
            // instead.
            return v == Vector3.zero ? p.transform.position : v;
        }

        // Makes sure a seat exists for the player, cloning the fourth seat for players five and up.
        internal static bool Ensure(int id)
        {
            LobbyController ctrl = LobbyController.Instance;
            if (ctrl == null || ctrl.previews == null || id < 0) return false;
            // An existing seat is returned without cloning, so repeated calls are cheap.
            if (id < ctrl.previews.Length && ctrl.previews[id] != null) return true;
            // Only ids 4 to Cap − 1 are cloned, and all four stock seats must exist because their
            // positions drive placement.
            if (id < 4 || id >= Plugin.Cap || ctrl.previews.Length < 4) return false;
            for (int i = 0; i < 4; i++) if (ctrl.previews[i] == null) return false;
            try
            {
                AboubiPreviewLobby[] arr = ctrl.previews;
                // Array.Resize builds a new array, so it is assigned back. Resizing straight to
                // Cap means later ids fit without another resize.
                if (arr.Length <= id) { Array.Resize(ref arr, Plugin.Cap); ctrl.previews = arr; }

                AboubiPreviewLobby source = arr[3];
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
                clone.name = $"{source.gameObject.name}_BigLobby{id + 1}";
                AboubiPreviewLobby preview = clone.GetComponent<AboubiPreviewLobby>();

                // The hat children are destroyed so the clone doesn't wear the fourth seat's hat.
                Transform hat = HatSpot(preview);
                if (hat != null)
                    for (int i = hat.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.Destroy(hat.GetChild(i).gameObject);

                // Players five and up stand behind the seats, four per row.
                int extra = id - 4;
                // For example, id 9 gives extra 5, so row 2 and slot 1.
                int row = extra / 4 + 1;
                int slot = extra % 4;

                Vector3[] homes = { HomeOf(arr[0]), HomeOf(arr[1]), HomeOf(arr[2]), HomeOf(arr[3]) };
                // Sorting by x makes homes[0] the leftmost seat and homes[3] the rightmost,
                // whatever order the seats are in.
                Array.Sort(homes, (p, q) => p.x.CompareTo(q.x));
                Vector3 centre = (homes[0] + homes[3]) * 0.5f;
                Vector3 step = (homes[3] - homes[0]) / 3f;
                // In seat gaps from the centre, the stock seats span −1.5 to 1.5, so these put
                // extras outside both ends, alternating left and right and moving further out for
                // slots 2 and 3.
                float[] order = { -4f, 3.8f, -5.1f, 4.8f };
                Vector3 position = centre + step * order[slot] + Vector3.forward * RowDepth * row;
                clone.transform.position = position;
                clone.transform.rotation = source.transform.rotation;

                // The clone is left hidden. ShowAllForTest is one caller that sets parentObj and
                // activates it.
                preview.parentObj = null;
                if (preview.previewObject != null) preview.previewObject.SetActive(false);

                // Stored in the array so later calls for this id return early.
                arr[id] = preview;
                Plugin.Log.LogInfo($"Lobby character added for player {id + 1}");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError($"Lobby character for player {id + 1}: {e}"); return false; }
        }
    }
}
