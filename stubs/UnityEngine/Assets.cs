// Stand-in for Unity's assets and renderers: shaders, materials, textures, image decoding, meshes,
// renderers, lights, particles, curves, gradients and the HDRP pieces the plug-in touches.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Shader : Object
    {
        // The shaders the renderer holds; the host may change the set.
        public static readonly HashSet<string> Available = new HashSet<string> { "HDRP/Lit", "HDRP/Unlit" };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (name == null || !Available.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out Shader s) || s == null) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }

        public Shader shader { get; set; }
        // -1, the default, means the shader's queue (opaque geometry).
        public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }
        public void SetFloat(string n, float v) => floats[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out float v) ? v : 0f;
        public void SetColor(string n, Color v) => colors[n] = v;
        public Color GetColor(string n) => colors.TryGetValue(n, out Color v) ? v : default(Color);
        public void SetTexture(string n, Texture v) => textures[n] = v;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture v) ? v : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        /// <summary>
        /// Only override tags are seen here and searchFallbacks is ignored; Unity's GetTag also
        /// reads the tags the shader declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out string v) ? v : defaultValue;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        bool mips;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) { Init(width, height, textureFormat, mipChain); }
        void Init(int w, int h, TextureFormat f, bool mipChain)
        {
            if (w <= 0 || h <= 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            width = w; height = h; format = f; mips = mipChain; pixels = new Color32[w * h];
        }

        bool Compressed => format == TextureFormat.DXT1 || format == TextureFormat.DXT5 || format == TextureFormat.BC7;
        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings."); }
        void Writable() { Readable(); if (Compressed) throw new UnityException("Unsupported texture format " + format); }

        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Writable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) isReadable = false; }

        // Desktop block compression: DXT1 without alpha, DXT5 with; sides not a multiple of 4 stay as they are.
        public void Compress(bool highQuality)
        {
            Readable();
            if (Compressed || format == TextureFormat.Alpha8 || width % 4 != 0 || height % 4 != 0) return;
            format = format == TextureFormat.RGB24 || format == TextureFormat.RGB565 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        internal void Load(int w, int h, TextureFormat f, Color32[] px, bool readable) { Init(w, h, f, mips); pixels = px; isReadable = readable; }
    }

    public static class ImageConversion
    {
        // Alpha in the source gives RGBA32, none RGB24; rows go bottom first, as in Unity.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            // The decoder used here also reads formats such as BMP, TGA and GIF, which Unity's
            // LoadImage does not accept.
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // On failure the texture is left untouched here; Unity replaces it with its small
            // error image.
            if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            bool alpha = img.SourceComp == ColorComponents.GreyAlpha || img.SourceComp == ColorComponents.RedGreenBlueAlpha;
            int w = img.Width, h = img.Height;
            Color32[] px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                int s = ((h - 1 - i / w) * w + i % w) * 4;
                px[i] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], alpha ? img.Data[s + 3] : (byte)255);
            }
            tex.Load(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, px, !markNonReadable);
            return true;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value?.Length > 65535) Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                else verts = (Vector3[])(value ?? new Vector3[0]).Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Channel(value, norms); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Channel(value, uv0); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Channel(value, weights); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        // A per-vertex array must match the vertex count; otherwise Unity logs and keeps the old one.
        T[] Channel<T>(T[] value, T[] old)
        {
            if (value == null || value.Length == verts.Length) return (T[])(value ?? new T[0]).Clone();
            Debug.LogError("Mesh: a " + typeof(T).Name + " array must be as long as Mesh.vertices.");
            return old;
        }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); subs.RemoveRange(value, subs.Count - value); }
        }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public void SetVertices(List<Vector3> v) => vertices = v?.ToArray();
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped without a message; Unity stores up
        /// to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v?.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            tris = tris ?? new int[0];
            if (submesh < 0 || submesh >= subs.Count) Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
            else if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= verts.Length)) Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            else { subs[submesh] = (int[])tris.Clone(); if (calculateBounds) RecalculateBounds(); }
        }

        public void RecalculateBounds()
        {
            Bounds b = new Bounds();
            if (verts.Length > 0) b.SetMinMax(verts.Aggregate(Vector3.Min), verts.Aggregate(Vector3.Max));
            bounds = b;
        }

        IEnumerable<int> Tris => subs.SelectMany(s => s.Take(s.Length / 3 * 3));

        // Each vertex gets the average of its faces' normals (clockwise front faces).
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[verts.Length];
            int[] t = Tris.ToArray();
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]).normalized;
                for (int j = i; j < i + 3; j++) sum[t[j]] += n;
            }
            norms = sum.Select(n => n.normalized).ToArray();
        }

        // Nothing reads tangents, so there are none to compute.
        public void RecalculateTangents() { }
    }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }.Concat(mats.Skip(1)).ToArray(); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public struct GradientColorKey
    {
        /// <summary>
        /// The colour and time are dropped here; a Unity GradientColorKey keeps them in its color
        /// and time fields.
        /// </summary>
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        /// <summary>
        /// The alpha and time are dropped here; a Unity GradientAlphaKey keeps them in its alpha
        /// and time fields.
        /// </summary>
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        /// <summary>
        /// The keys are discarded, so this gradient has no colours; Unity's Gradient stores them
        /// and blends between them.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = (value ?? new Keyframe[0]).OrderBy(x => x.time).ToArray(); }
        public int length => k.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Module settings; the module structs below read and write these.
        bool loop = true, colorOn, sizeOn;
        float duration = 5f, radius = 1f, radiusThickness = 1f;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f, size = 1f;
        MinMaxGradient startColor = Color.white, color = Color.white;
        ParticleSystemSimulationSpace simulationSpace;
        int maxParticles = 1000;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        ParticleSystemShapeMultiModeValue arcMode;
        Vector3 rotation;

        List<float> deaths = new List<float>();
        /// <summary>
        /// Nothing is emitted over time here: the rate, shape, colour and size settings are only
        /// stored and never used, so only Emit adds particles, while a playing Unity system emits
        /// at its rate.
        /// </summary>
        bool playing = true, emitting = true;

        // Live particles: each lives for the longest start lifetime after it is emitted, up to maxParticles at once.
        public int particleCount { get { deaths.RemoveAll(d => d <= Time.time); return deaths.Count; } }
        public bool isPlaying => playing && (emitting || particleCount > 0);

        public void Play(bool withChildren = true) => playing = emitting = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { deaths.Clear(); playing = false; }
        }
        public void Emit(int count)
        {
            for (int i = Math.Min(count, maxParticles - particleCount); i > 0; i--) deaths.Add(Time.time + startLifetime.Max);
        }
        internal override void Remap(Dictionary<Object, Object> map) { deaths = new List<float>(deaths); base.Remap(map); }

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };

        // Modules are handles: setting a member of a copy changes the system, as in Unity.
        public struct MainModule
        {
            internal ParticleSystem ps;
            public bool loop { get => ps.loop; set => ps.loop = value; }
            // As in Unity, the duration cannot change while the system plays.
            public float duration { get => ps.duration; set { if (ps.isPlaying) Debug.LogWarning("Setting the duration while playing is not supported."); else ps.duration = value; } }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = Math.Max(0, value); }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.color; set => ps.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.sizeOn; set => ps.sizeOn = value; }
            public MinMaxCurve size { get => ps.size; set => ps.size = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
            public float radiusThickness { get => ps.radiusThickness; set => ps.radiusThickness = Mathf.Clamp01(value); }
            public ParticleSystemShapeMultiModeValue arcMode { get => ps.arcMode; set => ps.arcMode = value; }
            public Vector3 rotation { get => ps.rotation; set => ps.rotation = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            internal float Max => curve == null ? Math.Max(constantMin, constantMax) : curve.length == 0 ? 0f : curve.keys.Max(k => k.value) * curveMultiplier;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// The colours and gradient given are dropped here; Unity's MinMaxGradient keeps them
            /// in its color, colorMin, colorMax and gradient fields.
            /// </summary>
            public MinMaxGradient(Color color) { }
            public MinMaxGradient(Color min, Color max) { }
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; } = 600f;
        public float range { get; set; } = 10f;
        public bool affectsVolumetric { get; set; } = true;
    }

    public static class HDMaterial
    {
        // Sets the keywords and RenderType tag the settings imply; false for a shader that is not HDRP's.
        public static bool ValidateMaterial(Material m)
        {
            if (m.shader == null || !m.shader.name.StartsWith("HDRP/")) return false;
            bool clear = m.GetFloat("_SurfaceType") == 1f;
            float blend = m.GetFloat("_BlendMode");
            var keys = new (string, bool)[]
            {
                ("_SURFACE_TYPE_TRANSPARENT", clear), ("_BLENDMODE_ALPHA", clear && blend == 0f), ("_BLENDMODE_ADD", clear && blend == 1f),
                ("_BLENDMODE_PRE_MULTIPLY", clear && blend == 4f), ("_DOUBLESIDED_ON", m.GetFloat("_DoubleSidedEnable") == 1f),
                ("_ALPHATEST_ON", m.GetFloat("_AlphaCutoffEnable") == 1f), ("_NORMALMAP", m.GetTexture("_NormalMap") != null),
                ("_MASKMAP", m.GetTexture("_MaskMap") != null), ("_EMISSIVE_COLOR_MAP", m.GetTexture("_EmissiveColorMap") != null),
            };
            // Only these keywords and the RenderType tag change here; HDRP's ValidateMaterial also
            // sets the render queue from the surface type, so a transparent material keeps
            // whatever renderQueue it had.
            foreach (var (k, on) in keys) if (on) m.EnableKeyword(k); else m.DisableKeyword(k);
            m.SetOverrideTag("RenderType", clear ? "Transparent" : "");
            return true;
        }
    }
}
