/*
 * Greys out selected character-select panels while the first local player's chosen survivor uses
 * Plugin.Body. Watch polls for qualifying Image components under the lobby's SafeArea and adds a
 * LobbyPanelTint to each, whose ModifyMesh then recolours their vertices. When another survivor is
 * picked, the added components are destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TojiMod {
    // Dampens only the character-select UI panels while Toji is selected.
    internal class LobbyPanelTint : BaseMeshEffect {
        public override void ModifyMesh(VertexHelper mesh) {
            if (!IsActive()) return;
            UIVertex vertex = new UIVertex();
            for (int i = 0; i < mesh.currentVertCount; i++) {
                mesh.PopulateUIVertex(ref vertex, i);
                Color32 c = vertex.color;
                // Grey from the brightest channel: 255 gives 16 + 19.125 = 35 and black gives 16;
                // alpha is kept.
                byte lum = (byte)(16 + Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 0.075f);
                vertex.color = new Color32(lum, lum, lum, c.a);
                mesh.SetUIVertex(vertex, i);
            }
        }

        internal static IEnumerator Watch() {
            List<LobbyPanelTint> tints = new List<LobbyPanelTint>();
            List<Image> images = new List<Image>();
            WaitForSecondsRealtime tick = new WaitForSecondsRealtime(0.35f);
            CharacterSelectController lobby = null;
            while (true) {
                // Waits .35 s of real time per poll, so time scale does not slow it.
                yield return tick;
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                NetworkUser player = user == null ? null : user.currentNetworkUser;
                SurvivorDef picked = PreGameController.instance && player ? player.GetSurvivorPreference() : null;
                if (!picked || picked.bodyPrefab != Plugin.Body) {
                    foreach (LobbyPanelTint tint in tints) if (tint) Object.Destroy(tint);
                    tints.Clear();
                    continue;
                }
                // The controller is found once and cached; a destroyed one tests false and is
                // looked up again.
                if (!lobby) lobby = Object.FindObjectOfType<CharacterSelectController>();
                if (!lobby) continue;
                Transform safeArea = lobby.transform.root.Find("SafeArea");
                if (!safeArea) continue;
                safeArea.GetComponentsInChildren(false, images);
                foreach (Image image in images) {
                    // Skips images without a sprite and ones already tinted, so repeated polls add
                    // no duplicates.
                    if (!image.sprite || image.GetComponent<LobbyPanelTint>()) continue;
                    string art = image.sprite.name;
                    bool panel = art == "texUIPopupRect" || art == "texUICleanPanel" ||
                        art == "texUIAnimateSliceNakedButton" || art == "texUILaunchButton" ||
                        (art == "texUICleanButton" &&
                            (image.name.StartsWith("GenericMenuButton") || image.name == "Button")) ||
                        image.name == "RuleBookViewerVertical";
                    if (panel) tints.Add(image.gameObject.AddComponent<LobbyPanelTint>());
                }
                // Drops entries whose components were destroyed.
                tints.RemoveAll(t => !t);
            }
        }
    }
}
