/*
 * Runs a small fleet of warships against the walking machines on open water. Deploy picks
 * broadside stations beside the target where the whole hull fits on water, builds the ships from
 * model files and starts them steaming in. Each frame Tick moves every ship toward or along its
 * station, aims and fires its guns, advances shells and missiles, lets a Tripod turn its heat ray
 * on the nearest ship, and removes ships that have sunk or were left far behind. The ships,
 * shells, missiles, current target and cosmetic flag are static state shared by all these
 * routines, and Clear resets it. FixedTick runs on the physics step and hands each walkable deck
 * body the pose that Tick stored, while the public deck queries let boarding code find and ride
 * those bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;

namespace Tripod_invasion;

public static class Battleships
{
    /// <summary>
    /// Turns a position given in the Blender numbers below, where z is up, into a Unity local
    /// position: (x, y, z) becomes (-x, z, -y). A mount at (63, 0, 5.46) therefore sits at local
    /// (-63, 5.46, 0), on the hull's local -x side, which the pose rotation turns to face along the
    /// heading.
    /// </summary>
    private static Vector3 B2G(Vector3 b) => new Vector3(-b.x, b.z, -b.y);

    public static bool Enabled = true;
    /// <summary>
    /// Distances in metres from the Tripod: FindStation looks first at StationDistance for a berth
    /// and Restation keeps to it. ApproachDistance is the furthest SpawnShip backs the start point
    /// along the heading.
    /// </summary>
    public static float StationDistance = 450f, ApproachDistance = 900f;
    /// <summary>
    /// Speeds in metres per second: Steer runs at FlankSpeed while far from station and slows
    /// toward StationSpeed inside the last 320 m. StationSpeed is also the pace while loitering.
    /// </summary>
    public static float FlankSpeed = 17f, StationSpeed = 5f;
    public static float TurnRate = 2.4f;                  // deg/s of hull
    /// <summary>
    /// Degrees per second for battleship turrets in Aim: housing traverse, then gun elevation.
    /// </summary>
    public static float TraverseRate = 9f, ElevateRate = 5f;
    /// <summary>
    /// Seconds between salvos of one turret, scaled by a random 0.85 to 1.2, so 5.5 to 7.8 s with
    /// the default.
    /// </summary>
    public static float SalvoInterval = 6.5f;
    /// <summary>
    /// Metres per second, used only to set a shell's flight time: a 2000 m shot flies about 3.2 s.
    /// </summary>
    public static float ShellSpeed = 620f;
    public static float ShellDamage = 40f;
    /// <summary>
    /// Chance that a battleship round is sent to the ground around the Tripod instead of at its
    /// hood.
    /// </summary>
    public static float MissChance = 0.3f;
    /// <summary>
    /// Seconds of heat-ray contact, summed in OnHeatRayAt, that start a ship sinking.
    /// </summary>
    public static float BeamSecondsToKill = 1.6f;
    public static float SinkSeconds = 48f;
    /// <summary>
    /// Horizontal reach of a Tripod's heat ray on the nearest ship. The interval is the wait after
    /// an attack is granted (scaled 0.8 to 1.3), the retry is the wait when none was, and patience
    /// is the time without a ship attack after which the request is pressed.
    /// </summary>
    public static float TripodAttackRange = 700f;
    public static float TripodAttackInterval = 10f, TripodAttackRetry = 2.5f;
    public static float TripodShipPatience = 25f;
    /// <summary>
    /// Cap on live shells from all ships together; a turret or the 5-inch holds fire while the cap
    /// is reached.
    /// </summary>
    public static int MaxShells = 60;

    const float BarrelLength = 13.900f;                    // barrel length only
    const float BarrelDrop = -0.28f;
    /// <summary>
    /// Iowa hull half extents used for fit tests and heat-ray hit boxes; the destroyer has its own
    /// set further down.
    /// </summary>
    const float HalfLength = 136f, HalfBeam = 17f;         // hull bounds, centred: 270 x 34
    const float DeckHeight = 10f;

    /// <summary>
    /// Index i matches turret i: two forward mounts and one aft, as TurretAft says. Each is
    /// converted through B2G when its housing is placed.
    /// </summary>
    static readonly Vector3[] TurretPivotB = {              // mount positions, model blender metres
        new Vector3(63.000f, 0f, 5.4592f),
        new Vector3(41.100f, 0f, 8.0767f),
        new Vector3(-64.450f, 0f, 6.2049f)
    };
    /// <summary>
    /// The gun offset under its housing is GunPivotB minus TurretPivotB, so the elevation pivot
    /// lands on the spindle.
    /// </summary>
    static readonly Vector3[] GunPivotB = {                 // barrel spindles (elevation axis), blender
        new Vector3(67.2928f, 0f, 7.8421f),
        new Vector3(45.4308f, 0f, 10.4597f),
        new Vector3(-68.7635f, 0f, 8.5878f)
    };
    static readonly bool[] TurretAft = { false, false, true };
    /// <summary>
    /// Sideways offset of each barrel mouth in FireSalvo, negated there because B2G turns model y
    /// into local -z.
    /// </summary>
    static readonly float[] BarrelY = { -3.16f, 0, 3.15f };   // three tubes, about 3.15 m apart (blender)

    /// <summary>
    /// Battleship turret state. House turns about local up for traverse, and Guns is its child and
    /// turns about local z for elevation. Yaw and El are the current angles in degrees, and Next
    /// counts down to the next salvo.
    /// </summary>
    class Turret
    {
        public Transform House, Guns;
        public bool Aft;
        public float Yaw, El;
        public float Next;
    }

    /// <summary>
    /// Every live ship, battleship or destroyer. Tick walks it backward so ships can be removed
    /// mid-loop.
    /// </summary>
    static readonly List<Ship> Ships = new List<Ship>();

    public static int Count => Ships.Count;

    /// <summary>
    /// One ship's state. Pos is the hull centre on the water, changed by Steer, MoveAlong or
    /// UpdateSinking, and Yaw is the heading in degrees, with 0 along world +z. The rendered pose
    /// adds bob and sink on top of these. BuildBurke overwrites the battleship defaults for size
    /// and sink depth.
    /// </summary>
    class Ship
    {
        public GameObject Go;
        public Transform T;
        public Turret[] Turrets = new Turret[3];
        public Vector3 Pos;
        public float Yaw, Speed;
        public Vector3 Side;                   // side of the Tripod it holds
        /// <summary>
        /// Target point on the water at waterline height. Once the ship is within 70 m
        /// horizontally, loitering begins.
        /// </summary>
        public Vector3 Station;
        public Vector3 LoiterA, LoiterB;       // both ends of the station leg
        public bool Loitering, LoiterToB;      // once in station it paces between the two
        public float WaterY;
        /// <summary>
        /// Running phase in seconds for the heave and roll sines in Place. It starts at a random
        /// value so the ships do not move in step.
        /// </summary>
        public float Bob;
        /// <summary>
        /// Seconds of heat-ray contact so far; past 0.3 it also raises the destroyer's ram chance.
        /// </summary>
        public float Burn;
        public bool Sinking;
        /// <summary>
        /// SinkT counts up from zero once sinking starts. The others count down to the next
        /// explosion, smoke puff and splash.
        /// </summary>
        public float SinkT, BoomT, SmokeT, SplashT;
        /// <summary>
        /// Set to ±1 at spawn; chooses which side the hull leans to as it sinks.
        /// </summary>
        public float ListSign;
        public AudioSource Audio;
        public string Name;
        /// <summary>
        /// DeckH is the local height used to place fires, smoke and explosions on deck.
        /// </summary>
        public float HalfLen = HalfLength, HalfBm = HalfBeam, DeckH = DeckHeight;
        public float SinkDepth = 60f;
        public bool Burke;
        public Rigidbody Body;                 // invisible deck - planted, rides the pose
        /// <summary>
        /// The pose last computed by Place or UpdateSinking; FixedTick hands it to DeckRide.
        /// </summary>
        public Vector3 PosePos;
        public Quaternion PoseRot = Quaternion.identity;
        /// <summary>
        /// False until SetPose has put the transform and body straight onto the first pose.
        /// </summary>
        public bool Placed;
        public AudioSource Engine;
        /// <summary>
        /// Makes the hit radio call happen once per ship.
        /// </summary>
        public bool HitSaid;
        /// <summary>
        /// Set only for the destroyer, by BuildBurke.
        /// </summary>
        public BurkeParts B;
        /// <summary>
        /// Ramming is set while closing in. RamDone is set once a ram has ended in any way, so it
        /// is never tried again. RamHit is set after contact.
        /// </summary>
        public bool Ramming, RamDone, RamHit;
        public TripodController RamTarget;
        /// <summary>
        /// RamT times the current ram run or, after a hit, the wait before sinking. RamDryT is how
        /// long the target has stood out of water.
        /// </summary>
        public float RamT, RamDryT;
        /// <summary>
        /// The first ram check comes 6 s after spawn; later checks come every 2 s.
        /// </summary>
        public float RamCheckT = 6f;
    }

    public static void Deploy(TripodController target, bool cosmetic)
    {
        try
        {
            if (!Enabled || target == null || target.IsDead) return;
            if (Main.QuestMode) return;
            if (FerryScene.OnFerryMap)
            {
                MelonLogger.Msg("[Battleships] The ferry map's river is too small for battleships - not coming here.");
                return;
            }
            // With ships already out, a further call only switches their target; no new ships are
            // built.
            if (Ships.Count > 0) { _target = target; return; }

            if (!FluidLabBridge.Present)
            {
                MelonLogger.Msg("[Battleships] Battleships need FluidLab (open water) - not installed, so they are not coming.");
                return;
            }
            // Largest water span in metres; no liquids at all counts as zero.
            float span = FluidLabBridge.HasLiquids ? FluidLabBridge.LargestWaterSpan() : 0f;
            // The 270 m battleship needs at least 300 m of water. Between 170 and 300 m, only the
            // 154 m destroyer is tried.
            if (span < 300f)
            {
                MelonLogger.Msg("[Battleships] No open water in this level big enough for a 270 m battleship, so they are not coming.");
                if (span >= 170f && DestroyerEnabled) DeployDestroyerOnly(target, cosmetic);
                return;
            }
            if (!ModelAvailable()) return;

            _target = target;
            _cosmetic = cosmetic;
            _sinceShipAttack = 0f;
            _destroyerTries = 0;
            Vector3 tp = target.GroundPosition;
            // Reference direction: horizontal from the Tripod toward the player's head. It falls
            // back to world +z when the head is unknown or stands within 1 m of the Tripod's
            // ground point.
            Vector3 toPlayer = ExplosionVFX.TryGetPlayerHead(out Vector3 head)
                ? new Vector3(head.x - tp.x, 0, head.z - tp.z) : Vector3.forward;
            if (toPlayer.sqrMagnitude < 1f) toPlayer = Vector3.forward;
            toPlayer.Normalize();
            // The direction 90° clockwise from toPlayer seen from above; for toPlayer (0,0,1) it
            // is (1,0,0).
            Vector3 right = new Vector3(toPlayer.z, 0, -toPlayer.x);

            int made = 0;
            // Candidate sides in order: both flanks across the player's line, then the player's
            // side and the far side, then the four diagonals.
            Vector3[] dirs = { right, -right, toPlayer, -toPlayer,
                                (right + toPlayer).normalized, (-right - toPlayer).normalized,
                                (right - toPlayer).normalized, (toPlayer - right).normalized };
            // At most two battleships, with one FindStation search per direction until both are
            // placed.
            for (int d = 0; d < dirs.Length && made < 2; d++)
            {
                if (!FindStation(tp, dirs[d], out Vector3 station, out Vector3 heading, out float wy)) continue;
                // The second ship must not share the first one's side. A dot above 0.7 means less
                // than about 45.6° apart, so even the diagonal next to the first side (dot 0.707)
                // is rejected.
                if (made == 1 && Vector3.Dot(dirs[d], Ships[0].Side) > 0.7f) continue;
                if (SpawnShip(tp, dirs[d], station, heading, wy, made == 0 ? "USS Iowa" : "USS Missouri"))
                    made++;
            }
            if (made == 0)
            {
                MelonLogger.Msg("[Battleships] There is water here, but none within reach of the Tripod that fits a battleship.");
                if (DestroyerEnabled) DeployDestroyerOnly(target, cosmetic);
                return;
            }
            MelonLogger.Msg($"[Battleships] {made} battleship{(made > 1 ? "s are" : " is")} steaming in at flank speed.");
            UberpodCage.Notify("BATTLESHIPS", made > 1 ? "Two battleships are coming in on the Tripod!"
                                                       : "A battleship is coming in on the Tripod!");
            Radio.Say("radio_battleships", 60f);
            // The destroyer is placed after the battleships so its search can keep 150 m clear of
            // their stations.
            SpawnDestroyer(tp, toPlayer, right);
        }
        catch (Exception ex) { MelonLogger.Warning("[Battleships] Could not send the battleships: " + ex.Message); }
    }

    // Loads the ship models ahead of time when the level has water big enough for them.
    static bool _preloaded;
    public static void PreloadIfWater()
    {
        if (_preloaded || !Enabled || Main.QuestMode) return;
        if (!FluidLabBridge.HasLiquids || FluidLabBridge.LargestWaterSpan() < 300f) return;
        // The flag is set before the model check, so a missing model is not checked again here.
        _preloaded = true;
        if (!ModelAvailable()) return;
        float t0 = Time.realtimeSinceStartup;
        LoadShipModels();
        MelonLogger.Msg($"[Battleships] Open water here: battleships ready (loaded in {Time.realtimeSinceStartup - t0:F1} s).");
    }

    /// <summary>
    /// Loads each model and requests its materials ahead of a spawn. A file that throws is skipped,
    /// and PumpWarmup runs after every file, failed ones included.
    /// </summary>
    static void LoadShipModels()
    {
        LoadBurkeModels();
        for (int i = 0; i < ShipFiles.Length; i++)
        {
            try
            {
                Mesh m = AssetLoader.LoadObjScaled(ShipFiles[i], 1f);
                if (m != null) AssetLoader.GetMaterialsFor(m, new Color(0.45f, 0.47f, 0.5f), "battleship");
            }
            catch { }
            AssetLoader.PumpWarmup();
        }
    }

    static readonly string[] ShipFiles = {
        "IowaHull.obj",
        "IowaT1.obj", "IowaT2.obj", "IowaT3.obj",
        "IowaT1Guns.obj", "IowaT2Guns.obj", "IowaT3Guns.obj"
    };

    // Reads the ship models ahead of time, but only when FluidLab is installed.
    public static void PrewarmModels()
    {
        // Looks for the FluidLab assembly by name among the loaded assemblies, without going
        // through FluidLabBridge.
        if (_preloaded || !Enabled || Main.QuestMode) return;
        bool haveLab = false;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            if (string.Equals(asm.GetName().Name, "FluidLab", StringComparison.OrdinalIgnoreCase)) { haveLab = true; break; }
        if (!haveLab) return;                  // no FluidLab -> this mod never gets deep water
        if (!ModelAvailable()) return;
        // Prefetches all files first, then loads them one by one.
        for (int i = 0; i < ShipFiles.Length; i++) AssetLoader.PrefetchObj(ShipFiles[i]);
        LoadShipModels();
        _preloaded = true;
    }

    /// <summary>
    /// All seven battleship files must be present. The first missing one is logged once for the
    /// life of the process; later calls just return false.
    /// </summary>
    static bool ModelAvailable()
    {
        string[] needed = { "IowaHull.obj", "IowaT1.obj", "IowaT2.obj", "IowaT3.obj",
                            "IowaT1Guns.obj", "IowaT2Guns.obj", "IowaT3Guns.obj" };
        for (int i = 0; i < needed.Length; i++)
            if (!AssetLoader.HasFile(needed[i]))
            {
                if (!_modelMissingLogged)
                {
                    _modelMissingLogged = true;
                    MelonLogger.Warning($"[Battleships] {needed[i]} is missing from UserData/TripodInvasion/Battleship, so the battleships are off.");
                }
                return false;
            }
        return true;
    }
    static bool _modelMissingLogged;

    // Open water beside the Tripod, broadside on to it: tries several distances and a
    // few degrees either side of the bearing until the whole hull fits.
    static bool FindStation(Vector3 tripod, Vector3 bearing, out Vector3 station, out Vector3 heading, out float waterY)
    {
        station = heading = Vector3.zero;
        waterY = 0f;
        // Distances form the outer loop: with StationDistance 450 they are 450, 330, 600, 260, 650
        // and 800 m. For each distance the bearing is tried, then 18° and 36° to either side, so
        // at most 30 tests are made, preferred distance first.
        float[] dists = { StationDistance, StationDistance - 120f, StationDistance + 150f, 260f, 650f, 800f };
        float[] spreads = { 0f, 18f, -18f, 36f, -36f };
        for (int d = 0; d < dists.Length; d++)
            for (int s = 0; s < spreads.Length; s++)
            {
                Vector3 dir = Quaternion.Euler(0, spreads[s], 0) * bearing;
                Vector3 p = tripod + dir * dists[d];
                // Heading at right angles to the bearing, so the ship lies broadside to the
                // Tripod; for bearing (1,0,0) the heading is (0,0,1).
                Vector3 h = new Vector3(-dir.z, 0, dir.x);
                if (!ShipFits(p, h, out float wy)) continue;
                // The station takes the water surface height that ShipFits found.
                station = new Vector3(p.x, wy, p.z);
                heading = h;
                waterY = wy;
                return true;
            }
        return false;
    }

    static bool ShipFits(Vector3 p, Vector3 heading, out float waterY)
    {
        return ShipFits(p, heading, HalfLength, HalfBeam, out waterY);
    }
    /// <summary>
    /// Samples seven points of the hull footprint: centre, bow, stern, both beam edges and the two
    /// quarter points. For the Iowa these lie 136 m and 68 m along the heading and 17 m across.
    /// Every point must be water, not another liquid, and within 2 m of the centre's surface
    /// height, which becomes waterY.
    /// </summary>
    static bool ShipFits(Vector3 p, Vector3 heading, float halfLen, float halfBeam, out float waterY)
    {
        waterY = 0f;
        Vector3 side = new Vector3(heading.z, 0, -heading.x);
        Vector3[] pts = { p, p + heading * halfLen, p - heading * halfLen, p + side * halfBeam, p - side * halfBeam,
                          p + heading * (halfLen * 0.5f), p - heading * (halfLen * 0.5f) };
        float y = 0f;
        for (int i = 0; i < pts.Length; i++)
        {
            if (!FluidLabBridge.LiquidAtXZ(pts[i].x, pts[i].z, out float wy, out LiquidKind kind) ||
                kind != LiquidKind.Water) return false;
            if (i == 0) y = wy;
            else if (Mathf.Abs(wy - y) > 2f) return false;
        }
        waterY = y;
        return true;
    }

    /// <summary>
    /// Backs the start point away from the station along the heading by 900, 650, 450, 300 or 150 m
    /// and takes the first that fits, so the ship steams in along its station line. If none fits,
    /// it starts on the station itself. Returns false, leaving Ships untouched, if the model could
    /// not be built.
    /// </summary>
    static bool SpawnShip(Vector3 tripod, Vector3 side, Vector3 station, Vector3 heading, float waterY, string name, bool burke = false)
    {
        float hl = burke ? BurkeHalfLength : HalfLength, hb = burke ? BurkeHalfBeam : HalfBeam;
        Vector3 start = station;
        float[] backs = { ApproachDistance, 650f, 450f, 300f, 150f };
        for (int b = 0; b < backs.Length; b++)
        {
            Vector3 p = station - heading * backs[b];
            if (!ShipFits(p, heading, hl, hb, out float wy)) continue;
            start = new Vector3(p.x, wy, p.z);
            break;
        }

        // Loiter ends sit 200 m either side of the station. Yaw comes from the heading: (0,0,1)
        // gives 0° and (1,0,0) gives 90°.
        var s = new Ship
        {
            Name = name, Side = side, Station = station, LoiterA = station - heading * 200f,
            LoiterB = station + heading * 200f, Pos = start, WaterY = waterY,
            Yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg,
            Speed = FlankSpeed, Bob = UnityEngine.Random.Range(0f, 6.28f),
            ListSign = UnityEngine.Random.value < 0.5f ? -1f : 1f
        };

        if (!(burke ? BuildBurke(s) : BuildModel(s))) return false;
        Ships.Add(s);
        // Place with dt 0 sets the first pose at once, and SetPose moves the transform and deck
        // body straight there.
        Place(s, 0f);
        return true;
    }

    /// <summary>
    /// Only the hull is required. A turret whose housing or guns fail to load stays null, and Aim
    /// skips it. The deck collider uses IowaCollider.obj when it loads and the hull mesh otherwise.
    /// </summary>
    static bool BuildModel(Ship s)
    {
        Mesh hull = AssetLoader.LoadObjScaled("IowaHull.obj", 1f);
        if (hull == null) return false;
        s.Go = new GameObject("Battleship_" + s.Name.Replace(" ", ""));
        s.T = s.Go.transform;

        AddMesh(s.T, "Hull", hull, Vector3.zero);
        for (int i = 0; i < 3; i++)
        {
            string stem = "IowaT" + (i + 1);
            Mesh housing = AssetLoader.LoadObjScaled(stem + ".obj", 1f);
            Mesh guns = AssetLoader.LoadObjScaled(stem + "Guns.obj", 1f);
            if (housing == null || guns == null) continue;
            Transform housingT = AddMesh(s.T, stem, housing, B2G(TurretPivotB[i]));
            // The guns hang off the housing at the barrel spindle, so they turn with the
            // housing and elevate about the spindle.
            Transform gunsT = AddMesh(housingT, stem + "Guns", guns, B2G(GunPivotB[i] - TurretPivotB[i]));
            // Next of 7 + 0.9·i + up to 1.2 s staggers the first salvos: turret 0 fires no sooner
            // than 7 s, turret 2 no sooner than 8.8 s.
            s.Turrets[i] = new Turret { House = housingT, Guns = gunsT, Aft = TurretAft[i],
                                          Next = 7f + i * 0.9f + UnityEngine.Random.Range(0f, 1.2f) };
            SolidPart(housingT);
        }
        MakeWalkable(s, AssetLoader.LoadObjScaled("IowaCollider.obj", 1f) ?? hull);

        // Spatial source for gunfire: full level within 120 m, fading linearly to 4000 m. The
        // engine gets its own source in AddEngine.
        s.Audio = s.Go.AddComponent<AudioSource>();
        if (s.Audio != null) { s.Audio.spatialBlend = 1f; s.Audio.minDistance = 120f; s.Audio.maxDistance = 4000f;
            s.Audio.rolloffMode = AudioRolloffMode.Linear; s.Audio.playOnAwake = false; s.Audio.dopplerLevel = 0f; }
        AddEngine(s);
        return true;
    }

    // Parts turn about their own origin, so each one is spawned at the local position
    // that puts it where it was cut from in Blender.
    static Transform AddMesh(Transform parent, string name, Mesh mesh, Vector3 localPos)
    {
        // Materials come from AssetLoader, keyed on the mesh with a grey fallback colour; shadows
        // are off for every part.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, new Color(0.45f, 0.47f, 0.5f), "battleship");
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    // ---------------------------------------------------------- motion

    public static void Tick(float dt)
    {
        // Once every ship, shell and missile is gone there is nothing to do. Shells and missiles
        // keep flying after their ships are removed.
        if (Ships.Count == 0 && Shells.Count == 0 && Missiles.Count == 0) return;
        try
        {
            // A dead or missing target is replaced by the nearest live Tripod, or by null when
            // none is left.
            if (_target == null || _target.IsDead) _target = NextTarget();
            // Restation runs for every ship, but only on the frame this 5 s timer runs out.
            _stationT -= dt;
            bool nudge = _stationT <= 0f;
            if (nudge) _stationT = 5f;

            for (int i = Ships.Count - 1; i >= 0; i--)
            {
                Ship s = Ships[i];
                // A ship whose GameObject was destroyed elsewhere is dropped along with its deck
                // registration.
                if (s.Go == null) { DeckRide.Unregister(s.Body); Ships.RemoveAt(i); continue; }
                // Engine sound is updated before the sinking branch so it can fade while the ship
                // goes down.
                UpdateEngine(s, dt);
                if (s.Sinking)
                {
                    // UpdateSinking returns false at the end of the sink; only then is the ship
                    // destroyed.
                    if (!UpdateSinking(s, dt))
                    {
                        DeckRide.Unregister(s.Body);
                        UnityEngine.Object.Destroy(s.Go);
                        Ships.RemoveAt(i);
                    }
                    continue;
                }
                if (nudge && _target != null) Restation(s);
                // With no target, a ship more than 2200 m from the player is removed, as is any
                // ship when no player head is found. A ship is kept while the player stands on its
                // deck.
                if (_target == null && FarFromPlayer(s.Pos, 2200f) && DeckRide.CurrentDeck != s.Body)
                { DeckRide.Unregister(s.Body); UnityEngine.Object.Destroy(s.Go); Ships.RemoveAt(i); continue; }

                // A ram run or its aftermath takes over movement; otherwise Steer moves the ship.
                // Place then stores the pose for the new position before the guns aim.
                if (!UpdateRam(s, dt)) Steer(s, dt);
                Place(s, dt);
                if (s.Burke) AimBurke(s, dt); else Aim(s, dt);
            }
            // Shells and missiles update after all ships, followed by destroyer retries and the
            // Tripods' return fire.
            UpdateShells(dt);
            UpdateMissiles(dt);
            RetryDestroyer(dt);
            TripodsFightBack(dt);
        }
        catch (Exception ex) { MelonLogger.Warning("[Battleships] " + ex.Message); }
    }

    static TripodController NextTarget()
    {
        // Picks the live Tripod whose ground point is nearest the first ship, comparing squared
        // distances. With no usable first ship, the world origin is the reference.
        TripodController best = null;
        float bestD = float.MaxValue;
        Vector3 sp = Ships.Count > 0 && Ships[0].Go != null ? Ships[0].Pos : Vector3.zero;
        for (int i = 0; i < Main.ActiveTripods.Count; i++)
        {
            var t = Main.ActiveTripods[i];
            if (t == null || t.IsDead) continue;
            float d = (t.GroundPosition - sp).sqrMagnitude;
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    // The station follows the Tripod as long as the new spot still fits the whole hull;
    // moves of less than 60 m are ignored.
    static void Restation(Ship s)
    {
        Vector3 tp = _target.GroundPosition;
        // Same broadside rule as FindStation, so the ship keeps lying side-on to the Tripod.
        Vector3 heading = new Vector3(-s.Side.z, 0, s.Side.x);
        // Only the exact bearing and distance are tried here; if the hull does not fit, the old
        // station stays.
        Vector3 want = tp + s.Side * (s.Burke ? DestroyerStation : StationDistance);
        if (!ShipFits(want, heading, s.HalfLen, s.HalfBm, out float wy)) return;
        Vector3 chosen = new Vector3(want.x, wy, want.z);
        // Moves under 60 m (compared as 3600 squared) leave the station as it is.
        if ((chosen - s.Station).sqrMagnitude < 60f * 60f) return;
        s.Station = chosen;
        s.LoiterA = chosen - heading * 200f;
        s.LoiterB = chosen + heading * 200f;
        // Clearing Loitering sends the ship to the new station before it starts pacing again.
        s.Loitering = false;
    }

    /// <summary>
    /// The one deck body being held and the time the hold ends; a new call replaces the previous
    /// hold.
    /// </summary>
    static Rigidbody _holdBody;
    static float _holdUntil;

    // Slows the ship with this deck for a moment while a rescue is under way.
    public static void HoldForRescue(Rigidbody body)
    {
        _holdBody = body;
        _holdUntil = Time.time + 1.5f;
    }

    static void Steer(Ship s, float dt)
    {
        Vector3 fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
        Vector3 target;
        float wantSpeed;
        // With no target the ship keeps going straight ahead at 70% of flank speed, 11.9 m/s with
        // the default.
        if (_target == null) { target = s.Pos + fwd * 500f; wantSpeed = FlankSpeed * 0.7f; }
        else if (!s.Loitering)
        {
            target = s.Station;
            float left = Flat(s.Pos, s.Station);
            // Speed eases from StationSpeed at 60 m out to FlankSpeed at 320 m. At 190 m out it is
            // halfway: 11 m/s with the defaults.
            wantSpeed = Mathf.Lerp(StationSpeed, FlankSpeed, Mathf.InverseLerp(60f, 320f, left));
            // Within 70 m the ship starts pacing. It heads first for whichever loiter end lies
            // ahead of the bow, so it does not turn about.
            if (left < 70f) { s.Loitering = true; s.LoiterToB = Vector3.Dot(s.LoiterB - s.Pos, fwd) > 0f; }
        }
        else
        {
            target = s.LoiterToB ? s.LoiterB : s.LoiterA;
            wantSpeed = StationSpeed;
            // Within 50 m of the current end it turns for the other one; the two ends are 400 m
            // apart.
            if (Flat(s.Pos, target) < 50f) s.LoiterToB = !s.LoiterToB;
        }
        Vector3 to = new Vector3(target.x - s.Pos.x, 0, target.z - s.Pos.z);
        // With under 1 m to go, the current heading is kept.
        float wantYaw = to.sqrMagnitude > 1f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : s.Yaw;
        // Turn rate scales with speed: 2.4°/s at 8 m/s, down to 0.84°/s when slow and up to
        // 3.36°/s at 11.2 m/s or more.
        float turn = TurnRate * Mathf.Clamp(s.Speed / 8f, 0.35f, 1.4f);

        // Looks past the bow by 30 m plus six seconds of travel; an Iowa at 17 m/s checks a point
        // 268 m from its centre.
        Vector3 ahead = s.Pos + fwd * (s.HalfLen + 30f + s.Speed * 6f);
        if (!FluidLabBridge.LiquidAtXZ(ahead.x, ahead.z, out _, out LiquidKind k) || k != LiquidKind.Water)
        { wantSpeed = Mathf.Min(wantSpeed, 1.5f);
          // If there is land or another liquid ahead, the ship crawls at 1.5 m/s at most and turns
          // back toward its station at twice the rate.
          Vector3 back = new Vector3(s.Station.x - s.Pos.x, 0, s.Station.z - s.Pos.z);
          if (back.sqrMagnitude > 1f) wantYaw = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
          turn *= 2f; }

        // A rescue hold caps speed at 3.5 m/s and lets speed change faster: 1.1 instead of 0.6 m/s
        // per second.
        if (s.Body != null && s.Body == _holdBody && Time.time < _holdUntil) wantSpeed = Mathf.Min(wantSpeed, 3.5f);
        s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, wantYaw, turn * dt);
        s.Speed = Mathf.MoveTowards(s.Speed, wantSpeed, ((s.Body != null && s.Body == _holdBody && Time.time < _holdUntil) ? 1.1f : 0.6f) * dt);

        fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
        // The ship moves only if the next point is water, taking that point's surface height;
        // otherwise it stops dead for this frame.
        Vector3 next = s.Pos + fwd * (s.Speed * dt);
        if (FluidLabBridge.LiquidAtXZ(next.x, next.z, out float ny, out LiquidKind nk) && nk == LiquidKind.Water)
        { s.Pos = new Vector3(next.x, ny, next.z); s.WaterY = ny; }
        else s.Speed = 0f;
    }

    // Only the hull heave and roll - the lean and sink belong to the sinking routine and are left alone
    static void Place(Ship s, float dt)
    {
        s.Bob += dt;
        // Roll and pitch in degrees from slow sines of different periods, plus a heave of up to
        // 0.35 m.
        float bobX = 0.6f * Mathf.Sin(s.Bob * 0.42f);
        float bobZ = 0.35f * Mathf.Sin(s.Bob * 0.31f + 1f);
        float heave = 0.35f * Mathf.Sin(s.Bob * 0.5f);
        // Motion is cut to 40% while the player stands on this deck.
        if (s.Body != null && DeckRide.CurrentDeck == s.Body) { bobX *= 0.4f; bobZ *= 0.4f; heave *= 0.4f; }
        // The extra 90° about up puts the hull's local -x, where the bow parts sit, along the
        // heading.
        SetPose(s, new Vector3(s.Pos.x, s.WaterY + heave, s.Pos.z),
                   Quaternion.Euler(0, s.Yaw + 90f, 0) * Quaternion.Euler(bobX, 0, bobZ));
    }

    // The pose is only stored here; once placed, a ship with a deck body is moved by
    // DeckRide in FixedTick so the player standing on it rides along.
    static void SetPose(Ship s, Vector3 pos, Quaternion rot)
    {
        s.PosePos = pos;
        s.PoseRot = rot;
        // Ships without a deck body, and every ship's first pose, are placed directly. After that,
        // only FixedTick moves a ship that has a body.
        if (s.Body == null || !s.Placed) { s.T.position = pos; s.T.rotation = rot;
            if (s.Body != null) { s.Body.position = pos; s.Body.rotation = rot; } s.Placed = true; }
    }

    public static void FixedTick(float fdt)
    {
        // Ships not yet placed are skipped, so DeckRide only ever receives a pose that has
        // actually been set.
        for (int i = 0; i < Ships.Count; i++)
        {
            Ship s = Ships[i];
            if (s.Body == null || s.Go == null || !s.Placed) continue;
            DeckRide.Move(s.Body, s.PosePos, s.PoseRot);
        }
    }

    // ---------------------------------------------------------- gunnery

    static void Aim(Ship s, float dt)
    {
        // Turrets aim at the target's hood pivot; without one, nothing turns.
        if (_target == null || _target.Parts == null || _target.Parts.HoodPivot == null) return;
        Vector3 tgt = _target.Parts.HoodPivot.position;

        for (int i = 0; i < 3; i++)
        {
            Turret tr = s.Turrets[i];
            if (tr == null || tr.House == null) continue;

            // Worked out in the hull's local space so the turret turns with the ship
            Vector3 local = s.T.InverseTransformPoint(tgt) - tr.House.localPosition;
            // The rest direction is where the turret points at zero yaw: local -x (the bow) for
            // forward mounts and +x for the aft one. The signed angle about up from that direction
            // is the wanted traverse.
            Vector3 rest = tr.Aft ? Vector3.right : Vector3.left;
            Vector3 flat = new Vector3(local.x, 0, local.z);
            float wantYaw = flat.sqrMagnitude > 1f ? Vector3.SignedAngle(rest, flat, Vector3.up) : 0f;
            // Beyond ±150° the turret cannot bear: it waits at the arc limit and holds fire.
            bool bears = Mathf.Abs(wantYaw) <= 150f;
            wantYaw = Mathf.Clamp(wantYaw, -150f, 150f);
            tr.Yaw = Mathf.MoveTowardsAngle(tr.Yaw, wantYaw, TraverseRate * dt);
            tr.House.localRotation = Quaternion.AngleAxis(tr.Yaw, Vector3.up);

            Vector3 gp = tr.Guns.position;
            float dist = new Vector2(tgt.x - gp.x, tgt.z - gp.z).magnitude;
            // Elevation aims straight at the hood plus 1.5°, clamped to -2..40°. A hood 200 m up
            // at 2000 m gives about 7.2°.
            float wantEl = Mathf.Clamp(Mathf.Atan2(tgt.y - gp.y, Mathf.Max(1f, dist)) * Mathf.Rad2Deg + 1.5f, -2f, 40f);
            tr.El = Mathf.MoveTowards(tr.El, wantEl, ElevateRate * dt);
            // Guns turn about local z, and the aft turret faces the other way, so its elevation
            // sign flips.
            tr.Guns.localRotation = Quaternion.AngleAxis(tr.Aft ? tr.El : -tr.El, Vector3.forward);

            // Counts as laid only within 2° of traverse and 1.5° of elevation.
            bool laid = bears && Mathf.Abs(Mathf.DeltaAngle(tr.Yaw, wantYaw)) < 2f && Mathf.Abs(tr.El - wantEl) < 1.5f;
            tr.Next -= dt;
            // Next keeps counting down while the turret is not laid, so a turret that comes to
            // bear after its cooldown fires at once. The range limit is 2500 m horizontally from
            // the guns.
            if (!laid || tr.Next > 0f || Shells.Count >= MaxShells || dist >= 2500f) continue;
            tr.Next = SalvoInterval * UnityEngine.Random.Range(0.85f, 1.2f);
            FireSalvo(s, tr, tgt);
        }
    }

    static void FireSalvo(Ship s, Turret tr, Vector3 tgt)
    {
        // Barrel axis in world space, taken from the guns' rest direction, so it includes the
        // current traverse and elevation.
        Vector3 axis = tr.Guns.TransformDirection(tr.Aft ? Vector3.right : Vector3.left);
        for (int b = 0; b < 3; b++)
        {
            // Mouth of barrel b in the guns' frame: BarrelLength along the axis, BarrelDrop below
            // the spindle, plus the barrel's sideways offset.
            Vector3 mouth = new Vector3(tr.Aft ? BarrelLength : -BarrelLength, BarrelDrop, -BarrelY[b]);
            Vector3 from = tr.Guns.TransformPoint(mouth);
            BattleFX.MuzzleBlast(from, axis, 3.2f * 1f);

            // Some rounds miss and come down on the ground or water around the Tripod
            bool short_ = UnityEngine.Random.value < MissChance;
            // A hit aims at a random point within 7 m sideways and -4..6 m vertically of the hood.
            Vector3 land = tgt + new Vector3(UnityEngine.Random.Range(-7f, 7f), UnityEngine.Random.Range(-4f, 6f), UnityEngine.Random.Range(-7f, 7f));
            if (short_)
            {
                // A miss lands within 45 m of the Tripod's feet, at ground or water height. It
                // carries no target, so Impact treats it as a plain explosion.
                Vector3 g = _target.GroundPosition + new Vector3(UnityEngine.Random.Range(-45f, 45f), 0f, UnityEngine.Random.Range(-45f, 45f));
                land = new Vector3(g.x, GroundOrWater(g), g.z);
            }
            // Each round starts 2 m ahead of the mouth; the three barrels are staggered by 0, 0.06
            // and 0.12 s.
            LaunchShell(from + axis * 2f, land, short_ ? null : _target, b * 0.06f);
        }
        if (s.Audio != null)
        {
            AudioClip c = AssetLoader.GetClip("tankfire");
            // Pitched down to 0.42–0.50 for a heavier gun sound.
            if (c != null) { s.Audio.pitch = UnityEngine.Random.Range(0.42f, 0.50f); s.Audio.PlayOneShot(c, 1f); }
        }
        ExplosionVFX.ShakeFromDistance(tr.Guns.position, 1500f, 0.35f, 0.5f);

        // The blast rings the water beside the turret
        Vector3 spot = tr.Guns.position + new Vector3(axis.x, 0, axis.z).normalized * 22f;
        // The ring appears only if a water surface lies within 40 m of a point 22 m out along the
        // horizontal barrel direction.
        if (FluidLabBridge.SurfaceAt(spot, 40f, out float wy))
            BattleFX.WaterRing(new Vector3(spot.x, wy, spot.z), 30f, LiquidKind.Water);
    }

    static float GroundOrWater(Vector3 p)
    {
        // Starts from p.y as the fallback and casts down from 300 m above p over 800 m to find
        // ground. It then takes the water surface instead if that lies higher, so a round never
        // lands below water.
        float g = p.y;
        if (Physics.Raycast(new Vector3(p.x, p.y + 300f, p.z), Vector3.down, out RaycastHit h, 800f,
                            -1, QueryTriggerInteraction.Ignore))
            g = h.point.y;
        if (FluidLabBridge.LiquidAtXZ(p.x, p.z, out float wy, out _) && wy > g) g = wy;
        return g;
    }

    // -------------------------------------------------------------- shells

    class Shell
    {
        public GameObject Go;
        public LineRenderer Line;
        /// <summary>
        /// From and To fix the flight; Pos holds last frame's point and is used to lay the tail.
        /// </summary>
        public Vector3 From, To, Pos;
        /// <summary>
        /// T runs up from minus the stagger delay; Duration is the flight time in seconds.
        /// </summary>
        public float T, Duration;
        public float Damage = -1f;                 // <0 = normal Iowa round
        public bool Hit;
        public TripodController Target;
    }

    /// <summary>
    /// Shells from every ship; UpdateShells removes each one on impact.
    /// </summary>
    static readonly List<Shell> Shells = new List<Shell>();

    static Material _tracerMat;
    static Shell LaunchShell(Vector3 from, Vector3 to, TripodController target, float delay)
    {
        // The tracer material is made once and kept for all shells.
        if (_tracerMat == null)
        {
            _tracerMat = AssetLoader.CreateSafeMaterial(null, Color.white, "Battleship_Tracer");
            if (_tracerMat != null) { _tracerMat.renderQueue = 3008; AssetLoader.Persist(_tracerMat); }
        }
        // Flight time is distance over ShellSpeed, with a 0.3 s minimum for very close shots.
        var sh = new Shell
        {
            From = from, To = to, Pos = from, Target = target,
            Duration = Mathf.Max(0.3f, Vector3.Distance(from, to) / ShellSpeed),
            T = -delay,
            // The line starts disabled until the round leaves the muzzle, so a round waiting
            // out its stagger does not show at the gun.
            Go = new GameObject("BattleshipShell")
        };
        sh.Line = sh.Go.AddComponent<LineRenderer>();
        if (sh.Line != null)
        {
            sh.Line.positionCount = 2;
            sh.Line.useWorldSpace = true;
            sh.Line.startWidth = 0.06f; sh.Line.endWidth = 0.5f;
            sh.Line.sharedMaterial = _tracerMat;       // shared; reference held so GC cannot collect it
            sh.Line.enabled = false;
        }
        Shells.Add(sh);
        return sh;
    }

    static void UpdateShells(float dt)
    {
        for (int i = Shells.Count - 1; i >= 0; i--)
        {
            Shell sh = Shells[i];
            sh.T += dt;
            // A staggered round waits here until its delay has run out.
            if (sh.T < 0f) continue;

            float u = Mathf.Clamp01(sh.T / sh.Duration);
            // A straight line plus a parabolic lift of distance × 0.1 × u(1−u): a 2000 m shot
            // rises 50 m above the line at mid-flight.
            Vector3 p = Vector3.Lerp(sh.From, sh.To, u) + Vector3.up * (Vector3.Distance(sh.From, sh.To) * 0.1f * u * (1f - u));
            if (sh.Line != null)
            {
                sh.Line.enabled = true;
                Vector3 back = p - sh.Pos;
                // The streak is 22 m long, laid back along the direction moved since last frame.
                // On the first drawn frame Pos still equals From, so the streak trails back toward
                // the gun.
                Vector3 tail = back.sqrMagnitude > 1e-4f ? p - back.normalized * 22f : p;
                sh.Line.SetPosition(0, tail);
                sh.Line.SetPosition(1, p);
                FogFade.Tracer(sh.Line, p);
                // A smoke puff every third frame, 30% of the way back from the head.
                if (Time.frameCount % 3 == 0)
                    BattleFX.MissileSmoke(p - (p - tail) * 0.3f, 0.35f);
            }
            sh.Pos = p;

            // At u = 1 the round sits exactly on To.
            if (u >= 1f)
            {
                Impact(sh);
                if (sh.Go != null) UnityEngine.Object.Destroy(sh.Go);
                Shells.RemoveAt(i);
            }
        }
    }

    static void Impact(Shell sh)
    {
        // If the target died in flight, the round becomes a plain ground burst at its landing
        // height.
        TripodController t = sh.Target;
        if (t != null && !t.IsDead)
        {
            if (t.ShieldActive) t.OnShieldImpact(sh.To, 1f);
            ExplosionVFX.SpawnAt(sh.To, 7f, float.NaN);
            // An Iowa round does ShellDamage (40); destroyer rounds carry their own value.
            // Cosmetic visits do no damage.
            if (!_cosmetic) t.TakeDamage(sh.Damage > 0f ? sh.Damage : ShellDamage, false);
        }
        else
            ExplosionVFX.SpawnAt(sh.To, 9f, sh.To.y);
    }

    /// <summary>
    /// Countdown to the next Tripod attack check; the first check comes after 8 s.
    /// </summary>
    static float _attackT = 8f;
    static void TripodsFightBack(float dt)
    {
        // Now and then a Tripod in range turns its heat ray on the nearest ship;
        // never on a cosmetic visit.
        if (_cosmetic || Ships.Count == 0) return;
        // Time since a Tripod was last granted an attack on a ship.
        _sinceShipAttack += dt;
        _attackT -= dt;
        if (_attackT > 0f) return;

        // The current target gets the first try, then every other Tripod in list order; the first
        // accepted request ends the check.
        if (TryShipAttack(_target)) return;
        for (int i = 0; i < Main.ActiveTripods.Count; i++)
        {
            TripodController t = Main.ActiveTripods[i];
            if (t != _target && TryShipAttack(t)) return;
        }
        _attackT = TripodAttackRetry;      // nothing worth shooting at right now
    }

    static bool TryShipAttack(TripodController t)
    {
        // Dead Tripods and Uberpods never attack ships here.
        if (t == null || t.IsDead || t.IsUberpod) return false;
        Ship nearest = null;
        float best = float.MaxValue;
        Vector3 tp = t.GroundPosition;
        for (int i = 0; i < Ships.Count; i++)
        {
            Ship sp = Ships[i];
            if (sp.Sinking || sp.Go == null) continue;
            float d = Flat(sp.Pos, tp);
            if (d < best) { best = d; nearest = sp; }
        }
        // Only the nearest ship still afloat is considered, and only within 700 m horizontally.
        if (nearest == null || best > TripodAttackRange) return false;

        // After a long stretch without an attack on a ship the Tripod is pressed to take the shot.
        if (!t.RequestAttackPoint(nearest.Pos, TripodAttackRange + 50f, _sinceShipAttack > TripodShipPatience)) return false;

        // The next attack check comes in 8 to 13 s with the defaults.
        _attackT = TripodAttackInterval * UnityEngine.Random.Range(0.8f, 1.3f);
        _sinceShipAttack = 0f;
        MelonLogger.Msg($"[Battleships] The Tripod is turning its heat ray on the {nearest.Name}!");
        return true;
    }

    public static void OnHeatRayAt(Vector3 point)
    {
        if (Ships.Count == 0) return;
        for (int i = 0; i < Ships.Count; i++)
        {
            Ship s = Ships[i];
            if (s.Sinking || s.Go == null) continue;

            // The hit point in hull space, where local x runs along the length and z across the
            // beam. The box is the hull plus 8 m at each end and 10 m at each side.
            Vector3 lp = s.T.InverseTransformPoint(point);
            if (Mathf.Abs(lp.x) > s.HalfLen + 8f || Mathf.Abs(lp.z) > s.HalfBm + 10f) continue;
            if (lp.y > 60f || lp.y < -15f) continue;          // tall enough for a gun mast

            // Each call adds one frame's deltaTime, and Burn is never lowered, so contact adds up
            // across separate bursts; 1.6 s in total sinks the ship.
            s.Burn += Time.deltaTime;
            // The radio call comes once the burn passes 0.3 s.
            if (!s.HitSaid && s.Burn > 0.3f) { s.HitSaid = true; Radio.Say("radio_ship_hit", 8f); }
            if (UnityEngine.Random.value < 0.25f)
                ExplosionVFX.SpawnImpactSparks(point, Vector3.up, false, 10);
            if (s.Burn >= BeamSecondsToKill) BeginSinking(s, point);
        }
    }

    static void BeginSinking(Ship s, Vector3 hit)
    {
        s.Sinking = true;
        s.SinkT = 0f;
        s.BoomT = 0.8f;
        // A big blast above the hit point and a second one at a random deck spot, both using the
        // waterline as ground height.
        ExplosionVFX.SpawnAt(hit + Vector3.up * 12f, 26f * 1f, s.WaterY);
        ExplosionVFX.SpawnAt(s.T.TransformPoint(new Vector3(R(s, 60f), s.DeckH + 6f, 0f)), 18f, s.WaterY);
        ExplosionVFX.ShakeFromDistance(hit, 2500f, 0.8f, 1.2f);
        // Four fires along the deck, each lasting 70% of the sink time: 33.6 s with the defaults.
        for (int i = 0; i < 4; i++)
            MovieFX.StartFire(s.T.TransformPoint(new Vector3(R(s, 100f), s.DeckH + 2f, UnityEngine.Random.Range(-8f, 8f))),
                              SinkSeconds * 0.7f, 2.2f);
        MelonLogger.Msg($"[Battleships] The {s.Name} is burning and going down!");
        UberpodCage.Notify("SHIP HIT", $"The {s.Name} is sinking!");
        Radio.Say("radio_ship_sinking", 10f);
        // The deck under a sinking player is about to go under; bring him back first.
        if (s.Body != null && DeckRide.CurrentDeck == s.Body) RescueMission.RequestDelayed(6f, $"the {s.Name} is sinking");
    }

    /// <summary>
    /// Random offset along the hull, given in Iowa metres and scaled to this hull's length. R(s,
    /// 100) spans ±100 m on the Iowa and about ±56.6 m on the destroyer, whose half length is 77 m.
    /// </summary>
    static float R(Ship s, float iowa) { float k = iowa * s.HalfLen / HalfLength; return UnityEngine.Random.Range(-k, k); }

    static bool UpdateSinking(Ship s, float dt)
    {
        s.SinkT += dt;
        // u runs from 0 to 1 over SinkSeconds.
        float u = Mathf.Clamp01(s.SinkT / SinkSeconds);

        // The ship drifts on, losing 1.2 m/s each second, with no water check of the kind Steer
        // makes.
        s.Speed = Mathf.MoveTowards(s.Speed, 0f, 1.2f * dt);
        Vector3 fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
        s.Pos += fwd * (s.Speed * dt);
        // The list eases in to 28° on the ListSign side and is reached at 80% of the sink time,
        // 38.4 s.
        float list = s.ListSign * 28f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s.SinkT / (SinkSeconds * 0.8f)));
        float trim = -9f * u * u;                                // bow rides higher as the stern goes
        // Depth grows with u cubed, so the hull stays near the surface at first. At half time the
        // Iowa is 7.5 m down; at the end it is 60 m down, or 38 m for the destroyer.
        float down = s.SinkDepth * u * u * u;
        SetPose(s, new Vector3(s.Pos.x, s.WaterY - down, s.Pos.z),
                   Quaternion.Euler(0, s.Yaw + 90f, 0) * Quaternion.Euler(list, 0, trim));

        s.SmokeT -= dt;
        // Smoke puffs every 0.25 s until 90% of the sink.
        if (s.SmokeT <= 0f && u < 0.9f)
        {
            s.SmokeT = 0.25f;
            for (int i = 0; i < 2; i++)
                BattleFX.BlackSmoke(s.T.TransformPoint(new Vector3(R(s, 90f), s.DeckH + 8f, 0f)), 2.5f);
        }
        s.BoomT -= dt;
        // Secondary explosions every 1.5 to 4 s until 75% of the sink.
        if (s.BoomT <= 0f && u < 0.75f)
        {
            s.BoomT = UnityEngine.Random.Range(1.5f, 4f);
            ExplosionVFX.SpawnAt(s.T.TransformPoint(new Vector3(R(s, 110f), s.DeckH + 3f, UnityEngine.Random.Range(-10f, 10f))),
                                 UnityEngine.Random.Range(8f, 15f), s.WaterY);
        }
        s.SplashT -= dt;
        if (s.SplashT <= 0f)
        {
            s.SplashT = 0.4f;
            // Steam and a splash at a random point on either beam edge, at waterline height, every
            // 0.4 s.
            Vector3 edge = s.T.TransformPoint(new Vector3(R(s, 120f), 0f, UnityEngine.Random.value < 0.5f ? -s.HalfBm : s.HalfBm));
            Vector3 wp = new Vector3(edge.x, s.WaterY, edge.z);
            BattleFX.Steam(wp, 2f, LiquidKind.Water);
            BattleFX.WaterSplash(wp, 1.5f, LiquidKind.Water);
        }

        // Returning false tells Tick to destroy the ship.
        if (u >= 1f) { MelonLogger.Msg($"[Battleships] The {s.Name} has gone under."); return false; }
        return true;
    }

    public static void Clear()
    {
        // Deck bodies are unregistered before their objects are destroyed.
        for (int i = 0; i < Ships.Count; i++) { DeckRide.Unregister(Ships[i].Body); if (Ships[i].Go != null) UnityEngine.Object.Destroy(Ships[i].Go); }
        Ships.Clear();
        ClearMissiles();
        for (int i = 0; i < Shells.Count; i++) if (Shells[i].Go != null) UnityEngine.Object.Destroy(Shells[i].Go);
        Shells.Clear();
        _target = null;
    }

    public static string Status()
    {
        // For example "Battleships: 2 (1 sinking)".
        if (Ships.Count == 0) return "Battleships: none";
        int sinking = 0;
        for (int i = 0; i < Ships.Count; i++) if (Ships[i].Sinking) sinking++;
        return $"Battleships: {Ships.Count}" + (sinking > 0 ? $" ({sinking} sinking)" : "");
    }

    static bool FarFromPlayer(Vector3 p, float dist)
    {
        // With no player head found, every ship counts as far away.
        if (!ExplosionVFX.TryGetPlayerHead(out Vector3 head)) return true;
        return Flat(p, head) > dist;
    }

    static float Flat(Vector3 a, Vector3 b)
    {
        // Horizontal distance, ignoring height.
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }


    /// <summary>
    /// The Tripod that every ship shoots at and stations on.
    /// </summary>
    static TripodController _target;
    /// <summary>
    /// When set, the guns still fire but do no damage, Tripods never attack the ships, and there
    /// are no Tomahawks, rams or destroyer retries.
    /// </summary>
    static bool _cosmetic;
    /// <summary>
    /// Countdown for the 5 s station update in Tick.
    /// </summary>
    static float _stationT;
    /// <summary>
    /// Seconds since a Tripod was last granted an attack on a ship.
    /// </summary>
    static float _sinceShipAttack;

    // -------- Arleigh Burke: a second, smaller ship that joins the fight --------
    // A destroyer hull with a 5-inch gun, close-in mounts and Tomahawk missiles.

    const float BurkeHalfLength = 77f, BurkeHalfBeam = 10f, BurkeDeck = 7f;

    public static bool DestroyerEnabled = true;
    /// <summary>
    /// Destroyer distance from the Tripod, used by Restation and tried first by SpawnDestroyer.
    /// </summary>
    public static float DestroyerStation = 320f;
    public static float DestroyerShellDamage = 14f;
    /// <summary>
    /// Seconds between 5-inch rounds, scaled by 0.85 to 1.2.
    /// </summary>
    public static float Mk45Interval = 2.6f;
    /// <summary>
    /// Tomahawk spacing, scaled by 0.8 to 1.25: 27.2 to 42.5 s with the default.
    /// </summary>
    public static float TomahawkInterval = 34f;
    public static float TomahawkDamage = 70f;
    public static float TomahawkSpeed = 170f;
    /// <summary>
    /// Horizontal range within which close-in bursts may start. The damage rate applies per second
    /// with two mounts drawing and is halved with one.
    /// </summary>
    public static float CloseInRange = 1600f;
    public static float CloseInDamagePerSec = 6f;

    // The destroyer's moving parts and their state.
    class BurkeParts
    {
        /// <summary>
        /// A transform stays null when its part failed to load, and the aiming code checks each one
        /// before turning it.
        /// </summary>
        public Transform Mk45;                 public float Mk45Yaw;
        /// <summary>
        /// Mk45El starts at the model's rest elevation, so the gun begins unrotated.
        /// </summary>
        public Transform Mk45Gun;              public float Mk45El = 7.93f, Mk45Next = 6f;
        public Transform CiwsF, CiwsA;         public float YawCF, YawCA;
        public Transform Mk38P, Mk38S;         public float YawMP, YawMS;
        public float TomNext = 10f;
        public float BurstT, BurstNext = 7f;   // close-in burst window and its cooldown
        /// <summary>
        /// One tracer line per close-in mount, in the order CiwsF, CiwsA, Mk38P, Mk38S, each made
        /// on first use.
        /// </summary>
        public LineRenderer[] Tracers = new LineRenderer[4];
        public Vector3 Helipad;                // local, on the hull part
        public Vector3 VlsFwd, VlsAft;         // launcher caps, local
        /// <summary>
        /// Alternates launches between the forward and aft launchers.
        /// </summary>
        public bool VlsAftNext;
        /// <summary>
        /// Barrel is the length in metres from the gun pivot to the muzzle used by FireMk45.
        /// </summary>
        public float RestEl = 7.93f, Barrel = 6.05f;   // elevation the gun model rests at
    }
    static readonly string[] BurkeFiles =
    {
        "BurkeHull.obj", "BurkeMk45.obj", "BurkeMk45Gun.obj",
        "BurkeCIWS_F.obj", "BurkeCIWS_A.obj", "BurkeMk38_P.obj", "BurkeMk38_S.obj", "Tomahawk.obj"
    };

    /// <summary>
    /// Layout text, read once. It is empty when no layout file is found or reading fails, and Lay
    /// then uses the built-in positions.
    /// </summary>
    static string _burkeLayout;
    static bool _burkeChecked, _burkeOk;

    static bool BurkeAvailable()
    {
        // The result is cached after the first call. A missing file is logged once and disables
        // the destroyer for the rest of the run.
        if (_burkeChecked) return _burkeOk;
        _burkeChecked = true;
        _burkeOk = true;
        for (int i = 0; i < BurkeFiles.Length; i++)
            if (!AssetLoader.HasFile(BurkeFiles[i]))
            {
                _burkeOk = false;
                MelonLogger.Msg($"[Battleships] {BurkeFiles[i]} is not in the folder: no destroyer.");
                break;
            }
        if (_burkeOk)
        {
            try
            {
                string p = AssetLoader.FindAnywhere("Burke_layout.json");
                _burkeLayout = p != null ? File.ReadAllText(p) : "";
            }
            catch { _burkeLayout = ""; }
        }
        return _burkeOk;
    }

    static void LoadBurkeModels()
    {
        if (!DestroyerEnabled || !BurkeAvailable()) return;
        for (int i = 0; i < BurkeFiles.Length; i++) AssetLoader.PrefetchObj(BurkeFiles[i]);
        for (int i = 0; i < BurkeFiles.Length; i++)
        {
            try
            {
                Mesh m = AssetLoader.LoadObjScaled(BurkeFiles[i], 1f);
                if (m != null) AssetLoader.GetMaterialsFor(m, new Color(0.45f, 0.47f, 0.5f), "battleship");
            }
            catch { }
            AssetLoader.PumpWarmup();
        }
    }

    // A part's Blender position from the layout file, or the fallback.
    static Vector3 Lay(string key, Vector3 fallback)
    {
        // Finds the first "key": [x, y, z] entry in the layout text with a pattern rather than a
        // JSON parser and reads the numbers in invariant culture. For example "mk45": [46.1, 0,
        // 7.8] gives (46.1, 0, 7.8); a key with no match returns the fallback.
        if (string.IsNullOrEmpty(_burkeLayout)) return fallback;
        var m = Regex.Match(_burkeLayout, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[\\s*([-0-9.eE]+)\\s*,\\s*([-0-9.eE]+)\\s*,\\s*([-0-9.eE]+)");
        if (!m.Success) return fallback;
        return new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                            float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                            float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    static Transform AddPart(Transform parent, string file, Vector3 localPos)
    {
        // Returns null when the mesh is missing, so callers must allow a missing part.
        Mesh m = AssetLoader.LoadObjScaled(file + ".obj", 1f);
        return m != null ? AddMesh(parent, file, m, localPos) : null;
    }

    static bool BuildBurke(Ship s)
    {
        if (!BurkeAvailable()) return false;
        Mesh hull = AssetLoader.LoadObjScaled("BurkeHull.obj", 1f);
        if (hull == null) return false;
        // The destroyer's size, deck height and shallower 38 m sink depth are set before anything
        // uses them.
        s.Burke = true;
        s.HalfLen = BurkeHalfLength; s.HalfBm = BurkeHalfBeam; s.DeckH = BurkeDeck;
        s.SinkDepth = 38f;
        s.Go = new GameObject("Destroyer_" + s.Name.Replace(" ", ""));
        s.T = s.Go.transform;
        AddMesh(s.T, "Hull", hull, Vector3.zero);

        var b = new BurkeParts();
        s.B = b;

        Vector3 mk45 = Lay("mk45", new Vector3(46.06f, 0f, 7.75f));
        b.Mk45 = AddPart(s.T, "BurkeMk45", B2G(mk45));
        // The gun is a child of the mount, placed at the offset between the two layout positions,
        // so it traverses with the mount and elevates about its own pivot.
        if (b.Mk45 != null) b.Mk45Gun = AddPart(b.Mk45, "BurkeMk45Gun", B2G(Lay("mk45Gun", new Vector3(47.40f, 0f, 10.77f)) - mk45));
        b.CiwsF = AddPart(s.T, "BurkeCIWS_F", B2G(Lay("ciwsF", new Vector3(30.82f, 0f, 12.10f))));
        b.CiwsA = AddPart(s.T, "BurkeCIWS_A", B2G(Lay("ciwsA", new Vector3(-30.34f, 0f, 11.30f))));
        b.Mk38P = AddPart(s.T, "BurkeMk38_P", B2G(Lay("mk38P", new Vector3(-3.85f, 10.20f, 6.35f))));
        b.Mk38S = AddPart(s.T, "BurkeMk38_S", B2G(Lay("mk38S", new Vector3(-3.85f, -10.20f, 6.35f))));
        // Helipad and launcher caps are kept as local points on the hull, not as objects.
        b.Helipad = B2G(Lay("helipad", new Vector3(-64.0f, 0f, 4.35f)));
        b.VlsFwd = B2G(Lay("vlsFwd", new Vector3(37.0f, 0f, 6.98f)));
        b.VlsAft = B2G(Lay("vlsAft", new Vector3(-42.0f, 0f, 7.07f)));

        // The hull and the bigger mounts can be stood on.
        MakeWalkable(s, hull);
        SolidPart(b.Mk45);
        SolidPart(b.CiwsF); SolidPart(b.CiwsA);

        s.Audio = s.Go.AddComponent<AudioSource>();
        if (s.Audio != null)
        {
            s.Audio.spatialBlend = 1f; s.Audio.minDistance = 80f; s.Audio.maxDistance = 3000f;
            s.Audio.rolloffMode = AudioRolloffMode.Linear; s.Audio.playOnAwake = false; s.Audio.dopplerLevel = 0f;
        }
        AddEngine(s);
        return true;
    }

    // The deck gets a rigidbody that DeckRide moves, with the given mesh as its collider.
    static void MakeWalkable(Ship s, Mesh deck)
    {
        try
        {
            // With no mesh the ship gets no deck body, and SetPose then places it directly every
            // frame.
            if (deck == null) return;
            s.Body = DeckRide.MakeDeckBody(s.Go);
            var col = new GameObject("DeckCollider");
            col.transform.SetParent(s.T, false);
            var mc = col.AddComponent<MeshCollider>();
            if (mc != null) mc.sharedMesh = deck;
            // Registered with DeckRide under the ship's name; Tick and Clear unregister it when
            // the ship goes.
            DeckRide.Register(s.Body, s.Name);
        }
        catch (Exception ex) { MelonLogger.Warning($"[Battleships] {s.Name} deck: {ex.Message}"); }
    }

    // A convex collider on a part the player is expected to stand or ride on
    static void SolidPart(Transform part)
    {
        try
        {
            if (part == null) return;
            var mf = part.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            var mc = part.gameObject.AddComponent<MeshCollider>();
            if (mc == null) return;
            // Failures here are swallowed, leaving the part without a collider.
            mc.convex = true;
            mc.sharedMesh = mf.sharedMesh;
        }
        catch { }
    }

    // When the water is too small for the battleships, only the destroyer is sent.
    static void DeployDestroyerOnly(TripodController target, bool cosmetic)
    {
        if (target == null || !BurkeAvailable()) return;
        // Sets the target and cosmetic flag itself, because Deploy returned before setting them.
        _target = target; _cosmetic = cosmetic;
        Vector3 tp = target.GroundPosition;
        Vector3 toPlayer = ExplosionVFX.TryGetPlayerHead(out Vector3 head)
            ? new Vector3(head.x - tp.x, 0, head.z - tp.z) : Vector3.forward;
        if (toPlayer.sqrMagnitude < 1f) toPlayer = Vector3.forward;
        toPlayer.Normalize();
        SpawnDestroyer(tp, toPlayer, new Vector3(toPlayer.z, 0, -toPlayer.x));
        // Resets the retry budget; the first retry comes 6 s later.
        _destroyerTries = 0;
        _destroyerRetryT = 6f;
    }

    static float _destroyerRetryT;
    static int _destroyerTries;
    static void RetryDestroyer(float dt)
    {
        // At most 10 extra attempts, 8 s apart, and only while a fight with damage is under way.
        if (!DestroyerEnabled || _target == null || _target.IsDead || _cosmetic || _destroyerTries >= 10) return;
        // A destroyer already afloat stops the retry on this frame.
        for (int i = 0; i < Ships.Count; i++) if (Ships[i].Burke && !Ships[i].Sinking) return;
        if (Ships.Count == 0) return;
        _destroyerRetryT -= dt;
        if (_destroyerRetryT > 0f) return;
        _destroyerRetryT = 8f;
        _destroyerTries++;
        Vector3 tp = _target.GroundPosition;
        Vector3 toPlayer = ExplosionVFX.TryGetPlayerHead(out Vector3 head)
            ? new Vector3(head.x - tp.x, 0, head.z - tp.z) : Vector3.forward;
        if (toPlayer.sqrMagnitude < 1f) toPlayer = Vector3.forward;
        toPlayer.Normalize();
        SpawnDestroyer(tp, toPlayer, new Vector3(toPlayer.z, 0, -toPlayer.x));
    }

    static void SpawnDestroyer(Vector3 tp, Vector3 toPlayer, Vector3 right)
    {
        try
        {
            if (!DestroyerEnabled || !BurkeAvailable()) return;
            // Only one destroyer at a time; a sinking one does not count.
            for (int i = 0; i < Ships.Count; i++) if (Ships[i].Burke && !Ships[i].Sinking) return;
            // Directions in order: the player's side first, then its two diagonals, the flanks,
            // the far diagonals, and the far side last.
            Vector3[] dirs = { toPlayer, (toPlayer + right).normalized, (toPlayer - right).normalized,
                                right, -right, (-toPlayer + right).normalized, (-toPlayer - right).normalized, -toPlayer };
            // Starts with DestroyerStation (320 m). With 8 directions × 8 distances × 5 angles, up
            // to 320 fits are tried, direction by direction.
            float[] dists = { DestroyerStation, 260f, 420f, 200f, 560f, 150f, 700f, 850f };
            float[] spreads = { 0f, 20f, -20f, 40f, -40f };
            for (int d = 0; d < dirs.Length; d++)
                for (int i = 0; i < dists.Length; i++)
                    for (int s = 0; s < spreads.Length; s++)
                    {
                        Vector3 dir = Quaternion.Euler(0, spreads[s], 0) * dirs[d];
                        Vector3 p = tp + dir * dists[i];
                        Vector3 heading = new Vector3(-dir.z, 0, dir.x);
                        if (!ShipFits(p, heading, BurkeHalfLength, BurkeHalfBeam, out float wy)) continue;
                        // Keep 150 m clear of every other ship and its station
                        bool tooClose = false;
                        for (int j = 0; j < Ships.Count; j++)
                            if (Flat(Ships[j].Station, p) < 150f || Flat(Ships[j].Pos, p) < 150f) { tooClose = true; break; }
                        if (tooClose) continue;
                        // SpawnShip can still fail if the model does not build, and the search
                        // then goes on.
                        if (!SpawnShip(tp, dir, new Vector3(p.x, wy, p.z), heading, wy, "USS Arleigh Burke", true)) continue;
                        MelonLogger.Msg("[Battleships] The destroyer USS Arleigh Burke is coming in too.");
                        Radio.Say("radio_destroyer", 60f);
                        return;
                    }
            // The notice is logged only before any retry has been made.
            if (_destroyerTries == 0) MelonLogger.Msg("[Battleships] No room in the water for the destroyer yet - it keeps trying while the fight goes on.");
        }
        catch (Exception ex) { MelonLogger.Warning("[Battleships] Destroyer: " + ex.Message); }
    }

    static void AddEngine(Ship s)
    {
        try
        {
            // The engine loop has its own source and starts at a random point in the clip, so two
            // ships do not drone in step. The destroyer is at full level within 35 m, a battleship
            // within 55 m.
            AudioClip clip = AssetLoader.LoadWavFile("ship_engine_big.wav");
            if (clip == null) return;
            AudioSource a = s.Go.AddComponent<AudioSource>();
            if (a == null) return;
            a.clip = clip;
            a.loop = true;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = s.Burke ? 35f : 55f;
            a.maxDistance = 1500f;
            a.dopplerLevel = 0f;
            a.volume = 0.8f;
            a.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            a.Play();
            s.Engine = a;
        }
        catch { }
    }

    // Engine volume and pitch follow the speed, a little louder on deck, and the sound
    // fades out as the ship goes under.
    static void UpdateEngine(Ship s, float dt)
    {
        AudioSource a = s.Engine;
        if (a == null) return;
        // Speed as a share of flank, from 0 to 1.
        float spUp = Mathf.Clamp01(s.Speed / FlankSpeed);
        bool deckRide = s.Body != null && DeckRide.CurrentDeck == s.Body;
        // Volume runs from 0.55 at rest to 1.0 at flank, 10% more while riding this deck but
        // capped at 1, and moves toward that value at 0.5 per second.
        float want = (0.55f + 0.45f * spUp) * (deckRide ? 1.1f : 1f);
        // While sinking, the target volume falls to zero by 40% of the sink time, 19.2 s with the
        // defaults.
        if (s.Sinking) want *= Mathf.Clamp01(1f - s.SinkT / (SinkSeconds * 0.4f));
        a.volume = Mathf.MoveTowards(a.volume, Mathf.Min(1f, want), dt * 0.5f);
        // Pitch rises by 0.3 from rest to flank, and the destroyer's base pitch is higher.
        a.pitch = (s.Burke ? 0.95f : 0.82f) + 0.3f * spUp;
        // Less placed in space while the player rides the deck
        a.spatialBlend = Mathf.MoveTowards(a.spatialBlend, deckRide ? 0.55f : 1f, dt);
    }

    // ---- guns ----

    static void AimBurke(Ship s, float dt)
    {
        BurkeParts b = s.B;
        if (b == null || _target == null || _target.Parts == null || _target.Parts.HoodPivot == null) return;
        Vector3 tgt = _target.Parts.HoodPivot.position;
        // Horizontal distance from the hull centre, used for the burst and Tomahawk range checks.
        float dist = Flat(s.Pos, tgt);

        // The 5-inch: slow, heavy rounds.
        if (b.Mk45 != null)
        {
            // The 5-inch rests toward the bow, covers ±165° and traverses at 30°/s.
            float want = MountAngle(s.T, b.Mk45, Vector3.left, tgt, 165f, out bool bearsM);
            b.Mk45Yaw = Mathf.MoveTowardsAngle(b.Mk45Yaw, want, 30f * dt);
            b.Mk45.localRotation = Quaternion.AngleAxis(b.Mk45Yaw, Vector3.up);

            if (b.Mk45Gun != null)
            {
                Vector3 gp = b.Mk45Gun.position;
                float d2 = new Vector2(tgt.x - gp.x, tgt.z - gp.z).magnitude;
                // Aims at the hood plus 1°, clamped to -5..65°, and elevates at 20°/s.
                float wantEl = Mathf.Clamp(Mathf.Atan2(tgt.y - gp.y, Mathf.Max(1f, d2)) * Mathf.Rad2Deg + 1f, -5f, 65f);
                b.Mk45El = Mathf.MoveTowards(b.Mk45El, wantEl, 20f * dt);
                // The gun mesh is modelled at RestEl, so it is rotated only by the difference from
                // that angle.
                b.Mk45Gun.localRotation = Quaternion.AngleAxis(-(b.Mk45El - b.RestEl), Vector3.forward);
                bool laid = bearsM && Mathf.Abs(Mathf.DeltaAngle(b.Mk45Yaw, want)) < 3f && Mathf.Abs(b.Mk45El - wantEl) < 2f;
                b.Mk45Next -= dt;
                // Fires when laid within 3° and 2°, the cooldown is done, the shell cap is not
                // reached and the target is within 2400 m.
                if (laid && b.Mk45Next <= 0f && Shells.Count < MaxShells && d2 < 2400f)
                {
                    b.Mk45Next = Mk45Interval * UnityEngine.Random.Range(0.85f, 1.2f);
                    FireMk45(s, tgt);
                }
            }
        }

        // The close-in mounts track the target and fire short bursts of tracers once any of them bears.
        bool cf = TrackMount(s.T, b.CiwsF, ref b.YawCF, Vector3.left, tgt, 90f, 150f, dt);
        // Each mount rests along its own part of the hull: the CIWS mounts fore and aft, slewing
        // at 90°/s within ±150°, and the Mk38s to either beam, at 60°/s within ±110°.
        bool ca = TrackMount(s.T, b.CiwsA, ref b.YawCA, Vector3.right, tgt, 90f, 150f, dt);
        bool mp = TrackMount(s.T, b.Mk38P, ref b.YawMP, Vector3.back, tgt, 60f, 110f, dt);
        bool ms = TrackMount(s.T, b.Mk38S, ref b.YawMS, Vector3.forward, tgt, 60f, 110f, dt);
        b.BurstNext -= dt;
        // A burst starts only when none is running, the cooldown is over, the target is within
        // CloseInRange and at least one mount bears. Because BurstNext is set when a burst starts,
        // bursts begin 5 to 9 s apart.
        if (b.BurstT <= 0f && b.BurstNext <= 0f && dist < CloseInRange && (cf || ca || mp || ms))
        {
            b.BurstT = UnityEngine.Random.Range(1.1f, 1.8f);
            b.BurstNext = UnityEngine.Random.Range(5f, 9f);
            if (s.Audio != null)
            {
                AudioClip c = AssetLoader.GetClip("minigun");
                if (c != null) { s.Audio.pitch = UnityEngine.Random.Range(1.15f, 1.3f); s.Audio.PlayOneShot(c, 0.7f); }
            }
        }
        UpdateBursts(s, b, tgt, dt, cf, ca, mp, ms);

        // Tomahawk: alternate VLS caps, vertical climb, then on to the target.
        b.TomNext -= dt;
        // Tomahawks need the target within 5 km and a visit that is not cosmetic; the first launch
        // comes after 10 s.
        if (b.TomNext <= 0f && dist < 5000f && !_cosmetic)
        {
            b.TomNext = TomahawkInterval * UnityEngine.Random.Range(0.8f, 1.25f);
            LaunchTomahawk(s, b);
        }
    }

    // Signed angle from the mount's resting bearing to the target, clamped to its arc.
    static float MountAngle(Transform ship, Transform mount, Vector3 rest, Vector3 tgt, float arc, out bool bears)
    {
        // Worked in the ship's local space, relative to the mount's position, so the angle does
        // not depend on the hull heading. A target under 1 m away horizontally gives 0.
        Vector3 local = ship.InverseTransformPoint(tgt) - mount.localPosition;
        Vector3 flat = new Vector3(local.x, 0, local.z);
        float want = flat.sqrMagnitude > 1f ? Vector3.SignedAngle(rest, flat, Vector3.up) : 0f;
        // bears is false outside the arc, while the returned angle holds at the limit.
        bears = Mathf.Abs(want) <= arc;
        return Mathf.Clamp(want, -arc, arc);
    }

    // One close-in mount: slew toward the target, and report whether it is laid close enough to fire.
    static bool TrackMount(Transform ship, Transform mount, ref float yaw, Vector3 rest, Vector3 tgt, float rate, float arc, float dt)
    {
        if (mount == null) return false;
        bool bears;
        float want = MountAngle(ship, mount, rest, tgt, arc, out bears);
        yaw = Mathf.MoveTowardsAngle(yaw, want, rate * dt);
        mount.localRotation = Quaternion.AngleAxis(yaw, Vector3.up);
        // Counts as laid within 4° of the wanted angle.
        return bears && Mathf.Abs(Mathf.DeltaAngle(yaw, want)) < 4f;
    }

    // The muzzle is taken at the end of the barrel at its rest elevation.
    static void FireMk45(Ship s, Vector3 tgt)
    {
        BurkeParts b = s.B;
        // The muzzle point is computed in the gun's own frame at rest elevation; TransformPoint
        // then adds the current elevation and traverse. With 6.05 m and 7.93° it is about (-5.99,
        // 0.83, 0) locally.
        float el = b.RestEl * Mathf.Deg2Rad;
        Vector3 mouth = b.Mk45Gun.TransformPoint(new Vector3(-Mathf.Cos(el) * b.Barrel, Mathf.Sin(el) * b.Barrel, 0f));
        // Direction from the gun pivot out through the muzzle.
        Vector3 axis = (mouth - b.Mk45Gun.position).normalized;
        BattleFX.MuzzleBlast(mouth, axis, 1.3f);
        // a quarter of the rounds miss and land around the Tripod's feet
        bool miss = UnityEngine.Random.value < 0.25f;
        Vector3 land = tgt + new Vector3(UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(-3f, 5f), UnityEngine.Random.Range(-5f, 5f));
        // Misses land within 35 m of the Tripod's feet, at ground or water height, and carry no
        // target.
        if (miss) { Vector3 g = _target.GroundPosition + new Vector3(UnityEngine.Random.Range(-35f, 35f), 0f, UnityEngine.Random.Range(-35f, 35f)); land = new Vector3(g.x, GroundOrWater(g), g.z); }
        Shell sh = LaunchShell(mouth + axis * 1f, land, miss ? null : _target, 0f);
        if (sh != null)
        {
            // Replaces the default -1, so Impact applies 14 damage instead of 40.
            sh.Damage = DestroyerShellDamage;
            // The 5-inch is the smaller round: its streak reads as such
            if (sh.Line != null) { sh.Line.startWidth = 0.45f; sh.Line.endWidth = 0.18f; }
        }
        if (s.Audio != null)
        {
            AudioClip c = AssetLoader.GetClip("tankfire");
            if (c != null) { s.Audio.pitch = UnityEngine.Random.Range(0.80f, 0.90f); s.Audio.PlayOneShot(c, 0.6f); }
        }
    }

    // Short inaccurate bursts: streaks from each bearing mount toward the target while the burst lasts.
    static void UpdateBursts(Ship s, BurkeParts b, Vector3 tgt, float dt, bool cf, bool ca, bool mp, bool ms)
    {
        // BurstT counts down here; with no burst running, every tracer is hidden.
        bool burst = b.BurstT > 0f;
        if (burst) b.BurstT -= dt;
        Transform[] mounts = { b.CiwsF, b.CiwsA, b.Mk38P, b.Mk38S };
        // barrel direction of each mount in its own frame
        Vector3[] muzzle = { Vector3.left, Vector3.right, Vector3.back, Vector3.forward };
        bool[] bearing = { cf, ca, mp, ms };
        float[] onGunL = { 1.9f, 1.9f, 2.2f, 2.2f };
        float[] onGunU = { 1.8f, 1.8f, 1.67f, 1.67f };
        int drewCount = 0;
        for (int i = 0; i < 4; i++)
        {
            LineRenderer tr = b.Tracers[i];
            // Mounts draw on alternate frames, offset by index: 0 and 2 on even frames, 1 and 3 on
            // odd ones, so at most two streaks show at once.
            if (!burst || !bearing[i] || mounts[i] == null || ((Time.frameCount + i) % 2) != 0)
            { if (tr != null) tr.enabled = false; continue; }
            // Tracers are created lazily and parented to their mount.
            if (tr == null) tr = b.Tracers[i] = MakeTracer(mounts[i].gameObject);
            if (tr == null) continue;

            drewCount++;
            // The streak starts onGunL along the barrel and onGunU up, in the mount's own frame.
            Vector3 from = mounts[i].TransformPoint(muzzle[i] * onGunL[i] + Vector3.up * onGunU[i]);
            Vector3 toward = tgt + UnityEngine.Random.insideUnitSphere * 4f - from;
            // A random slice from 25% to 85% of the way out. Its length is 18 m, held between 3%
            // and 12% of the range: 18 m at 600 m, 12 m at 100 m, 30 m at 1000 m.
            float u = UnityEngine.Random.Range(0.25f, 0.85f);
            tr.enabled = true;
            tr.SetPosition(0, from + toward * u);
            tr.SetPosition(1, from + toward * Mathf.Min(1f, u + Mathf.Clamp(18f / Mathf.Max(1f, toward.magnitude), 0.03f, 0.12f)));
            FogFade.Tracer(tr, from + toward * u);
        }
        if (drewCount > 0 && _target != null && !_target.IsDead && !_cosmetic)
        {
            if (_target.ShieldActive && UnityEngine.Random.value < 0.15f) _target.OnShieldImpact(tgt + UnityEngine.Random.insideUnitSphere * 3f, 0.3f);
            // Damage counts at most two drawing mounts at half rate each: 6 per second with two, 3
            // with one, on frames when anything was drawn.
            _target.TakeDamage(CloseInDamagePerSec * dt * Mathf.Min(2, drewCount) * 0.5f, false);
            if (UnityEngine.Random.value < 0.2f) ExplosionVFX.SpawnImpactSparks(tgt + UnityEngine.Random.insideUnitSphere * 3f, Vector3.up, false, 5);
        }
    }

    static Material _closeInMat;
    static LineRenderer MakeTracer(GameObject host)
    {
        // The shared tracer material is made once.
        if (_closeInMat == null)
        {
            _closeInMat = AssetLoader.CreateSafeMaterial(null, Color.white, "Destroyer_Tracer");
            if (_closeInMat != null) { _closeInMat.renderQueue = 3008; AssetLoader.Persist(_closeInMat); }
        }
        var go = new GameObject("Tracer");
        go.transform.SetParent(host.transform, false);
        var tr = go.AddComponent<LineRenderer>();
        if (tr == null) return null;
        tr.positionCount = 2;
        tr.useWorldSpace = true;
        tr.startWidth = 0.03f; tr.endWidth = 0.14f;
        tr.sharedMaterial = _closeInMat;
        tr.enabled = false;
        return tr;
    }

    static void LaunchTomahawk(Ship s, BurkeParts b)
    {
        Mesh m = AssetLoader.LoadObjScaled("Tomahawk.obj", 1f);
        if (m == null) return;

        Vector3 cap = b.VlsAftNext ? b.VlsAft : b.VlsFwd;
        b.VlsAftNext = !b.VlsAftNext;
        // The missile starts 1.2 m above the chosen launcher cap, in hull space.
        Vector3 start = s.T.TransformPoint(cap + Vector3.up * 1.2f);

        var mi = new Missile();
        mi.Go = new GameObject("Tomahawk");
        mi.T = mi.Go.transform;
        mi.T.position = start;
        mi.Go.AddComponent<MeshFilter>().sharedMesh = m;
        MeshRenderer mr = mi.Go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = AssetLoader.GetMaterialsFor(m, new Color(0.8f, 0.8f, 0.8f), "Tomahawk");
        mr.shadowCastingMode = ShadowCastingMode.Off;
        if (_trailMat == null)
        {
            _trailMat = AssetLoader.CreateSafeMaterial(null, new Color(0.92f, 0.92f, 0.92f, 0.55f), "Tomahawk_Trail");
            if (_trailMat != null) { _trailMat.renderQueue = 3005; AssetLoader.Persist(_trailMat); }
        }
        TrailRenderer tr = mi.Go.AddComponent<TrailRenderer>();
        if (tr != null)
        {
            tr.time = 3f; tr.startWidth = 0.9f; tr.endWidth = 3.5f; tr.minVertexDistance = 2f;
            tr.sharedMaterial = _trailMat;
        }

        // Still carries the ship's way, then the motor takes over once it has leaned over
        Vector3 fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
        mi.Pos = start;
        // Initial velocity: 20 m/s up plus the ship's forward speed.
        mi.Vel = Vector3.up * 20f + fwd * s.Speed;
        // The missile keeps the target it had at launch; a later retarget does not change it.
        mi.Target = _target;
        Missiles.Add(mi);

        BattleFX.MuzzleBlast(start, Vector3.up, 2.2f);
        BattleFX.Steam(start, 2.5f, LiquidKind.Water);
        if (s.Audio != null)
        {
            AudioClip c = AssetLoader.ClipOr("rocketlaunch", "hiss");
            bool hadRocket = AssetLoader.HasFile("rocketlaunch.wav");
            if (c != null) { s.Audio.pitch = hadRocket ? 0.8f : 0.6f; s.Audio.PlayOneShot(c, 0.9f); }
        }
        Radio.Say("radio_tomahawk", 25f);
        MelonLogger.Msg("[Battleships] The USS Arleigh Burke fired a Tomahawk.");
    }

    /// <summary>
    /// One Tomahawk in flight. Pos is tracked separately and copied to the transform each frame.
    /// </summary>
    class Missile
    {
        public GameObject Go;
        public Transform T;
        public Vector3 Pos;
        public Vector3 Vel;
        public float Age;
        public TripodController Target;
    }

    static readonly List<Missile> Missiles = new List<Missile>();
    static Material _trailMat;

    // Climbs for a moment, then turns onto the Tripod's hood; without a target it flies
    // on until it hits something or burns out.
    static void UpdateMissiles(float dt)
    {
        for (int i = Missiles.Count - 1; i >= 0; i--)
        {
            Missile m = Missiles[i];
            if (m.Go == null) { Missiles.RemoveAt(i); continue; }
            m.Age += dt;

            // locked needs a live target with a hood pivot. Without one, the missile aims one
            // second ahead of itself and so flies straight on.
            bool locked = m.Target != null && !m.Target.IsDead && m.Target.Parts != null && m.Target.Parts.HoodPivot != null;
            Vector3 aim = locked ? m.Target.Parts.HoodPivot.position : (m.Pos + m.Vel);

            // For the first 1.4 s, velocity eases toward 45 m/s straight up at 60 m/s per second.
            if (m.Age < 1.4f) m.Vel = Vector3.MoveTowards(m.Vel, Vector3.up * 45f, 60f * dt);
            else
            {
                Vector3 want = (aim - m.Pos).normalized * TomahawkSpeed;
                // After that, it turns at up to 2.2 rad/s toward the target while its speed
                // changes by up to 120 m/s per second toward TomahawkSpeed.
                m.Vel = Vector3.RotateTowards(m.Vel, want, 2.2f * dt, 120f * dt);
            }

            Vector3 step = m.Vel * dt;
            bool boom = false;
            Vector3 land = m.Pos + step;
            // Collision checks start after 1.6 s, so nothing is hit early in the climb from the
            // deck. The ray covers this frame's step plus 0.5 m.
            if (m.Age > 1.6f && Physics.Raycast(m.Pos, step.normalized, out RaycastHit h, step.magnitude + 0.5f,
                                                -1, QueryTriggerInteraction.Ignore))
            { boom = true; land = h.point; }
            // Within 12 m of the hood, it detonates right there.
            if (locked && (land - aim).sqrMagnitude < 12f * 12f) { boom = true; land = aim; }
            // It bursts after 25 s wherever it is.
            if (m.Age > 25f) boom = true;
            m.Pos = land;

            if (m.Vel.sqrMagnitude > 1f) m.T.rotation = Quaternion.LookRotation(m.Vel) * Quaternion.Euler(0f, 90f, 0f);
            m.T.position = m.Pos;

            if (boom)
            {
                ExplosionVFX.SpawnAt(land, 13f * 1f, GroundOrWater(land));
                ExplosionVFX.ShakeFromDistance(land, 900f, 0.5f, 0.6f);
                // Damage only when locked and the blast lies within 25 m of the hood.
                if (locked && (land - aim).sqrMagnitude < 25f * 25f && !_cosmetic)
                {
                    if (m.Target.ShieldActive) m.Target.OnShieldImpact(land, 1.5f);
                    m.Target.TakeDamage(TomahawkDamage, false);
                }
                // The object is hidden and kept 3.5 s so its trail can fade, then destroyed.
                var trail = m.Go.GetComponent<TrailRenderer>(); var mr = m.Go.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = false;
                if (trail != null) trail.emitting = false;
                UnityEngine.Object.Destroy(m.Go, 3.5f);
                Missiles.RemoveAt(i);
            }
        }
    }

    static void ClearMissiles()
    {
        for (int i = 0; i < Missiles.Count; i++) if (Missiles[i].Go != null) UnityEngine.Object.Destroy(Missiles[i].Go);
        Missiles.Clear();
    }

    // ------------------------------------------------ board it and live on it

    public static bool TryGetHelipad(out Transform ship, out Vector3 padLocal, out Rigidbody body, out Vector3 velocity)
    {
        // Returns the first destroyer still afloat. padLocal is a hull-local point, and velocity
        // is the horizontal speed along the heading.
        ship = null; padLocal = Vector3.zero; body = null; velocity = Vector3.zero;
        for (int i = 0; i < Ships.Count; i++)
        {
            Ship s = Ships[i];
            if (!s.Burke || s.Sinking || s.Go == null || s.B == null) continue;
            ship = s.T; padLocal = s.B.Helipad; body = s.Body;
            velocity = Quaternion.Euler(0f, s.Yaw, 0f) * Vector3.forward * s.Speed;
            return true;
        }
        return false;
    }

    public static bool TryGetShipToBoard(Vector3 from, out Transform ship, out Rigidbody body, out string name, out float halfLen, out float halfBeam)
    {
        ship = null; body = null; name = null; halfLen = halfBeam = 0f;
        // Nearest afloat ship with a deck body, by horizontal distance from the given point, with
        // no range limit.
        float best = float.MaxValue;
        for (int i = 0; i < Ships.Count; i++)
        {
            Ship s = Ships[i];
            if (s.Sinking || s.Go == null || s.Body == null) continue;
            float d = Flat(s.Pos, from);
            if (d >= best) continue;
            best = d; ship = s.T; body = s.Body; name = s.Name; halfLen = s.HalfLen; halfBeam = s.HalfBm;
        }
        return ship != null;
    }

    public static Vector3 ShipVelocity(Rigidbody body)
    {
        // Horizontal velocity of the ship that owns this body; zero when no listed ship does,
        // including after it was removed.
        for (int i = 0; i < Ships.Count; i++)
            if (Ships[i].Body == body) return Quaternion.Euler(0f, Ships[i].Yaw, 0f) * Vector3.forward * Ships[i].Speed;
        return Vector3.zero;
    }

    // The deck at a local XZ position under the ship - the body bobs and pitches, so the
    // surface under a standing player changes every frame and has to be found by raycast.
    public static bool DeckPoint(Transform ship, Rigidbody body, Vector3 localXZ, out Vector3 world)
    {
        // world gets the plain transformed point first, so callers have a position even when no
        // hit is found.
        world = ship.TransformPoint(localXZ);
        // Casts from 70 m above the local point down 120 m and keeps the nearest hit on this body,
        // which is the topmost deck surface; hits on anything else are ignored.
        Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(ship.TransformPoint(new Vector3(localXZ.x, 70f, localXZ.z)), Vector3.down, 120f, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].rigidbody != body || hits[i].distance >= best) continue;
            best = hits[i].distance; world = hits[i].point; found = true;
        }
        return found;
    }

    public static bool DeckAfloat(Rigidbody body)
    {
        // Also false for bodies that belong to no listed ship.
        for (int i = 0; i < Ships.Count; i++) if (Ships[i].Body == body) return !Ships[i].Sinking;
        return false;
    }

    // ------------------------------------------------------------ ramming

    public static bool RamEnabled = true;
    /// <summary>
    /// Ram top speed is 21 m/s, above FlankSpeed, reached at 1.6 m/s per second.
    /// </summary>
    public static float RamSpeed = 21f, RamAccel = 1.6f;
    /// <summary>
    /// Horizontal distance from the bow or the hull centre that counts as contact.
    /// </summary>
    public static float RamHitRadius = 16f;
    public static float RamDamageFraction = 0.45f;         // of the Tripod's max health, once
    /// <summary>
    /// Water depth needed over the Tripod's ground, and the distance band in metres for picking a
    /// ram target.
    /// </summary>
    public static float RamMinDepth = 1.5f, RamMinRange = 150f, RamMaxRange = 1400f;
    public static float RamChance = 0.25f;                 // per check every 2 s; higher once the heat ray has burned the hull

    // The destroyer may run down a Tripod wading in open water. It steers for where the
    // walker is heading, and the mod decides the collision itself.
    static bool UpdateRam(Ship s, float dt)
    {
        // Only the destroyer rams, never while sinking or on a cosmetic visit. Returning true
        // means the ram handled movement this frame and Steer is skipped.
        if (!s.Burke || s.Sinking || _cosmetic) return false;
        try
        {
            // After contact the ship coasts to a stop at 4 m/s per second, and after 4 s it starts
            // sinking from a point 80% of the way toward the bow.
            if (s.RamHit)
            {
                s.Speed = Mathf.MoveTowards(s.Speed, 0f, 4f * dt);
                MoveAlong(s, dt);
                s.RamT += dt;
                if (s.RamT > 4f) BeginSinking(s, s.T.TransformPoint(new Vector3(-s.HalfLen * 0.8f, s.DeckH, 0f)));
                return true;
            }

            if (!s.Ramming)
            {
                // One ram per ship: RamDone blocks all further checks.
                if (!RamEnabled || s.RamDone) return false;
                s.RamCheckT -= dt;
                if (s.RamCheckT > 0f) return false;
                s.RamCheckT = 2f;
                // Once the hull has burned for over 0.3 s, the chance rises to 80% per check.
                float chance = s.Burn > 0.3f ? 0.8f : RamChance;
                TripodController pick = RamCandidate(s);
                // The random roll matters only when there is a candidate.
                if (pick == null || UnityEngine.Random.value > chance) return false;
                s.Ramming = true; s.RamTarget = pick; s.RamT = 0f; s.RamDryT = 0f;
                Radio.Say("radio_ram", 5f);
                MelonLogger.Msg($"[Battleships] The {s.Name} is going to ram the Tripod!");
            }

            TripodController t = s.RamTarget;
            if (t == null || t.IsDead) { s.Ramming = false; return false; }
            Vector3 tp = t.GroundPosition;
            bool wet = FluidLabBridge.LiquidAtXZ(tp.x, tp.z, out float fy, out LiquidKind kind) && kind == LiquidKind.Water;
            // Dry time resets whenever the Tripod stands in water; 3 s in a row out of it calls
            // the ram off.
            s.RamDryT = wet ? 0f : s.RamDryT + dt;
            if (s.RamDryT > 3f)
            { s.Ramming = false; MelonLogger.Msg("[Battleships] The Tripod walked out of the water: the ram is off."); return false; }

            Vector3 fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
            // Close in on the walker's projected position rather than his last one, looking
            // no more than 8 s ahead.
            float eta = Mathf.Min(Flat(s.Pos, tp) / Mathf.Max(5f, s.Speed), 8f);
            // Lead point: where the Tripod will be after eta seconds at its current speed and
            // facing. At 600 m and 15 m/s, eta is capped from 40 s to 8 s; at 100 m and 20 m/s, it
            // is 5 s.
            Vector3 lead = tp + t.Forward * (t.CurrentSpeed * eta);
            Vector3 to = new Vector3(lead.x - s.Pos.x, 0, lead.z - s.Pos.z);
            float want = to.sqrMagnitude > 1f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : s.Yaw;
            // Turns 1.8 times as fast as in Steer, with the speed factor clamped to 0.5..1.6: 2.16
            // to 6.91°/s.
            float turn = TurnRate * 1.8f * Mathf.Clamp(s.Speed / 8f, 0.5f, 1.6f);
            s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, want, turn * dt);
            s.Speed = Mathf.MoveTowards(s.Speed, RamSpeed, RamAccel * dt);
            // Running out of water ends the ram for good.
            if (!MoveAlong(s, dt)) { s.Ramming = false; s.RamDone = true; return false; }

            fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
            Vector3 bow = s.Pos + fwd * s.HalfLen;
            // Contact is the bow or the hull centre within RamHitRadius of the Tripod's ground
            // point.
            if (Flat(bow, tp) <= RamHitRadius || Flat(s.Pos, tp) <= RamHitRadius) RamImpact(s, t, bow);
            s.RamT += dt;
            // A chase longer than 120 s is abandoned for good.
            if (s.RamT > 120f) { s.Ramming = false; s.RamDone = true; }
            return true;
        }
        catch (Exception ex) { MelonLogger.Warning("[Battleships] Ram: " + ex.Message); s.Ramming = false; s.RamDone = true; return false; }
    }

    static bool MoveAlong(Ship s, float dt)
    {
        // The same water-checked step as the end of Steer: it returns false and stops the ship
        // when the next point is not water.
        Vector3 fwd = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward;
        Vector3 next = s.Pos + fwd * (s.Speed * dt);
        if (FluidLabBridge.LiquidAtXZ(next.x, next.z, out float ny, out LiquidKind nk) && nk == LiquidKind.Water)
        { s.Pos = new Vector3(next.x, ny, next.z); s.WaterY = ny; return true; }
        s.Speed = 0f;
        return false;
    }

    static TripodController RamCandidate(Ship s)
    {
        TripodController best = null;
        float bestD = float.MaxValue;
        for (int i = 0; i < Main.ActiveTripods.Count; i++)
        {
            TripodController t = Main.ActiveTripods[i];
            if (t == null || t.IsDead) continue;
            Vector3 g = t.GroundPosition;
            if (!FluidLabBridge.LiquidAtXZ(g.x, g.z, out float wy, out LiquidKind k) || k != LiquidKind.Water) continue;
            if (wy - t.GroundY < RamMinDepth) continue;            // a ram needs water under it, not just a puddle
            float d = Flat(s.Pos, g);
            // Keeps the nearest qualifying Tripod between 150 and 1400 m away.
            if (d < RamMinRange || d > RamMaxRange || d >= bestD) continue;
            if (!OpenWaterTo(s.Pos, g)) continue;                   // only over open water all the way
            bestD = d; best = t;
        }
        return best;
    }

    static bool OpenWaterTo(Vector3 from, Vector3 to)
    {
        Vector3 d = new Vector3(to.x - from.x, 0f, to.z - from.z);
        // Samples about every 20 m, with at least 2 steps, skipping both ends: 300 m gives 15
        // steps and 14 checked points.
        int steps = Mathf.Max(2, Mathf.CeilToInt(d.magnitude / 20f));
        for (int i = 1; i < steps; i++)
        {
            Vector3 p = from + d * (i / (float)steps);
            if (!FluidLabBridge.LiquidAtXZ(p.x, p.z, out _, out LiquidKind k) || k != LiquidKind.Water) return false;
        }
        return true;
    }

    static void RamImpact(Ship s, TripodController t, Vector3 bow)
    {
        // The flags are set first, so one run cannot land a second ram.
        s.Ramming = false;
        s.RamDone = true;
        s.RamHit = true;
        s.RamT = 0f;
        Vector3 hit = new Vector3(bow.x, s.WaterY + 6f, bow.z);
        MelonLogger.Msg($"[Battleships] The {s.Name} rammed the Tripod!");
        ExplosionVFX.SpawnAt(hit, 18f, s.WaterY);
        for (int i = 0; i < 4; i++) ExplosionVFX.SpawnImpactSparks(hit + UnityEngine.Random.insideUnitSphere * 6f, Vector3.up, false, 14);
        Vector3 wp = new Vector3(bow.x, s.WaterY, bow.z);
        BattleFX.WaterColumn(wp, 14f, LiquidKind.Water);
        BattleFX.WaterSplash(wp, 4f, LiquidKind.Water);
        ExplosionVFX.ShakeFromDistance(hit, 1500f, 1.0f, 1.5f);
        ExplosionVFX.PulseControllers(0.9f, 0.8f);
        PlayCrash(hit);
        // 45% of maximum health in one hit, passing true where the gunfire calls pass false.
        t.TakeDamage(t.MaxHealth * RamDamageFraction, true);
        // A Tripod that survives stumbles and is crippled.
        if (!t.IsDead) { t.TriggerHeavyStumble(); t.SetCrippled(); }
    }

    static void PlayCrash(Vector3 point)
    {
        string[] picks = { "explosion", "creak" };
        for (int i = 0; i < picks.Length; i++)
        {
            AudioClip clip = AssetLoader.GetClip(picks[i]);
            if (clip == null) continue;
            // Each sound gets its own object at the impact point.
            var go = new GameObject("RamCrash") { transform = { position = point } };
            var a = go.AddComponent<AudioSource>();
            a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Logarithmic; a.minDistance = 60f; a.maxDistance = 2500f;
            a.dopplerLevel = 0f;
            a.pitch = i == 0 ? 0.7f : 0.55f;
            a.volume = 1f;
            a.PlayOneShot(clip, 1f);
            // A lower pitch plays the clip longer, so the lifetime is length / pitch plus 0.5 s: a
            // 2 s clip at 0.7 lives about 3.4 s.
            UnityEngine.Object.Destroy(go, clip.length / a.pitch + 0.5f);
        }
    }
}
