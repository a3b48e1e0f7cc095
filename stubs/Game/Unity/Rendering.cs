/*
 * Stand-in for UnityEngine's rendering objects. There is no renderer: nothing is drawn. Meshes,
 * materials, shaders and textures hold their data (a shader has a name and a property list; a
 * material stores its values and HasProperty follows its shader), so what would be drawn can be
 * inspected. Shader.Find finds only shaders that exist. The light probe is the one the host hands
 * to LightProbes, and SphericalHarmonicsL2.Evaluate computes from its coefficients.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5,
        OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10,
    }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8,
    }

    /// <summary>Nine coefficients per colour channel of a light probe.</summary>
    public struct SphericalHarmonicsL2
    {
        private float[] _c;

        public float this[int rgb, int coefficient]
        {
            get => _c == null ? 0f : _c[rgb * 9 + coefficient];
            set { _c ??= new float[27]; _c[rgb * 9 + coefficient] = value; }
        }

        /// <summary>The lighting from each direction: the sum of each coefficient times its real SH basis function.</summary>
        public void Evaluate(Il2CppStructArray<Vector3> directions, Il2CppStructArray<Color> results)
        {
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 n = directions[i].normalized;
                float[] basis =
                {
                    0.282095f, 0.488603f * n.y, 0.488603f * n.z, 0.488603f * n.x,
                    1.092548f * n.x * n.y, 1.092548f * n.y * n.z, 0.315392f * (3f * n.z * n.z - 1f),
                    1.092548f * n.x * n.z, 0.546274f * (n.x * n.x - n.y * n.y),
                };
                var c = new Color(0, 0, 0, 1);
                for (int ch = 0; ch < 3; ch++)
                    for (int k = 0; k < 9; k++) c[ch] += this[ch, k] * basis[k];
                results[i] = c;
            }
        }
    }

    public static class LightProbes
    {
        /// <summary>The level's probe, set by the host; a level without probes leaves it all zero.</summary>
        public static SphericalHarmonicsL2 Probe;

        /// <summary>
        /// Position and renderer are ignored, so every caller gets the one probe the host set.
        /// Unity instead interpolates between the scene's baked probes around the position.
        /// </summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) => probe = Probe;
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        /// <summary>
        /// Format, mipChain and linear are ignored and only the size is kept. Unity creates the
        /// texture in the format asked for, with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors) => _pixels = (Color32[])colors.Items.Clone();
        /// <summary>
        /// This has an empty body: nothing is uploaded and makeNoLongerReadable has no effect. In
        /// Unity, Apply copies the pixels to the GPU, and passing true makes the pixel data
        /// unreadable afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Shader : Object
    {
        private readonly (string Name, ShaderPropertyType Type)[] _props;

        /// <summary>Made by the host for the shaders a level has loaded; the engine has no such constructor.</summary>
        public Shader(string name, int renderQueue, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            _props = properties;
        }

        /// <summary>
        /// This is fixed at true. Unity reports whether the shader can run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; }

        public static Shader Find(string name)
        {
            foreach (var o in Live)
                if (o is Shader s && s.name == name) return s;
            return null;
        }

        public int GetPropertyCount() => _props.Length;
        public string GetPropertyName(int i) => _props[i].Name;
        public ShaderPropertyType GetPropertyType(int i) => _props[i].Type;
        internal bool Has(string n) => Array.Exists(_props, p => p.Name == n);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        private readonly HashSet<string> _keywords = new();
        private readonly Dictionary<string, string> _tags = new();
        private int _queue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
            _queue = source._queue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public int renderQueue
        {
            get => _queue >= 0 || shader == null ? _queue : shader.renderQueue;
            set => _queue = value;
        }

        public string[] shaderKeywords => _keywords.OrderBy(k => k, StringComparer.Ordinal).ToArray();

        public Texture mainTexture
        {
            get => GetTexture(MainSlot);
            set => SetTexture(MainSlot, value);
        }

        private string MainSlot => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";

        public bool HasProperty(string n) => shader != null && shader.Has(n);

        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;

        public void SetFloat(string n, float v) => _values[n] = v;
        /// <summary>
        /// A name never set gives 0 here, and GetColor and GetVector give all zero. A Unity
        /// material starts with its shader's default values instead.
        /// </summary>
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetColor(string n, Color v) => _values[n] = v;
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetVector(string n, Vector4 v) => _values[n] = v;
        public Vector4 GetVector(string n) => _values.TryGetValue(n, out var v) && v is Vector4 c ? c : default;
        public void SetTexture(string n, Texture t) => _values[n] = t;
        public Texture GetTexture(string n) => _values.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetTextureScale(string n, Vector2 s) => _values[n + "_ST.scale"] = s;
        public void SetTextureOffset(string n, Vector2 o) => _values[n + "_ST.offset"] = o;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();
        private int[] _triangles = Array.Empty<int>();

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = (Vector3[])value.Items.Clone(); }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = (Vector3[])value.Items.Clone(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = (Vector2[])value.Items.Clone(); }
        public Il2CppStructArray<Color> colors { get => _colors; set => _colors = (Color[])value.Items.Clone(); }

        public Il2CppStructArray<int> triangles
        {
            get => _triangles;
            set
            {
                // An out-of-range index throws here, whereas Unity logs an error instead. Unity
                // also recalculates bounds whenever triangles are assigned, but this setter leaves
                // bounds unchanged.
                foreach (int i in value.Items)
                    if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Mesh.triangles: index out of bounds of the vertex array.");
                _triangles = (int[])value.Items.Clone();
            }
        }

        public void MarkDynamic() { }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _colors = Array.Empty<Color>();
            _triangles = Array.Empty<int>();
        }

        public void SetVertices(Il2CppStructArray<Vector3> v, int start, int length, MeshUpdateFlags flags = 0) => _vertices = Slice(v, start, length);
        public void SetNormals(Il2CppStructArray<Vector3> n, int start, int length, MeshUpdateFlags flags = 0) => _normals = Slice(n, start, length);
        /// <summary>
        /// The channel is ignored and every call writes the first UV set. Unity writes to the
        /// channel given.
        /// </summary>
        public void SetUVs(int channel, Il2CppStructArray<Vector2> uvs, int start, int length, MeshUpdateFlags flags = 0) => _uv = Slice(uvs, start, length);
        public void SetColors(Il2CppStructArray<Color> c, int start, int length, MeshUpdateFlags flags = 0) => _colors = Slice(c, start, length);

        /// <summary>
        /// Submesh is ignored and the result replaces the whole triangle list. Unity sets only that
        /// submesh's indices.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> t, int start, int length, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var tris = Slice(t, start, length);
            for (int i = 0; i < tris.Length; i++) tris[i] += baseVertex;
            triangles = tris;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        private static T[] Slice<T>(Il2CppStructArray<T> a, int start, int length) where T : struct => a.Items.AsSpan(start, length).ToArray();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Array.Find(allCameras, c => c.gameObject.tag == "MainCamera");

        public static Camera[] allCameras =>
            Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
    }
}
