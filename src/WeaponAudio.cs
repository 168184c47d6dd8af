/*
 * Plays short stereo weapon sounds straight through the Windows waveOut device. Each sound is
 * panned and attenuated by its source's position relative to the first camera rig. Play lazily
 * loads six WAV files into a shared sample table, scales them into a new stereo buffer and queues
 * it on a device handle it opens itself. Each playing sound is tracked as a Voice that owns its
 * handle and two unmanaged blocks. Update must be called regularly: it alone releases finished
 * voices, and Play refuses new sounds once twelve are outstanding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace TojiMod
{
    internal static class WeaponAudio
    {
        /// <summary>
        /// Mirrors the waveOut format block; packing of 2 gives the 18-byte layout, with the
        /// trailing extra field left at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            public ushort tag, channels;
            public uint rate, bytes;
            public ushort align, bits, extra;
        }

        /// <summary>
        /// Mirrors the waveOut buffer header; it lives in unmanaged memory so the device can set
        /// its flags during playback.
        /// </summary>
        private struct Header
        {
            public IntPtr data;
            public uint length, recorded;
            public UIntPtr user;
            public uint flags, loops;
            public IntPtr next;
            public UIntPtr reserved;
        }

        /// <summary>
        /// One queued sound: the device handle plus the unmanaged header and sample block, all
        /// freed together once playback is done.
        /// </summary>
        private class Voice
        {
            public IntPtr device, header, data;
        }

        private static readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Header size passed to every waveOut call, taken from the marshalled layout so it follows
        /// pointer width.
        /// </summary>
        private static readonly uint size = (uint)Marshal.SizeOf(typeof(Header));
        /// <summary>
        /// Mono 16-bit samples per sound, indexed by Play's kind argument in the order of its name
        /// list.
        /// </summary>
        private static short[][] pcm;

        [DllImport("winmm", EntryPoint = "waveOutOpen")]
        private static extern uint waveOutOpen(out IntPtr handle, uint id, ref Format format,
            IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm", EntryPoint = "waveOutPrepareHeader")]
        private static extern uint waveOutPrepareHeader(IntPtr h, IntPtr head, uint size);
        [DllImport("winmm", EntryPoint = "waveOutWrite")]
        private static extern uint waveOutWrite(IntPtr h, IntPtr head, uint size);
        [DllImport("winmm", EntryPoint = "waveOutUnprepareHeader")]
        private static extern uint waveOutUnprepareHeader(IntPtr h, IntPtr head, uint size);
        [DllImport("winmm", EntryPoint = "waveOutClose")]
        private static extern uint waveOutClose(IntPtr h);

        /// <summary>
        /// Reads a console variable as a percentage and returns it scaled to 0 to 1; for example 50
        /// gives 0.5 and 250 gives 1. A missing or unparsable variable gives full gain.
        /// </summary>
        private static float Gain(string name)
        {
            BaseConVar value = RoR2.Console.instance.FindConVar(name);
            float parsed;
            return value != null && float.TryParse(value.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out parsed) ? Mathf.Clamp01(parsed * .01f) : 1;
        }

        internal static void Update()
        {
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice voice = voices[i];
                // Bit 1 is the done flag the device sets when the buffer finishes; voices without
                // it stay queued.
                if ((((Header)Marshal.PtrToStructure(voice.header, typeof(Header))).flags & 1u) == 0) continue;
                // Unprepare comes before close and before freeing, since the device refers to the
                // header until then.
                waveOutUnprepareHeader(voice.device, voice.header, size);
                waveOutClose(voice.device);
                Marshal.FreeHGlobal(voice.header);
                Marshal.FreeHGlobal(voice.data);
                voices.RemoveAt(i);
            }
        }

        internal static void Play(GameObject source, int kind)
        {
            // Caps outstanding voices at twelve and plays nothing in batch mode.
            if (voices.Count >= 12 || Application.isBatchMode) return;
            if (pcm == null)
            {
                string[] names = { "silk-steel", "chain-catch", "cloud-break", "staff-draw",
                    "katana-contact", "katana-air" };
                pcm = new short[names.Length][];
                for (int i = 0; i < names.Length; i++)
                {
                    byte[] file = File.ReadAllBytes(Path.Combine(Plugin.Folder, names[i] + ".wav"));
                    // Treats every byte after a 44-byte header as 16-bit samples; a 44,144-byte
                    // file gives 22,050 samples, one second at the playback rate.
                    pcm[i] = new short[(file.Length - 44) / 2];
                    Buffer.BlockCopy(file, 44, pcm[i], 0, file.Length - 44);
                }
            }
            Transform listener = CameraRigController.readOnlyInstancesList.Count > 0
                ? CameraRigController.readOnlyInstancesList[0].transform : null;
            // Without a camera rig the offset is zero, which gives the nearest level and centre
            // pan.
            Vector3 offset = listener ? source.transform.position - listener.position : Vector3.zero;
            // Pan runs from -1 (left) to 1 (right), by how far the direction to the source lies
            // along the listener's right axis.
            float pan = listener ? Vector3.Dot(listener.right, offset.normalized) : 0;
            // Distance attenuation halves the level at about 21.2 units and divides it by 3 at 30
            // units, since 900 / 450 = 2.
            float level = .74f * Gain("volume_master") * Gain("volume_sfx")
                / (1 + offset.sqrMagnitude / 450);
            if (level < .001f) return;
            short[] wave = pcm[kind];
            short[] stereo = new short[wave.Length * 2];
            // Equal-power pan: at pan 0 both channels get level times about 0.707; at pan 1 left
            // is 0 and right is the full level.
            float left = level * Mathf.Sqrt((1 - pan) * .5f);
            float right = level * Mathf.Sqrt((1 + pan) * .5f);
            for (int i = 0; i < wave.Length; i++)
            {
                stereo[i * 2] = (short)(wave[i] * left);
                stereo[i * 2 + 1] = (short)(wave[i] * right);
            }
            // PCM at 22,050 Hz with two 16-bit channels is 4 bytes per frame, so 88,200 bytes per
            // second.
            Format format = new Format { tag = 1, channels = 2, rate = 22050, bytes = 88200, align = 4, bits = 16 };
            Voice voice = new Voice();
            // Uses the default wave mapper device; each sound opens its own device handle.
            if (waveOutOpen(out voice.device, 0xffffffffU, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;
            voice.data = Marshal.AllocHGlobal(stereo.Length * 2);
            Marshal.Copy(stereo, 0, voice.data, stereo.Length);
            voice.header = Marshal.AllocHGlobal((int)size);
            // Length is in bytes, two per sample; the other header fields start at zero for the
            // device to fill.
            Header head = new Header { data = voice.data, length = (uint)(stereo.Length * 2) };
            Marshal.StructureToPtr(head, voice.header, false);
            // Only a successfully queued voice is tracked; otherwise its handle and memory are
            // released at once.
            if (waveOutPrepareHeader(voice.device, voice.header, size) == 0
                && waveOutWrite(voice.device, voice.header, size) == 0) voices.Add(voice);
            else
            {
                waveOutUnprepareHeader(voice.device, voice.header, size);
                waveOutClose(voice.device);
                Marshal.FreeHGlobal(voice.header);
                Marshal.FreeHGlobal(voice.data);
            }
        }
    }
}
