/*
 * Builds a tripod war machine under a new root object that sits on the ground found by a downward
 * raycast. CreateTripod assembles the parts in a fixed order: hood, face, hood lights, claws,
 * beams, legs, shield, tractor, audio, dust and hitboxes. It then hands the collected TripodParts
 * to the controller. Most placement comes from the hood mesh: its vertices are cached in HoodPivot
 * space, and a Möller–Trumbore raycaster, a front-surface projector and a mesh graph search put
 * the eye, lights, arm and claw tips on the surface. BuildHood must run first because it sets
 * _hoodSign, p.Hood and p.HoodBounds, which every later step reads. Static caches for hood data,
 * ray data, the light plan, meshes, textures and materials are shared by every tripod built.
 * Procedural meshes come from the nested TubeGeo, which sweeps shaded tubes.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    public static class TripodBuilder
    {
        // ---- Structure (pivot = ground) ----
        public const float StandingHeight = 64f;
        public const float BuriedDepth = 48f;

        /// <summary>
        /// The HoodPivot transform sits this high above the root, which is at ground level. The
        /// hood seat, hips, neck and most face positions are expressed relative to this pivot.
        /// </summary>
        public const float HoodPivotHeight = 63f;
        /// <summary>
        /// MainHood sits this far below the pivot, so a mesh-space y becomes pivot-space y +
        /// HoodSeatY. EnsureRayData, FrontSurfaceZ, FindClawTips and the bounds set in BuildHood
        /// all apply this same shift.
        /// </summary>
        public const float HoodSeatY = -13.5f;
        /// <summary>
        /// Each leg hip sits 6.5 below the pivot and HipRadius out along its azimuth. For azimuth
        /// 180 the outward vector is (0,0,-1), so the hip is at (0,-6.5,-1.35) in pivot space.
        /// </summary>
        public const float HipYOnPivot = -6.5f;
        public const float HipRadius = 1.35f;
        public const float NeckTopY = -12.5f;
        /// <summary>
        /// Horizontal distance of each foot from the root. The emergence dust circle uses the same
        /// radius, so its ring passes through the feet.
        /// </summary>
        public const float FootRadius = 13.5f;
        /// <summary>
        /// Sets the height of the foot disc in GetFootMesh and of the foot capsule in
        /// AttachHitboxes. The capsule is 5.5 tall and centred at 2.75.
        /// </summary>
        public const float AnkleHeight = 5.5f;
        public const float FootHeight = 3.65f;
        /// <summary>
        /// Used twice: as the length of the first extension point past each claw tip, and as a
        /// factor in the foot strut height formula in GetFootMesh.
        /// </summary>
        public const float SpearHover = 0.35f;

        /// <summary>
        /// When false, BuildLegs creates no neck object and GetNeckMesh is never called.
        /// </summary>
        public static bool BuildNeck = false;
        /// <summary>
        /// Leg directions in degrees about Y, with outward = (sin az, 0, cos az) in root space. The
        /// array index is the leg index used for p.Legs, p.Feet and FootLocalOffset.
        /// </summary>
        public static readonly float[] LegAzimuths = { 180f, 308f, 52f };

        // Hood lights. Each light carries an outward normal; positions are
        // found by raycasting the hood mesh.
        private class LightSpec
        {
            public HoodLightShape Shape;
            public Vector3 Pos;
            public Vector3 Normal;
            public Vector3 Tangent;
            public Vector3 Size;
            public Color Col;
            public bool Halo;
        }

        /// <summary>
        /// Read only by CreateTripod. When false, BuildHoodLights is skipped, so no plan is made
        /// and no light meshes are created.
        /// </summary>
        public static bool HoodLightsEnabled = true;
        /// <summary>
        /// Applied when the lights are batched, not when they are planned, so changing it needs no
        /// new raycasts. The scaled colour becomes part of the material and batch keys, so each
        /// brightness gets its own materials.
        /// </summary>
        public static float HoodLightBrightness = 1f;

        /// <summary>
        /// BuildHoodLights maps each shape to a mesh: Dot uses the shared ball mesh, Dash the unit
        /// cube, Panel a grid-textured quad and Glow a halo-textured quad.
        /// </summary>
        private enum HoodLightShape { Dot, Dash, Panel, Glow }

        private static readonly Color ShieldColor = new Color(0.22f, 0.85f, 1f);
        private static readonly Color BeamGlow = new Color(0.25f, 0.88f, 1f);
        private static readonly Color Gunmetal = new Color(0.40f, 0.42f, 0.46f);

        /// <summary>
        /// Verts, Tris and Bounds are the source mesh's data in mesh space, before the sign flip
        /// and seat shift. Baked is an instantiated copy that carries the shaded vertex colours.
        /// </summary>
        internal class HoodData
        {
            public Mesh Baked;
            public Vector3[] Verts;
            public int[] Tris;
            public Bounds Bounds;
        }

        /// <summary>
        /// Keyed by the source mesh instance id and rebuilt only when the cached Baked mesh is
        /// gone. The hasTexture flag is not part of the key, so the base colour chosen on the first
        /// bake is reused later.
        /// </summary>
        private static readonly Dictionary<int, HoodData> _hoodCache =
            new Dictionary<int, HoodData>();

        // =================================================================
        //  FACE / GUN PLACEMENT. Positions are derived from the hood mesh
        //  at build time: horizontal from the mesh silhouette, vertical by
        //  policy. SpecNumbers restores the procedural coordinates.
        public enum FaceLayout
        {
            AutoFitToMesh, // eye on front surface, cheeks, nozzles (default)
            SpecNumbers    // procedural hood coordinates
        }
        public static FaceLayout Layout = FaceLayout.AutoFitToMesh;
        /// <summary>
        /// Eye height is b.min.y + fraction × hood height. With min.y = -20 and height 20, the eye
        /// y is -20 + 0.56 × 20 = -8.8.
        /// </summary>
        public static float EyeHeightFraction = 0.56f; // of hood height above bottom
        /// <summary>
        /// Passed as the inset to SurfacePoint, which subtracts it from the front-surface z so the
        /// eye sits inside the shell.
        /// </summary>
        public static float EyeInset = 1.2f;           // inset behind the front surface
        public static bool SolidColliders = false;     // hitboxes are triggers by default
        public static float CustomHoodYaw = 0f;        // applied only to a custom hood model
        /// <summary>
        /// Set in BuildHood to -1 when the hood yaw has a negative cosine, for example 180, and +1
        /// for yaw 0. A 180 yaw maps mesh (x,y,z) to (-x,y,-z), so every mesh-to-pivot conversion
        /// here multiplies x and z by this sign. The conversion treats the yaw as either 0 or 180.
        /// </summary>
        private static float _hoodSign = -1f;

        // Tint for the hull materials (multiplies the custom vehicle texture).
        public static Color HullTint = new Color(0.10f, 0.10f, 0.115f);

        // =================================================================
        //  CLAW / NOZZLE TIPS on a custom hood:
        //    4 far end of the connected arm piece (default)
        //    3 highest point within ClawTipSearchRadius
        //    2 highest point near the outermost x
        //    1 lowest point
        //    0 outermost x only
        public static int ClawTipMode = 4;
        /// <summary>
        /// Horizontal radius, measured in x and z only, around each outermost point that mode 3
        /// searches for a higher vertex.
        /// </summary>
        public static float ClawTipSearchRadius = 3f;
        /// <summary>
        /// Added as given to the right tip. For the left tip its x is negated, so a positive x
        /// pushes both tips outward.
        /// </summary>
        public static Vector3 ClawTipOffset = Vector3.zero;

        public static float ShieldLineWidth = 0.55f;
        /// <summary>
        /// Brightness multiplier for a vertex whose normal points straight down at full shade
        /// strength. See ShadeColor32.
        /// </summary>
        public static float ShadeFloor = 0.42f;
        public static bool Verbose = false;

        /// <summary>
        /// Face positions in HoodPivot space. ResolveFaceLayout writes them, and BuildFace,
        /// PlanHoodLights and BuildClaws read them. They are static, so they always hold the layout
        /// of the most recently built tripod.
        /// </summary>
        private static Vector3 _eyePos;
        private static Vector3 _cheekL;
        private static Vector3 _cheekR;
        private static Vector3 _nozzleL;
        private static Vector3 _nozzleR;

        // Hood triangles in pivot space, cached per topology, for raycasts.
        private static float[] _rtV;
        /// <summary>
        /// Refers to the same array as HoodData.Tris. Indices are vertex numbers and are multiplied
        /// by 3 to address _rtV.
        /// </summary>
        private static int[] _rtT;
        private static float[] _rtBox; // per-triangle AABB: minx,maxx,miny,maxy,minz,maxz
        /// <summary>
        /// -1 together with a null _rtV means no ray data has been built yet.
        /// </summary>
        private static int _rtKey = -1;

        /// <summary>
        /// Returns the controller, or null on any failure. Every exception is caught, logged and
        /// followed by destroying the partial root. Meshes and materials already put into the
        /// static caches stay cached.
        /// </summary>
        public static TripodController CreateTripod(Vector3 groundPos, float maxHealth, bool enableShield)
        {
            GameObject root = null;
            try
            {
                // The ground height is found first so the root sits on the terrain. All parts are
                // positioned relative to the root.
                float groundY = FindGroundY(groundPos);
                root = new GameObject("Tripod_2005_WarMachine");
                root.transform.position = new Vector3(groundPos.x, groundY, groundPos.z);
                TripodController ctl = root.AddComponent<TripodController>();
                // A null component here means the injected type is unusable. The root is destroyed
                // and no parts are built.
                if (ctl == null)
                {
                    MelonLogger.Error("[TripodBuilder] TripodController is not registered with ClassInjector; call RegisterTypeInIl2Cpp first.");
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                TripodParts p = new TripodParts();
                p.Root = root.transform;
                // Must run before every other step. It creates HoodPivot and sets p.Hood,
                // p.HoodBounds, p.UsesCustomHood and _hoodSign.
                BuildHood(p);
                // Resolves the eye, cheek and nozzle positions. Light planning centres its ring on
                // the eye, and BuildClaws ends its claws at the nozzles.
                BuildFace(p);
                if (HoodLightsEnabled)
                {
                    BuildHoodLights(p);
                }
                BuildClaws(p);
                BuildBeams(p);
                // Legs must exist before AttachHitboxes, which reads each leg's bone colliders and
                // the feet.
                BuildLegs(p);
                BuildShield(p);
                BuildTractor(p);
                BuildAudio(p);
                BuildDust(p);
                AttachHitboxes(p, ctl);
                // Called only after every part exists, with the ground y and the settings passed
                // through unchanged.
                ctl.Initialize(p, groundY, maxHealth, enableShield);
                MelonLogger.Msg("[TripodBuilder] Tripod built at (" + groundPos.x.ToString("F0") + ", " + groundY.ToString("F1") + ", " + groundPos.z.ToString("F0") + ")");
                return ctl;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[TripodBuilder] CreateTripod failed: " + ex);
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
                return null;
            }
        }

        /// <summary>
        /// Casts 400 units down from 3 above the point against all layers, ignoring trigger
        /// colliders. Ground up to 3 above or 397 below the point can be found. A hit more than 30
        /// from pos.y is still used, with only a warning.
        /// </summary>
        public static float FindGroundY(Vector3 pos)
        {
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out hit, 400f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (Mathf.Abs(hit.point.y - pos.y) > 30f)
                    {
                        MelonLogger.Warning("[TripodBuilder] Ground is " + (hit.point.y - pos.y).ToString("F0") + " m from the spawn point; check the spawn location.");
                    }
                    return hit.point.y;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodBuilder] Ground raycast failed: " + ex.Message);
            }
            // Reached when the ray misses or throws. The spawn point's own height is used as
            // ground.
            MelonLogger.Warning("[TripodBuilder] No ground found below the spawn point; using its height (" + pos.y.ToString("F1") + ").");
            return pos.y;
        }

        /// <summary>
        /// Builds the pivot-space triangle copy and per-triangle boxes used by RayHood and ArmEnd,
        /// and skips the work when the key matches. The key is verts × 31 + indices + sign bit. For
        /// 1000 vertices, 6000 indices and sign -1 it is 37000. Another mesh with the same counts
        /// and sign reuses the cached data.
        /// </summary>
        private static void EnsureRayData(TripodParts p)
        {
            Vector3[] v = p.Hood.Verts;
            int[] t = p.Hood.Tris;
            int key = v.Length * 31 + t.Length + (_hoodSign > 0 ? 1 : 0);
            if (_rtV != null && _rtKey == key)
            {
                return;
            }
            _rtKey = key;
            float s = _hoodSign;
            float seat = HoodSeatY;
            _rtV = new float[v.Length * 3];
            // Mesh to pivot space: x and z times the sign, y plus the seat. With sign -1, mesh
            // vertex (2,5,3) becomes (-2,-8.5,-3).
            for (int i = 0; i < v.Length; i++)
            {
                _rtV[i * 3] = s * v[i].x;
                _rtV[i * 3 + 1] = v[i].y + seat;
                _rtV[i * 3 + 2] = s * v[i].z;
            }
            _rtT = t;
            // Per-triangle bounding boxes.
            int n = t.Length / 3;
            _rtBox = new float[n * 6];
            for (int i = 0; i < n; i++)
            {
                // a, b and c are float offsets into _rtV, not vertex numbers, because each vertex
                // takes three floats.
                int a = t[i * 3] * 3;
                int b = t[i * 3 + 1] * 3;
                int c = t[i * 3 + 2] * 3;
                // k = 0, 1, 2 selects x, y, z. Each axis stores its min at slot 2k and its max at
                // 2k+1, matching the layout noted on _rtBox.
                for (int k = 0; k < 3; k++)
                {
                    float va = _rtV[a + k], vb = _rtV[b + k], vc = _rtV[c + k];
                    _rtBox[i * 6 + k * 2] = Mathf.Min(va, Mathf.Min(vb, vc));
                    _rtBox[i * 6 + k * 2 + 1] = Mathf.Max(va, Mathf.Max(vb, vc));
                }
            }
        }

        // Moller-Trumbore ray vs the hood mesh. Cull-none; the hit normal
        // is flipped to face the ray origin.
        private static bool RayHood(TripodParts p, Vector3 origin, Vector3 dir,
                                    out Vector3 hit, out Vector3 normal)
        {
            // With no hit, the outputs stay at the origin and the reversed direction.
            hit = origin;
            normal = V3(-dir.x, -dir.y, -dir.z);
            EnsureRayData(p);
            float[] v = _rtV;
            int[] t = _rtT;
            float[] box = _rtBox;
            float ox = origin.x, oy = origin.y, oz = origin.z;
            // The direction is normalised so that tq below is a distance in pivot units. A
            // zero-length direction returns false at once.
            float dl = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y + dir.z * dir.z);
            if (dl < 1e-6f)
            {
                return false;
            }
            float dx = dir.x / dl, dy = dir.y / dl, dz = dir.z / dl;

            // Axis-parallel rays: reject triangles whose box cannot contain the line.
            bool axisY = Mathf.Abs(dy) < 1e-4f && Mathf.Abs(dz) < 1e-4f;
            bool axisX = Mathf.Abs(dx) < 1e-4f && Mathf.Abs(dz) < 1e-4f;
            bool axisZ = Mathf.Abs(dx) < 1e-4f && Mathf.Abs(dy) < 1e-4f;

            float best = float.MaxValue;
            float bnx = 0f, bny = 0f, bnz = 0f;
            bool hitAny = false;
            int n = t.Length / 3;
            // Every triangle is tested. The nearest positive hit wins, and its distance is kept in
            // best.
            for (int i = 0; i < n; i++)
            {
                int bi = i * 6;
                if (axisY)
                {
                    if (oy < box[bi + 2] || oy > box[bi + 3]
                        || oz < box[bi + 4] || oz > box[bi + 5])
                        continue;
                }
                else if (axisX)
                {
                    if (ox < box[bi + 0] || ox > box[bi + 1]
                        || oz < box[bi + 4] || oz > box[bi + 5])
                        continue;
                }
                else if (axisZ)
                {
                    if (ox < box[bi + 0] || ox > box[bi + 1]
                        || oy < box[bi + 2] || oy > box[bi + 3])
                        continue;
                }
                int a = t[i * 3] * 3;
                int b = t[i * 3 + 1] * 3;
                int c = t[i * 3 + 2] * 3;
                float ax = v[a], ay = v[a + 1], az = v[a + 2];
                float e1x = v[b] - ax, e1y = v[b + 1] - ay, e1z = v[b + 2] - az;
                float e2x = v[c] - ax, e2y = v[c + 1] - ay, e2z = v[c + 2] - az;
                // h = dir × e2, and det = e1 · h. A det near zero means the ray is parallel to the
                // triangle's plane, so the triangle is skipped.
                float hx = dy * e2z - dz * e2y;
                float hy = dz * e2x - dx * e2z;
                float hz = dx * e2y - dy * e2x;
                float det = e1x * hx + e1y * hy + e1z * hz;
                if (det > -1e-7f && det < 1e-7f)
                {
                    continue;
                }
                float inv = 1f / det;
                float sx = ox - ax, sy = oy - ay, sz = oz - az;
                // u is the first barycentric coordinate and must lie in [0,1].
                float u = (sx * hx + sy * hy + sz * hz) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                // q = s × e1. vq is the second barycentric coordinate, and u + vq ≤ 1 keeps the
                // hit inside the triangle.
                float qx = sy * e1z - sz * e1y;
                float qy = sz * e1x - sx * e1z;
                float qz = sx * e1y - sy * e1x;
                float vq = (dx * qx + dy * qy + dz * qz) * inv;
                if (vq < 0f || u + vq > 1f)
                {
                    continue;
                }
                // tq is the distance along the ray. Hits at or behind the origin, or no nearer
                // than the current best, are dropped.
                float tq = (e2x * qx + e2y * qy + e2z * qz) * inv;
                if (tq <= 0f || tq >= best)
                {
                    continue;
                }
                best = tq;
                // The face normal is e1 × e2, normalised. It is flipped when it points along the
                // ray, so the returned normal always faces back toward the origin whatever the
                // winding.
                float nx = e1y * e2z - e1z * e2y;
                float nyn = e1z * e2x - e1x * e2z;
                float nzn = e1x * e2y - e1y * e2x;
                float nl = Mathf.Sqrt(nx * nx + nyn * nyn + nzn * nzn);
                if (nl > 1e-9f) { nx /= nl; nyn /= nl; nzn /= nl; }
                if (nx * dx + nyn * dy + nzn * dz > 0f)
                {
                    nx = -nx; nyn = -nyn; nzn = -nzn;
                }
                bnx = nx; bny = nyn; bnz = nzn;
                hitAny = true;
            }
            if (hitAny)
            {
                // The hit point is rebuilt from the normalised direction and the nearest distance.
                hit = V3(ox + dx * best, oy + dy * best, oz + dz * best);
                normal = V3(bnx, bny, bnz);
            }
            return hitAny;
        }

        /// <summary>
        /// Builds the vector by setting its fields directly.
        /// </summary>
        private static Vector3 V3(float x, float y, float z)
        {
            return new Vector3
            {
                x = x,
                y = y,
                z = z
            };
        }

        /// <summary>
        /// The light plan is cached with the same key formula as the ray data, so it is replanned
        /// only when the hood topology or sign changes.
        /// </summary>
        private static List<LightSpec> _lightSpecs;
        private static int _lightSpecsKey = -1;
        /// <summary>
        /// Keyed by light kind and colour rounded to two decimals. A null or destroyed entry is
        /// recreated.
        /// </summary>
        private static readonly Dictionary<string, Material> _lightMats =
            new Dictionary<string, Material>();

        // Plan every hood light by raycasting the hood surface. The plan is
        // cached per hood topology.
        private static List<LightSpec> PlanHoodLights(TripodParts p)
        {
            // All positions come from RayHood in pivot space. A ray that misses simply drops that
            // light, so the number of lights depends on the mesh. The bounds width w, height h and
            // depth d scale every origin.
            List<LightSpec> list = new List<LightSpec>();
            Bounds b = p.HoodBounds;
            Vector3 hoodCenter = b.center;
            float w = b.size.x;
            float h = b.size.y;
            float d = b.size.z;
            // S scales light sizes with hood width. A width of 30 gives 1, 45 gives 1.5, 70 is
            // clamped to 2 and 10 is clamped to 0.5.
            float S = Mathf.Clamp(w / 30f, 0.5f, 2f); // global scale

            Color warm = new Color(1.0f, 0.42f, 0.12f) * 0.75f;
            Color cool = new Color(0.72f, 0.86f, 1.0f) * 0.75f;
            Color cyan = new Color(0.30f, 0.45f, 1.0f) * 0.70f;
            Color purp = new Color(0.55f, 0.22f, 0.95f) * 0.60f;
            Color rose = new Color(1.0f, 0.78f, 0.82f) * 0.45f;
            Color rust = new Color(1.0f, 0.45f, 0.25f) * 0.50f;

            // Focus = the eye position; the front direction is the hood
            // normal found in front of it.
            Vector3 focus = _eyePos;
            Vector3 fwd = Vector3.forward;
            Vector3 hit, hitNormal;
            // The ray starts 25 in front of the eye and runs back. The surface normal it hits
            // becomes the face's forward axis. On a miss, +Z is used.
            if (RayHood(p, focus + Vector3.forward * 25f, Vector3.back, out hit, out hitNormal))
            {
                fwd = hitNormal;
            }

            // right = fwd × up, with a fallback to +X when fwd is nearly vertical. up = right ×
            // fwd, giving a frame lying in the face plane.
            Vector3 right = Vector3.Cross(fwd, Vector3.up);
            if (right.sqrMagnitude < 1e-4f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, fwd).normalized;

            // FRAME: dashes in a ring around the eye.
            float frameR = 3.1f * S + 0.9f;
            int FW = 16;
            for (int i = 0; i < FW; i++)
            {
                // Sixteen dashes at 22.5° steps. wp is the offset in the face plane. wn is the
                // circle's tangent at that angle, so each dash lies along the ring.
                float ang = (i / (float)FW) * Mathf.PI * 2f;
                Vector3 wp = (right * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * frameR;
                Vector3 wn = (-right * Mathf.Sin(ang) + up * Mathf.Cos(ang)).normalized;
                // Each ray starts 15 in front of its ring point and runs back along -fwd, so the
                // dash lands on the shell behind it.
                if (RayHood(p, focus + wp + fwd * 15f, -fwd, out hit, out hitNormal))
                {
                    list.Add(new LightSpec { Shape = HoodLightShape.Dash, Pos = hit, Normal = hitNormal, Tangent = wn, Size = new Vector3(0.22f * S, 0.6f * S, 0.12f), Col = warm });
                }
            }

            // Warm dot pairs over the underside; the inner dot of each pair has a halo.
            float[,] theta = { { 0.12f, 0.30f }, { 0.24f, 0.08f }, { 0.08f, -0.12f }, { 0.30f, 0.22f }, { 0.18f, -0.28f } };
            for (int i = 0; i < theta.GetLength(0); i++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        // For row 0 with w = 30, S = 1 and s = +1, k = 0 gives px = 3.6 and k = 1
                        // gives 4.4. With s = -1 they become -3.6 and -4.4.
                        float px = s * theta[i, 0] * w + k * 0.8f * S * s;
                        float pz = hoodCenter.z + theta[i, 1] * d;
                        // The ray starts 20 below the hood bottom and points up, so its nearest
                        // hit is the underside.
                        if (RayHood(p, new Vector3(px, b.min.y - 20f, pz), Vector3.up, out hit, out hitNormal))
                        {
                            list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = hitNormal, Tangent = Vector3.forward, Size = Vector3.one * 0.26f * S, Col = warm, Halo = k == 0 });
                        }
                    }
                }
            }

            // HOOD EYES: a large cool pair on the front face.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // The origins are 0.3 of the width to each side, 32% of the height up from the
                // bottom and 25 beyond the front. The rays run back onto the front face.
                Vector3 origin = new Vector3(sign * 0.3f * w, b.min.y + 0.32f * h, b.max.z + 25f);
                if (RayHood(p, origin, Vector3.back, out hit, out hitNormal))
                {
                    list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = hitNormal, Tangent = Vector3.up, Size = Vector3.one * 0.55f * S, Col = cool, Halo = true });
                }
            }

            // LOW SIDE WRAP: a row of blue dots along each side.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int k = 0; k < 12; k++)
                {
                    // k / 11 covers both ends. Dot 0 sits at 8% of the depth behind the front, and
                    // dot 11 at 20% of the depth behind the centre.
                    float zj = Mathf.Lerp(b.max.z - 0.08f * d, hoodCenter.z - 0.20f * d, (float)k / 11f);
                    // The origin is 25 outside the side, and the ray points inward along -sign x,
                    // so the outer skin is hit first.
                    Vector3 origin = new Vector3(sign * (b.max.x + 25f), b.min.y + 0.20f * h, zj);
                    if (RayHood(p, origin, new Vector3(-sign, 0f, 0f), out hit, out hitNormal))
                    {
                        list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = hitNormal, Tangent = Vector3.forward, Size = Vector3.one * 0.17f * S, Col = cyan });
                    }
                }
            }

            // SIDE PANELS: purple grid panels on each side.
            float[,] tt = { { 0.08f, 0.22f }, { -0.06f, 0.02f } };
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int i = 0; i < tt.GetLength(0); i++)
                {
                    Vector3 origin = new Vector3(sign * (b.max.x + 25f), hoodCenter.y + tt[i, 0] * h, hoodCenter.z + tt[i, 1] * d);
                    if (RayHood(p, origin, new Vector3(-sign, 0f, 0f), out hit, out hitNormal))
                    {
                        list.Add(new LightSpec { Shape = HoodLightShape.Panel, Pos = hit, Normal = hitNormal, Tangent = Vector3.up, Size = new Vector3(2.6f * S, 2.0f * S, 1.0f), Col = purp });
                    }
                }
            }

            // TOP PANELS: two large panels cast down onto the top of the hood.
            if (RayHood(p, new Vector3(0f, b.max.y + 25f, hoodCenter.z + 0.12f * d), Vector3.down, out hit, out hitNormal))
            {
                list.Add(new LightSpec { Shape = HoodLightShape.Panel, Pos = hit, Normal = hitNormal, Tangent = Vector3.forward, Size = new Vector3(4.5f * S, 3.0f * S, 1.0f), Col = rose });
            }
            if (RayHood(p, new Vector3(0.16f * w, b.max.y + 25f, hoodCenter.z - 0.22f * d), Vector3.down, out hit, out hitNormal))
            {
                list.Add(new LightSpec { Shape = HoodLightShape.Panel, Pos = hit, Normal = hitNormal, Tangent = Vector3.forward, Size = new Vector3(3.6f * S, 2.2f * S, 1.0f), Col = rust });
            }

            // Appends the remaining groups to the same list, so one plan holds every light.
            PlanRearLights(p, list, b, hoodCenter, w, h, d, S);
            return list;
        }

        // The rest of the hood's lights: side glow strips and underside dots
        // and rings, placed by rays so they sit on the surface.
        private static void PlanRearLights(TripodParts p, List<LightSpec> list, Bounds b, Vector3 hoodCenter,
            float w, float h, float d, float S)
        {
            // Uses the same bounds, centre and scale as PlanHoodLights, and follows the same rule
            // that missed rays add nothing.
            Vector3 hit, nor;
            Color purpleOrg = new Color(0.55f, 0.25f, 1.0f) * 0.55f;
            Color magentaOrg = new Color(1.0f, 0.3f, 0.75f) * 0.55f;
            Color blueOrg = new Color(0.25f, 0.6f, 1.0f) * 0.75f;
            Color blueBulb = new Color(0.92f, 0.94f, 1.0f) * 0.6f;
            Color cyanCore = new Color(0.3f, 0.55f, 1.0f) * 0.65f;
            Color softOrg = new Color(1.0f, 0.68f, 0.3f) * 0.6f;

            // Purple-to-magenta glow strips along each side
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int k = 0; k < 14; k++)
                {
                    // tt runs from 0 to 1 along the strip. It sets the z position from near the
                    // back to a quarter of the depth forward of centre, and it blends the colour
                    // from purple to magenta.
                    float tt = k / 13f;
                    float zj = Mathf.Lerp(b.min.z + 0.04f * d, hoodCenter.z + 0.25f * d, tt);
                    Vector3 origin = new Vector3(sign * (b.max.x + 25f), hoodCenter.y - 0.05f * h, zj);
                    if (RayHood(p, origin, new Vector3(-sign, 0f, 0f), out hit, out nor))
                    {
                        Color c = Color.Lerp(purpleOrg, magentaOrg, tt);
                        list.Add(new LightSpec { Shape = HoodLightShape.Glow, Pos = hit, Normal = nor, Tangent = Vector3.forward, Size = new Vector3(1.2f * S, 3.2f * S, 1.0f), Col = c });
                        // Each hit gets both a glow quad and a thin dash. The dash colour is
                        // raised by 1.2, and its alpha is reset to 1 later.
                        list.Add(new LightSpec { Shape = HoodLightShape.Dash, Pos = hit, Normal = nor, Tangent = Vector3.forward, Size = new Vector3(0.18f * S, 1.6f * S, 0.08f), Col = c * 1.2f });
                    }
                }
            }

            // Blue dot rings on the underside
            for (int sign = -1; sign <= 1; sign += 2)
            {
                if (RayHood(p, new Vector3(sign * 0.17f * w, b.min.y - 25f, hoodCenter.z - 0.25f * d),
                    Vector3.up, out hit, out nor))
                {
                    // Each ring is centred on the underside hit. It has radius 1.7 × S and 18
                    // dots, and every dot is recast onto the surface in AddLightRing.
                    AddLightRing(p, list, hit, nor, 1.7f * S, 18, blueOrg, 0.17f * S);
                }
            }

            // Four columns of small white dots on the underside
            float[] colX = { -0.07f, -0.03f, 0.03f, 0.07f };
            int RCOUNT = 12;
            for (int c = 0; c < colX.Length; c++)
            {
                for (int k = 0; k < RCOUNT; k++)
                {
                    // Dividing by RCOUNT - 1 puts dot 0 and dot 11 exactly at the two ends of the
                    // span.
                    float zj = Mathf.Lerp(b.min.z + 0.06f * d, hoodCenter.z + 0.05f * d, (float)k / (RCOUNT - 1));
                    Vector3 origin = new Vector3(colX[c] * w, b.min.y - 25f, zj);
                    if (RayHood(p, origin, Vector3.up, out hit, out nor))
                    {
                        list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = nor, Tangent = Vector3.forward, Size = Vector3.one * 0.20f * S, Col = blueBulb });
                    }
                }
            }

            // Two rows of small blue dots on the underside
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int k = 0; k < 16; k++)
                {
                    // 16 dots per row, ends included, at 11% of the width either side of centre.
                    float zj = Mathf.Lerp(b.min.z + 0.08f * d, hoodCenter.z + 0.10f * d, (float)k / (16 - 1));
                    Vector3 origin = new Vector3(sign * 0.11f * w, b.min.y - 25f, zj);
                    if (RayHood(p, origin, Vector3.up, out hit, out nor))
                    {
                        list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = nor, Tangent = Vector3.forward, Size = Vector3.one * 0.12f * S, Col = cyanCore });
                    }
                }
            }

            // Smaller blue dot rings further out
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Further out at 22% of the width, with radius 0.9 × S and 10 dots each.
                if (RayHood(p, new Vector3(sign * 0.22f * w, b.min.y - 25f, hoodCenter.z + 0.08f * d), Vector3.up, out hit, out nor))
                {
                    AddLightRing(p, list, hit, nor, 0.9f * S, 10, blueOrg, 0.12f * S);
                }
            }

            // Four warm dots with halos near the centre of the underside
            float[,] rp = { { -0.06f, 0.02f }, { 0.06f, 0.02f }, { -0.04f, 0.10f }, { 0.04f, 0.10f } };
            for (int i = 0; i < rp.GetLength(0); i++)
            {
                Vector3 origin = new Vector3(rp[i, 0] * w, b.min.y - 25f, hoodCenter.z + rp[i, 1] * d);
                if (RayHood(p, origin, Vector3.up, out hit, out nor))
                {
                    list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = nor, Tangent = Vector3.forward, Size = Vector3.one * 0.22f * S, Col = softOrg, Halo = true });
                }
            }
        }

        // A little ring of dots around `centre` on the surface with `normal`.
        private static void AddLightRing(TripodParts p, List<LightSpec> list, Vector3 centre,
            Vector3 normal, float radius, int count, Color col, float dotSize)
        {
            // Builds two tangents across the surface: normal × forward, or normal × right when the
            // normal is nearly ±Z. Each dot on the circle is then cast back onto the hood from 10
            // out along the normal, so the ring follows curvature. Dots whose ray misses are
            // dropped.
            Vector3 t1 = Vector3.Cross(normal, Vector3.forward);
            if (t1.sqrMagnitude < 1e-4f) t1 = Vector3.Cross(normal, Vector3.right);
            t1.Normalize();
            Vector3 t2 = Vector3.Cross(normal, t1).normalized;
            for (int i = 0; i < count; i++)
            {
                // count dots are spaced evenly around a full turn. With 18 dots the step is 20°.
                float a = (i / (float)count) * Mathf.PI * 2f;
                Vector3 wp = (t1 * Mathf.Cos(a) + t2 * Mathf.Sin(a)) * radius;
                Vector3 hit, nor;
                if (RayHood(p, centre + wp + normal * 10f, -normal, out hit, out nor))
                {
                    list.Add(new LightSpec
                    {
                        Shape = HoodLightShape.Dot,
                        Pos = hit,
                        Normal = nor,
                        Tangent = Vector3.forward,
                        Size = Vector3.one * dotSize,
                        Col = col
                    });
                }
            }
        }

        // ------------------------------------------------------------
        // Batcher: hood lights are merged into one mesh per facing /
        // shape / colour bucket instead of one object per light.
        // ------------------------------------------------------------
        private static string FacingBucket(Vector3 n)
        {
            // Picks the dominant axis of the normal and its sign. Ties favour x, then y. For n =
            // (0.2, -0.9, 0.3) the result is "ny".
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            if (ax >= ay && ax >= az) return n.x >= 0f ? "px" : "nx";
            if (ay >= az) return n.y >= 0f ? "py" : "ny";
            return n.z >= 0f ? "pz" : "nz";
        }

        /// <summary>
        /// Vertex, triangle and UV arrays read from a source mesh, stored once for AddToBatch.
        /// </summary>
        private class MeshData
        {
            public Vector3[] V;
            public Vector2[] UV;
            public int[] T;
        }
        /// <summary>
        /// Combined geometry for one material and facing bucket. NormalSum adds up the normals of
        /// its lights to give the batch an average facing.
        /// </summary>
        private class LightBatch
        {
            public Material Mat;
            public List<Vector3> V = new List<Vector3>();
            public List<Color> C = new List<Color>();
            public List<Vector2> UV = new List<Vector2>();
            public List<int> T = new List<int>();
            public Vector3 NormalSum;
        }

        /// <summary>
        /// Keyed by source mesh instance id. Reading Mesh.vertices and similar properties in Unity
        /// returns new arrays, so caching avoids repeating that for every light.
        /// </summary>
        private static readonly Dictionary<int, MeshData> _meshData =
            new Dictionary<int, MeshData>();

        /// <summary>
        /// Appends one light's mesh, scaled, rotated and moved, to the batch for its bucket, kind
        /// and colour. A null source mesh adds nothing.
        /// </summary>
        private static void AddToBatch(Dictionary<string, LightBatch> groups, string bucket, string kind,
            Color c, Texture2D tex, int queue, Mesh src, Vector3 pos, Quaternion rot, Vector3 scale, Vector3 normal)
        {
            if (src == null)
            {
                return;
            }
            Material mat = GetLightMat(kind, c, tex, queue);
            string key = bucket + "_" + kind + "_" + c.r.ToString("F2") + c.g.ToString("F2") + c.b.ToString("F2");
            LightBatch batch;
            if (!groups.TryGetValue(key, out batch))
            {
                batch = new LightBatch();
                batch.Mat = mat;
                groups[key] = batch;
            }
            // read the source mesh once, not per vertex
            MeshData md;
            int sid = src.GetInstanceID();
            if (!_meshData.TryGetValue(sid, out md))
            {
                md = new MeshData();
                md.V = src.vertices;
                md.T = src.triangles;
                Vector2[] us = src.uv;
                // Missing UVs, or a UV array whose length differs from the vertex count, are
                // replaced by zeros so the UV list stays aligned with the vertices.
                md.UV = us != null && us.Length == md.V.Length ? us : new Vector2[md.V.Length];
                _meshData[sid] = md;
            }
            // The quaternion is expanded into a 3×3 rotation matrix. Each vertex is then scaled,
            // rotated and translated, the same as a TRS transform, without building a Matrix4x4.
            float qx = rot.x, qy = rot.y, qz = rot.z, qw = rot.w;
            float r00 = 1f - 2f * (qy * qy + qz * qz), r01 = 2f * (qx * qy - qz * qw), r02 = 2f * (qx * qz + qy * qw);
            float r10 = 2f * (qx * qy + qz * qw), r11 = 1f - 2f * (qx * qx + qz * qz), r12 = 2f * (qy * qz - qx * qw);
            float r20 = 2f * (qx * qz - qy * qw), r21 = 2f * (qy * qz + qx * qw), r22 = 1f - 2f * (qx * qx + qy * qy);
            float sx = scale.x, sy = scale.y, sz = scale.z;
            float tx = pos.x, ty = pos.y, tz = pos.z;

            // off is the number of vertices already in the batch. Adding it to the source triangle
            // indices makes them point at the vertices appended here.
            int off = batch.V.Count;
            Color white = Color.white;
            for (int i = 0; i < md.V.Length; i++)
            {
                Vector3 v = md.V[i];
                float x = v.x * sx, y = v.y * sy, z = v.z * sz;
                batch.V.Add(V3(tx + r00 * x + r01 * y + r02 * z, ty + r10 * x + r11 * y + r12 * z,
                    tz + r20 * x + r21 * y + r22 * z));
                // Vertex colours are white; the light's colour comes from its material.
                batch.C.Add(white);
                batch.UV.Add(md.UV[i]);
            }
            for (int i = 0; i < md.T.Length; i++)
            {
                batch.T.Add(off + md.T[i]);
            }
            batch.NormalSum += normal;
        }

        /// <summary>
        /// Only kind and colour form the key. In BuildHoodLights each kind is always paired with
        /// the same texture and queue, so kind also fixes those.
        /// </summary>
        private static Material GetLightMat(string kind, Color c, Texture2D tex, int queue)
        {
            string key = kind + ":" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2");
            Material mat;
            if (_lightMats.TryGetValue(key, out mat) && mat != null)
            {
                return mat;
            }
            // A null result is stored but fails the cache check above, so it is retried on the
            // next call.
            mat = AssetLoader.CreateSafeMaterial(tex, c, "HoodLight_" + kind);
            if (mat != null)
            {
                mat.renderQueue = queue;
                mat.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            }
            _lightMats[key] = mat;
            return mat;
        }

        private static Mesh _quadMesh;
        private static Mesh _cubeMesh;
        private static Texture2D _gridTex;
        private static Texture2D _haloTex;

        private static Mesh _footMesh;
        private static Mesh _neckMesh;
        private static Texture2D _dustTexture;

        /// <summary>
        /// A unit quad in the XY plane facing along Z. LookRotation(normal) in BuildHoodLights
        /// turns that axis onto the surface normal.
        /// </summary>
        private static Mesh GetQuadMesh()
        {
            if (_quadMesh != null)
            {
                return _quadMesh;
            }
            Mesh m = new Mesh();
            m.name = "HoodLightQuad";
            m.vertices = new[]
            {
                new Vector3(-0.5f,-0.5f,0f), new Vector3(0.5f,-0.5f,0f),
                new Vector3(0.5f,0.5f,0f), new Vector3(-0.5f,0.5f,0f)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            m.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            _quadMesh = m;
            return m;
        }

        // Unit cube used for dash lights.
        private static Mesh GetCubeMesh()
        {
            if (_cubeMesh != null)
            {
                return _cubeMesh;
            }
            // Eight shared corners with white colours and no UVs or normals. AddToBatch fills in
            // zero UVs for it.
            Vector3[] v =
            {
                new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(0.5f,-0.5f,-0.5f),
                new Vector3(0.5f,0.5f,-0.5f), new Vector3(-0.5f,0.5f,-0.5f),
                new Vector3(-0.5f,-0.5f,0.5f), new Vector3(0.5f,-0.5f,0.5f),
                new Vector3(0.5f,0.5f,0.5f), new Vector3(-0.5f,0.5f,0.5f)
            };
            int[] t =
            {
                0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4,
                3,7,6, 3,6,2, 0,4,7, 0,7,3, 1,2,6, 1,6,5
            };
            Color[] c = new Color[8];
            for (int i = 0; i < 8; i++) c[i] = Color.white;
            Mesh m = new Mesh();
            m.name = "HoodLightCube";
            m.vertices = v;
            m.colors = c;
            m.triangles = t;
            m.RecalculateBounds();
            m.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            _cubeMesh = m;
            return m;
        }

        /// <summary>
        /// A 64×64 texture with alpha equal to brightness. Pixels on the 8-pixel grid lines are
        /// full strength, the rest 0.45, and all fade to zero over a 4-pixel border.
        /// </summary>
        private static Texture2D GetGridTexture()
        {
            if (_gridTex != null)
            {
                return _gridTex;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // 1px grid lines at 8px spacing
                    bool onLine = (x % 8) < 1 || (y % 8) < 1;
                    // At x = 2, y = 30 the nearest edge is 2 away, so edge = 0.5. An off-line
                    // pixel there gets 0.45 × 0.5 = 0.225, about 57 out of 255.
                    float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(x, 63 - x), Mathf.Min(y, 63 - y)) / 4f);
                    float v = (onLine ? 1f : 0.45f) * edge;
                    byte val = (byte)Mathf.RoundToInt(v * 255f);
                    px[y * 64 + x] = new Color32(val, val, val, val);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            _gridTex = tex;
            return tex;
        }

        /// <summary>
        /// A 32×32 radial falloff: v = (1 - d)² × 0.6, with d the distance from the centre in the
        /// -1..1 range.
        /// </summary>
        private static Texture2D GetHaloTexture()
        {
            if (_haloTex != null)
            {
                return _haloTex;
            }
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = ((x + 0.5f) / 32f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 32f) * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels next to the centre have d ≈ 0.044, so v ≈ 0.914 × 0.6 ≈ 0.55, or 140.
                    // Corners with d > 1 clamp to 0.
                    float v = Mathf.Clamp01(1f - d);
                    v = v * v; // falloff
                    byte val = (byte)Mathf.RoundToInt(v * 0.6f * 255f); // max 60%
                    px[y * 32 + x] = new Color32(val, val, val, val);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            _haloTex = tex;
            return tex;
        }

        // =================================================================
        //  ALIEN ARM: an articulated arm (upper arm, forearm, hand, three
        //  fingers) that emerges from under the hood. It is drawn with a
        //  "hidden" material until it has risen, then with the shown one.
        private static Mesh _armUpper;
        private static Mesh _armFore;
        private static Mesh _armHand;
        private static Mesh _armFinger;
        private static Material _armMatHidden;
        private static Material _armMatShown;

        // Anchored on the hood underside, pointed along the surface normal
        // tilted forward. The animator drives Upper -> Fore -> Hand and the
        // three fingers.
        public static GameObject BuildAlienArm(TripodParts p)
        {
            // Any failure is logged and returns null.
            try
            {
                Bounds hb = p.HoodBounds;
                // The default anchor is the bounds bottom, 28% of the depth forward of centre,
                // facing down. A ray cast up from 25 below replaces it with the actual surface
                // point and normal.
                Vector3 HP = new Vector3(0f, hb.min.y, hb.center.z + hb.size.z * 0.28f);
                Vector3 HN = Vector3.down;
                Vector3 rayHit, rayNormal;
                if (p.Hood != null && RayHood(p, new Vector3(0f, hb.min.y - 25f, hb.center.z + hb.size.z * 0.28f), Vector3.up, out rayHit, out rayNormal))
                {
                    HP = rayHit;
                    HN = rayNormal;
                }
                // Tilts the surface normal forward. A flat underside normal (0,-1,0) gives
                // (0,-1,0.6), which normalises to about (0, -0.857, 0.514).
                Vector3 bd = (HN + Vector3.forward * 0.6f).normalized;

                if (_armUpper == null)
                {
                    Color m = new Color(0.34f, 0.30f, 0.26f); // desaturated gunmetal-brown
                    _armUpper = ArmSegment(7.0f, 0.36f, 0.24f, m, "AlienArmUpper");
                    _armFore = ArmSegment(6.0f, 0.25f, 0.17f, m, "AlienArmFore");
                    _armHand = ArmSegment(1.3f, 0.30f, 0.22f, m, "AlienArmHand");
                    _armFinger = ArmSegment(3.2f, 0.12f, 0.025f, m, "AlienArmFinger");
                }
                if (_armMatHidden == null)
                {
                    // hidden: drawn before the hood shell
                    _armMatHidden = AssetLoader.CreateSafeMaterial(null,
                        Color.white, "AlienArm_Hidden");
                    if (_armMatHidden != null)
                    {
                        _armMatHidden.renderQueue = 2899;
                        _armMatHidden.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
                    }
                    // shown: drawn after the hood shell
                    _armMatShown = AssetLoader.CreateSafeMaterial(null,
                        Color.white, "AlienArm");
                    if (_armMatShown != null)
                    {
                        _armMatShown.renderQueue = 2907;
                        _armMatShown.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
                    }
                }
                GameObject root = new GameObject("AlienArm");
                root.transform.SetParent(p.HoodPivot, false);
                // The root's local +Z points along bd. Every segment mesh extends along +Z.
                root.transform.localRotation = Quaternion.LookRotation(bd, Vector3.forward);
                Transform up = ArmPart("Upper", root.transform, _armUpper, Vector3.zero);
                // The offsets of 7 and 6 equal the upper and fore segment lengths, so each child
                // starts at its parent's tip.
                Transform fo = ArmPart("Fore", up, _armFore, new Vector3(0f, 0f, 7f));
                Transform hd = ArmPart("Hand", fo, _armHand, new Vector3(0f, 0f, 6f));
                for (int i = 0; i < 3; i++)
                {
                    // The three fingers sit at x = -0.22, 0 and 0.22 on the hand and splay at yaw
                    // -22°, 0° and 22°.
                    Transform fg = ArmPart("Finger" + i, hd, _armFinger,
                        new Vector3((i - 1) * 0.22f, 0f, 1.25f));
                    fg.localRotation = Quaternion.Euler(0f, (i - 1) * 22f, 0f);
                }
                root.transform.localPosition = HP;
                return root;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodBuilder] Alien arm failed: " + ex.Message);
                return null;
            }
        }

        // Called every frame while the arm is alive. t is seconds elapsed.
        // Transform-only.
        public static void AnimateAlienArm(GameObject arm, float t)
        {
            // Looks up children by the names BuildAlienArm gives them. Without "Upper" nothing is
            // animated, and a missing forearm also disables the hand and fingers.
            if (arm == null || t < 0f)
            {
                return;
            }
            Transform j = arm.transform;
            Transform up = j.Find("Upper");
            if (up == null)
            {
                return;
            }
            Transform fo = up.Find("Fore");
            Transform hd = fo != null ? fo.Find("Hand") : null;
            // A smoothstep over the first 3 s. At t = 1.5, emerge = 0.5 and the upper arm sits at
            // z = -7.25. At t ≥ 3 it reaches z = 0.
            float emerge = Mathf.Clamp01(t / 3.0f);
            emerge = emerge * emerge * (3f - 2f * emerge);
            // push out from inside the hood
            up.localPosition = new Vector3(0f, 0f, -14.5f * (1f - emerge));
            // the whole rig switches hidden <-> shown together
            Material want = t > 3.2f ? _armMatShown : _armMatHidden;
            SetArmMaterial(j, want);
            // wrist and finger jitter between 2.5 s and 8 s
            float burst = t > 2.5f && t < 8.0f
                ? Mathf.Sin(t * 11f) * Mathf.Sin(t * 3.7f) * (1f - Mathf.Clamp01((t - 2.5f) / 5.5f))
                : 0f;
            // The burst above fades by dividing by 5.5, so it falls linearly from 1
            // at 2.5 s to 0 at 8 s, where its window ends. go is a smoothstep from 4 s to 8 s.
            float go = Mathf.Clamp01((t - 4.0f) / 4f);
            // At t = 6, go = 0.5, so the upper arm pitches 20°, the forearm 32.5° and the hand
            // 24°, plus any burst.
            go = go * go * (3f - 2f * go);
            up.localRotation = Quaternion.Euler(Mathf.Lerp(5f, 35f, go) + burst * 4f, burst * 3f, 0f);
            if (fo != null)
            {
                fo.localRotation = Quaternion.Euler(Mathf.Lerp(10f, 55f, go) + burst * 8f, 0f, 0f);
            }
            if (hd != null)
            {
                hd.localRotation = Quaternion.Euler(Mathf.Lerp(8f, 40f, go) - burst * 10f, 0f, 0f);
                for (int i = 0; i < 3; i++)
                {
                    Transform fg = hd.Find("Finger" + i);
                    if (fg == null)
                    {
                        continue;
                    }
                    // The middle finger curls with the burst. The outer two move the opposite way
                    // at 0.7 strength.
                    float curl = Mathf.Lerp(5f, 38f, go) + burst * 18f * (i == 1 ? 1f : -0.7f);
                    fg.localRotation = Quaternion.Euler(curl, (i - 1) * 22f, 0f);
                }
            }
        }

        // Put `m` on every MeshRenderer under this transform.
        private static void SetArmMaterial(Transform t, Material m)
        {
            // A null material leaves the renderers unchanged. The renderer check avoids setting a
            // material that is already in place.
            if (m == null)
            {
                return;
            }
            MeshRenderer r = t.GetComponent<MeshRenderer>();
            if (r != null && r.sharedMaterial != m)
            {
                r.sharedMaterial = m;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                SetArmMaterial(t.GetChild(i), m);
            }
        }

        /// <summary>
        /// Each part starts with the hidden material. AnimateAlienArm later switches the whole rig.
        /// </summary>
        private static Transform ArmPart(string name, Transform parent, Mesh mesh, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            AddMesh(go, mesh, _armMatHidden);
            return go.transform;
        }

        // A tube along +Z tapering from r0 to r1, slightly swollen at both ends.
        private static Mesh ArmSegment(float length, float r0, float r1, Color col, string name)
        {
            // Ten rings along +Z, bowed slightly upward in the middle by 0.008 × length. For
            // length 7 that is 0.056.
            TubeGeo geo = new TubeGeo();
            Vector3[] pts = new Vector3[10];
            float[] rr = new float[10];
            for (int i = 0; i < 10; i++)
            {
                float t = i / 9f; // 0..1 along +Z
                pts[i] = new Vector3(0f, 0.08f * Mathf.Sin(t * Mathf.PI) * length * 0.1f, t * length);
                // Two narrow bumps about 0.1 of t wide swell the ends. The base bump is 0.35 and
                // the tip bump 0.25, so at t = 0 the radius is 1.35 r0.
                float melt = Mathf.Exp(-t * t / 0.01f) * 0.35f + Mathf.Exp(-(t - 1f) * (t - 1f) / 0.01f) * 0.25f;
                // At t = 1 the radius is r1 × 1.25. At t = 0.5 both bumps are negligible, so the
                // radius is the plain average of r0 and r1.
                rr[i] = Mathf.Lerp(r0, r1, t) * (1f + melt);
            }
            // Eight sides, full hemispheric shading, and 0.3 UV units per unit of length.
            geo.AddTube(pts, rr, 8, col, 1f, 0.3f);
            return geo.ToMesh(name, true);
        }

        /// <summary>
        /// Bakes vertex colours onto a copy of the source mesh. Each vertex is lifted from 0.88 at
        /// the bottom to 1.0 at the top, then shaded by its normal's y. Without normals every
        /// vertex is shaded as sideways.
        /// </summary>
        private static HoodData GetHoodData(Mesh src, bool hasTexture)
        {
            int id = src.GetInstanceID();
            HoodData cached;
            if (_hoodCache.TryGetValue(id, out cached) && cached.Baked != null)
            {
                return cached;
            }
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            Vector3[] normals = src.normals;
            Bounds bounds = src.bounds;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            // With a custom texture the base is near-white, so the texture sets the look.
            // Otherwise the gunmetal colour is used.
            Color baseColor = hasTexture ? new Color(0.92f, 0.92f, 0.92f) : Gunmetal;
            Color32[] colors = new Color32[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                float ny = hasNormals ? normals[i].y : 0f;
                float height = Mathf.InverseLerp(bounds.min.y, bounds.max.y, verts[i].y);
                float lift = 0.88f + 0.12f * height;
                colors[i] = ShadeColor32(baseColor * lift, ny, 1f);
            }
            // Instantiate makes a separate mesh, so the baked colours never touch the source
            // asset.
            Mesh baked = UnityEngine.Object.Instantiate(src);
            baked.name = src.name + "_Baked";
            baked.colors32 = colors;
            baked.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            HoodData data = new HoodData();
            data.Baked = baked;
            data.Verts = verts;
            data.Tris = tris;
            data.Bounds = bounds;
            _hoodCache[id] = data;
            return data;
        }

        private static void BuildHood(TripodParts p)
        {
            GameObject pivot = new GameObject("HoodPivot");
            pivot.transform.SetParent(p.Root, false);
            pivot.transform.localPosition = new Vector3(0f, HoodPivotHeight, 0f);
            p.HoodPivot = pivot.transform;

            GameObject hood = new GameObject("MainHood");
            hood.transform.SetParent(p.HoodPivot, false);
            hood.transform.localPosition = new Vector3(0f, HoodSeatY, 0f);
            p.MainHood = hood.transform;

            // A custom hood model replaces the procedural hood; it uses
            // CustomHoodYaw, the procedural hood is turned 180 degrees.
            bool customHoodObj = AssetLoader.LoadCustomHoodObj() != null;
            p.UsesCustomHood = customHoodObj;
            float hoodY = customHoodObj ? CustomHoodYaw : 180f;
            _hoodSign = Mathf.Cos(hoodY * Mathf.Deg2Rad) < 0f ? -1f : 1f;
            hood.transform.localRotation = Quaternion.Euler(0f, hoodY, 0f);
            Mesh hoodMesh = AssetLoader.GetHoodMesh();
            if (hoodMesh == null)
            {
                // The exception reaches CreateTripod's catch, which destroys the root and returns
                // null.
                throw new InvalidOperationException("No hood mesh available.");
            }
            Texture2D customHoodTex = AssetLoader.LoadCustomVehicleTexture("TripodHood");
            p.Hood = GetHoodData(hoodMesh, customHoodTex != null);
            AddMesh(hood, p.Hood.Baked, GetMaterial(MatKind.Hood));

            Bounds hb = p.Hood.Bounds;
            Vector3 hc = hb.center;
            // The bounds centre is converted like a vertex: x and z times the sign, y plus the
            // seat. The size is unchanged because a 180° flip keeps the extents.
            p.HoodBounds = new Bounds(
                new Vector3(_hoodSign * hc.x, hc.y + HoodSeatY, _hoodSign * hc.z),
                hb.extents * 2f);
            if (Verbose)
            {
                MelonLogger.Msg($"[TripodBuilder] hood bounds (pivot space) center {p.HoodBounds.center} size {p.HoodBounds.size}{(p.UsesCustomHood ? " [custom .obj]" : " [procedural]")}");
            }
        }

        // Frontmost surface z of the hood at (px, py) in pivot space, or NaN.
        private static float FrontSurfaceZ(HoodData d, float px, float py)
        {
            // Because the sign is ±1, multiplying by it is its own inverse and converts pivot x
            // back to mesh x.
            float x = _hoodSign * px; // to mesh space
            float by = py - HoodSeatY;
            float best = float.MinValue;
            bool found = false;
            Vector3[] v = d.Verts;
            int[] t = d.Tris;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]];
                Vector3 b = v[t[i + 1]];
                Vector3 c = v[t[i + 2]];
                float ex = b.x - a.x, ey = b.y - a.y;
                float fx = c.x - a.x, fy = c.y - a.y;
                float det = ex * fy - fx * ey;
                // Triangles seen edge-on from the front have no area in XY and are skipped.
                if (Mathf.Abs(det) < 1e-9f)
                {
                    continue;
                }
                float rx = x - a.x, ry = by - a.y;
                float u = (rx * fy - fx * ry) / det;
                float vq = (ex * ry - rx * ey) / det;
                if (u < 0f || vq < 0f || u + vq > 1f)
                {
                    continue;
                }
                float z = a.z + u * (b.z - a.z) + vq * (c.z - a.z);
                float sz = _hoodSign * z; // pivot space: larger = more forward
                if (sz > best)
                {
                    best = sz;
                    found = true;
                }
            }
            return found ? best : float.NaN;
        }

        /// <summary>
        /// Tries the given y, then offsets of ±3% and ±7% of the hood height. For a height of 20
        /// these are ±0.6 and ±1.4. The returned point keeps the requested y, with z taken from the
        /// first sample that hits. If all miss, it falls back to 12% of the depth behind the bounds
        /// front.
        /// </summary>
        private static Vector3 SurfacePoint(TripodParts p, float x, float y, float inset)
        {
            Bounds b = p.HoodBounds;
            float[] tries = { 0f, 0.030f, -0.030f, 0.070f, -0.070f };
            for (int i = 0; i < tries.Length; i++)
            {
                float z = FrontSurfaceZ(p.Hood, x, y + tries[i] * b.size.y);
                if (!float.IsNaN(z))
                {
                    return new Vector3(x, y, z - inset);
                }
            }
            return new Vector3(x, y, b.max.z - b.size.z * 0.12f - inset); // last resort
        }

        /// <summary>
        /// Finds two claw tips in pivot space: a left one at negative x and a right one at positive
        /// x. Only vertices beyond 55% of the largest |x| are candidates. It fails when the mesh is
        /// empty, narrower than 1, or one side has no candidate.
        /// </summary>
        private static bool FindClawTips(TripodParts p, out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            Vector3[] v = p.Hood.Verts;
            if (v == null || v.Length == 0)
            {
                return false;
            }
            float maxX = 0f;
            for (int i = 0; i < v.Length; i++)
            {
                float sx = Mathf.Abs(_hoodSign * v[i].x);
                if (sx > maxX)
                {
                    maxX = sx;
                }
            }
            if (maxX < 1f)
            {
                return false;
            }
            // With maxX = 10, only vertices with |x| ≥ 5.5 are considered.
            float threshold = maxX * 0.55f;
            bool hasL = false, hasR = false;
            Vector3 L = Vector3.zero, R = Vector3.zero;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 pp = new Vector3(_hoodSign * v[i].x, v[i].y + HoodSeatY, _hoodSign * v[i].z);
                if (Mathf.Abs(pp.x) < threshold)
                {
                    continue;
                }
                // Negative pivot x is the left side. Mode 1 keeps the lowest vertex, and every
                // other mode keeps the outermost, which is the most negative x on the left and the
                // most positive on the right.
                if (pp.x < 0f)
                {
                    // mode 1: lowest point; otherwise the outermost in x
                    if (!hasL || (ClawTipMode == 1 ? pp.y < L.y : pp.x < L.x)) { L = pp; hasL = true; }
                }
                else
                {
                    if (!hasR || (ClawTipMode == 1 ? pp.y < R.y : pp.x > R.x)) { R = pp; hasR = true; }
                }
            }
            if (!hasL || !hasR)
            {
                return false;
            }
            // Mode 4 follows the connected arm piece from the outermost vertex. If ArmEnd fails,
            // that side keeps the outermost vertex.
            if (ClawTipMode == 4)
            {
                Vector3 lt, rt;
                if (ArmEnd(p, L, out lt)) L = lt;
                if (ArmEnd(p, R, out rt)) R = rt;
            }
            else if (ClawTipMode == 3)
            {
                Vector3 L3 = L, R3 = R;
                // Mode 3 compares squared horizontal distances only. With a radius of 3, any
                // vertex within 3 in x and z of the outer point and higher than the current pick
                // replaces it.
                float r2 = ClawTipSearchRadius * ClawTipSearchRadius;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 pp = new Vector3(_hoodSign * v[i].x, v[i].y + HoodSeatY, _hoodSign * v[i].z);
                    float dl = (pp.x - L.x) * (pp.x - L.x) + (pp.z - L.z) * (pp.z - L.z);
                    float dr = (pp.x - R.x) * (pp.x - R.x) + (pp.z - R.z) * (pp.z - R.z);
                    if (pp.x < 0f && dl <= r2 && pp.y > L3.y) L3 = pp;
                    if (pp.x > 0f && dr <= r2 && pp.y > R3.y) R3 = pp;
                }
                L = L3;
                R = R3;
            }
            else if (ClawTipMode == 2)
            {
                // Mode 2 searches only the outermost tenth. With R.x = 10, right-side vertices
                // need x ≥ 9.
                float lx = L.x * 0.9f, rx = R.x * 0.9f;
                Vector3 L2 = L, R2 = R;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 pp = new Vector3(_hoodSign * v[i].x, v[i].y + HoodSeatY, _hoodSign * v[i].z);
                    if (pp.x < 0f && pp.x <= lx && pp.y > L2.y) L2 = pp;
                    if (pp.x > 0f && pp.x >= rx && pp.y > R2.y) R2 = pp;
                }
                L = L2;
                R = R2;
            }
            // The left tip negates the offset's x, so a positive offset x moves both tips away
            // from the midline.
            left = L + new Vector3(-ClawTipOffset.x, ClawTipOffset.y, ClawTipOffset.z);
            right = R + ClawTipOffset;
            MelonLogger.Msg($"[TripodBuilder] claw tips (mode {ClawTipMode}): {left} / {right}");
            return true;
        }

        // ARM END: the point of the connected mesh piece containing `outer`
        // that lies farthest (along the surface) from the piece's point
        // nearest the hood centre.
        private static bool ArmEnd(TripodParts p, Vector3 outer, out Vector3 end)
        {
            // On any failure, end stays at the input point and the method returns false.
            end = outer;
            try
            {
                EnsureRayData(p);
                float[] v = _rtV;
                int[] t = _rtT;
                int nv = v.Length / 3;
                // 1) weld coincident vertices (quantised to 5 mm)
                System.Collections.Generic.Dictionary<long, int> welds =
                    new System.Collections.Generic.Dictionary<long, int>();
                int[] map = new int[nv];
                List<float> pos = new List<float>();
                for (int i = 0; i < nv; i++)
                {
                    // Positions are rounded to 1/200 of a unit. Vertices that round to the same
                    // key share one welded index, which joins seam duplicates so the adjacency
                    // graph is connected.
                    long ix = (long)Mathf.Round(v[i * 3 + 0] * 200f);
                    long iy = (long)Mathf.Round(v[i * 3 + 1] * 200f);
                    long iz = (long)Mathf.Round(v[i * 3 + 2] * 200f);
                    long key = ix * 73856093L ^ iy * 19349663L ^ iz * 83492791L;
                    int ni;
                    if (!welds.TryGetValue(key, out ni))
                    {
                        // A new welded vertex gets the next index, and its position is appended to
                        // pos. map[i] then translates original indices to welded ones.
                        ni = pos.Count / 3;
                        welds[key] = ni;
                        pos.Add(v[i * 3 + 0]);
                        pos.Add(v[i * 3 + 1]);
                        pos.Add(v[i * 3 + 2]);
                    }
                    map[i] = ni;
                }
                int n = pos.Count / 3;
                // 2) edge adjacency
                List<int>[] adj = new List<int>[n];
                // Each triangle adds both directions of its three edges. Repeated neighbours are
                // harmless because both the flood fill and Dijkstra check their own state before
                // using one.
                for (int i = 0; i < n; i++)
                {
                    adj[i] = new List<int>(6);
                }
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int na = map[t[i]], nb = map[t[i + 1]], nc = map[t[i + 2]];
                    adj[na].Add(nb); adj[na].Add(nc);
                    adj[nb].Add(na); adj[nb].Add(nc);
                    adj[nc].Add(na); adj[nc].Add(nb);
                }
                // 3) seed = nearest welded vertex to the estimate; collect the
                //    connected piece on this side of the midline.
                int seed = -1;
                float bestd = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    float dx = pos[i * 3 + 0] - outer.x;
                    float dy = pos[i * 3 + 1] - outer.y;
                    float dz = pos[i * 3 + 2] - outer.z;
                    float dd = dx * dx + dy * dy + dz * dz;
                    if (dd < bestd)
                    {
                        bestd = dd;
                        seed = i;
                    }
                }
                if (seed < 0)
                {
                    return false;
                }
                // The flood fill keeps to the seed's side. With sign = 1, a neighbour at x = 0.6
                // joins and one at x = 0.3 does not. The seed itself is added whatever its x.
                float sign = outer.x >= 0f ? 1f : -1f;
                bool[] inPiece = new bool[n];
                System.Collections.Generic.Stack<int> st = new System.Collections.Generic.Stack<int>();
                st.Push(seed);
                inPiece[seed] = true;
                List<int> members = new List<int>();
                while (st.Count > 0)
                {
                    int cur = st.Pop();
                    members.Add(cur);
                    List<int> nb = adj[cur];
                    for (int j = 0; j < nb.Count; j++)
                    {
                        int o = nb[j];
                        if (!inPiece[o] && !(pos[o * 3] * sign < 0.5f))
                        {
                            inPiece[o] = true;
                            st.Push(o);
                        }
                    }
                }
                // 4) start at the member nearest the hood bounds centre and
                //    run Dijkstra outward; the end is the farthest member.
                Bounds hb = p.HoodBounds;
                float lxc = hb.center.x, lyc = hb.center.y, lzc = hb.center.z;
                int region = seed;
                bestd = float.MaxValue;
                for (int m = 0; m < members.Count; m++)
                {
                    int i = members[m];
                    float dx = pos[i * 3 + 0] - lxc;
                    float dy = pos[i * 3 + 1] - lyc;
                    float dz = pos[i * 3 + 2] - lzc;
                    float dd = dx * dx + dy * dy + dz * dz;
                    if (dd < bestd)
                    {
                        bestd = dd;
                        region = i;
                    }
                }
                // Dijkstra without a decrease-key step: improved distances are pushed again, and
                // stale heap entries are skipped by the dd > dist check.
                float[] dist = new float[n];
                for (int i = 0; i < n; i++)
                {
                    dist[i] = float.MaxValue;
                }
                dist[region] = 0f;
                List<float> pq = new List<float>();
                List<int> pid = new List<int>();
                HeapPush(pq, pid, 0f, region);
                while (pq.Count > 0)
                {
                    float dd;
                    int cur;
                    HeapPop(pq, pid, out dd, out cur);
                    if (dd > dist[cur])
                    {
                        continue;
                    }
                    List<int> nb = adj[cur];
                    for (int j = 0; j < nb.Count; j++)
                    {
                        int o = nb[j];
                        if (!inPiece[o])
                        {
                            continue;
                        }
                        // Edge weights are Euclidean lengths, so dist is path length along mesh
                        // edges and not a straight-line distance.
                        float ed = Mathf.Sqrt((pos[o * 3] - pos[cur * 3]) * (pos[o * 3] - pos[cur * 3]) + (pos[o * 3 + 1] - pos[cur * 3 + 1]) * (pos[o * 3 + 1] - pos[cur * 3 + 1]) + (pos[o * 3 + 2] - pos[cur * 3 + 2]) * (pos[o * 3 + 2] - pos[cur * 3 + 2]));
                        float nd = dd + ed;
                        if (nd < dist[o])
                        {
                            dist[o] = nd;
                            HeapPush(pq, pid, nd, o);
                        }
                    }
                }
                // Picks the reachable member with the greatest path distance and logs that
                // distance.
                int bestI = -1;
                float maxd = -1f;
                for (int m = 0; m < members.Count; m++)
                {
                    int i = members[m];
                    if (dist[i] < float.MaxValue && dist[i] > maxd)
                    {
                        maxd = dist[i];
                        bestI = i;
                    }
                }
                if (bestI < 0)
                {
                    return false;
                }
                end = V3(pos[bestI * 3], pos[bestI * 3 + 1], pos[bestI * 3 + 2]);
                MelonLogger.Msg($"[TripodBuilder] arm end found {maxd:F1} m along the arm.");
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodBuilder] Arm end search failed: " + ex.Message);
                return false;
            }
        }

        // Binary min-heap on parallel lists (priority, id).
        private static void HeapPush(List<float> d, List<int> id, float v, int i)
        {
            d.Add(v);
            id.Add(i);
            int x = d.Count - 1;
            while (x > 0)
            {
                int p = (x - 1) / 2;
                if (d[p] <= d[x])
                {
                    break;
                }
                float tv = d[p]; d[p] = d[x]; d[x] = tv;
                int tt = id[p]; id[p] = id[x]; id[x] = tt;
                x = p;
            }
        }

        /// <summary>
        /// The caller must ensure the heap is not empty. The last entry replaces the root and sifts
        /// down toward the smaller child.
        /// </summary>
        private static void HeapPop(List<float> d, List<int> id, out float v, out int i)
        {
            v = d[0];
            i = id[0];
            int last = d.Count - 1;
            d[0] = d[last];
            id[0] = id[last];
            d.RemoveAt(last);
            id.RemoveAt(last);
            int x = 0;
            for (;;)
            {
                int l = x * 2 + 1, r = l + 1, sm = x;
                if (l < d.Count && d[l] < d[sm]) sm = l;
                if (r < d.Count && d[r] < d[sm]) sm = r;
                if (sm == x)
                {
                    break;
                }
                float tv = d[sm]; d[sm] = d[x]; d[x] = tv;
                int tt = id[sm]; id[sm] = id[x]; id[x] = tt;
                x = sm;
            }
        }

        /// <summary>
        /// Fills the five static face positions. SpecNumbers uses fixed pivot coordinates.
        /// AutoFitToMesh derives them from the hood bounds and front surface, and on a custom hood
        /// it uses the claw tips as nozzles when they are found.
        /// </summary>
        private static void ResolveFaceLayout(TripodParts p)
        {
            Bounds b = p.HoodBounds;
            if (Layout == FaceLayout.SpecNumbers)
            {
                _eyePos = new Vector3(0f, 0f, 9.2f);
                _cheekL = new Vector3(-4.5f, -1.7f, 8.2f);
                _cheekR = new Vector3(4.5f, -1.7f, 8.2f);
                _nozzleL = new Vector3(-6.8f, -11.3f, 7.6f);
                _nozzleR = new Vector3(6.8f, -11.3f, 7.6f);
            }
            else
            {
                // With W = 30, H = 20 and min.y = -20: eye y = -8.8, cheek half-spacing = 3.54 at
                // y = -10.2, and nozzle half-spacing = 5.4 at y = -17.8.
                float W = b.size.x, H = b.size.y;
                float yEye = b.min.y + EyeHeightFraction * H;
                float hCheek = Mathf.Clamp(0.236f / 2f * W, 1.5f, 8f);
                float yCheek = yEye - 0.07f * H;
                float hGun = Mathf.Clamp(0.18f * W, 2f, 12f);
                float yGun = b.min.y + 2.2f;
                _eyePos = SurfacePoint(p, 0f, yEye, EyeInset);
                _cheekL = SurfacePoint(p, -hCheek, yCheek, 0.25f);
                _cheekR = SurfacePoint(p, hCheek, yCheek, 0.25f);
                _nozzleL = SurfacePoint(p, -hGun, yGun, 0.2f);
                _nozzleR = SurfacePoint(p, hGun, yGun, 0.2f);
                Vector3 lt, rt;
                // Only a custom hood replaces the nozzles. If the tip search fails, the
                // surface-derived nozzles remain.
                if (p.UsesCustomHood && FindClawTips(p, out lt, out rt))
                {
                    _nozzleL = lt;
                    _nozzleR = rt;
                }
            }
            MelonLogger.Msg($"[TripodBuilder] face layout {Layout}: eye {_eyePos}, cheeks {_cheekL} / {_cheekR}, nozzles {_nozzleL} / {_nozzleR}");
        }

        private static void BuildFace(TripodParts p)
        {
            // Must run before anything reads _eyePos or the nozzles.
            ResolveFaceLayout(p);
            GameObject socket = new GameObject("MainEyeSocket");
            socket.transform.SetParent(p.HoodPivot, false);
            socket.transform.localPosition = _eyePos;
            p.MainEyeSocket = socket.transform;

            GameObject lensGo = new GameObject("EyeLens");
            lensGo.transform.SetParent(socket.transform, false);
            // Ball meshes are cached by key, so the radius and colour passed with "eye" matter
            // only the first time it is built.
            MeshRenderer lens = AddMesh(lensGo, GetBallMesh("eye", 1.25f, Color.white, 0f), GetMaterial(MatKind.Eye));
            p.EyeLens = lens;

            GameObject spot = new GameObject("EyeSpot");
            spot.transform.SetParent(socket.transform, false);
            spot.transform.localRotation = Quaternion.Euler(6f, 0f, 0f); // tilt slightly down
            Light light = spot.AddComponent<Light>();
            // The spot shines along the socket's +Z, tilted down by the rotation above.
            light.type = LightType.Spot;
            light.color = new Color(1f, 0.97f, 0.9f);
            light.range = 450f;
            light.spotAngle = 32f;
            light.intensity = 7f;
            light.shadows = LightShadows.None;
            p.EyeSpot = light;

            // The out arguments store the cheek renderers directly into the parts' fields.
            p.LeftCheekOptic = MakeCheek(p, "LeftCheekOptic", _cheekL, out p.LeftCheekRenderer);
            p.RightCheekOptic = MakeCheek(p, "RightCheekOptic", _cheekR, out p.RightCheekRenderer);
            p.LeftArmEmitter = MakeEmitter(p, "LeftArmEmitter", _nozzleL);
            p.RightArmEmitter = MakeEmitter(p, "RightArmEmitter", _nozzleR);
        }

        private static Transform MakeCheek(TripodParts p, string name, Vector3 pos, out Renderer renderer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(p.HoodPivot, false);
            go.transform.localPosition = pos;
            renderer = AddMesh(go, GetBallMesh("cheek", 0.65f, new Color(0.2f, 0.78f, 1f), 0f), GetMaterial(MatKind.Eye));
            return go.transform;
        }

        private static Transform MakeEmitter(TripodParts p, string name, Vector3 pos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(p.HoodPivot, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(35f, 0f, 0f); // aim forward-down
            GameObject glow = new GameObject("NozzleGlow");
            glow.transform.SetParent(go.transform, false);
            AddMesh(glow, GetBallMesh("nozzle", 0.45f, new Color(0.35f, 0.95f, 1f), 0f), GetMaterial(MatKind.Eye));
            return go.transform;
        }

        /// <summary>
        /// Lights need hood vertices and triangles. Without them nothing is built and no error is
        /// logged.
        /// </summary>
        private static void BuildHoodLights(TripodParts p)
        {
            if (p.Hood == null || p.Hood.Verts == null || p.Hood.Tris == null)
            {
                return;
            }
            try
            {
                // Same key formula as EnsureRayData. The plan also depends on the eye position and
                // bounds, but it is reused whenever the key matches.
                int key = p.Hood.Verts.Length * 31 + p.Hood.Tris.Length + (_hoodSign > 0f ? 1 : 0);
                if (_lightSpecs == null || _lightSpecsKey != key)
                {
                    _lightSpecs = PlanHoodLights(p); // raycast planning, once per topology
                    _lightSpecsKey = key;
                    MelonLogger.Msg($"[TripodBuilder] Placed {_lightSpecs.Count} hood lights.");
                }

                Dictionary<string, LightBatch> groups = new Dictionary<string, LightBatch>();
                for (int si = 0; si < _lightSpecs.Count; si++)
                {
                    LightSpec spec = _lightSpecs[si];
                    // Alpha is forced to 1 after scaling, so the colour key and material always
                    // see an opaque colour.
                    Color c = spec.Col * HoodLightBrightness;
                    c.a = 1f;
                    // The mesh's +Z is turned onto the surface normal, with the tangent as the up
                    // hint, or world up when the tangent is zero.
                    Quaternion rot = Quaternion.LookRotation(spec.Normal,
                        spec.Tangent.sqrMagnitude > 0.0001f ? spec.Tangent : Vector3.up);
                    // Lifted 0.06 off the surface so it sits above the shell. The halo below is
                    // lifted 0.12, so it sits above the light.
                    Vector3 facePos = spec.Pos + spec.Normal * 0.06f;
                    string bucket = FacingBucket(spec.Normal);
                    switch (spec.Shape)
                    {
                        case HoodLightShape.Panel:
                            // Panels and glows keep depth 1 because the quad is flat. Dots and
                            // dashes scale in all three axes.
                            AddToBatch(groups, bucket, "panel", c, GetGridTexture(), 2904, GetQuadMesh(),
                                facePos, rot, new Vector3(spec.Size.x, spec.Size.y, 1f), spec.Normal);
                            break;
                        case HoodLightShape.Glow:
                            AddToBatch(groups, bucket, "glow", c, GetHaloTexture(), 2906, GetQuadMesh(),
                                facePos, rot, new Vector3(spec.Size.x, spec.Size.y, 1f), spec.Normal);
                            break;
                        case HoodLightShape.Dash:
                            AddToBatch(groups, bucket, "solid", c, null, 2905, GetCubeMesh(),
                                facePos, rot, spec.Size, spec.Normal);
                            break;
                        default: // Dot
                            AddToBatch(groups, bucket, "solid", c, null, 2905,
                                GetBallMesh("hoodlight", 1f, Color.white, 0f),
                                facePos, rot, spec.Size, spec.Normal);
                            break;
                    }
                    if (spec.Halo)
                    {
                        // A halo is 4.5 times the larger of the light's x and y sizes. A 0.26 dot
                        // gets a 1.17 quad, tinted at 45%.
                        float hs = Mathf.Max(spec.Size.x, spec.Size.y) * 4.5f;
                        Color hc = c * 0.45f;
                        hc.a = 1f;
                        AddToBatch(groups, bucket, "halo", hc, GetHaloTexture(), 2906, GetQuadMesh(),
                            spec.Pos + spec.Normal * 0.12f, Quaternion.LookRotation(spec.Normal),
                            new Vector3(hs, hs, 1f), spec.Normal);
                    }
                }

                GameObject root = new GameObject("HoodLights");
                root.transform.SetParent(p.HoodPivot, false);
                foreach (KeyValuePair<string, LightBatch> kvp in groups)
                {
                    LightBatch batch = kvp.Value;
                    GameObject go = new GameObject("HoodLights_" + kvp.Key);
                    go.transform.SetParent(root.transform, false);
                    Mesh mesh = new Mesh();
                    mesh.name = "HoodLights_" + kvp.Key;
                    // More than 65000 vertices switches to 32-bit indices, since the default index
                    // format is 16-bit.
                    if (batch.V.Count > 65000)
                    {
                        mesh.indexFormat = IndexFormat.UInt32; // more than 16-bit indices
                    }
                    mesh.vertices = batch.V.ToArray();
                    mesh.colors = batch.C.ToArray();
                    mesh.uv = batch.UV.ToArray();
                    mesh.triangles = batch.T.ToArray();
                    mesh.RecalculateBounds();
                    // Batched meshes belong to this tripod and are tracked in OwnedMeshes. The
                    // shared cached meshes are not added.
                    p.OwnedMeshes.Add(mesh);
                    MeshRenderer rend = AddMesh(go, mesh, batch.Mat);
                    // Falls back to up when the summed normals cancel out.
                    Vector3 n = batch.NormalSum.sqrMagnitude > 1e-6f ? batch.NormalSum.normalized : Vector3.up;
                    p.HoodLights.Add(new HoodLight { R = rend, LocalNormal = n });
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodBuilder] Hood lights failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each claw is a quadratic Bezier tube from a point above and behind the nozzle, bowed
        /// through a midpoint, ending at the nozzle. Two short points extend past the tip.
        /// </summary>
        private static void BuildClaws(TripodParts p)
        {
            // only the procedural hood gets built claws
            if (p.UsesCustomHood)
            {
                return;
            }
            Material mat = GetMaterial(MatKind.Claw);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 tip = side < 0 ? _nozzleL : _nozzleR;
                // back is 4.2 up, 1.8 back and 1 toward the midline. mid is pushed 0.9 outward,
                // 2.6 down and 2.4 forward from the halfway point.
                Vector3 back = tip + new Vector3(-side * 1.0f, 4.2f, -1.8f);
                Vector3 mid = (back + tip) * 0.5f + new Vector3(side * 0.9f, -2.6f, 2.4f);
                List<Vector3> pts = new List<Vector3>();
                List<float> rr = new List<float>();
                for (int i = 0; i <= 8; i++)
                {
                    float t = i / 8f;
                    // At t = 0.5 the point is 0.25 × back + 0.5 × mid + 0.25 × tip. The radius
                    // there is 0.44.
                    Vector3 qx = (1 - t) * (1 - t) * back + 2 * (1 - t) * t * mid + t * t * tip;
                    pts.Add(qx);
                    rr.Add(Mathf.Lerp(0.62f, 0.26f, t));
                }
                Vector3 tipDir = (tip - mid).normalized;
                // A bulge of radius 0.4 at SpearHover past the tip, then 0.34 at 0.75 past the
                // tip, continuing the tip's direction from mid.
                pts.Add(tip + tipDir * SpearHover);
                rr.Add(0.4f);
                pts.Add(tip + tipDir * 0.75f);
                rr.Add(0.34f);
                TubeGeo geo = new TubeGeo();
                geo.AddTube(pts.ToArray(), rr.ToArray(), 8, new Color(0.36f, 0.38f, 0.42f), 1f, 0.1f);
                // Not persisted and added to OwnedMeshes, unlike the shared cached meshes.
                Mesh m = geo.ToMesh("TripodClaw_" + (side < 0 ? "L" : "R"), false);
                p.OwnedMeshes.Add(m);
                GameObject go = new GameObject(side < 0 ? "ClawLeft" : "ClawRight");
                go.transform.SetParent(p.HoodPivot, false);
                AddMesh(go, m, mat);
            }
        }

        private static void BuildBeams(TripodParts p)
        {
            // World-space lines that start with two placeholder points and disabled. The narrower
            // white core uses LineTop, queue 3011, which draws after the 3010 Line glow.
            Vector3[] pts = { Vector3.zero, Vector3.forward };
            p.LeftBeam = MakeLine(p.Root, "LeftBeam", pts, false, true, 1.6f, BeamGlow, MatKind.Line);
            p.RightBeam = MakeLine(p.Root, "RightBeam", pts, false, true, 1.6f, BeamGlow, MatKind.Line);
            p.LeftBeamCore = MakeLine(p.Root, "LeftBeamCore", pts, false, true, 0.55f, Color.white, MatKind.LineTop);
            p.RightBeamCore = MakeLine(p.Root, "RightBeamCore", pts, false, true, 0.55f, Color.white, MatKind.LineTop);
            p.LeftBeam.enabled = false;
            p.RightBeam.enabled = false;
            p.LeftBeamCore.enabled = false;
            p.RightBeamCore.enabled = false;

            GameObject go = new GameObject("BeamImpactLight");
            go.transform.SetParent(p.Root, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.95f, 1f);
            light.range = 45f;
            // The impact light starts at zero intensity.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            p.BeamImpactLight = light;
        }

        private static void BuildLegs(TripodParts p)
        {
            Material legMat = GetMaterial(MatKind.Leg);
            p.Legs = new TripodLegRig[3];
            p.Feet = new Transform[3];

            if (BuildNeck)
            {
                GameObject neck = new GameObject("TripodNeck");
                neck.transform.SetParent(p.HoodPivot, false);
                AddMesh(neck, GetNeckMesh(), legMat);
            }

            for (int i = 0; i < 3; i++)
            {
                float az = LegAzimuths[i];
                float rad = az * Mathf.Deg2Rad;
                // For azimuth 308, outward ≈ (-0.788, 0, 0.616).
                Vector3 outward = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));

                GameObject hip = new GameObject("LegHip_" + i);
                hip.transform.SetParent(p.HoodPivot, false);
                hip.transform.localPosition = outward * HipRadius + Vector3.up * HipYOnPivot;

                GameObject foot = BuildFoot(p, i);

                TripodLegRig rig = new TripodLegRig();
                rig.Index = i;
                rig.AzimuthDeg = az;
                rig.OutwardLocal = outward;
                rig.Root = p.Root;
                rig.Hip = hip.transform;
                rig.Foot = foot.transform;
                // The leg is posed both before and after its bones are created.
                rig.CreateMesh(p.Root, legMat);
                rig.Pose();
                rig.CreateBones(p.Root);
                rig.Pose();

                p.Legs[i] = rig;
                p.Feet[i] = foot.transform;
            }
        }

        // ------------------------------------------------------------
        // FEET: placed at FootRadius along each leg's azimuth.
        // ------------------------------------------------------------
        public static Vector3 FootLocalOffset(int legIndex)
        {
            // For leg 0 (azimuth 180) the offset is (0, 0, -13.5).
            float az = LegAzimuths[legIndex] * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(az), 0f, Mathf.Cos(az)) * FootRadius;
        }

        // Hitboxes are triggers unless SolidColliders is set.
        public static void ConfigureCollider(Collider c)
        {
            // A null collider is ignored.
            if (c != null)
            {
                c.isTrigger = !SolidColliders;
            }
        }

        /// <summary>
        /// Feet are parented to the root, not the hood pivot, so they stay at ground level.
        /// </summary>
        private static GameObject BuildFoot(TripodParts p, int index)
        {
            GameObject foot = new GameObject("TripodFoot_" + index);
            foot.transform.SetParent(p.Root, false);
            foot.transform.localPosition = FootLocalOffset(index);
            AddMesh(foot, GetFootMesh(), GetMaterial(MatKind.Foot));
            return foot;
        }

        // Foot: a disc at ankle height and four radial struts down to the ground.
        private static Mesh GetFootMesh()
        {
            // One mesh shared by every foot.
            if (_footMesh != null)
            {
                return _footMesh;
            }
            TubeGeo geo = new TubeGeo();
            float ankle = AnkleHeight;
            // The disc is a lathed profile along Y with radii 0, 0.42, 0.42 and 0.28, closed at
            // the bottom by the zero radius.
            float[] discR = { ankle - 0.7f, ankle - 0.4f, ankle - 0.05f, ankle + 0.25f };
            float[] discRad = { 0f, 0.42f, 0.42f, 0.28f };
            geo.AddTube(Lathe(discR), discRad, 10, new Color(0.3f, 0.32f, 0.35f), 1f, 0.2f);
            float[] spoke = { 0f, 90f, 180f, 270f };
            for (int i = 0; i < 4; i++)
            {
                // The four struts point at 45°, 135°, 225° and 315°, between the axes.
                float az = (spoke[i] + 45f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(az), 0f, Mathf.Cos(az));
                Vector3[] sp = new Vector3[10];
                float[] sr = new float[10];
                for (int k = 0; k < 10; k++)
                {
                    float t = k / 9f;
                    // The horizontal reach runs from 0.25 at the disc (t = 0) to 2.2 at the ground
                    // end (t = 1).
                    float rr = 0.25f + 1.95f * Mathf.Sin(t * Mathf.PI * 0.5f); // 0.25..2.2 radially
                    // At t = 0 the height is 5.1. At t = 1 it is 0, which is clamped to 0.02 so
                    // the end stays just above ground.
                    float y = (ankle - 0.4f) * (1f - t) * (1f - SpearHover * t); // disc -> ground
                    sp[k] = dir * rr + Vector3.up * Mathf.Max(0.02f, y);
                    // Rings k = 0, 3, 6 and 9 are 30% thicker, making raised bands on each strut.
                    sr[k] = Mathf.Lerp(0.16f, 0.03f, t) * (1f + 0.3f * (k % 3 == 0 ? 1f : 0f));
                }
                geo.AddTube(sp, sr, 6, new Color(0.24f, 0.25f, 0.28f), 1f, 0.3f);
            }
            _footMesh = geo.ToMesh("TripodFootMesh", true);
            return _footMesh;
        }

        // NECK: a faceted cone under the hood plus a ring.
        private static Mesh GetNeckMesh()
        {
            if (_neckMesh != null)
            {
                return _neckMesh;
            }
            TubeGeo geo = new TubeGeo();
            // fn sets both the number of profile points and the number of sides.
            int fn = 12;
            float[] ys = new float[fn];
            float[] rr = new float[fn];
            for (int i = 0; i < fn; i++)
            {
                // t runs from 0 to 1 over the 12 points, from y = -12 up to -7.1.
                float t = i / 11f;
                ys[i] = Mathf.Lerp(-12f, -7.1f, t);
                rr[i] = Mathf.Lerp(2.3f, 1.25f, t) * (i % 2 == 0 ? 1.08f : 0.94f); // faceted
            }
            // Zero radii at both ends collapse the first and last rings to points, closing the
            // cone.
            rr[0] = 0f; rr[fn - 1] = 0f; // closed ends
            geo.AddTube(Lathe(ys), rr, fn, new Color(0.30f, 0.31f, 0.34f), 1f, 0.3f);
            // ring
            float[] y2 = { -5.6f, -5.7f, -6.7f, -7.4f, -7.5f };
            float[] r2 = { 0f, 2.4f, 2.6f, 1.9f, 0f };
            geo.AddTube(Lathe(y2), r2, 14, new Color(0.34f, 0.35f, 0.38f), 1f, 0.3f);
            _neckMesh = geo.ToMesh("TripodNeckMesh", true);
            return _neckMesh;
        }

        /// <summary>
        /// Turns a list of heights into points on the Y axis, so AddTube sweeps a lathed shape
        /// around Y.
        /// </summary>
        private static Vector3[] Lathe(float[] ys)
        {
            Vector3[] pts = new Vector3[ys.Length];
            for (int i = 0; i < ys.Length; i++)
            {
                pts[i] = new Vector3(0f, ys[i], 0f);
            }
            return pts;
        }

        // SHIELD: a sphere of latitude rings and meridians around the hood,
        // sized from the hood bounds.
        private static void BuildShield(TripodParts p)
        {
            // With extents (15, 10, 12) the radius is max(15 × 1.22 + 3.5, 10 + 4) = max(21.8, 14)
            // = 21.8.
            Bounds b = p.HoodBounds;
            float radius = Mathf.Max(Mathf.Max(b.extents.x, b.extents.z) * 1.22f + 3.5f,
                                     b.extents.y + 4f);
            p.ShieldRadius = radius;
            GameObject go = new GameObject("TripodEnergyShield");
            go.transform.SetParent(p.HoodPivot, false);
            go.transform.localPosition = b.center;
            p.EnergyShield = go;

            List<LineRenderer> lines = new List<LineRenderer>();
            float[] ringH = { 28f, 56f, 90f, 124f, 152f }; // polar angles in degrees
            for (int i = 0; i < ringH.Length; i++)
            {
                float a = ringH[i] * Mathf.Deg2Rad;
                // At polar angle a, the ring radius is R sin a and its height is R cos a. The 90°
                // ring is the equator.
                float rr = radius * Mathf.Sin(a);
                float yy = radius * Mathf.Cos(a);
                Vector3[] ring = new Vector3[48];
                for (int k = 0; k < 48; k++)
                {
                    // The step divides by the 48 points, so the looped ring spans one full turn.
                    float th = Mathf.PI * 2f * k / 48f;
                    ring[k] = new Vector3(Mathf.Cos(th) * rr, yy, Mathf.Sin(th) * rr);
                }
                // Shield lines are in local space, so they follow the hood pivot. Rings are closed
                // loops.
                lines.Add(MakeLine(go.transform, "ShieldRing_" + i, ring, true, false, ShieldLineWidth, ShieldColor, MatKind.Shield));
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight meridians 45° apart, each an open arc of 33 points from pole to pole.
                float az = i * Mathf.PI / 4f;
                Vector3[] arc = new Vector3[33];
                for (int k = 0; k < 33; k++)
                {
                    float ph = Mathf.PI * k / 32f;
                    float rr = radius * Mathf.Sin(ph);
                    arc[k] = new Vector3(Mathf.Cos(az) * rr, radius * Mathf.Cos(ph), Mathf.Sin(az) * rr);
                }
                lines.Add(MakeLine(go.transform, "ShieldMeridian_" + i, arc, false, false, ShieldLineWidth, ShieldColor, MatKind.Shield));
            }
            p.ShieldLines = lines.ToArray();
        }

        // TRACTOR origin: just under the hood.
        private static void BuildTractor(TripodParts p)
        {
            Bounds b = p.HoodBounds;
            GameObject origin = new GameObject("TractorOrigin");
            origin.transform.SetParent(p.HoodPivot, false);
            // Placed 0.2 below the bottom centre of the hood bounds.
            origin.transform.localPosition = new Vector3(b.center.x, b.min.y - 0.2f, b.center.z);
            p.TractorOrigin = origin.transform;

            Vector3[] beam = { Vector3.zero, Vector3.down };
            p.TractorBeam = MakeLine(p.Root, "TractorBeam", beam, false, true, 6.0f, new Color(0.55f, 1f, 0.8f), MatKind.Line);
            p.TractorBeam.enabled = false;
        }

        private static void BuildAudio(TripodParts p)
        {
            p.HornAudio = MakeAudio(p.HoodPivot, "HornAudio", 1f, 120f, 2400f, false);
            p.AmbienceAudio = MakeAudio(p.Root, "AmbienceAudio", 1f, 40f, 900f, true);
            p.ChargeAudio = MakeAudio(p.HoodPivot, "ChargeAudio", 0.8f, 40f, 800f, false);
            p.BeamAudio = MakeAudio(p.HoodPivot, "BeamAudio", 0.8f, 40f, 800f, true);
            p.StepAudio = MakeAudio(p.Root, "StepAudio", 1f, 70f, 1400f, false);
        }

        /// <summary>
        /// Fully 3D sources with logarithmic rolloff and no Doppler. None plays on awake.
        /// </summary>
        private static AudioSource MakeAudio(Transform parent, string name, float volume, float minDist, float maxDist, bool loop)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.volume = volume;
            return src;
        }

        // EMERGENCE DUST: a dusty cloud around the base; emission is
        // driven elsewhere (rate over time is zero).
        private static void BuildDust(TripodParts p)
        {
            GameObject go = new GameObject("EmergenceDust");
            go.transform.SetParent(p.Root, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            // Emission rate is zero and play on awake is off, so particles appear only when
            // emitted explicitly.
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 6f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 20f);
            main.startSize = new ParticleSystem.MinMaxCurve(8f, 22f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.46f, 0.38f, 0.3f, 1f),
                new Color(0.30f, 0.26f, 0.22f, 1f));
            // A small negative gravity makes the dust drift slowly upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            ParticleSystem.ShapeModule shp = ps.shape;
            shp.shapeType = ParticleSystemShapeType.Circle;
            shp.radius = FootRadius; // circle through the feet
            // lay the circle flat on the ground
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particle size scales from 1× at birth down to 0.2× at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                Material dm = GetMaterial(MatKind.Dust);
                if (dm != null)
                {
                    renderer.sharedMaterial = dm;
                }
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            p.EmergenceDust = ps;
        }

        /// <summary>
        /// A 32×32 radial texture whose brightness and alpha follow a smoothstep of 1 - d, from
        /// full at the centre to zero at the edge circle.
        /// </summary>
        private static Texture2D GetDustTexture()
        {
            if (_dustTexture != null)
            {
                return _dustTexture;
            }
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = ((x + 0.5f) / 32f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 32f) * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a); // smooth curve
                    byte v = (byte)Mathf.RoundToInt(a * 255f);
                    px[y * 32 + x] = new Color32(v, v, v, v);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            _dustTexture = tex;
            return tex;
        }

        /// <summary>
        /// Every hitbox is set up by ConfigureCollider, so all of them are triggers unless
        /// SolidColliders is on.
        /// </summary>
        private static void AttachHitboxes(TripodParts p, TripodController ctl)
        {
            Bounds hb = p.HoodBounds;
            GameObject hoodHitGo = new GameObject("HoodHitbox");
            hoodHitGo.transform.SetParent(p.HoodPivot, false);
            BoxCollider hoodCol = hoodHitGo.AddComponent<BoxCollider>();
            hoodCol.center = hb.center;
            // The hood box uses the pivot-space bounds, shrunk to 92% of their size.
            hoodCol.size = hb.size * 0.92f;
            ConfigureCollider(hoodCol);
            AddHitbox(p, hoodHitGo, ctl, HitZone.Hood, hoodCol);

            GameObject eyeGo = new GameObject("EyeHitbox");
            eyeGo.transform.SetParent(p.MainEyeSocket, false);
            SphereCollider eyeCol = eyeGo.AddComponent<SphereCollider>();
            eyeCol.radius = 2.2f;
            ConfigureCollider(eyeCol);
            AddHitbox(p, eyeGo, ctl, HitZone.Eye, eyeCol);

            for (int l = 0; l < p.Legs.Length; l++)
            {
                TripodLegRig leg = p.Legs[l];
                // BoneTransforms and BoneColliders are read with the same index, so each collider
                // is registered on its bone's object.
                for (int s = 0; s < leg.BoneColliders.Length; s++)
                {
                    AddHitbox(p, leg.BoneTransforms[s].gameObject, ctl, HitZone.Leg, leg.BoneColliders[s]);
                }
            }
            for (int f = 0; f < p.Feet.Length; f++)
            {
                GameObject foot = p.Feet[f].gameObject;
                // A vertical capsule standing from the ground to ankle height.
                CapsuleCollider cap = foot.AddComponent<CapsuleCollider>();
                cap.direction = 1; // Y
                cap.center = new Vector3(0f, AnkleHeight / 2f, 0f);
                cap.radius = 1.6f;
                cap.height = AnkleHeight;
                ConfigureCollider(cap);
                AddHitbox(p, foot, ctl, HitZone.Foot, cap);
            }
        }

        /// <summary>
        /// Only hitboxes that Attach actually returned are tracked.
        /// </summary>
        private static void AddHitbox(TripodParts p, GameObject go, TripodController ctl, HitZone zone, Collider col)
        {
            TripodHitbox hb = TripodHitbox.Attach(go, ctl, zone, col);
            if (hb != null)
            {
                p.Hitboxes.Add(hb);
            }
        }

        // ==================================================================
        // Materials (cached, one per kind).
        // ==================================================================
        private static readonly Dictionary<MatKind, Material> _mats = new Dictionary<MatKind, Material>();

        /// <summary>
        /// One material per kind, created on first use. A null result is not cached, so creation is
        /// retried next time. Hull parts draw in the order leg 2900, foot 2901, claw 2902, hood
        /// 2903 and eye 2904. Dust, shield and lines use 3006 and higher.
        /// </summary>
        private static Material GetMaterial(MatKind kind)
        {
            Material mat;
            if (_mats.TryGetValue(kind, out mat) && mat != null)
            {
                return mat;
            }
            Texture2D tex = null;
            int queue;
            switch (kind)
            {
                case MatKind.Hood:
                    // Loads the hood texture again by the same name BuildHood uses.
                    tex = AssetLoader.LoadCustomVehicleTexture("TripodHood");
                    mat = AssetLoader.CreateSafeMaterial(tex, HullTint, "Tripod_Hood");
                    queue = 2903;
                    break;
                case MatKind.Leg:
                    mat = AssetLoader.CreateSafeMaterial(null, HullTint, "Tripod_Leg");
                    queue = 2900;
                    break;
                case MatKind.Foot:
                    mat = AssetLoader.CreateSafeMaterial(null, HullTint, "Tripod_Foot");
                    queue = 2901;
                    break;
                case MatKind.Claw:
                    mat = AssetLoader.CreateSafeMaterial(null, HullTint, "Tripod_Claw");
                    queue = 2902;
                    break;
                case MatKind.Eye:
                    mat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Eye");
                    queue = 2904;
                    break;
                case MatKind.Dust:
                    mat = AssetLoader.CreateSafeMaterial(
                        GetDustTexture(),
                        Color.white,
                        "Tripod_Dust");
                    queue = 3006;
                    break;
                case MatKind.Shield:
                    mat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Shield");
                    queue = 3009;
                    break;
                case MatKind.LineTop:
                    mat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_LineTop");
                    queue = 3011;
                    break;
                default: // Line
                    mat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Line");
                    queue = 3010;
                    break;
            }
            if (mat != null)
            {
                mat.renderQueue = queue;
                mat.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
                _mats[kind] = mat;
            }
            return mat;
        }

        private enum MatKind
        {
            Hood,
            Leg,
            Foot,
            Claw,
            Eye,
            Dust,
            Shield,
            Line,
            LineTop
        }

        // ==================================================================
        // Geometry helpers. Vertex colours carry hemispheric shading.
        // ==================================================================
        private static byte ToByte(float v)
        {
            // Converts a 0..1 value to a byte, clamping out-of-range colours.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        }

        // Hemispheric shade: downward-facing vertices darken toward ShadeFloor.
        public static Color32 ShadeColor32(Color baseColor, float normalY, float strength)
        {
            // With ShadeFloor 0.42 at strength 1, normal y = -1 gives shade 0.42, y = 0 gives 0.71
            // and y = 1 gives 1. Strength 0 leaves the colour unchanged.
            float hemi = Mathf.Clamp01(0.5f + 0.5f * normalY);
            float shade = Mathf.Lerp(1f, ShadeFloor + (1f - ShadeFloor) * hemi, strength);
            return new Color32(ToByte(baseColor.r * shade), ToByte(baseColor.g * shade), ToByte(baseColor.b * shade), 255);
        }

        /// <summary>
        /// Every mesh added here neither casts nor receives shadows. A null material leaves the
        /// renderer's default.
        /// </summary>
        private static MeshRenderer AddMesh(GameObject go, Mesh mesh, Material mat)
        {
            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (mat != null)
            {
                r.sharedMaterial = mat;
            }
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        private static LineRenderer MakeLine(Transform parent, string name, Vector3[] pts, bool loop, bool worldSpace, float width, Color color, MatKind kind)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = worldSpace;
            lr.loop = loop;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            lr.startWidth = width;
            lr.endWidth = width;
            // Alpha is forced to 1 whatever the colour passed in.
            color.a = 1f;
            lr.startColor = color;
            lr.endColor = color;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Material mat = GetMaterial(kind);
            if (mat != null)
            {
                lr.sharedMaterial = mat;
            }
            return lr;
        }

        private static Dictionary<string, Mesh> _ballCache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Cached by key only, so radius, colour and shade apply only when the key is first built.
        /// "hoodlight" has radius 1, which makes a light's Size its ball radius.
        /// </summary>
        private static Mesh GetBallMesh(string key, float radius, Color color, float shade)
        {
            Mesh m;
            if (_ballCache.TryGetValue(key, out m) && m != null)
            {
                return m;
            }
            TubeGeo geo = new TubeGeo();
            geo.AddBall(Vector3.zero, radius, 8, 12, color, shade);
            m = geo.ToMesh("TripodBall_" + key, true);
            _ballCache[key] = m;
            return m;
        }

        /// <summary>
        /// Collects vertices, normals, UVs, colours and triangles from any number of tubes and
        /// balls. ToMesh then writes them all into one mesh.
        /// </summary>
        private class TubeGeo
        {
            private List<Vector3> _v = new List<Vector3>();
            private List<Vector3> _n = new List<Vector3>();
            private List<Vector2> _uv = new List<Vector2>();
            private List<Color32> _c = new List<Color32>();
            private List<int> _t = new List<int>();

            // A tube through `pts` with per-point radii, using a parallel-
            // transported frame; normals are the cross-section normals and
            // vertex colours are hemispherically shaded.
            public void AddTube(Vector3[] pts, float[] radii, int sides,
                                Color color, float shadeStrength, float uvScale)
            {
                // Fewer than two points cannot form a segment, so nothing is added.
                int n = pts.Length;
                if (n < 2)
                {
                    return;
                }
                // Each ring has one extra vertex that repeats the first position, so the seam can
                // take UV u = 1 as well as u = 0.
                int ring = sides + 1;
                int b0 = _v.Count;
                Vector3[] segDir = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    // Interior directions use the points on either side. The two ends use
                    // one-sided differences, and coincident points fall back to up.
                    Vector3 d = pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)];
                    segDir[i] = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.up;
                }
                // The starting side vector is perpendicular to the first direction, using world
                // up, or right when the tube starts vertical.
                Vector3 b = Vector3.Cross(segDir[0], Vector3.up);
                if (b.sqrMagnitude < 1e-4f)
                {
                    b = Vector3.Cross(segDir[0], Vector3.right);
                }
                b.Normalize();
                float acc = 0f;
                for (int i = 0; i < n; i++)
                {
                    if (i > 0)
                    {
                        acc += Vector3.Distance(pts[i], pts[i - 1]);
                        // The side vector carries over from ring to ring with its component along
                        // the new direction removed. This keeps rings from twisting along curved
                        // paths.
                        b = b - segDir[i] * Vector3.Dot(b, segDir[i]);
                        if (b.sqrMagnitude < 1e-6f)
                        {
                            b = Vector3.Cross(segDir[i], Vector3.right);
                        }
                        b.Normalize();
                    }
                    Vector3 nrm = Vector3.Cross(b, segDir[i]).normalized;
                    for (int k = 0; k <= sides; k++)
                    {
                        float ang = Mathf.PI * 2f * k / sides;
                        Vector3 onn = nrm * Mathf.Cos(ang) + b * Mathf.Sin(ang);
                        _v.Add(pts[i] + onn * radii[i]);
                        _n.Add(onn);
                        // u goes around the ring. v is the distance travelled along the path times
                        // uvScale.
                        _uv.Add(new Vector2((float)k / sides, acc * uvScale));
                        _c.Add(ShadeColor32(color, onn.y, shadeStrength));
                    }
                }
                for (int i = 0; i < n - 1; i++)
                {
                    for (int k = 0; k < sides; k++)
                    {
                        // Each pair of neighbouring rings is joined by two triangles per side,
                        // using the vertex one ring further on, ring indices ahead.
                        int a = b0 + i * ring + k;
                        int ba = a + 1;
                        int cAdj = a + ring;
                        int d = cAdj + 1;
                        _t.Add(a); _t.Add(ba); _t.Add(cAdj);
                        _t.Add(ba); _t.Add(d); _t.Add(cAdj);
                    }
                }
            }

            public void AddBall(Vector3 center, float radius, int rings, int sides, Color color, float shade)
            {
                // A ball is a tube along Z whose radii follow a circle. With 8 rings, the middle
                // point (u = 0.5) has the full radius and the ends shrink to 0.0005 rather than
                // zero.
                Vector3[] pts = new Vector3[rings + 1];
                float[] radii = new float[rings + 1];
                for (int i = 0; i <= rings; i++)
                {
                    float u = (float)i / rings;
                    float y = -radius + 2f * radius * u;
                    float r = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - (2f * u - 1f) * (2f * u - 1f)));
                    pts[i] = center + new Vector3(0f, 0f, y);
                    radii[i] = Mathf.Max(r, 0.0005f);
                }
                AddTube(pts, radii, sides, color, shade, 0.5f);
            }

            public Mesh ToMesh(string name, bool persist)
            {
                Mesh m = new Mesh();
                m.name = name;
                // More than 65000 vertices need 32-bit indices.
                m.indexFormat = _v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                m.vertices = _v.ToArray();
                m.normals = _n.ToArray();
                m.uv = _uv.ToArray();
                m.colors32 = _c.ToArray();
                m.triangles = _t.ToArray();
                m.RecalculateBounds();
                // Persisted meshes get DontSave flags because they live in static caches.
                // Per-tripod meshes are left without them.
                if (persist)
                {
                    m.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
                }
                return m;
            }
        }
    }
}
