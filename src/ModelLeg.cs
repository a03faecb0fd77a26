/*
 * Builds one skinned leg mesh per prefix and model from five OBJ segments, caches it, and poses
 * one instance per game leg every frame. GetAsset reads six joints from the layout JSON or
 * DefaultJoints and maps them into game axes with B2G. It then merges the segments and weights
 * each vertex to a hip bone, ten flex bones along the rest centreline and a foot bone. Create
 * wraps a cached asset, and Attach spawns the bones, renderers and three capsules under the rig
 * root. Pose then writes a 49-point hip-to-ankle curve, from a closed-form arc (PoseRigid) or a
 * Gauss-Newton fit, and sets every bone and capsule from it, keeping spring state per instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    /// <summary>
    /// Skinned legs built from the exported OBJ segments. Each leg mesh is bound to a hip bone, ten flex
    /// bones and a foot bone. It is posed every frame along a smooth curve from the hip to the foot, and
    /// three capsule colliders are fitted along that curve.
    /// </summary>
    public class ModelLeg
    {
        // tunables
        public static bool   RigidLegs      = true;    // use the arc pose instead of the whip/solver pose
        public const float   WalkHipHeightBlender = 38.24f;
        public static float  WhipBias       = -8f;     // whip equilibrium angle, degrees
        public static float  WhipGain       = 1.2f;
        /// <summary>
        /// Clamp range in degrees for the whip target computed in PoseInner, applied before the
        /// spring so the spring itself can overshoot briefly.
        /// </summary>
        public static float  WhipMin        = -25f, WhipMax = 8f;
        public static float  WhipOmega      = 9f;      // whip spring rad/s
        public static float  WhipZeta       = 1f;
        /// <summary>
        /// Upward component added to the unit horizontal outward direction before it is projected
        /// off the chord; 0.35 tilts it about 19 degrees upward.
        /// </summary>
        public static float  KneeLift       = 0.35f;
        public static float  BaseBow        = 0.9f;
        /// <summary>
        /// The lean target is minus the foot's velocity relative to the hip times this, so a foot
        /// moving 10 units/s relative to the hip gives a 0.7-unit target.
        /// </summary>
        public static float  SwingDrag      = 0.07f;
        public static float  LoadBow        = 1.8f;
        public static float  FlexOmega      = 7f, FlexZeta = 0.32f; // spring on the lean so it swings
        /// <summary>
        /// Cap on the lean vector's magnitude after the spring step, in scaled units.
        /// </summary>
        public static float  FlexMax        = 3.2f;
        public static float  EndBlend       = 0.12f;   // blend toward the foot bone's direction at the curve's end
        public static float  AnkleMatch     = 0.85f;   // scale of the end-tangent correction
        /// <summary>
        /// Arc bow magnitude is capped at this fraction of the chord, e.g. 2.4 units for a 30-unit
        /// chord.
        /// </summary>
        public static float  BowMaxFraction = 0.08f;
        /// <summary>
        /// When the chord is shorter than this fraction of the leg length SK, the bow cap is raised
        /// until the arc is at least that long.
        /// </summary>
        public static float  MinLengthKept  = 0.86f;
        /// <summary>
        /// Only the solver path (PoseInner) reads this; the rigid arc builds its bow outward from
        /// the start.
        /// </summary>
        public static bool   NoInwardBow    = true;
        public static float  LegTint        = 0.82f;    // brightness of leg materials without a lit texture
        public static readonly UnityEngine.Vector3 LegOriginInHeadBlender =
            new UnityEngine.Vector3(-0.04f, 2.97f, -5.74f);
        /// <summary>
        /// Distance past J3 along J3-&gt;J4, multiplied by the frame scale, where the foot bone
        /// starts; segment-3 vertices beyond it are skinned toward the foot.
        /// </summary>
        public const float AnkleBulgeStart = 3.4f;
        /// <summary>
        /// Bone 0 is the hip, 1..10 the flex bones, 11 the foot; BoneCount must equal FlexBones +
        /// 2.
        /// </summary>
        public const int FlexBones = 10, BoneCount = 12;
        /// <summary>
        /// Number of curve steps; _curve holds NE + 1 points spaced by _ds in arc length.
        /// </summary>
        private const int NE = 48;

        /// <summary>
        /// Shared per prefix and model: geometry is in game units at the frame scale read when it
        /// was built, and every ModelLeg made from it shares its mesh and materials.
        /// </summary>
        private class LegAsset
        {
            public Mesh Mesh;
            public Material[] Mats;
            public Vector3 K;            // point past the last joint where the foot bone starts
            public float SK;             // arc length from the hip to K
            public Vector3 Sole;         // sole centre
            /// <summary>
            /// The six joints in game axes, hip first.
            /// </summary>
            public readonly Vector3[] J = new Vector3[6];
            /// <summary>
            /// Cumulative polyline length through J: Cum[0] is 0 and Cum[5] the full hip-to-end
            /// length.
            /// </summary>
            public readonly float[] Cum = new float[6];
            /// <summary>
            /// Per-bone rest head, direction and LookAlong rotation; the bind poses are the inverse
            /// of TRS(head, rot), so bones placed at these values show the mesh undeformed.
            /// </summary>
            public readonly Vector3[] RestHead = new Vector3[BoneCount];
            public readonly Vector3[] RestDir = new Vector3[BoneCount];
            public readonly Quaternion[] RestRot = new Quaternion[BoneCount];
        }
        /// <summary>
        /// Fallback joints in layout axes, indexed [model - 1, joint, axis]; rows 1 and 2 mirror
        /// each other in x.
        /// </summary>
        private static readonly float[,,] DefaultJoints =
        {   // Leg1..Leg3, hip->foot, J0..J5
            { { -2.13f, -0.87f, -0.06f }, { -4.67f, -0.66f, -7.48f }, { -6.71f, -2.94f, -16.47f },
              { -8.86f, -4.11f, -25.46f }, { -9.8f, -4.67f, -33.66f }, { -9.8f, -4.3f, -39.13f } },
            { {  2.14f, -0.87f, -0.06f }, {  4.68f, -0.66f, -7.48f }, {  6.72f, -2.94f, -16.47f },
              {  8.87f, -4.11f, -25.46f }, {  9.8f, -4.67f, -33.66f }, {  9.81f, -4.3f, -39.13f } },
            { { -0.01f, 1.74f, 0.12f }, {  0.02f, 6.22f, -7.35f }, { -0.02f, 8.61f, -16.39f },
              { -0.02f, 10.2f, -25.44f }, {  0f, 10.73f, -33.69f }, { -0.09f, 10.56f, -39.2f } }
        };
        // game leg -> model index
        public static int ModelIndexFor(int gameLeg) { return gameLeg == 1 ? 2 : gameLeg == 0 ? 3 : 1; }
        /// <summary>
        /// Result is cached per prefix, so the check and its log line run once until ClearCache;
        /// all 15 files (three legs, five segments) must exist.
        /// </summary>
        public static bool Available(string prefix) // true when every leg's five segments are there
        {
            if (_available.TryGetValue(prefix, out bool r)) return r;
            r = true;
            // The loop conditions stop at the first missing file.
            for (int m = 1; m <= 3 && r; m++)
                for (int s = 0; s < 5 && r; s++)
                    if (!AssetLoader.HasFile(prefix + "Leg" + m + "Seg" + s + ".obj")) r = false;
            _available[prefix] = r;
            MelonLogger.Msg("[ModelLegs] " + prefix + " model legs " + (r ? "found." : "not found (using the built-in legs)."));
            return r;
        }
        /// <summary>
        /// Forces the next Available or GetAsset call for any prefix to check files and rebuild
        /// from scratch.
        /// </summary>
        public static void ClearCache() { _assets.Clear(); _available.Clear(); }
        /// <summary>
        /// Prefetches all 15 segment files first, then builds each model so a failure in one is
        /// logged and the others still build.
        /// </summary>
        public static void Prewarm(string prefix)
        {
            if (!Available(prefix)) return;
            for (int m = 1; m <= 3; m++)
                for (int s = 0; s < 5; s++)
                    AssetLoader.PrefetchObj(prefix + "Leg" + m + "Seg" + s + ".obj", false);
            for (int m = 1; m <= 3; m++)
            {
                try { GetAsset(prefix, m); }
                catch (Exception e) { MelonLogger.Warning("[ModelLegs] Warm-up of " + prefix + " leg " + m + ": " + e.Message); }
                AssetLoader.PumpWarmup(false);
            }
        }

        /// <summary>
        /// Keyed by prefix followed by the model number, e.g. prefix + "2".
        /// </summary>
        private static readonly Dictionary<string, LegAsset> _assets = new Dictionary<string, LegAsset>();
        private static readonly Dictionary<string, bool> _available = new Dictionary<string, bool>();
        /// <summary>
        /// Read on every use, so anything derived from it follows the current scale rather than the
        /// scale at build time.
        /// </summary>
        private static float S => AssetLoader.HoodFrameScale;
        /// <summary>
        /// Maps (x, y, z) to (-x, z, -y) and scales; with S = 2, (1, 2, 3) becomes (-2, 6, -4).
        /// </summary>
        private static Vector3 B2G(Vector3 b) { return new Vector3(-b.x, b.z, -b.y) * S; }

        // the six joints come from the exporter's layout JSON; DefaultJoints when it is missing or unreadable
        private static Vector3[] ReadJoints(int model)
        {
            // Parsing is string-based: the first "LegN" key, then the first "joints" after it,
            // then every number up to the first "]]".
            var jt = new Vector3[6];
            bool ok = false;
            try
            {
                string p = AssetLoader.FindAnywhere("TripodLegs_layout.json");
                if (p != null)
                {
                    string txt = File.ReadAllText(p);
                    int li = txt.IndexOf("\"Leg" + model + "\"", StringComparison.Ordinal);
                    int ji = li >= 0 ? txt.IndexOf("\"joints\"", li, StringComparison.Ordinal) : -1;
                    if (ji >= 0)
                    {
                        int ei = txt.IndexOf("]]", ji, StringComparison.Ordinal);
                        var ms = Regex.Matches(txt.Substring(ji, Math.Max(0, ei - ji)), @"-?\d+(\.\d+)?([eE][-+]?\d+)?");
                        // Fewer than 18 numbers leaves ok false and the defaults are used; extra
                        // numbers past the first 18 are ignored.
                        if (ms.Count >= 18)
                        {
                            for (int i = 0; i < 6; i++)
                            {
                                float bx = float.Parse(ms[i * 3].Value, CultureInfo.InvariantCulture);
                                float by = float.Parse(ms[i * 3 + 1].Value, CultureInfo.InvariantCulture);
                                float bz = float.Parse(ms[i * 3 + 2].Value, CultureInfo.InvariantCulture);
                                // Together with B2G, a file point (bx, by, bz) lands in game space
                                // as (-bx, by, bz) * S, i.e. only x is negated.
                                jt[i] = new Vector3(bx, -bz, by);   // file axes -> layout axes
                            }
                            ok = true;
                        }
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("[ModelLegs] layout json: " + e.Message); }
            // ok is set only after all six joints parse, so any exception or short match falls
            // back to all six defaults, never a mix; model must be 1..3 to index the table.
            if (!ok)
                for (int i = 0; i < 6; i++)
                    jt[i] = new Vector3(DefaultJoints[model - 1, i, 0], DefaultJoints[model - 1, i, 1], DefaultJoints[model - 1, i, 2]);
            return jt;
        }
        /// <summary>
        /// Clamped cubic smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5.
        /// </summary>
        private static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Returns null without caching when a segment is missing, so the next call tries again.
        /// </summary>
        private static LegAsset GetAsset(string prefix, int model)
        {
            string key = prefix + model;
            // A cached entry whose mesh has been destroyed reads as null under Unity's equality
            // and is rebuilt.
            if (_assets.TryGetValue(key, out var a) && a != null && a.Mesh != null) return a;
            a = new LegAsset();
            float s = AssetLoader.HoodFrameScale;             // works at exactly the value it will pose at
            var a0 = ReadJoints(model);
            for (int i = 0; i < 6; i++) a.J[i] = B2G(a0[i]);
            a.Cum[0] = 0f;
            for (int i = 1; i < 6; i++) a.Cum[i] = a.Cum[i - 1] + Vector3.Distance(a.J[i - 1], a.J[i]);
            // K lies AnkleBulgeStart * s past J3 toward J4, and SK is the arc length to it; e.g. s
            // = 1, Cum[3] = 26 gives SK = 29.4.
            float bulge = AnkleBulgeStart * s;
            a.K = a.J[3] + (a.J[4] - a.J[3]).normalized * bulge;
            a.SK = a.Cum[3] + bulge;
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uv = new List<Vector2>();
            var bws = new List<BoneWeight>(); var mats = new List<Material>(); var tris = new List<List<int>>();
            // Despite its name it ends as the lowest y among segment-4 vertices, used as the sole
            // height.
            float soleTop = float.MaxValue;
            for (int seg = 0; seg < 5; seg++)
            {
                string name = prefix + "Leg" + model + "Seg" + seg + ".obj";
                var m = AssetLoader.LoadObjScaled(name, s);
                // Leaving here discards the segments merged so far; nothing is cached.
                if (m == null) { MelonLogger.Warning("[ModelLegs] missing " + name); return null; }
                Material[] mm = AssetLoader.GetMaterialsFor(m, TripodBuilder.HullTint, prefix + "Leg" + model, false);
                var v = m.vertices; var n = m.normals; var u = m.uv;
                int vbase = verts.Count;
                for (int i = 0; i < v.Length; i++)
                {
                    verts.Add(v[i]);
                    // A normal or UV array that does not match the vertex count is replaced by up
                    // normals or zero UVs so the merged arrays stay aligned.
                    norms.Add(n != null && n.Length == v.Length ? n[i] : Vector3.up);
                    uv.Add(u != null && u.Length == v.Length ? u[i] : Vector2.zero);
                    // Each vertex is weighted against the joints and K computed above, so those
                    // must be set before the segment loop.
                    bws.Add(WeightFor(a, seg, v[i], s));
                    if (seg == 4 && v[i].y < soleTop) soleTop = v[i].y;
                }
                // Submeshes whose materials look the same (SameLook) share one merged submesh;
                // indices are offset by vbase to point into the merged vertex list.
                for (int sm = 0; sm < m.subMeshCount; sm++)
                {
                    // A submesh beyond the material list falls back to the first material, or null
                    // when there are none.
                    Material look = sm < mm.Length ? mm[sm] : (mm.Length > 0 ? mm[0] : null);
                    int idx = -1;
                    for (int k = 0; k < mats.Count; k++) if (SameLook(mats[k], look)) { idx = k; break; }
                    if (idx < 0) { mats.Add(look); tris.Add(new List<int>()); idx = mats.Count - 1; }
                    var t = (int[])m.GetTriangles(sm);
                    var list = tris[idx];
                    for (int i = 0; i < t.Length; i++) list.Add(t[i] + vbase);
                }
            }
            // Sole centre takes J5's x and z and the lowest segment-4 y.
            a.Sole = new Vector3(a.J[5].x, soleTop, a.J[5].z);
            // The span from Cum[1] to SK is split evenly among the ten flex bones; WeightFor and
            // the pose code use the same split.
            float em = (a.SK - a.Cum[1]) / FlexBones;
            // Bone 0 runs from J0 toward J1 and covers the part of the leg before Cum[1].
            a.RestHead[0] = a.J[0]; a.RestDir[0] = (a.J[1] - a.J[0]).normalized;
            for (int b = 0; b < FlexBones; b++)
            {
                Vector3 hh = RestPoint(a, a.Cum[1] + b * em), tt = RestPoint(a, a.Cum[1] + (b + 1) * em);
                a.RestHead[1 + b] = hh; a.RestDir[1 + b] = (tt - hh).normalized;
            }
            // Foot bone sits at K and points toward the last joint.
            a.RestHead[11] = a.K; a.RestDir[11] = (a.J[5] - a.K).normalized;
            var bindposes = new Matrix4x4[BoneCount];
            for (int b = 0; b < BoneCount; b++)
            {
                a.RestRot[b] = LookAlong(a.RestDir[b]);
                // The inverse rest transform maps mesh space into each bone's local space for
                // skinning.
                bindposes[b] = Matrix4x4.TRS(a.RestHead[b], a.RestRot[b], Vector3.one).inverse;
            }
            a.Mesh = new Mesh { name = prefix + "ModelLeg" + model };
            // Meshes over 65000 vertices switch to 32-bit indices, since 16-bit indices cannot
            // address them.
            a.Mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            a.Mesh.vertices = verts.ToArray(); a.Mesh.normals = norms.ToArray(); a.Mesh.uv = uv.ToArray();
            // Opaque white vertex colours so shaders that multiply by vertex colour leave the
            // texture unchanged.
            var cols = new Color32[verts.Count]; for (int i = 0; i < cols.Length; i++)
                cols[i] = new Color32(255, 255, 255, 255);
            a.Mesh.colors32 = cols;
            a.Mesh.subMeshCount = tris.Count;
            for (int s0 = 0; s0 < tris.Count; s0++) a.Mesh.SetTriangles(tris[s0].ToArray(), s0);
            a.Mesh.boneWeights = bws.ToArray();
            a.Mesh.bindposes = bindposes; a.Mesh.RecalculateBounds();
            a.Mesh.hideFlags = HideFlags.HideAndDontSave;
            a.Mats = new Material[mats.Count];
            for (int i = 0; i < mats.Count; i++)
            {
                var im = mats[i];
                if (im == null) im = AssetLoader.CreateSolidMaterial(null, TripodBuilder.HullTint, prefix + "Leg");
                // Materials with a lit texture keep full brightness; others are multiplied by
                // LegTint, so a white base colour becomes 0.82 grey.
                float shade = TrySwapToLit(im) ? 1f : LegTint;
                var tint = new Color(shade, shade, shade, 1f);
                if (im.HasProperty("_BaseColor")) im.SetColor("_BaseColor", im.GetColor("_BaseColor") * tint);
                else im.color = im.color * tint;
                // Sprites shaders get render queue 2900, the same queue passed to
                // GetFogClearMaterial in Attach.
                if (im.shader != null && im.shader.name.StartsWith("Sprites", StringComparison.Ordinal)) im.renderQueue = 2900;
                im.hideFlags = HideFlags.HideAndDontSave;
                // The "Uberpod" prefix keeps its materials without ShadeHull.
                if (prefix != "Uberpod") TripodBuilder.ShadeHull(im);
                a.Mats[i] = im;
            }
            _assets[key] = a;
            MelonLogger.Msg("[ModelLegs] Built " + a.Mesh.name + ": " + verts.Count + " verts, " + tris.Count + " texture(s), leg "
                + (a.Cum[5] / s).ToString("F1") + " m (Blender).");
            return a;
        }
        /// <summary>
        /// True when the main texture already ends in "_lit" (no swap needed) or a
        /// "&lt;name&gt;_lit.png" file was found and loaded; any exception counts as false.
        /// </summary>
        private static bool TrySwapToLit(Material m)
        {
            try
            {
                Texture tex = m != null ? m.mainTexture : null;
                if (tex == null) return false;
                string name = tex.name ?? "";
                // The already-lit check comes before the UseBlenderLook check, so such textures
                // count as lit either way.
                if (name.EndsWith("_lit", StringComparison.OrdinalIgnoreCase)) return true;
                if (!TripodBuilder.UseBlenderLook) return false;
                string file = name + "_lit.png";
                if (!AssetLoader.HasFile(file)) return false;
                Texture2D lit = AssetLoader.LoadTextureAnywhere(file);
                if (lit == null) return false;
                m.mainTexture = lit;
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", lit);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", lit);
                return true;
            }
            catch (Exception e) { MelonLogger.Warning("[ModelLegs] Blender-look texture: " + e.Message); return false; }
        }
        /// <summary>
        /// Same reference matches; otherwise two materials match when they share the same main
        /// texture, or, with no texture on either, the same colour.
        /// </summary>
        private static bool SameLook(Material a, Material b)
        {
            if (a == b) return true;
            if (a == null || b == null) return false;
            var ta = a.mainTexture; var tb = b.mainTexture;
            // If only one has a texture they differ.
            if (ta != null || tb != null) return ta == tb;
            return a.color == b.color;
        }

        // rest centreline point at arc length s
        private static Vector3 RestPoint(LegAsset a, float s)
        {
            // Piecewise-linear along J0..J3 and then K, indexed by arc length; s past SK
            // extrapolates along J3->K and s below 0 extrapolates back from J0, since t is not
            // clamped.
            var p = new[] { a.J[0], a.J[1], a.J[2], a.J[3], a.K };
            var cd = new[] { a.Cum[0], a.Cum[1], a.Cum[2], a.Cum[3], a.SK };
            for (int i = 0; i < 4; i++)
                if (s <= cd[i + 1] || i == 3)
                {
                    // The 1e-5 floor avoids division by zero for coincident joints.
                    float t = (s - cd[i]) / Mathf.Max(1e-5f, cd[i + 1] - cd[i]);
                    return Vector3.Lerp(p[i], p[i + 1], t);
                }
            return a.K;
        }
        private static Quaternion LookAlong(Vector3 dir)
        {
            // Directions within about 18 degrees of vertical (|dot| > 0.95) use forward as the up
            // hint, since LookRotation degrades when dir and up are parallel.
            Vector3 up = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(dir, up);
        }
        /// <summary>
        /// Maps vertex v of segment k to an arc-length coordinate aw and blends hip, flex and foot
        /// bones by it. Segments 0..3 project v onto J[k]-&gt;J[k+1]. Within 1.5 * s of an inner
        /// joint, v is projected onto that joint's bisector axis instead, so both sides of a seam
        /// get the same aw. Segment 4 is pinned past SK so it goes fully to the foot bone.
        /// </summary>
        private static BoneWeight WeightFor(LegAsset a, int k, Vector3 v, float s)
        {
            float aw;
            if (k < 4)
            {
                Vector3 p = a.J[k], q = a.J[k + 1];
                float seg = Vector3.Distance(p, q);
                Vector3 dir = (q - p) / Mathf.Max(1e-5f, seg);
                float pr = Vector3.Dot(v - p, dir);
                aw = a.Cum[k] + pr;
                if (k >= 1 && pr < 1.5f * s) aw = a.Cum[k] + Vector3.Dot(v - a.J[k], JointAxis(a, k));
                // Checked after the start-joint case, so on a segment shorter than 3 * s the end
                // joint wins.
                if (k <= 2 && pr > seg - 1.5f * s) aw = a.Cum[k + 1] + Vector3.Dot(v - a.J[k + 1], JointAxis(a, k + 1));
                // Segment-3 vertices past the bulge start are measured from SK, matching where the
                // foot bone begins.
                if (k == 3 && pr >= AnkleBulgeStart * s) aw = a.SK + (pr - AnkleBulgeStart * s);
            }
            else aw = a.SK + 10f * s;
            float em = (a.SK - a.Cum[1]) / FlexBones;
            // Hip weight is 1 below Cum[1] - 0.5 s and fades to 0 by Cum[1] + 0.5 s; foot weight
            // rises from 0 at SK - 0.4 s to 1 at SK + 0.4 s.
            float wr = 1f - Smooth01((aw - (a.Cum[1] - 0.5f * s)) / (1.0f * s));
            float wa = Smooth01((aw - (a.SK - 0.4f * s)) / (0.8f * s));
            float wt = Mathf.Clamp01(1f - wr - wa);
            // The -0.5 puts each flex bone's centre at integer tF; with em = 2.8, aw = Cum[1] + 7
            // gives tF = 2, all on bone 3, and aw = Cum[1] + 8.4 gives tF = 2.5, half on bones 3
            // and 4.
            float tF = (aw - a.Cum[1]) / em - 0.5f;
            int i0 = Mathf.Clamp(Mathf.FloorToInt(tF), 0, FlexBones - 1);
            float ft = Mathf.Clamp01(tF - i0);
            int i1 = Mathf.Min(i0 + 1, FlexBones - 1);
            if (i0 == i1) ft = 0f;
            var bn = new[] { 0, 1 + i0, 1 + i1, 11 };
            var w = new[] { wr, (1f - ft) * wt, ft * wt, wa };
            if (bn[1] == bn[2]) { w[1] += w[2]; w[2] = 0f; }
            // Keeps only the two largest weights, renormalised to sum 1, matching the Bone2 skin
            // quality set in Attach; if both are near zero, all weight goes to the largest.
            int i = 0; for (int j = 1; j < 4; j++) if (w[j] > w[i]) i = j;
            int k2 = (i == 0) ? 1 : 0;
            for (int j = 0; j < 4; j++) if (j != i && w[j] > w[k2]) k2 = j;
            float sum = w[i] + w[k2];
            return new BoneWeight
            {
                boneIndex0 = bn[i], weight0 = sum > 1e-6f ? w[i] / sum : 1f,
                boneIndex1 = bn[k2], weight1 = sum > 1e-6f ? w[k2] / sum : 0f
            };
        }
        /// <summary>
        /// Unit bisector of the incoming and outgoing segment directions at joint j; j must be 1..4
        /// so both neighbours exist.
        /// </summary>
        private static Vector3 JointAxis(LegAsset a, int j)
        {
            Vector3 a1 = (a.J[j] - a.J[j - 1]).normalized, a2 = (a.J[j + 1] - a.J[j]).normalized;
            return (a1 + a2).normalized;
        }


        /// <summary>
        /// Places the asset relative to the hip pivot: the hip joint offset by J0, the rest sole
        /// root on y = 0, and FootUnitHeight as the height of K above the sole. Any exception is
        /// logged and yields null.
        /// </summary>
        public static ModelLeg Create(string prefix, int gameLeg, Vector3 hipCentrePivot)
        {
            try
            {
                var asset = GetAsset(prefix, ModelIndexFor(gameLeg));
                if (asset == null) return null;
                return new ModelLeg
                {
                    _a = asset,
                    HipPivotLocal = hipCentrePivot + asset.J[0],
                    RestSoleRoot = new Vector3(hipCentrePivot.x + asset.Sole.x, 0f, hipCentrePivot.z + asset.Sole.z),
                    FootUnitHeight = asset.K.y - asset.Sole.y
                };
            }
            catch (Exception e) { MelonLogger.Error("[ModelLegs] Create failed: " + e); return null; }
        }

        /// <summary>
        /// Bones are parented to the rig root, not to the renderer object, so Destroy removes them
        /// separately; they start at the rest pose so the mesh shows undeformed until the first
        /// Pose.
        /// </summary>
        public void Attach(TripodLegRig rig)
        {
            _go = new GameObject("TripodModelLeg_" + rig.Index);
            _go.transform.SetParent(rig.Root, false);
            _bones = new Transform[BoneCount];
            for (int b = 0; b < BoneCount; b++)
            {
                var bone = new GameObject("LegBone" + rig.Index + "_" + b);
                bone.transform.SetParent(rig.Root, false);
                bone.transform.localPosition = _a.RestHead[b];
                bone.transform.localRotation = _a.RestRot[b];
                _bones[b] = bone.transform;
            }
            _smr = _go.AddComponent<SkinnedMeshRenderer>();
            _smr.sharedMesh = _a.Mesh;
            _smr.bones = _bones;
            _smr.rootBone = _bones[0];
            _smr.sharedMaterials = _a.Mats;
            _smr.quality = SkinQuality.Bone2;
            _smr.updateWhenOffscreen = false;
            // updateWhenOffscreen is off, so a fixed 240-unit box stands in for bounds that would
            // otherwise follow the bones.
            _smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 240f);
            _smr.shadowCastingMode = ShadowCastingMode.Off;
            _smr.receiveShadows = false;

            // optional second renderer drawn with the fog-clearing materials
            var fog = new Material[_a.Mats.Length];
            // A second renderer is added only when at least one fog-clear material exists; its
            // gaps take fog[0], or the normal material if fog[0] is null.
            bool anyFog = false;
            for (int i = 0; i < fog.Length; i++)
            {
                fog[i] = TripodBuilder.GetFogClearMaterial(_a.Mats[i], 2900);
                if (fog[i] != null) anyFog = true;
            }
            if (anyFog)
            {
                for (int i = 0; i < fog.Length; i++)
                    if (fog[i] == null) fog[i] = fog[0] ?? _a.Mats[i];
                var fogGo = new GameObject("FogClear");
                fogGo.transform.SetParent(_go.transform, false);
                var fogSmr = fogGo.AddComponent<SkinnedMeshRenderer>();
                fogSmr.sharedMesh = _a.Mesh;
                fogSmr.bones = _bones;
                fogSmr.rootBone = _bones[0];
                fogSmr.sharedMaterials = fog;
                fogSmr.quality = SkinQuality.Bone2;
                fogSmr.updateWhenOffscreen = false;
                fogSmr.localBounds = _smr.localBounds;
                fogSmr.shadowCastingMode = ShadowCastingMode.Off;
                fogSmr.receiveShadows = false;
            }

            // thigh, knee and ankle capsules, re-placed along the curve every pose
            rig.BoneTransforms = new Transform[3];
            // Replaces any arrays already on the rig with three new capsules: thigh, knee and
            // ankle.
            rig.BoneColliders = new CapsuleCollider[3];
            var radii = new[] { 2.4f, 1.5f, 1.3f };
            for (int c = 0; c < 3; c++)
            {
                var capGo = new GameObject("LegBone_" + rig.Index + "_" + c);
                capGo.transform.SetParent(rig.Root, false);
                var col = capGo.AddComponent<CapsuleCollider>();
                // Direction 2 is the local z axis, which PlaceCapsule aims along each segment with
                // LookRotation.
                col.direction = 2;
                // Radii are scaled by S / 1.537, so at S = 1.537 the thigh radius is 2.4 units.
                col.radius = radii[c] * S / 1.537f;
                // Placeholder height; PlaceCapsule sets the real one on the first pose.
                col.height = 10f;
                TripodBuilder.ConfigureCollider(col);
                rig.BoneTransforms[c] = capGo.transform;
                rig.BoneColliders[c] = col;
            }
        }

        /// <summary>
        /// Destroying the renderer object also removes its FogClear child; bones are destroyed one
        /// by one because they live under the rig root.
        /// </summary>
        public void Destroy()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;
            if (_bones != null)
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) UnityEngine.Object.Destroy(_bones[i].gameObject);
            _bones = null;
        }

        public ModelLeg() { }
        private LegAsset _a;
        private Transform[] _bones;
        private SkinnedMeshRenderer _smr;
        private GameObject _go;
        public Vector3 HipPivotLocal;
        public Vector3 RestSoleRoot;
        public float FootUnitHeight;
        /// <summary>
        /// Kept between frames, so each Gauss-Newton solve starts from the previous frame's
        /// coefficients; the straight-chord case zeroes them.
        /// </summary>
        private readonly float[] _x = new float[6];       // solver coefficients: phi1 vector + phi2 vector
        private float _whip, _whipVel;
        private bool _whipInit;
        /// <summary>
        /// Negative marks the first Pose, which then uses dt = 0.
        /// </summary>
        private float _lastTime = -1f;                    // Time.time of the previous Pose, for the springs
        private Vector3 _flex, _flexV;                    // swing lean and its velocity
        private Vector3 _lastFootPos, _lastHipPos;
        private bool _flexInit;
        /// <summary>
        /// Hip-to-ankle samples; At reads them by arc length.
        /// </summary>
        private readonly Vector3[] _curve = new Vector3[NE + 1];
        private readonly float[] _xp = new float[6], _xn = new float[6];
        private readonly Vector3[] _jac = new Vector3[6];
        private float _ds;
        private Vector3 _P0, _A, _d0, _dend;
        private bool _poseFailed;
        private readonly Vector3[] _rigidPts = new Vector3[FlexBones + 1], _bentPts = new Vector3[FlexBones + 1];
        private readonly Vector3[] _arcPts = new Vector3[65];
        private readonly float[] _arcCum = new float[65];

        // basis over NE samples: w(s)=smoothstep, phi1=sin^2(pi s), phi2=2 sin^2(pi s) cos(pi s)
        private static float[] _wb, _phi1, _phi2;
        /// <summary>
        /// Basis shared by all instances, built once. Samples sit at bin centres (m + 0.5) / NE.
        /// The blend weight is 0 until s = 0.08 and 1 after s = 0.92. phi1 and phi2 vanish at both
        /// ends, so the coefficients bend the middle without changing the end directions; at s =
        /// 0.5, phi1 = 1 and phi2 = 0.
        /// </summary>
        private static void EnsureBasis()
        {
            if (_wb != null) return;
            _wb = new float[NE]; _phi1 = new float[NE]; _phi2 = new float[NE];
            for (int m = 0; m < NE; m++)
            {
                float s = (m + 0.5f) / NE;
                _wb[m] = Smooth01((s - 0.08f) / 0.84f);
                float sn = Mathf.Sin(Mathf.PI * s);
                _phi1[m] = sn * sn;
                _phi2[m] = 2f * sn * sn * Mathf.Cos(Mathf.PI * s);
            }
        }
        /// <summary>
        /// Unit tangent at sample m: the start direction blended into the end direction plus the
        /// two correction terms; a zero vector falls back to _dend.
        /// </summary>
        private Vector3 Dir(int m, float[] x)
        {
            float w = _wb[m], p1 = _phi1[m], p2 = _phi2[m];
            Vector3 v = _d0 * (1f - w) + _dend * w
                + new Vector3(x[0], x[1], x[2]) * p1 + new Vector3(x[3], x[4], x[5]) * p2;
            float l = v.magnitude; return l > 1e-6f ? v / l : _dend;
        }
        /// <summary>
        /// Sums NE unit steps of length _ds, so the integrated curve is always NE * _ds long; the
        /// residual is where it ends minus the ankle target.
        /// </summary>
        private Vector3 Resid(float[] x)
        {
            Vector3 sum = Vector3.zero;
            for (int m = 0; m < NE; m++) sum += Dir(m, x);
            return _P0 + sum * _ds - _A;
        }
        /// <summary>
        /// Six unknowns against three equations: finite-difference Jacobian columns, then the
        /// minimum-norm step x -= J^T (J J^T)^-1 r. At most 14 iterations, stopping below 0.002. A
        /// step is halved up to 8 times (down to 1/128) and the loop ends when none lowers the
        /// residual.
        /// </summary>
        private float Solve()   // Gauss-Newton with step halving; returns final residual
        {
            Vector3 r = Resid(_x);
            for (int it = 0; it < 14; it++)
            {
                float err = r.magnitude;
                if (err < 0.002f) break;
                for (int j = 0; j < 6; j++)
                {
                    Array.Copy(_x, _xp, 6); _xp[j] += 1e-4f; _jac[j] = (Resid(_xp) - r) / 1e-4f;
                }
                // M = J J^T (+ tiny ridge); solve M y = r, then step x -= J^T y
                float a00 = 1e-6f, a01 = 0, a02 = 0, a11 = 1e-6f, a12 = 0, a22 = 1e-6f;
                for (int j = 0; j < 6; j++)
                {
                    var v = _jac[j];
                    a00 += v.x * v.x; a01 += v.x * v.y; a02 += v.x * v.z;
                    a11 += v.y * v.y; a12 += v.y * v.z; a22 += v.z * v.z;
                }
                if (!Solve3(a00, a01, a02, a11, a12, a22, r, out var dx)) break;
                float step = 1f; bool accepted = false;
                Vector3 rn = r;
                for (int t = 0; t < 8; t++)
                {
                    for (int j = 0; j < 6; j++) _xn[j] = _x[j] - step * Vector3.Dot(_jac[j], dx);
                    rn = Resid(_xn);
                    if (rn.magnitude < err) { accepted = true; break; }
                    step *= 0.5f;
                }
                if (!accepted) break;
                Array.Copy(_xn, _x, 6); r = rn;
            }
            return r.magnitude;
        }
        /// <summary>
        /// Solves a symmetric 3x3 system by cofactors over the determinant; returns false and zero
        /// for a near-singular matrix so the caller stops iterating.
        /// </summary>
        private static bool Solve3(float a00, float a01, float a02, float a11, float a12, float a22, Vector3 b, out Vector3 x)
        {
            float det = a00 * (a11 * a22 - a12 * a12) - a01 * (a01 * a22 - a12 * a02) + a02 * (a01 * a12 - a11 * a02);
            if (Mathf.Abs(det) < 1e-12f) { x = Vector3.zero; return false; }
            float c00 = a11 * a22 - a12 * a12, c01 = a02 * a12 - a01 * a22, c02 = a01 * a12 - a02 * a11;
            float c11 = a00 * a22 - a02 * a02, c12 = a01 * a02 - a00 * a12, c22 = a00 * a11 - a01 * a01;
            float id = 1f / det;
            x = new Vector3((c00 * b.x + c01 * b.y + c02 * b.z) * id, (c01 * b.x + c11 * b.y + c12 * b.z) * id,
                            (c02 * b.x + c12 * b.y + c22 * b.z) * id);
            return true;
        }
        /// <summary>
        /// Maps arc length to a fractional sample index clamped to 0..NE; e.g. _ds = 0.5 and s =
        /// 3.2 give u = 6.4, 40% from _curve[6] to _curve[7], and u = NE returns the last point.
        /// </summary>
        private Vector3 At(float s)
        {
            float u = Mathf.Clamp(s / _ds, 0f, NE);
            int i = Mathf.Min((int)u, NE - 1);
            return Vector3.Lerp(_curve[i], _curve[i + 1], u - i);
        }
        /// <summary>
        /// The first exception disables posing for this instance for good, so a broken leg logs
        /// once instead of every frame.
        /// </summary>
        public void Pose(TripodLegRig rig)
        {
            if (_poseFailed) return;
            try { PoseInner(rig); }
            catch (Exception e) { _poseFailed = true; MelonLogger.Error("[ModelLegs] Pose failed: " + e); }
        }
        /// <summary>
        /// Requires Attach first (_bones) and a live hip, foot and root.
        /// </summary>
        private void PoseInner(TripodLegRig rig)
        {
            if (_bones == null || rig.Hip == null || rig.Foot == null || rig.Root == null) return;
            EnsureBasis();
            var a = _a;
            float now = Time.time;
            // Clamped to 0.1 s so a long frame cannot make the springs jump.
            float dt = _lastTime < 0f ? 0f : Mathf.Clamp(now - _lastTime, 0f, 0.1f);
            _lastTime = now;

            var bodyRot = rig.Root.rotation;
            Vector3 up = Vector3.up, fwd = rig.Root.forward, right = rig.Root.right;
            var hip = rig.Hip.position;
            var foot = rig.Foot.position;
            var footRot = rig.Foot.rotation;
            // The ankle point K is carried with the foot's rotation relative to the sole.
            var ankle = foot + footRot * (a.K - a.Sole);
            Vector3 footBoneDir = footRot * a.RestDir[11];
            Vector3 chord = ankle - hip;
            float total = a.SK;
            // The arc pose runs unless the rig's bow is 3 units or more, in which case the whip
            // and solver path is used.
            if (RigidLegs && rig.Bow.sqrMagnitude < 9f) { PoseRigid(rig, bodyRot, hip, ankle, footRot, dt); return; }
            // Angle of the chord in the forward-down plane: 0 for straight down, positive with the
            // ankle ahead; e.g. 10 degrees gives a target of -8 + 12 = 4, inside [-25, 8].
            float chordFwd = Mathf.Atan2(Vector3.Dot(chord, fwd), -Vector3.Dot(chord, up)) * Mathf.Rad2Deg;
            float target = Mathf.Clamp(WhipBias + WhipGain * chordFwd, WhipMin, WhipMax);
            if (!_whipInit) { _whip = target; _whipVel = 0f; _whipInit = true; }
            // Substeps of at most 8 ms keep the spring stable; dt = 0.1 runs 13 substeps.
            int substeps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
            float h = dt / substeps;
            for (int k = 0; k < substeps; k++)
            {
                float acc = WhipOmega * WhipOmega * (target - _whip) - 2f * WhipZeta * WhipOmega * _whipVel;
                _whipVel += acc * h; _whip += _whipVel * h;
            }
            Vector3 rd = bodyRot * a.RestDir[0];
            float restFwd = Mathf.Atan2(Vector3.Dot(rd, fwd), -Vector3.Dot(rd, up)) * Mathf.Rad2Deg;
            // Rotates the rest hip direction about the body's right axis by the difference between
            // the whip angle and its rest angle.
            _d0 = Quaternion.AngleAxis(-(_whip - restFwd), right) * rd;
            float CL = chord.magnitude;
            var u = CL > 1e-4f ? chord / CL : Vector3.down;
            // End direction is the chord blended EndBlend of the way toward the foot bone's rest
            // direction.
            _dend = Vector3.Lerp(u, footBoneDir, EndBlend).normalized;
            _P0 = hip; _A = ankle; _ds = total / NE;

            // At or past full reach the leg is a straight line scaled by CL / total so the last
            // point lands on the ankle.
            if (CL >= 0.999f * total)
            {
                float k = CL / total;
                for (int m = 0; m <= NE; m++) _curve[m] = hip + u * (m * _ds * k);
                for (int j = 0; j < 6; j++) _x[j] = 0f;
            }
            else
            {
                Solve();
                _curve[0] = hip;
                for (int m = 0; m < NE; m++) _curve[m + 1] = _curve[m] + Dir(m, _x) * _ds;
                var gap = ankle - _curve[NE];
                // Spreads any leftover error linearly along the samples so _curve[NE] equals the
                // ankle exactly.
                for (int i = 1; i <= NE; i++) _curve[i] += gap * (i / (float)NE);
            }
            if (NoInwardBow && CL < 0.999f * total) { KeepBowOutward(rig, hip, ankle, u); }
            var bow = rig.Bow;
            if (bow.sqrMagnitude > 1e-4f)
                for (int m = 1; m < NE; m++)
                {
                    float s = m / (float)NE;
                    // Bow offset with a sin envelope scaled from 0.5 at the hip to 1.2 at the
                    // foot; at the midpoint it adds 0.85 * bow, and the end samples are untouched.
                    _curve[m] += bow * (Mathf.Sin(Mathf.PI * s) * Mathf.Lerp(0.5f, 1.2f, s));
                }

            // Flex bones take even shares of [Cum[1], total] along the curve, matching the rest
            // split in GetAsset.
            float sUp = (total - a.Cum[1]) / FlexBones;
            SetBone(0, hip, At(a.Cum[1]) - hip, bodyRot);
            for (int b = 0; b < FlexBones; b++)
            {
                Vector3 h0 = At(a.Cum[1] + b * sUp), h1 = At(a.Cum[1] + (b + 1) * sUp);
                SetBone(1 + b, h0, h1 - h0, bodyRot);
            }
            // The foot bone follows the foot rotation rather than the curve.
            _bones[11].SetPositionAndRotation(ankle, footRot * a.RestRot[11]);
            if (rig.BoneTransforms != null)
            {
                float mid = (a.Cum[1] + total) * 0.5f;
                PlaceCapsule(rig, 0, hip, At(a.Cum[1]));
                PlaceCapsule(rig, 1, At(a.Cum[1]), At(mid));
                PlaceCapsule(rig, 2, At(mid), ankle);
            }
        }

        /// <summary>
        /// Builds the leg as the closed-form arc p(q) = H + chord q + B sin(pi q) + E q^2 (q - 1),
        /// which always passes through H at q = 0 and K at q = 1. B comes from an outward bow plus
        /// a spring-driven swing lean. E bends the end tangent toward the foot's J3-&gt;J4
        /// direction. The bow is sized so the arc's length matches the leg's where possible.
        /// </summary>
        private void PoseRigid(TripodLegRig rig, Quaternion bodyRot, Vector3 H, Vector3 K, Quaternion footRot, float dt)
        {
            var a = _a;
            float T = a.SK;
            var chord = K - H; float chordLen = chord.magnitude;
            var axis = chordLen > 1e-4f ? chord / chordLen : Vector3.down;

            // outward direction from the body centre, lifted toward the knee, then made perpendicular to the chord
            Vector3 outDir = (H - rig.Root.position); outDir.y = 0f;
            // Within 0.5 units horizontally of the body centre, the rig's outward direction is
            // used instead.
            if (outDir.sqrMagnitude < 0.25f) { outDir = rig.Root.TransformDirection(rig.OutwardLocal); outDir.y = 0f; }
            outDir = outDir.normalized + Vector3.up * KneeLift;
            Vector3 outward = outDir - axis * Vector3.Dot(outDir, axis);   // into the chord's normal plane
            // If the outward direction lies along the chord, a perpendicular from the body's right
            // axis is used.
            if (outward.sqrMagnitude < 1e-6f) outward = Vector3.Cross(axis, bodyRot * Vector3.right);
            outward.Normalize();
            // Resets the lean whenever dt is 0, not only on the first call.
            if (!_flexInit || dt <= 0f) { _lastFootPos = rig.Foot.position; _lastHipPos = H; _flex = Vector3.zero; _flexV = Vector3.zero; _flexInit = true; }

            // swing lean: a spring driven by the foot's speed relative to the hip, kept perpendicular to the chord
            Vector3 footVel = dt > 1e-4f ? (rig.Foot.position - _lastFootPos) / dt : Vector3.zero;
            // Velocities are finite differences over the clamped dt.
            Vector3 hipVel = dt > 1e-4f ? (H - _lastHipPos) / dt : Vector3.zero;
            _lastFootPos = rig.Foot.position; _lastHipPos = H;
            // Relative speed is capped at 30 units/s so a teleport cannot fling the lean.
            Vector3 floorRel = footVel - hipVel; if (floorRel.sqrMagnitude > 30 * 30) floorRel = floorRel.normalized * 30f;
            Vector3 target = -floorRel * SwingDrag; target -= axis * Vector3.Dot(target, axis);

            if (dt > 0f)
            {
                // Substeps of at most 10 ms for the lean spring.
                int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.01f));
                float h = dt / n;
                for (int i = 0; i < n; i++)
                {
                    var acc = (target - _flex) * (FlexOmega * FlexOmega) - _flexV * (2f * FlexZeta * FlexOmega);
                    _flexV += acc * h; _flex += _flexV * h;
                }
            }
            // Re-projected after the spring so the lean stays perpendicular to the current chord.
            _flex -= axis * Vector3.Dot(_flex, axis);
            _flex = Vector3.ClampMagnitude(_flex, FlexMax);

            // End tangent target: the foot's J3->J4 direction.
            var u = footRot * (a.J[4] - a.J[3]).normalized;
            Vector3 bowL = _flex - outward * Vector3.Dot(_flex, outward);
            float load = Mathf.Max(0f, Vector3.Dot(_flex, outward));   // outward component of the lean

            // size the bow so the arc keeps the leg's length, then cap it to a fraction of the chord
            Vector3 B, E;
            // At full reach the arc is the straight chord.
            if (chordLen >= 0.999f * T) { B = Vector3.zero; E = Vector3.zero; }
            else
            {
                // With the full lean the arc can already be too long; then the lean's scale is
                // bisected over 0..1 (16 steps) to the largest that still fits.
                float blendK = 1f;
                ArcBE(chord, outward * load + bowL, u, out B, out E);
                if (ArcLen(chord, B, E) > T)
                {
                    float lo = 0f, hi = 1f;
                    for (int j = 0; j < 16; j++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        ArcBE(chord, outward * load * mid + bowL * mid, u, out B, out E);
                        if (ArcLen(chord, B, E) > T) hi = mid; else lo = mid;
                    }
                    blendK = lo; ArcBE(chord, (outward * load + bowL) * blendK, u, out B, out E);
                }
                else
                {
                    // Otherwise the outward amount is bisected between load and load + chordLen
                    // (20 steps) until the arc length reaches T.
                    float lo = load, hi = load + chordLen;
                    for (int j = 0; j < 20; j++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        ArcBE(chord, outward * mid + bowL, u, out B, out E);
                        if (ArcLen(chord, B, E) > T) hi = mid; else lo = mid;
                    }
                    ArcBE(chord, outward * lo + bowL, u, out B, out E);
                }
                // cap the bow; on a short chord keep at least MinLengthKept of the leg's length
                float cap = BowMaxFraction * chordLen, m = B.magnitude;
                // E.g. T = 40 and chordLen = 30: the cap is 2.4 and the floor 34.4; since 30 <
                // 34.4, a capped arc shorter than 34.4 gets its bow raised toward the uncapped
                // size until it reaches the floor.
                if (m > cap)
                {
                    Vector3 d = B / m; float floor = MinLengthKept * T;
                    if (chordLen < floor)
                    {
                        ArcBE(chord, d * cap, u, out B, out E);
                        if (ArcLen(chord, B, E) < floor)
                        {
                            float lo = cap, hi = m;
                            for (int j = 0; j < 18; j++)
                            {
                                float mid = (lo + hi) * 0.5f; ArcBE(chord, d * mid, u, out B, out E);
                                if (ArcLen(chord, B, E) > floor) hi = mid; else lo = mid;
                            }
                            cap = hi;
                        }
                    }
                    ArcBE(chord, d * cap, u, out B, out E);
                }
            }
            // sample the arc, then resample it at equal arc length
            float arcLen = 0f; Vector3 prev = H; _arcPts[0] = H; _arcCum[0] = 0f;
            // 64 polyline steps measure the arc, then NE + 1 points are resampled at equal arc
            // length.
            for (int k = 1; k <= 64; k++)
            {
                float q = k / 64f;
                Vector3 p = H + chord * q + B * Mathf.Sin(Mathf.PI * q) + E * (q * q * (q - 1f));
                arcLen += (p - prev).magnitude; _arcPts[k] = p; _arcCum[k] = arcLen; prev = p;
            }
            int seg = 1;
            for (int i = 0; i <= NE; i++)
            {
                float want = arcLen * i / NE;
                while (seg < 64 && _arcCum[seg] < want) seg++;
                float span = Mathf.Max(1e-6f, _arcCum[seg] - _arcCum[seg - 1]);
                _curve[i] = Vector3.Lerp(_arcPts[seg - 1], _arcPts[seg], Mathf.Clamp01((want - _arcCum[seg - 1]) / span));
            }
            // Ends are pinned exactly; with _ds = T / NE, At(s) reads the point at fraction s / T
            // of the actual arc.
            _curve[0] = H; _curve[NE] = K;
            _ds = T / NE;
            float sUp = (T - a.Cum[1]) / FlexBones;
            SetBone(0, H, At(a.Cum[1]) - H, bodyRot);
            for (int b = 0; b < FlexBones; b++)
            {
                var h0 = At(a.Cum[1] + b * sUp); var h1 = At(a.Cum[1] + (b + 1) * sUp);
                SetBone(1 + b, h0, h1 - h0, bodyRot);
            }
            _bones[11].SetPositionAndRotation(K, footRot * a.RestRot[11]);
            if (rig.BoneTransforms != null)
            {
                float mid = (a.Cum[1] + T) * 0.5f;
                PlaceCapsule(rig, 0, H, At(a.Cum[1]));
                PlaceCapsule(rig, 1, At(a.Cum[1]), At(mid));
                PlaceCapsule(rig, 2, At(mid), K);
            }
        }
        // arc terms for this chord, bow and end tangent: B scales sin(pi q), E scales q^2 (q - 1)
        private static void ArcBE(Vector3 chord, Vector3 bow, Vector3 endDir, out Vector3 B, out Vector3 E)
        {
            // At q = 1 the arc's velocity is chord - pi B + E, so with target = chord - pi B, E =
            // (u |target| - target) turns that end velocity onto u; AnkleMatch applies only part
            // of the turn.
            B = bow;
            var target = chord - bow * Mathf.PI;   // undo endpoint-velocity contribution before solving E
            E = (endDir * target.magnitude - target) * AnkleMatch;
        }
        /// <summary>
        /// Length of the arc's 32-step polyline, starting at the origin since H only translates the
        /// curve.
        /// </summary>
        private static float ArcLen(Vector3 chord, Vector3 B, Vector3 E)
        {
            float x0 = chord.x, y0 = chord.y, z0 = chord.z, x1 = B.x, y1 = B.y, z1 = B.z, x2 = E.x, y2 = E.y, z2 = E.z;
            float px = 0f, py = 0f, pz = 0f, len = 0f;
            for (int i = 1; i <= 32; i++)
            {
                float q = i / 32f, sn = Mathf.Sin(Mathf.PI * q), r = q * q * (q - 1f);
                float nx = x0 * q + x1 * sn + x2 * r, ny = y0 * q + y1 * sn + y2 * r, nz = z0 * q + z1 * sn + z2 * r;
                float dx = nx - px, dy = ny - py, dz = nz - pz;
                len += Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                px = nx; py = ny; pz = nz;
            }
            return len;
        }

        // sin(pi s) envelope tapered toward the foot
        private static float BowProfile(float s) { s = Mathf.Clamp01(s); return Mathf.Sin(Mathf.PI * s) * (1f - 0.25f * s); }
        // mirrors any part of the curve that bows inward, toward the body, back outward
        private void KeepBowOutward(TripodLegRig rig, Vector3 H, Vector3 K, Vector3 cd)
        {
            // Outward is the horizontal direction from the body centre to the chord midpoint, made
            // perpendicular to the chord; if nothing is left, the curve is kept as is.
            Vector3 outDir = ((H + K) * 0.5f - rig.Root.position); outDir.y = 0f;
            if (outDir.sqrMagnitude < 0.25f) { outDir = rig.Root.TransformDirection(rig.OutwardLocal); outDir.y = 0f; }
            outDir -= cd * Vector3.Dot(outDir, cd);
            if (outDir.sqrMagnitude < 1e-6f) return;
            outDir.Normalize();
            for (int i = 1; i < NE; i++)
            {
                var p = _curve[i];
                // Signed distance of the point from the chord line along outDir; a point at -0.3
                // is moved 0.6 along outDir to +0.3, a reflection across the plane holding the
                // chord.
                float onChord = Vector3.Dot(p - (H + cd * Vector3.Dot(p - H, cd)), outDir);
                if (onChord < 0f) _curve[i] = p - outDir * (2f * onChord);
            }
        }
        // How far the hip would have to come down for the straight leg to reach the foot; 0 when it
        // already reaches, 8 when the foot is out of horizontal reach.
        public float StretchNeed(TripodLegRig rig)
        {
            // Works on a sphere of radius R around the ankle; e.g. R = 30 and horizontal distance
            // h = 18 allow a vertical reach of 24, so a hip 27 above the ankle needs 3.
            if (rig.Hip == null || rig.Foot == null) return 0f;
            var hip = rig.Hip.position;
            var ankle = rig.Foot.position + rig.Foot.rotation * (_a.K - _a.Sole);
            float R = 0.985f * _a.SK;   // just inside the straight leg length
            float hx = ankle.x - hip.x, hz = ankle.z - hip.z;
            float h = Mathf.Sqrt(hx * hx + hz * hz);
            if (h >= R) return 8f;
            float need = (hip.y - ankle.y) - Mathf.Sqrt(R * R - h * h);
            return need > 0f ? need : 0f;
        }
        private void SetBone(int b, Vector3 head, Vector3 dir, Quaternion bodyRot)
        {
            // The bone turns from its body-rotated rest direction onto the curve direction, so its
            // roll follows the body; a near-zero dir keeps the rest orientation.
            var r = bodyRot * _a.RestRot[b];   // model's local bodyRot * rest
            var restDir = bodyRot * _a.RestDir[b]; // the rotated rest's tangent
            var rot = dir.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(restDir, dir.normalized) * r : r;
            _bones[b].SetPositionAndRotation(head, rot);
        }
        private static void PlaceCapsule(TripodLegRig rig, int c, Vector3 p0, Vector3 p1)
        {
            // The capsule is centred between the points with z along the segment; height = length
            // + 2 * radius so the caps reach a radius past each end, e.g. length 10 and radius 1.5
            // give 13.
            if (c >= rig.BoneTransforms.Length) return;
            var tr = rig.BoneTransforms[c]; var col = rig.BoneColliders[c];
            if (tr == null) return;
            var d = p1 - p0; float len = d.magnitude;
            tr.position = (p0 + p1) * 0.5f;
            if (len > 1e-4f) tr.rotation = Quaternion.LookRotation(d / len);
            if (col != null) col.height = len + col.radius * 2f;
        }
    }
}
