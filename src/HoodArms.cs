/*
 * Loads a baked vertex animation of the Tripod's heat-ray arms and plays it on the hood. Load
 * reads the file once into an ArmBake of quantized per-frame positions and normals. Stripped
 * matches the bake's rest pose against the hood mesh's vertices and caches a hood copy without the
 * arm faces. TripodArmsAnim.Create puts that copy on the hood and adds a child that carries a
 * dynamic arms mesh; each Set call samples the bake until the animation's length is reached, and
 * then Finish restores the full hood. Stripped and Create return results only after Load has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime;

namespace Tripod_invasion
{
    /// <summary>
    /// Holds one decoded arm file: NV vertices with rest positions in the hood's frame, their UVs,
    /// a triangle index list, and Frames frames of quantized positions and normals.
    /// </summary>
    internal sealed class ArmBake
    {
        public int NV;
        public Vector3[] Rest;
        public Vector2[] UV;
        public int[] Tris;
        public float Fps;
        public int Frames;
        /// <summary>
        /// Span is the size of one step: a stored short s decodes to Min + (s + 32768) * Span, so
        /// -32768 gives Min and 32767 gives the file's max.
        /// </summary>
        public Vector3 Min, Span;
        public short[] Pos;   // frame * 3NV + 3v, then one sbyte each for normals
        public sbyte[] Nor;
        /// <summary>
        /// Time from the first frame to the last; for example, 61 frames at 30 fps last (61 - 1) /
        /// 30 = 2.0 s. An Fps below 1 is treated as 1.
        /// </summary>
        public float Seconds { get { return (Frames - 1) / Mathf.Max(1f, Fps); } }
    }

    /// <summary>
    /// Loads the baked heat-ray arm animation and builds a copy of the hood mesh with the arm
    /// faces taken off, so the arms can be animated as a separate mesh.
    /// </summary>
    internal static class HoodArms
    {
        private const string FileName = "TripodArms.tiarm";

        public static bool Enabled = true;
        public static float DelayAfterHorn = 1.6f;

        private static ArmBake _bake;
        /// <summary>
        /// Together with _bake, this makes Load read the file at most once: after a failure it
        /// keeps returning null without reading again.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Keyed by the source mesh's instance ID; a null value records a mesh whose arms could not
        /// be found, so that mesh is not tried again.
        /// </summary>
        private static readonly Dictionary<int, Mesh> _stripped = new Dictionary<int, Mesh>();

        /// <summary>
        /// Reading this triggers the one-time load on first access.
        /// </summary>
        public static bool Available { get { return Enabled && Load() != null; } }

        public static ArmBake Load()
        {
            if (_bake != null || _tried) return _bake;
            // Set before any work, so an exception still counts as the single attempt.
            _tried = true;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                string path = AssetLoader.FindAnywhere(FileName);
                if (path == null)
                {
                    MelonLogger.Msg("[HoodArms] TripodArms.tiarm is not installed: the heat-ray arms stay down.");
                    return null;
                }
                // Checked before reading, because the rest positions below pass through
                // HoodFramePoint.
                if (!AssetLoader.EnsureHoodFrame())
                {
                    MelonLogger.Msg("[HoodArms] No TripodHood.obj: arms not animated.");
                    return null;
                }
                // Layout: four ASCII bytes "TIAR", an int32 version that is skipped, vertex count,
                // index count, rest positions, UVs, indices, fps, frame count, bounds min and max,
                // then for each frame all position shorts followed by all normal sbytes.
                using (BinaryReader r = new BinaryReader(new MemoryStream(File.ReadAllBytes(path))))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "TIAR")
                    {
                        MelonLogger.Warning("[HoodArms] TripodArms.tiarm is not an arm file.");
                        return null;
                    }
                    r.ReadInt32(); // version

                    ArmBake b = new ArmBake();
                    b.NV = r.ReadInt32();
                    int indexCount = r.ReadInt32();

                    // Rest positions go through HoodFramePoint so they share a frame with the hood
                    // vertices they are later matched against.
                    b.Rest = new Vector3[b.NV];
                    for (int v = 0; v < b.NV; v++)
                        b.Rest[v] = AssetLoader.HoodFramePoint(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    b.UV = new Vector2[b.NV];
                    for (int v = 0; v < b.NV; v++)
                        b.UV[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // The file stores the number of indices, not of triangles.
                    b.Tris = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                        b.Tris[i] = r.ReadInt32();

                    b.Fps = r.ReadSingle();
                    b.Frames = r.ReadInt32();
                    Vector3 min = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3 max = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    b.Min = min;
                    b.Span = (max - min) / 65535f;

                    int stride = b.NV * 3;
                    b.Pos = new short[b.Frames * stride];
                    b.Nor = new sbyte[b.Frames * stride];
                    for (int f = 0; f < b.Frames; f++)
                    {
                        for (int i = 0; i < stride; i++) b.Pos[f * stride + i] = r.ReadInt16();
                        for (int i = 0; i < stride; i++) b.Nor[f * stride + i] = r.ReadSByte();
                    }
                    // Assigned only after every read succeeds; a short or corrupt file throws
                    // first and leaves _bake null.
                    _bake = b;
                }
                MelonLogger.Msg("[HoodArms] Heat-ray arm animation loaded: " + _bake.NV + " verts, " + _bake.Frames + " frames, "
                    + _bake.Seconds.ToString("F1") + " s (" + sw.ElapsedMilliseconds + " ms).");
            }
            catch (Exception e)
            {
                _bake = null;
                MelonLogger.Warning("[HoodArms] Could not load TripodArms.tiarm: " + e.Message);
            }
            return _bake;
        }

        /// <summary>The hood mesh without the arm faces, cached per hood mesh; null if the arms
        /// could not be found on it.</summary>
        public static Mesh Stripped(Mesh hood)
        {
            if (hood == null) return null;
            int id = hood.GetInstanceID();
            Mesh result;
            if (_stripped.TryGetValue(id, out result)) return result;

            // A failure is cached as null as well.
            result = null;
            ArmBake b = Load();
            if (b != null)
            {
                try { result = BuildStripped(hood, b); }
                catch (Exception e)
                {
                    MelonLogger.Warning("[HoodArms] Could not take the arms off the head: " + e.Message);
                    result = null;
                }
            }
            _stripped[id] = result;
            return result;
        }

        // 1 cm grid cell key
        private static long Cell(Vector3 p)
        {
            // Each coordinate becomes a 1 cm bucket offset by 100000, and the three are packed in
            // base 200003: for p = (0.015, 0, -0.01) the buckets are 100001, 100000 and 99999.
            // Keys stay distinct while every coordinate is within about ±1000 m.
            long x = (long)Mathf.Floor(p.x * 100f) + 100000L;
            long y = (long)Mathf.Floor(p.y * 100f) + 100000L;
            long z = (long)Mathf.Floor(p.z * 100f) + 100000L;
            return (x * 200003L + y) * 200003L + z;
        }

        private static Mesh BuildStripped(Mesh hood, ArmBake b)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Buckets every rest vertex of the bake by Cell and tracks their bounding box, so each
            // hood vertex is compared only with the bake vertices in the 27 cells around it.
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            Vector3 min = b.Rest[0];
            Vector3 max = b.Rest[0];
            for (int v = 0; v < b.NV; v++)
            {
                Vector3 p = b.Rest[v];
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                long key = Cell(p);
                List<int> list;
                if (!grid.TryGetValue(key, out list))
                {
                    list = new List<int>(2);
                    grid[key] = list;
                }
                list.Add(v);
            }
            // The box is padded by 5 cm; hood vertices outside it skip the grid search entirely.
            min -= Vector3.one * 0.05f;
            max += Vector3.one * 0.05f;

            Vector3[] verts = hood.vertices;
            bool[] isArm = new bool[verts.Length];
            int armVerts = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 s = verts[i];
                if (s.x < min.x || s.y < min.y || s.z < min.z || s.x > max.x || s.y > max.y || s.z > max.z) continue;

                bool found = false;
                // All neighbouring cells are searched because a match within 2 mm can lie in the
                // next 1 cm cell when the vertex is near a cell edge.
                for (int dx = -1; dx <= 1 && !found; dx++)
                    for (int dy = -1; dy <= 1 && !found; dy++)
                        for (int dz = -1; dz <= 1 && !found; dz++)
                        {
                            List<int> list;
                            if (!grid.TryGetValue(Cell(s + new Vector3(dx, dy, dz) * 0.01f), out list)) continue;
                            for (int n = 0; n < list.Count; n++)
                            {
                                // 4.0000004e-06 is 0.002 squared, so a hood vertex counts as an
                                // arm vertex when some rest vertex lies within 2 mm of it.
                                if ((b.Rest[list[n]] - s).sqrMagnitude < 4.0000004e-06f) { found = true; break; }
                            }
                        }
                if (found)
                {
                    isArm[i] = true;
                    armVerts++;
                }
            }

            int subCount = hood.subMeshCount;
            List<int>[] kept = new List<int>[subCount];
            int removed = 0;
            for (int sm = 0; sm < subCount; sm++)
            {
                int[] tris = hood.GetTriangles(sm);
                List<int> keep = new List<int>(tris.Length);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    // A triangle is dropped only when all three corners are arm vertices; faces
                    // that merely touch an arm stay.
                    if (isArm[tris[t]] && isArm[tris[t + 1]] && isArm[tris[t + 2]])
                    {
                        removed++;
                    }
                    else
                    {
                        keep.Add(tris[t]);
                        keep.Add(tris[t + 1]);
                        keep.Add(tris[t + 2]);
                    }
                }
                kept[sm] = keep;
            }

            // For example, a bake with 3000 indices has 1000 faces, so at least 900 must be
            // removed from the hood or no stripped mesh is made.
            int armFaces = b.Tris.Length / 3;
            if (removed < armFaces * 0.9f)
            {
                MelonLogger.Warning("[HoodArms] Found only " + removed + " of the " + armFaces + " arm faces on the head; not animating the arms.");
                return null;
            }

            // The copy keeps every vertex and replaces only each submesh's index list, so vertex
            // data and submesh count match the hood.
            Mesh m = UnityEngine.Object.Instantiate(hood);
            m.name = hood.name + "_NoArms";
            for (int sm = 0; sm < subCount; sm++)
                m.SetTriangles(kept[sm].ToArray(), sm);
            m.hideFlags = HideFlags.HideAndDontSave;
            MelonLogger.Msg("[HoodArms] Head without its arms ready (" + removed + " faces taken off, " + sw.ElapsedMilliseconds + " ms).");
            return m;
        }

        /// <summary>
        /// Builds the stripped copy ahead of time so that Create later finds it in the cache; any
        /// error is swallowed.
        /// </summary>
        public static void Prewarm(Mesh hood)
        {
            try
            {
                if (Enabled && Load() != null) Stripped(hood);
            }
            catch { }
        }

        /// <summary>
        /// Fills pos and nor, which need at least NV entries, by linearly blending the two frames
        /// around t seconds. At 30 fps, t = 0.51 gives frame 15.3, so frames 15 and 16 are mixed
        /// with weight 0.3. t is clamped to the first and last frame, and at the last frame both
        /// indices are the same.
        /// </summary>
        public static void Sample(ArmBake b, float t, Vector3[] pos, Vector3[] nor)
        {
            float frame = Mathf.Clamp(t * b.Fps, 0f, b.Frames - 1);
            int f0 = Mathf.Min((int)frame, b.Frames - 1);
            int f1 = Mathf.Min(f0 + 1, b.Frames - 1);
            float k = frame - f0;
            int stride = b.NV * 3;
            int o0 = f0 * stride;
            int o1 = f1 * stride;
            bool flip = AssetLoader.FlipHandedness;
            Vector3 min = b.Min;
            Vector3 span = b.Span;
            for (int v = 0; v < b.NV; v++)
            {
                int i = v * 3;
                // The blend is done on the signed values; adding 32768 then turns them into a
                // count of Span steps above Min.
                float x = Mathf.Lerp(b.Pos[o0 + i], b.Pos[o1 + i], k) + 32768f;
                float y = Mathf.Lerp(b.Pos[o0 + i + 1], b.Pos[o1 + i + 1], k) + 32768f;
                float z = Mathf.Lerp(b.Pos[o0 + i + 2], b.Pos[o1 + i + 2], k) + 32768f;
                pos[v] = AssetLoader.HoodFramePoint(new Vector3(min.x + x * span.x, min.y + y * span.y, min.z + z * span.z));

                float nx = Mathf.Lerp(b.Nor[o0 + i], b.Nor[o1 + i], k);
                float ny = Mathf.Lerp(b.Nor[o0 + i + 1], b.Nor[o1 + i + 1], k);
                float nz = Mathf.Lerp(b.Nor[o0 + i + 2], b.Nor[o1 + i + 2], k);
                // Positions are converted by HoodFramePoint above, while normals get only this x
                // negation when FlipHandedness is set.
                Vector3 n = new Vector3(flip ? -nx : nx, ny, nz);
                // Blending quantized normals gives vectors that are not unit length, so they are
                // renormalized; a near-zero result falls back to up.
                float len = n.magnitude;
                nor[v] = len > 0.001f ? n / len : Vector3.up;
            }
        }
    }

    /// <summary>
    /// Plays the baked heat-ray arm animation on the Tripod's hood: while it runs, the hood shows
    /// a copy without its arms and a separate dynamic mesh carries the animated arms; when it
    /// finishes, the full hood mesh is put back.
    /// </summary>
    internal sealed class TripodArmsAnim
    {
        private ArmBake _b;
        private UnityEngine.MeshFilter _hoodMF, _fogMF;
        /// <summary>
        /// _full is the hood's original shared mesh, which Finish restores; _noArms is shown in its
        /// place while _dyn carries the animated arms.
        /// </summary>
        private Mesh _full, _noArms, _dyn;
        private GameObject _go;
        private Vector3[] _pos, _nor;
        /// <summary>
        /// NaN until Create sets it; Set skips any call within 0.0005 s of this value.
        /// </summary>
        private float _lastT = float.NaN;
        public bool Done { get; private set; }

        /// <summary>Null when there is nothing to animate (no bake, no baked hood, or the arms
        /// could not be found on the hood).</summary>
        public static TripodArmsAnim Create(TripodParts p)
        {
            try
            {
                // Only a baked hood with a loadable bake qualifies; reading Available also runs
                // the one-time load.
                if (p == null || p.MainHood == null || p.Kind != PodKind.Tripod || !HoodArms.Available) return null;
                ArmBake b = HoodArms.Load();
                UnityEngine.MeshFilter hoodMF = p.MainHood.GetComponent<MeshFilter>();
                UnityEngine.MeshRenderer hoodR = p.MainHood.GetComponent<MeshRenderer>();
                if (hoodMF == null || hoodR == null || hoodMF.sharedMesh == null) return null;
                Mesh noArms = HoodArms.Stripped(hoodMF.sharedMesh);
                if (noArms == null) return null;

                TripodArmsAnim a = new TripodArmsAnim(); a._b = b; a._hoodMF = hoodMF; a._fogMF = null; a._full = hoodMF.sharedMesh; a._noArms = noArms;
                Transform fog = p.MainHood.Find("FogClear");
                if (fog != null)
                {
                    a._fogMF = fog.GetComponent<MeshFilter>();
                    if (a._fogMF != null && a._fogMF.sharedMesh != a._full) a._fogMF = null; // only a copy of the full hood is swapped
                }
                a._pos = new Vector3[b.NV]; a._nor = new Vector3[b.NV];
                // The first pose is written before the mesh is built, so the arms start at t = 0.
                HoodArms.Sample(b, 0f, a._pos, a._nor);
                Mesh dyn = new Mesh();
                dyn.name = "TripodHeatRayArms";
                // Above 65000 vertices, 16-bit indices could not address every vertex, so 32-bit
                // indices are used.
                if (b.NV > 65000) dyn.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                dyn.MarkDynamic();
                dyn.vertices = a._pos; dyn.normals = a._nor; dyn.uv = b.UV;
                Color32[] col = new Color32[b.NV];
                // Every vertex gets opaque white.
                for (int i = 0; i < col.Length; i++) col[i] = new Color32(255, 255, 255, 255);
                dyn.colors32 = col; dyn.triangles = b.Tris;
                // covers every swing
                dyn.bounds = new Bounds(Vector3.zero, Vector3.one * 200f);
                dyn.hideFlags = HideFlags.HideAndDontSave;
                a._dyn = dyn;

                GameObject go = new GameObject("HeatRayArms");
                // Passing false keeps local placement, so the arms sit in the hood's own space,
                // the same space Sample writes to.
                go.transform.SetParent(p.MainHood, false);
                go.AddComponent<MeshFilter>().sharedMesh = dyn;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = hoodR.sharedMaterial;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The arms get a fog copy only when the hood had a FogClear child sharing its
                // mesh.
                if (a._fogMF != null) TripodBuilder.AddFogClearCopy(go.transform, dyn, hoodR.sharedMaterial, 2903);

                a._go = go;
                // The swap comes last, after the steps that could throw, so a failure earlier
                // leaves the hood showing its full mesh.
                hoodMF.sharedMesh = noArms; if (a._fogMF != null) a._fogMF.sharedMesh = noArms;
                // Matches the pose sampled above, so a Set at time 0 does no extra work.
                a._lastT = 0f;
                return a;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[HoodArms] Could not fold the arms: " + e.Message);
                return null;
            }
        }

        public float Seconds { get { return _b == null ? 0f : _b.Seconds; } }

        /// <summary>
        /// Moves the arms to time t in seconds from the start. Reaching Seconds, or an error while
        /// sampling, ends the animation and restores the hood; a negative t is held at the first
        /// frame.
        /// </summary>
        public void Set(float t)
        {
            if (Done || _b == null) return;
            if (t >= _b.Seconds) { Finish(); return; }
            t = Mathf.Max(0f, t);
            if (Mathf.Abs(t - _lastT) < 0.0005f) return;
            _lastT = t;
            try
            {
                HoodArms.Sample(_b, t, _pos, _nor);
                _dyn.vertices = _pos; _dyn.normals = _nor;
            }
            catch (Exception e) { MelonLogger.Warning("[HoodArms] " + e.Message); Finish(); }
        }

        /// <summary>
        /// Runs only once, and later calls return at once. It puts the full mesh back on the hood
        /// and its fog copy, then destroys the arms object and the dynamic mesh; errors are
        /// swallowed, and both references are cleared either way.
        /// </summary>
        public void Finish()
        {
            if (Done) return;
            Done = true;
            try
            {
                if (_hoodMF != null) _hoodMF.sharedMesh = _full; // the hood gets its arms back
                if (_fogMF != null) _fogMF.sharedMesh = _full;
                if (_go != null) UnityEngine.Object.Destroy(_go);
                if (_dyn != null) UnityEngine.Object.Destroy(_dyn);
            }
            catch { }
            _go = null; _dyn = null;
        }
    }
}
