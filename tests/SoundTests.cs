/*
 * Job 11: weapon sounds, from FX.Sound through the sound device stand-in, released by the
 * plugin's frame update.
 */
using System;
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

        [Fact]
        public void SoundIsPannedScaledAndReleased()
        {
            GameObject camera = Game.Keep(new GameObject("Camera rig"));
            camera.AddComponent<CameraRigController>();
            GameObject source = Game.Keep(new GameObject("Source"));
            source.transform.position = new Vector3(15, 0, 0);
            Game.Steps(1);

            // To the listener's right: the left channel is silent, the right gets the full level,
            // 0.74 / (1 + 225 / 450) of the tone.
            short[] stereo = Game.Sound(() => FX.Sound(source, 4));
            Assert.Equal(2 * Game.ToneLength(4), stereo.Length);
            Assert.Equal(0, stereo[0]);
            Assert.Equal((short)(Game.Tone * (.74f / 1.5f)), stereo[1]);
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("50");
            short[] half = Game.Sound(() => FX.Sound(source, 4));
            Assert.Equal((short)(Game.Tone * (.74f / 1.5f) * .5f), half[1]);

            // Twelve voices at most until the frame update releases the finished ones.
            Game.Steps(1);
            Assert.Equal(12 * 2 * Game.ToneLength(0), Game.Sound(() => { for (int i = 0; i < 13; i++) FX.Sound(source, 0); }).Length);
            Game.Steps(1);
            Assert.Equal(2 * Game.ToneLength(0), Game.Sound(() => FX.Sound(source, 0)).Length);
        }
    }
}
