/*
 * Runs one scripted counterattack against a single locked tripod. Begin (authoritative) or
 * BeginCosmetic (visual replica) creates a holder GameObject, and Launch records the target and an
 * approach direction before spawning tanks, trucks and Javelin teams around it. Each frame
 * ManualUpdate advances the run clock _t and lets RunTimeline spawn helicopters and then the F-22,
 * A-10 and B-2 passes at fixed times. It then steps vehicles, Javelin teams, the tripod's return
 * fire, aircraft, helicopters and projectiles, in that order. Projectiles are moved by hand and
 * tested against shields, tripod hitboxes and world geometry, but damage is applied only when
 * Cosmetic is false. Once the target dies, a timer runs for EndDelayAfterKill seconds and then
 * Cancel tears everything down, with _t set to -1 marking the run as finished.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    /// <summary>
    /// Every spawned object (vehicles, aircraft, helicopters, projectiles, teams, sonic booms) is
    /// parented under this component's transform, so destroying the holder takes all of them with
    /// it.
    /// </summary>
    public class MilitaryCounterAttack : MonoBehaviour
    {
        // ---- tunable defaults ----
        public static float F22Time = 0.4f;
        /// <summary>
        /// Values of _t, in seconds, at which RunTimeline spawns each fixed-wing pass. Each pass
        /// fires once because of its done flag, and none spawn after the target dies.
        /// </summary>
        public static float A10Time = 12.0f;
        public static float B2Time = 28.0f;

        /// <summary>
        /// For each jet: forward speed along world +z, height above the tripod's aim point, the
        /// mesh length passed to GetAircraftMesh, and the pass duration after which the jet is
        /// removed. The start point sits speed*pass/2 behind the pass centre; for the F-22 that is
        /// 265*4.2/2 = 556.5 units.
        /// </summary>
        public static float F22Speed = 265.0f;
        public static float F22Height = 54.0f;
        public static float F22Length = 38.0f;
        public static float F22PassSeconds = 4.2f;
        /// <summary>
        /// Vertical acceleration used by MoveAircraft once 55% of the F-22 pass has elapsed. The
        /// added height is 0.5*75*t², so one second after that point the jet has climbed 37.5
        /// units.
        /// </summary>
        public static float F22ClimbOut = 75.0f;
        public static float A10Speed = 66.0f;
        public static float A10Height = 50.0f;
        public static float A10Length = 32.0f;
        public static float A10PassSeconds = 9.0f;
        public static float B2Speed = 44.0f;
        public static float B2Height = 72.0f;
        public static float B2Length = 24.0f;
        public static float B2PassSeconds = 14.0f;

        /// <summary>Damage floor fraction written onto the target while the counterattack runs.</summary>
        public static float SurvivalFloorFraction = 0.12f;
        /// <summary>
        /// Missiles the F-22 fires 0.35 s apart. The first leaves after 20% of its pass (0.84 s),
        /// and flares follow once the count reaches zero.
        /// </summary>
        public static int F22MissileCount = 4;
        /// <summary>
        /// Offsets of each pass line along world x from the pass centre, which puts the F-22 and
        /// A-10 on opposite sides. The B-2 takes the default branch and flies through the centre.
        /// </summary>
        public static float F22Lateral = 70.0f;
        public static float A10Lateral = -50.0f;

        /// <summary>
        /// Extra yaw applied after pitch and bank in MoveAircraft, to correct the heading of each
        /// aircraft mesh.
        /// </summary>
        public static float F22YawOffset = 0.0f;
        public static float A10YawOffset = 0.0f;
        public static float B2YawOffset = 0.0f;

        /// <summary>
        /// Vehicles spawned by SpawnVehicles. When the count is above five, the flanking angles
        /// repeat while the spawn distance keeps growing by 20 per vehicle.
        /// </summary>
        public static int TankCount = 2;
        public static int TruckCount = 2;
        public static float TankSpeed = 14.0f;
        public static float TruckSpeed = 17.0f;
        /// <summary>
        /// Horizontal distance at which a vehicle latches Stopped and holds position. The vehicles
        /// spawn 300 units or more out, so they close in before firing starts.
        /// </summary>
        public static float TankStopDistance = 170.0f;
        public static float TruckStopDistance = 215.0f;
        /// <summary>
        /// Vehicles fire only when their horizontal distance to the tripod is at or below this
        /// value. A tank spawned at 300 therefore starts shooting after closing 30 units and keeps
        /// firing once halted at 170.
        /// </summary>
        public static float FireRange = 270.0f;
        /// <summary>Uniform scale for the ground-column vehicles.</summary>
        public static float VehicleScale = 1.5f;
        /// <summary>Yaw correction for the vehicle meshes; bump this by 180 if they end up facing away.</summary>
        public static float VehicleYawOffset = 0.0f;
        /// <summary>
        /// Tank reload is scaled by a random 0.9–1.15. A truck fires TruckSalvoSize rockets 0.35 s
        /// apart and then waits TruckSalvoPause seconds before the next salvo.
        /// </summary>
        public static float TankReload = 6.2f;
        public static float TruckSalvoPause = 9.5f;
        public static int TruckSalvoSize = 3;
        /// <summary>
        /// Shell speed feeds LeadPoint's flight-time estimate and the muzzle velocity. Shell damage
        /// and radius go to the area-damage call in Detonate.
        /// </summary>
        public static float ShellSpeed = 300.0f;
        public static float ShellDamage = 150.0f;
        public static float ShellRadius = 20.0f;
        public static float RocketDamage = 70.0f;
        public static float RocketRadius = 14.0f;

        /// <summary>
        /// F-22 missile warhead values. Missile and rocket motion both use the Rocket homing branch
        /// of StepProjectile.
        /// </summary>
        public static float MissileDamage = 180.0f;
        public static float MissileRadius = 14.0f;
        public static float CannonSpeed = 650.0f;
        public static float CannonDamage = 22.0f;
        /// <summary>
        /// An A-10 burst is 24 rounds, with at least 0.028 s between rounds, which makes it about
        /// 0.67 s long. The burst starts once the jet's z comes within 260 of the aim point's z; at
        /// 66 units/s that is roughly 3.9 s before it is overhead.
        /// </summary>
        public static int CannonRounds = 24;
        public static float CannonInterval = 0.028f;
        public static float CannonLeadDistance = 260.0f;
        /// <summary>
        /// The bomb's area damage uses these values together with the heavy flag in BombImpact,
        /// which then cripples the target.
        /// </summary>
        public static float BombDamage = 1400.0f;
        public static float BombRadius = 110.0f;

        /// <summary>
        /// Javelin teams are placed at ±72° and then ±95° around the approach direction. Reload is
        /// scaled by a random 0.85–1.2, which gives 9.35–13.2 s at the default.
        /// </summary>
        public static int JavelinTeams = 2;
        public static float JavelinReload = 11.0f;
        public static float JavelinDamage = 160.0f;
        public static float JavelinRadius = 12.0f;
        /// <summary>
        /// A javelin below the aim point's height plus this value, and more than 70 units away
        /// horizontally, steers to an apex 15 above that height before diving onto the target.
        /// </summary>
        public static float JavelinClimbHeight = 85.0f;
        /// <summary>Seconds between the Tripod firing its heat ray back at a vehicle.</summary>
        public static float FightBackInterval = 11.0f;
        /// <summary>
        /// Horizontal radius around a heat-ray point inside which BurnVehiclesNear destroys a
        /// vehicle; it is compared as a squared value (121).
        /// </summary>
        public static float VehicleKillRadius = 11.0f;

        /// <summary>
        /// Helicopters spawn at 0.5 s. Those counts set the wedge and line formations built in
        /// SpawnHelicopters.
        /// </summary>
        public static float HeliTime = 0.5f;
        public static int AH60Count = 2;
        public static int UH60Count = 3;
        public static float HeliLength = 18.0f;
        public static float HeliCruiseSpeed = 58.0f;
        /// <summary>
        /// HeliStandoff is both the distance of the hover station from the tripod and the base
        /// orbit radius. The formation starts HeliApproachDistance further out along the same line.
        /// </summary>
        public static float HeliStandoff = 240.0f;
        public static float HeliAltitudeAboveHood = 6.0f;
        public static float HeliApproachDistance = 520.0f;
        /// <summary>
        /// AH-60 missiles are fired in pairs every 7 s, scaled by a random 0.85–1.2. UH-60 miniguns
        /// alternate bursts and pauses and fire a round every 0.05 s while bursting, which is 20
        /// rounds per second.
        /// </summary>
        public static float AH60MissileInterval = 7.0f;
        public static float AH60MissileDamage = 140.0f;
        public static float AH60MissileRadius = 12.0f;
        public static float MinigunDamage = 5.0f;
        public static float MinigunInterval = 0.05f;
        public static float MinigunBurstSeconds = 2.6f;
        public static float MinigunPauseSeconds = 1.8f;
        public static float MinigunSpeed = 850.0f;
        /// <summary>Each helicopter gets an overlaid rotor (blades plus blur disc); this flag toggles it off.</summary>
        public static bool HeliRotorOverlay = true;
        /// <summary>
        /// Yaw of the helicopter model child relative to its holder. The UH-60 default of 180 turns
        /// its mesh around, while flight direction still follows the holder.
        /// </summary>
        public static float AH60YawOffset = 0.0f;
        public static float UH60YawOffset = 180.0f;
        /// <summary>
        /// Extra height added to the main-rotor hub found by FindRotorHub, in model space.
        /// </summary>
        public static float AH60RotorHeight = 0.0f;
        public static float UH60RotorHeight = 0.0f;

        /// <summary>
        /// Once this many projectiles are live, SpawnProjectile returns null and the caller skips
        /// its effects; cannon and minigun rounds are silently dropped.
        /// </summary>
        public static int MaxProjectiles = 160;
        /// <summary>
        /// Seconds of wreck and egress animation kept after the target dies, before Cancel runs.
        /// </summary>
        public static float EndDelayAfterKill = 12.0f;
        public static bool Verbose = false;

        /// <summary>
        /// Used for shell and javelin drop, bomb fall-time prediction and bomb flight.
        /// </summary>
        private const float Gravity = 9.81f;

        /// <summary>
        /// Static cache shared by every run, keyed by aircraft kind. Entries whose material Unity
        /// has destroyed are rebuilt on the next lookup.
        /// </summary>
        private static readonly Dictionary<AircraftKind, Material> AircraftMats = new Dictionary<AircraftKind, Material>();
        private static Mesh _rotorDiscMesh;
        private static Material _matRotorDisc;

        /// <summary>
        /// The single target for the whole run. If it becomes null it counts as dead, and every
        /// method that aims falls back or stops.
        /// </summary>
        private TripodController _lockedTripod;
        /// <summary>
        /// Frame number of the last step, so Update and any outside call to ManualUpdate advance
        /// the run at most once per frame.
        /// </summary>
        private int _lastFrame = -1;
        private readonly List<MilVehicle> _vehicles = new List<MilVehicle>();
        private readonly List<MilAircraft> _aircraft = new List<MilAircraft>();
        private readonly List<MilProjectile> _projectiles = new List<MilProjectile>();
        private readonly List<MilJavelinTeam> _javelins = new List<MilJavelinTeam>();
        private readonly List<MilHeli> _helis = new List<MilHeli>();
        /// <summary>
        /// Run clock in seconds from launch. Cancel sets it to -1, which makes ManualUpdate return
        /// immediately and IsFinished report true.
        /// </summary>
        private float _t;
        private bool _launched;
        /// <summary>
        /// Recomputed at the start of every step. While it is true, no new waves spawn and
        /// vehicles, javelins and weapons stop firing.
        /// </summary>
        private bool _targetDead;
        private float _deadTimer;
        /// <summary>
        /// Starts at 6 so the tripod's first heat-ray retaliation comes about six seconds after
        /// launch. Later gaps are FightBackInterval scaled by 0.8–1.3.
        /// </summary>
        private float _fightBackTimer = 6.0f;

        private bool _f22Done, _a10Done, _b2Done;
        /// <summary>
        /// Flattened unit vector from the tripod's ground point toward the player, set once in
        /// Launch. Ground units, helicopter formation and egress are all laid out along it.
        /// </summary>
        private Vector3 _basePlayerDir;

        /// <summary>
        /// _heliAnchor slides from the approach point toward _heliStation. _heliOnStation latches
        /// once the anchor is within 35 units, which moves every helicopter into its orbit phase.
        /// </summary>
        private bool _heliDone;
        private Vector3 _heliAnchor;
        private Vector3 _heliStation;
        private bool _heliOnStation;

        /// <summary>
        /// Box mesh and materials shared by all runs. EnsureAssets creates them lazily and they are
        /// never destroyed here.
        /// </summary>
        private static Mesh _boxMesh;
        private static Material _matShell, _matTracer, _matRocket, _matBomb, _matTrail, _matBurner, _matTank, _matTruck;

        /// <summary>
        /// Pointer constructor required by Il2CppInterop for an injected MonoBehaviour;
        /// AddComponent uses it.
        /// </summary>
        public MilitaryCounterAttack(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// True only after Cancel, because _t never goes below zero during a live run.
        /// </summary>
        public bool IsFinished => _launched && _t < 0f;
        public float Elapsed => _t;
        public TripodController LockedTripod => _lockedTripod;
        /// <summary>True when this run was spawned onto a NetSync REMOTE tripod mirror. Cosmetic runs
        /// only animate; all weapon damage lives with the authoritative host machine.</summary>
        public bool Cosmetic { get; private set; }

        /// <summary>Start a run on a REMOTE tripod's replica: spawns every mesh, jet, heli and
        /// projectile exactly like Begin, but applies NO damage - stats/floor/limp/crumple all stay
        /// with the host, so a client watching a remote battle can never walk its own tripod.</summary>
        public static MilitaryCounterAttack BeginCosmetic(TripodController target)
        {
            // Unlike Begin, there is no fallback to the nearest tripod, so a null or dead replica
            // simply produces no run.
            if (target == null || target.IsDead) return null;
            var holder = new GameObject("TripodMilitaryCounterAttack");
            var attack = holder.AddComponent<MilitaryCounterAttack>();
            // A null component from AddComponent counts as failure, and the empty holder is
            // destroyed so nothing is left behind.
            if (attack == null)
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            // Must be set before Launch, because Launch reads Cosmetic to decide whether to write
            // the damage floor.
            attack.Cosmetic = true;
            // No NetSync call here, so a replica run is never broadcast again.
            try { attack.Launch(target); }
            catch (Exception ex)
            {
                MelonLogger.Error("[Military] Cosmetic launch failed: " + ex);
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            // Registering in Main.ActiveMilitary is what lets OnHeatRayAt and CancelAll reach this
            // run.
            if (Main.ActiveMilitary != null) Main.ActiveMilitary.Add(attack);
            return attack;
        }

        /// <summary>
        /// Authoritative entry point. With a null target it locks onto Main.GetNearestActiveTripod,
        /// and on success it broadcasts through NetSync after Launch.
        /// </summary>
        public static MilitaryCounterAttack Begin(TripodController target)
        {
            if (target == null) target = Main.GetNearestActiveTripod();
            if (target == null || target.IsDead)
            {
                MelonLogger.Warning("[Military] No living Tripod to attack.");
                return null;
            }
            var holder = new GameObject("TripodMilitaryCounterAttack");
            var attack = holder.AddComponent<MilitaryCounterAttack>();
            if (attack == null)
            {
                MelonLogger.Error("[Military] MilitaryCounterAttack is not registered with ClassInjector; call RegisterTypeInIl2Cpp first.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            try
            {
                attack.Launch(target);
                // Runs after Launch, inside the same try, so an exception from either step
                // destroys the holder and returns null.
                NetSync.OnMilitary(target);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[Military] Launch failed: " + ex);
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            if (Main.ActiveMilitary != null) Main.ActiveMilitary.Add(attack);
            MelonLogger.Msg("[Military] Counterattack launched. Locked on one Tripod.");
            return attack;
        }

        /// <summary>
        /// Walks the list backwards so entries removed during the loop are not skipped, then clears
        /// it. OnDestroy later calls Remove on the emptied list.
        /// </summary>
        public static void CancelAll()
        {
            if (Main.ActiveMilitary == null) return;
            for (int i = Main.ActiveMilitary.Count - 1; i >= 0; i--)
            {
                MilitaryCounterAttack attack = Main.ActiveMilitary[i];
                if (attack != null) attack.Cancel();
            }
            Main.ActiveMilitary.Clear();
        }

        /// <summary>
        /// DestroyEverything runs first, so the damage floor is reset and spawned objects are
        /// removed before the holder itself is destroyed. OnDestroy then repeats DestroyEverything
        /// on empty lists.
        /// </summary>
        public void Cancel()
        {
            DestroyEverything();
            _t = -1f;
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>Lock onto the target, pick the approach side from the player's head and spawn the ground units.</summary>
        [HideFromIl2Cpp]
        private void Launch(TripodController target)
        {
            // _launched and _t = 0 together open ManualUpdate.
            _lockedTripod = target;
            _t = 0.0f;
            _launched = true;

            // The survival floor is written only by the authoritative run; BombImpact and
            // DestroyEverything set it back to 0.
            if (!Cosmetic) target.DamageFloorFraction = SurvivalFloorFraction;

            Vector3 gp = target.GroundPosition;
            Vector3 head;
            Vector3 dir;
            // The approach side points from the tripod's ground point to the player's head,
            // flattened. Without a head it points behind the tripod.
            if (ExplosionVFX.TryGetPlayerHead(out head))
                dir = new Vector3(head.x - gp.x, 0f, head.z - gp.z);
            else
                dir = -target.Forward;
            // A squared length under 1 (the player standing almost under the tripod) cannot be
            // normalised reliably, so the code substitutes Vector3.back.
            if (dir.sqrMagnitude < 1f) dir = Vector3.back;
            _basePlayerDir = dir.normalized;

            // The shared box mesh and projectile materials must exist before any projectile,
            // burner or rotor is spawned.
            EnsureAssets();
            SpawnVehicles();
        }

        public void Update()
        {
            // ManualUpdate is public and guarded by frame number, so calling it from elsewhere in
            // the same frame is a no-op.
            ManualUpdate();
        }

        public void OnDestroy()
        {
            // Runs whether the object was destroyed by Cancel or by anything else, so the lists
            // are emptied and the run deregisters itself.
            DestroyEverything();
            if (Main.ActiveMilitary != null) Main.ActiveMilitary.Remove(this);
        }

        public void ManualUpdate()
        {
            if (!_launched || _t < 0f) return;
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;

            // The step is clamped to 0.1 s so a frame hitch cannot jump projectiles through
            // targets or move vehicles far. A zero step, for example under a zero time scale,
            // skips the frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;
            try
            {
                _t += dt;
                // A null locked tripod is treated as dead, so everything below keeps animating
                // without aiming at it.
                _targetDead = _lockedTripod == null || _lockedTripod.IsDead;

                // The timeline runs only while the target lives, so passes not yet spawned are
                // cancelled by a kill. Units already spawned still update so wrecks, egress and
                // in-flight rounds finish.
                if (!_targetDead) RunTimeline();
                UpdateVehicles(dt);
                UpdateJavelinTeams(dt);
                UpdateFightBack(dt);
                UpdateAircraft(dt);
                UpdateHelicopters(dt);
                UpdateProjectiles(dt);

                // The end delay starts counting from the first dead frame. At 12 s Cancel removes
                // everything, including helicopters still flying away.
                if (_targetDead)
                {
                    _deadTimer += dt;
                    if (_deadTimer >= EndDelayAfterKill)
                    {
                        MelonLogger.Msg("[Military] Target destroyed; standing down.");
                        Cancel();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception abandons the rest of this frame's updates but leaves the run
                // active, so the next frame tries again.
                MelonLogger.Error("[Military] ManualUpdate error: " + ex);
            }
        }

        private void RunTimeline()
        {
            // Each check is independent, so a large _t can trigger several spawns in one frame.
            // The done flags guarantee each wave spawns at most once.
            if (!_heliDone && _t >= HeliTime)
            {
                _heliDone = true;
                SpawnHelicopters();
            }
            if (!_f22Done && _t >= F22Time)
            {
                _f22Done = true;
                SpawnAircraft(AircraftKind.F22);
            }
            if (!_a10Done && _t >= A10Time)
            {
                _a10Done = true;
                SpawnAircraft(AircraftKind.A10);
            }
            if (!_b2Done && _t >= B2Time)
            {
                _b2Done = true;
                SpawnAircraft(AircraftKind.B2);
            }
        }

        #region Assets

        private static void EnsureAssets()
        {
            // Every asset is checked separately, so any one destroyed by Unity is rebuilt without
            // touching the others.
            if (_boxMesh == null) _boxMesh = BuildBoxMesh();
            if (_matShell == null) _matShell = MakeMat(new Color(1f, 0.55f, 0.15f), "Mil_Shell");
            if (_matTracer == null) _matTracer = MakeMat(new Color(1f, 0.92f, 0.35f), "Mil_Tracer");
            if (_matRocket == null) _matRocket = MakeMat(new Color(0.88f, 0.88f, 0.92f), "Mil_Rocket");
            if (_matBomb == null) _matBomb = MakeMat(new Color(0.14f, 0.14f, 0.16f), "Mil_Bomb");
            if (_matTrail == null) _matTrail = MakeMat(Color.white, "Mil_Trail");
            if (_matBurner == null) _matBurner = MakeMat(new Color(1f, 0.72f, 0.35f), "Mil_Afterburner");
            if (_matTank == null) _matTank = AssetLoader.CreateTexturedMaterial("tank", Color.white);
            if (_matTruck == null) _matTruck = AssetLoader.CreateTexturedMaterial("truck", Color.white);
        }

        private static Material MakeMat(Color c, string name)
        {
            Material m = AssetLoader.CreateSafeMaterial(null, c, name);
            // 3012 sits in Unity's transparent range, so these effect materials draw after opaque
            // geometry.
            m.renderQueue = 3012;
            return m;
        }

        /// <summary>
        /// Flat tint per aircraft kind. The default branch covers the B-2 and any other kind.
        /// </summary>
        [HideFromIl2Cpp]
        public static Color AircraftColor(AircraftKind kind)
        {
            switch (kind)
            {
                case AircraftKind.UH60: return new Color(0.24f, 0.26f, 0.19f);
                case AircraftKind.AH60: return new Color(0.19f, 0.21f, 0.17f);
                case AircraftKind.A10: return new Color(0.36f, 0.39f, 0.31f);
                case AircraftKind.F22: return new Color(0.46f, 0.49f, 0.54f);
                default: return new Color(0.17f, 0.18f, 0.20f);
            }
        }

        private static Material AircraftMat(AircraftKind kind)
        {
            Material cached;
            // A cached entry is reused only while Unity still holds it. With a custom texture the
            // tint is white so the texture shows unmodified.
            if (AircraftMats.TryGetValue(kind, out cached) && cached != null) return cached;
            Color tint = AircraftColor(kind);
            Texture2D tex = AssetLoader.LoadCustomVehicleTexture(kind.ToString());
            Material mat = AssetLoader.CreateSafeMaterial(tex, tex != null ? Color.white : tint, "Mil_" + kind.ToString());
            AircraftMats[kind] = mat;
            return mat;
        }

        private static Mesh BuildBoxMesh()
        {
            // Unit cube centred on the origin with eight shared corners, 12 triangles and white
            // vertex colours. Callers get their sizes from transform scale; for projectiles the z
            // scale is the body length.
            Vector3[] v =
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
            };
            int[] t =
            {
                0, 2, 1, 0, 3, 2,  4, 5, 6, 4, 6, 7,  0, 1, 5, 0, 5, 4,
                3, 7, 6, 3, 6, 2,  0, 4, 7, 0, 7, 3,  1, 2, 6, 1, 6, 5,
            };
            Color32[] c = new Color32[8];
            for (int i = 0; i < 8; i++) c[i] = new Color32(255, 255, 255, 255);
            var mesh = new Mesh();
            mesh.name = "MilitaryBox";
            mesh.vertices = v;
            mesh.colors32 = c;
            mesh.triangles = t;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Ground height under a position: raycast down, falling back to the tripod's ground height.</summary>
        private float GroundAt(Vector3 p, out Vector3 normal)
        {
            // Start from the tripod's ground height as the fallback, or from the point's own
            // height when there is no tripod.
            normal = Vector3.up;
            float fallback = _lockedTripod != null ? _lockedTripod.GroundY : p.y;
            try
            {
                // The ray starts 120 above the higher of the fallback and the point, and reaches
                // 500 down. For p.y = 10 and GroundY = 0 it runs from y 130 to y -370. It tests
                // every layer and ignores triggers, and any exception falls back to the stored
                // height.
                Vector3 o = new Vector3(p.x, Mathf.Max(fallback, p.y) + 120f, p.z);
                RaycastHit hit;
                if (Physics.Raycast(o, Vector3.down, out hit, 500f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    normal = hit.normal;
                    return hit.point.y;
                }
            }
            catch { }
            return fallback;
        }
        #endregion

        #region Ground units

        private void SpawnVehicles()
        {
            // Tanks and trucks on flanking arcs so they hold standoff on either side of the Tripod.
            Vector3 tripodGround = _lockedTripod.GroundPosition;
            // Angles in degrees around _basePlayerDir. With two of each, tanks sit at -16° (300
            // units) and +16° (320), trucks at -42° (340) and +42° (360), so trucks flank wider
            // and further back.
            float[] tankArc = { -16f, 16f, -26f, 26f, 0f };
            float[] truckArc = { -42f, 42f, -56f, 56f, 0f };
            for (int i = 0; i < TankCount; i++)
            {
                float arc = tankArc[i % tankArc.Length];
                float dist = 300f + 20f * i;
                SpawnVehicle(true, tripodGround, arc, dist);
            }
            for (int i = 0; i < TruckCount; i++)
            {
                float arc = truckArc[i % truckArc.Length];
                float dist = 340f + 20f * i;
                SpawnVehicle(false, tripodGround, arc, dist);
            }

            // Javelin teams sit back from the tripod, offset laterally per team so missiles arrive
            // from spread bearings instead of one line.
            float[] jvArc = { -72f, 72f, -95f, 95f };
            // Teams stand 215 units out, plus 15 per team, snapped to the ground.
            for (int i = 0; i < JavelinTeams; i++)
            {
                Vector3 basePos = UnityEngine.Quaternion.Euler(0f, jvArc[i % jvArc.Length], 0f) * _basePlayerDir;
                Vector3 wp = tripodGround + basePos * (215f + 15f * i);
                Vector3 wn;
                wp.y = GroundAt(wp, out wn);
                var jt = new MilJavelinTeam();
                jt.Pos = wp;
                // The first shot comes 3–7 s after launch, and each later team waits 2 s more, so
                // the opening shots are staggered.
                jt.Timer = UnityEngine.Random.Range(3f, 7f) + i * 2f;
                jt.Go = new GameObject("MilJavelinTeam");
                // Each team is parented under the run so it is destroyed with it. Its 3D audio
                // source gives each launch a position in space.
                jt.Go.transform.SetParent(transform, false);
                jt.Go.transform.position = wp + Vector3.up * 1.5f;
                jt.Src = jt.Go.AddComponent<AudioSource>();
                jt.Src.playOnAwake = false;
                jt.Src.spatialBlend = 1f;
                jt.Src.rolloffMode = AudioRolloffMode.Logarithmic;
                jt.Src.minDistance = 25f;
                jt.Src.maxDistance = 900f;
                jt.Src.dopplerLevel = 0f;
                _javelins.Add(jt);
            }
        }

        private void UpdateJavelinTeams(float dt)
        {
            // Teams stop firing as soon as the target is dead. Their timers freeze rather than
            // reset.
            if (_targetDead) return;
            for (int i = 0; i < _javelins.Count; i++)
            {
                var j = _javelins[i];
                j.Timer -= dt;
                if (j.Timer > 0f) continue;
                // Reloading before firing means the next countdown starts even when
                // SpawnProjectile refuses the missile at the cap.
                j.Timer = JavelinReload * UnityEngine.Random.Range(0.85f, 1.2f);
                FireJavelin(j);
            }
        }

        [HideFromIl2Cpp]
        private void FireJavelin(MilJavelinTeam j)
        {
            // The launch direction is the flattened bearing to the tripod, tilted upward by 0.9
            // and normalised, which is about 42° of elevation at 24 units/s. For 0.35 s it coasts
            // under gravity, and StepProjectile then ignites it.
            Vector3 launch = j.Pos + Vector3.up * 1.6f;
            Vector3 toTarget = _lockedTripod.GroundPosition - j.Pos;
            toTarget.y = 0f;
            Vector3 tdir = toTarget.sqrMagnitude > 1f ? toTarget.normalized : Vector3.forward;
            // Steep initial rise toward the target.
            Vector3 vel = (tdir + Vector3.up * 0.9f).normalized * 24f;
            // Life is 14 s. After ignition it speeds up by 120/s to 165 and turns at up to 2.4
            // rad/s.
            MilProjectile m = SpawnProjectile(ProjectileKind.Javelin, launch, vel, 14f, JavelinDamage,
                JavelinRadius, new Vector3(0.45f, 0.45f, 3.2f), _matRocket, 0f, 0f, Color.white);
            if (m == null) return;
            m.Speed = vel.magnitude;
            m.MaxSpeed = 165f;
            m.Accel = 120f;
            m.Turn = 2.4f;
            BattleFX.MuzzleBlast(launch, -tdir, 0.6f, false);
            PlaySound(j.Src, "hiss", 0.6f, 1.3f);
        }

        private void UpdateFightBack(float dt)
        {
            // Each trigger picks the living vehicle nearest the tripod's ground point by squared
            // 3D distance and asks the tripod to aim there. Vehicles burn later, when the heat ray
            // reports points through OnHeatRayAt.
            if (_targetDead || _lockedTripod == null) return;
            _fightBackTimer -= dt;
            if (_fightBackTimer > 0f) return;
            // The timer is re-armed before a vehicle is chosen, so an attempt with no vehicles or
            // a refused request still waits a full interval.
            _fightBackTimer = FightBackInterval * UnityEngine.Random.Range(0.8f, 1.3f);

            Vector3 tg = _lockedTripod.GroundPosition;
            MilVehicle pick = null;
            float best = float.MaxValue;
            for (int i = 0; i < _vehicles.Count; i++)
            {
                MilVehicle v = _vehicles[i];
                if (v == null || v.Go == null || v.Dead) continue;
                float d = (v.BasePos - tg).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    pick = v;
                }
            }
            if (pick == null) return;
            if (!_lockedTripod.RequestAttackPoint(pick.BasePos)) return;
            MelonLogger.Msg("[Military] The Tripod is turning its heat ray on a " + (pick.IsTank ? "tank" : "truck") + "!");
        }

        /// <summary>Static hook: the Tripod's heat ray passing through a vehicle burns it.</summary>
        public static void OnHeatRayAt(Vector3 point)
        {
            // Every registered run checks its vehicles, cosmetic replicas included, so wrecks
            // appear on every machine that sees the heat ray.
            if (Main.ActiveMilitary == null) return;
            for (int i = 0; i < Main.ActiveMilitary.Count; i++)
            {
                MilitaryCounterAttack a = Main.ActiveMilitary[i];
                if (a != null) a.BurnVehiclesNear(point);
            }
        }

        private void BurnVehiclesNear(Vector3 point)
        {
            // Only horizontal distance counts, so a beam point well above a vehicle still destroys
            // it if it is within 11 units in x and z.
            float r2 = VehicleKillRadius * VehicleKillRadius;
            for (int i = 0; i < _vehicles.Count; i++)
            {
                MilVehicle v = _vehicles[i];
                if (v == null || v.Go == null || v.Dead) continue;
                Vector3 d = v.BasePos - point;
                d.y = 0f;
                if (d.sqrMagnitude > r2) continue;
                KillVehicle(v);
            }
        }

        [HideFromIl2Cpp]
        private void KillVehicle(MilVehicle v)
        {
            // Dead stops UpdateVehicle and takes the vehicle out of fight-back and burn checks.
            // The wreck stays in _vehicles until the run is torn down.
            v.Dead = true;
            Vector3 p = v.BasePos;
            ExplosionVFX.SpawnAt(p + Vector3.up * 2f, v.IsTank ? 10f : 8f);
            MovieFX.StartFire(p, UnityEngine.Random.Range(45f, 70f), 1.4f);

            if (v.Renderer != null)
            {
                // A property block darkens the vehicle to a charred colour without changing the
                // shared materials, then a small random pitch and roll tilts the wreck.
                var block = new MaterialPropertyBlock();
                block.SetColor(Shader.PropertyToID("_Color"), new Color(0.07f, 0.06f, 0.055f, 1f));
                v.Renderer.SetPropertyBlock(block);
            }
            v.T.rotation = v.T.rotation * Quaternion.Euler(
                UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-8f, 8f));
            MelonLogger.Msg("[Military] A " + (v.IsTank ? "tank" : "truck") + " was destroyed by the heat ray.");
        }

        private void SpawnVehicle(bool tank, Vector3 tripodGround, float angleDeg, float distance)
        {
            // A missing mesh skips only that vehicle, so the column can end up smaller than the
            // configured counts.
            Mesh mesh = tank ? AssetLoader.GetTankMesh() : AssetLoader.GetTruckMesh();
            if (mesh == null)
            {
                MelonLogger.Warning("[Military] No " + (tank ? "tank" : "truck") + " mesh available; skipping that vehicle.");
                return;
            }

            // Yaw uses Atan2(x, z), Unity's convention with z forward. A face vector of (1, 0, 1)
            // gives 45°.
            Vector3 basePos = Quaternion.Euler(0f, angleDeg, 0f) * _basePlayerDir;
            Vector3 wp = tripodGround + basePos * distance;
            Vector3 wn;
            float gy = GroundAt(wp, out wn);

            var holder = new GameObject(tank ? "MilTank" : "MilTruck");
            holder.transform.SetParent(transform, false);
            holder.transform.position = new Vector3(wp.x, gy, wp.z);
            // Scale is uniform, so recoil distance below multiplies by VehicleScale to stay in
            // proportion.
            holder.transform.localScale = Vector3.one * VehicleScale;
            var mf = holder.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = holder.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, Color.white, tank ? "tank" : "truck", true);
            mr.shadowCastingMode = ShadowCastingMode.Off;

            var src = holder.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 40f;
            src.maxDistance = 1500f;
            src.dopplerLevel = 0f;

            var v = new MilVehicle();
            v.Go = holder;
            v.T = holder.transform;
            v.IsTank = tank;
            v.Speed = tank ? TankSpeed : TruckSpeed;
            v.StopDist = tank ? TankStopDistance : TruckStopDistance;
            // Randomised first timers keep tanks and trucks from firing in lockstep once in range.
            v.FireTimer = UnityEngine.Random.Range(2.0f, 4.5f);
            v.SalvoTimer = UnityEngine.Random.Range(4.0f, 7.0f);
            v.Src = src;
            v.BasePos = holder.transform.position;
            v.Renderer = mr;
            Vector3 face = tripodGround - wp;
            v.Yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            // The chassis pitches and rolls with the terrain normal under the body.
            holder.transform.rotation =
                Quaternion.FromToRotation(Vector3.up, wn)
                * Quaternion.Euler(0f, v.Yaw + VehicleYawOffset, 0f);
            _vehicles.Add(v);
        }

        private void UpdateVehicles(float dt)
        {
            // Walks backwards so entries whose GameObject was destroyed elsewhere can be removed
            // during the loop.
            for (int i = _vehicles.Count - 1; i >= 0; i--)
            {
                MilVehicle v = _vehicles[i];
                if (v == null || v.Go == null) { _vehicles.RemoveAt(i); continue; }
                UpdateVehicle(v, dt);
            }
        }

        [HideFromIl2Cpp]
        private void UpdateVehicle(MilVehicle v, float dt)
        {
            // Wrecks keep their last position and pose.
            if (v.Dead) return;
            Vector3 p = v.BasePos;
            Vector3 tg = _lockedTripod != null ? _lockedTripod.GroundPosition : p;
            Vector3 to = new Vector3(tg.x - p.x, 0f, tg.z - p.z);
            float dist = to.magnitude;

            // Stopping is a latch: once within StopDist the vehicle never drives again, even if
            // the tripod walks away.
            if (!v.Stopped && dist <= v.StopDist) v.Stopped = true;

            // Always face the target, even while holding, using a limited slew rate.
            if (dist > 1f)
            {
                // The turn is limited to 60°/s, and movement follows the current yaw rather than
                // the exact bearing, so vehicles curve in after a target that changes direction.
                float targetYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, targetYaw, 60f * dt);
            }
            if (!v.Stopped && !_targetDead)
            {
                Vector3 fwd = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
                p += fwd * (v.Speed * dt);
            }

            Vector3 gn;
            // The vehicle is re-snapped to the ground every frame, and the ground normal sets its
            // pitch and roll.
            p.y = GroundAt(p, out gn);
            v.BasePos = p;

            // RecoilT falls from 1 to 0 over 0.7 s and is squared for an ease-out. At RecoilT 0.5
            // the body sits 0.9*0.25*1.5 ≈ 0.34 units back and 0.75° nose-up.
            v.RecoilT = Mathf.Max(0f, v.RecoilT - dt / 0.7f);
            float r = v.RecoilT * v.RecoilT;
            Vector3 fdir = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
            v.T.position = p - fdir * (0.9f * r * VehicleScale);
            Quaternion body = Quaternion.FromToRotation(Vector3.up, gn)
                * Quaternion.Euler(-3f * r, v.Yaw + VehicleYawOffset, 0f);
            // An exponential blend toward the target pose takes the same share of the gap per
            // second at any frame rate.
            v.T.rotation = Quaternion.Slerp(v.T.rotation, body, 1f - Mathf.Exp(-6f * dt));

            // Outside range the fire timers pause instead of running down, so a vehicle does not
            // open fire the moment it enters range.
            if (_targetDead || dist > FireRange) return;

            if (v.IsTank)
            {
                v.FireTimer -= dt;
                if (v.FireTimer <= 0f)
                {
                    v.FireTimer = TankReload * UnityEngine.Random.Range(0.9f, 1.15f);
                    FireTank(v);
                }
            }
            else
            {
                // With a salvo of 3, rockets leave at 0, 0.35 and 0.7 s. The last one sets the 9.5
                // s pause, which the empty-salvo branch below counts down before loading the next
                // salvo.
                if (v.SalvoLeft > 0)
                {
                    v.SalvoTimer -= dt;
                    if (v.SalvoTimer <= 0f)
                    {
                        v.SalvoTimer = v.SalvoLeft > 1 ? 0.35f : TruckSalvoPause;
                        v.SalvoLeft--;
                        FireRocket(v);
                    }
                }
                else
                {
                    v.SalvoTimer -= dt;
                    if (v.SalvoTimer <= 0f)
                    {
                        v.SalvoLeft = TruckSalvoSize;
                        v.SalvoTimer = 0f;
                    }
                }
            }
        }

        [HideFromIl2Cpp]
        private void FireTank(MilVehicle v)
        {
            // The muzzle offset uses the vehicle's unit axes, so it is not scaled by VehicleScale.
            // The aim comes from LeadPoint in ballistic mode with 3.5 units of spread.
            Vector3 origin = v.T.position + v.T.up * 4.2f + v.T.forward * 7f;
            Vector3 aim = LeadPoint(origin, ShellSpeed, true, 3.5f);
            Vector3 vel = (aim - origin).normalized * ShellSpeed;
            MilProjectile m = SpawnProjectile(ProjectileKind.TankShell, origin, vel, 7f, ShellDamage,
                ShellRadius, new Vector3(0.8f, 0.8f, 5f), _matShell, 0.9f, 0.5f, new Color(1f, 0.7f, 0.3f));
            if (m == null) return;
            Vector3 gn;
            // The ground height under the hull is passed to MuzzleBlast, and RecoilT = 1 starts
            // the kick animation.
            float gy = GroundAt(v.BasePos, out gn);
            BattleFX.MuzzleBlast(origin, v.T.forward, 1.6f, true, gy);
            v.RecoilT = 1f;
            PlaySound(v.Src, "tankfire", 1.0f, UnityEngine.Random.Range(0.92f, 1.05f));
        }

        [HideFromIl2Cpp]
        private void FireRocket(MilVehicle v)
        {
            // Rockets leave mostly upward (70 up, 30 forward, up to 9 sideways), about 76–77
            // units/s. The homing branch of StepProjectile then bends them onto the tripod.
            Vector3 origin = v.T.position + v.T.up * 6f;
            Vector3 side = v.T.right * UnityEngine.Random.Range(-9f, 9f);
            Vector3 vel = Vector3.up * 70f + v.T.forward * 30f + side;
            MilProjectile m = SpawnProjectile(ProjectileKind.Rocket, origin, vel, 12f, RocketDamage,
                RocketRadius, new Vector3(0.9f, 0.9f, 5.5f), _matRocket, 1.3f, 1.2f, new Color(0.9f, 0.9f, 0.95f));
            if (m == null) return;
            m.Speed = vel.magnitude;
            m.MaxSpeed = 190f;
            m.Accel = 110f;
            m.Turn = 2.1f;
            BattleFX.MuzzleBlast(origin, Vector3.up, 0.8f, false);
            PlaySound(v.Src, "tankfire", 0.55f, 1.45f);
        }

        private static void PlaySound(AudioSource src, string clipName, float volume, float pitch)
        {
            // Missing sources or clips are skipped quietly. Pitch is set on the source itself
            // before the one-shot plays.
            if (src == null) return;
            AudioClip clip = AssetLoader.GetClip(clipName);
            if (clip == null) return;
            src.pitch = pitch;
            src.PlayOneShot(clip, volume);
        }
        #endregion

        #region Aircraft

        private void SpawnAircraft(AircraftKind kind)
        {
            float speed, height, length, passSeconds;
            float lateral = 0f;
            string sound;
            // Kinds other than F-22 and A-10 take the B-2 values with no lateral offset.
            switch (kind)
            {
                case AircraftKind.F22:
                    speed = F22Speed; height = F22Height; length = F22Length; passSeconds = F22PassSeconds;
                    lateral = F22Lateral; sound = "f22flyover"; break;
                case AircraftKind.A10:
                    speed = A10Speed; height = A10Height; length = A10Length; passSeconds = A10PassSeconds;
                    lateral = A10Lateral; sound = "a10flyover"; break;
                default:
                    speed = B2Speed; height = B2Height; length = B2Length; passSeconds = B2PassSeconds;
                    sound = "b2flyover"; break;
            }

            Mesh mesh = AssetLoader.GetAircraftMesh(kind, length);
            if (mesh == null)
            {
                MelonLogger.Warning("[Military] No mesh for " + kind + "; skipping that aircraft.");
                return;
            }

            // The pass centre is pushed ahead along the tripod's facing by the distance it will
            // cover in half the pass, so the jet crosses where the tripod should be at mid-pass.
            // Every pass runs along world +z whatever the approach direction.
            Vector3 aimNow = _lockedTripod.GetAimPoint();
            Vector3 passCenter = aimNow + _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * passSeconds * 0.5f);
            Vector3 start = new Vector3(
                passCenter.x + lateral,
                aimNow.y + height,
                passCenter.z - speed * passSeconds * 0.5f);

            var holder = new GameObject("Mil_" + kind.ToString());
            holder.transform.SetParent(transform, false);
            holder.transform.position = start;
            holder.transform.rotation = Quaternion.identity;
            var mf = holder.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = holder.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(kind), kind.ToString(), false);
            mr.shadowCastingMode = ShadowCastingMode.Off;

            var a = new MilAircraft();
            a.Go = holder;
            a.T = holder.transform;
            a.Kind = kind;
            a.Speed = speed;
            a.Duration = passSeconds;
            a.Start = start;
            a.Length = length;
            a.BankPhase = UnityEngine.Random.Range(0f, 6.28f);
            a.Src = MakeAircraftAudio(holder, "FlyoverAudio");
            // Only the A-10 gets a second source, for its cannon clip.
            a.GunSrc = (kind == AircraftKind.A10) ? MakeAircraftAudio(holder, "GunAudio") : null;

            if (kind == AircraftKind.F22)
            {
                // Missile timing and flares are F-22 only. The two burner boxes sit 0.9 either
                // side, just behind the tail, and MoveAircraft flickers their scale.
                a.MissilesLeft = F22MissileCount;
                a.MissileTimer = passSeconds * 0.2f;
                a.FlaresLeft = 5;
                a.FlareT = 0f;
                a.Burners = new Transform[2];
                for (int i = 0; i < 2; i++)
                {
                    var burner = new GameObject("Afterburner");
                    burner.transform.SetParent(holder.transform, false);
                    burner.transform.localPosition = new Vector3((i == 0 ? -0.9f : 0.9f), 0f, -length * 0.5f - 1.2f);
                    var bmf = burner.AddComponent<MeshFilter>();
                    bmf.sharedMesh = _boxMesh;
                    var bmr = burner.AddComponent<MeshRenderer>();
                    bmr.sharedMaterial = _matBurner;
                    bmr.shadowCastingMode = ShadowCastingMode.Off;
                    a.Burners[i] = burner.transform;
                }
            }

            AudioClip fly = AssetLoader.GetClip(sound);
            // The flyover clip plays once, without looping, from the start of the pass.
            if (a.Src != null && fly != null)
            {
                a.Src.clip = fly;
                a.Src.Play();
            }

            _aircraft.Add(a);
            MelonLogger.Msg("[Military] " + kind.ToString() + " inbound.");
        }

        private static AudioSource MakeAircraftAudio(GameObject go, string name)
        {
            // Each source sits on its own child of the aircraft, so it moves with it and is
            // destroyed with it.
            var holder = new GameObject(name);
            holder.transform.SetParent(go.transform, false);
            var src = holder.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 90f;
            src.maxDistance = 2500f;
            src.dopplerLevel = 0f;
            src.volume = 1f;
            return src;
        }

        private void UpdateAircraft(float dt)
        {
            for (int i = _aircraft.Count - 1; i >= 0; i--)
            {
                MilAircraft a = _aircraft[i];
                if (a == null || a.Go == null) { _aircraft.RemoveAt(i); continue; }

                // Age drives both position and expiry. The aircraft is removed once it reaches the
                // pass duration.
                a.Age += dt;
                if (a.Age >= a.Duration)
                {
                    UnityEngine.Object.Destroy(a.Go);
                    _aircraft.RemoveAt(i);
                    continue;
                }

                MoveAircraft(a);
                // After a kill, aircraft finish their pass but stop using weapons.
                if (_targetDead) continue;

                switch (a.Kind)
                {
                    case AircraftKind.F22: UpdateF22(a, dt); break;
                    case AircraftKind.A10: UpdateA10(a, dt); break;
                    default: UpdateB2(a); break;
                }
            }
        }

        [HideFromIl2Cpp]
        private void MoveAircraft(MilAircraft a)
        {
            // Position comes straight from Start plus speed times Age along +z, so it never drifts
            // whatever the frame timing.
            Vector3 pos = a.Start + new Vector3(0f, 0f, a.Speed * a.Age);
            float climb = 0f;
            if (a.Kind == AircraftKind.F22)
            {
                // After 55% of the pass the F-22 climbs as y += 0.5*a*t², and its pitch follows
                // the flight path, atan2(vertical speed, forward speed). One second in, that is
                // atan2(75, 265) ≈ 15.8°.
                float pass = a.Duration * 0.55f;
                float after = a.Age - pass;
                if (after > 0f)
                {
                    pos.y += 0.5f * F22ClimbOut * after * after;
                    climb = Mathf.Atan2(F22ClimbOut * after, a.Speed) * Mathf.Rad2Deg;
                }
            }
            // Slow bank of ±10° for most aircraft; the F-22 gets a faster ±4° wobble.
            float bank = 10f * Mathf.Sin(a.Age * 0.8f + a.BankPhase);
            if (a.Kind == AircraftKind.F22) bank = 4f * Mathf.Sin(a.Age * 1.5f + a.BankPhase);

            a.T.position = pos;
            float yawOffset = (a.Kind == AircraftKind.F22) ? F22YawOffset : (a.Kind == AircraftKind.A10 ? A10YawOffset : B2YawOffset);
            // Negative x rotation raises the nose. The per-kind yaw correction goes on last so it
            // does not tilt the climb or bank axes.
            a.T.rotation = Quaternion.Euler(-climb, 0f, bank) * Quaternion.Euler(0f, yawOffset, 0f);

            if (a.Burners != null)
            {
                for (int i = 0; i < a.Burners.Length; i++)
                {
                    if (a.Burners[i] == null) continue;
                    // Perlin noise gives each burner its own flicker, because the second input
                    // differs per index.
                    float flick = 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 18f, i * 7.3f);
                    a.Burners[i].localScale = new Vector3(1.1f * flick, 1.1f * flick, 4.5f * flick);
                }
            }

            // Once the jet passes the player, the F-22 pops a condensation cone plus a sonic boom
            // and shakes anything nearby.
            Vector3 head;
            // Fires once, when the jet's z comes within 0.12 s of travel of the player's head
            // (31.8 units for the F-22). The A-10 also sets the flag but gets no effect; the B-2
            // is excluded.
            if (!a.VaporDone && a.Kind != AircraftKind.B2 && ExplosionVFX.TryGetPlayerHead(out head)
                && pos.z >= head.z - a.Speed * 0.12f)
            {
                a.VaporDone = true;
                if (a.Kind == AircraftKind.F22)
                {
                    BattleFX.VaporCone(pos, new Vector3(0f, 0f, a.Speed));
                    AudioClip boomClip = AssetLoader.GetClip("thunder");
                    if (boomClip != null)
                    {
                        var boom = new GameObject("SonicBoom");
                        boom.transform.SetParent(transform, false);
                        boom.transform.position = pos + Vector3.down * 20f;
                        var s = boom.AddComponent<AudioSource>();
                        s.spatialBlend = 1f;
                        s.rolloffMode = AudioRolloffMode.Logarithmic;
                        s.minDistance = 120f;
                        s.maxDistance = 2500f;
                        s.dopplerLevel = 0f;
                        s.pitch = 0.6f;
                        s.PlayOneShot(boomClip, 1.0f);
                        // Scale the pitched-down clip's duration so the node outlives the whole boom tail.
                        UnityEngine.Object.Destroy(boom, boomClip.length / 0.6f + 0.5f);
                    }
                    ExplosionVFX.ShakeFromDistance(pos, 400f, 0.6f, 0.4f);
                }
            }

            // Continuous low rumble while the aircraft is live.
            a.ShakeTimer -= Time.deltaTime;
            // A light camera shake every 0.3 s from the aircraft's position, stronger for the B-2.
            // This timer counts down with the raw frame time rather than the clamped step.
            if (a.ShakeTimer <= 0f)
            {
                a.ShakeTimer = 0.3f;
                float amp = (a.Kind == AircraftKind.B2) ? 0.35f : 0.25f;
                ExplosionVFX.ShakeFromDistance(pos, 320f, amp, 0.25f);
            }
        }

        [HideFromIl2Cpp]
        private void UpdateF22(MilAircraft a, float dt)
        {
            // With missiles gone, five flares drop 0.18 s apart and carry the jet's forward speed.
            if (a.MissilesLeft <= 0)
            {
                // Out of missiles: pop flares while breaking away.
                if (a.FlaresLeft > 0)
                {
                    a.FlareT -= dt;
                    if (a.FlareT <= 0f)
                    {
                        a.FlareT = 0.18f;
                        a.FlaresLeft--;
                        BattleFX.Flares(a.T.position + Vector3.down * 1.5f, new Vector3(0f, 0f, a.Speed));
                    }
                }
                return;
            }

            a.MissileTimer -= dt;
            if (a.MissileTimer > 0f) return;

            // Parity of the remaining count alternates sides: with four missiles the counts 3, 2,
            // 1, 0 give right, left, right, left. Each starts at the jet's speed with a slight
            // drop, and homing then speeds it up to 360.
            a.MissilesLeft--;
            a.MissileTimer = 0.35f;
            Vector3 launch = a.T.position + Vector3.down * 2f + ((a.MissilesLeft & 1) == 0 ? Vector3.left : Vector3.right) * 3f;
            Vector3 vel = new Vector3(0f, -8f, a.Speed);
            MilProjectile m = SpawnProjectile(ProjectileKind.Rocket, launch, vel, 10f, MissileDamage,
                MissileRadius, new Vector3(0.7f, 0.7f, 5f), _matRocket, 1.1f, 1.0f, new Color(0.95f, 0.95f, 1f));
            if (m != null)
            {
                m.Speed = vel.magnitude;
                m.MaxSpeed = 360f;
                m.Accel = 160f;
                m.Turn = 3.2f;
            }
        }

        [HideFromIl2Cpp]
        private void UpdateA10(MilAircraft a, float dt)
        {
            // Until the jet reaches the lead distance, nothing fires. The clip starts with the
            // burst so sound and tracers line up.
            if (!a.BurstStarted)
            {
                if (a.T.position.z >= _lockedTripod.GetAimPoint().z - CannonLeadDistance)
                {
                    a.BurstStarted = true;
                    a.RoundsLeft = CannonRounds;
                    a.RoundTimer = 0f;
                    AudioClip gun = AssetLoader.GetClip("a10brrrt");
                    if (a.GunSrc != null && gun != null)
                    {
                        a.GunSrc.clip = gun;
                        a.GunSrc.Play();
                    }
                }
                return;
            }
            if (a.RoundsLeft <= 0) return;

            a.RoundTimer -= dt;
            // Several rounds can leave in one frame: at 0.1 s steps about three or four. Adding to
            // the timer rather than resetting it keeps the cadence exact over the burst.
            while (a.RoundTimer <= 0f && a.RoundsLeft > 0)
            {
                a.RoundTimer += CannonInterval;
                a.RoundsLeft--;
                FireCannonRound(a);
            }
        }

        [HideFromIl2Cpp]
        private void FireCannonRound(MilAircraft a)
        {
            // Rounds leave from the nose, 45% of the mesh length forward, aimed by a flat lead
            // with 2.5 units of spread. A refused spawn at the cap drops that round.
            Vector3 origin = a.T.position + Vector3.forward * (a.Length * 0.45f) + Vector3.down * 1.4f;
            Vector3 aim = LeadPoint(origin, CannonSpeed, false, 2.5f);
            Vector3 vel = (aim - origin).normalized * CannonSpeed;
            // Muzzle puff on every second round.
            if ((a.RoundsLeft & 1) == 0) BattleFX.MuzzleBlast(origin, vel, 0.5f, false);
            // Zero radius means Detonate treats the round as a direct hit, not an area blast.
            SpawnProjectile(ProjectileKind.Cannon, origin, vel, 2.5f, CannonDamage, 0f,
                new Vector3(0.28f, 0.28f, 7f), _matTracer, 0.5f, 0.12f, new Color(1f, 0.9f, 0.3f));
        }

        [HideFromIl2Cpp]
        private void UpdateB2(MilAircraft a)
        {
            if (a.BombDropped) return;

            // Predict the Tripod's stride at impact: release once the jet reaches the forecast drop
            // point, or force the release late in the pass if it never closes.
            Vector3 aim = _lockedTripod.GetAimPoint();
            // The bomb keeps the jet's forward speed, so it lands ahead by speed times fall time.
            // From 72 up that is sqrt(144/9.81) ≈ 3.83 s, or about 169 units at 44 units/s. Only
            // the z axis is compared, because the pass runs along +z.
            float fallHeight = Mathf.Max(5f, a.T.position.y - aim.y);
            float fallTime = Mathf.Sqrt(2f * fallHeight / Gravity);
            Vector3 impactAim = aim + _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * fallTime);
            bool aligned = a.T.position.z + a.Speed * fallTime >= impactAim.z;
            // If the forecast point never lines up, the bomb is released anyway at 60% of the pass
            // (8.4 s for the B-2).
            bool timedOut = a.Age >= a.Duration * 0.6f;
            if (!aligned && !timedOut) return;
            DropBomb(a);
        }

        [HideFromIl2Cpp]
        private void DropBomb(MilAircraft a)
        {
            // The flag is set before spawning, so each B-2 tries exactly one release, even when
            // the spawn is refused at the cap.
            a.BombDropped = true;
            Vector3 origin = a.T.position + Vector3.down * 3f;
            Vector3 vel = new Vector3(0f, 0f, a.Speed);
            MilProjectile m = SpawnProjectile(ProjectileKind.Bomb, origin, vel, 14f, BombDamage,
                BombRadius, new Vector3(1.8f, 1.8f, 6f), _matBomb, 0f, 0f, Color.white);
            if (m == null) return;
            MelonLogger.Msg("[Military] B-2 bomb away.");

            AudioClip hiss = AssetLoader.GetClip("hiss");
            if (hiss != null)
            {
                // A looping hiss on the bomb itself. StepProjectile lowers its pitch as the bomb
                // falls.
                var src = m.Go.AddComponent<AudioSource>();
                src.clip = hiss;
                src.loop = true;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 60f;
                src.maxDistance = 1500f;
                src.dopplerLevel = 0f;
                src.volume = 0.9f;
                src.pitch = 1.6f;
                src.Play();
                m.Src = src;
            }
        }
        #endregion

        #region Helicopters

        private void SpawnHelicopters()
        {
            if (AH60Count + UH60Count <= 0) return;
            Vector3 tripodGround = _lockedTripod.GroundPosition;
            // The station sits HeliStandoff out from the tripod toward the player, 6 above the aim
            // point. The anchor starts HeliApproachDistance further out on the same line, so the
            // formation comes in from behind the player.
            float apAlt = _lockedTripod.GetAimPoint().y + HeliAltitudeAboveHood;
            _heliStation = new Vector3(tripodGround.x, apAlt, tripodGround.z) + _basePlayerDir * HeliStandoff;
            _heliAnchor = _heliStation + _basePlayerDir * HeliApproachDistance;
            _heliOnStation = false;

            Vector3 fwd = -_basePlayerDir;
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // This is a math-convention angle (x = cos, z = sin), matching the orbit formula in
            // StepHeli, so an orbit angle equal to heading puts a helicopter on the player's side.
            float heading = Mathf.Atan2(_basePlayerDir.z, _basePlayerDir.x);

            // Pair AH-60s as a stacked wedge, UH-60s as a line trailing behind.
            for (int i = 0; i < AH60Count; i++)
            {
                // Slot axes are right, up and forward toward the tripod. AH-60 i=0 gets (-26, 0,
                // 18) and i=1 gets (26, 0, 18); the next pair sits 22 wider and 30 further back.
                // Each side's orbit angle is spread by 0.3 rad or more.
                float side = (i % 2 == 0) ? -1f : 1f;
                Vector3 slot = new Vector3(side * (26f + 22f * (i / 2)), 0f, 18f - 30f * (i / 2));
                float ob = heading + side * (0.3f + 0.18f * (i / 2));
                SpawnHeli(AircraftKind.AH60, slot, ob, fwd, right);
            }
            for (int i = 0; i < UH60Count; i++)
            {
                Vector3 slot;
                float ob;
                if (i == 0)
                {
                    // The lead UH-60 trails centred at (0, 6, -22). Later ones alternate left and
                    // right in rows: i=1 at (-38, 6, -46), i=2 at (38, 6, -46), i=3 at (-76, 6,
                    // -70).
                    slot = new Vector3(0f, 6f, -22f);
                    ob = heading;
                }
                else
                {
                    float side = (i % 2 == 1) ? -1f : 1f;
                    int row = (i + 1) / 2;
                    slot = new Vector3(side * 38f * row, 6f, -22f - 24f * row);
                    ob = heading + side * (0.55f + 0.2f * ((i - 1) / 2));
                }
                SpawnHeli(AircraftKind.UH60, slot, ob, fwd, right);
            }
            MelonLogger.Msg("[Military] Helicopters inbound: " + AH60Count + " AH-60, " + UH60Count + " UH-60.");
        }

        [HideFromIl2Cpp]
        private void SpawnHeli(AircraftKind kind, Vector3 slot, float orbitAngle, Vector3 fwd, Vector3 right)
        {
            // A missing mesh skips that helicopter quietly, so the logged counts can exceed what
            // actually flies.
            Mesh mesh = AssetLoader.GetAircraftMesh(kind, HeliLength);
            if (mesh == null) return;

            var h = new MilHeli();
            h.Kind = kind;
            h.Slot = slot;
            h.Length = HeliLength;
            h.Pos = _heliAnchor + right * slot.x + Vector3.up * slot.y + fwd * slot.z;
            h.Vel = fwd * HeliCruiseSpeed;
            h.Yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            h.OrbitAngle = orbitAngle;
            // Orbit speed is 0.02–0.045 rad/s in a random direction. The UH-60 orbit is 25 wider,
            // and each radius and altitude is jittered so the helicopters do not stack.
            h.OrbitSpeed = UnityEngine.Random.Range(0.02f, 0.045f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            h.OrbitRadius = HeliStandoff + (kind == AircraftKind.UH60 ? 25f : 0f) + UnityEngine.Random.Range(-15f, 15f);
            h.Altitude = _heliStation.y + slot.y + UnityEngine.Random.Range(-4f, 8f);
            h.FireTimer = UnityEngine.Random.Range(1.5f, 3.5f);
            h.BurstTimer = UnityEngine.Random.Range(0.5f, 2f);
            h.BobPhase = UnityEngine.Random.Range(0f, 6.28f);

            var holder = new GameObject("Mil_" + kind.ToString());
            holder.transform.SetParent(transform, false);
            holder.transform.position = h.Pos;
            var model = new GameObject("Model");
            model.transform.SetParent(holder.transform, false);
            // The model is a child, so the per-type yaw correction and the rotors attached to it
            // leave the holder's flight yaw untouched.
            model.transform.localRotation = Quaternion.Euler(0f, (kind == AircraftKind.UH60) ? UH60YawOffset : AH60YawOffset, 0f);
            var mf = model.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(kind), kind.ToString(), false);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            h.Go = holder;
            h.T = holder.transform;

            if (HeliRotorOverlay) BuildRotors(h, mesh, model.transform);

            h.RotorSrc = MakeAircraftAudio(holder, "RotorAudio");
            // The rotor loop is set up on every helicopter but plays only when the clip loads. The
            // minigun loop is only prepared here; UpdateUH60Weapons starts and stops it with each
            // burst.
            if (h.RotorSrc != null)
            {
                AudioClip rot = AssetLoader.GetClip("rotor");
                h.RotorSrc.clip = rot;
                h.RotorSrc.loop = true;
                h.RotorSrc.minDistance = 45f;
                h.RotorSrc.maxDistance = 1400f;
                h.RotorSrc.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                if (rot != null) h.RotorSrc.Play();
            }
            if (kind == AircraftKind.UH60)
            {
                h.GunSrc = MakeAircraftAudio(holder, "MinigunAudio");
                if (h.GunSrc != null)
                {
                    h.GunSrc.clip = AssetLoader.GetClip("minigun");
                    h.GunSrc.loop = true;
                    h.GunSrc.minDistance = 30f;
                }
            }
            _helis.Add(h);
        }

        [HideFromIl2Cpp]
        private void BuildRotors(MilHeli h, Mesh mesh, Transform modelT)
        {
            // Every size comes from the mesh bounds. Main blades are 42% of the fuselage length
            // and the tail rotor radius is 8.5%.
            Bounds b = mesh.bounds;
            if (_rotorDiscMesh == null) _rotorDiscMesh = BuildRotorDisc();
            if (_matRotorDisc == null)
            {
                _matRotorDisc = AssetLoader.CreateSafeMaterial(null, new Color(0.12f, 0.12f, 0.12f), "Mil_RotorDisc");
                if (_matRotorDisc != null) _matRotorDisc.renderQueue = 3006;
            }
            float bladeLen = b.size.z * 0.42f;

            // The fuselage meshes have no rotor geometry, so a four-blade rotor goes on the hub found
            // on the mesh, raised by the per-type rotor height.
            Vector3 hubPos = FindRotorHub(mesh);
            // The per-type raise is added after the hub search, in model space.
            float raise = (h.Kind == AircraftKind.UH60 ? UH60RotorHeight : AH60RotorHeight);
            hubPos.y += raise;

            var rotor = new GameObject("MainRotor");
            rotor.transform.SetParent(modelT, false);
            rotor.transform.localPosition = hubPos;
            h.Rotor = rotor.transform;

            for (int i = 0; i < 4; i++)
            {
                var arm = new GameObject("BladeArm");
                arm.transform.SetParent(rotor.transform, false);
                // Four arms 90° apart, each carrying a thin box pushed out half its length so it
                // starts at the hub. StepHeli spins the parent.
                arm.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                var blade = new GameObject("Blade");
                blade.transform.SetParent(arm.transform, false);
                blade.transform.localPosition = new Vector3(0f, 0f, bladeLen * 0.5f);
                blade.transform.localScale = new Vector3(0.55f, 0.07f, bladeLen);
                var bmf = blade.AddComponent<MeshFilter>();
                bmf.sharedMesh = _boxMesh;
                var bmr = blade.AddComponent<MeshRenderer>();
                bmr.sharedMaterial = _matBomb;
                bmr.shadowCastingMode = ShadowCastingMode.Off;
            }

            var disc = new GameObject("RotorBlur");
            disc.transform.SetParent(rotor.transform, false);
            // The unit-radius disc is scaled to the blade length so the blur covers the blade
            // sweep.
            disc.transform.localScale = new Vector3(bladeLen, 1f, bladeLen);
            var dmf = disc.AddComponent<MeshFilter>();
            dmf.sharedMesh = _rotorDiscMesh;
            var dmr = disc.AddComponent<MeshRenderer>();
            dmr.sharedMaterial = _matRotorDisc;
            dmr.shadowCastingMode = ShadowCastingMode.Off;

            float tailLen = b.size.z * 0.085f;
            var tail = new GameObject("TailRotor");
            tail.transform.SetParent(modelT, false);
            // The tail rotor sits near the rear of the bounds, 0.5 to the left of centre and 30%
            // of the height above centre. Its disc is turned 90° about z so it spins in a vertical
            // plane.
            tail.transform.localPosition = new Vector3(b.center.x - 0.5f, b.center.y + b.size.y * 0.3f, b.min.z + tailLen * 0.9f);
            h.TailRotor = tail.transform;

            var tailDisc = new GameObject("TailBlur");
            tailDisc.transform.SetParent(tail.transform, false);
            tailDisc.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            tailDisc.transform.localScale = new Vector3(tailLen, 1f, tailLen);
            var tmf = tailDisc.AddComponent<MeshFilter>();
            tmf.sharedMesh = _rotorDiscMesh;
            var tmr = tailDisc.AddComponent<MeshRenderer>();
            tmr.sharedMaterial = _matRotorDisc;
            tmr.shadowCastingMode = ShadowCastingMode.Off;

            for (int i = 0; i < 2; i++)
            {
                var tb = new GameObject("TailBlade");
                tb.transform.SetParent(tail.transform, false);
                tb.transform.localRotation = Quaternion.Euler(i * 90f, 0f, 0f);
                tb.transform.localScale = new Vector3(0.06f, tailLen * 2f, 0.25f);
                var tbmf = tb.AddComponent<MeshFilter>();
                tbmf.sharedMesh = _boxMesh;
                var tbmr = tb.AddComponent<MeshRenderer>();
                tbmr.sharedMaterial = _matBomb;
                tbmr.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        private static Vector3 FindRotorHub(Mesh mesh)
        {
            Bounds b = mesh.bounds;
            // Start from the bbox-top point; if the mesh has a fuselage peak near the model center,
            // put the hub there instead so the rotor centers over the fuselage.
            Vector3 hub = new Vector3(b.center.x, b.max.y, b.center.z);
            // Search only vertices within 15% of the length from the centre and within max(0.3, 8%
            // of the width) of the centreline, and keep the highest. For an 18-unit fuselage that
            // window is ±2.7 in z.
            try
            {
                Vector3[] v = mesh.vertices;
                float span = b.size.z * 0.15f;
                float maxX = Mathf.Max(0.3f, b.size.x * 0.08f);
                float best = float.MinValue;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 q = v[i];
                    if (Mathf.Abs(q.z - b.center.z) > span) continue;
                    if (Mathf.Abs(q.x - b.center.x) > maxX) continue;
                    if (q.y > best)
                    {
                        best = q.y;
                        // The hub keeps the centreline x but takes the z of the winning vertex, so
                        // the rotor can sit slightly fore or aft of centre.
                        hub = new Vector3(b.center.x, q.y, q.z);
                    }
                }
                // A lift of 0.1 keeps the hub just clear of the peak. If no vertex qualified, or
                // reading vertices threw, the bounds-top point is used as is.
                if (best > float.MinValue) hub.y += 0.1f;
            }
            catch { }
            return hub;
        }

        private static Mesh BuildRotorDisc()
        {
            const int Segments = 28;
            // A centre vertex plus two rings (radius 0.75 and 1) of 28 vertices make 57 vertices.
            // Three triangles per segment give 28*9 = 252 indices.
            var verts = new Vector3[Segments + 1 + Segments];
            var cols = new Color[verts.Length];
            var tris = new int[Segments * 9];
            verts[0] = Vector3.zero;
            // Alpha rises from 0.05 at the hub to 0.26 at the rim, so the blur looks densest at
            // the blade tips.
            cols[0] = new Color(1f, 1f, 1f, 0.05f);
            for (int i = 0; i < Segments; i++)
            {
                float a = (i / (float)Segments) * 6.2832f;
                verts[1 + i] = new Vector3(Mathf.Cos(a) * 0.75f, 0f, Mathf.Sin(a) * 0.75f);
                cols[1 + i] = new Color(1f, 1f, 1f, 0.16f);
                verts[1 + Segments + i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                cols[1 + Segments + i] = new Color(1f, 1f, 1f, 0.26f);
            }
            int t = 0;
            for (int i = 0; i < Segments; i++)
            {
                int inner = 1 + i;
                // The modulo wraps the last segment back to vertex 1 so the ring closes.
                int innerNext = 1 + ((i + 1) % Segments);
                int outer = inner + Segments;
                int outerNext = innerNext + Segments;
                tris[t++] = 0; tris[t++] = innerNext; tris[t++] = inner;
                tris[t++] = inner; tris[t++] = innerNext; tris[t++] = outer;
                tris[t++] = outer; tris[t++] = innerNext; tris[t++] = outerNext;
            }
            var mesh = new Mesh();
            mesh.name = "RotorDisc";
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        private void UpdateHelicopters(float dt)
        {
            if (_helis.Count == 0) return;

            if (!_heliOnStation)
            {
                // Speed is min(cruise, 0.35*distance + 4), so the anchor eases in: 58 units/s at
                // 520 out, 39 at 100 out. The formation counts as on station within 35 units.
                Vector3 d = _heliStation - _heliAnchor;
                float speed = Mathf.Min(HeliCruiseSpeed, d.magnitude * 0.35f + 4f);
                if (d.magnitude > 0.5f) _heliAnchor += d.normalized * (Mathf.Min(d.magnitude, speed * dt));
                if (d.magnitude < 35f)
                {
                    _heliOnStation = true;
                    MelonLogger.Msg("[Military] Helicopters engaging.");
                }
            }

            // Helicopters leave when the target dies or one second before the B-2 is due, so they
            // are clear before the bomb lands.
            bool wrapUp = _targetDead || _t >= B2Time - 1f;
            for (int i = _helis.Count - 1; i >= 0; i--)
            {
                MilHeli h = _helis[i];
                if (h == null || h.Go == null) { _helis.RemoveAt(i); continue; }

                // Phase 2 (egress) is final: it silences the minigun, and each helicopter is
                // destroyed after 22 s of it. Phase 0 becomes orbit (phase 1) only once the shared
                // anchor arrives.
                if (wrapUp && h.Phase != 2)
                {
                    h.Phase = 2;
                    h.PhaseAge = 0f;
                    if (h.GunSrc != null) h.GunSrc.Stop();
                }
                else if (h.Phase == 0 && _heliOnStation)
                {
                    h.Phase = 1;
                    h.PhaseAge = 0f;
                }
                h.PhaseAge += dt;
                if (h.Phase == 2 && h.PhaseAge > 22f)
                {
                    UnityEngine.Object.Destroy(h.Go);
                    _helis.RemoveAt(i);
                    continue;
                }
                StepHeli(h, dt);
            }
        }

        [HideFromIl2Cpp]
        private void StepHeli(MilHeli h, float dt)
        {
            // The tripod's ground point is re-read every frame, so orbits and egress follow a
            // moving target.
            Vector3 tg = _lockedTripod != null ? _lockedTripod.GroundPosition : h.Pos;
            Vector3 fwd = -_basePlayerDir;
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;

            Vector3 target;
            if (h.Phase == 0)
            {
                // Approach: hold the formation slot relative to the sliding anchor.
                target = _heliAnchor + right * h.Slot.x + Vector3.up * h.Slot.y + fwd * h.Slot.z;
            }
            else if (h.Phase == 1)
            {
                // Orbit: advance the angle and circle the tripod at the fixed per-helicopter
                // altitude.
                h.OrbitAngle += h.OrbitSpeed * dt;
                target = new Vector3(
                    tg.x + Mathf.Cos(h.OrbitAngle) * h.OrbitRadius,
                    h.Altitude,
                    tg.z + Mathf.Sin(h.OrbitAngle) * h.OrbitRadius);
            }
            else
            {
                // Egress: a target 400 out from the tripod and 40 up, recomputed each frame, so it
                // keeps moving away.
                Vector3 f = new Vector3(h.Pos.x - tg.x, 0f, h.Pos.z - tg.z);
                f = f.sqrMagnitude > 1f ? f.normalized : _basePlayerDir;
                target = h.Pos + f * 400f + Vector3.up * 40f;
            }

            // Desired velocity is 0.9 times the offset, capped per phase (22 in orbit, 69.6 on
            // approach, 70 on egress). Velocity changes by at most 16 units/s², so turns and stops
            // are gradual.
            float maxSpeed = (h.Phase == 1) ? 22f : (h.Phase == 0 ? HeliCruiseSpeed * 1.2f : 70f);
            Vector3 want = Vector3.ClampMagnitude((target - h.Pos) * 0.9f, maxSpeed);
            const float accel = 16f;
            h.Vel = Vector3.MoveTowards(h.Vel, want, accel * dt);
            h.Pos += h.Vel * dt;

            Vector3 gn;
            float floorY = GroundAt(h.Pos, out gn);
            // Helicopters stay at least 22 above the ground. They are eased up to that height and
            // any downward speed is cancelled.
            if (h.Pos.y < floorY + 22f)
            {
                h.Pos.y = Mathf.Lerp(h.Pos.y, floorY + 22f, 1f - Mathf.Exp(-3f * dt));
                if (h.Vel.y < 0f) h.Vel.y = 0f;
            }

            Vector3 toTarget = new Vector3(tg.x - h.Pos.x, 0f, tg.z - h.Pos.z);
            Vector3 velXz = new Vector3(h.Vel.x, 0f, h.Vel.z);
            float desiredYaw = h.Yaw;
            // In orbit the AH-60 points its nose at the tripod and the UH-60 yaws 90° away so the
            // target sits on its side. Otherwise the nose follows travel once horizontal speed
            // exceeds 3.
            if (h.Phase == 1 && toTarget.sqrMagnitude > 1f)
            {
                Vector3 aim = h.Kind == AircraftKind.UH60 ? (Quaternion.Euler(0f, 90f, 0f) * toTarget) : toTarget;
                desiredYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            }
            else if (velXz.sqrMagnitude > 9f)
            {
                desiredYaw = Mathf.Atan2(velXz.x, velXz.z) * Mathf.Rad2Deg;
            }
            h.Yaw = Mathf.MoveTowardsAngle(h.Yaw, desiredYaw, 55f * dt);

            // Pitch and roll come from velocity in the helicopter's own frame. At 22 forward the
            // nose drops 6.6°, with pitch clamped to -8..16 and roll to ±22.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, h.Yaw, 0f)) * h.Vel;
            float pitch = Mathf.Clamp(local.z * 0.3f, -8f, 16f);
            float roll = Mathf.Clamp(-local.x * 0.7f, -22f, 22f);
            h.BobPhase += dt;
            Vector3 bob = new Vector3(0f, Mathf.Sin(h.BobPhase * 1.3f) * 0.5f, 0f);
            h.T.position = h.Pos + bob;
            h.T.rotation = Quaternion.Euler(pitch, h.Yaw, roll + Mathf.Sin(h.BobPhase * 0.9f) * 1.5f);

            // The main rotor turns 1100°/s and the tail rotor 2.3 times faster. The bob and small
            // roll wobble apply only to the rendered transform, not to Pos.
            h.RotorAngle += 1100f * dt;
            if (h.Rotor != null) h.Rotor.localRotation = Quaternion.Euler(0f, h.RotorAngle, 0f);
            if (h.TailRotor != null) h.TailRotor.localRotation = Quaternion.Euler(h.RotorAngle * 2.3f, 0f, 0f);

            // Weapons fire only while orbiting a live target.
            if (h.Phase != 1 || _targetDead || _lockedTripod == null) return;
            if (h.Kind == AircraftKind.AH60) UpdateAH60Weapons(h, dt);
            else UpdateUH60Weapons(h, dt);
        }

        [HideFromIl2Cpp]
        private void UpdateAH60Weapons(MilHeli h, float dt)
        {
            // Pairs: the left missile fires when the main timer expires, and the right one 0.35 s
            // later through the second timer. Pairs come every 5.95–8.4 s.
            if (h.SecondMissileTimer > 0f)
            {
                h.SecondMissileTimer -= dt;
                if (h.SecondMissileTimer <= 0f) FireHeliMissile(h, 1f);
            }

            h.FireTimer -= dt;
            if (h.FireTimer > 0f) return;
            h.FireTimer = AH60MissileInterval * UnityEngine.Random.Range(0.85f, 1.2f);
            FireHeliMissile(h, -1f);
            h.SecondMissileTimer = 0.35f;
        }

        [HideFromIl2Cpp]
        private void FireHeliMissile(MilHeli h, float side)
        {
            // Offsets are fractions of the helicopter length: for 18 that is ±2.7 sideways, 0.72
            // down and 0.9 forward. The holder transform places them, so pitch and yaw carry
            // through.
            Vector3 origin = h.T.TransformPoint(new Vector3(side * h.Length * 0.15f, -h.Length * 0.04f, h.Length * 0.05f));
            Vector3 vel = (h.T.forward * 45f) + Vector3.down * 4f;
            MilProjectile m = SpawnProjectile(ProjectileKind.Rocket, origin, vel, 10f, AH60MissileDamage,
                AH60MissileRadius, new Vector3(0.5f, 0.5f, 3.4f), _matRocket, 0.9f, 0.8f, new Color(0.95f, 0.95f, 1f));
            if (m == null) return;
            m.Speed = vel.magnitude;
            m.MaxSpeed = 230f;
            m.Accel = 150f;
            m.Turn = 2.8f;
            BattleFX.MuzzleBlast(origin, -h.T.forward, 0.5f, false);
            if (h.RotorSrc != null)
            {
                AudioClip whoosh = AssetLoader.GetClip("hiss");
                if (whoosh != null) h.RotorSrc.PlayOneShot(whoosh, 0.6f);
            }
        }

        [HideFromIl2Cpp]
        private void UpdateUH60Weapons(MilHeli h, float dt)
        {
            // Each expiry flips between burst and pause. The first expiry starts a burst, and the
            // loop clip follows the state.
            h.BurstTimer -= dt;
            if (h.BurstTimer <= 0f)
            {
                h.Bursting = !h.Bursting;
                h.BurstTimer = h.Bursting
                    ? MinigunBurstSeconds * UnityEngine.Random.Range(0.8f, 1.2f)
                    : MinigunPauseSeconds * UnityEngine.Random.Range(0.8f, 1.3f);
                if (h.GunSrc != null && h.GunSrc.clip != null)
                {
                    if (h.Bursting) h.GunSrc.Play();
                    else h.GunSrc.Stop();
                }
            }
            if (!h.Bursting) return;

            h.RoundTimer -= dt;
            // Leftover time carries over, so a 0.1 s step releases two rounds. Rounds fire from
            // the left side, aimed by a flat lead with 5 units of spread.
            while (h.RoundTimer <= 0f)
            {
                h.RoundTimer += MinigunInterval;
                h.Rounds++;
                Vector3 origin = h.T.TransformPoint(new Vector3(-h.Length * 0.09f, -h.Length * 0.02f, h.Length * 0.06f));
                Vector3 aim = LeadPoint(origin, MinigunSpeed, false, 5f);
                Vector3 vel = (aim - origin).normalized * MinigunSpeed;
                SpawnProjectile(ProjectileKind.Cannon, origin, vel, 1.5f, MinigunDamage,
                    0f, new Vector3(0.16f, 0.16f, 5f), _matTracer, 0.25f, 0.05f, new Color(1f, 0.85f, 0.35f));
                if ((h.Rounds & 1) == 0) BattleFX.MuzzleBlast(origin, vel, 0.3f, false);
            }
        }
        #endregion

        #region Ballistics

        /// <summary>Lead point: aim point projected forward by the projectile's own travel time, plus spread.</summary>
        private Vector3 LeadPoint(Vector3 from, float speed, bool ballistic, float spread)
        {
            // Flight time is the straight distance to the current aim point over the projectile's
            // speed, floored at 1 to avoid dividing by zero. The aim then moves along the tripod's
            // facing by that much travel.
            Vector3 aim = _lockedTripod.GetAimPoint();
            float t = Vector3.Distance(from, aim) / Mathf.Max(1f, speed);
            aim += _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * t);
            // Ballistic shots aim g/2·t² higher to cancel gravity drop: 300 units at 300 units/s
            // is t = 1, which adds 4.905. Spread is uniform in a cube, not a sphere.
            if (ballistic) aim.y += 4.905f * t * t;
            aim += new Vector3(
                UnityEngine.Random.Range(-spread, spread),
                UnityEngine.Random.Range(-spread, spread),
                UnityEngine.Random.Range(-spread, spread));
            return aim;
        }

        [HideFromIl2Cpp]
        private MilProjectile SpawnProjectile(ProjectileKind kind, Vector3 pos, Vector3 vel, float life,
            float damage, float radius, Vector3 scale, Material mat, float trailWidth, float trailTime, Color trailColor)
        {
            // Returns null at the cap, and every caller that tunes the projectile checks for it.
            if (_projectiles.Count >= MaxProjectiles) return null;

            var holder = new GameObject("MilProjectile_" + kind.ToString());
            holder.transform.SetParent(transform, false);
            holder.transform.position = pos;
            // Orientation follows velocity whenever it is not near zero. The scale sets the box
            // size, with z as the body length.
            if (vel.sqrMagnitude > 0.01f)
                holder.transform.rotation = Quaternion.LookRotation(vel);
            holder.transform.localScale = scale;

            var mf = holder.AddComponent<MeshFilter>();
            mf.sharedMesh = _boxMesh;
            var mr = holder.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // A trail is added only when both width and time are positive, as for shells, rockets
            // and tracers. The start width is divided by the x scale, with a floor of 0.01.
            if (trailWidth > 0f && trailTime > 0f)
            {
                var trail = holder.AddComponent<TrailRenderer>();
                trail.sharedMaterial = _matTrail;
                trail.time = trailTime;
                trail.minVertexDistance = 2f;
                trail.startWidth = trailWidth / Mathf.Max(0.01f, scale.x);
                trail.endWidth = 0f;
                trail.startColor = trailColor;
                trail.endColor = trailColor;
                trail.shadowCastingMode = ShadowCastingMode.Off;
            }

            var p = new MilProjectile();
            p.Go = holder;
            p.T = holder.transform;
            p.Kind = kind;
            p.Pos = pos;
            p.Vel = vel;
            p.Life = life;
            p.Damage = damage;
            p.Radius = radius;
            // Speed starts at the launch speed; homing kinds then accelerate toward MaxSpeed.
            // StartY is kept for the bomb's pitch curve.
            p.Speed = vel.magnitude;
            p.StartY = pos.y;
            _projectiles.Add(p);
            return p;
        }

        private void UpdateProjectiles(float dt)
        {
            // Walks backwards so finished or externally destroyed projectiles can be removed in
            // place. A true result from StepProjectile means the projectile has detonated or
            // expired.
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                MilProjectile p = _projectiles[i];
                if (p == null || p.Go == null) { _projectiles.RemoveAt(i); continue; }
                if (StepProjectile(p, dt))
                {
                    if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
                    _projectiles.RemoveAt(i);
                }
            }
        }

        [HideFromIl2Cpp]
        private bool StepProjectile(MilProjectile p, float dt)
        {
            // Expiry is checked before movement, so a projectile never moves on its last frame.
            p.Life -= dt;
            p.Age += dt;
            if (p.Life <= 0f) return true;

            // Homing needs a live locked tripod. Otherwise rockets and javelins keep their current
            // heading and the bomb just falls.
            bool homing = _lockedTripod != null && !_lockedTripod.IsDead;
            if (p.Kind == ProjectileKind.Rocket || (p.Kind == ProjectileKind.Javelin && p.Ignited))
            {
                // Smoke puffs every 0.035 s for rockets and for javelins once their motor has lit.
                p.SmokeT -= dt;
                if (p.SmokeT <= 0f)
                {
                    p.SmokeT = 0.035f;
                    BattleFX.MissileSmoke(p.Pos, p.Kind == ProjectileKind.Javelin ? 0.8f : 1.0f);
                }
            }

            switch (p.Kind)
            {
                case ProjectileKind.TankShell:
                    // Shells drop under full gravity, matching the compensation LeadPoint adds.
                    p.Vel.y -= Gravity * dt;
                    break;
                case ProjectileKind.Rocket:
                    if (homing)
                    {
                        Vector3 aim = (_lockedTripod.GetAimPoint() - p.Pos).normalized;
                        // Rockets turn at up to Turn radians per second toward the aim point and
                        // accelerate toward MaxSpeed.
                        Vector3 steer = Vector3.RotateTowards(p.Vel.normalized, aim, p.Turn * dt, 0f);
                        p.Speed = Mathf.Min(p.MaxSpeed, p.Speed + p.Accel * dt);
                        p.Vel = steer * p.Speed;
                    }
                    break;
                case ProjectileKind.Cannon:
                    // Mild ballistic drop.
                    p.Vel.y -= 2.4525f * dt;
                    // Cannon rounds drop at g/4 (2.4525).
                    break;
                case ProjectileKind.Javelin:
                    if (!p.Ignited)
                    {
                        p.Vel.y -= Gravity * dt;
                        // The javelin coasts under gravity for 0.35 s, then lights with a small
                        // blast and starts steering.
                        if (p.Age >= 0.35f)
                        {
                            p.Ignited = true;
                            BattleFX.MuzzleBlast(p.Pos, -p.Vel, 0.5f, false);
                        }
                    }
                    else if (homing)
                    {
                        Vector3 target = _lockedTripod.GetAimPoint();
                        Vector3 dxz = new Vector3(target.x - p.Pos.x, 0f, target.z - p.Pos.z);
                        // While low and more than 70 away horizontally, the javelin aims at a
                        // point 35% of the way there and 15 above the climb height. Once high or
                        // close enough it dives straight at the aim point, for a top-down attack.
                        Vector3 steerAim = (p.Pos.y < target.y + JavelinClimbHeight && dxz.magnitude > 70f)
                            ? new Vector3(p.Pos.x + dxz.x * 0.35f, target.y + JavelinClimbHeight + 15f, p.Pos.z + dxz.z * 0.35f)
                            : target;
                        Vector3 steer = Vector3.RotateTowards(p.Vel.normalized, (steerAim - p.Pos).normalized, p.Turn * dt, 0f);
                        p.Speed = Mathf.Min(p.MaxSpeed, p.Speed + p.Accel * dt);
                        p.Vel = steer * p.Speed;
                    }
                    break;
                case ProjectileKind.Bomb:
                    p.Vel.y -= Gravity * dt;
                    if (homing)
                    {
                        // Course corrections toward the tripod so the release stays matched with the
                        // Tripod's stride through the fall.
                        Vector3 target = _lockedTripod.GetAimPoint();
                        // The required horizontal speed is the remaining offset over the time left
                        // to fall (plus 0.05 s). From 100 up that time is about 4.57 s, so a
                        // 20-unit x offset needs about 4.4 units/s. The change is limited to 45
                        // units/s², and vertical speed is untouched.
                        float fall = Mathf.Max(1f, p.Pos.y - target.y);
                        float t = Mathf.Sqrt(2f * fall / Gravity) + 0.05f;
                        Vector3 goal = new Vector3((target.x - p.Pos.x) / t, p.Vel.y, (target.z - p.Pos.z) / t);
                        p.Vel = Vector3.MoveTowards(p.Vel, goal, 45f * dt);
                    }
                    if (p.Src != null)
                    {
                        float ground = _lockedTripod != null ? _lockedTripod.GroundY : (p.Pos.y - 50f);
                        // f is the share of the starting height still left, so the pitch slides
                        // from 1.6 at release to 0.75 near the ground.
                        float f = Mathf.Clamp01((p.Pos.y - ground) / Mathf.Max(1f, p.StartY - ground));
                        p.Src.pitch = Mathf.Lerp(0.75f, 1.6f, f);
                    }
                    break;
            }

            Vector3 step = p.Vel * dt;
            float dist = step.magnitude;
            Vector3 from = p.Pos;
            Vector3 to = from + step;

            Vector3 hitPoint;
            Vector3 hitNormal;
            TripodHitbox hit;
            TripodController shieldTripod;
            // The collision test covers only this frame's step. Bombs skip shield tests and pass
            // through shields.
            if (FindHit(from, step, dist, p.Kind != ProjectileKind.Bomb, out hitPoint, out hitNormal, out hit, out shieldTripod))
            {
                if (shieldTripod != null) ShieldDetonate(p, hitPoint, hitNormal, shieldTripod);
                else Detonate(p, hitPoint, hitNormal, hit);
                return true;
            }

            p.Pos = to;
            p.T.position = to;
            if (p.Vel.sqrMagnitude > 0.01f)
                p.T.rotation = Quaternion.LookRotation(p.Vel);
            return false;
        }

        [HideFromIl2Cpp]
        private bool FindHit(Vector3 p0, Vector3 step, float stepLen, bool testShields,
            out Vector3 point, out Vector3 normal, out TripodHitbox hitbox, out TripodController shieldTripod)
        {
            point = p0;
            normal = Vector3.up;
            hitbox = null;
            shieldTripod = null;
            // A zero-length step cannot hit anything, so a stationary projectile never collides.
            if (stepLen < 0.0001f) return false;

            Vector3 dir = step / stepLen;
            var ray = new Ray(p0, dir);
            // Starting one unit past the step lets any hit within the step win. Each later
            // category replaces the result only when strictly closer.
            float best = stepLen + 1f;
            bool any = false;

            if (testShields && Main.ActiveTripods != null)
            {
                for (int i = 0; i < Main.ActiveTripods.Count; i++)
                {
                    TripodController t = Main.ActiveTripods[i];
                    Vector3 sp, sn;
                    if (t == null || t.IsDead || !t.ShieldSegmentHit(p0, p0 + step, out sp, out sn)) continue;
                    float d = Vector3.Distance(p0, sp);
                    if (d >= best) continue;
                    best = d;
                    point = sp;
                    normal = sn;
                    shieldTripod = t;
                    any = true;
                }
            }

            List<TripodHitbox> all = TripodHitbox.All;
            for (int i = 0; i < all.Count; i++)
            {
                TripodHitbox hb = all[i];
                if (hb == null || hb.Col == null || hb.Controller == null || hb.Controller.IsDead) continue;
                Bounds bb = hb.Col.bounds;
                // A cheap sphere test around each collider's bounds, with 0.5 of padding, filters
                // out colliders before the exact per-collider raycast.
                if (!SegmentNear(p0, dir, stepLen, bb.center, bb.extents.magnitude + 0.5f)) continue;
                RaycastHit rh;
                if (!hb.Col.Raycast(ray, out rh, stepLen)) continue;
                if (rh.distance >= best) continue;
                best = rh.distance;
                point = rh.point;
                normal = rh.normal;
                hitbox = hb;
                shieldTripod = null;
                any = true;
            }

            RaycastHit gh;
            // The world raycast covers every layer, so it can hit a hitbox collider too. A world
            // hit must be strictly closer, so at equal distance the hitbox attribution is kept.
            if (Physics.Raycast(p0, dir, out gh, stepLen, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (gh.distance < best)
                {
                    point = gh.point;
                    normal = gh.normal;
                    hitbox = null;
                    shieldTripod = null;
                    any = true;
                }
            }
            return any;
        }

        private static bool SegmentNear(Vector3 p0, Vector3 dir, float len, Vector3 center, float radius)
        {
            // Projects the centre onto the segment, clamped to its ends, and compares the closest
            // point's squared distance with the squared radius.
            float t = Mathf.Clamp(Vector3.Dot(center - p0, dir), 0f, len);
            Vector3 closest = p0 + dir * t;
            return (center - closest).sqrMagnitude <= radius * radius;
        }

        [HideFromIl2Cpp]
        private void Detonate(MilProjectile p, Vector3 point, Vector3 normal, TripodHitbox hitbox)
        {
            // Explosions always show. Area damage is applied only by the authoritative run.
            switch (p.Kind)
            {
                case ProjectileKind.TankShell:
                    ExplosionVFX.SpawnAt(point, 8f);
                    if (!Cosmetic) TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Rocket:
                    ExplosionVFX.SpawnAt(point, 7f);
                    if (!Cosmetic) TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Javelin:
                    ExplosionVFX.SpawnAt(point, 8f);
                    if (!Cosmetic) TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Cannon:
                    // Cannon rounds hit the struck hitbox directly. A replica only shows sparks,
                    // and rounds that hit terrain throw up dirt.
                    if (hitbox != null && Cosmetic) ExplosionVFX.SpawnImpactSparks(point, normal, false, 5);
                    else if (hitbox != null) hitbox.ApplyHit(p.Damage, point, normal, false, HitSource.Ordnance);
                    else BattleFX.DirtSpout(point, normal);
                    break;
                case ProjectileKind.Bomb:
                    BombImpact(point);
                    break;
            }
        }

        [HideFromIl2Cpp]
        private void ShieldDetonate(MilProjectile p, Vector3 point, Vector3 normal, TripodController t)
        {
            float power;
            // Every hit reports its shield impact, while damage is applied only by the
            // authoritative run. Cannon rounds take the default branch and hit with the lightest
            // power, 0.3, since bombs never reach shields.
            switch (p.Kind)
            {
                case ProjectileKind.TankShell: power = 1f; ExplosionVFX.Spawn(point, 7f); break;
                case ProjectileKind.Javelin: power = 1f; ExplosionVFX.Spawn(point, 7f); break;
                case ProjectileKind.Rocket: power = 0.75f; ExplosionVFX.Spawn(point, 6f); break;
                default: power = 0.3f; ExplosionVFX.SpawnImpactSparks(point, normal, true, 6); break;
            }
            if (!Cosmetic) t.TakeDamage(p.Damage, false);
            t.OnShieldImpact(point, power);
        }

        private void BombImpact(Vector3 point)
        {
            MelonLogger.Msg("[Military] B-2 bomb impact.");
            // Order matters: stumble, blast, heavy area damage, and only then crippling. The area
            // damage is applied while the survival floor is still in place, and the floor is
            // cleared afterwards.
            if (!Cosmetic && _lockedTripod != null && !_lockedTripod.IsDead)
                _lockedTripod.TriggerHeavyStumble();
            // One micro-nuke detonation at the impact point.
            float floorY = _lockedTripod != null ? _lockedTripod.GroundY : float.NaN;
            // NaN floor height is passed when the tripod is gone.
            ExplosionVFX.SpawnMicroNuke(point, 1f, floorY);
            if (!Cosmetic) TripodHitbox.ApplyExplosionDamage(point, BombRadius, BombDamage, true);
            // Cripple the target and clear its damage floor. Local host only (replicated runs must
            // never cripple another machine's tripod).
            if (!Cosmetic && _lockedTripod != null && !_lockedTripod.IsDead)
            {
                _lockedTripod.SetCrippled();
                _lockedTripod.DamageFloorFraction = 0f;
            }
            // Shake and controller pulse run in both modes so replicas feel the impact too.
            ExplosionVFX.ShakeFromDistance(point, 1500f, 1.0f, 1.6f);
            ExplosionVFX.PulseControllers(1f, 1f);
        }
        #endregion

        private void DestroyEverything()
        {
            // The survival floor is reset unconditionally, cosmetic runs included. Cancel and
            // OnDestroy both call this method, and the second call finds every list already empty.
            if (_lockedTripod != null) _lockedTripod.DamageFloorFraction = 0f;
            for (int i = 0; i < _vehicles.Count; i++)
                if (_vehicles[i] != null && _vehicles[i].Go != null) UnityEngine.Object.Destroy(_vehicles[i].Go);
            _vehicles.Clear();
            for (int i = 0; i < _aircraft.Count; i++)
                if (_aircraft[i] != null && _aircraft[i].Go != null) UnityEngine.Object.Destroy(_aircraft[i].Go);
            _aircraft.Clear();
            for (int i = 0; i < _projectiles.Count; i++)
                if (_projectiles[i] != null && _projectiles[i].Go != null) UnityEngine.Object.Destroy(_projectiles[i].Go);
            _projectiles.Clear();
            for (int i = 0; i < _javelins.Count; i++)
                if (_javelins[i] != null && _javelins[i].Go != null) UnityEngine.Object.Destroy(_javelins[i].Go);
            _javelins.Clear();
            for (int i = 0; i < _helis.Count; i++)
                if (_helis[i] != null && _helis[i].Go != null) UnityEngine.Object.Destroy(_helis[i].Go);
            _helis.Clear();
        }
    }
}
