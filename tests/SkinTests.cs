/*
 * Jobs 12 and 13: a custom skin (survivor.skin) and a custom blade (bakufu.bin) in the plugin
 * folder, written here in the formats that SurvivorSkin and Bakufu read. Each loader tries once a
 * process, so these tests reset it around their own files and remove the files afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;

namespace TojiMod.Tests
{
    public class SkinTests : IDisposable
    {
        /// <summary>
        /// Both files sit in the plugin folder the loaders read; Dispose deletes them so later
        /// tests see no custom assets.
        /// </summary>
        static readonly string Skin = Path.Combine(Game.Folder, "survivor.skin"), Blade = Path.Combine(Game.Folder, "bakufu.bin");
        /// <summary>
        /// The same PNG serves as image data in both file formats.
        /// </summary>
        static readonly byte[] Png = File.ReadAllBytes(Path.Combine(Game.Folder, "skill0.png"));
        /// <summary>
        /// Prop meshes that must stay plain MeshFilters when the skin replaces only the figure.
        /// </summary>
        static readonly string[] Props = { "katana", "sheath", "spear", "staff", "staffLink1", "staffLink2" };

        /// <summary>
        /// Clears loader caches so this test's files are read even if an earlier test loaded some.
        /// </summary>
        public SkinTests() => Forget();

        public void Dispose()
        {
            File.Delete(Skin);
            File.Delete(Blade);
            Forget();
            Game.Clear();
        }

        /// <summary>
        /// Sets each listed static field to null on both loaders by reflection; a name one loader
        /// lacks is skipped by the null-conditional, so one list serves both.
        /// </summary>
        static void Forget()
        {
            foreach (Type loader in new[] { typeof(SurvivorSkin), typeof(Bakufu) })
                foreach (string cached in new[] { "attempted", "meshes", "blade", "scabbard" })
                    loader.GetField(cached, BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, null);
        }

        static void Write(string path, Action<BinaryWriter> content)
        {
            // Disposing the writer flushes and closes the file before the game reads it.
            using (BinaryWriter writer = new BinaryWriter(File.Create(path))) content(writer);
        }

        /// <summary>
        /// BinaryWriter writes each float as four little-endian bytes, in order.
        /// </summary>
        static void Floats(BinaryWriter writer, params float[] values)
        {
            foreach (float value in values) writer.Write(value);
        }

        /// <summary>
        /// Layout: tag, part count as a byte, two length-prefixed bone names, then per part the
        /// vertex and index counts, PNG size and bytes, three vertices and three indices.
        /// </summary>
        static void WriteSkin(uint tag)
        {
            Write(Skin, writer =>
            {
                writer.Write(tag);
                writer.Write((byte)2);
                writer.Write("hips");
                writer.Write("head");
                for (int part = 0; part < 2; part++)
                {
                    writer.Write(3);
                    writer.Write(3);
                    writer.Write(Png.Length);
                    writer.Write(Png);
                    for (int vertex = 0; vertex < 3; vertex++)
                    {
                        // Each vertex is eight floats, with x the vertex number and y the part
                        // number plus one; then four bone bytes, the first being the part, so part
                        // 0 binds to hips and part 1 to head, with all weight on that bone.
                        Floats(writer, vertex, part + 1, 0, 0, 0, -1, 0, 0);
                        writer.Write(new byte[] { (byte)part, 0, 0, 0 });
                        Floats(writer, 1, 0, 0, 0);
                    }
                    foreach (int index in new[] { 0, 1, 2 }) writer.Write(index);
                }
            });
        }

        [Fact]
        public void SkinReplacesTheFigureButNotTheProps()
        {
            // The accepted tag; the second case writes it plus one and expects the fallback.
            WriteSkin(0x314B5354);
            CharacterBody body = Game.Spawn(new Vector3(0, 1, 0));
            Transform root = body.gameObject.GetComponentInChildren<Rig>(true).transform.Find("Toji rig");
            SkinnedMeshRenderer[] skins = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The two parts become skinned meshes named body and hair, each bound to the spawned
            // body's hips and head.
            Assert.Equal(new[] { "Toji body", "Toji hair" }, skins.Select(skin => skin.sharedMesh.name));
            Assert.All(skins, skin => Assert.Equal(new[] { Game.Bone(body.gameObject, "hips"), Game.Bone(body.gameObject, "head") }, skin.bones));
            // Both lists are sorted, so child order does not matter.
            Assert.Equal(Props.OrderBy(name => name), root.GetComponentsInChildren<MeshFilter>(true).Select(mesh => mesh.name).OrderBy(name => name));

            Forget();
            WriteSkin(0x314B5355);
            CharacterBody plain = Game.Spawn(new Vector3(5, 1, 0));
            Assert.Contains("Toji: using original model. Unknown Toji skin format", Game.Log.ToString());
            Assert.Empty(plain.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            // With caches cleared and the wrong tag, the body keeps the original model: no skinned
            // renderers and 23 mesh filters.
            Assert.Equal(23, plain.GetComponentsInChildren<MeshFilter>(true).Length);
        }

        /// <summary>
        /// Blade layout: vertex count, index count, image size, three eight-float vertices, three
        /// indices, then the image bytes last.
        /// </summary>
        static void WriteBlade(byte[] image)
        {
            Write(Blade, writer =>
            {
                writer.Write(3);
                writer.Write(3);
                writer.Write(image.Length);
                Floats(writer, 0, 0, 0, 0, 0, 1, 0, 0);
                Floats(writer, .1f, .5f, 0, 0, 0, 1, 1, 0);
                Floats(writer, 0, .6f, 0, 0, 0, 1, 1, 1);
                foreach (int index in new[] { 0, 1, 2 }) writer.Write(index);
                writer.Write(image);
            });
        }

        [Fact]
        public void BladeReplacesTheKatanaAndFitsTheSheath()
        {
            WriteBlade(Png);
            CharacterBody body = Game.Spawn(new Vector3(0, 1, 0));
            Game.Steps(1);
            Transform katana = Game.Bone(body.gameObject, "katana"), sheath = Game.Bone(body.gameObject, "sheath");
            Mesh blade = katana.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("Bakufu", blade.name);
            // Above the guard the blade is stretched 1.35 long and 1.18 wide; below it stays.
            Assert.Equal(new Vector3(0, 0, 0), blade.vertices[0]);
            // Vertex 1 at (0.1, 0.5) lies above the guard at 0.043: x becomes 0.1 × 1.18 = 0.118
            // and y 0.043 + 0.457 × 1.35 ≈ 0.660; Vector3 == compares within a small tolerance.
            Assert.True(new Vector3(.118f, .043f + .457f * 1.35f, 0) == blade.vertices[1]);
            // The original sheath is hidden, a scabbard mesh is added under it, and the stowed
            // copy shares the very same mesh object as the drawn blade.
            Assert.False(sheath.GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(sheath.Find("Bakufu scabbard").GetComponent<MeshFilter>().sharedMesh);
            GameObject stowed = sheath.Find("Stowed Bakufu").gameObject;
            Assert.Same(blade, stowed.GetComponent<MeshFilter>().sharedMesh);

            // The stowed blade shows exactly while the drawn one does not.
            Assert.Equal((false, true), (katana.gameObject.activeSelf, stowed.activeSelf));
            body.inputBank.skill1.down = true;
            // Two frames of primary draw the blade, which swaps which copy is active.
            Game.Steps(2);
            Assert.Equal((true, false), (katana.gameObject.activeSelf, stowed.activeSelf));
            // Clears the first body before the failing case.
            Game.Clear();

            Forget();
            // Four bytes are not a usable image, so the katana keeps its original mesh and no
            // stowed copy is added.
            WriteBlade(new byte[] { 1, 2, 3, 4 });
            CharacterBody plain = Game.Spawn(new Vector3(5, 1, 0));
            Assert.Contains("Bakufu unavailable, using original katana. Bakufu atlas", Game.Log.ToString());
            Assert.Equal("Toji katana", Game.Bone(plain.gameObject, "katana").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Null(Game.Bone(plain.gameObject, "sheath").Find("Stowed Bakufu"));
        }
    }
}
