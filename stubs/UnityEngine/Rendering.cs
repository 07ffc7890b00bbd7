// Stand-in for Unity's engine API (not Unity): rendering data only. Meshes, materials, textures,
// renderers and lights hold what the game writes into them; nothing is ever drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>The built-in pipeline's shaders, each with the properties it exposes.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _builtIn = new Dictionary<string, Shader>();

        internal readonly HashSet<string> properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        static Shader()
        {
            string[] blend = { "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };
            Add(new Shader("Standard", new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_Cutoff" }.Concat(blend).ToArray()));
            Add(new Shader("Legacy Shaders/Diffuse", "_Color", "_MainTex"));
            Add(new Shader("Unlit/Color", "_Color"));
            Add(new Shader("Unlit/Transparent", "_MainTex"));
            Add(new Shader("Sprites/Default", "_MainTex", "_Color"));
            Add(new Shader("Legacy Shaders/Particles/Alpha Blended", "_TintColor", "_MainTex"));
            Add(new Shader("Legacy Shaders/Particles/Additive", "_TintColor", "_MainTex"));
            Add(new Shader("Mobile/Particles/Additive", "_MainTex"));
            Add(new Shader("Particles/Standard Unlit", new[] { "_Color", "_MainTex" }.Concat(blend).ToArray()));
            Add(new Shader("Skybox/Cubemap", "_Tint", "_Tex"));
            Add(new Shader("Skybox/Procedural", "_SkyTint", "_GroundColor"));
        }

        private static void Add(Shader shader)
        {
            shader.hideFlags = HideFlags.HideAndDontSave;
            _builtIn[shader.name] = shader;
        }

        /// <summary>Null for names this pipeline does not have.</summary>
        public static Shader Find(string name) => _builtIn.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        internal static string PropertyName(int id)
        {
            lock (_ids) return _ids.FirstOrDefault(p => p.Value == id).Key;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        internal Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string propertyName) => shader != null && shader.properties.Contains(propertyName);
        public bool HasProperty(int nameID) => HasProperty(Shader.PropertyName(nameID) ?? "");

        public void SetColor(string propertyName, Color value) => _values[propertyName] = value;
        public void SetFloat(string propertyName, float value) => _values[propertyName] = value;
        public void SetTexture(string propertyName, Texture value) => _values[propertyName] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.PropertyName(nameID) ?? "", value);
        public Texture GetTexture(string propertyName) => _values.TryGetValue(propertyName, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        internal override Object Clone() => new Material(this);
    }

    /// <summary>Per-renderer overrides; nothing is drawn, so nothing reads them back.</summary>
    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// The value is discarded, whereas Unity's block keeps it for later reads.
        /// </summary>
        public void SetColor(int nameID, Color value) { }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private int[] _triangles = new int[0];

        // Arrays are copied in and out, as Unity's mesh properties are.
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every call overwrites the single uv array, whereas
        /// Unity keeps a separate UV set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => _uv = uvs.ToArray();
        /// <summary>
        /// The submesh argument is ignored, so the whole triangle list is replaced, whereas Unity
        /// sets the indices of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => _triangles = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed at each shared vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        internal override Object Clone() => new Mesh
        {
            _vertices = _vertices, _normals = _normals, _uv = _uv, _colors = _colors, _triangles = _triangles, bounds = bounds
        };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Both this and wrapModeV read and write the one shared wrapMode, so setting either
        /// changes both, whereas Unity keeps the U and V wrap modes apart.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        /// <summary>
        /// The format and mipChain arguments are ignored and pixels are kept as full-precision
        /// Color values, whereas Unity stores them in the requested format and allocates mip levels
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            // An array of the wrong length is copied only as far as both arrays reach, whereas
            // Unity rejects a pixel count that does not match the texture.
            for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        /// <summary>
        /// Nothing is uploaded, whereas Unity copies the pixel data to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum MotionVectorGenerationMode { ForceNoMotion = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public class Renderer : Component
    {
        private Material _shared;
        private bool _instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material sharedMaterial
        {
            get => _shared;
            set { _shared = value; _instanced = false; }
        }

        /// <summary>The renderer's own copy of its material, made on first read.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && _shared != null)
                {
                    _shared = new Material(_shared) { name = _shared.name + " (Instance)" };
                    _instanced = true;
                }
                return _shared;
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// The block is ignored, whereas Unity applies its values to this renderer's drawing.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class Resources
    {
        /// <summary>No assets ship with the game, so every load finds nothing.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>Built-in primitives: a real mesh, a default material and the matching collider.</summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _default;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!_meshes.TryGetValue(type, out Mesh mesh) || mesh == null)
                _meshes[type] = mesh = type == PrimitiveType.Cube ? Cube() : Sphere(type == PrimitiveType.Capsule ? 0.5f : 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (_default == null) _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = _default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        private static Mesh Cube()
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 axis in axes)
            {
                Vector3 a = new Vector3(axis.y, axis.z, axis.x), b = Vector3.Cross(axis, a);
                int i = v.Count;
                v.Add((axis - a - b) * 0.5f);
                v.Add((axis + a - b) * 0.5f);
                v.Add((axis + a + b) * 0.5f);
                v.Add((axis - a + b) * 0.5f);
                n.AddRange(new[] { axis, axis, axis, axis });
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            var mesh = new Mesh { name = "Cube", vertices = v.ToArray(), normals = n.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A radius-0.5 sphere; a capsule is the same with its halves pushed apart by stretch.</summary>
        private static Mesh Sphere(float stretch)
        {
            const int rings = 12, segments = 16;
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float theta = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float phi = Mathf.PI * 2f * s / segments;
                    var p = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * 0.5f;
                    p.y += p.y > 0f ? stretch : p.y < 0f ? -stretch : 0f;
                    v.Add(p);
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var mesh = new Mesh { name = stretch > 0f ? "Capsule" : "Sphere", vertices = v.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off = 0 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum RenderQueue { Transparent = 3000 }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        /// <summary>The built-in pipeline: no scriptable pipeline asset.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
        public static RenderPipelineAsset defaultRenderPipeline => null;
    }
}
