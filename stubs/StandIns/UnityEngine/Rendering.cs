// Stand-in for UnityEngine's renderers, meshes, materials, textures, sprites, lights, line renderers and cameras: plain state, nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps rendering state as plain fields for the game code to set and read back. Mesh, bone and
    /// pixel arrays are copied in and out, Shader.Find hands out one cached instance per accepted
    /// name, and mesh bounds follow every vertex assignment.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        // Plain stand-in: no per-renderer material instance is made, so material == sharedMaterial.
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // An asset: arrays are copied in and out (like Unity), so clones made by Instantiate never share edits.
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private int[][] _subMeshes = { Array.Empty<int>() };

        public Mesh()
        {
        }

        public bool isReadable { get; internal set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = value != null ? (BoneWeight[])value.Clone() : Array.Empty<BoneWeight>();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : Array.Empty<Matrix4x4>();
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                var resized = new int[Math.Max(0, value)][];
                for (int i = 0; i < resized.Length; i++)
                    resized[i] = i < _subMeshes.Length ? _subMeshes[i] : Array.Empty<int>();
                _subMeshes = resized;
            }
        }

        // All sub-meshes' triangles; setting it leaves a single sub-mesh.
        public int[] triangles
        {
            get
            {
                int total = 0;
                foreach (var s in _subMeshes) total += s.Length;
                var all = new int[total];
                int at = 0;
                foreach (var s in _subMeshes)
                {
                    Array.Copy(s, 0, all, at, s.Length);
                    at += s.Length;
                }
                return all;
            }
            set => _subMeshes = new[] { value != null ? (int[])value.Clone() : Array.Empty<int>() };
        }

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        private static readonly string[] KnownNames = { "Sprites/Default", "Unlit/Color", "Unlit/Texture", "Standard", "UI/Default", "HDRP/Lit" };
        private static readonly System.Collections.Generic.Dictionary<string, Shader> Loaded =
            new System.Collections.Generic.Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Returns the one shader of a known built-in name, else null.
        public static Shader Find(string name)
        {
            // Any name outside KnownNames gives null here, while Unity's Shader.Find also finds
            // other shaders that are included in the build.
            if (name == null || Array.IndexOf(KnownNames, name) < 0) return null;
            if (Loaded.TryGetValue(name, out var shader) && shader != null) return shader;
            shader = new Shader { name = name };
            Loaded[name] = shader;
            return shader;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// mipChain is ignored here; Unity allocates a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("SetPixels32 needs width*height colors.");
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored here. Only makeNoLongerReadable has an
        /// effect, and it just clears isReadable, whereas Unity uploads the pixels to the GPU and,
        /// when asked, frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// pivot is dropped in this stub, while Unity keeps it and exposes it through Sprite.pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public enum LightType { Spot = 0, Point = 2 }

    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } =
            { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var resized = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, resized, Math.Min(_positions.Length, resized.Length));
                _positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];
    }

    /// <summary>
    /// Empty in this stub, whereas Unity's Camera carries projection, clipping and culling state.
    /// </summary>
    public class Camera : Behaviour
    {
    }
}
