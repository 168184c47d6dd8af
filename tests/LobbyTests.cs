/*
 * Job 14: the plugin's lobby watcher tints the named character select panels while this survivor
 * is chosen.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TojiMod.Tests
{
    public class LobbyTests : IDisposable
    {
        public void Dispose()
        {
            // With no network user set, the lobby watcher sees no chosen survivor in later tests.
            LocalUserManager.GetFirstLocalUser().currentNetworkUser = null;
            Game.Clear();
        }

        /// <summary>
        /// A panel is a named child carrying an Image. When a sprite name is given, it gets a blank
        /// 2×2 sprite, because only the name is compared.
        /// </summary>
        static Image Panel(Transform parent, string name, string sprite)
        {
            GameObject panel = new GameObject(name);
            panel.transform.SetParent(parent, false);
            Image image = panel.AddComponent<Image>();
            if (sprite != null) image.sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(.5f, .5f));
            if (sprite != null) image.sprite.name = sprite;
            return image;
        }

        [Fact]
        public void ChoosingThisSurvivorTintsTheNamedPanels()
        {
            // The scene imitates a character select screen: a root named CharacterSelectUI, a
            // pre-game controller, a select controller, and panels under SafeArea.
            GameObject screen = Game.Keep(new GameObject("CharacterSelectUI"));
            Game.Keep(new GameObject("PreGameController")).AddComponent<PreGameController>();
            Panel(screen.transform, "Controller", null).gameObject.AddComponent<CharacterSelectController>();
            Transform safe = Panel(screen.transform, "SafeArea", null).transform;
            Image[] named =
            {
                Panel(safe, "Popup", "texUIPopupRect"), Panel(safe, "GenericMenuButton (Back)", "texUICleanButton"),
                Panel(safe, "Button", "texUICleanButton"), Panel(safe, "RuleBookViewerVertical", "texUIOutline"),
                Panel(Panel(safe, "Launch", "texUILaunchButton").transform, "Slice", "texUIAnimateSliceNakedButton")
            };
            // Tab shares Button's sprite but not its name, Portrait has an unlisted sprite, and
            // Blank has none. The tint therefore depends on the object name and the sprite
            // together.
            Image[] others = { Panel(safe, "Tab", "texUICleanButton"), Panel(safe, "Portrait", "texSurvivorPortrait"), Panel(safe, "Blank", null) };
            NetworkUser player = Game.Keep(new GameObject("NetworkUser")).AddComponent<NetworkUser>();
            LocalUserManager.GetFirstLocalUser().currentNetworkUser = player;
            player.SetSurvivorPreference(Game.Survivor);
            Game.Steps(20);
            // Six tints are expected: the five listed panels plus the Launch panel that parents
            // Slice.
            Assert.Equal(6, safe.GetComponentsInChildren<LobbyPanelTint>(true).Length);
            Assert.All(named, image => Assert.NotNull(image.GetComponent<LobbyPanelTint>()));
            Assert.All(others, image => Assert.Null(image.GetComponent<LobbyPanelTint>()));

            // A white vertex becomes grey 35 with its alpha kept; black becomes 16.
            VertexHelper mesh = new VertexHelper(new[] { new UIVertex { color = new Color32(255, 255, 255, 200) }, new UIVertex { color = new Color32(0, 0, 0, 255) } });
            // ModifyMesh rewrites each vertex colour in place, and PopulateUIVertex reads the
            // result back.
            named[0].GetComponent<LobbyPanelTint>().ModifyMesh(mesh);
            UIVertex vertex = new UIVertex();
            mesh.PopulateUIVertex(ref vertex, 0);
            Assert.Equal((35, 35, 35, 200), (vertex.color.r, vertex.color.g, vertex.color.b, vertex.color.a));
            mesh.PopulateUIVertex(ref vertex, 1);
            Assert.Equal((16, 255), (vertex.color.r, vertex.color.a));

            // Choosing any other survivor, here a fresh empty def, must strip every tint within 20
            // frames.
            player.SetSurvivorPreference(ScriptableObject.CreateInstance<SurvivorDef>());
            Game.Steps(20);
            Assert.Empty(safe.GetComponentsInChildren<LobbyPanelTint>(true));
        }
    }
}
