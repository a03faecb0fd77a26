/*
 * Builds and re-poses one procedural leg, a tube of 25 rings with 9 vertices each, plus four
 * capsule colliders. CreateMesh allocates the buffers and fixes the triangles and per-ring radii.
 * Pose hands off to a ModelLeg if one is set, and otherwise calls PoseBetween, which bends a
 * Catmull-Rom curve from hip to ankle, sweeps the rings along it, rewrites the mesh and moves the
 * colliders. CreateBones sizes its capsules from the current rings and radii, and no later step
 * resizes them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion;

public class TripodLegRig
{
    public int Index;
    public float AzimuthDeg;
    public Transform Root;
    public Transform Hip;
    public Transform Foot;
    public Vector3 OutwardLocal;

    // Rigid bone segments laid end to end between the rings, with one capsule each for
    // collision.
    public Transform[] BoneTransforms;
    public CapsuleCollider[] BoneColliders;

    // The artist's leg, when the model is loaded.
    public ModelLeg Model;

    /// <summary>
    /// Eight sides per ring, plus 8 upper and 16 lower segments, give 25 rings: ring 0 is at the
    /// hip and ring 24 at the ankle.
    /// </summary>
    private const int Sides = 8;
    private const int UpperSegments = 8;
    private const int LowerSegments = 16;
    private const int RingCount = UpperSegments + LowerSegments + 1;

    // Rings that bound each bone segment.
    private static readonly int[] BoneRings = { 0, 4, 8, 16, 24 };
    /// <summary>
    /// Along places each of the six control points as a fraction of the hip-to-ankle chord, and Off
    /// pushes it sideways by a fraction of the chord length, which gives the leg its bend.
    /// </summary>
    private static readonly float[] Along = { 0f, 0.12f, 0.28f, 0.6f, 0.88f, 1f };
    private static readonly float[] Off = { 0f, 0.05f, 0.085f, 0.065f, 0.012f, 0f };
    /// <summary>
    /// These hold one entry more than Sides, because index 8 repeats angle 0 to give each ring a
    /// seam vertex where U reaches 1.
    /// </summary>
    private static readonly float[] CosT = new float[Sides + 1];
    private static readonly float[] SinT = new float[Sides + 1];
    private static readonly Color LegBase = new(0.40f, 0.42f, 0.46f);
    private static readonly Color LegRust = new(0.52f, 0.37f, 0.27f);

    // Ring centres, ring radii and spline control points for the current pose.
    private readonly Vector3[] _ring = new Vector3[RingCount];
    private readonly float[] _radius = new float[RingCount];
    private readonly Vector2[] _ctrl = new Vector2[6];

    private Mesh _mesh;
    private Vector3[] _verts;
    private Color32[] _cols;
    public Vector3 Bow;              // sway of the whole limb this frame
    public float Load;

    static TripodLegRig()
    {
        for (var i = 0; i <= Sides; i++)
        {
            var angle = 2f * Mathf.PI * i / Sides;
            CosT[i] = Mathf.Cos(angle);
            SinT[i] = Mathf.Sin(angle);
        }
    }

    public void DestroyMesh()
    {
        if (_mesh != null) Object.Destroy(_mesh);
        _mesh = null;
        if (Model != null) Model.Destroy();
    }

    public void CreateMesh(Transform parent, Material material)
    {
        var go = new GameObject("TripodLeg_" + Index);
        go.transform.SetParent(parent, false);

        // Vertices are stored ring by ring, so vertex (ring, i) is at ring * 9 + i, for 225
        // vertices in total.
        var cols = Sides + 1;
        var vertCount = RingCount * cols;
        _verts = new Vector3[vertCount];
        _cols = new Color32[vertCount];
        var uvs = new Vector2[vertCount];
        var triangles = new int[(RingCount - 1) * Sides * 6];
        for (var ring = 0; ring < RingCount; ring++)
        {
            for (var i = 0; i <= Sides; i++) uvs[ring * cols + i] = new Vector2(i / (float)Sides, ring * 0.35f);
        }

        var t = 0;
        for (var ring = 0; ring < RingCount - 1; ring++)
        {
            for (var i = 0; i < Sides; i++)
            {
                // Each quad joins columns i and i+1 of this ring to the same columns of the next,
                // and the seam column means no index wraps.
                var a = ring * cols + i;
                var b = a + 1;
                var c = a + cols;
                var d = c + 1;
                triangles[t++] = a;
                triangles[t++] = b;
                triangles[t++] = c;
                triangles[t++] = b;
                triangles[t++] = d;
                triangles[t++] = c;
            }
        }

        // Actuator bands on the upper leg, a bulge near the lower end, a fixed foot cap.
        for (var ring = 0; ring < RingCount; ring++)
        {
            float radius;
            if (ring <= UpperSegments)
            {
                var u = ring / (float)UpperSegments;
                radius = Mathf.Lerp(1.15f, 0.85f, u);
                for (var b = 0; b < 3; b++)
                {
                    // Gaussian bands are centred at rings 1.5, 4.5 and 7.5. Half a ring away, each
                    // adds 0.28 * exp(-0.25/0.35), about 0.14.
                    var belt = 1.5f + b * 3f;
                    var d0 = ring - belt;
                    radius += 0.28f * Mathf.Exp(-(d0 * d0) / 0.35f);
                }
            }
            else
            {
                var u = (ring - UpperSegments) / (float)LowerSegments;
                radius = Mathf.Lerp(0.62f, 0.2f, Mathf.Pow(u, 0.7f));
                // The bulge peaks at u = 0.88, which is near ring 22 (8 + 0.88 * 16), is about one
                // ring wide, and adds up to 0.34.
                var a0 = (u - 0.88f) / 0.06f;
                radius += 0.34f * Mathf.Exp(-a0 * a0);
            }

            if (ring == RingCount - 1) radius = 0.3f;
            _radius[ring] = radius;
        }

        _mesh = new Mesh();
        _mesh.name = "TripodLegMesh_" + Index;
        _mesh.MarkDynamic();
        _mesh.vertices = _verts;
        _mesh.uv = uvs;
        _mesh.triangles = triangles;
        _mesh.colors32 = _cols;
        // A fixed large box is set once for culling, since the vertices are still all zero until
        // the first pose.
        _mesh.bounds = new Bounds(new Vector3(0, 32f, 0), new Vector3(130f, 120f, 130f));

        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var meshRenderer = go.AddComponent<MeshRenderer>();
        if (material != null) meshRenderer.sharedMaterial = material;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
    }

    public void CreateBones(Transform parent)
    {
        var segments = BoneRings.Length - 1;
        BoneTransforms = new Transform[segments];
        BoneColliders = new CapsuleCollider[segments];
        for (var s = 0; s < segments; s++)
        {
            var go = new GameObject("LegBone_" + Index + "_" + s);
            go.transform.SetParent(parent, false);
            var col = go.AddComponent<CapsuleCollider>();
            col.direction = 2; // capsule local Z, so rotated segments point along the leg
            // The length comes from the current ring positions, so an unposed leg gives a span of
            // 0 and a capsule made only of its two caps.
            var span = Vector3.Distance(_ring[BoneRings[s]], _ring[BoneRings[s + 1]]);
            // The radius is 1.4 times the radius of the segment's first ring, with a floor of 0.9.
            // Ring 0, at about 1.15, gives roughly 1.61.
            var tube = Mathf.Max(0.9f, _radius[BoneRings[s]] * 1.4f);
            col.radius = tube;
            // The height includes both caps, so the cylinder spans the segment and each cap
            // reaches past its ring into the neighbouring capsule.
            col.height = span + tube * 2f;
            TripodBuilder.ConfigureCollider(col);
            BoneTransforms[s] = go.transform;
            BoneColliders[s] = col;
        }
    }

    // The resting point of the ankle above a foot.
    public static Vector3 AnkleFor(Vector3 footWorld)
    {
        return footWorld + Vector3.up * 5.5f;
    }

    public void Pose()
    {
        // When a model is set, it does all the posing, and the procedural mesh and colliders are
        // left untouched.
        if (Model != null)
        {
            Model.Pose(this);
            return;
        }

        if (_mesh == null || Hip == null || Foot == null || Root == null) return;
        PoseBetween(Hip.position, Foot.position + Foot.up * 5.5f);
    }

    // World-space build. hipW is the fixed shoulder, ankleW the resting point above the foot.
    public void PoseBetween(Vector3 hipW, Vector3 ankleW)
    {
        if (_mesh == null || Root == null) return;
        var toAnkle = ankleW - hipW;
        var horizontal = Mathf.Sqrt(toAnkle.x * toAnkle.x + toAnkle.z * toAnkle.z);
        Vector3 outward;
        // Outward is the unit horizontal direction from hip to ankle. When the ankle is within
        // 0.05 horizontally, that direction is unreliable, so the code uses Root's OutwardLocal
        // flattened to the ground, or world forward if that is also near zero.
        if (horizontal > 0.05f) outward = new Vector3(toAnkle.x / horizontal, 0f, toAnkle.z / horizontal);
        else
        {
            outward = Root.TransformDirection(OutwardLocal);
            outward.y = 0f;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward;
        }

        var chord = Mathf.Max(0.5f, Mathf.Sqrt(horizontal * horizontal + toAnkle.y * toAnkle.y));
        // The clamp to 0.5 keeps these divisions finite. eu and ez are the cosine and sine of the
        // chord's elevation.
        var eu = horizontal / chord;
        var ez = toAnkle.y / chord;

        // Spline control points in the leg plane: eu outward, ez up.
        var perpOut = -ez;
        // (perpOut, perpUp) is the chord turned 90 degrees. Example: a horizontal distance of 10
        // and a drop of 10 give chord 14.14, eu 0.707 and ez -0.707. Control point 2 then gets a =
        // 3.96 and o = 1.20, so it lands at (3.65, -1.95), which is outward and above the chord.
        var perpUp = eu;
        for (var i = 0; i < 6; i++)
        {
            var a = Along[i] * chord;
            var o = Off[i] * chord;
            _ctrl[i] = new Vector2(eu * a + perpOut * o, ez * a + perpUp * o);
        }

        // Sample the spline, then offset by the bow.
        for (var ring = 0; ring < RingCount; ring++)
        {
            // Rings 0 to 8 cover spline spans 0 to 2, and rings 8 to 24 cover spans 2 to 5; ring 8
            // gets u = 2 from both branches.
            var u = ring <= UpperSegments
                ? 2f * ring / (float)UpperSegments
                : 2f + 3f * (ring - UpperSegments) / (float)LowerSegments;
            var p = Spline(u);
            var frac = ring / (float)(RingCount - 1);
            // The bow weight sin(pi*frac)*lerp(0.5,1.2,frac) is zero at ring 0 and ring 24, so
            // both ends stay pinned. It peaks a little past the middle, at about 0.875 when frac
            // is 0.6.
            _ring[ring] = hipW + outward * p.x + Vector3.up * p.y +
                          Bow * (Mathf.Sin(Mathf.PI * frac) * Mathf.Lerp(0.5f, 1.2f, frac));
        }

        // This is a constant horizontal vector at right angles to outward. The curve lies in the
        // plane of outward and up, so the vector stays nearly perpendicular to every ring axis and
        // the rings do not twist.
        var tangentSeed = new Vector3(-outward.z, 0f, outward.x);
        var rp = Root.position;
        var rr = Root.right;
        var ru = Root.up;
        var rf = Root.forward;
        var stride = Sides + 1;
        for (var ring = 0; ring < RingCount; ring++)
        {
            var prev = _ring[Mathf.Max(ring - 1, 0)];
            var next = _ring[Mathf.Min(ring + 1, RingCount - 1)];
            var axis = next - prev;
            axis = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.down;

            // Removing the axis component from the seed, then taking a cross product, gives each
            // ring an orthonormal frame. The axis is a central difference and falls back to
            // straight down when neighbouring rings coincide.
            var basis = tangentSeed - axis * Vector3.Dot(tangentSeed, axis);
            basis = basis.sqrMagnitude > 1e-6f ? basis.normalized : tangentSeed;
            var binormal = Vector3.Cross(basis, axis).normalized;

            var radius = _radius[ring];
            var shade = 0.5f + 0.5f * Mathf.Sin(ring * 1.7f + Index * 2.1f);
            var ringColor = Color.Lerp(LegBase, LegRust, shade * 0.5f);

            for (var i = 0; i <= Sides; i++)
            {
                var offset = binormal * CosT[i] + basis * SinT[i];
                var w = _ring[ring] + offset * radius;
                // The code dots world offsets with Root's axes, which ignores Root's scale. The
                // mesh therefore lines up only if the parent given to CreateMesh shares Root's
                // position and rotation and has unit scale.
                var lx = w.x - rp.x;
                var ly = w.y - rp.y;
                var lz = w.z - rp.z;

                var k = ring * stride + i;
                _verts[k] = new Vector3(lx * rr.x + ly * rr.y + lz * rr.z,
                    lx * ru.x + ly * ru.y + lz * ru.z,
                    lx * rf.x + ly * rf.y + lz * rf.z);
                _cols[k] = TripodBuilder.ShadeColor32(ringColor, offset.y, 1f);
            }
        }

        _mesh.vertices = _verts;
        _mesh.colors32 = _cols;

        // Each collider follows its segment's midpoint and direction.
        if (BoneTransforms != null)
        {
            for (var s = 0; s < BoneTransforms.Length; s++)
            {
                var a = _ring[BoneRings[s]];
                var b = _ring[BoneRings[s + 1]];
                var along = b - a;
                var bone = BoneTransforms[s];
                if (bone == null) continue;
                bone.position = (a + b) * 0.5f;
                // A degenerate segment keeps its previous rotation. The capsule's Z axis follows
                // the segment, but its length stays as CreateBones set it.
                if (along.sqrMagnitude > 1e-6f) bone.rotation = Quaternion.LookRotation(along.normalized);
            }
        }
    }

    private Vector2 Spline(float u)
    {
        // This is Catmull-Rom: s is the span and p the fraction within it, and the end neighbours
        // are clamped. For example, u = 5 gives s = 4 and p = 1, which returns the last control
        // point exactly.
        var s = Mathf.Clamp((int)u, 0, 4);
        var p = u - s;
        var p0 = _ctrl[Mathf.Max(s - 1, 0)];
        var p1 = _ctrl[s];
        var p2 = _ctrl[s + 1];
        var p3 = _ctrl[Mathf.Min(s + 2, 5)];
        var p2s = p * p;
        var p3s = p2s * p;
        return 0.5f * (2f * p1 + (-p0 + p2) * p + (2f * p0 - 5f * p1 + 4f * p2 - p3) * p2s +
                       (-p0 + 3f * p1 - 3f * p2 + p3) * p3s);
    }
}
