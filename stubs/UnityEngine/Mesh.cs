// Stand-in for UnityEngine.Mesh, BoneWeight, ParticleSystem (modules as classes, as Il2Cpp exposes them),
// UnityEngine.Rendering enums and UnityEngine.XR input. Meshes keep their data and compute bounds and
// normals for real; particle systems count the particles emitted; XR devices are never valid.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0];
        private readonly List<int[]> _subs = new List<int[]> { new int[0] };
        public Mesh() { name = ""; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public int vertexCount => _v.Length;
        public int[] triangles { get => _subs.SelectMany(s => s).ToArray(); set { _subs.Clear(); _subs.Add(value == null ? new int[0] : (int[])value.Clone()); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); while (_subs.Count > Math.Max(1, value)) _subs.RemoveAt(_subs.Count - 1); }
        }
        public void SetTriangles(int[] t, int sub) { subMeshCount = Math.Max(subMeshCount, sub + 1); _subs[sub] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        public int[] GetTriangles(int sub) => (int[])_subs[sub].Clone();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetUVs(int ch, List<Vector2> u) { if (ch == 0) uv = u.ToArray(); else uv2 = u.ToArray(); }
        public void MarkDynamic() { }
        public void UploadMeshData(bool noLonger) { }
        public void Clear() { _v = new Vector3[0]; triangles = null; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 mn = _v[0], mx = _v[0];
            foreach (var p in _v) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void RecalculateTangents() { tangents = new Vector4[_v.Length]; }
        public void Optimize() { }
        internal Mesh Copy()
        {
            var m = new Mesh { name = name, indexFormat = indexFormat, _v = (Vector3[])_v.Clone(), normals = normals, uv = uv, uv2 = uv2,
                colors = colors, tangents = tangents, bindposes = bindposes, boneWeights = boneWeights, bounds = bounds };
            m._subs.Clear(); foreach (var s in _subs) m._subs.Add((int[])s.Clone());
            return m;
        }
        internal static Mesh Primitive(PrimitiveType t)
        {
            // A unit box (a flat 10 m square for Plane, 1 m for Quad) stands for every primitive shape.
            var m = new Mesh { name = t.ToString() };
            if (t == PrimitiveType.Plane || t == PrimitiveType.Quad)
            {
                float h = t == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = t == PrimitiveType.Plane
                    ? new[] { new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h) }
                    : new[] { new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0) };
                m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            }
            else
            {
                var v = new List<Vector3>();
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                m.vertices = v.ToArray();
                m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            m.uv = new Vector2[m.vertexCount];
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class ParticleSystem : Component
    {
        public class MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constant, constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float c) { mode = ParticleSystemCurveMode.Constant; constant = constantMin = constantMax = c; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float mul, AnimationCurve c) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = mul; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public class MinMaxGradient
        {
            public ParticleSystemGradientMode mode; public Color color, colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; color = colorMin = colorMax = c; }
            public MinMaxGradient(Color a, Color b) { mode = ParticleSystemGradientMode.TwoColors; colorMin = a; colorMax = b; color = b; }
            public MinMaxGradient(Gradient g) { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public int maxParticles { get; set; } = 1000;
            public float duration { get; set; } = 5f;
            public float startLifetimeMultiplier { get; set; } = 1f;
            public float startSizeMultiplier { get; set; } = 1f;
            public float startSpeedMultiplier { get; set; } = 1f;
            public ParticleSystemStopAction stopAction { get; set; }
        }
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f; public float angle { get; set; } = 25f; public float arc { get; set; } = 360f; public float radiusThickness { get; set; } = 1f;
            public Vector3 scale { get; set; } = Vector3.one; public Vector3 position { get; set; } public Vector3 rotation { get; set; }
        }
        public class EmissionModule { public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; }
        public class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size = 1f; }
        public class RotationOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve z = 0f; }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color = Color.white; }

        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public int particleCount { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public void Emit(int n) { particleCount = Math.Min(main.maxParticles, particleCount + Math.Max(0, n)); }
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren) => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior b) { isPlaying = false; if (b == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0; }
        public void Clear() => particleCount = 0;
        public void Clear(bool withChildren) => particleCount = 0;
        public void Pause() => isPlaying = false;
    }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CullMode { Off, Front, Back }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }
    /// <summary>The rig's two controllers are the valid devices; impulses sent to them are kept in InputDevices.Impulses.</summary>
    public struct InputDevice
    {
        internal XRNode? Node;
        public bool isValid => Node == XRNode.LeftHand || Node == XRNode.RightHand;
        public bool SendHapticImpulse(uint channel, float amplitude, float duration)
        {
            if (!isValid) return false;
            InputDevices.Impulses.Add((Node.Value, amplitude, duration));
            return true;
        }
    }
    public static class InputDevices
    {
        public static readonly System.Collections.Generic.List<(XRNode node, float amplitude, float duration)> Impulses = new();
        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice { Node = node };
    }
}
