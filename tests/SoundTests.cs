/*
 * Job 11: weapon sounds, from FX.Sound through the sound device stand-in, released by the
 * plugin's frame update.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;
using Xunit;

namespace TojiMod.Tests
{
    public class SoundTests : IDisposable
    {
        public void Dispose()
        {
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("100");
            Game.Clear();
        }

        /// <summary>
        /// The device stand-in reads WAVEOUT_FILE from the process environment at each write.
        /// </summary>
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        static short[] Played(string file, Action play)
        {
            File.WriteAllBytes(file, new byte[0]);
            play();
            byte[] bytes = File.ReadAllBytes(file);
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        [Fact]
        public void SoundIsPannedScaledAndReleased()
        {
            string file = Path.GetTempFileName();
            setenv("WAVEOUT_FILE", file, 1);
            GameObject camera = Game.Keep(new GameObject("Camera rig"));
            camera.AddComponent<CameraRigController>();
            GameObject source = Game.Keep(new GameObject("Source"));
            source.transform.position = new Vector3(15, 0, 0);
            Game.Steps(1);

            // To the listener's right: the left channel is silent, the right gets the full level,
            // 0.74 / (1 + 225 / 450) of the tone.
            short[] stereo = Played(file, () => FX.Sound(source, 4));
            Assert.Equal(2 * Game.ToneLength, stereo.Length);
            Assert.Equal(0, stereo[0]);
            Assert.Equal((short)(Game.Tone * (.74f / 1.5f)), stereo[1]);
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("50");
            short[] half = Played(file, () => FX.Sound(source, 4));
            Assert.Equal((short)(Game.Tone * (.74f / 1.5f) * .5f), half[1]);

            // Twelve voices at most until the frame update releases the finished ones.
            Game.Steps(1);
            Assert.Equal(12 * 2 * Game.ToneLength, Played(file, () => { for (int i = 0; i < 13; i++) FX.Sound(source, 0); }).Length);
            Game.Steps(1);
            Assert.Equal(2 * Game.ToneLength, Played(file, () => FX.Sound(source, 0)).Length);
            setenv("WAVEOUT_FILE", "", 1);
        }
    }
}
