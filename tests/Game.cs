/*
 * The host's side for the tests: one process loads the mod once, as the game does, and every test
 * builds its scene from host parts and steps frames. The mod caches in statics, so tests run one
 * at a time and each clears the objects it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TojiMod.Tests
{
    internal static class Game
    {
        internal static readonly StringBuilder Log = new StringBuilder();
        internal static readonly Plugin Plugin;
        internal static readonly SurvivorDef Survivor;
        internal static readonly ContentPack Pack;
        static readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Every sound is replaced by a steady tone before the first one is loaded, so what is
        /// played can be measured; the shipped placeholders are silent. Each kind's tone has a
        /// length of its own, so the kind played can be told from the samples.
        /// </summary>
        internal const short Tone = 12000;
        internal static int ToneLength(int kind) => 64 + 16 * kind;

        static Game()
        {
            System.Console.SetOut(new Tee(System.Console.Out));
            string[] sounds = { "silk-steel", "chain-catch", "cloud-break", "staff-draw", "katana-contact", "katana-air" };
            for (int kind = 0; kind < sounds.Length; kind++)
            {
                byte[] wave = new byte[44 + 2 * ToneLength(kind)];
                for (int i = 44; i < wave.Length; i += 2) BitConverter.GetBytes(Tone).CopyTo(wave, i);
                File.WriteAllBytes(Path.Combine(Folder, sounds[kind] + ".wav"), wave);
            }
            setenv("WAVEOUT_FILE", Played, 1);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            ContentManager.LoadContent();
            Pack = ContentManager.loadedContentPacks.Single(pack => pack.identifier == "shadow.tojisurvivor");
            Survivor = Pack.survivorDefs.Single();
        }

        /// <summary>
        /// The device stand-in reads WAVEOUT_FILE from the process environment at each write.
        /// </summary>
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        static readonly string Played = Path.GetTempFileName();

        /// <summary>
        /// The stereo samples written to the sound device while the action runs.
        /// </summary>
        internal static short[] Sound(Action play)
        {
            File.WriteAllBytes(Played, new byte[0]);
            play();
            byte[] bytes = File.ReadAllBytes(Played);
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        internal static string Folder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        internal static T Keep<T>(T made) where T : UnityEngine.Object
        {
            Game.made.Add(made as GameObject ?? (made as Component).gameObject);
            return made;
        }

        /// <summary>
        /// The survivor's body at a place, standing on the ground unless told otherwise.
        /// </summary>
        internal static CharacterBody Spawn(Vector3 position, bool grounded = true)
        {
            GameObject body = Keep(UnityEngine.Object.Instantiate(Survivor.bodyPrefab));
            body.transform.position = position;
            body.GetComponent<CharacterMotor>().isGrounded = grounded;
            Steps(1);
            return body.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// An enemy made from the host's own body prefab, on the monster team.
        /// </summary>
        internal static CharacterBody Enemy(Vector3 position)
        {
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").Result;
            GameObject enemy = Keep(UnityEngine.Object.Instantiate(prefab));
            enemy.transform.position = position;
            enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            return enemy.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// A box of world geometry.
        /// </summary>
        internal static BoxCollider Block(Vector3 centre, Vector3 size)
        {
            GameObject block = Keep(new GameObject("World block") { layer = LayerIndex.world.intVal });
            block.transform.position = centre;
            BoxCollider box = block.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        internal static void Steps(int frames)
        {
            for (int i = 0; i < frames; i++) Application.Step();
        }

        /// <summary>
        /// Steps until the condition holds, failing after max frames.
        /// </summary>
        internal static void StepUntil(Func<bool> done, int max = 300)
        {
            for (int frame = 0; !done(); frame++)
            {
                Assert.True(frame < max, "still waiting after " + max + " frames");
                Application.Step();
            }
        }

        /// <summary>
        /// Destroys what the test made, in the next frame.
        /// </summary>
        internal static void Clear()
        {
            foreach (GameObject gone in made) UnityEngine.Object.Destroy(gone);
            made.Clear();
            Steps(1);
        }

        /// <summary>
        /// The body's machine that runs the moves.
        /// </summary>
        internal static EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");

        internal static Rig RigOf(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<Rig>();

        internal static Transform Bone(GameObject owner, string name)
        {
            return owner.GetComponentsInChildren<Transform>(true).First(bone => bone.name == name && bone.IsChildOf(owner.GetComponentInChildren<Rig>(true).transform));
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;

            internal Tee(TextWriter inner)
            {
                this.inner = inner;
            }

            public override Encoding Encoding => inner.Encoding;

            public override void Write(char value)
            {
                inner.Write(value);
                lock (Log) Log.Append(value);
            }
        }
    }
}
