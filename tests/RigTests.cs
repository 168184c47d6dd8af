/*
 * Jobs 2 and 3: the rig that draws the survivor on a spawned body and on the lobby display, and
 * its animation.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace TojiMod.Tests
{
    public class RigTests : IDisposable
    {
        public void Dispose() => Game.Clear();

        static readonly Figure Model = JsonUtility.FromJson<Figure>(File.ReadAllText(Path.Combine(Game.Folder, "model.json")));

        [Fact]
        public void SpawnedBodyAndDisplayDrawTheFigure()
        {
            CharacterBody body = Game.Spawn(new Vector3(0, 1, 0));
            GameObject display = Game.Keep(UnityEngine.Object.Instantiate(Game.Survivor.displayPrefab));
            Game.Steps(2);
            foreach (GameObject owner in new[] { body.gameObject, display })
            {
                Rig rig = owner.GetComponentInChildren<Rig>(true);
                Transform root = rig.transform.Find("Toji rig");
                Assert.All(owner.GetComponentsInChildren<Renderer>(true).Where(renderer => !renderer.transform.IsChildOf(root)), renderer => Assert.True(renderer.forceRenderingOff));
                Assert.Equal(Model.bones.Select(bone => bone.name).OrderBy(name => name),
                    root.GetComponentsInChildren<Transform>(true).Where(bone => bone != root && !bone.GetComponent<Light>()).Select(bone => bone.name).OrderBy(name => name));
                foreach (string bone in Model.meshes.Select(part => part.bone).Distinct())
                {
                    Transform joint = Game.Bone(owner, bone);
                    Assert.Equal("Toji " + bone, joint.GetComponent<MeshFilter>().sharedMesh.name);
                    Assert.Same(Surface.Material, joint.GetComponent<MeshRenderer>().sharedMaterial);
                }
            }
            Assert.Null(body.gameObject.GetComponentInChildren<Light>(true));
            Light fill = display.GetComponentInChildren<Light>(true);
            Assert.Equal((LightType.Point, 1 << display.GetComponentInChildren<Rig>(true).gameObject.layer), (fill.type, fill.cullingMask));

            // The lobby loops the select pose with the sword held out of the right palm.
            Transform katana = Game.Bone(display, "katana"), hand = Game.Bone(display, "hand1"), torso = Game.Bone(display, "torso");
            Assert.True(katana.gameObject.activeSelf);
            Assert.Equal(0.035f, Vector3.Distance(katana.position, hand.TransformPoint(new Vector3(0, -.057f, .012f))), 3);
            Quaternion sway = torso.localRotation;
            Game.Steps(20);
            Assert.NotEqual(sway, torso.localRotation);
        }
    }
}
