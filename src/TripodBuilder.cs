/*
 * Builds the tripod war machine as a tree of Unity GameObjects under one root. CreateTripod finds
 * the ground, then runs the Build steps in a fixed order, each filling one shared TripodParts
 * record that the controller receives in Initialize. The hood mesh is parsed once into cached
 * arrays that several passes reuse: surface probing places the eye, cheeks and nozzles, a triangle
 * ray caster plans the glow marks, and a walk over the mesh's edges finds the arm ends used as
 * claw tips. Static fields carry state between steps, notably _hoodSign and the face positions, so
 * BuildHood must run before BuildFace, and BuildFace before the claws and hood lights. Most
 * meshes, textures and materials are cached in static dictionaries with HideAndDontSave flags so
 * they outlive scene loads and unused-asset cleanup, and Prewarm fills those caches without
 * spawning a pod.
 */
using MelonLoader;

namespace Tripod_invasion;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the Tripod in code: hood with eye, cheeks and nozzles, three legs
/// with feet, beams, energy shield, tractor beam, spatial audio and dust.
/// </summary>
public static class TripodBuilder
{
    // Full model height and the depth buried in the ground.
    public const float StandingHeight = 64f;
    public const float BuriedDepth = 48f;
    // Height of the hood pivot above the root, and the hood's seat below it.
    public const float HoodPivotHeight = 63f;
    /// <summary>
    /// MainHood sits this far below HoodPivot, and every conversion from hood-mesh space to pivot
    /// space adds it to y; for example, a mesh vertex at y 2 lies at -11.5 in pivot space.
    /// </summary>
    public const float HoodSeatY = -13.5f;
    /// <summary>
    /// Built-in leg hips sit this far below the pivot and HipRadius out along the leg's azimuth, so
    /// leg 0 (azimuth 180) has its hip at (0, -6.5, -1.35).
    /// </summary>
    public const float HipYOnPivot = -6.5f;
    public const float HipRadius = 1.35f;
    public const float NeckTopY = -12.5f;
    /// <summary>
    /// Horizontal distance from the root to each built-in foot; also the dust circle radius when
    /// FootReach is 1 m or less.
    /// </summary>
    public const float FootRadius = 13.5f;
    /// <summary>
    /// Sets the height of the built-in foot mesh's ankle lathe and the FootUnitHeight of built-in
    /// legs, and is the fallback height of the foot capsule hitboxes.
    /// </summary>
    public const float AnkleHeight = 5.5f;
    public const float FootHeight = 3.65f;
    /// <summary>
    /// Distance the procedural claw's first tip point extends past its nozzle; it also scales the
    /// toe height profile in GetFootMesh.
    /// </summary>
    public const float SpearHover = 0.35f;
    /// <summary>
    /// Half of this value, scaled by HoodFrameScale, is added to each model foot's home distance
    /// when FootReach is computed in BuildModelLegsInner.
    /// </summary>
    public const float ModelStrideBlender = 12f;

    /// <summary>Local offset of a built-in leg's foot from the root, from its azimuth.</summary>
    public static Vector3 FootLocalOffset(int legIndex)
    {
        // Azimuths are measured clockwise from +z seen from above, so the offset is (sin, 0, cos)
        // times FootRadius; leg 1 at 308° gives about (-10.64, 0, 8.31).
        float a = LegAzimuths[legIndex] * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * FootRadius;
    }

    /// <summary>The hip centre on the hood pivot, for laying out the model legs.</summary>
    private static Vector3 ModelHipCentrePivot()
    {
        var c = ModelLeg.LegOriginInHeadBlender;
        // The stored origin is passed as (x, z, -y) to the hood-frame mapping, then mirrored in x
        // and z by _hoodSign and lowered by HoodSeatY, the same step that moves hood vertices into
        // pivot space. Because it reads _hoodSign, the result only holds once BuildHood has set
        // that sign.
        var p = AssetLoader.HoodFramePoint(new Vector3(c.x, c.z, -c.y));
        return new Vector3(_hoodSign * p.x, p.y + HoodSeatY, _hoodSign * p.z);
    }

    /// <summary>Name of the pod's part assets and child objects.</summary>
    private static string PodPrefix(PodKind k) => k == PodKind.Uberpod ? "Uberpod" : "Tripod";

    /// <summary>Collider shape for one pod part: a trigger while SolidColliders is off.</summary>
    public static void ConfigureCollider(Collider c)
    {
        // SolidColliders is read only when a collider is configured, so changing it later does not
        // affect colliders already built unless this is called on them again.
        if (c != null)
            c.isTrigger = !SolidColliders;
    }

    /// <summary>
    /// Builds the whole pod under <paramref name="groundPos"/> (world ground
    /// height) and returns its controller.
    /// </summary>
    public static TripodController CreateTripod(Vector3 groundPos, float maxHealth, bool enableShield)
        => CreateTripod(groundPos, maxHealth, enableShield, PodKind.Tripod);

    /// <summary>
    /// Builds the given <see cref="PodKind"/> under <paramref name="groundPos"/>
    /// (world ground height) and returns its controller.
    /// </summary>
    public static TripodController CreateTripod(Vector3 groundPos, float maxHealth, bool enableShield, PodKind kind)
    {
        // Declared outside the try so the catch block can destroy a partly built root.
        GameObject root = null;
        try
        {
            // The pod stands at the ground height found below groundPos, or at groundPos.y when no
            // ground is hit.
            float gy = FindGroundY(groundPos);
            root = new GameObject(kind == PodKind.Uberpod ? "Tripod_Uberpod" : "Tripod_2005_WarMachine");
            root.transform.position = new Vector3(groundPos.x, gy, groundPos.z);

            // AddComponent returns null when the injected TripodController type is unknown to the
            // IL2CPP class injector, so the bare root is destroyed and nothing is built.
            var ctl = root.AddComponent<TripodController>();
            if (ctl == null)
            {
                MelonLogger.Error("[TripodBuilder] TripodController is not registered with ClassInjector; call RegisterTypeInIl2Cpp first.");
                Object.Destroy(root);
                return null;
            }

            var p = new TripodParts { Root = root.transform, Kind = kind };
            // Model legs need the option on, no Quest mode, a loaded hood frame and leg assets for
            // this pod's prefix; BuildLegs may still clear the flag if building them fails.
            p.UsesModelLegs = UseModelLegs && !Main.QuestMode
                && AssetLoader.EnsureHoodFrame() && ModelLeg.Available(PodPrefix(kind));

            var sw = Stopwatch.StartNew();
            var times = new StringBuilder();
            // Each mark appends the step name and the milliseconds since the previous mark, then
            // restarts the watch, so every logged figure covers that step alone, for example "hood
            // 12, face 3, claws 1".
            Action<string> mark = step =>
            {
                times.Append(step).Append(' ').Append(sw.ElapsedMilliseconds).Append(", ");
                sw.Restart();
            };

            // Order matters: BuildHood sets _hoodSign, HoodBounds and p.Hood; BuildFace resolves
            // the static face positions that BuildHoodLights and BuildClaws read; BuildLegs sets
            // FootReach for BuildDust; AttachHitboxes needs the eye lens centre, legs and feet
            // already in place.
            BuildHood(p);       mark("hood");
            BuildFace(p);       mark("face");
            if (HoodLightsEnabled) BuildHoodLights(p);
            BuildClaws(p);
            mark("claws");
            BuildBeams(p);
            BuildLegs(p);       mark("legs");
            BuildShield(p);
            BuildTractor(p);
            BuildAudio(p);
            BuildDust(p);
            AttachHitboxes(p, ctl);
            mark("rest");

            // The controller gets the found ground height gy, not groundPos.y, as its reference
            // height.
            ctl.Initialize(p, gy, maxHealth, enableShield);
            mark("init");
            MelonLogger.Msg("[TripodBuilder] " + (kind == PodKind.Uberpod ? "Uberpod" : "Tripod")
                + (p.UsesModelLegs ? " (model legs)" : " (built-in legs)")
                + " built at (" + groundPos.x.ToString("F0") + ", " + gy.ToString("F1") + ", "
                + groundPos.z.ToString("F0") + ") - ms: " + times.ToString().TrimEnd(' ', ','));
            return ctl;
        }
        catch (Exception e)
        {
            MelonLogger.Error("[TripodBuilder] CreateTripod failed: " + e);
            if (root != null) Object.Destroy(root);
            return null;
        }
    }

    /// <summary>
    /// Builds every lazily cached asset for one pod kind without creating a
    /// pod, so the first spawn does not have to.
    /// </summary>
    public static void Prewarm(PodKind kind)
    {
        // A parts record with no Root and no GameObjects: only the cached meshes, materials, face
        // layout and warmup entries are wanted.
        var p = new TripodParts { Kind = kind };
        // Same test as CreateTripod, so prewarming fills the same leg caches a real spawn will
        // use.
        p.UsesModelLegs = UseModelLegs && !Main.QuestMode
            && AssetLoader.EnsureHoodFrame() && ModelLeg.Available(PodPrefix(kind));
        p.UsesCustomHood = AssetLoader.LoadCustomHoodObj() != null;
        float yaw = p.UsesCustomHood ? CustomHoodYaw : 180f;
        // BuildHood sets _hoodSign for good; here it is set only for the layouts computed below
        // and put back in the finally block, so prewarming leaves the shared sign as it found it.
        float oldSign = _hoodSign;
        _hoodSign = Mathf.Cos(yaw * Mathf.Deg2Rad) < 0f ? -1f : 1f;
        try
        {
            var src = AssetLoader.GetHoodMesh();
            // Without a hood mesh nothing else can be laid out, so prewarming stops here;
            // CreateTripod throws in the same case.
            if (src == null) return;
            var b = src.bounds;
            var tex = GetTripodHoodTexture();
            var mat = GetSolidHoodMaterial(tex);
            p.HoodTexture = tex;
            p.HoodIsBlenderLook = IsBlenderLookTexture(tex);
            // Repeats BuildHood's Uberpod swap step for step so the same source mesh, texture and
            // material reach the caches.
            if (kind == PodKind.Uberpod && p.UsesCustomHood)
            {
                var um = AssetLoader.LoadObjInHoodSpace("UberpodHood.obj");
                if (um != null)
                {
                    src = um;
                    tex = AssetLoader.LoadTextureAnywhere("UberpodHood.png");
                    mat = GetUberpodHoodMaterial(tex);
                    p.HoodTexture = tex;
                    p.HoodIsBlenderLook = false;
                }
                foreach (var cage in new[] { "UberpodCageA.obj", "UberpodCageB.obj" })
                {
                    var cm = AssetLoader.LoadObjInHoodSpace(cage);
                    if (cm == null) continue;
                    // The same material and fog-clear requests BuildCages makes at queue 2903, so
                    // whatever these calls cache is ready for the first spawn.
                    foreach (var m in AssetLoader.GetMaterialsFor(cm, new Color(0.42f, 0.425f, 0.43f), "UberpodCage", false))
                        GetFogClearMaterial(m, 2903);
                }
            }
            // Same arguments as BuildHood (flat when the material is not a Sprites one), so the
            // same HoodData cache key is filled.
            p.Hood = GetHoodData(src, tex != null, !IsSpritesMaterial(mat));
            if (kind == PodKind.Tripod) HoodArms.Prewarm(p.Hood.Baked);
            var fog = GetFogClearMaterial(mat, 2903);
            // Warmup failures are swallowed so they never stop the rest of prewarming.
            try
            {
                GpuWarmup.Add(src, new[] { mat });
                if (fog != null) GpuWarmup.Add(src, new[] { fog });
            }
            catch { }
            var c = b.center;
            // Bounds come from the mesh read before any Uberpod swap, exactly as in BuildHood, so
            // FaceKey and the ray-data key match what a spawn computes.
            p.HoodBounds = new Bounds(
                new Vector3(_hoodSign * c.x, c.y + HoodSeatY, _hoodSign * c.z), b.extents * 2f);
            // Fills the face cache so a later BuildFace with the same hood and settings reuses the
            // layout instead of probing the mesh again.
            ResolveFaceLayout(p);
            var spotScene = p.UsesCustomHood ? AssetLoader.LoadObjInHoodSpace("TripodSpotlight.obj") : null;
            var modelEye = spotScene != null && p.HoodIsBlenderLook && UseModelEye
                ? (AssetLoader.LoadObjInHoodSpace("TripodEye.obj") ?? spotScene) : null;
            if (modelEye != null) GetModelEyeMesh(p, modelEye);
            if (p.UsesModelLegs) ModelLeg.Prewarm(PodPrefix(kind));
        }
        finally
        {
            _hoodSign = oldSign;
        }
    }

    public static float FindGroundY(Vector3 pos)
    {
        try
        {
            // Start a little above the spawn point and look far down.
            var origin = pos + Vector3.up * 3f;
            const float maxDist = 400f;
            // Layer mask -1 tests every layer, and triggers are ignored so trigger volumes never
            // count as ground.
            if (Physics.Raycast(origin, Vector3.down, out var hit, maxDist,
                -1, QueryTriggerInteraction.Ignore))
            {
                // A hit more than 30 m above or below the spawn point is still used; it only
                // raises a warning.
                if (Mathf.Abs(hit.point.y - pos.y) > 30f)
                    MelonLogger.Warning("[TripodBuilder] Ground is " + (hit.point.y - pos.y).ToString("F0")
                        + " m from the spawn point; check the spawn location.");
                return hit.point.y;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[TripodBuilder] Ground raycast failed: " + e.Message);
        }
        // Reached on a miss or after an exception; the pod then stands at the spawn point's own
        // height.
        MelonLogger.Warning("[TripodBuilder] No ground found below the spawn point; using its height ("
            + pos.y.ToString("F1") + ").");
        return pos.y;
    }

    // ----- hood -----------------------------------------------------------

    /// <summary>
    /// Baked copy and parsed geometry of a hood mesh, cached by the source
    /// mesh and flat-shading flag so later spawns reuse it.
    /// </summary>
    internal class HoodData
    {
        /// <summary>
        /// Clone of the source mesh with vertex colours baked in; this is the mesh the hood
        /// renderer and the model-eye search use.
        /// </summary>
        public Mesh Baked;
        /// <summary>
        /// Kept from the source so surface probes, claw-tip and ray-cast passes can read geometry
        /// without calling back into the mesh.
        /// </summary>
        public Vector3[] Verts;     // source-space vertex positions
        public int[] Tris;          // triangle indices, 3 per triangle
        public Bounds Bounds;       // in source space
    }
    /// <summary>
    /// Keyed by the source mesh instance id times two plus the flat flag, so one source can hold a
    /// shaded and a flat entry side by side.
    /// </summary>
    private static readonly Dictionary<int, HoodData> _hoodCache = new Dictionary<int, HoodData>();

    /// <summary>Baked (+ shaded) clone, bounds and parsed geometry of a hood mesh, cached by source.</summary>
    private static HoodData GetHoodData(Mesh src, bool hasTexture, bool flat = false)
    {
        // Example: instance id 5000 with flat set gives key 10001, and without it 10000.
        int key = src.GetInstanceID() * 2 + (flat ? 1 : 0);
        // An entry whose baked mesh has been destroyed is rebuilt rather than returned.
        if (_hoodCache.TryGetValue(key, out var d) && d.Baked != null)
            return d;
        Vector3[] verts = src.vertices;
        int[] tris = src.triangles;
        Vector3[] normals = src.normals;
        var bounds = src.bounds;
        // Normals are used only when there is exactly one per vertex; otherwise every vertex
        // shades as if facing sideways (ny 0).
        bool hasNormals = normals != null && normals.Length == verts.Length;

        var colors = new Color32[verts.Length];
        // Near-white under a texture so the texture keeps its own colours; gunmetal grey when
        // there is none.
        var baseColor = hasTexture ? new Color(0.92f, 0.92f, 0.92f) : Gunmetal;
        for (int i = 0; i < verts.Length; i++)
        {
            if (flat)
            {
                // Flat mode writes plain white so the material alone sets the colour.
                colors[i] = new Color32(255, 255, 255, 255);
                continue;
            }
            float ny = hasNormals ? normals[i].y : 0f;
            // hf is the vertex's height fraction within the bounds, so brightness ramps from 88%
            // at the bottom to 100% at the top; with ShadeColor32 at full strength a top vertex
            // facing down ends at 1.0 × 0.42 and a bottom vertex facing up at 0.88 × 1.0.
            float hf = Mathf.InverseLerp(bounds.min.y, bounds.max.y, verts[i].y);
            float scale = 0.88f + 0.12f * hf;
            colors[i] = ShadeColor32(baseColor * scale, ny, 1f);
        }
        // The colours go on a clone; the source mesh is left as it was, and the stored Verts and
        // Tris are the arrays read from the source.
        var baked = Object.Instantiate(src);
        baked.name = src.name + "_Baked";
        baked.colors32 = colors;
        baked.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        d = new HoodData { Baked = baked, Verts = verts, Tris = tris, Bounds = bounds };
        _hoodCache[key] = d;
        return d;
    }

    private static void BuildHood(TripodParts p)
    {
        var pivot = new GameObject("HoodPivot");
        pivot.transform.SetParent(p.Root, false);
        // Default pivot height; with model legs it is replaced below so the hips land at the frame
        // height.
        pivot.transform.localPosition = new Vector3(0f, HoodPivotHeight, 0f);
        p.HoodPivot = pivot.transform;

        var main = new GameObject("MainHood");
        main.transform.SetParent(p.HoodPivot, false);
        main.transform.localPosition = new Vector3(0f, HoodSeatY, 0f);
        p.MainHood = main.transform;

        p.UsesCustomHood = AssetLoader.LoadCustomHoodObj() != null;
        // The built-in hood is turned 180° and a custom one by CustomHoodYaw; _hoodSign is -1 when
        // that yaw mirrors x and z (cos < 0), so yaw 180 gives -1 and yaw 0 gives +1, and every
        // later hood-to-pivot conversion multiplies x and z by it.
        float yaw = p.UsesCustomHood ? CustomHoodYaw : 180f;
        _hoodSign = Mathf.Cos(yaw * Mathf.Deg2Rad) < 0f ? -1f : 1f;
        main.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        var src = AssetLoader.GetHoodMesh();
        // Caught by CreateTripod, which then destroys the root and returns null.
        if (src == null) throw new InvalidOperationException("No hood mesh available.");

        // These bounds, taken before any Uberpod swap, are the ones HoodBounds is built from.
        var bounds = src.bounds;
        if (p.UsesModelLegs)
        {
            // Raise the pivot so the model legs' hips sit at their frame height.
            float hipY = ModelHipCentrePivot().y;
            // The pivot's y plus the hip centre's pivot-space y equals 38.24 × HoodFrameScale, so
            // that is the hip height above the root; with scale 1 and hipY -10 the pivot goes to
            // 48.24.
            pivot.transform.localPosition = new Vector3(0f, 38.24f * AssetLoader.HoodFrameScale - hipY, 0f);
        }

        var tex = GetTripodHoodTexture();
        var mat = GetSolidHoodMaterial(tex);
        p.HoodTexture = tex;
        p.HoodIsBlenderLook = IsBlenderLookTexture(tex);
        // The Uberpod head replaces the Tripod mesh, texture and material only with a custom hood
        // and only when UberpodHood.obj loads.
        if (p.Kind == PodKind.Uberpod && p.UsesCustomHood)
        {
            var um = AssetLoader.LoadObjInHoodSpace("UberpodHood.obj");
            if (um != null)
            {
                src = um;
                tex = AssetLoader.LoadTextureAnywhere("UberpodHood.png");
                mat = GetUberpodHoodMaterial(tex);
                p.HoodTexture = tex;
                p.HoodIsBlenderLook = false;
            }
            else
            {
                MelonLogger.Warning("[TripodBuilder] UberpodHood.obj not found; the Uberpod uses the Tripod head.");
            }
        }
        // Flat shading whenever the material is a real shader rather than a Sprites fallback;
        // Sprites materials get the baked height-and-normal shading instead.
        p.Hood = GetHoodData(src, tex != null,
            flat: !IsSpritesMaterial(mat));
        AddMesh(main, p.Hood.Baked, mat);
        // A second renderer with the fog-clear material at queue 2903, added only when
        // GetFogClearMaterial returns one.
        AddFogClearCopy(main.transform, p.Hood.Baked, mat, 2903);
        if (p.Kind == PodKind.Uberpod && p.UsesCustomHood) BuildCages(p);
        var sc = bounds.center;
        p.HoodBounds = new Bounds(
            new Vector3(_hoodSign * sc.x, sc.y + HoodSeatY, _hoodSign * sc.z), bounds.extents * 2f);
        if (Verbose) MelonLogger.Msg("[TripodBuilder] hood bounds (pivot space) center "
            + p.HoodBounds.center + " size " + p.HoodBounds.size
            + (p.UsesCustomHood ? " [custom .obj]" : " [procedural]"));
    }

    /// <summary>The Uberpod hood material: white under a texture, a darkened hull tint without one.</summary>
    private static Material _uberHoodMat;
    private static Material GetUberpodHoodMaterial(Texture2D tex)
    {
        // Cached after the first call whatever texture is passed; without a texture the hull tint
        // is darkened to 35%.
        if (_uberHoodMat != null) return _uberHoodMat;
        var m = AssetLoader.CreateSolidMaterial(tex,
            tex != null ? Color.white : HullTint * 0.35f, "Uberpod_Hood");
        if (m != null)
        {
            // A Sprites fallback gets queue 2903, the queue the hood's fog-clear copy uses.
            if (IsSpritesMaterial(m)) m.renderQueue = 2903;
            m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        }
        _uberHoodMat = m;
        return m;
    }

    /// <summary>True when a texture is one of the lit hood textures.</summary>
    private static bool IsBlenderLookTexture(UnityEngine.Texture tex)
    {
        // Matches names ending in "_lit" or "_lit_black", case-insensitively; a missing texture or
        // name is not lit.
        if (tex == null || tex.name == null) return false;
        return tex.name.EndsWith("_lit", StringComparison.OrdinalIgnoreCase)
            || tex.name.EndsWith("_lit_black", StringComparison.OrdinalIgnoreCase);
    }

    private const string NormalHoodFile = "TripodHood_lit.png";
    private const string BlackHoodFile = "TripodHood_lit_black.png";

    /// <summary>Texture for the Tripod hood: the lit look when present, else the vehicle texture.</summary>
    private static Texture2D GetTripodHoodTexture()
    {
        // Tried in order: the black lit texture (BlackHull on and file present), then the normal
        // lit one, then the vehicle texture; a load that returns null falls through to the next.
        if (UseBlenderLook && AssetLoader.HasFile(NormalHoodFile))
        {
            if (BlackHull && AssetLoader.HasFile(BlackHoodFile))
            {
                var black = AssetLoader.LoadTextureAnywhere(BlackHoodFile);
                if (black != null) return black;
            }
            var t = AssetLoader.LoadTextureAnywhere(NormalHoodFile);
            if (t != null) return t;
        }
        return AssetLoader.LoadCustomVehicleTexture("TripodHood");
    }

    /// <summary>
    /// The hood's solid material, cached per texture so every pod shares it.
    /// Falls back to the stock hood material when no solid one can be made.
    /// </summary>
    private static Material _hoodSolidMat;
    private static Texture2D _hoodSolidTex;
    private static Material GetSolidHoodMaterial(Texture2D tex)
    {
        // One cached slot: a hit needs the same texture, either as remembered or as the material's
        // main texture; any other texture builds a new material and takes over the slot, while
        // renderers that already hold the old one keep it.
        if (_hoodSolidMat != null && (_hoodSolidTex == tex
            || _hoodSolidMat.mainTexture == (UnityEngine.Texture)tex))
            return _hoodSolidMat;
        var m = AssetLoader.CreateSolidMaterial(tex, tex != null ? Color.white : HullTint, "Tripod_Hood");
        // When no solid material can be made, the stock hood material from GetMaterial is
        // returned; it is neither shaded nor stored in this slot.
        if (m == null) return GetMaterial(MatKind.Hood);
        if (IsSpritesMaterial(m)) m.renderQueue = 2903;
        m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        // Registers the material with the hull-shade table, with texture swapping on when the
        // texture is one of the lit ones.
        ShadeHull(m, IsBlenderLookTexture(tex));
        _hoodSolidMat = m;
        _hoodSolidTex = tex;
        return m;
    }

    /// <summary>True for a missing material or shader, or a Sprites shader.</summary>
    internal static bool IsSpritesMaterial(Material m)
        => m == null || m.shader == null || m.shader.name.StartsWith("Sprites", StringComparison.Ordinal);

    /// <summary>
    /// The fog-clear copy of a solid material, matching its base colour and
    /// texture. Cached per material and queue; null on Quest and for
    /// Sprites materials.
    /// </summary>
    internal static Material GetFogClearMaterial(Material solid, int queue)
    {
        // Null means "no fog-clear copy"; callers such as AddFogClearCopy then add nothing.
        if (solid == null || IsSpritesMaterial(solid) || Main.QuestMode) return null;
        // Packs the material id with the queue offset from 2896, so queues 2896 to 2903 land in
        // the eight slots ApplyShade scans; queue 2903 on material id 40 gives key 327.
        int key = solid.GetInstanceID() * 8 + (queue - 2896);
        if (_fogClearMats.TryGetValue(key, out var cached) && cached != null) return cached;
        // URP/Lit keeps its tint in _BaseColor, so that is read first and .color used otherwise.
        var col = solid.HasProperty("_BaseColor") ? solid.GetColor("_BaseColor") : solid.color;
        var m = AssetLoader.CreateSafeMaterial(null, col, solid.name + "_FogClear");
        if (m == null) return null;
        var tex = solid.mainTexture;
        if (tex != null) m.mainTexture = tex;
        // Only alpha comes from FogClarity, clamped to 0..1; RGB and texture match the solid
        // material.
        col.a = Mathf.Clamp01(FogClarity);
        m.color = col;
        m.renderQueue = queue;
        m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _fogClearMats[key] = m;
        return m;
    }

    private static readonly Dictionary<int, Material> _fogClearMats = new Dictionary<int, Material>();

    /// <summary>Push FogClarity to the cached clear copies (live slider).</summary>
    public static void ApplyFogClarity()
    {
        // Only alpha is rewritten; RGB stays as ApplyShade last set it.
        float a = Mathf.Clamp01(FogClarity);
        foreach (var kv in _fogClearMats)
        {
            var m = kv.Value;
            if (m == null) continue;
            var c = m.color; c.a = a; m.color = c;
        }
    }

    /// <summary>A material's current base colour (URP/Lit has no .color property).</summary>
    private static Color GetBaseColor(Material m)
        => m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;

    private static void SetBaseColor(Material m, Color c)
    {
        // Writes every colour slot the shader has; .color is used only when it has neither
        // _BaseColor nor _Color.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        else if (!m.HasProperty("_BaseColor")) m.color = c;
    }

    private static void SetMainTexture(Material m, Texture t)
    {
        // Also sets _BaseMap and _MainTex when present, so both URP and built-in style shaders
        // pick the texture up.
        m.mainTexture = t;
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
    }

    /// <summary>
    /// Remembers each registered hull material's unshaded colour by instance id, so reshading
    /// always scales from that base instead of compounding earlier scaling.
    /// </summary>
    private static readonly Dictionary<int, ShadeEntry> _shaded = new Dictionary<int, ShadeEntry>();
    private class ShadeEntry { public Material Mat; public Color Base; public bool SwapTextures; }
    private static bool IsBlackTexture(Texture t)
        => t != null && t.name != null && t.name.EndsWith("_black", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scale a hull material's base colour by <see cref="BlackHullShade"/> and,
    /// when <paramref name="swapTextures"/> is set, swap the main texture to the
    /// Black or Normal .png according to <see cref="BlackHull"/>. The original
    /// colour is remembered so later changes to BlackHull re-apply from the base.
    /// A null material is accepted and ignored.
    /// </summary>
    internal static void ShadeHull(Material m)
    {
        // Registers the material without texture swapping.
        ShadeHull(m, false);
    }

    internal static void ShadeHull(Material m, bool swapTextures)
    {
        if (m == null) return;
        int key = m.GetInstanceID();
        // The first registration captures the current colour as the base and fixes the
        // swapTextures flag; later calls only re-apply. An entry whose material was destroyed is
        // replaced.
        if (!_shaded.TryGetValue(key, out var entry) || entry == null || entry.Mat == null)
        {
            entry = new ShadeEntry { Mat = m, Base = GetBaseColor(m), SwapTextures = swapTextures };
            _shaded[key] = entry;
        }
        ApplyShade(entry);
    }

    private static void ApplyShade(ShadeEntry e)
    {
        var m = e.Mat;
        if (e.SwapTextures)
        {
            // Prefer the Black .png when BlackHull is on and it exists; fall back to Normal.
            string want = (BlackHull && AssetLoader.HasFile(BlackHoodFile))
                ? BlackHoodFile : NormalHoodFile;
            var cur = m.mainTexture;
            // Reloads only when the current texture's name plus ".png" differs from the wanted
            // file, compared case-insensitively.
            if (cur == null || !string.Equals(cur.name + ".png", want,
                StringComparison.OrdinalIgnoreCase))
            {
                var t = AssetLoader.LoadTextureAnywhere(want);
                if (t != null) SetMainTexture(m, t);
            }
        }
        var tex = m.mainTexture;
        // Darkening applies only while BlackHull is on and the texture is not already a "_black"
        // one; e.g. a base of 0.9 grey with BlackHullShade 0.2 becomes 0.18, while the black
        // texture keeps 0.9.
        float scale = BlackHull && !IsBlackTexture(tex)
            ? Mathf.Clamp01(BlackHullShade) : 1f;
        var c = e.Base;
        c.r *= scale; c.g *= scale; c.b *= scale;
        SetBaseColor(m, c);
        // Keep the fog-clear copies in step.
        int id = m.GetInstanceID();
        // Visits the eight queue slots GetFogClearMaterial may have used for this material (queues
        // 2896 to 2903) and copies the new RGB and texture, keeping each copy's fog alpha.
        for (int q = 0; q < 8; q++)
        {
            if (!_fogClearMats.TryGetValue(id * 8 + q, out var cm) || cm == null) continue;
            var cc = cm.color; cc.r = c.r; cc.g = c.g; cc.b = c.b; cm.color = cc;
            if (tex != null && cm.mainTexture != (UnityEngine.Texture)tex) cm.mainTexture = tex;
        }
    }

    /// <summary>Re-applies every registered hull material's shade (live slider/toggle).</summary>
    public static void ApplyHullShade()
    {
        // Entries whose material has been destroyed are skipped but stay in the table.
        foreach (var kv in _shaded)
        {
            var e = kv.Value;
            if (e.Mat == null) continue;
            ApplyShade(e);
        }
    }

    /// <summary>Adds a fog-clear copy of a mesh under <paramref name="parent"/>, when one applies.</summary>
    internal static Renderer AddFogClearCopy(Transform parent, Mesh mesh, Material solid, int queue)
    {
        // Nothing is added when there is no fog-clear material or no mesh; the return is then
        // null.
        var clear = GetFogClearMaterial(solid, queue);
        if (clear == null || mesh == null) return null;
        var clearGo = new GameObject("FogClear");
        clearGo.transform.SetParent(parent, false);
        return AddMesh(clearGo, mesh, clear);
    }

    /// <summary>
    /// The Uberpod's cages, as extra model meshes parented under the main
    /// hood so they move and tilt as one.
    /// </summary>
    private static void BuildCages(TripodParts p)
    {
        // Each cage is a child of MainHood, so it follows the hood's yaw and tilt.
        string[] files = { "UberpodCageA.obj", "UberpodCageB.obj" };
        var list = new List<Transform>();
        var bounds = new List<Bounds>();
        for (int i = 0; i < files.Length; i++)
        {
            var m = AssetLoader.LoadObjInHoodSpace(files[i]);
            // A cage file that fails to load is skipped; the other one is still built.
            if (m == null) continue;
            var go = new GameObject(i == 0 ? "UberpodCageA" : "UberpodCageB");
            go.transform.SetParent(p.MainHood, false);
            list.Add(go.transform);
            bounds.Add(m.bounds);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            // The grey colour is passed to GetMaterialsFor along with the mesh.
            var mats = AssetLoader.GetMaterialsFor(m, new Color(0.42f, 0.425f, 0.43f), "UberpodCage", false);
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Fog-clear copies where the materials have them.
            var clears = new Material[mats.Length];
            bool any = false;
            for (int q = 0; q < mats.Length; q++)
            {
                clears[q] = GetFogClearMaterial(mats[q], 2903);
                if (clears[q] != null) any = true;
            }
            if (any)
            {
                for (int q = 0; q < clears.Length; q++)
                    if (clears[q] == null) clears[q] = mats[q];
                var fc = new GameObject("FogClear");
                fc.transform.SetParent(go.transform, false);
                // Added with no material, then given the whole per-submesh array.
                var fm = AddMesh(fc, m, null);
                fm.sharedMaterials = clears;
            }
        }
        // Cages and CageBounds are set only when at least one cage loaded; otherwise they stay as
        // they were.
        if (list.Count > 0)
        {
            p.Cages = list.ToArray();
            p.CageBounds = bounds.ToArray();
        }
    }

    /// <summary>
    /// The frontmost surface point hit by the line at (px, py) along z, on
    /// the hood's cached geometry. NaN when the line misses it.
    /// </summary>
    private static float FrontSurfaceZ(HoodData d, float px, float py)
    {
        // Moves the pivot-space query into hood-mesh space: the mirror sign is its own inverse,
        // and subtracting HoodSeatY (which is negative) adds 13.5 to y.
        float hx = _hoodSign * px;
        float hy = py - HoodSeatY;
        var verts = d.Verts;
        var tris = d.Tris;
        float best = float.MinValue;
        bool hit = false;
        // Each triangle is projected onto the XY plane and tested with 2D barycentric coordinates;
        // a point at u 0.2, v 0.3 is inside because both are non-negative and their sum 0.5 is at
        // most 1.
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var va = verts[tris[i]]; var vb = verts[tris[i + 1]]; var vc = verts[tris[i + 2]];
            float abx = vb.x - va.x, aby = vb.y - va.y;
            float acx = vc.x - va.x, acy = vc.y - va.y;
            float det = abx * acy - acx * aby;
            // Triangles seen edge-on along z project to almost nothing and are skipped.
            if (Mathf.Abs(det) < 1e-9f) continue;
            float qx = hx - va.x, qy = hy - va.y;
            float u = (qx * acy - acx * qy) / det;
            float v = (abx * qy - qx * aby) / det;
            if (u < 0f || v < 0f || u + v > 1f) continue;
            // The interpolated z is mirrored back to pivot space, where the largest value is the
            // frontmost surface.
            float z = _hoodSign * (va.z + u * (vb.z - va.z) + v * (vc.z - va.z));
            if (z > best) { best = z; hit = true; }
        }
        return hit ? best : float.NaN;
    }

    /// <summary>
    /// A point on the hood front at (<paramref name="x"/>, <paramref name="y"/>),
    /// set <paramref name="inset"/> m back. Falls back to the bounds when
    /// every tried height misses.
    /// </summary>
    private static Vector3 SurfacePoint(TripodParts p, float x, float y, float inset)
    {
        var b = p.HoodBounds;
        // Heights tried, in order, when the exact one misses the surface.
        float[] offsets = { 0f, 0.03f, -0.03f, 0.07f, -0.07f };
        for (int o = 0; o < offsets.Length; o++)
        {
            float zs = FrontSurfaceZ(p.Hood, x, y + offsets[o] * b.size.y);
            if (!float.IsNaN(zs)) return new Vector3(x, y, zs - inset);
        }
        // Fallback depth: 12% of the hood depth behind its front face, less the inset.
        return new Vector3(x, y, b.max.z - b.size.z * 0.12f - inset);
    }

    // ----- face -------------------------------------------------------------

    private static Vector3 _eyePos;
    /// <summary>
    /// These face anchors, like _eyePos, are pivot-space positions written by ResolveFaceLayout;
    /// BuildFace, BuildClaws and PlanHoodLights read them afterwards.
    /// </summary>
    private static Vector3 _cheekL;
    private static Vector3 _cheekR;
    private static Vector3 _nozzleL;
    private static Vector3 _nozzleR;

    /// <summary>
    /// One resolved face layout, matched by HoodData reference and FaceKey string together.
    /// </summary>
    private sealed class FaceCache
    {
        public HoodData Hood;
        public string Key;
        public Vector3 Eye;
        public Vector3 CheekL;
        public Vector3 CheekR;
        public Vector3 NozzleL;
        public Vector3 NozzleR;
    }
    /// <summary>
    /// Searched linearly; an entry is added for every new hood and settings combination and none is
    /// ever removed.
    /// </summary>
    private static readonly List<FaceCache> _faceCache = new List<FaceCache>();

    /// <summary>
    /// The outer ends of the custom hood's two arms (in pivot space), picked
    /// by <see cref="ClawTipMode"/> and shifted by <see cref="ClawTipOffset"/>.
    /// </summary>
    private static bool FindClawTips(TripodParts p, out Vector3 left, out Vector3 right)
    {
        // Both outputs start at zero so callers see a defined value when this returns false.
        left = right = Vector3.zero;
        var verts = p.Hood.Verts;
        if (verts == null || verts.Length == 0) return false;
        // Widest |x| in pivot space; a hood less than 1 m wide either side yields no tips.
        float maxX = 0f;
        for (int i = 0; i < verts.Length; i++)
        {
            float ax = Mathf.Abs(_hoodSign * verts[i].x);
            if (ax > maxX) maxX = ax;
        }
        if (maxX < 1f) return false;
        // Only vertices at least 55% of that width out count as arm candidates; maxX 20 keeps |x|
        // of 11 or more.
        float minSide = maxX * 0.55f;
        bool haveL = false, haveR = false;
        Vector3 tipL = Vector3.zero, tipR = Vector3.zero;
        for (int i = 0; i < verts.Length; i++)
        {
            var v = new Vector3(_hoodSign * verts[i].x, verts[i].y + HoodSeatY, _hoodSign * verts[i].z);
            if (Mathf.Abs(v.x) < minSide) continue;
            if (v.x < 0f)
            {
                // Mode 1 keeps the lowest candidate on each side; every other mode starts from the
                // outermost one.
                if (!haveL || (ClawTipMode == 1 ? v.y < tipL.y : v.x < tipL.x)) { tipL = v; haveL = true; }
            }
            else if (!haveR || (ClawTipMode == 1 ? v.y < tipR.y : v.x > tipR.x)) { tipR = v; haveR = true; }
        }
        // Both sides need a candidate, otherwise the caller keeps its probed nozzle positions.
        if (!haveL || !haveR) return false;

        if (ClawTipMode == 4)
        {
            // Mode 4 follows each arm to its far end; when that walk fails, the outermost vertex
            // stays.
            if (ArmEnd(p, tipL, out var endL)) tipL = endL;
            if (ArmEnd(p, tipR, out var endR)) tipR = endR;
        }
        else if (ClawTipMode == 3)
        {
            var bestL = tipL;
            var bestR = tipR;
            // Mode 3 takes the highest vertex within ClawTipSearchRadius of the start, measured in
            // the XZ plane only; a radius of 3 compares squared distances against 9.
            float r2 = ClawTipSearchRadius * ClawTipSearchRadius;
            for (int i = 0; i < verts.Length; i++)
            {
                var v = new Vector3(_hoodSign * verts[i].x, verts[i].y + HoodSeatY, _hoodSign * verts[i].z);
                float dl = (v.x - tipL.x) * (v.x - tipL.x) + (v.z - tipL.z) * (v.z - tipL.z);
                float dr = (v.x - tipR.x) * (v.x - tipR.x) + (v.z - tipR.z) * (v.z - tipR.z);
                if (v.x < 0f && dl <= r2 && v.y > bestL.y) bestL = v;
                if (v.x > 0f && dr <= r2 && v.y > bestR.y) bestR = v;
            }
            tipL = bestL;
            tipR = bestR;
        }
        else if (ClawTipMode == 2)
        {
            // Mode 2 takes the highest vertex at or beyond 90% of the start's x on that side; a
            // start at x -18 admits vertices at x -16.2 or further out.
            float limL = tipL.x * 0.9f;
            float limR = tipR.x * 0.9f;
            var bestL = tipL;
            var bestR = tipR;
            for (int i = 0; i < verts.Length; i++)
            {
                var v = new Vector3(_hoodSign * verts[i].x, verts[i].y + HoodSeatY, _hoodSign * verts[i].z);
                if (v.x < 0f && v.x <= limL && v.y > bestL.y) bestL = v;
                if (v.x > 0f && v.x >= limR && v.y > bestR.y) bestR = v;
            }
            tipL = bestL;
            tipR = bestR;
        }

        // The x offset is mirrored for the left tip, so a positive ClawTipOffset.x moves both tips
        // outward.
        left = tipL + new Vector3(-ClawTipOffset.x, ClawTipOffset.y, ClawTipOffset.z);
        right = tipR + ClawTipOffset;
        MelonLogger.Msg("[TripodBuilder] claw tips (mode " + ClawTipMode + "): " + left + " / " + right);
        return true;
    }

    /// <summary>
    /// Walks the arm that holds <paramref name="outer"/> and returns the point
    /// on it farthest (along the surface) from the point nearest the hood centre.
    /// </summary>
    private static bool ArmEnd(TripodParts p, Vector3 outer, out Vector3 end)
    {
        end = outer;
        try
        {
            // The ray-cast arrays hold the hood in pivot space, the same space as outer and
            // HoodBounds.
            EnsureRayData(p);
            float[] vert = _rtV;
            int[] tris = _rtT;
            int count = vert.Length / 3;

            // weld corners that share a position
            var lookup = new Dictionary<long, int>();
            var remap = new int[count];
            var pos = new List<float>();
            for (int i = 0; i < count; i++)
            {
                // Positions are rounded to 1/200 m and hashed so corners split across UV or normal
                // seams become one graph node; x 1.2345 becomes 247.
                long kx = (long)Mathf.Round(vert[i * 3] * 200f);
                long ky = (long)Mathf.Round(vert[i * 3 + 1] * 200f);
                long kz = (long)Mathf.Round(vert[i * 3 + 2] * 200f);
                long key = kx * 73856093L ^ ky * 19349663L ^ kz * 83492791L;
                if (!lookup.TryGetValue(key, out int id))
                {
                    id = pos.Count / 3;
                    lookup[key] = id;
                    pos.Add(vert[i * 3]);
                    pos.Add(vert[i * 3 + 1]);
                    pos.Add(vert[i * 3 + 2]);
                }
                remap[i] = id;
            }
            int n = pos.Count / 3;
            var adj = new List<int>[n];
            for (int i = 0; i < n; i++) adj[i] = new List<int>(6);
            // Each triangle links its three nodes both ways; repeated neighbours are harmless to
            // the walks below.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = remap[tris[t]], b = remap[tris[t + 1]], c = remap[tris[t + 2]];
                adj[a].Add(b); adj[a].Add(c);
                adj[b].Add(a); adj[b].Add(c);
                adj[c].Add(a); adj[c].Add(b);
            }

            // the welded vertex nearest the outer point
            int start = -1;
            float best = float.MaxValue;
            // The walk starts from the welded node closest to the given outer point.
            for (int i = 0; i < n; i++)
            {
                float dx = pos[i * 3] - outer.x, dy = pos[i * 3 + 1] - outer.y, dz = pos[i * 3 + 2] - outer.z;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 < best) { best = d2; start = i; }
            }
            if (start < 0) return false;

            // everything connected to it on the same side
            float side = outer.x >= 0f ? 1f : -1f;
            var inArm = new bool[n];
            var stack = new Stack<int>();
            stack.Push(start);
            inArm[start] = true;
            var arm = new List<int>();
            while (stack.Count > 0)
            {
                int v = stack.Pop();
                arm.Add(v);
                var nb = adj[v];
                for (int k = 0; k < nb.Count; k++)
                {
                    int w = nb[k];
                    if (!inArm[w] && pos[w * 3] * side >= 0.5f)
                    {
                        inArm[w] = true;
                        stack.Push(w);
                    }
                }
            }

            // the arm's root: its vertex nearest the hood centre
            var hb = p.HoodBounds;
            float cx = hb.center.x, cy = hb.center.y, cz = hb.center.z;
            int root = start;
            best = float.MaxValue;
            for (int i = 0; i < arm.Count; i++)
            {
                int v = arm[i];
                float dx = pos[v * 3] - cx, dy = pos[v * 3 + 1] - cy, dz = pos[v * 3 + 2] - cz;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 < best) { best = d2; root = v; }
            }

            // surface distances from the root (Dijkstra)
            var dist = new float[n];
            for (int i = 0; i < n; i++) dist[i] = float.MaxValue;
            dist[root] = 0f;
            var heapD = new List<float>();
            var heapI = new List<int>();
            HeapPush(heapD, heapI, 0f, root);
            while (heapD.Count > 0)
            {
                HeapPop(heapD, heapI, out float dv, out int v);
                if (dv > dist[v]) continue;
                var nb = adj[v];
                for (int k = 0; k < nb.Count; k++)
                {
                    int w = nb[k];
                    if (!inArm[w]) continue;
                    float ex = pos[w * 3] - pos[v * 3];
                    float ey = pos[w * 3 + 1] - pos[v * 3 + 1];
                    float ez = pos[w * 3 + 2] - pos[v * 3 + 2];
                    float nd = dv + Mathf.Sqrt(ex * ex + ey * ey + ez * ez);
                    if (nd < dist[w])
                    {
                        dist[w] = nd;
                        HeapPush(heapD, heapI, nd, w);
                    }
                }
            }

            // The end is the reachable arm node with the greatest surface distance from the root,
            // which favours the tip of a curled arm over points that are merely far in a straight
            // line.
            int far = -1;
            float farDist = -1f;
            for (int i = 0; i < arm.Count; i++)
            {
                int v = arm[i];
                if (dist[v] < float.MaxValue && dist[v] > farDist)
                {
                    farDist = dist[v];
                    far = v;
                }
            }
            if (far < 0) return false;
            end = V3(pos[far * 3], pos[far * 3 + 1], pos[far * 3 + 2]);
            MelonLogger.Msg("[TripodBuilder] arm end found " + farDist.ToString("F1") + " m along the arm.");
            return true;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[TripodBuilder] Arm end search failed: " + e.Message);
            return false;
        }
    }

    /// <summary>Min-heap push on parallel key/value lists.</summary>
    private static void HeapPush(List<float> d, List<int> id, float v, int i)
    {
        // Appends the pair, then sifts it up while it is smaller than its parent, keeping the two
        // lists swapped in step.
        d.Add(v);
        id.Add(i);
        int c = d.Count - 1;
        while (c > 0)
        {
            int parent = (c - 1) / 2;
            if (d[parent] <= d[c]) break;
            float tv = d[parent]; d[parent] = d[c]; d[c] = tv;
            int ti = id[parent]; id[parent] = id[c]; id[c] = ti;
            c = parent;
        }
    }

    /// <summary>Min-heap pop on parallel key/value lists.</summary>
    private static void HeapPop(List<float> d, List<int> id, out float v, out int i)
    {
        // Takes the root pair, moves the last pair to the top and sifts it down toward the smaller
        // child; callers must not pop an empty heap.
        v = d[0];
        i = id[0];
        int last = d.Count - 1;
        d[0] = d[last];
        id[0] = id[last];
        d.RemoveAt(last);
        id.RemoveAt(last);
        int c = 0;
        while (true)
        {
            int l = c * 2 + 1;
            int r = l + 1;
            int m = c;
            if (l < d.Count && d[l] < d[m]) m = l;
            if (r < d.Count && d[r] < d[m]) m = r;
            if (m == c) break;
            float tv = d[m]; d[m] = d[c]; d[c] = tv;
            int ti = id[m]; id[m] = id[c]; id[c] = ti;
            c = m;
        }
    }

    /// <summary>Everything the face layout depends on, as a cache key.</summary>
    private static string FaceKey(TripodParts p)
    {
        // Any change to these settings, the hood sign or the hood bounds gives a new key; floats
        // are formatted to four decimals, so changes below that share a key.
        var b = p.HoodBounds;
        return Layout + "|" + ClawTipMode + "|" + ClawTipOffset.ToString("F4") + "|"
            + ClawTipSearchRadius.ToString("F4") + "|" + EyeInset.ToString("F4") + "|"
            + EyeHeightFraction.ToString("F4") + "|" + _hoodSign + "|" + p.UsesCustomHood + "|"
            + b.center.ToString("F4") + "|" + b.size.ToString("F4");
    }

    private static bool TryCachedFace(TripodParts p)
    {
        // A layout found here is copied into the static face fields, which is all
        // ResolveFaceLayout needs.
        if (p.Hood == null) return false;
        string key = FaceKey(p);
        for (int i = 0; i < _faceCache.Count; i++)
        {
            var c = _faceCache[i];
            if (ReferenceEquals(c.Hood, p.Hood) && c.Key == key)
            {
                _eyePos = c.Eye;
                _cheekL = c.CheekL;
                _cheekR = c.CheekR;
                _nozzleL = c.NozzleL;
                _nozzleR = c.NozzleR;
                return true;
            }
        }
        return false;
    }

    private static void StoreCachedFace(TripodParts p)
    {
        // Stores the current static face fields under this hood and key.
        if (p.Hood == null) return;
        _faceCache.Add(new FaceCache
        {
            Hood = p.Hood, Key = FaceKey(p), Eye = _eyePos,
            CheekL = _cheekL, CheekR = _cheekR, NozzleL = _nozzleL, NozzleR = _nozzleR
        });
    }

    /// <summary>Places the eye, cheeks and nozzles (pivot space) for the current hood.</summary>
    private static void ResolveFaceLayout(TripodParts p)
    {
        var b = p.HoodBounds;
        if (Layout == FaceLayout.SpecNumbers)
        {
            // SpecNumbers uses fixed pivot-space positions and neither probes the mesh nor touches
            // the cache.
            _eyePos = new Vector3(0f, 0f, 9.2f);
            _cheekL = new Vector3(-4.5f, -1.7f, 8.2f);
            _cheekR = new Vector3(4.5f, -1.7f, 8.2f);
            _nozzleL = new Vector3(-6.8f, -11.3f, 7.6f);
            _nozzleR = new Vector3(6.8f, -11.3f, 7.6f);
        }
        else if (!TryCachedFace(p))
        {
            // With a hood 30 m wide: cheekX = clamp(3.54, 1.5, 8) = 3.54 and nozzleX = clamp(5.4,
            // 2, 12) = 5.4; the eye sits EyeHeightFraction of the height up and the cheeks 7% of
            // the height below it.
            float w = b.size.x;
            float h = b.size.y;
            float eyeY = b.min.y + EyeHeightFraction * h;
            float cheekX = Mathf.Clamp(0.118f * w, 1.5f, 8f);
            float cheekY = eyeY - 0.07f * h;
            float nozzleX = Mathf.Clamp(0.18f * w, 2f, 12f);
            float nozzleY = b.min.y + 2.2f;
            _eyePos = SurfacePoint(p, 0f, eyeY, EyeInset);
            _cheekL = SurfacePoint(p, -cheekX, cheekY, 0.25f);
            _cheekR = SurfacePoint(p, cheekX, cheekY, 0.25f);
            _nozzleL = SurfacePoint(p, -nozzleX, nozzleY, 0.2f);
            _nozzleR = SurfacePoint(p, nozzleX, nozzleY, 0.2f);
            // On a custom hood the nozzles move to the claw tips found on its own arms when they
            // can be found.
            if (p.UsesCustomHood && FindClawTips(p, out var tipL, out var tipR))
            {
                _nozzleL = tipL;
                _nozzleR = tipR;
            }
            StoreCachedFace(p);
        }
        MelonLogger.Msg("[TripodBuilder] face layout " + Layout + ": eye " + _eyePos
            + ", cheeks " + _cheekL + " / " + _cheekR
            + ", nozzles " + _nozzleL + " / " + _nozzleR);
    }

    /// <summary>Eye socket, lens, eye spotlight, cheek optics and arm emitters.</summary>
    private static void BuildFace(TripodParts p)
    {
        // Must run before the emitters and sockets below, which read the fields it sets.
        ResolveFaceLayout(p);
        var socket = new GameObject("MainEyeSocket");
        socket.transform.SetParent(p.HoodPivot, false);
        socket.transform.localPosition = _eyePos;
        p.MainEyeSocket = socket.transform;

        var spotScene = p.UsesCustomHood ? AssetLoader.LoadObjInHoodSpace("TripodSpotlight.obj") : null;
        // The head-cut eye needs the spotlight model, a lit hood texture and UseModelEye;
        // TripodEye.obj is preferred as the lens reference, else the spotlight model itself.
        var modelEye = spotScene != null && p.HoodIsBlenderLook && UseModelEye
            ? (AssetLoader.LoadObjInHoodSpace("TripodEye.obj") ?? spotScene) : null;
        var eyeMesh = modelEye != null ? GetModelEyeMesh(p, modelEye) : null;

        if (eyeMesh != null)
        {
            // The eye cut out of the head itself, in the head's own texture.
            var lensGo = new GameObject("EyeLens");
            lensGo.transform.SetParent(p.MainHood, false);
            // Moved ModelEyeOffset metres along the lens's facing in MainHood space, so it draws
            // in front of the head faces it was copied from.
            lensGo.transform.localPosition = LensOutward(eyeMesh, p.Hood.Bounds.center) * ModelEyeOffset;
            var mat = AssetLoader.CreateSolidMaterial(p.HoodTexture, Color.white, "Tripod_ModelEye");
            if (mat != null)
            {
                // A Sprites fallback gets queue 2904, one after the hood's 2903, so it draws after
                // the hood.
                if (IsSpritesMaterial(mat)) mat.renderQueue = 2904;
                mat.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            }
            p.EyeLens = AddMesh(lensGo, eyeMesh, mat);
            p.EyeLensIsModel = true;
            if (!IsSpritesMaterial(mat) && !Main.QuestMode)
            {
                var fogGo = new GameObject("FogClear");
                fogGo.transform.SetParent(lensGo.transform, false);
                var fog = AssetLoader.CreateSafeMaterial(p.HoodTexture, Color.white, "Tripod_ModelEyeFogClear");
                if (fog != null)
                {
                    fog.renderQueue = 2904;
                    fog.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                    p.EyeLensFogClear = AddMesh(fogGo, eyeMesh, fog);
                }
            }
            // The lens centre comes from the spotlight model's bounds, mirrored and lowered into
            // pivot space; AttachHitboxes places the eye hitbox from it.
            var ec = spotScene.bounds.center;
            p.EyeLensCentre = new Vector3(_hoodSign * ec.x, ec.y + HoodSeatY, _hoodSign * ec.z);
        }
        else if (spotScene != null)
        {
            // The separate spotlight model.
            var lensGo = new GameObject("EyeLens");
            lensGo.transform.SetParent(p.MainHood, false);
            // Falls back to the pivot origin as head centre when no hood data is present.
            lensGo.transform.localPosition = LensOutward(spotScene,
                p.Hood != null ? p.Hood.Bounds.center : Vector3.zero) * LensForwardOffset;
            var mat = GetSpotlightMaterial();
            p.EyeLens = AddMesh(lensGo, spotScene, mat);
            p.EyeLensIsModel = true;
            if (!IsSpritesMaterial(mat) && !Main.QuestMode)
            {
                var fogGo = new GameObject("FogClear");
                fogGo.transform.SetParent(lensGo.transform, false);
                var fog = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_SpotlightFogClear");
                if (fog != null)
                {
                    fog.renderQueue = 2904;
                    fog.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                    p.EyeLensFogClear = AddMesh(fogGo, spotScene, fog);
                }
            }
            var sc = spotScene.bounds.center;
            p.EyeLensCentre = new Vector3(_hoodSign * sc.x, sc.y + HoodSeatY, _hoodSign * sc.z);
        }
        else
        {
            // Procedural ball on the socket.
            var lensGo = new GameObject("EyeLens");
            // The procedural ball hangs on the socket itself, so its centre is the eye position.
            lensGo.transform.SetParent(socket.transform, false);
            p.EyeLens = AddMesh(lensGo, GetBallMesh("eye", 1.25f, Color.white, 0f), GetMaterial(MatKind.Eye));
            p.EyeLensCentre = _eyePos;
        }

        var spotGo = new GameObject("EyeSpot");
        spotGo.transform.SetParent(socket.transform, false);
        // Pitched 6° about x, which tips the beam's forward axis slightly downward.
        spotGo.transform.localRotation = Quaternion.Euler(6f, 0f, 0f);
        var spot = spotGo.AddComponent<Light>();
        spot.type = LightType.Spot;
        spot.color = new Color(1f, 0.97f, 0.9f);
        spot.range = 450f;
        spot.spotAngle = 32f;
        spot.intensity = 7f;
        spot.shadows = LightShadows.None;
        p.EyeSpot = spot;

        // Cheek renderers are null unless CheekBallsEnabled is on.
        p.LeftCheekOptic = MakeCheek(p, "LeftCheekOptic", _cheekL, out p.LeftCheekRenderer);
        p.RightCheekOptic = MakeCheek(p, "RightCheekOptic", _cheekR, out p.RightCheekRenderer);
        p.LeftArmEmitter = MakeEmitter(p, "LeftArmEmitter", _nozzleL);
        p.RightArmEmitter = MakeEmitter(p, "RightArmEmitter", _nozzleR);
    }

    /// <summary>Spotlight lens material: a pale warm white.</summary>
    private static Material _spotlightMat;
    private static Material GetSpotlightMaterial()
    {
        if (_spotlightMat != null) return _spotlightMat;
        var m = AssetLoader.CreateSolidMaterial(null, new Color(0.80f, 0.77f, 0.66f), "Tripod_Spotlight");
        if (m != null)
        {
            // A Sprites fallback is moved to queue 2907, the eye material's queue.
            if (m.shader != null && m.shader.name.StartsWith("Sprites", StringComparison.Ordinal)) m.renderQueue = 2907;
            m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        }
        _spotlightMat = m;
        return m;
    }

    /// <summary>
    /// The direction a lens mesh faces: its summed face normal when the faces
    /// mostly agree, turned away from the head centre; otherwise the
    /// direction from the head centre to the lens.
    /// </summary>
    private static Vector3 LensOutward(Mesh lens, Vector3 headCentre)
    {
        // Default direction: from head centre to the lens centre, or +z when the two coincide.
        var outward = lens.bounds.center - headCentre;
        outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.forward;
        try
        {
            Vector3[] verts = lens.vertices;
            int[] tris = lens.triangles;
            var sum = Vector3.zero;
            float area = 0f;
            // Sums the unnormalised face normals (cross products) and their lengths; when the sum
            // keeps more than 30% of the total the faces mostly agree, as for a flat disc (ratio
            // 1), while a closed ball gives nearly 0 and keeps the default.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var cross = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                sum += cross;
                area += cross.magnitude;
            }
            if (area > 1e-6f && sum.magnitude > 0.3f * area)
            {
                var dir = sum.normalized;
                // The averaged normal is flipped if needed so it points away from the head centre.
                return Vector3.Dot(dir, outward) >= 0f ? dir : -dir;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[TripodBuilder] lens direction: " + e.Message);
        }
        return outward;
    }

    /// <summary>
    /// Per baked head id: built eye meshes here, and heads where the search failed in the set
    /// below, so a failed search is not repeated.
    /// </summary>
    private static readonly Dictionary<int, Mesh> _modelEyeCache = new Dictionary<int, Mesh>();
    private static readonly HashSet<int> _modelEyeMissing = new HashSet<int>();

    /// <summary>
    /// The head's own faces that coincide with the lens model, as a separate
    /// mesh with the head's UVs. Null when too few are found; cached per head.
    /// </summary>
    private static Mesh GetModelEyeMesh(TripodParts p, Mesh lens)
    {
        if (p.Hood == null || p.Hood.Baked == null || p.Hood.Verts == null || p.Hood.Tris == null)
            return null;
        int key = p.Hood.Baked.GetInstanceID();
        if (_modelEyeCache.TryGetValue(key, out var cached) && cached != null) return cached;
        if (_modelEyeMissing.Contains(key)) return null;
        Mesh result = null;
        try
        {
            Vector3[] lensVerts = lens.vertices;
            // Lens vertices are bucketed into 5 cm grid cells so each head vertex only checks
            // nearby lens vertices.
            var cells = new Dictionary<long, List<Vector3>>();
            for (int i = 0; i < lensVerts.Length; i++)
            {
                long k = CellKey(lensVerts[i], 0.05f, 0, 0, 0);
                if (!cells.TryGetValue(k, out var cellList))
                {
                    cellList = new List<Vector3>();
                    cells[k] = cellList;
                }
                cellList.Add(lensVerts[i]);
            }
            var box = lens.bounds;
            // Head vertices outside the lens bounds, grown by 0.2 m, are rejected before any cell
            // lookup.
            box.Expand(0.2f);
            var verts = p.Hood.Verts;
            var tris = p.Hood.Tris;
            var onLens = new bool[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var v = verts[i];
                if (!box.Contains(v)) continue;
                // Searches the 27 cells around the vertex, since a matching lens vertex may sit
                // just across a cell border.
                for (int dx = -1; dx <= 1 && !onLens[i]; dx++)
                    for (int dy = -1; dy <= 1 && !onLens[i]; dy++)
                        for (int dz = -1; dz <= 1 && !onLens[i]; dz++)
                        {
                            if (!cells.TryGetValue(CellKey(v, 0.05f, dx, dy, dz), out var near)) continue;
                            for (int j = 0; j < near.Count; j++)
                            {
                                // A head vertex counts as on the lens when some lens vertex lies
                                // within about 0.7 mm (squared distance 4.9e-7).
                                if ((near[j] - v).sqrMagnitude < 4.9e-7f)
                                {
                                    onLens[i] = true;
                                    break;
                                }
                            }
                        }
            }
            Vector2[] uv = p.Hood.Baked.uv;
            Vector3[] normals = p.Hood.Baked.normals;
            bool hasUv = uv != null && uv.Length == verts.Length;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            var remap = new Dictionary<int, int>();
            var outV = new List<Vector3>();
            var outUV = new List<Vector2>();
            var outN = new List<Vector3>();
            var outT = new List<int>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                // Only triangles whose three corners all lie on the lens are copied, with indices
                // remapped into the new mesh.
                if (!onLens[tris[t]] || !onLens[tris[t + 1]] || !onLens[tris[t + 2]]) continue;
                for (int k = 0; k < 3; k++)
                {
                    int src = tris[t + k];
                    if (!remap.TryGetValue(src, out int idx))
                    {
                        idx = outV.Count;
                        remap[src] = idx;
                        outV.Add(verts[src]);
                        outUV.Add(hasUv ? uv[src] : Vector2.zero);
                        outN.Add(hasNormals ? normals[src] : Vector3.up);
                    }
                    outT.Add(idx);
                }
            }
            // At least 120 indices (40 triangles) and head UVs are required; otherwise null is
            // returned and the separate lens model is used.
            if (outT.Count >= 120 && hasUv)
            {
                var m = new Mesh();
                m.name = "TripodModelEye";
                // More than 65000 vertices would overflow 16-bit indices.
                if (outV.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.vertices = outV.ToArray();
                m.uv = outUV.ToArray();
                m.normals = outN.ToArray();
                var cols = new Color32[outV.Count];
                for (int i = 0; i < cols.Length; i++) cols[i] = new Color32(255, 255, 255, 255);
                m.colors32 = cols;
                m.triangles = outT.ToArray();
                m.RecalculateBounds();
                m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                result = m;
            }
            MelonLogger.Msg("[TripodBuilder] Model eye: " + (outT.Count / 3) + " faces of the head"
                + (result != null ? "" : " (too few: using the separate lens)") + ".");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[TripodBuilder] Model eye failed, using the separate lens: " + e.Message);
            result = null;
        }
        if (result != null) _modelEyeCache[key] = result;
        else _modelEyeMissing.Add(key);
        return result;
    }

    /// <summary>Grid cell key of a point, offset by (dx, dy, dz) cells.</summary>
    private static long CellKey(Vector3 v, float cell, int dx, int dy, int dz)
    {
        // The 2^20 bias keeps cell indices below 2^20 in magnitude non-negative in 21 bits; at 5
        // cm cells, x = -1 m is cell -20 and is stored as 1048556.
        long x = Mathf.FloorToInt(v.x / cell) + dx + 1048576;
        long y = Mathf.FloorToInt(v.y / cell) + dy + 1048576;
        long z = Mathf.FloorToInt(v.z / cell) + dz + 1048576;
        return x << 42 | y << 21 | z;
    }

    private static Transform MakeCheek(TripodParts p, string name, Vector3 pos, out Renderer renderer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(p.HoodPivot, false);
        go.transform.localPosition = pos;
        // The renderer output is null when cheek balls are off, and the optic is then an empty
        // transform.
        renderer = CheekBallsEnabled
            ? AddMesh(go, GetBallMesh("cheek", 0.65f, new Color(0.2f, 0.78f, 1f), 0f), GetMaterial(MatKind.Eye))
            : null;
        return go.transform;
    }

    private static Transform MakeEmitter(TripodParts p, string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(p.HoodPivot, false);
        go.transform.localPosition = pos;
        // Pitched 35° about x, tilting the emitter's forward axis downward.
        go.transform.localRotation = Quaternion.Euler(35f, 0f, 0f);
        var glowGo = new GameObject("NozzleGlow");
        glowGo.transform.SetParent(go.transform, false);
        var glow = AddMesh(glowGo, GetBallMesh("nozzle", 0.45f, new Color(0.35f, 0.95f, 1f), 0f), GetMaterial(MatKind.Eye));
        if (glow != null)
        {
            // The glow starts hidden and is listed in NozzleGlows for whatever code shows it.
            glow.enabled = false;
            p.NozzleGlows.Add(glow);
        }
        return go.transform;
    }

    // ----- hood lights ------------------------------------------------------

    // Cached hood faces for the ray casts, rebuilt whenever the geometry or
    // the hood sign changes.
    private static float[] _rtV;
    /// <summary>
    /// _rtV holds pivot-space x, y, z triples, _rtT is the hood's own triangle array, and _rtBox
    /// six floats per triangle (min and max in x, y and z); _rtKey says which hood and sign they
    /// were built for.
    /// </summary>
    private static int[] _rtT;
    private static float[] _rtBox;
    private static int _rtKey = -1;

    /// <summary>Builds the ray casts' hood faces in pivot space, and the per-triangle bounding boxes tested first.</summary>
    private static void EnsureRayData(TripodParts p)
    {
        Vector3[] verts = p.Hood.Verts;
        int[] tris = p.Hood.Tris;
        // Key from vertex count, index count and sign: 1000 vertices, 3000 indices and sign +1
        // give 34001.
        int key = verts.Length * 31 + tris.Length + (_hoodSign > 0f ? 1 : 0);
        if (_rtV != null && _rtKey == key) return;
        _rtKey = key;
        float hs = _hoodSign;
        float seat = HoodSeatY;
        _rtV = new float[verts.Length * 3];
        for (int i = 0; i < verts.Length; i++)
        {
            var v = verts[i];
            _rtV[i * 3] = hs * v.x;
            _rtV[i * 3 + 1] = v.y + seat;
            _rtV[i * 3 + 2] = hs * v.z;
        }
        // References the HoodData triangle array itself rather than a copy.
        _rtT = tris;
        int tc = tris.Length / 3;
        _rtBox = new float[tc * 6];
        // Per-triangle boxes let axis-aligned rays in RayHood reject most triangles with a few
        // comparisons.
        for (int t = 0; t < tc; t++)
        {
            int ia = tris[t * 3] * 3, ib = tris[t * 3 + 1] * 3, ic = tris[t * 3 + 2] * 3;
            for (int c = 0; c < 3; c++)
            {
                float a = _rtV[ia + c], b = _rtV[ib + c], d = _rtV[ic + c];
                _rtBox[t * 6 + c * 2] = Mathf.Min(a, Mathf.Min(b, d));
                _rtBox[t * 6 + c * 2 + 1] = Mathf.Max(a, Mathf.Max(b, d));
            }
        }
    }

    /// <summary>
    /// Nearest hit of a ray on the hood's faces (pivot space), with the face
    /// normal turned toward the ray. Returns false when the hood is missed.
    /// </summary>
    private static bool RayHood(TripodParts p, Vector3 origin, Vector3 dir,
        out Vector3 hit, out Vector3 normal)
    {
        hit = origin;
        // Outputs start as the origin and the reversed direction, and keep those values on a miss.
        normal = V3(-dir.x, -dir.y, -dir.z);   // default, overwritten on a hit

        EnsureRayData(p);
        // The faces are cached in flat arrays so the loop below touches no
        // IL2CPP objects.
        float[] vert = _rtV;
        int[] tris = _rtT;
        float[] box = _rtBox;

        float ox = origin.x, oy = origin.y, oz = origin.z;
        // The direction is normalised; a zero-length direction reports a miss.
        float dl = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y + dir.z * dir.z);
        if (dl < 1e-6f) return false;
        float dx = dir.x / dl, dy = dir.y / dl, dz = dir.z / dl;
        // Axis-aligned rays skip triangles whose box they cannot cross.
        bool parX = Mathf.Abs(dy) < 1e-4f && Mathf.Abs(dz) < 1e-4f;
        bool parY = Mathf.Abs(dx) < 1e-4f && Mathf.Abs(dz) < 1e-4f;
        bool parZ = Mathf.Abs(dx) < 1e-4f && Mathf.Abs(dy) < 1e-4f;

        float best = float.MaxValue;
        float bnx = 0f, bny = 0f, bnz = 0f;
        bool any = false;
        int count = tris.Length / 3;
        for (int t = 0; t < count; t++)
        {
            int b6 = t * 6;
            if (parX)
            {
                if (oy < box[b6 + 2] || oy > box[b6 + 3] || oz < box[b6 + 4] || oz > box[b6 + 5]) continue;
            }
            else if (parY)
            {
                if (ox < box[b6] || ox > box[b6 + 1] || oz < box[b6 + 4] || oz > box[b6 + 5]) continue;
            }
            else if (parZ)
            {
                if (ox < box[b6] || ox > box[b6 + 1] || oy < box[b6 + 2] || oy > box[b6 + 3]) continue;
            }

            int ai = tris[t * 3] * 3, bi = tris[t * 3 + 1] * 3, ci = tris[t * 3 + 2] * 3;
            float ax = vert[ai], ay = vert[ai + 1], az = vert[ai + 2];
            float bx = vert[bi] - ax, by = vert[bi + 1] - ay, bz = vert[bi + 2] - az;
            float cx = vert[ci] - ax, cy = vert[ci + 1] - ay, cz = vert[ci + 2] - az;
            // Möller-Trumbore from the origin
            float qx = dy * cz - dz * cy, qy = dz * cx - dx * cz, qz = dx * cy - dy * cx;
            float det = bx * qx + by * qy + bz * qz;
            if (det > -1e-7f && det < 1e-7f) continue;
            float inv = 1f / det;
            float tx = ox - ax, ty = oy - ay, tz = oz - az;
            float u = (tx * qx + ty * qy + tz * qz) * inv;
            if (u < 0f || u > 1f) continue;
            float rx = ty * bz - tz * by, ry = tz * bx - tx * bz, rz = tx * by - ty * bx;
            float v = (dx * rx + dy * ry + dz * rz) * inv;
            if (v < 0f || u + v > 1f) continue;
            float d = (cx * rx + cy * ry + cz * rz) * inv;
            if (d <= 0f || d >= best) continue;
            best = d;
            // facing the ray by convention
            float nx = by * cz - bz * cy, ny = bz * cx - bx * cz, nz = bx * cy - by * cx;
            float nl = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
            if (nl > 1e-9f) { nx /= nl; ny /= nl; nz /= nl; }
            // The normal is flipped to face against the ray, so it points back toward where the
            // ray came from.
            if (nx * dx + ny * dy + nz * dz > 0f) { nx = -nx; ny = -ny; nz = -nz; }
            bnx = nx; bny = ny; bnz = nz;
            any = true;
        }
        if (any)
        {
            hit = V3(ox + dx * best, oy + dy * best, oz + dz * best);
            normal = V3(bnx, bny, bnz);
        }
        return any;
    }

    private static Vector3 V3(float x, float y, float z)
    {
        Vector3 v;
        v.x = x; v.y = y; v.z = z;
        return v;
    }

    /// <summary>Material for hood lights, cached per kind and colour.</summary>
    private static Material GetLightMat(string kind, Color c, Texture2D tex, int queue)
    {
        // The key holds only kind and colour (two decimals); BuildHoodLights always pairs each
        // kind with one texture and one queue.
        string key = kind + ":" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2");
        if (_lightMats.TryGetValue(key, out var m) && m != null) return m;
        m = AssetLoader.CreateSafeMaterial(tex, c, "HoodLight_" + kind);
        if (m != null)
        {
            m.renderQueue = queue;
            m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        }
        // A null result is stored too, but the lookup above treats null as a miss, so creation is
        // retried next time.
        _lightMats[key] = m;
        return m;
    }

    /// <summary>Unit quad on the XY plane, 0..1 uvs.</summary>
    private static Mesh GetQuadMesh()
    {
        if (_quadMesh != null) return _quadMesh;
        var m = new Mesh();
        m.name = "HoodLightQuad";
        m.vertices = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
        };
        m.uv = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        m.colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
        // Two triangles over the four corners; colours are white so tint comes from the material.
        m.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateBounds();
        m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _quadMesh = m;
        return m;
    }

    private static Mesh _quadMesh;
    private static Mesh _cubeMesh;
    private static Texture2D _gridTex;
    private static Texture2D _haloTex;
    /// <summary>
    /// The last hood-light plan and the key it was made for, reused until the hood geometry or sign
    /// changes.
    /// </summary>
    private static List<LightSpec> _lightSpecs;
    private static int _lightSpecsKey = -1;
    private static readonly Dictionary<string, Material> _lightMats = new Dictionary<string, Material>();

    /// <summary>
    /// Geometry a light mesh is stamped from, keyed by the source mesh's
    /// instance id. The cached arrays are only read.
    /// </summary>
    private class MeshData
    {
        /// <summary>
        /// Cached vertex, UV and triangle arrays of a source mesh; UVs are replaced by zeros when
        /// missing or mismatched.
        /// </summary>
        public Vector3[] V;
        public Vector2[] UV;
        public int[] T;
    }
    private static readonly Dictionary<int, MeshData> _meshData = new Dictionary<int, MeshData>();

    /// <summary>One material's stamped lights in one facing bucket.</summary>
    private class LightBatch
    {
        /// <summary>
        /// Every stamp added to a batch shares this material; the lists grow as one merged mesh.
        /// </summary>
        public Material Mat;
        public List<Vector3> V = new List<Vector3>();
        public List<Color> C = new List<Color>();
        public List<Vector2> UV = new List<Vector2>();
        public List<int> T = new List<int>();
        public Vector3 NormalSum;   // summed stamped normals, to aim the batch
    }

    private enum HoodLightShape { Dot, Dash, Panel, Glow }

    private class LightSpec
    {
        /// <summary>
        /// One planned mark: where it sits on the hood (pivot space), which way it faces, its
        /// in-plane up direction, size, colour and whether it gets a halo.
        /// </summary>
        public HoodLightShape Shape;
        public Vector3 Pos;
        public Vector3 Normal;
        public Vector3 Tangent;
        public Vector3 Size;
        public Color Col;
        public bool Halo;
    }

    private static void AddToBatch(Dictionary<string, LightBatch> groups, string bucket, string kind,
        Color c, Texture2D tex, int queue, Mesh src, Vector3 pos, Quaternion rot, Vector3 scale,
        Vector3 normal)
    {
        if (src == null) return;
        var mat = GetLightMat(kind, c, tex, queue);
        // The batch key adds the facing bucket to kind and colour, so one material can appear in
        // several batches, one per direction the marks face.
        string key = bucket + "_" + kind + "_" + c.r.ToString("F2") + c.g.ToString("F2") + c.b.ToString("F2");
        if (!groups.TryGetValue(key, out var b))
        {
            b = new LightBatch { Mat = mat };
            groups[key] = b;
        }

        // Source geometry is read from the mesh once per instance id and reused for every later
        // stamp.
        if (!_meshData.TryGetValue(src.GetInstanceID(), out var md))
        {
            md = new MeshData { V = src.vertices, T = src.triangles, UV = src.uv };
            if (md.UV == null || md.UV.Length != md.V.Length) md.UV = new Vector2[md.V.Length];
            _meshData[src.GetInstanceID()] = md;
        }
        float qx = rot.x, qy = rot.y, qz = rot.z, qw = rot.w;
        // Rotation matrix expanded from the quaternion, so each vertex transform below is plain
        // arithmetic.
        float m00 = 1f - 2f * (qy * qy + qz * qz), m01 = 2f * (qx * qy - qz * qw), m02 = 2f * (qx * qz + qy * qw);
        float m10 = 2f * (qx * qy + qz * qw), m11 = 1f - 2f * (qx * qx + qz * qz), m12 = 2f * (qy * qz - qx * qw);
        float m20 = 2f * (qx * qz - qy * qw), m21 = 2f * (qy * qz + qx * qw), m22 = 1f - 2f * (qx * qx + qy * qy);
        float sx = scale.x, sy = scale.y, sz = scale.z;
        float px = pos.x, py = pos.y, pz = pos.z;
        int baseV = b.V.Count;
        var col = Color.white;   // the tint comes from the material
        for (int i = 0; i < md.V.Length; i++)
        {
            var v = md.V[i];
            // Each vertex is scaled, rotated, then moved to the mark's position.
            float x = v.x * sx, y = v.y * sy, z = v.z * sz;
            b.V.Add(V3(px + m00 * x + m01 * y + m02 * z, py + m10 * x + m11 * y + m12 * z, pz + m20 * x + m21 * y + m22 * z));
            b.C.Add(col);
            b.UV.Add(md.UV[i]);
        }
        // Source indices are offset by the batch's vertex count before this stamp, so they point
        // at the copies just added.
        for (int i = 0; i < md.T.Length; i++) b.T.Add(baseV + md.T[i]);
        // Summed normals later give each batch one average facing in HoodLight.LocalNormal.
        b.NormalSum += normal;
    }

    /// <summary>Unit cube, for the dash marks.</summary>
    private static Mesh GetCubeMesh()
    {
        if (_cubeMesh != null) return _cubeMesh;
        var v = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f),
            new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f),
            new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
        };
        var t = new int[]
        {
            0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4,
            3,7,6, 3,6,2, 0,4,7, 0,7,3, 1,2,6, 1,6,5
        };
        // White vertex colours, so the tint comes from the material.
        var c = new Color[8];
        for (int i = 0; i < 8; i++) c[i] = Color.white;
        var m = new Mesh();
        m.name = "HoodLightCube";
        m.vertices = v; m.colors = c; m.triangles = t;
        m.RecalculateBounds();
        m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _cubeMesh = m;
        return m;
    }

    /// <summary>Grid panel texture: thin lines over a dimmer fill, fading at the edges.</summary>
    private static Texture2D GetGridTexture()
    {
        if (_gridTex != null) return _gridTex;
        const int RES = 64;
        const int PERIOD = 8;
        const int LINE = 1;
        const float FALL = 4f;
        var tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
        var pix = new Color32[RES * RES];
        for (int y = 0; y < RES; y++)
        {
            for (int x = 0; x < RES; x++)
            {
                // With a period of 8 and a line width of 1, every eighth row and column is a
                // full-alpha line and the rest fill at 45%.
                bool isLine = (x % PERIOD) < LINE || (y % PERIOD) < LINE;
                float fx = Mathf.Min(x, (RES - 1) - x);
                float fy = Mathf.Min(y, (RES - 1) - y);
                // Alpha fades to zero over the 4 pixels nearest each edge; pixel (2, 30) is 2
                // pixels in, so its fade is 0.5.
                float fade = Mathf.Clamp01(Mathf.Min(fx, fy) / FALL);
                float a = (isLine ? 1.0f : 0.45f) * fade;
                byte b = (byte)Mathf.RoundToInt(a * 255f);
                pix[y * RES + x] = new Color32(b, b, b, b);
            }
        }
        tex.SetPixels32(pix);
        tex.Apply(false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _gridTex = tex;
        return tex;
    }

    /// <summary>Soft round glow texture.</summary>
    private static Texture2D GetHaloTexture()
    {
        if (_haloTex != null) return _haloTex;
        const int RES = 32;
        var tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
        var pix = new Color32[RES * RES];
        for (int y = 0; y < RES; y++)
        {
            for (int x = 0; x < RES; x++)
            {
                // Pixel centres mapped to -1..1; alpha is the square of (1 − radius) times 0.6, so
                // the centre is about 0.6 (byte 153) and the corners 0.
                float nx = ((x + 0.5f) / RES) * 2f - 1f;
                float ny = ((y + 0.5f) / RES) * 2f - 1f;
                float rr = Mathf.Sqrt(nx * nx + ny * ny);
                float a = Mathf.Clamp01(1f - rr);
                a = a * a * 0.6f;          // strength baked into the alpha
                byte b = (byte)Mathf.RoundToInt(a * 255f);   // white = full tint
                pix[y * RES + x] = new Color32(b, b, b, b);
            }
        }
        tex.SetPixels32(pix);
        tex.Apply(false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _haloTex = tex;
        return tex;
    }

    /// <summary>
    /// Plans the hood's glow marks by casting rays at the hood: a ring and
    /// readout bars around the eye, cheek dots, nose dots, side strips and
    /// panels, then the rear lights.
    /// </summary>
    private static List<LightSpec> PlanHoodLights(TripodParts p)
    {
        var list = new List<LightSpec>();
        var b = p.HoodBounds;
        var c = b.center;
        float w = b.size.x, h = b.size.y, d = b.size.z;
        // Mark sizes scale with hood width: s = clamp(w / 30, 0.5, 2), so a 45 m wide hood gives s
        // = 1.5.
        float s = Mathf.Clamp(w / 30f, 0.5f, 2f);

        var orange = new Color(1f, 0.42f, 0.12f) * 0.75f;
        var cyan   = new Color(0.72f, 0.86f, 1f) * 0.75f;
        var blue   = new Color(0.30f, 0.45f, 1f) * 0.70f;
        var violet = new Color(0.55f, 0.22f, 0.95f) * 0.60f;
        var pink   = new Color(1f, 0.78f, 0.82f) * 0.45f;
        var ember  = new Color(1f, 0.45f, 0.25f) * 0.50f;

        // eye anchor: the socket position, facing the hood normal when found
        var eye = _eyePos;
        Vector3 eyeN = Vector3.forward;
        // The eye's facing is taken from a ray fired backward from 25 m in front of the eye,
        // falling back to +z on a miss.
        if (RayHood(p, eye + Vector3.forward * 25f, Vector3.back, out _, out var eyeNormal))
            eyeN = eyeNormal;
        // nx and ny span the plane around the eye; nx falls back to +x when the eye faces straight
        // up or down.
        Vector3 nx = Vector3.Cross(eyeN, Vector3.up);
        if (nx.sqrMagnitude < 1e-4f) nx = Vector3.right;
        nx.Normalize();
        Vector3 ny = Vector3.Cross(nx, eyeN).normalized;

        // glow ring around the eye
        float ringR = 3.1f * s + 0.9f;
        for (int i = 0; i < 16; i++)
        {
            float ang = i / 16f * Mathf.PI * 2f;
            var rim = (nx * Mathf.Cos(ang) + ny * Mathf.Sin(ang)) * ringR;
            var tangent = (-nx * Mathf.Sin(ang) + ny * Mathf.Cos(ang)).normalized;
            if (!RayHood(p, eye + rim + eyeN * 15f, -eyeN, out var hit, out var normal)) continue;
            list.Add(new LightSpec
            { Shape = HoodLightShape.Dash, Pos = hit, Normal = normal, Tangent = tangent,
                Size = new Vector3(0.22f * s, 0.6f * s, 0.12f), Col = orange });
        }

        // readout bars around the eye
        var bar = new Color(0.25f, 1f, 0.45f) * 0.4f;
        float[,] barPos = {
            { -0.20f, -0.10f }, { -0.17f, -0.135f }, { 0.19f, -0.08f }, { 0.215f, -0.115f }, { 0.06f, -0.17f }
        };
        for (int i = 0; i < barPos.GetLength(0); i++)
        {
            // Bar positions are fractions of the hood width and height from the eye along nx and
            // ny.
            var wallPos = eye + nx * (barPos[i, 0] * w) + ny * (barPos[i, 1] * h);
            if (!RayHood(p, wallPos + eyeN * 25f, -eyeN, out var hit, out var normal)) continue;
            list.Add(new LightSpec
            { Shape = HoodLightShape.Dash, Pos = hit, Normal = normal, Tangent = nx,
                Size = new Vector3(0.16f * s, 0.9f * s, 0.1f), Col = bar });
        }

        // cheek dots on the underside, in pairs
        float[,] cheekDot = {
            { 0.12f, 0.30f }, { 0.24f, 0.08f }, { 0.08f, -0.12f }, { 0.30f, 0.22f }, { 0.18f, -0.28f }
        };
        for (int i = 0; i < cheekDot.GetLength(0); i++)
        {
            for (int xs = -1; xs <= 1; xs += 2)
            {
                for (int pair = 0; pair < 2; pair++)
                {
                    // Each dot has a partner 0.8·s m further out on the same side, and only the
                    // inner dot of a pair gets a halo.
                    float x = xs * cheekDot[i, 0] * w + pair * 0.8f * s * xs;
                    float z = c.z + cheekDot[i, 1] * d;
                    // Underside marks are found by firing upward from 20 m below the hood.
                    if (!RayHood(p, V3(x, b.min.y - 20f, z), Vector3.up, out var hit, out var normal)) continue;
                    list.Add(new LightSpec
                    { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal, Tangent = Vector3.forward,
                        Size = Vector3.one * 0.26f * s, Col = orange,
                        Halo = pair == 0 });
                }
            }
        }

        // nose dots
        for (int xs = -1; xs <= 1; xs += 2)
        {
            // One dot per side at 30% of the width out and 32% of the height up, found by firing
            // backward from in front of the hood.
            float x = xs * 0.30f * w;
            if (!RayHood(p, V3(x, b.min.y + 0.32f * h, b.max.z + 25f),
                         Vector3.back, out var hit, out var normal)) continue;
            list.Add(new LightSpec
            { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal, Tangent = Vector3.up,
                Size = Vector3.one * 0.55f * s, Col = cyan,
                Halo = true });
        }

        // side strips
        for (int xs = -1; xs <= 1; xs += 2)
        {
            for (int i = 0; i < 12; i++)
            {
                // Twelve dots per side from 8% of the depth behind the front to 20% of the depth
                // behind the centre, projected from 25 m out to the side.
                float z = Mathf.Lerp(b.max.z - 0.08f * d, c.z - 0.2f * d, i / 11f);
                var pos = V3(xs * (b.max.x + 25f), b.min.y + 0.2f * h, z);
                if (!RayHood(p, pos, V3(-xs, 0f, 0f), out var hit, out var normal)) continue;
                list.Add(new LightSpec
                { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal, Tangent = Vector3.forward,
                    Size = Vector3.one * 0.17f * s, Col = blue });
            }
        }

        // side panels
        float[,] sidePanels = { { 0.08f, 0.22f }, { -0.06f, 0.02f } };
        for (int xs = -1; xs <= 1; xs += 2)
        {
            for (int i = 0; i < sidePanels.GetLength(0); i++)
            {
                // Two violet panels per side, placed as fractions of height and depth around the
                // bounds centre.
                var pos = V3(xs * (b.max.x + 25f), c.y + sidePanels[i, 0] * h, c.z + sidePanels[i, 1] * d);
                if (!RayHood(p, pos, V3(-xs, 0f, 0f), out var hit, out var normal)) continue;
                list.Add(new LightSpec
                { Shape = HoodLightShape.Panel, Pos = hit, Normal = normal,
                    Tangent = Vector3.up, Size = new Vector3(2.6f * s, 2f * s, 1f), Col = violet });
            }
        }

        // top panels
        if (RayHood(p, V3(0f, b.max.y + 25f, c.z + 0.12f * d),
                    Vector3.down, out var h1, out var n1))
            list.Add(new LightSpec
            { Shape = HoodLightShape.Panel, Pos = h1, Normal = n1,
                Tangent = Vector3.forward, Size = new Vector3(4.5f * s, 3f * s, 1f), Col = pink });
        if (RayHood(p, V3(0.16f * w, b.max.y + 25f, c.z - 0.22f * d),
                    Vector3.down, out var h2, out var n2))
            list.Add(new LightSpec
            { Shape = HoodLightShape.Panel, Pos = h2, Normal = n2,
                Tangent = Vector3.forward, Size = new Vector3(3.6f * s, 2.2f * s, 1f), Col = ember });

        PlanRearLights(p, list, b, c, w, h, d, s);
        return list;
    }

    /// <summary>Plans the rear and underside lights and appends them to a plan's list.</summary>
    private static void PlanRearLights(TripodParts p, List<LightSpec> list, Bounds b,
        Vector3 c, float w, float h, float d, float s)
    {
        var violetCol = new Color(0.55f, 0.25f, 1f) * 0.55f;
        var pinkCol = new Color(1f, 0.3f, 0.75f) * 0.55f;
        var cyanCol = new Color(0.25f, 0.6f, 1f) * 0.75f;
        var whiteCol = new Color(0.92f, 0.94f, 1f) * 0.6f;
        var lineCol = new Color(0.3f, 0.55f, 1f) * 0.65f;
        var amberCol = new Color(1f, 0.68f, 0.3f) * 0.6f;

        // side glow strips, violet fading to pink toward the front
        for (int xs = -1; xs <= 1; xs += 2)
        {
            for (int i = 0; i < 14; i++)
            {
                float t = i / 13f;
                // Fourteen positions per side from near the rear to 25% of the depth ahead of
                // centre, each giving a glow quad and a dash at 1.2 times its colour.
                float z = Mathf.Lerp(b.min.z + 0.04f * d, c.z + 0.25f * d, t);
                var pos = V3(xs * (b.max.x + 25f), c.y - 0.05f * h, z);
                if (!RayHood(p, pos, V3(-xs, 0f, 0f), out var hit, out var normal)) continue;
                // Colour moves from violet at the rear to pink at the front along the strip.
                var col = Color.Lerp(violetCol, pinkCol, t);
                list.Add(new LightSpec { Shape = HoodLightShape.Glow, Pos = hit, Normal = normal,
                    Tangent = Vector3.forward, Size = new Vector3(1.2f * s, 3.2f * s, 1f), Col = col });
                list.Add(new LightSpec { Shape = HoodLightShape.Dash, Pos = hit, Normal = normal,
                    Tangent = Vector3.forward, Size = new Vector3(0.18f * s, 1.6f * s, 0.08f), Col = col * 1.2f });
            }
        }

        // underside rings
        for (int xs = -1; xs <= 1; xs += 2)
        {
            var pos = V3(xs * 0.17f * w, b.min.y - 25f, c.z - 0.25f * d);
            if (!RayHood(p, pos, Vector3.up, out var hit, out var normal)) continue;
            // Each ring's 18 dots are projected again from its own centre and normal.
            AddLightRing(p, list, hit, normal, 1.7f * s, 18, cyanCol, 0.17f * s);
        }

        // underside rows of white dots
        float[] rowX = { -0.07f, -0.03f, 0.03f, 0.07f };
        for (int i = 0; i < rowX.Length; i++)
        {
            for (int k = 0; k < 12; k++)
            {
                float z = Mathf.Lerp(b.min.z + 0.06f * d, c.z + 0.05f * d, k / 11f);
                var pos = V3(rowX[i] * w, b.min.y - 25f, z);
                if (!RayHood(p, pos, Vector3.up, out var hit, out var normal)) continue;
                list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal,
                    Tangent = Vector3.forward, Size = Vector3.one * 0.2f * s, Col = whiteCol });
            }
        }

        // underside lines of small blue dots
        for (int xs = -1; xs <= 1; xs += 2)
        {
            for (int i = 0; i < 16; i++)
            {
                float z = Mathf.Lerp(b.min.z + 0.08f * d, c.z + 0.1f * d, i / 15f);
                var pos = V3(xs * 0.11f * w, b.min.y - 25f, z);
                if (!RayHood(p, pos, Vector3.up, out var hit, out var normal)) continue;
                list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal,
                    Tangent = Vector3.forward, Size = Vector3.one * 0.12f * s, Col = lineCol });
            }
        }
        // A smaller ring of ten dots on each side, slightly ahead of centre.
        for (int xs = -1; xs <= 1; xs += 2)
        {
            var pos = V3(xs * 0.22f * w, b.min.y - 25f, c.z + 0.08f * d);
            if (!RayHood(p, pos, Vector3.up, out var hit, out var normal)) continue;
            AddLightRing(p, list, hit, normal, 0.9f * s, 10, cyanCol, 0.12f * s);
        }

        // amber dots under the belly, 2 x 2
        float[,] belly = { { -0.06f, 0.02f }, { 0.06f, 0.02f }, { -0.04f, 0.10f }, { 0.04f, 0.10f } };
        for (int i = 0; i < belly.GetLength(0); i++)
        {
            var pos = V3(belly[i, 0] * w, b.min.y - 25f, c.z + belly[i, 1] * d);
            if (!RayHood(p, pos, Vector3.up, out var hit, out var normal)) continue;
            list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal,
                Tangent = Vector3.forward, Size = Vector3.one * 0.22f * s, Col = amberCol,
                Halo = true });
        }
    }

    /// <summary>Dots on a small circle around <paramref name="centre"/>, each projected onto the hood.</summary>
    private static void AddLightRing(TripodParts p, List<LightSpec> list, Vector3 centre,
        Vector3 normal, float radius, int count, Color col, float dotSize)
    {
        // Builds a plane around the normal from its cross product with +z, or with +x when the
        // normal lies close to z.
        Vector3 nx = Vector3.Cross(normal, Vector3.forward);
        if (nx.sqrMagnitude < 1e-4f) nx = Vector3.Cross(normal, Vector3.right);
        nx.Normalize();
        Vector3 ny = Vector3.Cross(normal, nx).normalized;
        for (int i = 0; i < count; i++)
        {
            float ang = (float)i / count * Mathf.PI * 2f;
            Vector3 rim = (nx * Mathf.Cos(ang) + ny * Mathf.Sin(ang)) * radius;
            // Each rim point is re-projected from 10 m out along the normal, so the ring hugs a
            // curved surface; misses are left out.
            if (!RayHood(p, centre + rim + normal * 10f, -normal, out var hit, out var normal2)) continue;
            list.Add(new LightSpec { Shape = HoodLightShape.Dot, Pos = hit, Normal = normal2,
                Tangent = Vector3.forward, Size = V3(dotSize, dotSize, dotSize), Col = col });
        }
    }

    /// <summary>The axis direction a normal mostly faces, as a batch bucket name.</summary>
    private static string FacingBucket(Vector3 n)
    {
        float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
        // Ties go to x before y, and y before z; a normal (0.6, 0.6, 0.5) lands in "px".
        if (ax >= ay && ax >= az) return n.x >= 0f ? "px" : "nx";
        if (ay >= az) return n.y >= 0f ? "py" : "ny";
        return n.z >= 0f ? "pz" : "nz";
    }

    /// <summary>
    /// Stamps the planned hood lights into one mesh per material and facing
    /// bucket and hangs them under the hood pivot.
    /// </summary>
    private static void BuildHoodLights(TripodParts p)
    {
        // Needs the parsed hood geometry; without it no lights are built.
        if (p.Hood == null || p.Hood.Verts == null || p.Hood.Tris == null) return;
        try
        {
            // The plan only changes with the hood geometry or its sign.
            int key = p.Hood.Verts.Length * 31 + p.Hood.Tris.Length + (_hoodSign > 0f ? 1 : 0);
            if (_lightSpecs == null || _lightSpecsKey != key)
            {
                _lightSpecs = PlanHoodLights(p);
                _lightSpecsKey = key;
                MelonLogger.Msg("[TripodBuilder] Placed " + _lightSpecs.Count + " hood lights.");
            }
            var groups = new Dictionary<string, LightBatch>();
            for (int i = 0; i < _lightSpecs.Count; i++)
            {
                var l = _lightSpecs[i];
                // Brightness scales the planned colour and alpha is reset to 1.
                var c = l.Col * HoodLightBrightness; c.a = 1f;
                // Marks face along their normal with their tangent as up; a near-zero tangent
                // falls back to world up.
                var rot = Quaternion.LookRotation(l.Normal, l.Tangent.sqrMagnitude > 1e-4f ? l.Tangent : Vector3.up);
                // Lifted 6 cm off the surface so the mark is not buried in the hull; halos sit at
                // 12 cm, in front of the mark.
                var pos = l.Pos + l.Normal * 0.06f;
                string bucket = FacingBucket(l.Normal);
                switch (l.Shape)
                {
                    case HoodLightShape.Panel:
                        AddToBatch(groups, bucket, "panel", c, GetGridTexture(), 2904, GetQuadMesh(), pos, rot,
                            new Vector3(l.Size.x, l.Size.y, 1f), l.Normal);
                        break;
                    case HoodLightShape.Glow:
                        AddToBatch(groups, bucket, "glow", c, GetHaloTexture(), 2906, GetQuadMesh(), pos, rot,
                            new Vector3(l.Size.x, l.Size.y, 1f), l.Normal);
                        break;
                    case HoodLightShape.Dash:
                        AddToBatch(groups, bucket, "solid", c, null, 2905, GetCubeMesh(), pos, rot, l.Size, l.Normal);
                        break;
                    default:
                        AddToBatch(groups, bucket, "solid", c, null, 2905, GetBallMesh("hoodlight", 1f,
                            Color.white, 0f), pos, rot, l.Size, l.Normal);
                        break;
                }
                if (l.Halo)
                {
                    // Halo size is 4.5 times the mark's larger side; a 0.26 m dot gets a 1.17 m
                    // halo at 45% of its colour.
                    float hs = Mathf.Max(l.Size.x, l.Size.y) * 4.5f;
                    var hc = c * 0.45f; hc.a = 1f;
                    AddToBatch(groups, bucket, "halo", hc, GetHaloTexture(), 2906, GetQuadMesh(), l.Pos + l.Normal * 0.12f,
                        Quaternion.LookRotation(l.Normal), new Vector3(hs, hs, 1f), l.Normal);
                }
            }
            var group = new GameObject("HoodLights");
            group.transform.SetParent(p.HoodPivot, false);
            foreach (var kvp in groups)
            {
                var kind = kvp.Key;
                var b = kvp.Value;
                var go = new GameObject("HoodLights_" + kind);
                go.transform.SetParent(group.transform, false);
                var m = new Mesh();
                m.name = "HoodLights_" + kind;
                // More than 65000 stamped vertices would overflow 16-bit indices.
                if (b.V.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.vertices = b.V.ToArray();
                m.colors = b.C.ToArray();
                m.uv = b.UV.ToArray();
                m.triangles = b.T.ToArray();
                m.RecalculateBounds();
                // These merged meshes belong to this pod alone and are listed in OwnedMeshes
                // rather than cached.
                p.OwnedMeshes.Add(m);
                var r = AddMesh(go, m, b.Mat);
                // The batch's averaged normal is stored with its renderer, falling back to up when
                // the normals cancel out.
                Vector3 n = b.NormalSum.sqrMagnitude > 1e-6f ? b.NormalSum.normalized : Vector3.up;
                p.HoodLights.Add(new HoodLight { R = r, LocalNormal = n });
            }
        }
        catch (Exception e)
        {
            // A failure here only loses the hood lights; the rest of the pod is still built.
            MelonLogger.Warning("[TripodBuilder] Hood lights failed: " + e.Message);
        }
    }

    // ----- alien arm --------------------------------------------------------

    private static Mesh _armUpper;
    private static Mesh _armFore;
    private static Mesh _armHand;
    private static Mesh _armFinger;
    private static Material _armMatHidden;
    private static Material _armMatShown;

    /// <summary>
    /// A three-fingered arm under the hood's belly, posed by
    /// <see cref="AnimateAlienArm"/>. Null on failure.
    /// </summary>
    public static GameObject BuildAlienArm(TripodParts p)
    {
        try
        {
            var b = p.HoodBounds;
            // Default root: on the hood's bottom, 28% of the depth ahead of centre, facing down;
            // the ray below replaces it with the real surface point and normal.
            var root = new Vector3(0f, b.min.y, b.center.z + b.size.z * 0.28f);
            var normal = Vector3.down;
            if (p.Hood != null && RayHood(p, new Vector3(0f, b.min.y - 25f, b.center.z + b.size.z * 0.28f),
                    Vector3.up, out var hit, out var hitNormal))
            {
                root = hit;
                normal = hitNormal;
            }
            // The arm reaches along the surface normal tilted toward +z by 0.6 before normalising.
            var reach = (normal + Vector3.forward * 0.6f).normalized;

            // Segment meshes are built once and shared by all arms.
            if (_armUpper == null)
            {
                var col = new Color(0.34f, 0.3f, 0.26f);
                _armUpper = ArmSegment(7f, 0.36f, 0.24f, col, "AlienArmUpper");
                _armFore = ArmSegment(6f, 0.25f, 0.17f, col, "AlienArmFore");
                _armHand = ArmSegment(1.3f, 0.3f, 0.22f, col, "AlienArmHand");
                _armFinger = ArmSegment(3.2f, 0.12f, 0.025f, col, "AlienArmFinger");
            }
            if (_armMatHidden == null)
            {
                var m = AssetLoader.CreateSolidMaterial(null, new Color(0.34f, 0.3f, 0.26f) * 0.8f, "AlienArm");
                // With a real solid material, hidden and shown are the same material; only with a
                // Sprites fallback do they differ, at queues 2899 and 2907.
                if (m != null && !IsSpritesMaterial(m))
                {
                    m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                    _armMatHidden = m;
                    _armMatShown = m;
                }
                else
                {
                    _armMatHidden = AssetLoader.CreateSafeMaterial(null, Color.white, "AlienArm_Hidden");
                    if (_armMatHidden != null)
                    {
                        _armMatHidden.renderQueue = 2899;
                        _armMatHidden.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                    }
                    _armMatShown = AssetLoader.CreateSafeMaterial(null, Color.white, "AlienArm");
                    if (_armMatShown != null)
                    {
                        _armMatShown.renderQueue = 2907;
                        _armMatShown.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                    }
                }
            }

            var arm = new GameObject("AlienArm");
            arm.transform.SetParent(p.HoodPivot, false);
            // The arm's +z points along the reach direction.
            arm.transform.localRotation = Quaternion.LookRotation(reach, Vector3.forward);
            var upper = ArmPart("Upper", arm.transform, _armUpper, Vector3.zero);
            // Each segment starts at the end of its parent: the forearm at 7 m (upper length) and
            // the hand at 6 m (forearm length).
            var fore = ArmPart("Fore", upper, _armFore, new Vector3(0f, 0f, 7f));
            var hand = ArmPart("Hand", fore, _armHand, new Vector3(0f, 0f, 6f));
            // Three fingers spread 0.22 m apart near the end of the 1.3 m hand, yawed -22°, 0° and
            // +22°.
            for (int i = 0; i < 3; i++)
                ArmPart("Finger" + i, hand, _armFinger, new Vector3((i - 1) * 0.22f, 0f, 1.25f)).localRotation =
                    Quaternion.Euler(0f, (i - 1) * 22f, 0f);
            // The root is placed last, after the whole chain exists.
            arm.transform.localPosition = root;
            return arm;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[TripodBuilder] Alien arm failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Poses the alien arm <paramref name="t"/> seconds into its appearance:
    /// it slides out, twitches, then reaches and curls its fingers.
    /// </summary>
    public static void AnimateAlienArm(GameObject arm, float t)
    {
        // Negative times leave the arm untouched; each call sets the pose from t alone, so frames
        // can be skipped or repeated.
        if (arm == null || t < 0f) return;
        var root = arm.transform;
        // Parts are found by the names BuildAlienArm gives them; a missing forearm or hand skips
        // just those parts.
        var upper = root.Find("Upper");
        if (upper == null) return;
        var fore = upper.Find("Fore");
        var hand = fore != null ? fore.Find("Hand") : null;

        // Smoothstep over the first 3 s: at t 1.5 the eased value is 0.5, so the upper arm is 7.25
        // m back from its root, and it reaches 0 at t 3.
        float rise = Mathf.Clamp01(t / 3f);
        rise = rise * rise * (3f - 2f * rise);
        upper.localPosition = new Vector3(0f, 0f, -14.5f * (1f - rise));
        // Switches from the hidden to the shown material after 3.2 s.
        SetArmMaterial(root, t > 3.2f ? _armMatShown : _armMatHidden);

        // Twitching runs between 2.5 and 8 s, with amplitude fading linearly from full at 2.5 s to
        // none at 8 s.
        float twitch = t > 2.5f && t < 8f
            ? Mathf.Sin(t * 11f) * Mathf.Sin(t * 3.7f) * (1f - Mathf.Clamp01((t - 2.5f) / 5.5f))
            : 0f;
        // Reaching eases in from 4 to 8 s; at t 6 the eased value is 0.5, so the upper arm pitches
        // 20° plus twitch.
        float reach = Mathf.Clamp01((t - 4f) / 4f);
        reach = reach * reach * (3f - 2f * reach);
        upper.localRotation = Quaternion.Euler(Mathf.Lerp(5f, 35f, reach) + twitch * 4f, twitch * 3f, 0f);
        if (fore != null)
            fore.localRotation = Quaternion.Euler(Mathf.Lerp(10f, 55f, reach) + twitch * 8f, 0f, 0f);
        if (hand != null)
        {
            hand.localRotation = Quaternion.Euler(Mathf.Lerp(8f, 40f, reach) - twitch * 10f, 0f, 0f);
            for (int i = 0; i < 3; i++)
            {
                var finger = hand.Find("Finger" + i);
                if (finger == null) continue;
                // The middle finger twitches one way and the outer two the opposite way at 70%
                // strength.
                float curl = Mathf.Lerp(5f, 38f, reach) + twitch * 18f * (i == 1 ? 1f : -0.7f);
                finger.localRotation = Quaternion.Euler(curl, (i - 1) * 22f, 0f);
            }
        }
    }

    private static void SetArmMaterial(Transform t, Material m)
    {
        // Walks the whole subtree, assigning only where the material differs.
        if (m == null) return;
        var r = t.GetComponent<MeshRenderer>();
        if (r != null && r.sharedMaterial != m) r.sharedMaterial = m;
        for (int i = 0; i < t.childCount; i++)
            SetArmMaterial(t.GetChild(i), m);
    }

    private static Transform ArmPart(string name, Transform parent, Mesh mesh, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        // Parts start with the hidden material; AnimateAlienArm switches them.
        AddMesh(go, mesh, _armMatHidden);
        return go.transform;
    }

    /// <summary>A tapered arm segment along +z with thickened joints at both ends.</summary>
    private static Mesh ArmSegment(float length, float r0, float r1, Color col, string name)
    {
        var g = new TubeGeo();
        var pts = new Vector3[10];
        var radii = new float[10];
        for (int i = 0; i < 10; i++)
        {
            float t = i / 9f;
            // Ten points along +z with a slight upward bow peaking at mid-length, 0.008 times the
            // length.
            pts[i] = new Vector3(0f, 0.08f * Mathf.Sin(t * Mathf.PI) * length * 0.1f, t * length);
            // Gaussian bulges at both ends: +35% radius at the start and +25% at the end, so a
            // 0.36 m start becomes 0.486 m.
            float joint = Mathf.Exp(-(t * t) / 0.01f) * 0.35f
                + Mathf.Exp(-((t - 1f) * (t - 1f)) / 0.01f) * 0.25f;
            radii[i] = Mathf.Lerp(r0, r1, t) * (1f + joint);
        }
        g.AddTube(pts, radii, 8, col, 1f, 0.3f);
        return g.ToMesh(name, true);
    }

    // ----- claws ------------------------------------------------------------

    /// <summary>
    /// Procedural claws on the built-in hood: a curved tapered tube per side
    /// ending at the nozzle. The custom hood model carries its own arms.
    /// </summary>
    private static void BuildClaws(TripodParts p)
    {
        // Custom hood models carry their own arms, so nothing is built for them.
        if (p.UsesCustomHood) return;
        var mat = GetMaterial(MatKind.Claw);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 outer = side < 0 ? _nozzleL : _nozzleR;
            // The claw runs from a tip 4.2 m above the nozzle and 1.8 m behind it, curving through
            // a control point to end at the nozzle.
            Vector3 tip = outer + new Vector3(-side * 1f, 4.2f, -1.8f);
            Vector3 control =
                (tip + outer) * 0.5f + new Vector3(side * 0.9f, -2.6f, 2.4f);
            var pts = new List<Vector3>();
            var radii = new List<float>();
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                // Quadratic Bézier sampled at nine points, with the radius tapering from 0.62 m to
                // 0.26 m.
                Vector3 q = (1f - t) * (1f - t) * tip + 2f * (1f - t) * t * control
                    + t * t * outer;
                pts.Add(q);
                radii.Add(Mathf.Lerp(0.62f, 0.26f, t));
            }
            // Two more points continue past the nozzle along the curve's final direction, at
            // SpearHover and 0.75 m, so the claw ends in a short thicker spike.
            Vector3 d = (outer - control).normalized;
            pts.Add(outer + d * SpearHover);
            radii.Add(0.40f);
            pts.Add(outer + d * 0.75f);
            radii.Add(0.34f);
            var g = new TubeGeo();
            g.AddTube(pts.ToArray(), radii.ToArray(), 8,
                new Color(0.36f, 0.38f, 0.42f), 1f, 0.1f);
            var mesh = g.ToMesh("TripodClaw_" + (side < 0 ? "L" : "R"), false);
            // Each pod gets its own claw meshes, recorded in OwnedMeshes.
            p.OwnedMeshes.Add(mesh);
            var go = new GameObject(side < 0 ? "ClawLeft" : "ClawRight");
            go.transform.SetParent(p.HoodPivot, false);
            AddMesh(go, mesh, mat);
        }
    }

    // ----- beams ----------------------------------------------------------

    private static void BuildBeams(TripodParts p)
    {
        // World-space segments; hidden until fired.
        var stub = new[] { Vector3.zero, Vector3.forward };
        // Wide coloured glows at queue 3010 and thinner white cores at queue 3011, so each core
        // draws after its glow.
        p.LeftBeam = MakeLine(p.Root, "LeftBeam", stub, false, true, 1.6f,
            BeamGlow, MatKind.Line);
        p.RightBeam = MakeLine(p.Root, "RightBeam", stub, false, true, 1.6f,
            BeamGlow, MatKind.Line);
        p.LeftBeamCore = MakeLine(p.Root, "LeftBeamCore", stub, false, true, 0.55f,
            Color.white, MatKind.LineTop);
        p.RightBeamCore = MakeLine(p.Root, "RightBeamCore", stub, false, true, 0.55f,
            Color.white, MatKind.LineTop);
        p.LeftBeam.enabled = p.RightBeam.enabled = false;
        p.LeftBeamCore.enabled = p.RightBeamCore.enabled = false;

        var lightGo = new GameObject("BeamImpactLight");
        lightGo.transform.SetParent(p.Root, false);
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.55f, 0.95f, 1f);
        light.range = 45f;
        // Intensity starts at zero, so the light contributes nothing until raised.
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        p.BeamImpactLight = light;
    }

    // ----- legs -------------------------------------------------------------

    private static Mesh _footMesh;
    private static Mesh _neckMesh;

    private static void BuildLegs(TripodParts p)
    {
        if (p.UsesModelLegs)
        {
            // A failed model-leg build clears the flag and falls through to the built-in legs.
            if (BuildModelLegs(p)) return;
            p.UsesModelLegs = false;
            MelonLogger.Warning("[TripodBuilder] The model legs could not be built; using the built-in legs.");
        }

        var mat = GetMaterial(MatKind.Leg);
        p.Legs = new TripodLegRig[3];
        p.Feet = new Transform[3];
        // Built-in legs have no FootHome array; their feet sit at FootLocalOffset.
        p.FootHome = null;
        p.FootReach = FootRadius;
        p.FootUnitHeight = AnkleHeight;

        if (BuildNeck)
        {
            var neckGo = new GameObject("TripodNeck");
            neckGo.transform.SetParent(p.HoodPivot, false);
            AddMesh(neckGo, GetNeckMesh(), mat);
        }

        for (int i = 0; i < 3; i++)
        {
            float az = LegAzimuths[i];
            float azr = az * Mathf.Deg2Rad;
            // Outward direction in the horizontal plane from the leg's azimuth.
            var outward = new Vector3(Mathf.Sin(azr), 0f, Mathf.Cos(azr));

            var hipGo = new GameObject("LegHip_" + i);
            hipGo.transform.SetParent(p.HoodPivot, false);
            hipGo.transform.localPosition = outward * HipRadius + Vector3.up * HipYOnPivot;

            var footGo = BuildFoot(p, i);

            var leg = new TripodLegRig
            {
                Index = i,
                AzimuthDeg = az,
                OutwardLocal = outward,
                Root = p.Root,
                Hip = hipGo.transform,
                Foot = footGo.transform,
            };
            // The mesh is created and posed, then bones are created and it is posed again, in this
            // order.
            leg.CreateMesh(p.Root, mat);
            leg.Pose();
            leg.CreateBones(p.Root);
            leg.Pose();

            p.Legs[i] = leg;
            p.Feet[i] = footGo.transform;
        }
    }

    private static GameObject BuildFoot(TripodParts p, int index)
    {
        var footGo = new GameObject("TripodFoot_" + index);
        footGo.transform.SetParent(p.Root, false);
        footGo.transform.localPosition = FootLocalOffset(index);
        AddMesh(footGo, GetFootMesh(), GetMaterial(MatKind.Foot));
        return footGo;
    }

    private static bool BuildModelLegs(TripodParts p)
    {
        var spawned = new List<GameObject>();
        try
        {
            return BuildModelLegsInner(p, spawned);
        }
        catch (Exception e)
        {
            MelonLogger.Error("[TripodBuilder] Model legs failed, using the built-in legs: " + e);
            // Tears down whatever the model build created: leg models, bone objects, and the hip
            // and foot objects recorded in spawned, then clears Legs and Feet so the built-in path
            // starts clean.
            if (p.Legs != null)
                for (int i = 0; i < p.Legs.Length; i++)
                {
                    var leg = p.Legs[i];
                    if (leg == null) continue;
                    if (leg.Model != null) leg.Model.Destroy();
                    if (leg.BoneTransforms != null)
                        for (int j = 0; j < leg.BoneTransforms.Length; j++)
                            if (leg.BoneTransforms[j] != null)
                                Object.Destroy(leg.BoneTransforms[j].gameObject);
                }
            for (int i = 0; i < spawned.Count; i++)
                if (spawned[i] != null) Object.Destroy(spawned[i]);
            p.Legs = null;
            p.Feet = null;
            return false;
        }
    }

    private static bool BuildModelLegsInner(TripodParts p, List<GameObject> made)
    {
        string prefix = PodPrefix(p.Kind);
        var hip = ModelHipCentrePivot();
        float scale = AssetLoader.HoodFrameScale;
        var models = new ModelLeg[3];
        for (int i = 0; i < 3; i++)
        {
            // All three legs must load; any missing model returns false before any hip or foot
            // object is made.
            models[i] = ModelLeg.Create(prefix, i, hip);
            if (models[i] == null) return false;
        }
        p.Legs = new TripodLegRig[3];
        p.Feet = new Transform[3];
        p.FootHome = new Vector3[3];
        p.FootStandHome = new Vector3[3];
        float reach = 0f;
        for (int i = 0; i < 3; i++)
        {
            var m = models[i];
            // Feet are pushed sideways away from the hip centre by the per-leg extra amount; leg 0
            // has none, and legs 1 and 2 move 2 × HoodFrameScale further out.
            float footX = m.RestSoleRoot.x
                + Mathf.Sign(m.RestSoleRoot.x - hip.x) * ModelFootSideExtraBlender[i] * scale;
            var home = new Vector3(footX, 0f, hip.z + ModelFootForwardBlender[i] * scale);
            p.FootHome[i] = home;
            // The standing home keeps the rest x and uses its own forward offset, -6.5 for leg 0,
            // pulling that foot back.
            p.FootStandHome[i] = new Vector3(m.RestSoleRoot.x, 0f, hip.z + ModelFootStandForwardBlender[i] * scale);
            var flat = new Vector3(home.x, 0f, home.z);
            var flatStand = new Vector3(p.FootStandHome[i].x, 0f, p.FootStandHome[i].z);
            // With scale 1 and a home at (10, 0, 5), the reach is 11.18 + 6 = 17.18 m; the largest
            // leg sets FootReach.
            reach = Mathf.Max(reach, flat.magnitude + ModelStrideBlender * scale * 0.5f);

            var hipGo = new GameObject("LegHip_" + i);
            hipGo.transform.SetParent(p.HoodPivot, false);
            hipGo.transform.localPosition = m.HipPivotLocal;
            made.Add(hipGo);
            var footGo = new GameObject("TripodFoot_" + i);
            footGo.transform.SetParent(p.Root, false);
            footGo.transform.localPosition = home;
            made.Add(footGo);

            // Azimuth is recomputed from the standing direction with the same clockwise-from-+z
            // convention as LegAzimuths; an outward of (1, 0, 0) gives 90°.
            var outward = flatStand.sqrMagnitude > 1e-4f ? flatStand.normalized : Vector3.forward;
            var leg = new TripodLegRig
            {
                Index = i,
                AzimuthDeg = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg,
                OutwardLocal = outward,
                Root = p.Root,
                Hip = hipGo.transform,
                Foot = footGo.transform,
                Model = m,
            };
            m.Attach(leg);
            leg.Pose();

            p.Legs[i] = leg;
            p.Feet[i] = footGo.transform;
            // The last leg's value wins; all three come from the same asset set.
            p.FootUnitHeight = m.FootUnitHeight;
        }
        p.FootReach = reach;
        MelonLogger.Msg("[TripodBuilder] " + prefix + " model legs: hips " + (p.HoodPivot.localPosition.y + hip.y).ToString("F1")
            + " m up, feet reach " + reach.ToString("F1") + " m.");
        return true;
    }

    private static Mesh GetFootMesh()
    {
        if (_footMesh != null) return _footMesh;
        var g = new TubeGeo();
        float ay = AnkleHeight;
        // Lathe profile around the ankle: a closed bottom (radius 0), a 0.42 m collar and a 0.28 m
        // top.
        var yy = new float[] { ay - 0.7f, ay - 0.4f, ay - 0.05f, ay + 0.25f };
        var rr = new float[] { 0f, 0.42f, 0.42f, 0.28f };
        g.AddTube(Lathe(yy), rr, 10, new Color(0.3f, 0.32f, 0.35f), 1f, 0.2f);
        float[] az = { 0f, 90f, 180f, 270f };
        for (int a = 0; a < 4; a++)
        {
            // Four toes at 45°, 135°, 225° and 315°, each a 10-point tube spreading from 0.25 m to
            // 2.2 m out as it drops toward the ground.
            float ar = (az[a] + 45f) * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Sin(ar), 0f, Mathf.Cos(ar));
            var pts = new Vector3[10];
            var radii = new float[10];
            for (int i = 0; i < 10; i++)
            {
                float t = i / 9f;
                float r = 0.25f + 1.95f * Mathf.Sin(t * Mathf.PI * 0.5f);
                pts[i] = dir * r + Vector3.up * Mathf.Max(0.02f, (ay - 0.4f) * (1f - t) * (1f - SpearHover * t));
                radii[i] = Mathf.Lerp(0.16f, 0.03f, t) * (1f + 0.3f * (i % 3 == 0 ? 1f : 0f));
            }
            g.AddTube(pts, radii, 6, new Color(0.24f, 0.25f, 0.28f), 1f, 0.3f);
        }
        _footMesh = g.ToMesh("TripodFootMesh", true);
        return _footMesh;
    }

    private static Mesh GetNeckMesh()
    {
        if (_neckMesh != null) return _neckMesh;
        var g = new TubeGeo();
        // ribbed neck lathe under the hood
        var yy = new float[12];
        var rr = new float[12];
        for (int i = 0; i < 12; i++)
        {
            float t = i / 11f;
            yy[i] = Mathf.Lerp(-12.0f, -7.1f, t);
            // Alternate rings are widened 8% and narrowed 6% to form ribs; both end radii are then
            // set to 0 to close the lathe.
            rr[i] = Mathf.Lerp(2.3f, 1.25f, t) * (i % 2 == 0 ? 1.08f : 0.94f);
        }
        rr[0] = 0f; rr[11] = 0f;
        g.AddTube(Lathe(yy), rr, 12, new Color(0.30f, 0.31f, 0.34f), 1f, 0.30f);
        // collar above it
        var cy = new float[] { -5.6f, -5.7f, -6.7f, -7.4f, -7.5f };
        var cr = new float[] { 0f, 2.4f, 2.6f, 1.9f, 0f };
        g.AddTube(Lathe(cy), cr, 14, new Color(0.34f, 0.35f, 0.38f), 1f, 0.3f);
        _neckMesh = g.ToMesh("TripodNeckMesh", true);
        return _neckMesh;
    }

    private static Vector3[] Lathe(float[] ys)
    {
        var a = new Vector3[ys.Length];
        for (int i = 0; i < ys.Length; i++)
            a[i] = new Vector3(0f, ys[i], 0f);
        return a;
    }

    // ----- shield & tractor -----------------------------------------------

    private static readonly Color ShieldColor = new Color(0.22f, 0.85f, 1f);

    private static void BuildShield(TripodParts p)
    {
        var bounds = p.HoodBounds;
        // R covers the hood's horizontal extent with 22% plus 3.5 m of margin, or its half-height
        // plus 4 m, whichever is larger; extents (15, 8, 20) give max(27.9, 12) = 27.9 m.
        float R = Mathf.Max(Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.22f + 3.5f,
            bounds.extents.y + 4f);
        p.ShieldRadius = R;

        var root = new GameObject("TripodEnergyShield");
        root.transform.SetParent(p.HoodPivot, false);
        // Centred on the hood bounds and parented to the pivot, so the shield follows the hood.
        root.transform.localPosition = bounds.center;
        p.EnergyShield = root;

        var lines = new List<LineRenderer>();
        // latitude rings
        float[] lats = { 28f, 56f, 90f, 124f, 152f };
        for (int i = 0; i < lats.Length; i++)
        {
            float phi = lats[i] * Mathf.Deg2Rad;
            float rr = R * Mathf.Sin(phi);
            float yy = R * Mathf.Cos(phi);
            var pts = new Vector3[48];
            for (int j = 0; j < 48; j++)
            {
                float th = Mathf.PI * 2f * j / 48f;
                pts[j] = new Vector3(Mathf.Cos(th) * rr, yy, Mathf.Sin(th) * rr);
            }
            // Rings are closed loops in local space, so they move with the pivot without updating
            // positions.
            lines.Add(MakeLine(root.transform, "ShieldRing_" + i, pts, true, false,
                ShieldLineWidth, ShieldColor, MatKind.Shield));
        }

        // meridians
        for (int i = 0; i < 8; i++)
        {
            // Eight meridians 45° apart, each with 33 points running from pole to pole.
            float th = i * Mathf.PI / 4f;
            var pts = new Vector3[33];
            for (int j = 0; j < 33; j++)
            {
                float ph = Mathf.PI * j / 32f;
                float rr = R * Mathf.Sin(ph);
                pts[j] = new Vector3(Mathf.Cos(th) * rr, R * Mathf.Cos(ph), Mathf.Sin(th) * rr);
            }
            lines.Add(MakeLine(root.transform, "ShieldMeridian_" + i, pts, false, false,
                ShieldLineWidth, ShieldColor, MatKind.Shield));
        }

        p.ShieldLines = lines.ToArray();
    }

    private static void BuildTractor(TripodParts p)
    {
        var bounds = p.HoodBounds;
        var go = new GameObject("TractorOrigin");
        go.transform.SetParent(p.HoodPivot, false);
        // Placed 0.2 m below the hood's bottom, centred under it.
        go.transform.localPosition = new Vector3(bounds.center.x, bounds.min.y - 0.2f, bounds.center.z);
        p.TractorOrigin = go.transform;

        var pts = new[] { Vector3.zero, Vector3.down };
        // A world-space line with placeholder points, built hidden.
        var line = MakeLine(p.Root, "TractorBeam", pts, false, true, 6f,
            new Color(0.55f, 1f, 0.8f), MatKind.Line);
        line.enabled = false;
        p.TractorBeam = line;
    }

    // ----- audio ----------------------------------------------------------

    private static void BuildAudio(TripodParts p)
    {
        // The horn carries furthest, from 120 m at full volume out to 2400 m; ambience and steps
        // are on the root, the rest on the pivot.
        p.HornAudio = MakeAudio(p.HoodPivot, "HornAudio", 1f, 120f, 2400f, false);
        p.AmbienceAudio = MakeAudio(p.Root, "AmbienceAudio", 1f, 40f, 900f, true);
        p.ChargeAudio = MakeAudio(p.HoodPivot, "ChargeAudio", 0.8f, 40f, 800f, false);
        p.BeamAudio = MakeAudio(p.HoodPivot, "BeamAudio", 0.8f, 40f, 800f, true);
        p.StepAudio = MakeAudio(p.Root, "StepAudio", 1f, 70f, 1400f, false);
    }

    private static AudioSource MakeAudio(Transform parent, string name, float volume,
        float minDist, float maxDist, bool loop)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = loop;
        // Fully 3D with logarithmic falloff between the given distances, and Doppler pitch shift
        // turned off.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = minDist;
        src.maxDistance = maxDist;
        src.dopplerLevel = 0f;
        src.volume = volume;
        return src;
    }

    // ----- dust -----------------------------------------------------------

    private static void BuildDust(TripodParts p)
    {
        var go = new GameObject("EmergenceDust");
        go.transform.SetParent(p.Root, false);
        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        // One 6 s non-looping run with no continuous emission; particles only appear from bursts.
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 6f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 20f);
        main.startSize = new ParticleSystem.MinMaxCurve(8f, 22f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.46f, 0.38f, 0.30f, 1f), new Color(0.30f, 0.26f, 0.22f, 1f));
        // A small negative gravity makes the dust drift slowly upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
        main.maxParticles = 600;
        // World simulation space keeps released dust in place when the pod moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var em = ps.emission;
        em.enabled = true;
        em.rateOverTime = 0f;   // emitted as bursts

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // The emitter circle matches the feet's reach, or FootRadius when the reach is 1 m or
        // less.
        shape.radius = p.FootReach > 1f ? p.FootReach : FootRadius;
        // The Circle shape lies in its local XY plane, so a 90° turn about x lays it flat on the
        // ground.
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        var so = ps.sizeOverLifetime;
        so.enabled = true;
        // Particles shrink linearly to 20% of their start size over their life.
        so.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

        var pr = go.GetComponent<ParticleSystemRenderer>();
        if (pr != null)
        {
            var mat = GetMaterial(MatKind.Dust);
            if (mat != null) pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
        }

        p.EmergenceDust = ps;
    }

    // ----- hitboxes -------------------------------------------------------

    private static void AttachHitboxes(TripodParts p, TripodController ctl)
    {
        var bounds = p.HoodBounds;

        // Hood: a box slightly smaller than the shell.
        var hoodGo = new GameObject("HoodHitbox");
        hoodGo.transform.SetParent(p.HoodPivot, false);
        var hoodCol = hoodGo.AddComponent<BoxCollider>();
        hoodCol.center = bounds.center;
        // The box is 92% of the hood bounds in every axis.
        hoodCol.size = bounds.size * 0.92f;
        ConfigureCollider(hoodCol);
        AddHitbox(p, hoodGo, ctl, HitZone.Hood, hoodCol);

        // Eye: a sphere just in front of the lens.
        var eyeGo = new GameObject("EyeHitbox");
        eyeGo.transform.SetParent(p.HoodPivot, false);
        // The eye sphere sits in front of the lens centre along +z: 0.6 m with radius 2.4 for
        // model lenses, 1.6 m with radius 2.2 for the procedural ball.
        eyeGo.transform.localPosition = p.EyeLensCentre + new Vector3(0f, 0f, p.EyeLensIsModel ? 0.6f : 1.6f);
        var eyeCol = eyeGo.AddComponent<SphereCollider>();
        eyeCol.radius = p.EyeLensIsModel ? 2.4f : 2.2f;
        ConfigureCollider(eyeCol);
        AddHitbox(p, eyeGo, ctl, HitZone.Eye, eyeCol);

        // Legs: one collider per bone.
        for (int li = 0; li < p.Legs.Length; li++)
        {
            var legParts = p.Legs[li];
            // Every bone collider becomes a Leg hit zone, using the bone transforms at matching
            // indices.
            for (int b = 0; b < legParts.BoneColliders.Length; b++)
                AddHitbox(p, legParts.BoneTransforms[b].gameObject, ctl,
                    HitZone.Leg, legParts.BoneColliders[b]);
        }

        // Feet: capsules up to the ankle.
        for (int i = 0; i < p.Feet.Length; i++)
        {
            var footGo = p.Feet[i].gameObject;
            var col = footGo.AddComponent<CapsuleCollider>();
            col.direction = 1;   // y
            // The capsule stands upright from the sole to the foot unit height, falling back to
            // AnkleHeight when that height is 0.5 m or less.
            float foot = p.FootUnitHeight > 0.5f ? p.FootUnitHeight : AnkleHeight;
            col.center = new Vector3(0f, foot * 0.5f, 0f);
            col.radius = p.UsesModelLegs ? 2.2f : 1.6f;
            col.height = foot;
            ConfigureCollider(col);
            AddHitbox(p, footGo, ctl, HitZone.Foot, col);
        }
    }

    private static void AddHitbox(TripodParts p, GameObject go, TripodController ctl,
        HitZone zone, Collider col)
    {
        var hb = TripodHitbox.Attach(go, ctl, zone, col);
        // A null from Attach is not recorded.
        if (hb != null) p.Hitboxes.Add(hb);
    }

    // ----- materials & geometry helpers -----------------------------------

    /// <summary>Shared material per part kind, created once and cached.</summary>
    private static Material GetMaterial(MatKind kind)
    {
        // A null material is never cached, so a failed kind is created again on the next call.
        if (_mats.TryGetValue(kind, out var cached) && cached != null) return cached;
        Material m;
        int queue;
        switch (kind)
        {
            case MatKind.Hood:
                var hoodTex = AssetLoader.LoadCustomVehicleTexture("TripodHood");
                m = AssetLoader.CreateSafeMaterial(hoodTex,
                    hoodTex != null ? Color.white : HullTint, "Tripod_Hood");
                queue = 2903;
                break;
            case MatKind.Leg:
                // Leg, foot and claw use a darkened hull tint; a real solid shader gets the opaque
                // queue, and a Sprites fallback gets 2900, 2901 or 2902.
                m = SolidOr(AssetLoader.CreateSolidMaterial(null, HullTint * 0.8f, "Tripod_Leg"), out queue, 2900);
                break;
            case MatKind.Foot:
                m = SolidOr(AssetLoader.CreateSolidMaterial(null, HullTint * 0.8f, "Tripod_Foot"), out queue, 2901);
                break;
            case MatKind.Claw:
                m = SolidOr(AssetLoader.CreateSolidMaterial(null, HullTint * 0.8f, "Tripod_Claw"), out queue, 2902);
                break;
            case MatKind.Eye:
                m = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Eye");
                queue = 2907;
                break;
            case MatKind.Dust:
                // Dust uses a loaded smoke texture when present, else the generated soft disc.
                m = AssetLoader.CreateSafeMaterial(AssetLoader.LoadTextureAnywhere("fx_smoke.png") ?? GetDustTexture(),
                    Color.white, "Tripod_Dust");
                queue = 3006;
                break;
            case MatKind.Shield:
                m = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Shield");
                queue = 3009;
                break;
            case MatKind.LineTop:
                m = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_LineTop");
                queue = 3011;
                break;
            default:
                m = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Line");
                queue = 3010;
                break;
        }
        if (m != null)
        {
            m.renderQueue = queue;
            m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            _mats[kind] = m;
        }
        return m;
    }

    /// <summary>
    /// Passes a solid material through, with the opaque queue, or the given
    /// fallback queue when it is a Sprites material.
    /// </summary>
    private static Material SolidOr(Material m, out int queue, int fallbackQueue)
    {
        // 2000 is Unity's opaque geometry queue; Sprites fallbacks take the given queue among the
        // pod's other fallback materials.
        queue = IsSpritesMaterial(m) ? fallbackQueue : 2000;
        return m;
    }

    private static Texture2D _dustTexture;
    private static Texture2D GetDustTexture()
    {
        if (_dustTexture != null) return _dustTexture;
        const int RES = 32;
        var tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
        var pix = new Color32[RES * RES];
        for (int y = 0; y < RES; y++)
        {
            for (int x = 0; x < RES; x++)
            {
                float nx = ((x + 0.5f) / RES) * 2f - 1f;
                float ny = ((y + 0.5f) / RES) * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                float a = Mathf.Clamp01(1f - r);
                // Linear falloff from the centre, eased with smoothstep so the edge fades softly;
                // the centre is 1 and the corners 0.
                a = a * a * (3f - 2f * a);
                byte b = (byte)Mathf.RoundToInt(a * 255f);
                pix[y * RES + x] = new Color32(b, b, b, b);
            }
        }
        tex.SetPixels32(pix);
        tex.Apply(false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        _dustTexture = tex;
        return tex;
    }

    // Darkest shade for downward-facing surfaces; upward ones keep full brightness.
    public static float ShadeFloor = 0.42f;

    /// <summary>A colour shaded by how far its normal points up.</summary>
    public static Color32 ShadeColor32(Color baseColor, float normalY, float strength)
    {
        // up runs from 0 for a normal pointing down to 1 for one pointing up.
        float up = Mathf.Clamp01(0.5f + 0.5f * normalY);
        // At full strength the scale runs from ShadeFloor to 1, so a horizontal normal gets 0.71;
        // strength 0 leaves the colour unchanged.
        float scale = Mathf.Lerp(1f, ShadeFloor + (1f - ShadeFloor) * up, strength);
        return new Color32(
            ToByte(baseColor.r * scale),
            ToByte(baseColor.g * scale),
            ToByte(baseColor.b * scale), 255);
    }

    /// <summary>
    /// Scales to 0..255, rounds and clamps, so out-of-range channels saturate instead of wrapping.
    /// </summary>
    private static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    private static MeshRenderer AddMesh(GameObject go, Mesh mesh, Material mat)
    {
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        // With a null material the renderer keeps its default; callers may assign materials
        // afterwards.
        if (mat != null) mr.sharedMaterial = mat;
        // No pod part casts or receives shadows.
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return mr;
    }

    private static LineRenderer MakeLine(Transform parent, string name, Vector3[] pts,
        bool loop, bool worldSpace, float width, Color color, MatKind kind)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = worldSpace;
        lr.loop = loop;
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
        lr.startWidth = width;
        lr.endWidth = width;
        // Alpha is forced to 1 on the passed copy; transparency, if any, comes from the material.
        color.a = 1f;
        lr.startColor = color;
        lr.endColor = color;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        var mat = GetMaterial(kind);
        if (mat != null) lr.sharedMaterial = mat;
        return lr;
    }

    private static Mesh GetBallMesh(string key, float radius, Color color, float shade)
    {
        // Cached by key alone: the first call for a key fixes its radius and colour.
        if (_ballCache.TryGetValue(key, out var m) && m != null) return m;
        var g = new TubeGeo();
        g.AddBall(Vector3.zero, radius, 8, 12, color, shade);
        m = g.ToMesh("TripodBall_" + key, true);
        _ballCache[key] = m;
        return m;
    }

    /// <summary>
    /// A vertex-coloured tube geometry accumulator, with outward normals and
    /// colours shaded by <see cref="ShadeColor32"/>.
    /// </summary>
    private class TubeGeo
    {
        /// <summary>
        /// Parallel vertex, normal, UV and colour lists, plus triangle indices into them; several
        /// tubes can be added before ToMesh.
        /// </summary>
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Color32> _c = new List<Color32>();
        private readonly List<int> _t = new List<int>();

        public void AddTube(Vector3[] pts, float[] radii, int sides,
            Color color, float shadeStrength, float uvScale)
        {
            int n = pts.Length;
            // A tube needs at least two points; shorter input is ignored.
            if (n < 2) return;
            // Each ring has sides + 1 vertices, the last repeating the first so the U coordinate
            // can run from 0 to 1 without wrapping.
            int cols = sides + 1;
            int baseV = _v.Count;

            // tangents
            var tan = new Vector3[n];
            // Tangents use the neighbours on each side, one-sided at the ends, and fall back to up
            // for repeated points.
            for (int i = 0; i < n; i++)
            {
                var a = pts[Mathf.Max(i - 1, 0)];
                var b = pts[Mathf.Min(i + 1, n - 1)];
                var t = b - a;
                tan[i] = t.sqrMagnitude > 1e-8f ? t.normalized : Vector3.up;
            }

            // frames (parallel-transported)
            Vector3 prevT = tan[0];
            // The first ring's side axis is perpendicular to the tangent and world up, or to world
            // right when the tangent is vertical.
            Vector3 u = Vector3.Cross(prevT, Vector3.up);
            if (u.sqrMagnitude < 1e-4f) u = Vector3.Cross(prevT, Vector3.right);
            u.Normalize();

            float runLen = 0f;
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    runLen += Vector3.Distance(pts[i], pts[i - 1]);
                    // Each ring reuses the previous side axis with its component along the new
                    // tangent removed, so rings do not twist between points; if nothing is left it
                    // restarts from world right.
                    u = u - tan[i] * Vector3.Dot(u, tan[i]);
                    if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(tan[i], Vector3.right);
                    u.Normalize();
                }
                var b = Vector3.Cross(u, tan[i]).normalized;
                for (int j = 0; j <= sides; j++)
                {
                    // Ring vertices are placed around the point at its radius; their direction
                    // doubles as the normal and drives the up-facing shading.
                    float ang = 2f * Mathf.PI * j / sides;
                    var dir = b * Mathf.Cos(ang) + u * Mathf.Sin(ang);
                    _v.Add(pts[i] + dir * radii[i]);
                    _n.Add(dir);
                    // U goes around the ring and V follows the length walked along the tube times
                    // uvScale.
                    _uv.Add(new Vector2((float)j / sides, runLen * uvScale));
                    _c.Add(ShadeColor32(color, dir.y, shadeStrength));
                }
            }
            // Each pair of neighbouring rings is joined by two triangles per side; with 8 sides, a
            // ring offset is 9 vertices.
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int a = baseV + i * cols + j;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    _t.Add(a); _t.Add(b); _t.Add(c);
                    _t.Add(b); _t.Add(d); _t.Add(c);
                }
            }
        }

        /// <summary>A sphere as a tube along z whose radius follows a circle.</summary>
        public void AddBall(Vector3 center, float radius, int rings, int sides,
            Color color, float shade)
        {
            var pts = new Vector3[rings + 1];
            var radii = new float[rings + 1];
            for (int k = 0; k <= rings; k++)
            {
                float t = k / (float)rings;
                float yy = -radius + 2f * radius * t;
                // Radius follows a circle profile along z; at t 0.5 it is the full radius, and the
                // ends are raised to 0.0005 so the pole rings keep a direction.
                float rr = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - (2f * t - 1f) * (2f * t - 1f)));
                pts[k] = center + new Vector3(0f, 0f, yy);
                radii[k] = Mathf.Max(rr, 0.0005f);
            }
            AddTube(pts, radii, sides, color, shade, 0.5f);
        }

        public Mesh ToMesh(string name, bool persist)
        {
            var m = new Mesh();
            m.name = name;
            // More than 65000 vertices would overflow 16-bit indices.
            if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.vertices = _v.ToArray();
            m.normals = _n.ToArray();
            m.uv = _uv.ToArray();
            m.colors32 = _c.ToArray();
            m.triangles = _t.ToArray();
            m.RecalculateBounds();
            // Persisted meshes get HideAndDontSave so they outlive scene loads for caches; per-pod
            // meshes skip this.
            if (persist)
                m.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }

    /// <summary>
    /// Each kind maps to one cached material and render queue in GetMaterial.
    /// </summary>
    private enum MatKind { Hood, Leg, Foot, Claw, Eye, Dust, Shield, Line, LineTop }

    // Tuning globals: the option menus read and write these.
    public static float ShieldLineWidth = 0.55f;
    /// <summary>
    /// How far the eye socket is set back from the hood's front surface, in metres.
    /// </summary>
    public static float EyeInset = 1.2f;
    public static bool UseBlenderLook = true;
    /// <summary>
    /// Alpha of the fog-clear copies, clamped to 0..1 where it is applied.
    /// </summary>
    public static float FogClarity = 0.6f;
    public static bool BlackHull = true;
    /// <summary>
    /// Colour scale applied to hull materials while BlackHull is on and their texture is not a
    /// "_black" one.
    /// </summary>
    public static float BlackHullShade = 0.2f;
    public static float LensForwardOffset = 0.08f; // spotlight lens offset along its facing
    public static bool UseModelEye = true;
    public static float ModelEyeOffset = 0.03f;    // model eye offset along its facing
    public static int ClawTipMode = 4;      // claw tips: 0 outermost, 1 lowest, 2 highest inner, 3 highest nearby, 4 arm end
    /// <summary>
    /// Search radius in the XZ plane for claw-tip mode 3.
    /// </summary>
    public static float ClawTipSearchRadius = 3f;
    public static Vector3 ClawTipOffset = Vector3.zero;
    /// <summary>
    /// Multiplies every hood light's colour when the lights are stamped; the plan itself does not
    /// change.
    /// </summary>
    public static float HoodLightBrightness = 1f;
    public static bool BuildNeck = false;
    /// <summary>
    /// Hood lights are built only when this is on at spawn time.
    /// </summary>
    public static bool HoodLightsEnabled = false;
    public static bool CheekBallsEnabled = false;
    /// <summary>
    /// Off makes every pod collider a trigger through ConfigureCollider.
    /// </summary>
    public static bool SolidColliders = false;
    public static bool UseModelLegs = true;
    public static FaceLayout Layout = FaceLayout.AutoFitToMesh;
    /// <summary>
    /// Yaw of a custom hood under MainHood; it also sets _hoodSign.
    /// </summary>
    public static float CustomHoodYaw = 0f;
    public static bool Verbose = false;
    // Hull colour for untextured parts.
    public static Color HullTint = new Color(0.10f, 0.10f, 0.115f);
    private static readonly Color BeamGlow = new Color(0.25f, 0.88f, 1f);
    private static readonly Color Gunmetal = new Color(0.4f, 0.42f, 0.46f);

    /// <summary>Mirror sign of the loaded hood in x and z.</summary>
    private static float _hoodSign = -1f;

    /// <summary>
    /// Eye height as a fraction of the hood bounds height, measured from the bottom.
    /// </summary>
    public static float EyeHeightFraction = 0.56f;
    // Leg azimuths in degrees, clockwise from +z seen from above.
    public static readonly float[] LegAzimuths = new float[] { 180f, 308f, 52f };

    // Model leg foot placement, in model units (scaled by the hood frame).
    public static readonly float[] ModelFootForwardBlender = { 2.5f, 3.5f, 3.5f };
    /// <summary>
    /// Per-leg forward offsets for the model legs' standing homes, in model units scaled by
    /// HoodFrameScale.
    /// </summary>
    public static readonly float[] ModelFootStandForwardBlender = { -6.5f, 3.5f, 3.5f };
    public static readonly float[] ModelFootSideExtraBlender = { 0f, 2f, 2f };

    /// <summary>
    /// One cached material per MatKind and one ball mesh per key, shared by every pod.
    /// </summary>
    private static readonly Dictionary<MatKind, Material> _mats = new Dictionary<MatKind, Material>();
    private static readonly Dictionary<string, Mesh> _ballCache = new Dictionary<string, Mesh>();
}
