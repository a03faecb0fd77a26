// Stand-in for UnityEngine's rendering and audio types: Mesh, Texture2D, Material, Shader, renderers,
// lights, cameras, line/trail renderers, particle systems, RenderSettings, AudioClip and AudioSource.
// They keep the data the mod sets on them (vertices, pixels, samples, colours, settings); nothing is drawn
// or heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Stores what callers set. Materials keep named properties and keywords in dictionaries, with
    /// integer ids mapped back to names through Shader's table. Textures keep a Color32 array
    /// filled by SetPixels, raw bytes, LoadImage, or ReadPixels from the source last blitted to the
    /// active RenderTexture. Renderers hold shared or copied materials, and AudioSource times
    /// playback from Time.time and logs each clip it starts. Nothing is drawn or heard.
    /// </summary>
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private Shader(string n) { name = n; }
        /// <summary>
        /// Any non-empty name gives a new Shader, where Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string n) => string.IsNullOrEmpty(n) ? null : new Shader(n);
        public static int PropertyToID(string n) { lock (_ids) { if (!_ids.TryGetValue(n, out int id)) _ids[n] = id = _ids.Count + 1; return id; } }
        internal static string NameOf(int id) { lock (_ids) foreach (var kv in _ids) if (kv.Value == id) return kv.Key; return "#" + id; }
        public static void WarmupAllShaders() { }
        public static void EnableKeyword(string k) { }
        /// <summary>
        /// Fixed values: isSupported is always true and renderQueue always 2000, whatever the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m) { shader = m.shader; name = m.name; renderQueue = m.renderQueue; foreach (var kv in m._props) _props[kv.Key] = kv.Value; foreach (var k in m._keywords) _keywords.Add(k); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => _props.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : Vector2.one; set => _props["_MainTex_ST"] = value; }
        public Vector2 mainTextureOffset { get => _props.TryGetValue("_MainTex_Off", out var v) ? (Vector2)v : Vector2.zero; set => _props["_MainTex_Off"] = value; }
        /// <summary>
        /// Always true, where Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float f) => _props[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public void SetInt(int id, int i) => SetInt(Shader.NameOf(id), i);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => _props.TryGetValue(n, out var v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTextureScale(string n, Vector2 s) => _props[n + "_ST"] = s;
        public void SetTextureOffset(string n, Vector2 o) => _props[n + "_Off"] = o;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => _props["tag:" + tag] = value;
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => _p[n] = c;
        public void SetColor(int id, Color c) => _p[Shader.NameOf(id)] = c;
        public void SetFloat(string n, float f) => _p[n] = f;
        public void SetFloat(int id, float f) => _p[Shader.NameOf(id)] = f;
        public void SetVector(int id, Vector4 v) => _p[Shader.NameOf(id)] = v;
        public void SetTexture(int id, Texture t) => _p[Shader.NameOf(id)] = t;
        public Color GetColor(int id) => _p.TryGetValue(Shader.NameOf(id), out var v) && v is Color c ? c : Color.clear;
        public float GetFloat(int id) => _p.TryGetValue(Shader.NameOf(id), out var v) && v is float f ? f : 0f;
        public void Clear() => _p.Clear();
        public bool isEmpty => _p.Count == 0;
        internal void CopyTo(MaterialPropertyBlock o) { o._p.Clear(); foreach (var kv in _p) o._p[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; } = 1;
        public bool isReadable { get; private set; } = true;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear)
        {
            width = w; height = h; format = f; mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
            _pixels = new Color32[Math.Max(0, w * h)];
        }
        /// <summary>
        /// Each access builds a new texture, while Unity returns a shared built-in one.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);
        public void Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }
        public bool Resize(int w, int h) { Reinitialize(w, h); return true; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode is, whereas Unity repeats
        /// them for Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return _pixels[y * width + x]; }
        /// <summary>
        /// Picks the nearest pixel with no interpolation, unlike Unity's bilinear blend.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(Mathf.Repeat(u, 1f) * width), (int)(Mathf.Repeat(v, 1f) * height));
        public void SetPixels(Color[] c) { for (int i = 0; i < _pixels.Length && i < c.Length; i++) _pixels[i] = c[i]; }
        /// <summary>
        /// Mip levels above zero are ignored here, where Unity writes that level.
        /// </summary>
        public void SetPixels(Color[] c, int mip) { if (mip == 0) SetPixels(c); }
        public void SetPixels32(Color32[] c) { Array.Copy(c, _pixels, Math.Min(c.Length, _pixels.Length)); }
        public void SetPixels32(Color32[] c, int mip) { if (mip == 0) SetPixels32(c); }
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixelData(byte[] data, int mip, int offset = 0) { if (mip == 0) LoadRawTextureData(data); }
        public void SetPixelData(Color32[] data, int mip, int offset = 0) { if (mip == 0) SetPixels32(data); }
        public void LoadRawTextureData(byte[] data)
        {
            // Formats other than RGB24, Alpha8 and ARGB32 are read as four RGBA bytes per pixel,
            // so compressed data such as DXT1 is not decoded as Unity would.
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            for (int i = 0; i < _pixels.Length && (i + 1) * bpp <= data.Length; i++)
            {
                int o = i * bpp;
                _pixels[i] = bpp == 4 ? (format == TextureFormat.ARGB32 ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]) : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]))
                    : bpp == 3 ? new Color32(data[o], data[o + 1], data[o + 2], 255) : new Color32(255, 255, 255, data[o]);
            }
        }
        public void LoadRawTextureData(IntPtr data, int size) { var b = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(data, b, 0, size); LoadRawTextureData(b); }
        /// <summary>Copies from the active render texture (the last Blit into it), scaled to the read size.</summary>
        public void ReadPixels(Rect src, int dx, int dy)
        {
            var rt = RenderTexture.active; Texture2D from = rt?.Source;
            if (from == null) return;
            for (int y = 0; y < (int)src.height; y++)
                for (int x = 0; x < (int)src.width; x++)
                    SetPixel(dx + x, dy + y, from.GetPixel((int)((src.x + x) * from.width / rt.width), (int)((src.y + y) * from.height / rt.height)));
        }
        /// <summary>
        /// Always four RGBA bytes per pixel, whatever the format, whereas Unity returns data in the
        /// texture's format.
        /// </summary>
        public byte[] GetRawTextureData() { var b = new byte[_pixels.Length * 4]; for (int i = 0; i < _pixels.Length; i++) { b[i * 4] = _pixels[i].r; b[i * 4 + 1] = _pixels[i].g; b[i * 4 + 2] = _pixels[i].b; b[i * 4 + 3] = _pixels[i].a; } return b; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only the flag changes: the pixels stay readable and writable, while Unity throws on
        /// pixel access after this.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public void Compress(bool highQuality) { }
        internal void SetSize(int w, int h, Color32[] px) { width = w; height = h; _pixels = px; }
    }

    public enum RenderTextureFormat { ARGB32, Default }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public static RenderTexture GetTemporary(int w, int h) => new RenderTexture(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => new RenderTexture(w, h, depth);
        internal Texture2D Source;
        public static void ReleaseTemporary(RenderTexture t) { }
        public static RenderTexture active { get; set; }
        public void Release() { }
        public bool Create() => true;
    }

    public static class Graphics
    {
        /// <summary>
        /// Only records a Texture2D source for ReadPixels; nothing is copied or shaded, and any
        /// other source leaves null.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst) { if (dst != null) dst.Source = src as Texture2D; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set => _mats = value == null ? new Material[0] : new[] { value }; }
        public Material material
        {
            get { if (_mats.Length == 0) return null; if (!_instanced) { _mats = _mats.Select(m => m == null ? null : new Material(m)).ToArray(); _instanced = true; } return _mats[0]; }
            set { sharedMaterial = value; _instanced = true; }
        }
        private bool _instanced;
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material[] materials { get { var _ = material; return (Material[])_mats.Clone(); } set { _mats = (Material[])(value ?? new Material[0]).Clone(); _instanced = true; } }
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = gameObject.GetComponent<MeshFilter>()?.sharedMesh;
                Bounds lb = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                Vector3 e = lb.extents;
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) { _block = new MaterialPropertyBlock(); b.CopyTo(_block); }
        public void GetPropertyBlock(MaterialPropertyBlock b) { if (_block != null) _block.CopyTo(b); else b.Clear(); }
        public bool HasPropertyBlock() => _block != null;
    }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Copies the shared mesh's vertices and triangles without bone deformation, unlike Unity's
        /// skinned bake.
        /// </summary>
        public void BakeMesh(Mesh m) { if (sharedMesh != null) { m.vertices = sharedMesh.vertices; m.triangles = sharedMesh.triangles; } }
    }

    public class MeshFilter : Component
    {
        private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// Returns the same mesh as sharedMesh, while Unity's mesh getter makes an instance copy
        /// first.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pos = new Vector3[0];
        public int positionCount { get => _pos.Length; set => Array.Resize(ref _pos, Math.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public void SetPosition(int i, Vector3 p) { if (i >= 0 && i < _pos.Length) _pos[i] = p; }
        public Vector3 GetPosition(int i) => _pos[i];
        public void SetPositions(Vector3[] p) { int n = Math.Min(p.Length, _pos.Length); Array.Copy(p, _pos, n); }
        public int GetPositions(Vector3[] p) { int n = Math.Min(p.Length, _pos.Length); Array.Copy(_pos, p, n); return n; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float bounceIntensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Engine.LiveObjects.Where(g => g.activeInHierarchy && g.CompareTag("MainCamera")).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public static Camera[] allCameras => Engine.LiveObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Camera>()).Where(c => c.enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int targetDisplay { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public float aspect { get; set; } = 16f / 9f;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z, w = h * aspect;
            return new Vector3(l.z != 0 ? 0.5f + 0.5f * l.x / w : 0.5f, l.z != 0 ? 0.5f + 0.5f * l.y / h : 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public void Render() { }
    }
    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>The engine's JPG/PNG decoder (here StbImageSharp's): resizes the texture to the image, rows bottom-up; false for data it can't decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored here.
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                int o = ((h - 1 - i / w) * w + i % w) * 4;
                px[i] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            return true;
        }
        /// <summary>
        /// Always an empty array, where Unity returns the PNG-encoded pixels.
        /// </summary>
        public static byte[] EncodeToPNG(Texture2D tex) => new byte[0];
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always Loaded, and the stream argument to Create is ignored.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { if (_data == null) return false; Array.Copy(data, 0, _data, offset * channels, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
        public bool GetData(float[] data, int offset) { if (_data == null) return false; Array.Copy(_data, offset * channels, data, 0, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip that was started, oldest first: the stand-in's record of what would be heard.</summary>
        public static readonly List<string> PlayLog = new List<string>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public bool spatialize { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float time { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        private float _startedAt = -1f;
        public bool isPlaying => _startedAt >= 0f && clip != null && (loop || Time.time - _startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public void Play() { if (clip == null) return; _startedAt = Time.time; PlayLog.Add(clip.name); }
        /// <summary>
        /// Both delayed forms start at once, ignoring the delay, unlike Unity.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float d) => Play();
        public void PlayOneShot(AudioClip c) { if (c != null) PlayLog.Add(c.name); }
        public void PlayOneShot(AudioClip c, float v) => PlayOneShot(c);
        public void Stop() => _startedAt = -1f;
        /// <summary>
        /// Pause acts like Stop, and UnPause restarts the timing from the current Time.time, so
        /// isPlaying then counts the whole clip again rather than the remainder as in Unity; time
        /// is never advanced by playback.
        /// </summary>
        public void Pause() => _startedAt = -1f;
        public void UnPause() { if (clip != null) _startedAt = Time.time; }
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v = 1f) { if (c != null) PlayLog.Add(c.name); }
    }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public Mesh mesh { get; set; }
        public Vector3 pivot { get; set; }
        public float sortingFudge { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
