/*
 * Holds the references to a generated tripod and builds, poses and frees its procedural legs.
 * TripodParts gathers the tripod's transforms, lights, beams, audio, hitboxes and hood lights, and
 * lists the meshes it must destroy itself. Each TripodLegRig fills its ring radii and mesh buffers
 * in CreateMesh, and Pose and PoseBetween do nothing until that mesh exists. PoseBetween writes
 * the ring centres that CreateBones reads for capsule lengths and that later poses use to move the
 * bones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion;

public class TripodParts
{
    public Transform Root;
    public Transform HoodPivot;
    public Transform MainHood;

    internal TripodBuilder.HoodData Hood;
    public Bounds HoodBounds;
    public bool UsesCustomHood;

    public Transform MainEyeSocket;
    public Light EyeSpot;
    public Renderer EyeLens;

    public Transform LeftCheekOptic, RightCheekOptic;
    public Renderer LeftCheekRenderer, RightCheekRenderer;

    public Transform LeftArmEmitter, RightArmEmitter;
    public LineRenderer LeftBeam, RightBeam;
    public LineRenderer LeftBeamCore, RightBeamCore;
    public Light BeamImpactLight;

    public GameObject EnergyShield;
    public LineRenderer[] ShieldLines;
    public float ShieldRadius;

    public TripodLegRig[] Legs;
    public Transform[] Feet;

    public AudioSource HornAudio, AmbienceAudio, ChargeAudio, BeamAudio, StepAudio;

    public ParticleSystem EmergenceDust;
    public Transform TractorOrigin;
    public LineRenderer TractorBeam;

    public readonly List<TripodHitbox> Hitboxes = new List<TripodHitbox>();
    public readonly List<HoodLight> HoodLights = new List<HoodLight>();

    /// <summary>
    /// Meshes we generated and must destroy ourselves when the tripod is torn down.
    /// </summary>
    public readonly List<Mesh> OwnedMeshes = new List<Mesh>();

    /// <summary>
    /// Destroys every procedural mesh this tripod generated. Safe to call more than once.
    /// </summary>
    public void DestroyOwnedAssets()
    {
        // The legs free their own meshes through DestroyMesh, apart from OwnedMeshes.
        if (Legs != null)
        {
            for (int i = 0; i < Legs.Length; i++)
            {
                if (Legs[i] != null)
                    Legs[i].DestroyMesh();
            }
        }
        for (int i = 0; i < OwnedMeshes.Count; i++)
        {
            if (OwnedMeshes[i] != null)
                UnityEngine.Object.Destroy(OwnedMeshes[i]);
        }
        // Clearing the list after destroying means a second call finds nothing to destroy here,
        // and each leg has already nulled its own mesh field.
        OwnedMeshes.Clear();
    }
}

public class HoodLight
{
    public Renderer R;
    public Vector3 LocalNormal;
}

public class TripodLegRig
{
    public int Index;
    public float AzimuthDeg;
    public Transform Root, Hip, Foot;
    public Vector3 OutwardLocal;

    /// <summary>
    /// One collider per thigh section and two for the shin, each following a stretch of the
    /// leg's centre line.
    /// </summary>
    public Transform[] BoneTransforms;
    public CapsuleCollider[] BoneColliders;

    // Tube and spline geometry: a heavy cuff at the hip, a slight waist, a broad knee and a long slim shin.
    private const int Sides = 8;
    private const int UpperSegments = 8;
    private const int LowerSegments = 16;
    private const int RingCount = 25;

    /// <summary>
    /// Ring indices 0, 4, 8, 16 and 24 mark the four stretches, so the thigh halves span 4 rings
    /// each and the shin halves span 8 each.
    /// </summary>
    private static readonly int[] BoneRings = { 0, UpperSegments / 2, UpperSegments, UpperSegments + LowerSegments / 2, RingCount - 1 };
    private readonly Vector3[] _ring = new Vector3[RingCount];
    private readonly float[] _radius = new float[RingCount];
    private readonly Vector2[] _ctrl = new Vector2[6];
    /// <summary>
    /// Spline control points, as fractions of the hip-to-ankle distance along the chord (Along) and
    /// sideways from it (Off), so the knee bulge scales with leg length.
    /// </summary>
    private static readonly float[] Along = { 0f, 0.12f, 0.28f, 0.6f, 0.88f, 1f };
    private static readonly float[] Off = { 0f, 0.05f, 0.085f, 0.065f, 0.012f, 0f };
    /// <summary>
    /// Sides + 1 entries so the last column repeats angle 0 at 2π, giving the seam its own vertices
    /// and letting the U coordinate reach 1.
    /// </summary>
    private static readonly float[] CosT = new float[Sides + 1];
    private static readonly float[] SinT = new float[Sides + 1];

    private static readonly Color LegBase = new Color(0.40f, 0.42f, 0.46f);
    private static readonly Color LegRust = new Color(0.52f, 0.37f, 0.27f);

    static TripodLegRig()
    {
        for (int i = 0; i <= Sides; i++)
        {
            float a = i * Mathf.PI * 2f / Sides;
            CosT[i] = Mathf.Cos(a);
            SinT[i] = Mathf.Sin(a);
        }
    }

    public Vector3 Bow;

    private Mesh _mesh;
    private Vector3[] _verts;
    private Color32[] _cols;

    public void DestroyMesh()
    {
        if (_mesh != null)
            UnityEngine.Object.Destroy(_mesh);
        _mesh = null;
    }

    public void CreateMesh(Transform parent, Material material)
    {
        GameObject legObj = new GameObject("TripodLeg_" + Index);
        legObj.transform.SetParent(parent, false);

        // With 8 sides there are 9 columns, so 25 rings give 225 vertices and 24 × 8 × 6 = 1152
        // triangle indices.
        int cols = Sides + 1;
        int vertCount = RingCount * cols;
        _verts = new Vector3[vertCount];
        _cols  = new Color32[vertCount];

        int segs = RingCount - 1;
        Vector2[] uvs  = new Vector2[vertCount];
        int[]     tris = new int[segs * Sides * 6];

        for (int r = 0; r < RingCount; r++)
        {
            for (int j = 0; j <= Sides; j++)
                uvs[r * cols + j] = new Vector2(j / (float)Sides, r * 0.35f);
        }

        int ti = 0;
        for (int s = 0; s < segs; s++)
        {
            for (int j = 0; j < Sides; j++)
            {
                // a and b are neighbours on ring s, and c and d are the same columns on the next
                // ring, so each quad is two triangles sharing the b–c diagonal.
                int a = s * cols + j, b = a + 1, c = a + cols, d = c + 1;
                tris[ti++] = a; tris[ti++] = b; tris[ti++] = c;
                tris[ti++] = b; tris[ti++] = d; tris[ti++] = c;
            }
        }

        for (int r = 0; r < RingCount; r++)
        {
            float rr;
            if (r <= UpperSegments)
            {
                // Thigh: heavy hip, slight waist, broadening to the knee, and three armour
                // plates around the thigh.
                float t = r / (float)UpperSegments;
                rr = Mathf.Lerp(1.15f, 0.85f, t);
                // Three Gaussian bumps centred on rings 1.5, 4.5 and 7.5 form the plates. At r = 1
                // the base is 1.1125 and the nearest bump adds about 0.137, giving roughly 1.25.
                for (int k = 0; k < 3; k++)
                {
                    float centre = 1.5f + k * 3f;
                    float dr = r - centre;
                    rr += 0.28f * Mathf.Exp(-(dr * dr) / 0.35f);
                }
            }
            else
            {
                // Shin: slim, with a soft knob at the ankle and a small foot stub.
                float t = (r - UpperSegments) / (float)LowerSegments;
                rr = Mathf.Lerp(0.62f, 0.20f, Mathf.Pow(t, 0.7f));
                // The knob peaks at t = 0.88, which is ring 8 + 0.88 × 16 ≈ 22, just above the
                // foot.
                float dk = (t - 0.88f) / 0.06f;
                rr += 0.34f * Mathf.Exp(-dk * dk);
            }
            // The last ring is fixed at 0.30 whatever the shin formula gives, forming the foot
            // stub.
            if (r == RingCount - 1)
                rr = 0.30f;
            _radius[r] = rr;
        }

        _mesh = new Mesh();
        _mesh.name = "TripodLegMesh_" + Index;
        // The vertex arrays are still all zero here. Only PoseBetween fills them, so the leg has
        // no shape until it is first posed.
        _mesh.MarkDynamic();
        _mesh.vertices  = _verts;
        _mesh.uv        = uvs;
        _mesh.triangles = tris;
        _mesh.colors32  = _cols;
        // The bounds are set large and fixed instead of being recalculated, because every pose
        // rewrites the vertices.
        _mesh.bounds    = new Bounds(new Vector3(0f, 32f, 0f), new Vector3(130f, 120f, 130f));

        legObj.AddComponent<MeshFilter>().sharedMesh = _mesh;
        MeshRenderer mr = legObj.AddComponent<MeshRenderer>();
        if (material != null)
            mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>
    /// Creates capsule colliders that follow the leg's centre line, one per stretch between
    /// two bone rings.
    /// </summary>
    public void CreateBones(Transform parent)
    {
        int count = BoneRings.Length - 1;
        BoneTransforms = new Transform[count];
        BoneColliders = new CapsuleCollider[count];

        for (int i = 0; i < count; i++)
        {
            GameObject box = new GameObject("LegBone_" + Index + "_" + i);
            box.transform.SetParent(parent, false);
            CapsuleCollider cap = box.AddComponent<CapsuleCollider>();
            // This matches PoseBetween, which aims each bone's Z axis along its stretch with
            // LookRotation.
            cap.direction = 2; // local Z is the leg's own axis
            // This reads the ring centres from the last PoseBetween, so before any pose the rings
            // are all zero and the length is zero.
            float len = Vector3.Distance(_ring[BoneRings[i]], _ring[BoneRings[i + 1]]);
            // Thickness comes from the stretch's first ring, with a floor of 0.9. For example, the
            // hip radius of 1.15 gives 1.61.
            float thickness = Mathf.Max(0.9f, _radius[BoneRings[i]] * 1.4f);
            cap.radius = thickness;
            // A Unity capsule's height includes both end caps, so adding twice the radius lets the
            // straight part span the full stretch.
            cap.height = len + thickness * 2f;
            TripodBuilder.ConfigureCollider(cap);
            BoneTransforms[i] = box.transform;
            BoneColliders[i] = cap;
        }
    }

    public static Vector3 AnkleFor(Vector3 footWorld)
    {
        return footWorld + Vector3.up * 5.5f;
    }

    /// <summary>
    /// Poses the leg from its hip to the ankle above its foot.
    /// </summary>
    public void Pose()
    {
        if (_mesh == null || Hip == null || Foot == null || Root == null)
            return;
        // The ankle is offset along the foot's own up axis, which matches AnkleFor only while the
        // foot is upright.
        PoseBetween(Hip.position, Foot.position + Foot.up * 5.5f);
    }

    /// <summary>
    /// Bends the leg along a spline between two world points, with a bow that peaks mid-leg.
    /// </summary>
    public void PoseBetween(Vector3 hipW, Vector3 ankleW)
    {
        if (_mesh == null || Root == null)
            return;

        Vector3 delta = ankleW - hipW;
        float hdist = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
        Vector3 fwd;
        // When the ankle is almost straight below the hip, the horizontal direction is too short
        // to normalise. The leg's outward direction, flattened, is used instead, with world
        // forward as the last resort.
        if (hdist > 0.05f)
            fwd = new Vector3(delta.x / hdist, 0f, delta.z / hdist);
        else
        {
            fwd = Root.TransformDirection(OutwardLocal);
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
        }

        // The floor of 0.5 keeps the divisions below finite when hip and ankle coincide.
        float total = Mathf.Max(0.5f, Mathf.Sqrt(hdist * hdist + delta.y * delta.y));
        float cf = hdist / total, cu = delta.y / total;
        // (cf, cu) is the unit chord in the leg's vertical plane, and (pf, pu) is that chord
        // turned 90°. For a leg pointing straight down over 10 units, control point 2 lands at
        // (0.85, −2.8), bulging toward fwd.
        float pf = -cu, pu = cf;

        for (int i = 0; i < 6; i++)
        {
            float along = Along[i] * total;
            float offr = Off[i] * total;
            _ctrl[i] = new Vector2(cf * along + pf * offr, cu * along + pu * offr);
        }

        for (int r = 0; r < RingCount; r++)
        {
            // Thigh rings cover spline parameters 0–2 in steps of 0.25, and shin rings cover 2–5
            // in steps of 3/16, so ring 24 reaches u = 5, the ankle control point.
            float u = r <= UpperSegments
                ? 2f * r / UpperSegments
                : 2f + (r - UpperSegments) * (3f / LowerSegments);
            Vector2 p = Spline(u);
            float t = r / (float)(RingCount - 1);
            _ring[r] = hipW + fwd * p.x + Vector3.up * p.y
                     + Bow * (Mathf.Sin(Mathf.PI * t) * Mathf.Lerp(0.5f, 1.2f, t));
        }

        Vector3 lateralLocal = new Vector3(-fwd.z, 0f, fwd.x);
        Vector3 origin = Root.position;
        Vector3 worldX = Root.right, worldY = Root.up, worldZ = Root.forward;
        int cols = Sides + 1;

        for (int r = 0; r < RingCount; r++)
        {
            // A central difference of the neighbouring rings gives the tube axis, clamped to a
            // one-sided difference at the first and last rings.
            Vector3 prev = _ring[Mathf.Max(r - 1, 0)];
            Vector3 next = _ring[Mathf.Min(r + 1, RingCount - 1)];
            Vector3 axis = next - prev;
            axis = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.down;

            // Removing the axis component from the horizontal lateral direction keeps every ring's
            // frame turned the same way, so the tube does not twist between rings.
            Vector3 lat = lateralLocal - axis * Vector3.Dot(lateralLocal, axis);
            lat = lat.sqrMagnitude > 1e-6f ? lat.normalized : lateralLocal;
            Vector3 up = Vector3.Cross(lat, axis).normalized;

            float rr = _radius[r];
            // The sine pattern varies per ring and per leg index, blending at most halfway toward
            // rust.
            float spot = 0.5f + 0.5f * Mathf.Sin(r * 1.7f + Index * 2.1f);
            Color colr = Color.Lerp(LegBase, LegRust, spot * 0.5f);

            for (int j = 0; j <= Sides; j++)
            {
                Vector3 dir = up * CosT[j] + lat * SinT[j];
                Vector3 world = _ring[r] + dir * rr;
                // Dotting with Root's axes applies Root's inverse rotation but ignores its scale,
                // which turns world points into the mesh's local space.
                float lx = world.x - origin.x, ly = world.y - origin.y, lz = world.z - origin.z;
                int vi = r * cols + j;
                _verts[vi] = new Vector3(
                    lx * worldX.x + ly * worldX.y + lz * worldX.z,
                    lx * worldY.x + ly * worldY.y + lz * worldY.z,
                    lx * worldZ.x + ly * worldZ.y + lz * worldZ.z);
                _cols[vi] = TripodBuilder.ShadeColor32(colr, dir.y, 1f);
            }
        }

        _mesh.vertices = _verts;
        _mesh.colors32 = _cols;

        if (BoneTransforms != null)
        {
            for (int i = 0; i < BoneTransforms.Length; i++)
            {
                Vector3 a = _ring[BoneRings[i]];
                Vector3 b = _ring[BoneRings[i + 1]];
                Vector3 axis = b - a;
                Transform box = BoneTransforms[i];
                if (box == null)
                    continue;
                // Each bone sits midway along its stretch. A zero-length stretch keeps its
                // previous rotation.
                box.position = (a + b) * 0.5f;
                if (axis.sqrMagnitude > 1e-6f)
                    box.rotation = Quaternion.LookRotation(axis.normalized);
            }
        }
    }

    /// <summary>
    /// This is a uniform Catmull-Rom spline over the six control points, with the end points
    /// repeated as their own neighbours. u = 5 clamps to segment 4 with t = 1 and returns the last
    /// control point exactly.
    /// </summary>
    private Vector2 Spline(float u)
    {
        int seg = Mathf.Clamp((int)u, 0, 4);
        float t = u - seg;
        Vector2 p0 = _ctrl[Mathf.Max(seg - 1, 0)];
        Vector2 p1 = _ctrl[seg];
        Vector2 p2 = _ctrl[seg + 1];
        Vector2 p3 = _ctrl[Mathf.Min(seg + 2, 5)];
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2f * p1 + (-p0 + p2) * t
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
            + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }
}
