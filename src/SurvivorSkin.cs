/*
 * Builds a two-part skinned model, body and hair, from a binary file in the plugin folder and
 * attaches it to a character rig. Attach loads the file only on its first call. The meshes,
 * materials and bone names are kept in static fields that every later call reuses. Load computes
 * bind poses from the rig's pose at that first call, so all later attachments share those poses.
 * IsProp separately sorts joint names into weapon props and others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TojiMod
{
    internal static class SurvivorSkin
    {
        /// <summary>
        /// Set only after both parts load; while null, Attach returns false and the original model
        /// stays.
        /// </summary>
        private static Mesh[] meshes;
        private static Material[] materials;
        private static string[] boneNames;
        /// <summary>
        /// Set before the first load attempt, so a missing or broken file is never retried.
        /// </summary>
        private static bool attempted;

        private static Vector3 ReadVector(BinaryReader input)
        {
            return new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
        }

        /// <summary>
        /// Reads the file in a fixed order: header, bone names, then the body and hair parts, each
        /// with texture, vertices and indices. Any exception propagates to Attach, including one
        /// for a bone name that is absent from rig.
        /// </summary>
        private static void Load(string path, Transform root, Dictionary<string, Transform> rig)
        {
            using (BinaryReader input = new BinaryReader(File.OpenRead(path)))
            {
                // Rejects a file whose leading 32-bit value differs from the expected tag.
                if (input.ReadUInt32() != 0x314B5354u) throw new InvalidDataException("Unknown Toji skin format");
                // The bone count is a single byte, so there are at most 255 bones.
                boneNames = new string[input.ReadByte()];
                Matrix4x4[] bind = new Matrix4x4[boneNames.Length];
                for (int i = 0; i < bind.Length; i++)
                {
                    boneNames[i] = input.ReadString();
                    // The bind pose maps root space into the bone's local space using the rig's
                    // current pose, so mesh vertices are stored relative to root.
                    bind[i] = rig[boneNames[i]].worldToLocalMatrix * root.localToWorldMatrix;
                }
                Mesh[] loaded = new Mesh[2];
                materials = new Material[2];
                for (int part = 0; part < loaded.Length; part++)
                {
                    // Each part starts with its vertex count and index count, then a
                    // length-prefixed PNG.
                    int vertexCount = input.ReadInt32();
                    int indexCount = input.ReadInt32();
                    byte[] png = input.ReadBytes(input.ReadInt32());
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG
                    // and, with its second argument true, drops the CPU-side copy.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!texture.LoadImage(png, true)) throw new InvalidDataException("Invalid Toji color atlas");
                    texture.name = part == 0 ? "Toji body atlas" : "Toji hair atlas";
                    Material surface = new Material(Plugin.SurfaceShader);
                    surface.mainTexture = texture;
                    surface.SetColor("_Color", Color.white);
                    // Part 0 is the body and part 1 the hair, which gets slightly higher specular
                    // strength and smoothness.
                    surface.SetFloat("_SpecularStrength", part == 0 ? .12f : .2f);
                    surface.SetFloat("_Smoothness", part == 0 ? .19f : .26f);
                    materials[part] = surface;
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    BoneWeight[] weights = new BoneWeight[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = ReadVector(input); normals[i] = ReadVector(input);
                        uvs[i] = new Vector2(input.ReadSingle(), input.ReadSingle());
                        // Each vertex carries four byte bone indices into boneNames, followed by
                        // four float weights.
                        weights[i] = new BoneWeight { boneIndex0 = input.ReadByte(), boneIndex1 = input.ReadByte(), boneIndex2 = input.ReadByte(), boneIndex3 = input.ReadByte(), weight0 = input.ReadSingle(), weight1 = input.ReadSingle(), weight2 = input.ReadSingle(), weight3 = input.ReadSingle() };
                    }
                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++) triangles[i] = input.ReadInt32();
                    Mesh mesh = new Mesh { name = part == 0 ? "Toji body" : "Toji hair", vertices = vertices, normals = normals, uv = uvs, triangles = triangles, bindposes = bind, boneWeights = weights };
                    mesh.RecalculateBounds(); loaded[part] = mesh;
                }
                // Assigned only after both parts succeed, so a failure partway through the file
                // leaves meshes null.
                meshes = loaded;
            }
        }

        /// <summary>
        /// Returns true when the custom model was attached under root on the given layer; false
        /// means the caller keeps the original model. Each successful call adds new renderer
        /// objects under root.
        /// </summary>
        internal static bool Attach(Transform root, Dictionary<string, Transform> rig, int layer)
        {
            if (!attempted)
            {
                attempted = true;
                string path = Path.Combine(Plugin.Folder, "survivor.skin");
                if (File.Exists(path))
                    try { Load(path, root, rig); }
                    catch (Exception error) { Debug.LogWarning("Toji: using original model. " + error.Message); }
            }
            if (meshes == null) return false;
            // Resolves bone names against this call's rig; a name missing here throws
            // KeyNotFoundException, outside the load's try block.
            Transform[] bones = Array.ConvertAll(boneNames, n => rig[n]);
            for (int part = 0; part < meshes.Length; part++)
            {
                GameObject holder = new GameObject(meshes[part].name);
                holder.layer = layer;
                holder.transform.SetParent(root, false);
                SkinnedMeshRenderer renderer = holder.AddComponent<SkinnedMeshRenderer>();
                // Mesh and material are shared by every attachment rather than copied per
                // character.
                renderer.bones = bones; renderer.rootBone = root; renderer.sharedMesh = meshes[part]; renderer.sharedMaterial = materials[part];
                // The renderer culls against this fixed box, 3 units wide and 3.6 tall, centred
                // one unit above the root bone, instead of recomputing bounds.
                renderer.quality = SkinQuality.Bone4; renderer.localBounds = new Bounds(Vector3.up, new Vector3(3, 3.6f, 3));
            }
            return true;
        }

        internal static bool IsProp(string joint)
        {
            // Matches these exact, case-sensitive names, plus any name with the ordinal prefix
            // staff; for example staff_02 gives true and Katana gives false.
            return joint == "katana" || joint == "sheath" || joint == "spear" || joint.StartsWith("staff", StringComparison.Ordinal);
        }
    }
}
