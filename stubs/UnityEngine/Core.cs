// Stand-in for UnityEngine's Time, Random, Debug, Application, Screen and other static services:
// a real clock advanced by the host's frame loop and a seeded random generator.
using System;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeSinceLevelLoad => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Equals time here, whereas Unity moves fixedTime forward in steps of fixedDeltaTime.
        /// </summary>
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            time += deltaTime; unscaledTime += dt; frameCount++;
        }
        internal static void Reset() { time = 0; unscaledTime = 0; frameCount = 0; }
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed, so every run draws the same numbers until InitState is called; Unity
        /// seeds its generator differently on each start.
        /// </summary>
        private static System.Random _rng = new System.Random(12345);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Color ColorHSV(float hMin, float hMax, float sMin, float sMax, float vMin, float vMax) => Color.HSVToRGB(Range(hMin, hMax), Range(sMin, sMax), Range(vMin, vMax));
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0f) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }
    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;
        public static string dataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string persistentDataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Persistent");
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here; Unity reports the actual screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Only "Default" is known here, so other built-in names such as "Water" give -1 and
        /// GetMask leaves them out of the mask; Unity resolves every defined layer.
        /// </summary>
        public static int NameToLayer(string n) => n == "Default" ? 0 : -1;
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
        public static string LayerToName(int l) => l == 0 ? "Default" : "";
    }

    public static class Resources
    {
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
        /// <summary>
        /// Always null here; Unity loads the asset at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public class AsyncOperation
    {
        public bool isDone => true;
        public float progress => 1f;
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1)) { _smooth = true };
        private bool _smooth;
        public void AddKey(float t, float v) { var k = new System.Collections.Generic.List<Keyframe>(keys ?? new Keyframe[0]) { new Keyframe(t, v) }; k.Sort((a, b) => a.time.CompareTo(b.time)); keys = k.ToArray(); }
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    float u = Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t);
                    if (_smooth) u = u * u * (3 - 2 * u);
                    // Interpolates linearly between keys, or by smoothstep for EaseInOut. Unity
                    // uses each key's tangents instead, and those are flat for plain Keyframes, so
                    // the same curve eases in and out there rather than following a straight line.
                    return Mathf.LerpUnclamped(keys[i - 1].value, keys[i].value, u);
                }
            return keys[keys.Length - 1].value;
        }
    }
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float t, float v) { time = t; value = v; }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0) { c = colorKeys[0].color; for (int i = 1; i < colorKeys.Length; i++) if (t >= colorKeys[i - 1].time) c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t)); }
            if (alphaKeys.Length > 0) { a = alphaKeys[0].alpha; for (int i = 1; i < alphaKeys.Length; i++) if (t >= alphaKeys[i - 1].time) a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t)); }
            c.a = a; return c;
        }
    }

}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int buildIndex;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() { var l = new System.Collections.Generic.List<GameObject>(); foreach (var g in Engine.LiveObjects) if (g.transform.parent == null) l.Add(g); return l.ToArray(); }
    }
    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "", buildIndex = -1 };
        public static Scene GetActiveScene() => _active;
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int i) => _active;
        /// <summary>Host side: unloads the current scene and makes the named one active.</summary>
        public static void SetActiveForHost(string name, int buildIndex) { Engine.UnloadScene(); _active = new Scene { name = name, buildIndex = buildIndex }; }
    }
}
