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

        /// <summary>
        /// The figure description is read from model.json beside the plugin once, when the class is
        /// first used. It supplies each bone's parent name and the bone each mesh part hangs on.
        /// </summary>
        static readonly Figure Model = JsonUtility.FromJson<Figure>(File.ReadAllText(Path.Combine(Game.Folder, "model.json")));

        [Fact]
        public void SpawnedBodyAndDisplayDrawTheFigure()
        {
            CharacterBody body = Game.Spawn(new Vector3(0, 1, 0));
            GameObject display = Game.Keep(UnityEngine.Object.Instantiate(Game.Survivor.displayPrefab));
            // Two frames give the rigs on the body and the display time to build.
            Game.Steps(2);
            foreach (GameObject owner in new[] { body.gameObject, display })
            {
                Rig rig = owner.GetComponentInChildren<Rig>(true);
                Transform root = rig.transform.Find("Toji rig");
                // An empty parent name means the bone sits directly under the "Toji rig" root.
                Assert.All(Model.bones, bone => Assert.Equal(bone.parent == "" ? root : Game.Bone(owner, bone.parent), Game.Bone(owner, bone.name).parent));
                // Every renderer outside the rig root, such as the host's own model parts, must be
                // forced off so that only the figure draws.
                Assert.All(owner.GetComponentsInChildren<Renderer>(true).Where(renderer => !renderer.transform.IsChildOf(root)), renderer => Assert.True(renderer.forceRenderingOff));
                // Under the root there must be exactly the JSON bones, apart from light objects.
                Assert.Equal(Model.bones.Select(bone => bone.name).OrderBy(name => name),
                    root.GetComponentsInChildren<Transform>(true).Where(bone => bone != root && !bone.GetComponent<Light>()).Select(bone => bone.name).OrderBy(name => name));
                // Several mesh parts can share a bone. Each such bone carries one mesh named "Toji
                // " plus the bone name, and all of them share one material.
                foreach (string bone in Model.meshes.Select(part => part.bone).Distinct())
                {
                    Transform joint = Game.Bone(owner, bone);
                    Assert.Equal("Toji " + bone, joint.GetComponent<MeshFilter>().sharedMesh.name);
                    Assert.Same(Surface.Material, joint.GetComponent<MeshRenderer>().sharedMaterial);
                }
            }
            Assert.Null(body.gameObject.GetComponentInChildren<Light>(true));
            Light fill = display.GetComponentInChildren<Light>(true);
            // Only the display gets a fill light, a point light whose culling mask is the single
            // bit of the rig's layer, so it lights nothing else.
            Assert.Equal((LightType.Point, 1 << display.GetComponentInChildren<Rig>(true).gameObject.layer), (fill.type, fill.cullingMask));

            // The lobby loops the select pose with the sword held out of the right palm.
            Transform katana = Game.Bone(display, "katana"), hand = Game.Bone(display, "hand1"), torso = Game.Bone(display, "torso");
            Assert.True(katana.gameObject.activeSelf);
            Assert.Equal(0.035f, Vector3.Distance(katana.position, hand.TransformPoint(new Vector3(0, -.057f, .012f))), 3);
            // A change in torso rotation over 20 frames shows that the lobby pose keeps animating.
            Quaternion sway = torso.localRotation;
            Game.Steps(20);
            Assert.NotEqual(sway, torso.localRotation);
        }

        /// <summary>
        /// Turn returns the angle between two rotations in degrees, as 2·acos(|dot|). The absolute
        /// value treats q and −q as the same rotation, and Min keeps rounding above 1 from making
        /// acos return NaN. For example, identity against a 90° turn gives a dot of 0.7071, so acos
        /// is 45° and the result is 90°.
        /// </summary>
        static float Turn(Quaternion a, Quaternion b)
        {
            float dot = Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
            return 2 * (float)Math.Acos(Math.Min(1, dot)) * 180 / (float)Math.PI;
        }

        /// <summary>
        /// How far the right thigh turns over a second of running at a speed.
        /// </summary>
        static float Stride(CharacterBody body, float speed, bool sprint)
        {
            body.isSprinting = sprint;
            body.characterMotor.velocity = new Vector3(0, 0, speed);
            Transform thigh = Game.Bone(body.gameObject, "thigh1"), hips = Game.Bone(body.gameObject, "hips");
            // Twenty frames let the gait settle before measuring. The thigh's turn is then summed
            // frame by frame over 50 frames.
            Game.Steps(20);
            float turned = 0;
            for (int frame = 0; frame < 50; frame++)
            {
                Quaternion before = thigh.localRotation;
                Vector3 height = hips.localPosition;
                Game.Steps(1);
                // The hips must bob on every single frame while running.
                Assert.NotEqual(height, hips.localPosition);
                turned += Turn(before, thigh.localRotation);
            }
            return turned;
        }

        [Fact]
        public void RunningCyclesTheLegsAndCutsDrawAndSheatheTheKatana()
        {
            CharacterBody body = Game.Spawn(new Vector3(0, 1, 0));
            body.inputBank.moveVector = Vector3.forward;
            float run = Stride(body, 5, false);
            Assert.True(run > 100);
            // Sprinting at 10 must swing the thigh more than 1.3 times as far as running at 5.
            Assert.True(Stride(body, 10, true) > run * 1.3f);
            body.characterMotor.velocity = Vector3.zero;
            body.inputBank.moveVector = Vector3.zero;
            // Thirty frames stopped return the rig to idle, so the cut starts with the katana
            // sheathed.
            Game.Steps(30);

            // The cut draws the blade out of the sheath's mouth and swings it; afterwards it
            // recovers into the sheath and the drawn katana is hidden again.
            Transform katana = Game.Bone(body.gameObject, "katana"), sheath = Game.Bone(body.gameObject, "sheath");
            // The gap is measured from a point 0.043 along the katana's up axis to a point 0.02
            // along the sheath's up axis. It starts under 0.05 as the blade appears at the mouth
            // and grows past 0.77 once it is swung clear.
            Func<float> gap = () => Vector3.Distance(katana.position + katana.up * .043f, sheath.position + sheath.up * .02f);
            Assert.False(katana.gameObject.activeSelf);
            body.inputBank.skill1.down = true;
            Game.Steps(1);
            // The key is released after one frame, so exactly one cut runs.
            body.inputBank.skill1.down = false;
            Assert.True(katana.gameObject.activeSelf);
            Assert.True(gap() < .05f);
            float widest = 0;
            // The blade's direction at the moment of drawing is kept, and the swing is the largest
            // angle away from it.
            Vector3 blade = katana.up;
            float swung = 0;
            // The cut's reach follows its phase and is full from .27, which the rig also writes
            // to the staff links: (10, 0, -54 + 60 x reach).
            Transform link = Game.Bone(body.gameObject, "staffLink1");
            // The value starts at 180, the most Turn can return, and keeps the closest the link
            // comes to full unfolding. At reach 1, −54 + 60 gives the z of 6 in the target.
            float unfolded = 180;
            for (int frame = 0; frame < 14; frame++)
            {
                Game.Steps(1);
                widest = Math.Max(widest, gap());
                swung = Math.Max(swung, (float)(Math.Acos(Math.Min(1, Vector3.Dot(blade, katana.up))) * 180 / Math.PI));
                unfolded = Math.Min(unfolded, Turn(Quaternion.Euler(10, 0, 6), link.localRotation));
            }
            Assert.True(widest > .77f);
            Assert.True(swung > 60);
            Assert.True(unfolded < .1f);
            // Ten frames after the checked window, the blade is still out. It must then be hidden
            // within another 30.
            Game.Steps(10);
            Assert.True(katana.gameObject.activeSelf);
            Game.StepUntil(() => !katana.gameObject.activeSelf, 30);
        }
    }
}
