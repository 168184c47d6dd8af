/*
 * Stand-in for the engine's rendering parts (UnityEngine): meshes, shaders, materials, textures,
 * sprites, renderers, lights and particle systems. Nothing is drawn; each part holds the data the
 * mod gives it, and the computed members (bounds, normals, image decoding) do their real work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum SkinQuality
    {
        Auto,
        Bone1,
        Bone2,
        Bone4 = 4
    }

    public sealed class Shader : Object
    {
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        internal Shader shader { get; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => properties.TryGetValue("_Color", out object value) ? (Color)value : Color.white; set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        internal Texture GetTexture(string name) => properties.TryGetValue(name, out object value) ? (Texture)value : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The textureFormat and mipChain arguments are ignored here; in Unity they set the
        /// texture's format and whether it gets mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// The body is empty here, as nothing is drawn; in Unity, Apply uploads the changed pixels
        /// to the GPU, and SetPixel changes take effect only after it.
        /// </summary>
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG or JPEG into the texture, resizing it to the image; bytes that are no
        /// image give false and leave the texture as it was. Rows are stored bottom up.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // The markNonReadable argument is ignored; in Unity, true drops the texture's CPU-side
            // copy after the upload.
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null) return false;
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.SetPixel(x, y, new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f));
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is dropped here, while a Unity sprite keeps it.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Mesh : Object
    {
        int[] indices = new int[0];

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        internal Bounds bounds { get; private set; }

        /// <summary>
        /// Refuses indices outside the vertex array, as the engine does.
        /// </summary>
        public int[] triangles
        {
            get => indices;
            set
            {
                if (value.Length % 3 != 0 || value.Any(index => index < 0 || index >= vertices.Length))
                    throw new ArgumentException("Mesh.triangles: indices out of bounds or not whole triangles");
                indices = value;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// The submesh argument is ignored, and every call replaces the single index list; in Unity
        /// it selects which submesh's triangles are set.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept; Unity stores higher channels as further UV sets, which this
            // stub drops without error.
            if (channel == 0) uv = uvs.ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Each vertex gets the normalized sum of the normals of the triangles that use it.
        /// </summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 a = vertices[indices[i]], b = vertices[indices[i + 1]], c = vertices[indices[i + 2]];
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                sums[indices[i]] += normal;
                sums[indices[i + 1]] += normal;
                sums[indices[i + 2]] += normal;
            }
            normals = sums.Select(sum => sum.normalized).ToArray();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; }

        /// <summary>
        /// Growing keeps the existing points; new ones start at the origin.
        /// </summary>
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
        public Color color { get; set; }
        public int cullingMask { get; set; }
        public LightShadows shadows { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// Holds its settings and counts the particles emitted; its renderer comes with it.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        float lifetime = 5, size = 1, gravity;
        Color tint = Color.white;
        bool looping = true, emitting = true;

        internal bool isPlaying { get; private set; } = true;
        internal int particleCount { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        internal override void OnAdded() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Emit only adds count to particleCount and ignores emitParams; Unity's Emit spawns that
        /// many particles with the given parameters.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount += count;

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool loop { get => system.looping; set => system.looping = value; }
            public float startLifetime { get => system.lifetime; set => system.lifetime = value; }
            public float startSize { get => system.size; set => system.size = value; }
            public Color startColor { get => system.tint; set => system.tint = value; }
            public float gravityModifier { get => system.gravity; set => system.gravity = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }

        public struct EmitParams
        {
            public Vector3 velocity { get; set; }
        }
    }
}
