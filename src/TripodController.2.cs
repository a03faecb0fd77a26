/*
 * Runs one Tripod war machine as a Unity component, from its emergence out of the ground to its
 * collapse and wreck. Initialize buries the legs and body and caches audio, materials and the
 * shield outline. After that, ManualUpdate runs once per frame in a fixed order: perception, then
 * the handler for the current AIState, then shared passes for stumble, hood and ApplyBody, which
 * alone writes the root, feet and leg bows, followed by shield, eye, tractor and effects.
 * Perception sets _lookPoint, which walking steers towards and the hood and heat ray aim at. On a
 * networked host, WriteNetState packs the pose into 31 floats; a puppet stores them with
 * ReadNetState and blends towards them in PuppetUpdate instead of running its own decisions.
 */
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// One Tripod war machine: emergence from the ground, shielded patrol, and the two-beam heat ray.
    /// </summary>
    public class TripodController : MonoBehaviour
    {
        /// <summary>
        /// Scene objects built for this Tripod; ManualUpdate does nothing while this or its Root is
        /// null, so Initialize must run first.
        /// </summary>
        private TripodParts _parts;
        /// <summary>
        /// Reference ground height: raycast heights are clamped to within 35 m of it, and it is the
        /// fallback when a ray finds nothing.
        /// </summary>
        private float _groundY;
        /// <summary>
        /// Clamped to at least 1 in Initialize, so HealthFraction and the damage floor work on a
        /// positive maximum.
        /// </summary>
        private float _maxHealth;
        private float _health;
        /// <summary>
        /// Selects the per-frame handler in ManualUpdate; Dying is final, and only BeginDying
        /// enters it.
        /// </summary>
        private AIState _state = AIState.Emerging;
        /// <summary>
        /// Only meaningful while _state is Attacking; puppets set it from the host's firing flag so
        /// that eye and hood code can read it the same way.
        /// </summary>
        private AttackPhase _phase;
        private bool _initialized;
        private float _age;

        // position / heading
        private Vector3 _pos;
        /// <summary>
        /// 0 faces +Z; Forward turns this into the unit vector (sin, 0, cos).
        /// </summary>
        private float _yaw;            // body heading degrees
        private float _rootY;          // centre height of the body
        /// <summary>
        /// Advances in proportion to walking speed and drives both the vertical bob in ApplyBody
        /// and the hood nod in UpdateHood.
        /// </summary>
        private float _bobPhase;
        /// <summary>
        /// Speed actually moved this frame after every slowing factor; bob, nod and planted leg bow
        /// scale with its ratio to WalkSpeed.
        /// </summary>
        private float _currentSpeed;

        // perception / alert cycle: patrolling, hunting, investigating
        private TripodAlert _alert = TripodAlert.Patrolling;
        /// <summary>
        /// Updated only on perception ticks, about four times a second; between ticks it keeps the
        /// last line-of-sight result unless the target disappears.
        /// </summary>
        private bool _seesPlayer;
        /// <summary>
        /// Drains at 0.5 per second whenever the player is not being spotted.
        /// </summary>
        private float _awareness;          // 0..1, fills while the player is being spotted
        private float _lostTimer;          // continuous seconds without line of sight while hunting
        /// <summary>
        /// Countdown to the next line-of-sight test; it is reloaded with a small random jitter so
        /// several Tripods do not raycast on the same frame.
        /// </summary>
        private float _perceptionTimer;

        // Investigating: go to the last known position, look around, then give up
        private float _investigateTimer;

        // Patrolling: slow walk to a random spot, pause briefly, pick the next one
        private float _searchTimer;
        /// <summary>
        /// While _scanning is set, this counts down the pause at a reached patrol spot;
        /// UpdateWalking stops moving and UpdateHood sweeps the hood from side to side.
        /// </summary>
        private float _scanTimer;
        private bool _scanning;

        // focus points
        private Vector3 _lastSeenPos;  // where the player was last spotted
        private Vector3 _searchCenter;
        private Vector3 _searchDest;   // current patrol spot
        /// <summary>
        /// Last head or camera position found by perception; _hasTarget is set once any target has
        /// been seen.
        /// </summary>
        private Vector3 _lastTarget;
        private bool _hasTarget;
        /// <summary>
        /// Hood yaw and pitch relative to the body, eased each frame by UpdateHood rather than set
        /// directly.
        /// </summary>
        private float _hoodYaw;
        private float _hoodPitch;
        private Vector3 _lookPoint;    // point tracked by the eye / hood

        // emergence
        private float _emergeT;
        /// <summary>
        /// Throttle timers for the dust bursts and camera shake pulses during emergence.
        /// </summary>
        private float _dustTimer;
        private float _shakeTimer;

        // movie-style emergence timing
        private bool _emergeHornDone;
        private bool _bodyBurstDone;
        private bool _cracksDone;
        private bool _hoodBreakDone;
        private bool _standDone;
        private bool _hornShockDone;
        private float _emergePitch;       // pitch while rising, eases to 0 as it stands vertical
        private float _emergeLookYaw;     // looks around, then faces forward
        /// <summary>
        /// Throttles for tremor puffs and for soil falling from the rising legs and hood.
        /// </summary>
        private float _tremorPuffT;
        private float _dirtFallT;

        // crippled state: the Tripod staggers, smokes and lurches
        private bool _crippled;
        /// <summary>
        /// Countdown to the next lurch; a new lurch starts only after the previous one has
        /// finished.
        /// </summary>
        private float _lurchTimer;
        private float _smokeT;
        private float _cripSparkT;
        /// <summary>
        /// Which leg (0..2) the current lurch splays out; it also sets the sign of the crippled
        /// roll.
        /// </summary>
        private int _lurchLeg;

        // per-leg emergence state
        private readonly Vector3[] _footPos = new Vector3[3];
        /// <summary>
        /// Planted foot positions computed from the spawn heading; emergence drives each foot up to
        /// its home here.
        /// </summary>
        private readonly Vector3[] _emergeHome = new Vector3[3];
        private readonly bool[] _legStarted = new bool[3];
        private readonly bool[] _legLanded = new bool[3];

        // gait
        private readonly Vector3[] _stepFrom = new Vector3[3];
        private readonly Vector3[] _stepTo = new Vector3[3];
        private readonly float[] _stepT = new float[3];
        private readonly bool[] _stepping = new bool[3];

        // emergence visuals
        private float _eyePower = 1f;
        /// <summary>
        /// Per-leg outward bow and toe tilt in degrees, rebuilt every emergence frame and read by
        /// ApplyBody only in the Emerging state.
        /// </summary>
        private readonly float[] _emergeBow = new float[3];
        private readonly float[] _emergeToeTilt = new float[3];

        // crippled lurch timing (2.2 and above = no lurch in progress)
        private float _lurchT = 99f;
        /// <summary>
        /// Each new controller takes the next value of the shared counter modulo 3, so Tripods that
        /// skip leg posing for distance do so on different frames.
        /// </summary>
        private readonly int _lodPhase = _lodCounter++ % 3;
        private static int _lodCounter;

        // attack
        private float _attackCooldown = 3f;
        /// <summary>
        /// _attackT is time in the current attack phase; _fireT is time since the sweep began.
        /// </summary>
        private float _attackT;
        private float _fireT;
        /// <summary>
        /// The heat ray sweeps along a ground line from _sweepStart to _sweepEnd; _beamAim is where
        /// it currently touches.
        /// </summary>
        private Vector3 _sweepStart;
        private Vector3 _sweepEnd;
        private Vector3 _beamAim;
        /// <summary>
        /// Last scorch position; a new scorch is laid only after the beam moves more than 1.7 m
        /// from it.
        /// </summary>
        private Vector3 _lastScorchPoint;
        private bool _hasScorchPoint;
        /// <summary>
        /// 0..1 glow built up while charging; it brightens the eye and cheeks and fades during
        /// recovery.
        /// </summary>
        private float _chargeGlow;
        private float _impactSparkTimer;
        private float _impactBoomTimer;
        private float _impactPushTimer;
        private float _playerPulseTimer;
        /// <summary>
        /// Heat-ray damage to the player is collected here and sent in chunks of at least 6.
        /// </summary>
        private float _playerDamageAccum;

        // falling / stumbling
        private bool _stumbling;
        private float _stumbleT;
        /// <summary>
        /// Horizontal direction the body topples in while dying; BeginDying derives it from the
        /// buckling legs unless a forced direction is set.
        /// </summary>
        private Vector3 _fallDir = Vector3.forward;
        private float _dyingT;
        private float _dyingBoomTimer;
        private bool _finalBlastDone;
        /// <summary>
        /// Makes sure Main.OnTripodKilled is called only once, at the crash.
        /// </summary>
        private bool _reportedKilled;
        /// <summary>
        /// A blast kill or a host death message fixes the fall direction here, and BeginDying uses
        /// it in place of the leg-based one.
        /// </summary>
        private Vector3 _forcedFallDir;
        private bool _hasForcedFall;
        /// <summary>
        /// Dying legs: _legA buckles first, _legB second, and _legC stays planted. Since C = 3 - A
        /// - B with A and B distinct, they are always a permutation of 0, 1, 2.
        /// </summary>
        private int _legA;
        private int _legB;
        private int _legC;

        // crash / impact events inside the dying sequence
        private bool _impactDone;
        private bool _buckleADone;
        private bool _buckleBDone;
        private float _deathSparkT;
        private float _deathCreakT;
        /// <summary>
        /// Built 5 s into the wreck phase and then animated by TripodBuilder.
        /// </summary>
        private GameObject _alienArm;
        /// <summary>
        /// Seconds since the crash; the GameObject is destroyed when it reaches WreckSeconds.
        /// </summary>
        private float _wreckAge;

        // shield
        private bool _shieldEnabled;
        /// <summary>
        /// Ranges from 0 to ShieldCapacity; it starts full and falls as hits are absorbed.
        /// </summary>
        private float _shieldEnergy;
        /// <summary>
        /// Any drain restarts this wait, and regeneration only runs once it reaches zero.
        /// </summary>
        private float _shieldRegenWait;
        /// <summary>
        /// While above zero the shield is broken, ShieldActive is false, and it reopens at 30 %
        /// energy when the timer ends.
        /// </summary>
        private float _shieldDownTimer;
        private float _shieldPop = 1f;
        private float _shieldBreakFlash;
        /// <summary>
        /// Time before which weak hits make no new ripple.
        /// </summary>
        private float _nextRipple;
        private float _rippleAge = 99f;
        private bool _shieldVisible = true;

        // shield outline points, read from the shield lines when the body is built
        private Vector3[][] _shieldPts;
        private float[] _lineDist;
        private LineRenderer[] _shieldLines;

        // eye / face
        private float _eyeFlash;
        /// <summary>
        /// Instanced copies taken from Renderer.material, so colour changes affect only this
        /// Tripod; OnDestroy destroys them.
        /// </summary>
        private Material _eyeMat;
        private Material _cheekLMat;
        private Material _cheekRMat;

        // tractor
        private Rigidbody _tractorBody;
        /// <summary>
        /// The first tractor attempt comes 8 s after leaving emergence; it only counts down while
        /// nothing is held.
        /// </summary>
        private float _tractorCooldown = 8f;
        private float _tractorTimer;
        /// <summary>
        /// Parallel lists: each released body and the Time.time at which its collision ignore is
        /// lifted, 2 s after release.
        /// </summary>
        private readonly System.Collections.Generic.List<Rigidbody> _releasedBodies = new System.Collections.Generic.List<Rigidbody>();
        private readonly System.Collections.Generic.List<float> _releasedUntil = new System.Collections.Generic.List<float>();

        // audio
        private float _hornTimer = 20f;
        private float _creakTimer = 6f;
        private AudioClip _clipHorn;
        private AudioClip _clipHeat;
        private AudioClip _clipStep;
        private AudioClip _clipCreak;
        private AudioClip _clipHiss;

        // damage effects
        private float _damageFxTimer = 2f;

        // attack on rigged vehicles
        private bool _attackingVehicle;
        private Vector3 _vehicleTarget;

        // player tracking: the head this tripod is currently following
        private Vector3 _trackedHead;
        private bool _hasTracked;
        /// <summary>
        /// A static scratch list shared by all Tripods and refilled by each PickTrackedHead call,
        /// so it is only read inside the UpdatePerception call that filled it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> _heads = new System.Collections.Generic.List<Vector3>();

        // scorch marks
        private const int BeamPoints = 14;
        /// <summary>
        /// The scorch mesh and material are shared by every scorch and created on first use.
        /// </summary>
        private static Mesh _scorchMesh;
        private static Material _scorchMat;
        /// <summary>
        /// At most 70 scorches exist; when full, the oldest is removed. Each lasts 50 s and then
        /// shrinks to nothing over 5 s.
        /// </summary>
        private const int MaxScorches = 70;
        private const float ScorchLife = 50f;
        private const float ScorchShrink = 5f;
        private static readonly System.Collections.Generic.List<ScorchMark> Scorches = new System.Collections.Generic.List<ScorchMark>();

        // remote puppet mode
        public int NetId { get; set; }
        /// <summary>
        /// Set by MakePuppet; a puppet skips perception and decisions and only animates host state.
        /// </summary>
        public bool IsPuppet { get; private set; }
        /// <summary>
        /// Read-only views of the heading and emergence clock, the same quantities MakePuppet
        /// takes.
        /// </summary>
        public float NetSpawnYaw => _yaw;
        public float NetEmergeTime => _emergeT;
        /// <summary>
        /// False until the first host state arrives; that first message snaps the puppet into place
        /// instead of blending.
        /// </summary>
        private bool _netHasState;
        private bool _netCrippled;
        private bool _netFiring;
        private bool _netShieldActive;
        private bool _puppetBeamOn;
        /// <summary>
        /// Set by NetDie so that BeginDying uses the host's buckling legs (_netLegA, _netLegB)
        /// instead of random ones.
        /// </summary>
        private bool _netDeathSet;
        private int _netLegA;
        private int _netLegB;
        /// <summary>
        /// The host's latest AIState: it ends puppet emergence and chooses between walking and
        /// attacking.
        /// </summary>
        private AIState _netState;
        private Quaternion _netHoodRot = Quaternion.identity;
        /// <summary>
        /// Latest host foot positions and step flags and progress; PuppetUpdate blends the local
        /// feet towards them.
        /// </summary>
        private readonly Vector3[] _netFoot = new Vector3[3];
        private readonly bool[] _netStepping = new bool[3];
        private readonly float[] _netStepT = new float[3];
        private Vector3 _netPos;
        private Vector3 _netAim;
        private Vector3 _netAlong;
        private float _netRootY;
        private float _netYaw;
        /// <summary>
        /// Latest host charge glow, beam envelope, beam aim and sweep direction, which PuppetBeams
        /// uses to draw the heat ray.
        /// </summary>
        private float _netCharge;
        private float _netEnv;
        /// <summary>
        /// Host shield energy as a fraction of ShieldCapacity.
        /// </summary>
        private float _netShieldFrac = 1f;

        /// <summary>
        /// The pointer constructor that Il2CppInterop needs for an injected MonoBehaviour; Unity
        /// creates the component through it.
        /// </summary>
        public TripodController(System.IntPtr ptr) : base(ptr) { }

        // ---------------------------------------------------------------- tuning

        public static float WalkSpeed = 7.2f;
        public static float TurnRateDegPerSec = 20f;
        /// <summary>
        /// A planted foot steps only once it lies more than this far from its home position.
        /// </summary>
        public static float StepTriggerDistance = 10.5f;
        public static float StepArcHeight = 7.5f;
        public static float StepDuration = 1.35f;
        /// <summary>
        /// How far ahead of its home a moving Tripod plants a foot, so the body can walk on before
        /// the foot triggers again.
        /// </summary>
        public static float StepLead = 12f;
        public static float SwingBow = 7f;
        public static float StepDragBack = 0.18f;
        /// <summary>
        /// Forward bow of planted legs at full walking speed.
        /// </summary>
        public static float PlantedBow = 2.2f;
        public static float ToeDangleDegrees = 28f;
        /// <summary>
        /// A hunting Tripod stops closing in at this flat distance from what it looks at.
        /// </summary>
        public static float MinApproachDistance = 70f;

        // emergence
        public static float EmergeBodyDepth = 95f;
        public static float EmergeFootDepth = 40f;
        public static float LegThrustHeight = 18f;
        public static float LegStride = 2.6f;
        public static float LegThrustSeconds = 2.2f;
        public static float LegSettleSeconds = 1f;
        public static float BodyRiseSeconds = 10f;
        public static float TremorSeconds = 4f;
        public static float StandSeconds = 2.5f;
        public static float HornHoldSeconds = 3f;

        // crippled
        public static float CrippledSpeedFactor = 0.42f;
        public static float CrippledStepFactor = 1.5f;

        /// <summary>
        /// Shots start within 165 m, and Aim or Charge gives up beyond 1.3 times this, about 214.5
        /// m.
        /// </summary>
        public static float AttackRange = 165f;
        public static float ChargeSeconds = 1.4f;
        public static float SweepSeconds = 3.6f;
        /// <summary>
        /// The sweep runs 24 m to each side of the target, 48 m in all.
        /// </summary>
        public static float SweepHalfWidth = 24f;
        /// <summary>
        /// The player takes damage when their head is within 8 m, measured flat, of the beam's
        /// ground point.
        /// </summary>
        public static float BeamPlayerRadius = 8f;
        /// <summary>
        /// The two beams land 1.6 m to either side of the aim point along the sweep line.
        /// </summary>
        public static float BeamSeparation = 1.6f;
        public static float AttackCooldownMin = 5f;
        public static float AttackCooldownMax = 9f;

        // tractor beam: pulls light things in, it does not teleport them
        public static float TractorMaxMass = 150f;
        public static float TractorSearchRadius = 140f;
        public static float TractorHoldSeconds = 4.5f;
        public static float TractorPullSpeed = 26f;

        // falling / stumbling
        public static float StumbleDrop = 28f;
        public static float StumbleSeconds = 3.2f;

        // dying movie timing
        public static float DeathThroesSeconds = 3.2f;
        public static float DeathBuckleSeconds = 2.6f;
        public static float DeathFallSeconds = 2f;
        public static float DeathFallReach = 24f;
        public static float DeathTilt = 68f;
        public static bool DeathAlienArm = true;
        public static float WreckSeconds = 120f;
        public static float DyingDrop = 52f;

        // shield: the ellipse is concentric with the body and sized from the hood box.
        // Margins are added to the measured footprint.
        public static float ShieldCapacity = 1200f;
        public static float ShieldRegenPerSecond = 55f;
        public static float ShieldRegenDelay = 5f;
        public static float ShieldDownSeconds = 12f;
        public static float ShieldSideMargin = 8f;
        public static float ShieldTopMargin = 6f;

        // perception
        public static float SightRange = 240f;
        public static float SightHalfFovDeg = 50f;
        public static float ProximitySenseRange = 60f;
        /// <summary>
        /// At middle distance a visible player is spotted in about this long; closer players are
        /// spotted faster.
        /// </summary>
        public static float SpotSeconds = 2.5f;
        public static float LoseSightGrace = 2f;
        public static float InvestigateSeconds = 8f;
        /// <summary>
        /// Patrol spots are drawn 160 to 450 m away and count as reached within 25 m.
        /// </summary>
        public static float PatrolMinDistance = 160f;
        public static float PatrolMaxDistance = 450f;
        public static float PatrolPauseSeconds = 3.5f;
        public static float PatrolSpeedFactor = 0.8f;
        public static float ScanSeconds = 4.5f;
        public static float ArriveDistance = 25f;
        /// <summary>
        /// Seconds between line-of-sight tests, plus up to 0.08 s of random jitter.
        /// </summary>
        public static float PerceptionInterval = 0.25f;

        // hostile tripods repel each other instead of stacking up at the camera
        public static float SeparationRange = 110f;
        public static float SeparationWeight = 2f;

        public static bool Verbose = false;

        /// <summary>
        /// Shield tint at full and at low energy; ShieldColor blends between them.
        /// </summary>
        private static readonly Color ShieldBase = new Color(0.22f, 0.85f, 1f);
        private static readonly Color ShieldWarn = new Color(1f, 0.45f, 0.12f);
        /// <summary>
        /// Empty fallback in case a physics overlap query returns null.
        /// </summary>
        private static readonly Collider[] NoColliders = new Collider[0];

        /// <summary>Total length of the emergence sequence.</summary>
        public static float EmergeSeconds => TremorSeconds + LegStride * 2f + LegThrustSeconds + LegSettleSeconds
                                             + BodyRiseSeconds + StandSeconds + HornHoldSeconds;

        /// <summary>Time from the killing blow until the body hits the ground.</summary>
        public static float DyingSeconds => DeathThroesSeconds + DeathBuckleSeconds + DeathFallSeconds;

        // ---------------------------------------------------------- construction

        /// <param name="groundY">World height of the ground the Tripod stands on.</param>
        /// <param name="maxHealth">Total health of the body.</param>
        /// <param name="shieldEnabled">Whether the energy shield is on.</param>
        [HideFromIl2Cpp]
        public void Initialize(TripodParts parts, float groundY, float maxHealth, bool shieldEnabled)
        {
            // Storing the parts first matters because every later step here reads them.
            _parts = parts;
            _groundY = groundY;
            // At least 1, so a zero or negative maximum cannot make HealthFraction divide by zero
            // or start the Tripod dead.
            _maxHealth = Mathf.Max(1f, maxHealth);
            _health = _maxHealth;
            _shieldEnabled = shieldEnabled;
            _shieldEnergy = ShieldCapacity;

            Vector3 p0 = parts.Root.position;
            // Only the horizontal position is kept; the height is set from _rootY when the body is
            // applied.
            _pos = new Vector3(p0.x, 0f, p0.z);
            // The random heading is only a fallback: it is replaced below by the bearing to the
            // first patrol spot when that spot is more than 2 m away (squared flat distance above
            // 4).
            _yaw = Random.Range(0f, 360f);

            // Patrolling from the first frame: start on a spot and face towards it
            _alert = TripodAlert.Patrolling;
            // PickPatrolDest reads _pos and _yaw, so it has to run after they are set.
            PickPatrolDest();
            // Seeding the last-seen point gives an early switch to Investigating somewhere valid
            // to walk to.
            _lastSeenPos = _searchDest;
            Vector3 dd = _searchDest - _pos;
            if (dd.x * dd.x + dd.z * dd.z > 4f) _yaw = Mathf.Atan2(dd.x, dd.z) * Mathf.Rad2Deg;
            _lookPoint = _searchDest;

            // HomeFoot rotates by _yaw, so the buried feet must be placed after the final heading
            // is chosen, or the legs would not surface where walking expects them.
            for (int i = 0; i < 3; i++)
            {
                Vector3 home = HomeFoot(i);
                home.y = GroundHeightAt(home);
                _emergeHome[i] = home;
                // start the leg below the surface, then thrust upward in UpdateEmerging
                _footPos[i] = new Vector3(home.x, groundY - EmergeFootDepth, home.z);
            }

            // the body rises last, so the whole frame starts buried
            _rootY = groundY - EmergeBodyDepth;
            // The eye stays dark until the stand phase of emergence turns it on.
            _eyePower = 0f;

            _state = AIState.Emerging;

            // The materials, shield outline and audio clips are cached once here; later per-frame
            // code reads only the cached references.
            CacheMaterials();
            CacheShield();
            AssignAudio();

            // the authored shield mesh stays hidden; hits are shown as ripples instead
            if (parts.EnergyShield != null) parts.EnergyShield.SetActive(false);
            // Ambience only plays if AssignAudio found a clip; the source is set to loop there.
            _shieldVisible = false;
            if (parts.AmbienceAudio != null && parts.AmbienceAudio.clip != null) parts.AmbienceAudio.Play();

            // Posing the body once before the first update shows the buried pose instead of the
            // built pose on the first frame.
            ApplyBody();
            // From here on ManualUpdate runs; everything above has to be set before this flag.
            _initialized = true;

            if (Verbose) MelonLogger.Msg("[TripodController] Initialized. Health " + _health.ToString("F0") + ", shield " + shieldEnabled);
        }

        /// <summary>
        /// Renderer.material hands back a per-renderer copy, so each Tripod gets its own eye and
        /// cheek colours. A failure is only logged, and the null materials are then skipped in
        /// UpdateEye.
        /// </summary>
        private void CacheMaterials()
        {
            try
            {
                if (_parts.EyeLens != null) _eyeMat = _parts.EyeLens.material;
                if (_parts.LeftCheekRenderer != null) _cheekLMat = _parts.LeftCheekRenderer.material;
                if (_parts.RightCheekRenderer != null) _cheekRMat = _parts.RightCheekRenderer.material;
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("[TripodController] Material cache failed: " + e.Message);
            }
        }

        /// <summary>
        /// Copies each shield line's current vertex positions into _shieldPts. Without lines, both
        /// arrays are left empty rather than null.
        /// </summary>
        private void CacheShield()
        {
            _shieldLines = _parts.ShieldLines;
            if (_shieldLines == null) { _shieldPts = new Vector3[0][]; _lineDist = new float[0]; return; }
            _shieldPts = new Vector3[_shieldLines.Length][];
            _lineDist = new float[_shieldLines.Length];
            for (int i = 0; i < _shieldLines.Length; i++)
            {
                LineRenderer lr = _shieldLines[i];
                if (lr == null) { _shieldPts[i] = new Vector3[0]; continue; }
                int n = lr.positionCount;
                Vector3[] pts = new Vector3[n];
                for (int k = 0; k < n; k++) pts[k] = lr.GetPosition(k);
                _shieldPts[i] = pts;
            }
        }

        /// <summary>
        /// Rotates the builder's local foot offset by the current heading and places it around _pos
        /// at the reference ground height; callers that need the real terrain height replace y with
        /// GroundHeightAt.
        /// </summary>
        private Vector3 HomeFoot(int i)
        {
            Vector3 local = TripodBuilder.FootLocalOffset(i);
            Vector3 offset = Quaternion.Euler(0f, _yaw, 0f) * local;
            return new Vector3(_pos.x + offset.x, _groundY, _pos.z + offset.z);
        }

        // ground height under a point; falls back to _groundY when nothing is hit below the origin
        private float GroundHeightAt(Vector3 p)
        {
            // Same query without the surface normal.
            return GroundHeightAt(p, out _);
        }

        /// <summary>
        /// Casts down from 25 m above the higher of the point and the reference ground, over 400 m,
        /// on all layers, ignoring triggers. A hit is clamped to 35 m either side of _groundY: a
        /// rooftop 50 m up reads as _groundY + 35. If nothing is hit or the cast throws, the
        /// reference height and an up normal are returned.
        /// </summary>
        private float GroundHeightAt(Vector3 p, out Vector3 normal)
        {
            normal = Vector3.up;
            try
            {
                const float reach = 25f;
                Vector3 origin = new Vector3(p.x, Mathf.Max(_groundY, p.y) + reach, p.z);
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                        400f, ~0, QueryTriggerInteraction.Ignore))
                {
                    normal = hit.normal;
                    return Mathf.Clamp(hit.point.y, _groundY - 35f, _groundY + 35f);
                }
            }
            catch { }
            return _groundY;
        }

        // ----------------------------------------------------------------- audio setup

        private void AssignAudio()
        {
            // Each clip is looked up by key. A missing clip leaves a null reference, and
            // PlayOneShot and PlayHorn skip null clips.
            AudioClip engine = AssetLoader.GetClip("ambience");
            _clipHorn = AssetLoader.GetClip("horn");
            _clipHeat = AssetLoader.GetClip("heatray");
            _clipStep = AssetLoader.GetClip("footstep");
            _clipCreak = AssetLoader.GetClip("creak");
            _clipHiss = AssetLoader.GetClip("hiss");

            if (_parts.HornAudio != null) _parts.HornAudio.clip = _clipHorn;
            if (_parts.BeamAudio != null) _parts.BeamAudio.clip = _clipHeat;
            if (_parts.ChargeAudio != null) _parts.ChargeAudio.clip = _clipHiss;
            // The engine ambience loops; Initialize starts it only if a clip was found.
            if (_parts.AmbienceAudio != null) { _parts.AmbienceAudio.clip = engine; _parts.AmbienceAudio.loop = true; }
        }

        // ----------------------------------------------------------------- lifecycle

        public void Update()
        {
            // Unity calls this every frame; other code may also call ManualUpdate, and its frame
            // guard keeps the Tripod from advancing twice.
            ManualUpdate();
        }

        /// <summary>
        /// Lets go of a held body, lifts collision ignores on recently released ones, unregisters
        /// from Main.ActiveTripods, and destroys the material copies and any assets the parts own.
        /// Errors are logged so that one failure does not stop the rest of the teardown.
        /// </summary>
        public void OnDestroy()
        {
            try
            {
                ReleaseTractor(false);
                for (int i = 0; i < _releasedBodies.Count; i++) TripodHitbox.UnignoreBody(_releasedBodies[i]);
                _releasedBodies.Clear();
                _releasedUntil.Clear();
                if (Main.ActiveTripods != null) Main.ActiveTripods.Remove(this);
                if (_eyeMat != null) Object.Destroy(_eyeMat);
                if (_cheekLMat != null) Object.Destroy(_cheekLMat);
                if (_cheekRMat != null) Object.Destroy(_cheekRMat);
                if (_parts != null) _parts.DestroyOwnedAssets();
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("[TripodController] OnDestroy: " + e.Message);
            }
        }

        /// <summary>Drives the Tripod once per frame; further calls in the same frame are ignored.</summary>
        public void ManualUpdate()
        {
            if (!_initialized || _parts == null || _parts.Root == null) return;
            // Only the first call in a frame does any work.
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;
            // The time step is capped at 0.1 s, so a 0.5 s hitch advances timers and step arcs
            // only 0.1 s instead of teleporting feet; a zero time step, as when paused, does
            // nothing.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;

            try
            {
                _age += dt;

                // Puppets skip perception and decisions entirely; PuppetUpdate runs its own set of
                // passes.
                if (IsPuppet)
                {
                    PuppetUpdate(dt);
                    return;
                }

                // Perception runs before the state handler so that _lookPoint and _seesPlayer are
                // current when walking or attacking reads them.
                UpdatePerception(dt);

                switch (_state)
                {
                    case AIState.Emerging:
                        UpdateEmerging(dt);
                        break;
                    case AIState.Walking:
                        UpdateWalking(dt);
                        break;
                    case AIState.Attacking:
                        UpdateAttacking(dt);
                        break;
                    case AIState.Dying:
                        UpdateDying(dt);
                        break;
                }

                // crippled: intermittent knockdown / stagger
                if (_crippled && _state != AIState.Dying && _state != AIState.Emerging)
                    UpdateCrippled(dt);

                // The stumble is advanced before ApplyBody so the drop and splay use this frame's
                // amount; UpdateHood writes the hood rotation, which ApplyBody overrides while
                // dying.
                UpdateStumble(dt);
                UpdateHood(dt);
                ApplyBody();
                UpdateShield(dt);
                UpdateEye(dt);
                UpdateTractor(dt);
                UpdateDamageFx(dt);
                UpdateAmbientAudio(dt);
                TickScorches();
            }
            catch (System.Exception e)
            {
                // The exception is only logged, so a failing frame leaves the Tripod frozen in
                // place rather than disabling the component.
                MelonLogger.Error("[TripodController] ManualUpdate error: " + e);
            }
        }

        /// <summary>
        /// The frame number of the last ManualUpdate that did work.
        /// </summary>
        private int _lastFrame = -1;

        // -------------------------------------------------------- state

        /// <summary>Where bullets and melee damage are aimed: the middle of the hood.</summary>
        public Vector3 GetAimPoint()
        {
            // The hood's bounds centre in world space, so aim follows the hood as it yaws, pitches
            // and tilts while dying.
            if (_parts == null || _parts.HoodPivot == null) return transform.position;
            return _parts.HoodPivot.TransformPoint(_parts.HoodBounds.center);
        }

        /// <summary>
        /// Read-only views of internal state; IsDead stays true through the whole collapse and
        /// wreck, until the object is destroyed.
        /// </summary>
        public TripodParts Parts => _parts;
        public float GroundY => _groundY;
        public Vector3 GroundPosition => new Vector3(_pos.x, _groundY, _pos.z);
        public Vector3 Forward => new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_yaw * Mathf.Deg2Rad));
        public float MaxHealth => _maxHealth;
        public float Health { get => _health; private set => _health = value; }
        public AIState State => _state;
        public bool IsDead => _state == AIState.Dying;

        /// <summary>True while the energy shield is up and able to absorb hits.</summary>
        public bool ShieldActive => _shieldEnabled && _shieldDownTimer <= 0f && _state != AIState.Dying
                                    && _shieldEnergy > 0f;

        public bool ShieldEnabledNow => _shieldEnabled;
        /// <summary>
        /// Health as a 0..1 fraction; the damage effects and eye flicker use it as thresholds.
        /// </summary>
        public float HealthFraction => _maxHealth > 0f ? Mathf.Clamp01(_health / _maxHealth) : 0f;
        public float CurrentSpeed => _currentSpeed;

        /// <summary>Fraction of the maximum health that damage cannot push the Tripod below (0 = none).</summary>
        public float DamageFloorFraction { get; set; }

        public TripodAlert Alert => _alert;
        public bool SeesPlayer => _seesPlayer;

        // ------------------------------------------------------ damage / shield API

        /// <summary>Applies damage. An active shield absorbs it; a bypassing hit still drains part of the shield.</summary>
        public void TakeDamage(float amount, bool bypassShield)
        {
            // Hits on a dying Tripod and zero or negative amounts are ignored.
            if (_state == AIState.Dying || amount <= 0f) return;
            // A puppet only forwards the hit to the host and changes nothing locally; the new
            // health arrives back through ReadNetState.
            if (IsPuppet)
            {
                NetSync.RequestDamage(NetId, amount, bypassShield);
                return;
            }

            // With the shield up, a normal hit of 100 drains 100 energy and leaves health alone; a
            // bypassing hit of 100 drains 35 energy and still takes 100 health. A hit that breaks
            // the shield is still fully absorbed.
            if (ShieldActive)
            {
                if (!bypassShield)
                {
                    DrainShield(amount);
                    return;
                }
                DrainShield(amount * 0.35f);
            }

            float next = Health - amount;
            // The floor clamps without healing. With a maximum of 1000 and a floor fraction of
            // 0.25, a 200 hit at health 300 stops at 250. At health 200, already below the floor,
            // the min keeps it at 200.
            if (DamageFloorFraction > 0f)
            {
                float floor = MaxHealth * DamageFloorFraction;
                if (next < floor) next = Mathf.Min(Health, floor);
            }
            Health = next;

            if (Verbose) MelonLogger.Msg("[TripodController] Health " + Health.ToString("F0") + "/" + MaxHealth.ToString("F0"));

            // Reaching zero starts the collapse; BeginDying ignores repeat calls.
            if (Health <= 0f)
            {
                Health = 0f;
                BeginDying();
            }
        }

        /// <summary>Per-hit shield ripple, rate-limited so a melee swing does not spawn a dozen of them.</summary>
        public void OnShieldImpact(Vector3 worldPoint)
        {
            // The default strength of 0.5 is under the 0.8 threshold, so these ripples are limited
            // to one every 0.04 s.
            OnShieldImpact(worldPoint, 0.5f);
        }

        /// <summary><paramref name="strength"/> 1 is a hit on the shield surface itself; strong hits are never
        /// rate-limited and also hiss.</summary>
        public void OnShieldImpact(Vector3 worldPoint, float strength)
        {
            if (_parts == null) return;
            // Strong hits skip the rate limit but still push the next allowed time forward for
            // weak ones.
            if (Time.time < _nextRipple && strength < 0.8f) return;
            _nextRipple = Time.time + 0.04f;

            // The ripple is placed on the same ellipsoid that ShieldSegmentHit tests against.
            GetShieldEllipsoid(out Vector3 c, out Vector3 r);
            BattleFX.ShieldRipple(c, r, worldPoint, strength, ShieldColor());
            if (strength >= 0.8f) PlayOneShot(_parts.StepAudio, _clipHiss, 0.5f, Random.Range(1.6f, 1.9f));
        }

        /// <summary>
        /// Pure warning colour at 10 % energy or less, full base colour from 50 % up, and a smooth
        /// blend in between.
        /// </summary>
        private Color ShieldColor()
        {
            float frac = Mathf.Clamp01(_shieldEnergy / ShieldCapacity);
            return Color.Lerp(ShieldWarn, ShieldBase, Sst(0.1f, 0.5f, frac));
        }

        /// <summary>The shield's ellipsoid: centred over the body and reaching above the hood.</summary>
        public void GetShieldEllipsoid(out Vector3 centre, out Vector3 radii)
        {
            // Without a hood, the defaults give top = ground + 70, half-height 70 / 1.6 = 43.75,
            // centre ground + 26.25, and radius max(21.5 / 0.8, 14 / 0.6) = 26.875. The bottom
            // therefore sits 17.5 m below ground.
            float py = _groundY;
            float top = py + 70f;
            float halfXZ = 14f;

            if (_parts != null && _parts.HoodPivot != null)
            {
                // The top follows the hood's current world height, plus the bounds' top and a
                // margin.
                top = _parts.HoodPivot.position.y + _parts.HoodBounds.max.y + ShieldTopMargin;
                halfXZ = Mathf.Max(_parts.HoodBounds.extents.x, _parts.HoodBounds.extents.z) + 4f;
            }
            // The top stays at least 20 m above ground whatever the hood reports.
            top = Mathf.Max(top, py + 20f);

            float halfH = (top - py) / 1.6f;
            float mid = py + 0.6f * halfH;
            // The horizontal radius is at least the side margin term and large enough for the
            // hood's widest half-extent.
            float radius = Mathf.Max((13.5f + ShieldSideMargin) / 0.8f, halfXZ / 0.6f);

            // Centred on _pos rather than the root, so it does not follow the body's slide while
            // dying.
            centre = new Vector3(_pos.x, mid, _pos.z);
            radii = new Vector3(radius, halfH, radius);
        }

        /// <summary>Where the segment p0→p1 enters the active shield, if it does. Segments starting inside never hit.</summary>
        public bool ShieldSegmentHit(Vector3 p0, Vector3 p1, out Vector3 point, out Vector3 normal)
        {
            // Divides each axis by the ellipsoid radii so the shell becomes the unit sphere, then
            // solves |a + d t|² = 1 for the segment. The smaller root is the entry point.
            point = p0;
            normal = Vector3.up;
            // Shots pass through while the shield is down or while the Tripod is still emerging.
            if (!ShieldActive || _state == AIState.Emerging) return false;

            GetShieldEllipsoid(out Vector3 c, out Vector3 r);
            // scale into unit-sphere space
            Vector3 a = new Vector3((p0.x - c.x) / r.x, (p0.y - c.y) / r.y, (p0.z - c.z) / r.z);
            Vector3 b = new Vector3((p1.x - c.x) / r.x, (p1.y - c.y) / r.y, (p1.z - c.z) / r.z);
            // A start inside the shell counts as no hit, so shots from inside pass outward freely.
            if (a.sqrMagnitude <= 1f) return false;

            Vector3 d = b - a;
            float qa = Vector3.Dot(d, d);
            // A zero-length segment cannot cross the shell.
            if (qa < 1e-10f) return false;
            float qb = 2f * Vector3.Dot(a, d);
            float qc = Vector3.Dot(a, a) - 1f;
            float disc = qb * qb - 4f * qa * qc;
            // A negative discriminant means the line misses the sphere.
            if (disc < 0f) return false;

            float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
            // An entry outside 0..1 lies beyond the segment's ends.
            if (t < 0f || t > 1f) return false;

            point = Vector3.Lerp(p0, p1, t);
            Vector3 u = a + d * t;
            // The ellipsoid's outward normal is the scaled-space point divided by the radii per
            // axis, then normalised.
            normal = new Vector3(u.x / r.x, u.y / r.y, u.z / r.z).normalized;
            return true;
        }

        /// <summary>Asks an idle Tripod to fire at a point such as a vehicle. Refused while it is busy with a visible player.</summary>
        public bool RequestAttackPoint(Vector3 point)
        {
            // Only an idle walking Tripod with no cooldown left takes a request, and one hunting a
            // visible player refuses it.
            if (IsPuppet) return false;
            if (_state != AIState.Walking || _stumbling || _attackCooldown > 0f) return false;
            if (_alert == TripodAlert.Hunting && _seesPlayer) return false;
            // The range test uses flat distance, so the height of the point does not matter.
            if (Flat(_pos, point) > AttackRange) return false;

            // This flag makes UpdateAttacking keep aiming at the point without needing to see the
            // player; EndAttack clears it.
            _attackingVehicle = true;
            _vehicleTarget = point;
            _lookPoint = point;
            BeginAttack();
            return true;
        }

        // ------------------------------------------------------------------ eye

        /// <summary>A hit on the eye makes it flash.</summary>
        public void OnEyeHit() => _eyeFlash = 1f;

        /// <summary>Toggles the shield generator; re-enabling charges it fully.</summary>
        public void SetShieldEnabled(bool on)
        {
            // Turning the shield off keeps the stored energy, and ShieldActive turns false through
            // _shieldEnabled.
            if (_shieldEnabled == on) return;
            _shieldEnabled = on;
            if (on)
            {
                _shieldEnergy = ShieldCapacity;
                _shieldDownTimer = 0f;
                _shieldPop = 0f;
            }
        }

        /// <summary>Knocks the Tripod into a heavy stumble, cancelling any attack.</summary>
        public void TriggerHeavyStumble()
        {
            // No effect while dying, emerging or already stumbling; otherwise any attack is
            // cancelled and the stumble timer starts from 0.
            if (_state == AIState.Dying || _state == AIState.Emerging || _stumbling) return;
            _stumbling = true;
            _stumbleT = 0f;
            AbortAttack();
            PlayOneShot(_parts.StepAudio, _clipCreak, 1f, 0.7f);
            ExplosionVFX.ShakeFromDistance(_parts.Root.position, 600f, 1f, 1.4f);
            ExplosionVFX.PulseControllers(0.9f, 0.5f);
            BurstDust(_parts.Root.position, 40);
        }

        // -------------------------------------------------------- perception

        /// <summary>Rebuilds the perception cache and advances the spot/lose/hunt state machine.</summary>
        private void UpdatePerception(float dt)
        {
            // A dying Tripod keeps whatever _lookPoint it last had.
            if (_state == AIState.Dying) return;

            // PickTrackedHead also refills the shared head list that the multi-player check below
            // reads.
            bool haveTarget = PickTrackedHead(out Vector3 head);
            if (!haveTarget)
            {
                // no tracked player: fall back to the main camera
                Camera cam = Camera.main;
                if (cam != null) { head = cam.transform.position; haveTarget = true; }
            }
            // The last target is kept even after the player vanishes, so later code still has a
            // point.
            if (haveTarget) { _lastTarget = head; _hasTarget = true; }

            // still emerging: nothing is watched yet
            if (_state == AIState.Emerging)
            {
                // While emerging, the Tripod watches nothing and faces its first patrol spot.
                _seesPlayer = false;
                _lookPoint = _searchDest;
                return;
            }

            // Line-of-sight raycasts run only every 0.25 to 0.33 s; between ticks the last result
            // stands.
            _perceptionTimer -= dt;
            if (_perceptionTimer <= 0f)
            {
                _perceptionTimer = PerceptionInterval + Random.Range(0f, 0.08f);
                // If no head is found at all, the next branch clears _seesPlayer immediately
                // instead of waiting for a tick.
                _seesPlayer = haveTarget && CanSee(head);
                // with several players, prefer any head it can actually see over a nearer one it cannot
                if (!_seesPlayer && _heads.Count > 1)
                {
                    // Walks every head and keeps only those nearer than the best so far and within
                    // SightRange, accepting the first visible one at each distance, so the nearest
                    // visible head wins. It then becomes the tracked head, so PickTrackedHead
                    // sticks to it on later frames.
                    int bestEye = -1;
                    float bestEyeDist = float.MaxValue;
                    for (int i = 0; i < _heads.Count; i++)
                    {
                        float d = Flat(_pos, _heads[i]);
                        if (d >= bestEyeDist || d > SightRange) continue;
                        if (!CanSee(_heads[i])) continue;
                        bestEye = i;
                        bestEyeDist = d;
                    }
                    if (bestEye >= 0)
                    {
                        head = _heads[bestEye];
                        _trackedHead = head;
                        _hasTracked = true;
                        _seesPlayer = true;
                        _lastTarget = head;
                    }
                }
            }
            else if (!haveTarget)
            {
                _seesPlayer = false;
            }

            // With no target, the distance is a large sentinel, so neither the proximity sense nor
            // the closeness bonus applies.
            float dist = haveTarget ? Flat(_pos, head) : 99999f;

            // spotting: the player has to be in view, or close enough to be sensed anyway
            if (_seesPlayer)
            {
                // The field-of-view test uses the body heading plus the current hood yaw, so a
                // hood turned towards the player widens the Tripod's view.
                Vector3 toTarget = head - _parts.HoodPivot.position;
                float bearing = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
                bool inFov = Mathf.Abs(Mathf.DeltaAngle(_yaw + _hoodYaw, bearing)) <= SightHalfFovDeg;
                if (inFov || dist <= ProximitySenseRange)
                {
                    // The fill rate is (1 + 2 × closeness) / SpotSeconds. Right beside the player
                    // that is 3 / 2.5 = 1.2 per second, full in about 0.83 s; at the edge of sight
                    // range it is 0.4 per second, full in 2.5 s.
                    float closeness = 1f - Mathf.Clamp01(dist / SightRange);
                    _awareness = Mathf.Min(1f, _awareness + dt * (1f + 2f * closeness) / SpotSeconds);
                }
                else
                {
                    // A player in line of sight but behind the hood and farther than 60 m is not
                    // being spotted, so awareness drains.
                    _awareness = Mathf.Max(0f, _awareness - dt * 0.5f);
                }
            }
            else
            {
                _awareness = Mathf.Max(0f, _awareness - dt * 0.5f);
            }

            // Hunting starts only at full awareness with the player in sight; from then on
            // awareness no longer decides anything until the hunt ends.
            if (_alert != TripodAlert.Hunting && _seesPlayer && _awareness >= 1f)
            {
                _alert = TripodAlert.Hunting;
                _lostTimer = 0f;
                _scanning = false;
                _lastSeenPos = head;
                MelonLogger.Msg("[TripodController] Tripod spotted the player.");
            }

            // a vehicle attack keeps its own target and skips the alert cycle
            if (_attackingVehicle && _state == AIState.Attacking)
            {
                // A vehicle attack keeps aiming at its point and skips the alert cycle below.
                _lookPoint = _vehicleTarget;
                return;
            }

            switch (_alert)
            {
                case TripodAlert.Hunting:
                    // While the player is visible, the last-seen point tracks the head and the
                    // loss timer stays at zero.
                    if (_seesPlayer)
                    {
                        _lastSeenPos = head;
                        _lostTimer = 0f;
                    }
                    else
                    {
                        // The player has to stay out of sight for LoseSightGrace seconds without a
                        // break before the hunt ends.
                        _lostTimer += dt;
                        if (_lostTimer >= LoseSightGrace)
                        {
                            _alert = TripodAlert.Investigating;
                            _investigateTimer = InvestigateSeconds;
                            MelonLogger.Msg("[TripodController] Tripod lost sight of the player; checking the last known position.");
                        }
                    }
                    // The Tripod watches the head while it is visible, otherwise the spot where it
                    // was last seen.
                    _lookPoint = _seesPlayer ? head : _lastSeenPos;
                    break;

                case TripodAlert.Investigating:
                    // The investigation ends on arrival within ArriveDistance or when its time
                    // runs out, whichever comes first.
                    _investigateTimer -= dt;
                    if (Flat(_pos, _lastSeenPos) < ArriveDistance || _investigateTimer <= 0f)
                    {
                        _alert = TripodAlert.Patrolling;
                        _scanning = false;
                        PickPatrolDest();
                        MelonLogger.Msg("[TripodController] Tripod gave up and went back to patrolling.");
                    }
                    _lookPoint = _lastSeenPos;
                    break;

                default: // Patrolling
                    // The search timer keeps running while the Tripod pauses at a spot.
                    _searchTimer -= dt;
                    if (Flat(_pos, _searchDest) < ArriveDistance)
                    {
                        // The first frame at a spot only starts the pause; later frames count it
                        // down and then pick the next spot.
                        if (!_scanning)
                        {
                            _scanning = true;
                            _scanTimer = PatrolPauseSeconds;
                        }
                        else
                        {
                            _scanTimer -= dt;
                            if (_scanTimer <= 0f) { _scanning = false; PickPatrolDest(); }
                        }
                    }
                    else if (_searchTimer <= 0f)
                    {
                        PickPatrolDest();
                    }
                    _lookPoint = _searchDest;
                    break;
            }
        }

        /// <summary>
        /// Which player this Tripod is currently targeting: the head nearest to the one it followed last
        /// (or to the Tripod when it has followed none). Returns false when there is no player this frame.
        /// </summary>
        private bool PickTrackedHead(out Vector3 head)
        {
            // PlayerTargets.Get fills the shared list and returns the head count; with none, the
            // Tripod has no target this frame.
            head = Vector3.zero;
            int count = PlayerTargets.Get(_heads);
            if (count == 0) return false;

            int bestI = 0;
            // With several players, the head nearest the one followed last is chosen in 3D; before
            // any head has been followed, it is the head nearest the Tripod in the ground plane.
            // The Tripod therefore keeps following the same player even when another one walks
            // closer.
            if (count > 1)
            {
                Vector3 from = _hasTracked ? _trackedHead : _pos;
                float bestD = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    Vector3 h = _heads[i];
                    float dx = h.x - from.x, dy = _hasTracked ? h.y - from.y : 0f, dz = h.z - from.z;
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < bestD) { bestD = d; bestI = i; }
                }
            }
            head = _heads[bestI];
            _trackedHead = head;
            _hasTracked = true;
            return true;
        }

        /// <summary>
        /// Picks the next wandering spot in the patrol band; spots without ground along the way are rejected
        /// (see PatrolPathHasGround).
        /// </summary>
        private void PickPatrolDest()
        {
            // Remains false until a candidate with ground all the way is found.
            Vector3 best = Vector3.zero;
            bool picked = false;

            // fourteen tries: the first eight across the full band, the rest half as far
            for (int attempt = 0; attempt < 14 && !picked; attempt++)
            {
                // Each attempt uses a random bearing and a distance of 160 to 450 m, halved to 80
                // to 225 m after eight failures, so a Tripod in a cramped area looks closer to
                // home.
                float bearing = Random.Range(0f, 6.2832f);
                float r = Random.Range(PatrolMinDistance, PatrolMaxDistance) * (attempt < 8 ? 1f : 0.5f);
                Vector3 candidate = new Vector3(
                    _pos.x + Mathf.Sin(bearing) * r,
                    _groundY,
                    _pos.z + Mathf.Cos(bearing) * r);
                // Candidates whose straight path leaves the ground band or ends on a steep face
                // are discarded.
                if (!PatrolPathHasGround(candidate)) continue;
                best = candidate;
                picked = true;
            }

            // completely boxed in: head back the way the Tripod came
            if (!picked)
            {
                // After fourteen failures, the Tripod heads 160 m back along its reverse heading,
                // give or take 40°, without checking the ground.
                float escape = (_yaw + 180f + Random.Range(-40f, 40f)) * Mathf.Deg2Rad;
                best = new Vector3(_pos.x + Mathf.Sin(escape) * PatrolMinDistance,
                    _groundY, _pos.z + Mathf.Cos(escape) * PatrolMinDistance);
            }

            // The spot sits 2 m above the reference ground rather than on sampled terrain; the
            // arrival checks measure flat distance, so the height does not affect them.
            _searchDest = new Vector3(best.x, _groundY + 2f, best.z);
            // Gives the Tripod 90 s to reach the spot before another is chosen.
            _searchTimer = 90f;
        }

        /// <summary>
        /// Walks the straight line from the current position to the candidate spot in steps of about 50 m and
        /// makes sure there is ground near the Tripod's level under every step, and a walkable slope at the end.
        /// </summary>
        private bool PatrolPathHasGround(Vector3 target)
        {
            // Samples the path in segments of at most 50 m: a 450 m path gets 9 samples 50 m apart
            // and a 160 m path gets 4 samples 40 m apart. Each ray starts 80 m above the reference
            // ground and reaches 220 m below it.
            Vector3 start = new Vector3(_pos.x, _groundY, _pos.z);
            float dist = Vector3.Distance(start, target);
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 50f));
            for (int s = 1; s <= steps; s++)
            {
                Vector3 p = Vector3.Lerp(start, target, s / (float)steps);
                Vector3 origin = new Vector3(p.x, _groundY + 80f, p.z);

                // triggers are ignored so sensor volumes do not read as solid ground
                if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 300f, ~0, QueryTriggerInteraction.Ignore))
                    return false;
                // Ground more than 40 m above or below the reference height counts as no ground.
                if (Mathf.Abs(hit.point.y - _groundY) > 40f)
                    return false;

                // refuse to end on a steep face
                if (s == steps && hit.normal.y < 0.6f)
                    return false;
            }
            // Only the final sample's slope is checked; a normal with y under 0.6, steeper than
            // about 53°, is refused there.
            return true;
        }

        /// <summary>
        /// True when the head (or just below it) has a clear line from the hood. The Tripod's own hitboxes, the
        /// player's rig and light loose props are seen through; anything else blocks the line.
        /// </summary>
        private bool CanSee(Vector3 head)
        {
            // Sight starts at the hood's bounds centre and ends at SightRange in 3D distance.
            Vector3 eye = _parts.HoodPivot.TransformPoint(_parts.HoodBounds.center);
            if (Vector3.Distance(eye, head) > SightRange) return false;
            // A line to a point 0.8 m below the head also counts, so the head poking above a low
            // edge is still seen.
            return LineClear(eye, head) || LineClear(eye, head + Vector3.down * 0.8f);
        }

        /// <summary>
        /// Casts up to six hops, each ending 1 m short of the target, so the target's own collider
        /// near that point is not reached; within 1.5 m it counts as clear. The Tripod's own
        /// hitboxes and loose non-kinematic props under 400 kg are stepped past by 0.2 m before the
        /// next hop. A root name containing either rig substring counts as seeing the player.
        /// Anything else, or using up all six hops, blocks the line.
        /// </summary>
        private bool LineClear(Vector3 from, Vector3 to)
        {
            Vector3 p = from;
            for (int hop = 0; hop < 6; hop++)
            {
                Vector3 d = to - p;
                float len = d.magnitude - 1.0f;
                if (len <= 0.5f) return true;
                d.Normalize();
                if (!Physics.Raycast(p, d, out RaycastHit hit, len, ~0, QueryTriggerInteraction.Ignore)) return true;
                Collider col = hit.collider;
                if (col == null) return true;
                if (col.GetComponentInParent<TripodHitbox>() != null) { p = hit.point + d * 0.2f; continue; } // own body
                Rigidbody rb = col.attachedRigidbody;
                if (rb != null)
                {
                    string rn = rb.transform.root.name;
                    if (rn.IndexOf("RigManager", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        rn.IndexOf("PhysicsRig", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return true; // the player himself
                    if (!rb.isKinematic && rb.mass < 400f) { p = hit.point + d * 0.2f; continue; } // small prop
                }
                return false;
            }
            return false;
        }

        /// <summary>Separation vector away from nearby hostile tripods (weighted by closeness).</summary>
        private Vector3 Separation()
        {
            // Adds a unit vector pointing away from each living Tripod within SeparationRange,
            // weighted 1 - d / range: at 55 m the weight is 0.5. The sum is not normalised, so two
            // Tripods 55 m apart push with 0.5 × SeparationWeight = 1, as strong as the pull
            // towards the target.
            Vector3 push = Vector3.zero;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController other = Main.ActiveTripods[i];
                if (other == null || other == this || other.IsDead) continue;
                Vector3 their = other.GroundPosition;
                float dx = _pos.x - their.x;
                float dz = _pos.z - their.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= SeparationRange) continue;
                // Tripods in almost the same spot get a random push direction so they can split
                // apart.
                if (d < 0.1f) { dx = Random.Range(-1f, 1f); dz = Random.Range(-1f, 1f); d = Mathf.Max(0.1f, Mathf.Sqrt(dx * dx + dz * dz)); }
                float weight = 1f - d / SeparationRange;
                push += new Vector3(dx / d, 0f, dz / d) * weight;
            }
            return push;
        }

        // -------------------------------------------------------------- emergence

        private void UpdateEmerging(float dt)
        {
            // With the defaults, the tremor runs 0 to 4 s and the legs start at 4, 6.6 and 9.2 s.
            // thrustEnd is 12.4 s, exactly when the last leg finishes settling; bodyEnd is 22.4 s,
            // standEnd 24.9 s, and walking begins at 27.9 s.
            _emergeT += dt;

            float tremor = TremorSeconds;
            float stride = LegStride * 2f;
            float thrustEnd = tremor + stride + LegThrustSeconds + LegSettleSeconds;
            float bodyEnd = thrustEnd + BodyRiseSeconds;
            float standEnd = bodyEnd + StandSeconds;

            // The buried body height, and the start of the rise.
            float frameY = GroundY - EmergeBodyDepth;
            Vector3 ground = GroundPosition;

            // ----- the ground: it rolls and quakes for the first seconds
            if (!_cracksDone)
            {
                // The crack decal lasts through the tremor and the leg starts, 9.2 s with the
                // defaults.
                _cracksDone = true;
                MovieFX.SpawnGroundCracks(ground, 30f, tremor + stride);
                PlayOneShot(_parts.StepAudio, AssetLoader.GetClip("thunder"), 1f, 0.35f);
            }

            if (_emergeT < thrustEnd)
            {
                // env ramps over the tremor seconds, shortening the puff interval from 0.5 to 0.12
                // s and raising puffs from 4 to 10 particles.
                float env = Mathf.Clamp01(_emergeT / tremor);
                _tremorPuffT -= dt;
                if (_tremorPuffT <= 0f)
                {
                    _tremorPuffT = Mathf.Lerp(0.5f, 0.12f, env);
                    Vector2 j = Random.insideUnitCircle * 26f;
                    Vector3 p = new Vector3(ground.x + j.x, 0f, ground.z + j.y);
                    p.y = GroundHeightAt(p);
                    BurstDust(p, 4 + Mathf.RoundToInt(6f * env));
                    MovieFX.Footfall(p);
                }
                _shakeTimer -= dt;
                if (_shakeTimer <= 0f)
                {
                    _shakeTimer = 0.25f;
                    ExplosionVFX.ShakeFromDistance(ground, 500f, Mathf.Lerp(0.15f, 0.65f, env), 0.3f);
                }
            }

            // ----- legs, one after another
            for (int i = 0; i < 3; i++)
            {
                // Each leg's own clock starts LegStride after the previous leg's, so leg 2 starts
                // 5.2 s after leg 0 with the defaults.
                float legT = _emergeT - tremor - i * LegStride;
                Vector3 home = _emergeHome[i];
                float dugIn = GroundY - EmergeFootDepth;

                // Bow and tilt are reset every frame so that only the current phase of each leg
                // contributes.
                _emergeBow[i] = 0f;
                _emergeToeTilt[i] = 0f;
                Vector3 kick = Vector3.zero;
                float footY;

                if (legT <= 0f)
                {
                    // Before its turn, a foot waits 40 m under the surface.
                    footY = dugIn;
                }
                else
                {
                    // The tear-out effects fire once per leg, on the first frame its clock is
                    // positive.
                    if (!_legStarted[i])
                    {
                        _legStarted[i] = true;
                        // the leg tears out of the soil: dust column, ground burst and shockwave
                        BurstDust(home, 40);
                        MovieFX.GroundBurst(home, 2.2f);
                        BattleFX.DustRing(home, 14f);
                        ExplosionVFX.ShakeFromDistance(home, 500f, 0.9f, 0.5f);
                        PlayOneShot(_parts.StepAudio, _clipCreak, 1f, 0.6f);
                        PlayOneShot(_parts.StepAudio, _clipStep, 0.8f, 0.5f);
                    }

                    if (legT < LegThrustSeconds)
                    {
                        // An ease-out cubic: at half the thrust time, ease = 1 - 0.5³ = 0.875, so
                        // the foot has covered 87.5 % of the way. It overshoots to 18 m above its
                        // home.
                        float s = legT / LegThrustSeconds;
                        float ease = 1f - (1f - s) * (1f - s) * (1f - s); // fast out
                        footY = Mathf.Lerp(dugIn, home.y + LegThrustHeight, ease);
                        // braced shaking while it drives in
                        kick = new Vector3(Mathf.Sin(legT * 3.1f + i), 0f, Mathf.Cos(legT * 2.7f + i * 2f)) * (1.6f * (1f - s));
                        // The bow peaks mid-thrust, and the toe tilt falls from 40° to 20° as the
                        // thrust ends, where the settle phase picks it up.
                        _emergeBow[i] = 4f * Mathf.Sin(s * Mathf.PI);
                        _emergeToeTilt[i] = 40f * (1f - s * 0.5f);
                        _dirtFallT -= dt;
                        if (_dirtFallT <= 0f)
                        {
                            _dirtFallT = 0.15f;
                            BattleFX.DirtFall(new Vector3(home.x, footY + 4f, home.z), 1.5f);
                        }
                    }
                    else if (legT < LegThrustSeconds + LegSettleSeconds)
                    {
                        float s = (legT - LegThrustSeconds) / LegSettleSeconds;
                        // settle onto the planted position with a heavy drop
                        footY = Mathf.Lerp(home.y + LegThrustHeight, home.y, s * s);
                        // The drop follows s², slow at first and then hard into the ground, while
                        // the toe tilt flattens from 20° to 0.
                        _emergeToeTilt[i] = 20f * (1f - s);
                    }
                    else
                    {
                        // A landed foot stays exactly at its home, and its landing effects fire
                        // once.
                        footY = home.y;
                        if (!_legLanded[i])
                        {
                            _legLanded[i] = true;
                            _footPos[i] = new Vector3(home.x, home.y, home.z);
                            OnFootLanded(i);
                            BattleFX.DustRing(home, 10f);
                        }
                        // planted legs flex while the body climbs
                        if (_emergeT > thrustEnd && _emergeT < bodyEnd)
                            _emergeBow[i] = 3f * Mathf.Sin(Mathf.Clamp01((_emergeT - thrustEnd) / BodyRiseSeconds) * Mathf.PI);
                    }
                }

                // The kick only has a value while thrusting; the foot position is rewritten every
                // emergence frame.
                _footPos[i] = new Vector3(home.x + kick.x, footY, home.z + kick.z);
            }

            // ----- body: rises on segmented piston jolts, then stands fully upright
            float rt = _emergeT - thrustEnd;
            if (rt <= 0f)
            {
                // The body waits fully buried and pitched 25° until the last leg has settled;
                // returning here also skips the stand and completion checks, which come later.
                _rootY = frameY;
                _emergePitch = 25f;
                return;
            }

            float t = Mathf.Clamp01(rt / BodyRiseSeconds);

            // segmented rise: hydraulic stroke, short hold, hard jolt each cycle
            int segments = 3;
            // The rise is split into thirds: within each, progress holds until 15 %, eases to the
            // next third by 85 % and then holds again. At t = 0.5 that gives (1 + 0.5) / 3 = 0.5,
            // halfway up; at t = 0.4 it is only about 0.338.
            float seg = Mathf.Floor(t * segments);
            float sf = t * segments - seg;
            float sm = (seg + Sst(0.15f, 0.85f, sf)) / segments;
            _rootY = Mathf.Lerp(frameY, GroundY, sm);

            // The pitch eases from 25° to 0 between t = 0.3 and t = 1, with a 2° wobble that fades
            // as t grows.
            _emergePitch = Mathf.Lerp(25f, 0f, Sst(0.3f, 1f, t)) + 2f * Mathf.Sin(_emergeT * 2.2f) * (1f - t);

            // the hood breaks the surface once the rise is under way
            if (!_hoodBreakDone && t > 0.22f)
            {
                // Fires once, when the rise passes 22 %.
                _hoodBreakDone = true;
                MovieFX.GroundBurst(ground, 4f);
                BattleFX.DustRing(ground, 45f);
                BurstDust(ground, 80);
                ExplosionVFX.ShakeFromDistance(ground, 900f, 1f, 0.9f);
                ExplosionVFX.PulseControllers(0.8f, 0.7f);
                PlayOneShot(_parts.StepAudio, AssetLoader.GetClip("thunder"), 1f, 0.5f);
            }

            // soil falls from the hood while the machine climbs
            if (_hoodBreakDone && t < 1f)
            {
                // Soil falls from random hood points every 0.08 s while the body is still rising.
                _dirtFallT -= dt;
                if (_dirtFallT <= 0f && _parts.HoodPivot != null)
                {
                    _dirtFallT = 0.08f;
                    BattleFX.DirtFall(RandomHoodPoint(), 2.5f);
                }
            }

            _dustTimer -= dt;
            // Dust bursts every 0.3 s stop in the last 5 % of the rise.
            if (_dustTimer <= 0f && t < 0.95f)
            {
                _dustTimer = 0.3f;
                BurstDust(ground, 16);
            }

            _shakeTimer -= dt;
            if (_shakeTimer <= 0f)
            {
                _shakeTimer = 0.25f;
                // The shake strength falls from 0.7 to 0.35 as the rise completes.
                ExplosionVFX.ShakeFromDistance(ground, 600f, 0.7f * (1f - t * 0.5f), 0.3f);
            }

            // small mechanical creaks during the rise
            if (sf < 0.2f && seg >= 1f && Random.value < 0.05f)
                PlayOneShot(_parts.StepAudio, _clipCreak, 1f, 0.5f);

            // ----- standing: it straightens, eyes flickering on, looking around
            if (_emergeT >= bodyEnd && _emergeT < standEnd)
            {
                // During the stand, the body is held at ground level. For the first 70 %, Perlin
                // noise dims the eye to 0.1 about half the time; otherwise the power ramps as s ×
                // 1.6 and is full at s = 0.625.
                float s = (_emergeT - bodyEnd) / StandSeconds;
                _rootY = GroundY;
                bool flicker = s < 0.7f && Mathf.PerlinNoise(_emergeT * 8f, 1.3f) < 0.5f;
                _eyePower = flicker ? 0.1f : Mathf.Clamp01(s * 1.6f);
                // The hood looks up to 35° to each side over one and a half swings, then eases
                // back to centre after the stand.
                _emergeLookYaw = 35f * Mathf.Sin(s * Mathf.PI * 1.5f);

                if (!_standDone)
                {
                    _standDone = true;
                    PlayOneShot(_parts.StepAudio, _clipHiss, 0.8f, 0.7f);
                }

                if (_parts.HoodPivot != null && Random.value < 0.15f)
                    BattleFX.DirtFall(RandomHoodPoint(), 2f);
            }

            // ----- signature: the horn, then the shockwave
            if (_emergeT >= standEnd)
            {
                // From the horn onward the eye is full and the look-around yaw eases to 0 at rate
                // 2.
                _eyePower = 1f;
                _emergeLookYaw = Mathf.Lerp(_emergeLookYaw, 0f, 1f - Mathf.Exp(-2f * dt));

                if (!_emergeHornDone)
                {
                    _emergeHornDone = true;
                    PlayHorn();
                }

                // The shockwave and EMP follow the horn by 0.6 s, once.
                if (!_hornShockDone && _emergeT >= standEnd + 0.6f)
                {
                    _hornShockDone = true;
                    BattleFX.DustRing(ground, 60f);
                    ExplosionVFX.ShakeFromDistance(ground, 900f, 0.9f, 1.2f);
                    // the shockwave also sets off an EMP
                    BattleFX.BeginEMP(2.5f);
                }
            }

            if (_emergeT >= EmergeSeconds)
            {
                _rootY = GroundY;
                _state = AIState.Walking;
                _attackCooldown = 3f;
                _shieldPop = 0f;
                _eyePower = 1f;
                _emergePitch = 0f;
                _emergeLookYaw = 0f;
                for (int k = 0; k < 3; k++) { _emergeBow[k] = 0f; _emergeToeTilt[k] = 0f; }
                if (Verbose) MelonLogger.Msg("[TripodController] Emergence complete.");
            }
        }

        // ----------------------------------------------------------------- walk

        private void UpdateWalking(float dt)
        {
            // _lookPoint comes from perception: the player, the last-seen point, the patrol spot,
            // or a vehicle target.
            Vector3 target = _lookPoint;
            float dist = Flat(_pos, target);

            // heading: towards the target, pushed away from other tripods
            Vector3 toTarget = new Vector3(target.x - _pos.x, 0f, target.z - _pos.z);
            // At the target itself the heading falls back to the current facing, so separation
            // alone decides any turn.
            Vector3 heading = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : Forward;
            heading += Separation() * SeparationWeight;
            float wanted = heading.sqrMagnitude > 0.0001f ? Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg : _yaw;

            float angleErr = Mathf.DeltaAngle(_yaw, wanted);
            // The body turns at 20° per second, so a full reversal takes 9 s.
            _yaw = Mathf.MoveTowardsAngle(_yaw, wanted, TurnRateDegPerSec * dt);

            // spacing: a hunting Tripod stops at MinApproachDistance, otherwise at ArriveDistance
            float minDist = _alert == TripodAlert.Hunting ? MinApproachDistance : ArriveDistance;
            // Pausing at a patrol spot holds the body still while the hood scans.
            bool searchPause = _alert == TripodAlert.Patrolling && _scanning;

            // turning in place is avoided: speed fades out as the body swings around
            float speed = 0f;
            if (dist > minDist && !_stumbling && !searchPause)
            {
                // No speed loss up to 25° of heading error and a full stop from 80°, smoothstepped
                // in between; at 52.5° the speed is halved.
                speed = WalkSpeed * (1f - Sst(25f, 80f, Mathf.Abs(angleErr)));
            }
            // Patrolling cuts the walk to 7.2 × 0.8 = 5.76.
            if (_alert == TripodAlert.Patrolling) speed *= PatrolSpeedFactor;
            // During a lurch, a crippled Tripod moves at only 0.2 of its already reduced speed:
            // 7.2 × 0.42 × 0.2 ≈ 0.6.
            if (_crippled) speed *= CrippledSpeedFactor * (_lurchT < 2.2f ? 0.2f : 1f);

            // The gait factor slows the body further when a planted foot falls too far behind.
            speed *= UpdateGait(dt, speed);
            _currentSpeed = speed;

            _pos += Forward * (speed * dt);
            // The bob phase advances in proportion to the share of WalkSpeed being used, so the
            // body stops bobbing when it stands still.
            _bobPhase += dt * (speed / Mathf.Max(0.1f, WalkSpeed)) * 2.6f;
            FollowGroundHeight(dt);

            // ranged attack
            _attackCooldown -= dt;
            // The cooldown only counts down while walking. A shot needs a hunted, visible player
            // within range, no stumble, and the body within 35° of facing the target.
            if (_alert == TripodAlert.Hunting && _seesPlayer && dist <= AttackRange && _attackCooldown <= 0f
                && !_stumbling && Mathf.Abs(angleErr) < 35f)
            {
                BeginAttack();
            }
        }

        /// <summary>
        /// Animates the three foot plates and triggers new steps. Returns a 0..1 factor that slows the body
        /// down when a foot falls too far behind.
        /// </summary>
        private float UpdateGait(float dt, float speed)
        {
            // step interpolation
            for (int i = 0; i < 3; i++)
            {
                // Only feet in a swing are moved here; a crippled Tripod's steps take 1.35 × 1.5 =
                // 2.025 s.
                if (!_stepping[i]) continue;
                _stepT[i] += dt / (StepDuration * (_crippled ? CrippledStepFactor : 1f));
                float u = Mathf.Clamp01(_stepT[i]);
                // Smoothstep: the foot starts and stops its travel gently.
                float eased = u * u * (3f - 2f * u);   // ease-in-out across the whole step
                Vector3 ground = Vector3.Lerp(_stepFrom[i], _stepTo[i], eased);

                // the foot drags back a little early in the swing
                Vector3 fwd = _stepTo[i] - _stepFrom[i];
                // The drag-back term, sin(πu) × (1 - u) × 1.6 × 0.18 of the step length, pulls the
                // foot back early in the swing and is gone by landing.
                fwd.y = 0f;
                ground -= fwd * (StepDragBack * Mathf.Sin(u * Mathf.PI) * (1f - u) * 1.6f);

                // single arc peaking mid-swing: lifts, holds, clamps down - no bouncing
                float env = Mathf.Sin(Mathf.Pow(u, 0.75f) * Mathf.PI);
                // The lift peaks where u^0.75 = 0.5, at about u = 0.40, reaching 7.5 m, then
                // descends more slowly to touch down at u = 1.
                ground.y = Mathf.Lerp(_stepFrom[i].y, _stepTo[i].y, eased) + StepArcHeight * env;

                _footPos[i] = ground;
                // On landing, the foot snaps exactly onto its target and the landing effects play.
                if (u >= 1f)
                {
                    _footPos[i] = _stepTo[i];
                    _stepping[i] = false;
                    OnFootLanded(i);
                }
            }

            // No new steps start while emerging, dying or stumbling, and the speed factor stays at
            // 1.
            if (_state == AIState.Emerging || _state == AIState.Dying) return 1f;
            if (_stumbling) return 1f;

            // One foot steps at a time: among planted feet, the one farthest past
            // StepTriggerDistance from its home is chosen.
            bool anyStepping = _stepping[0] || _stepping[1] || _stepping[2];
            float worst = 0f;
            int mover = -1;
            float moverDist = StepTriggerDistance;
            for (int i = 0; i < 3; i++)
            {
                if (_stepping[i]) continue;
                float d = Flat(_footPos[i], HomeFoot(i));
                worst = Mathf.Max(worst, d);
                if (d > moverDist) { moverDist = d; mover = i; }
            }
            // Only planted feet count towards the worst lag. At 13 m or less the speed factor is
            // 1, at 17 m or more it is 0, and at 15 m it is 0.5.
            if (!anyStepping && mover >= 0) StartStep(mover, speed);

            // strained legs will not drag: scale the speed down as the worst foot falls behind
            return 1f - Sst(13f, 17f, worst);
        }

        /// <summary>
        /// A moving Tripod plants the foot 12 m ahead of its home, so the body can walk on before
        /// that foot triggers again; a standing one returns the foot to its home.
        /// </summary>
        private void StartStep(int i, float speed)
        {
            Vector3 home = HomeFoot(i);
            if (speed > 0.5f) home += Forward * StepLead;
            // The target height is the terrain under the new spot, clamped by GroundHeightAt.
            home.y = GroundHeightAt(home);
            _stepFrom[i] = _footPos[i];
            _stepTo[i] = home;
            _stepT[i] = 0f;
            _stepping[i] = true;
            // One step in five starts with a creak.
            if (Random.value < 0.2f) PlayOneShot(_parts.StepAudio, _clipCreak, 0.5f, Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// The step source is moved to the landing foot before playing, so the 3D sound comes from
        /// that foot.
        /// </summary>
        private void OnFootLanded(int i)
        {
            if (_parts.StepAudio != null) _parts.StepAudio.transform.position = _footPos[i];
            PlayOneShot(_parts.StepAudio, _clipStep, 1f, Random.Range(0.82f, 0.98f));
            BurstDust(_footPos[i], 14);
            MovieFX.Footfall(_footPos[i]);
            ExplosionVFX.ShakeFromDistance(_footPos[i], 260f, 0.55f, 0.3f);
        }

        /// <summary>
        /// The root height eases towards the feet with rate 5, covering about 63 % of the gap in
        /// 0.2 s.
        /// </summary>
        private void FollowGroundHeight(float dt)
        {
            // the body follows the average foot height, glided rather than snapped
            float avg = (_footPos[0].y + _footPos[1].y + _footPos[2].y) / 3f;
            // While a foot is in the air, its raised arc would lift the average, so the target is
            // capped by the ground under the body; once all feet are planted, the plain average is
            // used.
            float targetY = Mathf.Min(avg, GroundHeightAt(new Vector3(_pos.x, _groundY, _pos.z)) + 0f);
            if (!_stepping[0] && !_stepping[1] && !_stepping[2]) targetY = avg;
            _rootY = Mathf.Lerp(_rootY, targetY, 1f - Mathf.Exp(-5f * dt));
        }

        // --------------------------------------------------------------- attack

        private void BeginAttack()
        {
            // The body stops at once; UpdateAttacking moves through Aim, Charge, Fire and Recover.
            _state = AIState.Attacking;
            _phase = AttackPhase.Aim;
            _attackT = 0f;
            _chargeGlow = 0f;
            _currentSpeed = 0f;
        }

        private void UpdateAttacking(float dt)
        {
            // the vehicle target pins the aim
            if (_attackingVehicle) _lookPoint = _vehicleTarget;
            // A vehicle attack has already pinned _lookPoint, so this reads the vehicle point
            // rather than the player.
            Vector3 target = _lookPoint;
            float dist = Flat(_pos, target);
            float wanted = Mathf.Atan2(target.x - _pos.x, target.z - _pos.z) * Mathf.Rad2Deg;
            float angleErr = Mathf.DeltaAngle(_yaw, wanted);

            // Speed is held at 0 for the whole attack, which also stops bob and nod.
            _attackT += dt;
            _currentSpeed = 0f;

            // the body stops; the hood tracks the target (UpdateHood)
            if (_phase != AttackPhase.Fire) _yaw = Mathf.MoveTowardsAngle(_yaw, wanted, TurnRateDegPerSec * dt);
            // With speed 0, the gait only finishes any swing and re-plants feet at their homes
            // without lead. The body keeps turning towards the target except during Fire, so the
            // sweep line stays put.
            UpdateGait(dt, 0f);
            FollowGroundHeight(dt);

            // losing the player before the shot cancels it
            if (_phase == AttackPhase.Aim || _phase == AttackPhase.Charge)
            {
                // Losing the player during Aim or Charge cancels the shot, but not during Fire or
                // Recover, and not for a vehicle target.
                if (!_seesPlayer && !_attackingVehicle)
                {
                    AbortAttack();
                    return;
                }
            }

            switch (_phase)
            {
                case AttackPhase.Aim:
                    // Aim gives up beyond 1.3 times the range. It moves on to Charge once within
                    // 8° of the target, or after 3 s regardless.
                    if (dist > AttackRange * 1.3f) { EndAttack(); break; }
                    if (Mathf.Abs(angleErr) < 8f || _attackT > 3f)
                    {
                        _phase = AttackPhase.Charge;
                        _attackT = 0f;
                        if (_parts.ChargeAudio != null && _parts.ChargeAudio.clip != null) _parts.ChargeAudio.Play();
                    }
                    break;

                case AttackPhase.Charge:
                    // Glow builds linearly over the charge time; the beam starts when the charge
                    // is full.
                    _chargeGlow = Mathf.Clamp01(_attackT / ChargeSeconds);
                    if (dist > AttackRange * 1.3f) { EndAttack(); break; }
                    if (_attackT >= ChargeSeconds) BeginFire();
                    break;

                case AttackPhase.Fire:
                    UpdateFire(dt);
                    break;

                case AttackPhase.Recover:
                    // The glow fades at 1.5 per second and the attack ends 0.8 s after the sweep.
                    _chargeGlow = Mathf.Max(0f, _chargeGlow - dt * 1.5f);
                    if (_attackT >= 0.8f) EndAttack();
                    break;
            }
        }

        private void BeginFire()
        {
            // Each shot starts with a fresh scorch spacing and no damage carried over from the
            // last one.
            _phase = AttackPhase.Fire;
            _fireT = 0f;
            _hasScorchPoint = false;
            _playerDamageAccum = 0f;
            _impactSparkTimer = _impactBoomTimer = _impactPushTimer = _playerPulseTimer = 0f;

            Vector3 target = _lookPoint;
            // The sweep is centred on the terrain under the target, not on the head.
            target.y = GroundHeightAt(target);
            Vector3 toTarget = new Vector3(target.x - _pos.x, 0f, target.z - _pos.z);
            if (toTarget.sqrMagnitude < 1f) toTarget = Forward;
            toTarget.Normalize();
            // side is the target direction turned 90° in the ground plane. The sweep crosses 24 m
            // either side of the target, with the direction picked at random.
            Vector3 side = new Vector3(toTarget.z, 0f, -toTarget.x);
            float dir = Random.value < 0.5f ? -1f : 1f;

            _sweepStart = target - side * (SweepHalfWidth * dir);
            _sweepEnd = target + side * (SweepHalfWidth * dir);
            _beamAim = _sweepStart;

            if (_parts.BeamAudio != null && _parts.BeamAudio.clip != null) _parts.BeamAudio.Play();
        }

        private void UpdateFire(float dt)
        {
            // The sweep uses smoothstep timing, so the beam slows at both ends and crosses the
            // target fastest.
            _fireT += dt;
            float t = Mathf.Clamp01(_fireT / SweepSeconds);
            float eased = t * t * (3f - 2f * t); // ease the sweep in and out
            Vector3 aim = Vector3.Lerp(_sweepStart, _sweepEnd, eased);
            // Every sweep point is dropped onto the terrain and also gives the surface normal used
            // for scorches and impact effects.
            aim.y = GroundHeightAt(aim, out Vector3 impactNormal);
            _beamAim = aim;

            // Envelope: rises from 0 to 1 over the first 0.2 s and falls back to 0 over the last
            // 0.35 s of the sweep. At 0.1 s it is 0.5, and mid-sweep it is 1.
            float env = Sst(0f, 0.2f, _fireT) * (1f - Sst(SweepSeconds - 0.35f, SweepSeconds, _fireT));
            Vector3 along = new Vector3(_sweepEnd.x - _sweepStart.x, 0f, _sweepEnd.z - _sweepStart.z);
            along.y = 0f;
            Vector3 beamAlong = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.right;

            // Two beams land 1.6 m either side of the aim along the sweep line, with different
            // wave phases so they do not wobble in step.
            SetBeam(_parts.LeftBeam, _parts.LeftBeamCore, EmitterPosition(true), aim - beamAlong * BeamSeparation, env, 0f);
            SetBeam(_parts.RightBeam, _parts.RightBeamCore, EmitterPosition(false), aim + beamAlong * BeamSeparation, env, 1.7f);

            if (_parts.BeamImpactLight != null)
            {
                _parts.BeamImpactLight.transform.position = aim + Vector3.up * 4f;
                _parts.BeamImpactLight.intensity = 3.5f * env * (0.8f + 0.4f * Random.value);
            }

            if (_parts.BeamAudio != null)
            {
                _parts.BeamAudio.transform.position = aim;
                _parts.BeamAudio.volume = 0.8f * env;
            }

            // Ground effects and player damage both read the same aim point and envelope.
            ImpactEffects(aim, impactNormal, env, dt);
            DamagePlayerInBeam(aim, env, dt);

            // At the end of the sweep the beams are hidden and the 0.8 s recovery starts.
            if (_fireT >= SweepSeconds)
            {
                HideBeams();
                if (_parts.BeamAudio != null) _parts.BeamAudio.Stop();
                _phase = AttackPhase.Recover;
                _attackT = 0f;
            }
        }

        private Vector3 EmitterPosition(bool left)
        {
            // Without an arm emitter, the beam starts 3 m to the side of the hood pivot and 2 m
            // below it.
            Transform emitter = left ? _parts.LeftArmEmitter : _parts.RightArmEmitter;
            if (emitter != null) return emitter.position;
            return _parts.HoodPivot.position + _parts.HoodPivot.right * (left ? -3f : 3f) + Vector3.down * 2f;
        }

        private void SetBeam(LineRenderer glow, LineRenderer core, Vector3 from, Vector3 to, float env, float phase)
        {
            // Flicker runs between 0.76 and 1.0 at about 7.5 Hz. The glow is 1.6 × envelope wide
            // and widens towards the target; the core is 0.55 × envelope wide. Both are hidden at
            // or below an envelope of 0.01.
            float flicker = 0.88f + 0.12f * Mathf.Sin(Time.time * 47f + phase);

            if (glow != null)
            {
                glow.enabled = env > 0.01f;
                SetWavyLine(glow, from, to, 0.4f * env, phase);
                float w = 1.6f * env * flicker;
                glow.startWidth = w * 0.8f;
                glow.endWidth = w * 1.15f;
            }
            if (core != null)
            {
                core.enabled = env > 0.01f;
                SetWavyLine(core, from, to, 0.2f * env, phase);
                float w = 0.55f * env * flicker;
                core.startWidth = w;
                core.endWidth = w;
            }
        }

        private static void SetWavyLine(LineRenderer lr, Vector3 from, Vector3 to, float amplitude, float phase)
        {
            // The vertex count is reset only when it differs, so it is not rewritten every frame.
            if (lr.positionCount != BeamPoints) lr.positionCount = BeamPoints;

            Vector3 along = to - from;
            Vector3 f = along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.forward;
            // An anchor of world up is used unless the beam is within about 18° of vertical, where
            // right is used so the cross product does not vanish.
            Vector3 anchor = Mathf.Abs(f.y) < 0.95f ? Vector3.up : Vector3.right;
            Vector3 b = Vector3.Cross(f, anchor).normalized;
            Vector3 c = Vector3.Cross(f, b);
            float time = Time.time;

            for (int i = 0; i < BeamPoints; i++)
            {
                float u = i / (float)(BeamPoints - 1);
                // Offsets taper by sin(πu), so both ends stay exactly on the emitter and aim while
                // the middle wriggles with two differently timed waves.
                float taper = Mathf.Sin(u * Mathf.PI) * amplitude;
                Vector3 off = b * (Mathf.Sin(u * 9f + time * 23f + phase) * taper)
                            + c * (Mathf.Cos(u * 7f + time * 19f + phase) * taper * 0.7f);
                lr.SetPosition(i, from + along * u + off);
            }
        }

        /// <summary>
        /// Hides both beams and darkens the impact light; any missing part is skipped.
        /// </summary>
        private void HideBeams()
        {
            if (_parts == null) return;
            if (_parts.LeftBeam != null) _parts.LeftBeam.enabled = false;
            if (_parts.RightBeam != null) _parts.RightBeam.enabled = false;
            if (_parts.LeftBeamCore != null) _parts.LeftBeamCore.enabled = false;
            if (_parts.RightBeamCore != null) _parts.RightBeamCore.enabled = false;
            if (_parts.BeamImpactLight != null) _parts.BeamImpactLight.intensity = 0f;
        }

        // --------------------------------------------------- impact & player damage

        private void ImpactEffects(Vector3 aim, Vector3 normal, float env, float dt)
        {
            // Weak ends of the envelope, below 0.2, leave no impact effects.
            if (env < 0.2f) return;

            MovieFX.OnHeatRayImpact(aim, normal, env, dt);
            // The counter-attack code is told about every impact point.
            MilitaryCounterAttack.OnHeatRayAt(aim);

            // Scorches are laid at least 1.7 m apart along the sweep, each 2.6 to 4.2 m in radius.
            if (!_hasScorchPoint || Vector3.Distance(_lastScorchPoint, aim) > 1.7f)
            {
                _hasScorchPoint = true;
                _lastScorchPoint = aim;
                SpawnScorch(aim, normal, Random.Range(2.6f, 4.2f));
            }

            // Sparks every 0.08 s, small explosions every 0.35 to 0.6 s, and prop pushes every
            // 0.15 s, each on its own timer.
            _impactSparkTimer -= dt;
            if (_impactSparkTimer <= 0f)
            {
                _impactSparkTimer = 0.08f;
                ExplosionVFX.SpawnImpactSparks(aim, Vector3.up, false, 6);
            }

            _impactBoomTimer -= dt;
            if (_impactBoomTimer <= 0f)
            {
                _impactBoomTimer = Random.Range(0.35f, 0.6f);
                Vector3 jitter = new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f));
                ExplosionVFX.SpawnAt(aim + jitter, Random.Range(4f, 7f), aim.y);
            }

            _impactPushTimer -= dt;
            if (_impactPushTimer <= 0f)
            {
                _impactPushTimer = 0.15f;
                // puppets leave the physics push to the host
                if (!IsPuppet) PushPropsNear(aim, 9f);
            }
        }

        /// <summary>
        /// Each non-kinematic, unprotected body within the radius gets an impulse of six times its
        /// mass clamped to 1..200, from 6 up to 1200, with an upward modifier of 1.5. Unity's
        /// explosion force weakens with distance from the centre.
        /// </summary>
        private void PushPropsNear(Vector3 center, float radius)
        {
            try
            {
                Collider[] cols = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore)
                                  ?? NoColliders;
                for (int k = 0; k < cols.Length; k++)
                {
                    Collider col = cols[k];
                    if (col == null) continue;
                    Rigidbody rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || IsProtectedBody(rb)) continue;
                    float scale = Mathf.Clamp(rb.mass, 1f, 200f);
                    rb.AddExplosionForce(scale * 6f, center, radius, 1.5f, ForceMode.Impulse);
                }
            }
            catch (System.Exception e)
            {
                if (Verbose) MelonLogger.Warning("[TripodController] PushPropsNear: " + e.Message);
            }
        }

        private void DamagePlayerInBeam(Vector3 aim, float env, float dt)
        {
            // Only the local player is checked, and only while the envelope is at least 0.3.
            if (env < 0.3f) return;
            if (!ExplosionVFX.TryGetPlayerHead(out Vector3 head)) return;
            if (Flat(head, aim) > BeamPlayerRadius) return;

            // The amount builds with time in the beam and is sent in chunks of at least 6: at 30
            // per second that is one call every 0.2 s. A remainder under 6 waits for the next
            // contact and is cleared at the start of the next shot.
            _playerDamageAccum += Main.HeatRayDamagePerSec * dt;
            if (_playerDamageAccum >= 6f)
            {
                TripodPlayerBridge.TryDamage(_playerDamageAccum);
                _playerDamageAccum = 0f;
            }

            // While the player is in the beam, controllers pulse every 0.2 s.
            _playerPulseTimer -= dt;
            if (_playerPulseTimer <= 0f)
            {
                _playerPulseTimer = 0.2f;
                ExplosionVFX.PulseControllers(0.7f, 0.15f);
            }
        }

        /// <summary>
        /// Hides beams, stops the beam sound, and returns to walking with a 5 to 9 s cooldown; a
        /// crippled Tripod's cooldown is stretched by 1.8, to 9 to 16.2 s.
        /// </summary>
        private void EndAttack()
        {
            HideBeams();
            if (_parts.BeamAudio != null) _parts.BeamAudio.Stop();
            _chargeGlow = 0f;
            _state = AIState.Walking;
            _attackCooldown = Random.Range(AttackCooldownMin, AttackCooldownMax);
            _attackingVehicle = false;
            if (_crippled) _attackCooldown *= 1.8f; // crippled Tripods fire less often
        }

        private void AbortAttack()
        {
            // Only cuts a running attack short; the charge hiss is stopped here because EndAttack
            // does not stop it.
            if (_state != AIState.Attacking) return;
            if (_parts.ChargeAudio != null) _parts.ChargeAudio.Stop();
            EndAttack();
        }

        // --------------------------------------------------------------- scorches

        private static void SpawnScorch(Vector3 point, Vector3 normal, float radius)
        {
            try
            {
                // The shared mesh and material are built on first use. Render queue 2895 draws
                // after opaque geometry and before the transparent queue.
                if (_scorchMesh == null) _scorchMesh = BuildScorchMesh();
                if (_scorchMat == null)
                {
                    _scorchMat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Scorch");
                    _scorchMat.renderQueue = 2895;
                }
                while (Scorches.Count >= MaxScorches) RemoveScorch(0);

                // When the pool is full, the oldest marks at the front of the list go first.
                GameObject mark = new GameObject("TripodScorch");
                Vector3 n = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
                // Raised 0.12 m along the normal so the decal does not flicker against the
                // surface, then given a random spin about the normal.
                mark.transform.position = point + n * 0.12f;
                mark.transform.rotation = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // Scaled only across the surface; the mesh is flat, so the y scale has no visual
                // effect.
                mark.transform.localScale = new Vector3(radius, 1f, radius);
                mark.AddComponent<MeshFilter>().sharedMesh = _scorchMesh;
                MeshRenderer mr = mark.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _scorchMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                var m = new ScorchMark();
                m.Go = mark;
                m.Born = Time.time;
                m.Radius = radius;
                Scorches.Add(m);
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("[TripodController] SpawnScorch failed: " + e.Message);
            }
        }

        private static Mesh BuildScorchMesh()
        {
            // black core, dark glazed ring, hot melted rim
            const int ring = 20;
            // One centre vertex, an inner ring at 0.6 and an outer ring at 1.0, each with 20
            // vertices and up to ±16 % wobble: 41 vertices in all.
            var verts = new Vector3[1 + ring * 2];
            var colors = new Color32[verts.Length];
            var uvs = new Vector2[verts.Length];
            Color32 core = new Color32(9, 7, 6, 255), glaze = new Color32(22, 16, 12, 255), melt = new Color32(105, 36, 10, 255);

            verts[0] = Vector3.zero;
            colors[0] = core;
            for (int i = 0; i < ring; i++)
            {
                float ang = Mathf.PI * 2f * i / ring;
                float wobble = 1f + 0.1f * Mathf.Sin(ang * 3f) + 0.06f * Mathf.Sin(ang * 7f + 1f);
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                verts[1 + i] = new Vector3(cs * 0.6f * wobble, 0f, sn * 0.6f * wobble);
                colors[1 + i] = glaze;
                verts[1 + ring + i] = new Vector3(cs * 1f * wobble, 0f, sn * 1f * wobble);
                colors[1 + ring + i] = melt;
            }

            // 60 triangles: a 20-triangle fan from the centre to the inner ring, plus two
            // triangles per segment joining the inner and outer rings.
            int[] tris = new int[60 * 3];
            int t = 0;
            for (int i = 0; i < ring; i++)
            {
                int a = 1 + i, b = 1 + (i + 1) % ring, wa = 1 + ring + i, wb = 1 + ring + (i + 1) % ring;
                tris[t++] = 0; tris[t++] = b; tris[t++] = a;
                tris[t++] = a; tris[t++] = b; tris[t++] = wa;
                tris[t++] = b; tris[t++] = wb; tris[t++] = wa;
            }

            var m = new Mesh();
            m.name = "TripodScorchMesh";
            m.vertices = verts;
            m.colors32 = colors;
            // UVs are all zero; colour comes only from the vertex colours.
            m.uv = uvs;
            m.triangles = tris;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Takes the mark out of the list first, then destroys its GameObject if it still exists.
        /// </summary>
        private static void RemoveScorch(int index)
        {
            ScorchMark m = Scorches[index];
            Scorches.RemoveAt(index);
            if (m != null && m.Go != null) Object.Destroy(m.Go);
        }

        private static int _scorchTickFrame = -1;

        /// <summary>Scorches shrink away after a while; every tripod calls this, only the first one in a frame works.</summary>
        private static void TickScorches()
        {
            // The scorch list is shared, so only the first Tripod to call this in a frame ages it.
            int frame = Time.frameCount;
            if (frame == _scorchTickFrame) return;
            _scorchTickFrame = frame;

            // Walks backwards so removals do not skip entries; entries whose GameObject is already
            // gone are dropped.
            for (int i = Scorches.Count - 1; i >= 0; i--)
            {
                ScorchMark m = Scorches[i];
                if (m == null || m.Go == null) { Scorches.RemoveAt(i); continue; }
                float age = Time.time - m.Born;
                if (age < ScorchLife) continue;
                // After ScorchLife, the mark shrinks linearly: at 52.5 s the scale is 1 - 2.5 / 5
                // = 0.5, and at 55 s it is removed.
                float shrink = 1f - (age - ScorchLife) / ScorchShrink;
                if (shrink <= 0f) RemoveScorch(i);
                else m.Go.transform.localScale = new Vector3(m.Radius * shrink, 1f, m.Radius * shrink);
            }
        }

        /// <summary>Removes every scorch mark.</summary>
        public static void ClearScorches()
        {
            // Walks backwards through the list, destroying every mark.
            for (int i = Scorches.Count - 1; i >= 0; i--) RemoveScorch(i);
        }

        // ------------------------------------------------------------ tractor

        private void UpdateTractor(float dt)
        {
            // free bodies the beam has let go of
            for (int i = _releasedBodies.Count - 1; i >= 0; i--)
            {
                // A released body stays in the ignore list for 2 s after release, or until it is
                // destroyed, and is then handed back to TripodHitbox.
                if (Time.time >= _releasedUntil[i] || _releasedBodies[i] == null)
                {
                    TripodHitbox.UnignoreBody(_releasedBodies[i]);
                    _releasedBodies.RemoveAt(i);
                    _releasedUntil.RemoveAt(i);
                }
            }

            // Emerging or dying Tripods drop whatever they hold and do not search.
            if (_state == AIState.Dying || _state == AIState.Emerging)
            {
                if (_tractorBody != null) ReleaseTractor(false);
                return;
            }

            // While a body is held, the search cooldown does not run.
            if (_tractorBody != null)
            {
                HoldTractor(dt);
                return;
            }

            _tractorCooldown -= dt;
            bool firing = _state == AIState.Attacking && _phase == AttackPhase.Fire;
            // A search happens only when the cooldown is up, the Tripod is not stumbling, and the
            // heat ray is not firing.
            if (_tractorCooldown <= 0f && !_stumbling && !firing)
            {
                TryStartTractor();
            }
        }

        /// <summary>
        /// With no tractor origin or beam, searching waits 30 s. Otherwise it looks within
        /// TractorSearchRadius of the root for non-kinematic, unprotected bodies of 0.5 kg up to
        /// TractorMaxMass, and takes the one whose centre of mass is nearest the emitter. If none
        /// is found it retries in 4 s, and after an error in 6 s.
        /// </summary>
        private void TryStartTractor()
        {
            try
            {
                if (_parts.TractorOrigin == null || _parts.TractorBeam == null)
                {
                    _tractorCooldown = 30f;
                    return;
                }

                Collider[] cols = Physics.OverlapSphere(_parts.Root.position, TractorSearchRadius,
                    ~0, QueryTriggerInteraction.Ignore) ?? NoColliders;
                Rigidbody best = null;
                float bestSqr = float.MaxValue;
                Vector3 from = _parts.TractorOrigin.position;

                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null) continue;
                    Rigidbody rb = c.attachedRigidbody;
                    if (rb == null || rb.isKinematic) continue;
                    if (rb.mass >= TractorMaxMass || rb.mass < 0.5f) continue;
                    if (IsProtectedBody(rb)) continue;

                    float sqr = (rb.worldCenterOfMass - from).sqrMagnitude;
                    if (sqr < bestSqr) { bestSqr = sqr; best = rb; }
                }

                if (best == null)
                {
                    _tractorCooldown = 4f;
                    return;
                }

                _tractorBody = best;
                _tractorTimer = 0f;
                // The held body is registered with TripodHitbox.IgnoreBody until 2 s after
                // release.
                TripodHitbox.IgnoreBody(best);
                PlayOneShot(_parts.ChargeAudio, _clipHiss, 0.7f, 1.2f);
                if (Verbose) MelonLogger.Msg("[TripodController] Tractor beam locked on " + best.name + " (" + best.mass.ToString("F0") + " kg)");
            }
            catch (System.Exception e)
            {
                _tractorCooldown = 6f;
                if (Verbose) MelonLogger.Warning("[TripodController] TryStartTractor: " + e.Message);
            }
        }

        /// <summary>
        /// Steers the body towards the emitter at min(26, 6 + dist / 2): 21 m/s at 30 m away and
        /// the full 26 from 40 m up. Velocity is blended at rate 4, spin at rate 2 towards a fixed
        /// tumble. The body is let go when it comes within 7 m of the emitter or when the hold time
        /// runs out.
        /// </summary>
        private void HoldTractor(float dt)
        {
            Rigidbody rb = _tractorBody;
            if (rb == null || _parts.TractorOrigin == null) { ReleaseTractor(false); return; }

            _tractorTimer += dt;
            Vector3 emitter = _parts.TractorOrigin.position;
            Vector3 com = rb.worldCenterOfMass;
            Vector3 toEmitter = emitter - com;
            float dist = toEmitter.magnitude;

            // release when it arrives at the emitter (then it is thrown aside) or the beam times out
            if (dist < 7f || _tractorTimer > TractorHoldSeconds) { ReleaseTractor(true); return; }

            // Velocity is blended rather than set, so the pull builds up instead of yanking the
            // body.
            Vector3 goal = (toEmitter / dist) * Mathf.Min(TractorPullSpeed, 6f + dist * 0.5f);
            rb.velocity = Vector3.Lerp(rb.velocity, goal, 1f - Mathf.Exp(-4f * dt));
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, new Vector3(1.2f, 2.4f, 0.8f), 1f - Mathf.Exp(-2f * dt));

            // The beam is drawn from the emitter to the body's centre of mass, with its width
            // pulsing between 4 and 5 m.
            LineRenderer lr = _parts.TractorBeam;
            lr.enabled = true;
            lr.SetPosition(0, emitter);
            lr.SetPosition(1, com);
            float width = 5f * (0.8f + 0.2f * Mathf.Sin(Time.time * 18f));
            lr.startWidth = width;
            lr.endWidth = width * 0.6f;
        }

        /// <summary>
        /// Every release, even of a destroyed body, restarts the cooldown at 10 to 18 s and hides
        /// the beam. A flung body gets 14 m/s in a random horizontal direction plus 6 m/s up. Any
        /// body is kept ignored for a further 2 s.
        /// </summary>
        private void ReleaseTractor(bool fling)
        {
            Rigidbody rb = _tractorBody;
            _tractorBody = null;
            _tractorTimer = 0f;
            _tractorCooldown = Random.Range(10f, 18f);
            if (_parts != null && _parts.TractorBeam != null) _parts.TractorBeam.enabled = false;
            if (rb == null) return;

            if (fling)
            {
                Vector3 dir = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                rb.velocity = dir * 14f + Vector3.up * 6f;
                ExplosionVFX.SpawnImpactSparks(rb.worldCenterOfMass, Vector3.up, false, 10);
            }
            _releasedBodies.Add(rb);
            _releasedUntil.Add(Time.time + 2f);
        }

        /// <summary>The beam never grabs the Tripod's own parts, the player's rig, or military units.</summary>
        private static bool IsProtectedBody(Rigidbody rb)
        {
            // A null body counts as protected. Otherwise the root name is searched,
            // case-insensitively, for the four substrings; any match excludes the body from both
            // the tractor and the heat-ray push.
            if (rb == null) return true;
            string n = rb.transform.root.name;
            if (n.IndexOf("Tripod", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("RigManager", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("PhysicsRig", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("Military", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // --------------------------------------------------------------- stumble

        private void UpdateStumble(float dt)
        {
            // When the stumble ends, one last shake is sent out.
            if (!_stumbling) return;
            _stumbleT += dt;
            if (_stumbleT >= StumbleSeconds)
            {
                _stumbling = false;
                _stumbleT = 0f;
                ExplosionVFX.ShakeFromDistance(GroundPosition, 450f, 0.7f, 0.4f);
            }
        }

        /// <summary>
        /// A 0..1 envelope over the stumble: in by 18 % (0.576 s), held, then out from 55 % to the
        /// end; at 30 % it is 1. It drives the 28 m body drop, the foot splay and a 14° hood nod.
        /// </summary>
        private float StumbleAmount()
        {
            if (!_stumbling) return 0f;
            float u = _stumbleT / StumbleSeconds;
            float down = Sst(0f, 0.18f, u);
            float up = Sst(0.55f, 1f, u);
            return down * (1f - up);
        }

        // ---------------------------------------------------------------- shield

        private void DrainShield(float amount)
        {
            // Any drain restarts the 5 s regeneration wait. Emptying the shield breaks it for
            // ShieldDownSeconds, after which UpdateShield brings it back at 30 %, 360 with the
            // defaults.
            _shieldEnergy -= amount;
            _shieldRegenWait = ShieldRegenDelay;
            if (_shieldEnergy <= 0f)
            {
                _shieldEnergy = 0f;
                _shieldDownTimer = ShieldDownSeconds;
                _shieldBreakFlash = 0.35f;
                PlayOneShot(_parts.HornAudio, _clipHiss, 1f, 0.6f);
                GetShieldEllipsoid(out Vector3 c, out Vector3 r);
                BattleFX.ShieldBreak(c, r, Color.Lerp(ShieldWarn, Color.white, 0.4f));
                ExplosionVFX.ShakeFromDistance(_parts.HoodPivot.position, 300f, 0.5f, 0.3f);
                if (Verbose) MelonLogger.Msg("[TripodController] Shield broken.");
            }
        }

        private void UpdateShield(float dt)
        {
            // All shield timing runs here, and only when the parts include the shield mesh and the
            // shield line array.
            if (_parts.EnergyShield == null || _shieldLines == null) return;

            if (_shieldDownTimer > 0f)
            {
                _shieldDownTimer -= dt;
                if (_shieldDownTimer <= 0f)
                {
                    // the shield comes back weak
                    _shieldDownTimer = 0f;
                    // A shield that comes back from a break is weak: at 55 per second it takes
                    // about 15.3 s to refill from 360 to 1200.
                    _shieldEnergy = ShieldCapacity * 0.3f;
                    _shieldPop = 0f;
                }
            }
            else if (_shieldEnabled && _shieldEnergy < ShieldCapacity)
            {
                // Regeneration waits until no hit has drained the shield for ShieldRegenDelay
                // seconds.
                _shieldRegenWait -= dt;
                if (_shieldRegenWait <= 0f)
                    _shieldEnergy = Mathf.Min(ShieldCapacity, _shieldEnergy + ShieldRegenPerSecond * dt);
            }

            if (_shieldBreakFlash > 0f) _shieldBreakFlash -= dt;
            _rippleAge += dt;

            // the authored shield mesh stays hidden; hits show as ripples
            if (_shieldVisible || _parts.EnergyShield.activeSelf)
            {
                // The authored shield object is kept switched off.
                _shieldVisible = false;
                _parts.EnergyShield.SetActive(false);
            }
        }

        // ------------------------------------------------------------------ hood

        private void UpdateHood(float dt)
        {
            // Without a hood pivot, neither hood aim nor nod is applied.
            if (_parts.HoodPivot == null) return;

            Vector3 look = _lookPoint;
            // While firing, the hood follows the beam's moving ground point rather than the
            // target.
            if (_state == AIState.Attacking && _phase == AttackPhase.Fire) look = _beamAim;

            Vector3 to = look - _parts.HoodPivot.position;
            float flat = Mathf.Sqrt(to.x * to.x + to.z * to.z);
            float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float yaw = Mathf.DeltaAngle(_yaw, bearing);
            // The hood may turn 18° from the body while walking and 40° while attacking.
            float limit = _state == AIState.Attacking ? 40f : 18f;

            // pausing on patrol: the hood sweeps from side to side
            if (_state == AIState.Walking && _alert == TripodAlert.Patrolling && _scanning)
            {
                // Pausing on patrol overrides the aim with a ±60° sweep with a period of about 7
                // s; dying and emerging lock the yaw at 0.
                limit = 65f;
                yaw = 60f * Mathf.Sin(Time.time * 0.9f);
            }
            if (_state == AIState.Dying || _state == AIState.Emerging) limit = 0f;

            yaw = Mathf.Clamp(yaw, -limit, limit);
            // The hood turns towards the clamped yaw at 50° per second, so a target can move
            // faster than the hood follows.
            _hoodYaw = Mathf.MoveTowards(_hoodYaw, yaw, 50f * dt);

            // The angle down to the target is clamped to -6..16° and scaled by 0.6, giving
            // -3.6..9.6°; the flat distance is kept at least 1 m so a point overhead gives a
            // finite angle.
            float pitch = Mathf.Clamp(Mathf.Atan2(-to.y, Mathf.Max(1f, flat)) * Mathf.Rad2Deg, -6f, 16f) * 0.6f;
            if (_state == AIState.Dying || _state == AIState.Emerging) pitch = 0f;
            _hoodPitch = Mathf.Lerp(_hoodPitch, pitch, 1f - Mathf.Exp(-3f * dt));

            // A walking nod of up to 3.2° scales with speed; the idle sway is ±0.8°; the emergence
            // shake fades as emergence nears its end.
            float walkNod = Mathf.Clamp01(_currentSpeed / WalkSpeed) * (2f + 1.2f * Mathf.Sin(_bobPhase * 2f));
            float sway = Mathf.Sin(Time.time * 0.6f) * 0.8f;
            float stumbleNod = 14f * StumbleAmount();
            float emergeShake = _state == AIState.Emerging
                ? 3f * Mathf.Sin(Time.time * 4f) * (1f - Mathf.Clamp01(_emergeT / EmergeSeconds))
                : 0f;

            // The whole hood pose is summed in one rotation. While dying, ApplyBody replaces it
            // afterwards with the fall pose.
            _parts.HoodPivot.localRotation = Quaternion.Euler(
                _hoodPitch + walkNod + stumbleNod + _emergePitch + CrippledPitch(),
                _hoodYaw + _emergeLookYaw,
                sway + emergeShake + CrippledRoll());
        }

        // ------------------------------------------------------------------ eye / face

        private void UpdateEye(float dt)
        {
            // A flash fades out in 0.4 s.
            if (_eyeFlash > 0f) _eyeFlash = Mathf.Max(0f, _eyeFlash - dt * 2.5f);

            // While dying, the eye fades out over the 6 s after the crash, 7.8 to 13.8 s with the
            // defaults.
            float power = _state == AIState.Dying ? 1f - Sst(DyingSeconds, DyingSeconds + 6f, _dyingT) : 1f;
            power *= _eyePower;
            // A crippled Tripod's eye drops to a quarter for noise-driven stretches, about 30 % of
            // the time.
            if (_crippled && _state != AIState.Dying && Mathf.PerlinNoise(Time.time * 6f, 4.1f) < 0.3f) power *= 0.25f;

            // Below 35 % health the eye flickers between about 0.5 and 1.0.
            float flicker = HealthFraction < 0.35f
                ? 0.75f + 0.25f * Mathf.Sin(Time.time * 31f) * Mathf.Sin(Time.time * 7f)
                : 1f;
            if (_state == AIState.Dying && Mathf.PerlinNoise(Time.time * 9f, 0.3f) < 0.35f) flicker *= 0.15f;

            // Spot light intensity: 7 at rest, plus up to 4 from the charge and 9 from a flash,
            // all scaled by power and flicker.
            if (_parts.EyeSpot != null)
                _parts.EyeSpot.intensity = (7f + _chargeGlow * 4f + _eyeFlash * 9f) * power * flicker;

            if (_eyeMat != null)
            {
                // The lens turns white with a flash, or up to 60 % towards white with a full
                // charge.
                Color eye = Color.Lerp(new Color(0.8f, 0.77f, 0.66f), Color.white, Mathf.Max(_eyeFlash, _chargeGlow * 0.6f));
                _eyeMat.color = eye * power;
            }

            float firing = _state == AIState.Attacking && _phase == AttackPhase.Fire ? 1f : 0f;
            float heat = Mathf.Max(_chargeGlow, firing);
            float pulse = 0.25f + 0.1f * Mathf.Sin(Time.time * 2f);
            Color idle = new Color(0.1f, 0.3f, 0.4f);
            Color hot = new Color(0.55f, 1f, 1f);
            // The idle cheek colour pulses at 0.6 to 1.4 times its base, blending to the hot
            // colour as the charge builds and staying hot during the whole Fire phase.
            Color cheek = Color.Lerp(idle * (pulse / 0.25f), hot, heat) * power;
            if (_cheekLMat != null) _cheekLMat.color = cheek;
            if (_cheekRMat != null) _cheekRMat.color = cheek;

            UpdateFaceVisibility();
        }

        /// <summary>Hides the face when it points away from the player, and hood lights that face away from them.</summary>
        private void UpdateFaceVisibility()
        {
            // The face is hidden when the player's head is more than about 78° off the eye
            // socket's forward (dot product 0.2); with no player head it stays visible.
            if (_parts.MainEyeSocket == null) return;

            bool faceVisible = true;
            if (ExplosionVFX.TryGetPlayerHead(out Vector3 head))
            {
                Vector3 toHead = head - _parts.MainEyeSocket.position;
                if (toHead.sqrMagnitude > 0.01f)
                    faceVisible = Vector3.Dot(_parts.MainEyeSocket.forward, toHead.normalized) > 0.2f;
            }

            // Each renderer is only toggled when its state changes.
            if (_parts.EyeLens != null && _parts.EyeLens.enabled != faceVisible) _parts.EyeLens.enabled = faceVisible;
            if (_parts.LeftCheekRenderer != null && _parts.LeftCheekRenderer.enabled != faceVisible) _parts.LeftCheekRenderer.enabled = faceVisible;
            if (_parts.RightCheekRenderer != null && _parts.RightCheekRenderer.enabled != faceVisible) _parts.RightCheekRenderer.enabled = faceVisible;

            if (_parts.HoodLights.Count > 0 && _parts.HoodPivot != null)
            {
                // Each hood light renderer is on only when the Tripod is alive, the eye is above
                // half power, and the light's hood-space normal faces the viewer. Without a viewer
                // the lights keep their current state.
                if (!ExplosionVFX.TryGetPlayerHead(out Vector3 viewer)) return;
                bool alive = _state != AIState.Dying;
                for (int i = 0; i < _parts.HoodLights.Count; i++)
                {
                    HoodLight light = _parts.HoodLights[i];
                    if (light.R == null) continue;
                    Transform lt = light.R.transform;
                    Vector3 n = _parts.HoodPivot.TransformDirection(light.LocalNormal);
                    bool on = alive && _eyePower > 0.5f && Vector3.Dot(n, viewer - lt.position) > 0f;
                    if (light.R.enabled != on) light.R.enabled = on;
                }
            }
        }

        // ------------------------------------------------------------- crippled

        /// <summary>True once the Tripod has been crippled.</summary>
        public bool Crippled => _crippled;

        /// <summary>
        /// A blast kill ignores the shield and the damage floor; the floor stays cleared
        /// afterwards.
        /// </summary>
        public void KillByBlast(Vector3 blastPos)
        {
            if (_state == AIState.Dying) return;
            // fall away from the blast
            Vector3 away = new Vector3(_pos.x - blastPos.x, 0f, _pos.z - blastPos.z);
            // The body falls away from the blast, or forward if the blast is within 1 m of its
            // centre.
            _forcedFallDir = away.sqrMagnitude > 1f ? away.normalized : Forward;
            _hasForcedFall = true;
            // a blast kill ignores the damage floor
            DamageFloorFraction = 0f;
            // An emerging Tripod is snapped upright first, so the collapse plays from the standing
            // pose.
            if (_state == AIState.Emerging)
            {
                _state = AIState.Walking;
                _rootY = GroundY;
                _eyePower = 1f;
            }
            Health = 0f;
            BeginDying();
        }

        /// <summary>
        /// Crippling is one-way; the first lurch comes 2.5 to 4 s later.
        /// </summary>
        public void SetCrippled()
        {
            if (_crippled || _state == AIState.Dying) return;
            _crippled = true;
            _lurchTimer = Random.Range(2.5f, 4f);
            PlayOneShot(_parts.HornAudio, _clipHorn, 0.8f, 0.5f);
            MelonLogger.Msg("[TripodController] The Tripod is badly damaged and staggering.");
        }

        /// <summary>
        /// The lurch clock counts up to 99 and stops there, so 99 means no lurch in progress. A new
        /// lurch starts only once the timer is up and the previous lurch has run its full 2.2 s;
        /// the next one is then due 5 to 9 s later.
        /// </summary>
        private void UpdateCrippled(float dt)
        {
            if (_lurchT < 99f) _lurchT += dt;
            _lurchTimer -= dt;
            if (_lurchTimer <= 0f && _lurchT >= 2.2f)
            {
                _lurchTimer = Random.Range(5f, 9f);
                _lurchT = 0f;
                // Random.Range with integers leaves out the upper bound, so the leg is 0, 1 or 2.
                _lurchLeg = Random.Range(0, 3);
                PlayOneShot(_parts.StepAudio, _clipCreak, 1f, Random.Range(0.4f, 0.55f));
                ExplosionVFX.ShakeFromDistance(GroundPosition, 500f, 0.6f, 0.4f);
                if (_parts.HoodPivot != null)
                    ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 14);
                BurstDust(_footPos[_lurchLeg], 24);
            }

            _smokeT -= dt;
            if (_smokeT <= 0f && _parts.HoodPivot != null)
            {
                // Black smoke rises every 0.12 s from near the top of the hood, across the middle
                // 40 % of its width.
                _smokeT = 0.12f;
                Bounds b = _parts.HoodBounds;
                Vector3 local = new Vector3(Random.Range(-0.2f, 0.2f) * b.size.x, b.max.y * 0.8f, b.center.z);
                BattleFX.BlackSmoke(_parts.HoodPivot.TransformPoint(local), 1.3f);
            }

            _cripSparkT -= dt;
            if (_cripSparkT <= 0f && _parts.HoodPivot != null)
            {
                // Extra sparks come every 0.8 to 2.2 s.
                _cripSparkT = Random.Range(0.8f, 2.2f);
                ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 8);
            }
        }

        // 0..1 strength of the current lurch
        private float LurchAmount()
        {
            // The lurch strength ramps to 1 over 0.45 s, holds until 1.1 s, and eases back to 0 at
            // 2.2 s.
            float p = _lurchT;
            if (p >= 2.2f) return 0f;
            if (p < 0.45f) return Sst(0f, 0.45f, p);
            if (p < 1.1f) return 1f;
            return 1f - Sst(1.1f, 2.2f, p);
        }

        private float CrippledDrop()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            // A crippled body sags 3 m with a ±0.8 m bob, and up to 7 m more during a lurch.
            return 3f + 7f * LurchAmount() + 0.8f * Mathf.Sin(Time.time * 1.9f);
        }

        private float CrippledPitch()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            // The hood pitches 2 to 10° at rest, plus 16° at the height of a lurch.
            return 6f + 4f * Mathf.Sin(Time.time * 0.8f) + 16f * LurchAmount();
        }

        private float CrippledRoll()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            // A lurch on leg 1 rolls the hood one way; legs 0 and 2 roll it the other.
            float dir = _lurchLeg == 1 ? -1f : 1f;
            return 7f * Mathf.Sin(Time.time * 0.55f) + 12f * LurchAmount() * dir;
        }

        // -------------------------------------------------------------- damage fx

        private void UpdateDamageFx(float dt)
        {
            // Nothing appears above 65 % health. Below it, sparks come every 1 to 2.4 s; below 35
            // %, small explosions every 2 to 4 s.
            if (_state == AIState.Dying || _state == AIState.Emerging) return;
            float frac = HealthFraction;
            if (frac >= 0.65f) return;

            _damageFxTimer -= dt;
            if (_damageFxTimer > 0f) return;

            Vector3 p = RandomHoodPoint();
            if (frac < 0.35f)
            {
                _damageFxTimer = Random.Range(2f, 4f);
                ExplosionVFX.SpawnAt(p, Random.Range(3f, 5f), float.NaN);
            }
            else
            {
                _damageFxTimer = Random.Range(1f, 2.4f);
                ExplosionVFX.SpawnImpactSparks(p, Vector3.up, false, 8);
            }
        }

        private Vector3 RandomHoodPoint()
        {
            // A random point within 85 % of the hood box on each axis, taken in hood space and
            // turned into world space, so it follows the hood's tilt.
            Bounds b = _parts.HoodBounds;
            Vector3 local = new Vector3(
                Random.Range(-1f, 1f),
                Random.Range(-1f, 1f),
                Random.Range(-1f, 1f));
            Vector3 p = b.center + Vector3.Scale(local, b.extents) * 0.85f;
            return _parts.HoodPivot.TransformPoint(p);
        }

        // --------------------------------------------------------------- dying

        private void BeginDying()
        {
            // Repeat calls are ignored. Every attack, stumble, glow, beam, sound and tractor hold
            // is shut down so the collapse starts from a clean state.
            if (_state == AIState.Dying) return;
            _state = AIState.Dying;
            _dyingT = 0f;
            _dyingBoomTimer = 0.4f;
            _stumbling = false;
            _chargeGlow = 0f;
            _impactDone = _buckleADone = _buckleBDone = false;
            _wreckAge = 0f;
            HideBeams();
            if (_parts.BeamAudio != null) _parts.BeamAudio.Stop();
            if (_parts.ChargeAudio != null) _parts.ChargeAudio.Stop();
            if (_parts.AmbienceAudio != null) _parts.AmbienceAudio.Stop();

            ReleaseTractor(false);
            // Feet caught mid-swing are dropped straight onto the ground, so the collapse starts
            // with every foot planted.
            for (int i = 0; i < 3; i++)
            {
                if (_stepping[i]) _footPos[i] = new Vector3(_footPos[i].x, GroundHeightAt(_footPos[i]), _footPos[i].z);
                _stepping[i] = false;
            }

            // two legs give way, one after the other
            _legA = Random.Range(0, 3);
            _legB = (_legA + (Random.value < 0.5f ? 1 : 2)) % 3;
            _legC = 3 - _legA - _legB;

            Vector3 offA = new Vector3(_footPos[_legA].x - _pos.x, 0f, _footPos[_legA].z - _pos.z);
            Vector3 offB = new Vector3(_footPos[_legB].x - _pos.x, 0f, _footPos[_legB].z - _pos.z);
            // The fall direction points 70 % towards the first buckling foot and 30 % towards the
            // second, so the body tips over the side whose legs give way. A forced direction
            // replaces it.
            Vector3 avg = offA.normalized * 0.7f + offB.normalized * 0.3f;
            _fallDir = avg.sqrMagnitude > 0.01f ? avg.normalized : Forward;
            if (_hasForcedFall) _fallDir = _forcedFallDir;

            // match the host's legs on puppet Tripods
            if (_netDeathSet)
            {
                // Puppets take the host's legs, so both ends play the same collapse.
                _legA = _netLegA;
                _legB = _netLegB;
                _legC = 3 - _legA - _legB;
            }

            // The host tells clients which legs buckle and where the body falls.
            if (!IsPuppet)
                NetSync.OnTripodDeath(this, _legA, _legB, _fallDir);

            _shieldBreakFlash = 0.3f;
            PlayOneShot(_parts.HornAudio, _clipHorn, 1f, 0.42f);
            PlayOneShot(_parts.StepAudio, _clipCreak, 1f, 0.5f);
            ExplosionVFX.PulseControllers(0.8f, 0.6f);
            MelonLogger.Msg("[TripodController] Tripod destroyed: it is collapsing.");
        }

        private void UpdateDying(float dt)
        {
            // The same timeline drives DeathPose and the leg lifts in ApplyBody.
            _dyingT += dt;
            _currentSpeed = 0f;

            float total = DyingSeconds;
            // With the defaults, the second leg buckles at 3.2 + 2.6 × 0.55 = 4.63 s and the crash
            // comes at 7.8 s.
            float buckleAEnd = DeathThroesSeconds + DeathBuckleSeconds * 0.55f;
            float impactAt = total;

            // Sparks, small blasts and creaks each run on their own random timer until the crash.
            if (_dyingT < total)
            {
                // sparks, explosions and creaks while it goes down
                _deathSparkT -= dt;
                if (_deathSparkT <= 0f)
                {
                    _deathSparkT = Random.Range(0.12f, 0.35f);
                    Vector3 sp = RandomHoodPoint();
                    ExplosionVFX.SpawnImpactSparks(sp, (sp - _parts.HoodPivot.position).normalized, false, 10);
                }
                _dyingBoomTimer -= dt;
                if (_dyingBoomTimer <= 0f)
                {
                    _dyingBoomTimer = Random.Range(0.9f, 1.8f);
                    ExplosionVFX.Spawn(RandomHoodPoint(), Random.Range(3.5f, 6f), float.NaN);
                }
                _deathCreakT -= dt;
                if (_deathCreakT <= 0f)
                {
                    _deathCreakT = Random.Range(0.5f, 1.1f);
                    PlayOneShot(_parts.StepAudio, _clipCreak, 0.9f, Random.Range(0.45f, 0.7f));
                }
            }

            // the first planted leg comes out of the ground
            if (!_buckleADone && _dyingT >= DeathThroesSeconds)
            {
                // The first leg tears loose as the throes end.
                _buckleADone = true;
                Vector3 bp = _footPos[_legA];
                BurstDust(bp, 30);
                MovieFX.GroundBurst(bp, 1.5f);
                PlayOneShot(_parts.StepAudio, _clipStep, 1f, 0.55f);
                ExplosionVFX.ShakeFromDistance(bp, 500f, 0.7f, 0.4f);
            }

            // the second soon after
            if (!_buckleBDone && _dyingT >= buckleAEnd)
            {
                // The second leg follows at 55 % of the buckle time.
                _buckleBDone = true;
                Vector3 bp = _footPos[_legB];
                BurstDust(bp, 30);
                MovieFX.GroundBurst(bp, 1.5f);
                PlayOneShot(_parts.StepAudio, _clipCreak, 1f, 0.4f);
                ExplosionVFX.ShakeFromDistance(bp, 500f, 0.7f, 0.4f);
            }

            // it hits the ground
            if (!_impactDone && _dyingT >= impactAt)
            {
                // The crash fires once, at the end of the dying time.
                _impactDone = true;
                CrashLanding();
            }

            // After the crash the wreck lies for WreckSeconds; then the GameObject is destroyed
            // and OnDestroy cleans up.
            if (_impactDone)
            {
                _wreckAge += dt;
                UpdateWreck(dt);
                if (_wreckAge >= WreckSeconds)
                    Destroy(gameObject);
            }
        }

        /// <summary>
        /// The moment the body hits the ground: dust, explosion, shake, fires at the hood and further along the
        /// fall, and the kill report.
        /// </summary>
        private void CrashLanding()
        {
            // The crash is centred under the hood, with a second impact 10 m further along the
            // fall, both dropped onto the terrain.
            Vector3 p = _parts.HoodPivot != null ? _parts.HoodPivot.position : GroundPosition;
            Vector3 g = new Vector3(p.x, GroundHeightAt(p), p.z);
            Vector3 d = g + _fallDir * 10f;
            d.y = GroundHeightAt(d);

            BurstDust(g, 70);
            BurstDust(d, 50);
            MovieFX.GroundBurst(g, 4f);
            MovieFX.GroundBurst(d, 3f);
            BattleFX.Explosion(g, 18f, false, g.y);
            ExplosionVFX.ShakeFromDistance(g, 1100f, 1f, 1.4f);
            ExplosionVFX.PulseControllers(1.0f, 0.9f);
            PlayOneShot(_parts.StepAudio, _clipStep, 1f, 0.35f);
            PlayOneShot(_parts.HornAudio, _clipCreak, 1f, 0.32f);

            // the machine is still on fire when it goes down
            MovieFX.StartFire(g, 90f, 1.6f);
            // Two fires start, the larger at the hood.
            MovieFX.StartFire(d, 70f, 1.2f);

            // The kill is reported at the crash, not at the killing blow, and only once.
            if (!_reportedKilled)
            {
                _reportedKilled = true;
                Main.OnTripodKilled(this);
            }

            MelonLogger.Msg("[TripodController] The Tripod has crashed to the ground.");
        }

        /// <summary>
        /// How many metres the body has sunk while dying. Returns 0 for a Tripod that is not dying.
        /// </summary>
        private float DyingDropAmount()
        {
            // Only the drop from the death pose is used here; the other three motions are applied
            // in ApplyBody.
            if (_state != AIState.Dying) return 0f;
            DeathPose(out float drop, out _, out _, out _);
            return drop;
        }

        /// <summary>
        /// Where the collapse currently is, as four motions layered on the body. <c>drop</c> sinks it,
        /// <c>slide</c> carries it along the fall direction, <c>tilt</c> tips it over about the axis across the
        /// fall and <c>roll</c> turns it about the fall direction.
        /// </summary>
        private void DeathPose(out float drop, out float slide, out float tilt, out float roll)
        {
            // Phases with the defaults: throes 0 to 3.2 s, buckles 3.2 to 5.8 s, topple 5.8 to 7.8
            // s, then the settle.
            float t = _dyingT;
            float legsEnd = DeathThroesSeconds;
            float buckleEnd = legsEnd + DeathBuckleSeconds;
            float fallEnd = DyingSeconds;

            Bounds b = _parts.HoodBounds;
            // How far the body falls to rest, less the hood's height: a hood with half-height 20
            // gives 63 - 18 = 45 m.
            float groundDrop = 63f - Mathf.Max(6f, b.extents.y * 0.9f);

            if (t < legsEnd)
            {
                // the body shudders as the legs give way underneath it
                float env = t / legsEnd;
                // At the end of the throes, drop reaches 1.5 m plus up to 0.8 m, meeting the 2.3 m
                // where the buckles start.
                drop = 1.5f * env + 0.8f * Mathf.Abs(Mathf.Sin(t * 3.1f)) * env;
                slide = 1.5f * Mathf.Sin(t * 1.7f) * env;
                tilt = 6f * env + 3f * Mathf.Sin(t * 2.3f) * env;
                roll = 7f * Mathf.Sin(t * 1.3f) * env;
                return;
            }

            if (t < buckleEnd)
            {
                // three discrete knee-buckles rather than a smooth slide
                float s = (t - legsEnd) / DeathBuckleSeconds;
                // Each third of the buckle uses the smootherstep 6x⁵ - 15x⁴ + 10x³, so the body
                // drops hard and then holds between buckles.
                const int steps = 3;
                float seg = Mathf.Floor(s * steps);
                float sf = s * steps - seg;
                // each buckle is a hard drop held for a beat before the next
                float u = (seg + sf * sf * sf * (sf * (sf * 6f - 15f) + 10f)) / steps;
                // Over the buckles the drop goes from 2.3 to 17 m, the slide from 0 to 4.8 m and
                // the tilt from 6 to 20°.
                drop = Mathf.Lerp(2.3f, 17f, u);
                slide = Mathf.Lerp(0f, DeathFallReach * 0.2f, u);
                tilt = Mathf.Lerp(6f, 20f, u) + 2f * Mathf.Sin(t * 9f) * (1f - s);
                // The roll sign depends only on the first leg: legs 0 and 1 give positive, leg 2
                // negative.
                roll = Mathf.Lerp(0f, 9f, u) * Mathf.Sign(Mathf.Sin(_legA * 2.1f + 0.5f));
                return;
            }

            if (t < fallEnd)
            {
                // the topple: it accelerates over rather than pivoting on the spot
                float s = (t - buckleEnd) / DeathFallSeconds;
                // A quadratic ease, so the topple speeds up into the ground: sink to groundDrop,
                // slide the full 24 m, tilt to 68°.
                float f = s * s;
                drop = Mathf.Lerp(17f, groundDrop, f);
                slide = Mathf.Lerp(DeathFallReach * 0.2f, DeathFallReach, f);
                tilt = Mathf.Lerp(20f, DeathTilt, f);
                roll = Mathf.Lerp(9f, 14f, f) * Mathf.Sign(Mathf.Sin(_legA * 2.1f + 0.5f));
                return;
            }

            // it has hit: a heavy settle with a small bounce
            float since = t - fallEnd;
            // The settle is a decaying sine at 14 rad/s with decay rate 4, close to zero within
            // about a second.
            float settle = Mathf.Exp(-since * 4f) * Mathf.Sin(since * 14f);
            drop = groundDrop - 2.2f * settle;
            slide = DeathFallReach;
            tilt = DeathTilt - 4f * settle;
            roll = 14f * Mathf.Sign(Mathf.Sin(_legA * 2.1f + 0.5f));
        }

        private void FinalBlast()
        {
            _finalBlastDone = true;
        }

        /// <summary>
        /// Sparks keep coming for the first 40 s of the wreck, and the arm appears 5 s in and is
        /// then animated by the time since it appeared.
        /// </summary>
        private void UpdateWreck(float dt)
        {
            _deathSparkT -= dt;
            if (_deathSparkT <= 0f && _wreckAge < 40f)
            {
                _deathSparkT = Random.Range(1.5f, 4f);
                ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 8);
            }

            if (DeathAlienArm && _alienArm == null && _wreckAge >= 5f && _parts.HoodPivot != null)
                _alienArm = TripodBuilder.BuildAlienArm(_parts);

            if (_alienArm != null)
                TripodBuilder.AnimateAlienArm(_alienArm, _wreckAge - 5f);
        }

        // --------------------------------------------------------------- putting it together

        /// <summary>
        /// Moves and turns the whole body in one place, so the machine's placement and its collapse are only
        /// ever written here. The dying hood is posed next, then every leg bow and pinned foot.
        /// </summary>
        private void ApplyBody()
        {
            // Every frame the height is rebuilt from _rootY and the offsets here, so nothing else
            // writes the root.
            Transform root = _parts.Root;
            if (root == null) return;

            // The walking bob dips up to 0.45 m at full speed.
            float bob = -0.45f * Mathf.Abs(Mathf.Sin(_bobPhase)) * Mathf.Clamp01(_currentSpeed / WalkSpeed);
            float stumble = StumbleAmount();
            // DyingDropAmount and CrippledDrop are 0 outside their states, so each offset only
            // applies when it should.
            float drop = _rootY + bob - StumbleDrop * stumble - DyingDropAmount() - CrippledDrop();
            root.position = new Vector3(_pos.x, drop, _pos.z);
            // The root only yaws; the fall tilt is put on the hood pivot below.
            root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // ---------- hood
            float lurchRoll = 0f, lurchPitch = 0f;
            // The death pose replaces the hood rotation from UpdateHood. The slide moves the root
            // along the fall; the tilt turns about the horizontal axis across the fall and the
            // roll about the fall direction, then the result is made relative to the root's
            // rotation.
            if (_state == AIState.Dying && _parts.HoodPivot != null)
            {
                DeathPose(out drop, out float slide, out lurchPitch, out lurchRoll);
                // sliding it along the ground carries the whole machine down that way
                root.position += _fallDir * slide;
                // the fall rotation in world space, then back into the parent's space
                Vector3 right = Vector3.Cross(Vector3.up, _fallDir);
                Quaternion wanted = Quaternion.AngleAxis(lurchPitch, right)
                                    * Quaternion.AngleAxis(lurchRoll, _fallDir)
                                    * Quaternion.Euler(0f, _yaw + _hoodYaw, 0f);
                _parts.HoodPivot.localRotation = Quaternion.Inverse(root.rotation) * wanted;
            }

            // ---------- legs
            float shuddering = 0f;
            // A stumble splays the feet outward by up to 9 m (28 × 0.32 ≈ 8.96 at full stumble).
            float splay = Mathf.Min(9f, StumbleDrop * 0.32f * stumble);

            // Every leg gets a foot position, a bow and a foot plate rotation each frame, whatever
            // the state.
            for (int i = 0; i < 3; i++)
            {
                Vector3 foot = _footPos[i];

                // Each leg's outward direction from its local setting, flattened to the ground,
                // with forward as the fallback.
                Vector3 outward = root.TransformDirection(_parts.Legs[i].OutwardLocal);
                outward.y = 0f;
                outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward;

                if (splay > 0f) foot += outward * splay;
                if (shuddering > 0f)
                {
                    Vector3 pinnedWorld = new Vector3(_pos.x, foot.y, _pos.z);
                    foot = Vector3.Lerp(foot, pinnedWorld, shuddering);
                }

                // ---------- feet: three absolute plates
                Quaternion plateRot = Quaternion.Euler(0f, _yaw, 0f);
                // The foot plates follow the body heading unless a swing, emergence or death tilts
                // them.
                Vector3 bowVec = Vector3.zero;

                Vector3 stepDir = Forward;
                if (_stepping[i])
                {
                    Vector3 travel = _stepTo[i] - _stepFrom[i];
                    travel.y = 0f;
                    if (travel.sqrMagnitude > 0.01f) stepDir = travel.normalized;
                    // amp peaks mid-swing: the toes dangle up to 28° about the horizontal axis
                    // across the travel, and the knee bows 7 m backward and 1.75 m up.
                    float amp = Mathf.Sin(Mathf.Clamp01(_stepT[i]) * Mathf.PI);
                    // the plate toes dangle while the foot is in the air
                    Vector3 outDir = Vector3.Cross(Vector3.up, stepDir);
                    plateRot = Quaternion.AngleAxis(ToeDangleDegrees * amp, outDir) * plateRot;
                    bowVec = -stepDir * (SwingBow * amp) + Vector3.up * (SwingBow * 0.25f * amp);
                }
                else if (_state == AIState.Walking || _state == AIState.Attacking)
                {
                    // Planted legs bow forward by up to 2.2 m in proportion to speed.
                    bowVec = Forward * (PlantedBow * Mathf.Clamp01(_currentSpeed / Mathf.Max(0.1f, WalkSpeed)));
                }

                // Emergence replaces any swing or planted bow with its own outward bow and toe
                // tilt.
                if (_state == AIState.Emerging)
                {
                    bowVec = outward * _emergeBow[i] + Vector3.up * (_emergeBow[i] * 0.3f);
                    if (_emergeToeTilt[i] > 0.1f)
                        plateRot = Quaternion.AngleAxis(-_emergeToeTilt[i], Vector3.Cross(Vector3.up, outward)) * plateRot;
                }

                // The first leg lifts over the first half of the buckles and the second from 55 %
                // of them to halfway through the topple; both spread 9 m outward. The planted leg
                // only bows, to 60 %, and its foot slides 5 m along the fall. Feet are dropped
                // back onto the terrain after they move.
                if (_state == AIState.Dying)
                {
                    float legsEnd = DeathThroesSeconds;
                    float buckleEnd = legsEnd + DeathBuckleSeconds;
                    float aIn = Sst(legsEnd, legsEnd + DeathBuckleSeconds * 0.5f, _dyingT);
                    float bIn = Sst(legsEnd + DeathBuckleSeconds * 0.55f, buckleEnd + DeathFallSeconds * 0.5f, _dyingT);
                    float dIn = Sst(buckleEnd, DyingSeconds, _dyingT);
                    float lift = i == _legA ? aIn : i == _legB ? bIn : dIn * 0.6f;
                    float height = i == _legC ? 0f : 9f * lift;

                    foot += outward * height;
                    if (i == _legC) foot += _fallDir * (5f * dIn);
                    foot.y = GroundHeightAt(foot);

                    bowVec = (outward * 9f + Vector3.up * 4f) * lift;
                    plateRot = Quaternion.AngleAxis(35f * lift, Vector3.Cross(Vector3.up, outward)) * plateRot;

                    // During the throes every leg shivers a little.
                    if (_dyingT < DeathThroesSeconds)
                        bowVec += outward * (0.6f * Mathf.Sin(_dyingT * 13f + i));
                }

                // crippled lurch: the lurching leg splays outward
                if (_crippled && _state != AIState.Dying && i == _lurchLeg && _lurchT < 2.2f)
                {
                    // The lurching leg spreads up to 4.5 m outward and bows outward and up.
                    float lurch = LurchAmount();
                    foot += outward * (4.5f * lurch);
                    foot.y = GroundHeightAt(foot);
                    bowVec += outward * (6f * lurch) + Vector3.up * (2f * lurch);
                }

                // The bow is stored for the leg's Pose call below.
                _parts.Legs[i].Bow = bowVec;

                // the plate pivots about a point 5.5 m above its sole
                const float ControllerLift = 5.5f;
                // The plate is rotated about a point 5.5 m above the sole; the position is worked
                // out so that point stays over the foot, and with no rotation the sole lands
                // exactly on the foot.
                Vector3 plateCenter = foot + Vector3.up * ControllerLift;
                _parts.Feet[i].rotation = plateRot;
                _parts.Feet[i].position = plateCenter - plateRot * (Vector3.up * ControllerLift);
            }

            // ---------- limbs
            // Limb posing is skipped on some frames when the player is far away; never while emerging or dying.
            int skip = 1;
            // Leg posing is skipped on some frames when the player is far away. Normal mode poses
            // every 2nd frame beyond 250 m and every 3rd beyond 500 m; quest mode uses 70, 150 and
            // 300 m up to every 4th frame. A viewer 300 m away in normal mode gives skip 2.
            if (_state != AIState.Emerging && _state != AIState.Dying &&
                ExplosionVFX.TryGetPlayerHead(out Vector3 viewHead))
            {
                float viewDistSqr = (viewHead - new Vector3(_pos.x, viewHead.y, _pos.z)).sqrMagnitude;
                // quest mode thins out more aggressively
                if (Main.QuestMode)
                    skip = viewDistSqr > 90000f ? 4 : viewDistSqr > 22500f ? 3 : viewDistSqr > 4900f ? 2 : 1;
                else
                    skip = viewDistSqr > 250000f ? 3 : viewDistSqr > 62500f ? 2 : 1;
            }

            // _lodPhase offsets the frame count, so Tripods with the same skip pose on different
            // frames.
            if ((Time.frameCount + _lodPhase) % skip == 0)
                for (int i = 0; i < 3; i++) _parts.Legs[i].Pose();
        }

        // ---------------------------------------------------------------- audio

        private void UpdateAmbientAudio(float dt)
        {
            // Only a standing, living Tripod sounds its horn, every 28 to 48 s, and creaks, every
            // 5 to 11 s.
            if (_state == AIState.Dying || _state == AIState.Emerging) return;

            _hornTimer -= dt;
            if (_hornTimer <= 0f)
            {
                _hornTimer = Random.Range(28f, 48f);
                PlayHorn();
            }

            _creakTimer -= dt;
            if (_creakTimer <= 0f)
            {
                _creakTimer = Random.Range(5f, 11f);
                PlayOneShot(_parts.StepAudio, _clipCreak, 0.35f, Random.Range(0.85f, 1.05f));
            }
        }

        private void PlayHorn()
        {
            // The horn restarts from the beginning with a slightly different pitch each time.
            if (_parts.HornAudio == null || _clipHorn == null) return;
            _parts.HornAudio.pitch = Random.Range(0.94f, 1.04f);
            _parts.HornAudio.Stop();
            _parts.HornAudio.Play();
        }

        private static void PlayOneShot(AudioSource src, AudioClip clip, float volume, float pitch)
        {
            // Pitch is a property of the source, so it also changes any clip still playing on that
            // source.
            if (src == null || clip == null) return;
            src.pitch = pitch;
            src.PlayOneShot(clip, volume);
        }

        private void BurstDust(Vector3 at, int count)
        {
            // The single dust emitter is moved to the spot and told to emit; a missing emitter or
            // a count of zero does nothing, and errors are swallowed.
            if (_parts == null || _parts.EmergenceDust == null || count <= 0) return;
            try
            {
                _parts.EmergenceDust.transform.position = new Vector3(at.x, at.y, at.z);
                _parts.EmergenceDust.Emit(count);
            }
            catch { }
        }

        // ----------------------------------------------------------- remote puppet mode

        /// <summary>Puts this Tripod in network-puppet mode (no gameplay brain; it only animates received state).</summary>
        [HideFromIl2Cpp]
        public void MakePuppet(float yaw, AIState state, float emergeT)
        {
            // The puppet's foot homes are rebuilt from the host's heading. If the host is still
            // emerging, the local clock continues from the host's elapsed time; otherwise the
            // puppet stands at once with its feet on their homes.
            IsPuppet = true;
            _yaw = yaw;
            for (int i = 0; i < 3; i++)
            {
                Vector3 home = HomeFoot(i);
                home.y = GroundHeightAt(home);
                _emergeHome[i] = home;
            }
            _netState = state;
            if (state == AIState.Emerging)
            {
                _emergeT = Mathf.Max(0f, emergeT);
            }
            else
            {
                _state = AIState.Walking;
                _rootY = GroundY;
                _eyePower = 1f;
                _emergeT = EmergeSeconds;
                for (int i = 0; i < 3; i++) _footPos[i] = _emergeHome[i];
            }
        }

        /// <summary>Host: captures this Tripod's animation state into a state-message buffer. Returns the float count used.</summary>
        [HideFromIl2Cpp]
        public int WriteNetState(float[] b)
        {
            // Layout: 0 and 1 position x and z, 2 root height, 3 yaw, 4 to 7 hood quaternion, 8 to
            // 16 the three feet, 17 state, 18 flag bits, 19 to 21 step progress, 22 charge, 23
            // beam envelope, 24 to 26 beam aim, 27 and 28 sweep direction, 29 shield fraction, 30
            // health. The buffer must hold at least 31 floats.
            b[0] = _pos.x; b[1] = _pos.z; b[2] = _rootY; b[3] = _yaw;
            Quaternion hood = _parts.HoodPivot != null ? _parts.HoodPivot.localRotation : Quaternion.identity;
            b[4] = hood.x; b[5] = hood.y; b[6] = hood.z; b[7] = hood.w;
            for (int i = 0; i < 3; i++) { b[8 + i * 3] = _footPos[i].x; b[9 + i * 3] = _footPos[i].y; b[10 + i * 3] = _footPos[i].z; }
            b[17] = (float)_state;
            bool firing = _state == AIState.Attacking && _phase == AttackPhase.Fire;
            // Bits: 1, 2 and 4 for the stepping feet, 8 crippled, 16 shield active, 32 firing.
            // Feet 0 and 2 in the air while firing gives 1 + 4 + 32 = 37.
            int flags = (_stepping[0] ? 1 : 0) | (_stepping[1] ? 2 : 0) | (_stepping[2] ? 4 : 0)
                      | (_crippled ? 8 : 0) | (ShieldActive ? 16 : 0) | (firing ? 32 : 0);
            b[18] = flags;
            b[19] = _stepT[0]; b[20] = _stepT[1]; b[21] = _stepT[2];
            b[22] = _chargeGlow;
            // The same envelope formula as UpdateFire, so the puppet's beam fades in and out the
            // same way.
            b[23] = firing
                ? Sst(0f, 0.2f, _fireT) * (1f - Sst(SweepSeconds - 0.35f, SweepSeconds, _fireT))
                : 0f;
            b[24] = _beamAim.x; b[25] = _beamAim.y; b[26] = _beamAim.z;
            Vector3 along = new Vector3(_sweepEnd.x - _sweepStart.x, 0f, _sweepEnd.z - _sweepStart.z);
            along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.right;
            b[27] = along.x; b[28] = along.z;
            b[29] = Mathf.Clamp01(_shieldEnergy / ShieldCapacity);
            b[30] = _health;
            return 31;
        }

        /// <summary>Puppet: stores the latest received Tripod state; PuppetUpdate blends towards it.</summary>
        [HideFromIl2Cpp]
        public void ReadNetState(float[] b, int count)
        {
            // A message shorter than 31 floats is ignored completely.
            if (count < 31) return;
            _netPos = new Vector3(b[0], 0f, b[1]);
            _netRootY = b[2];
            _netYaw = b[3];
            _netHoodRot = new Quaternion(b[4], b[5], b[6], b[7]);
            for (int i = 0; i < 3; i++) _netFoot[i] = new Vector3(b[8 + i * 3], b[9 + i * 3], b[10 + i * 3]);
            // The state and flags come back from floats; they survive because small integers are
            // stored exactly in a float.
            _netState = (AIState)(int)b[17];
            int flags = (int)b[18];
            _netStepping[0] = (flags & 1) != 0;
            _netStepping[1] = (flags & 2) != 0;
            _netStepping[2] = (flags & 4) != 0;
            _netCrippled = (flags & 8) != 0;
            _netShieldActive = (flags & 16) != 0;
            _netFiring = (flags & 32) != 0;
            _netStepT[0] = b[19]; _netStepT[1] = b[20]; _netStepT[2] = b[21];
            _netCharge = b[22];
            _netEnv = b[23];
            _netAim = new Vector3(b[24], b[25], b[26]);
            _netAlong = new Vector3(b[27], 0f, b[28]);
            _netShieldFrac = b[29];
            // Health is set directly, so a puppet shows the host's health without going through
            // TakeDamage.
            Health = b[30];
            // position snap on first host state so puppets don't ease in from the ground
            if (!_netHasState)
            {
                // On the first message a standing puppet is snapped to the host pose; an emerging
                // or dying one keeps its local animation.
                _netHasState = true;
                if (_state != AIState.Emerging && _state != AIState.Dying)
                {
                    _pos = _netPos;
                    _rootY = _netRootY;
                    _yaw = _netYaw;
                    for (int i = 0; i < 3; i++) _footPos[i] = _netFoot[i];
                }
            }
        }

        /// <summary>Puppet: the host declared this Tripod dead; run the same collapse locally.</summary>
        [HideFromIl2Cpp]
        public void NetDie(int legA, int legB, Vector3 fallDir)
        {
            // Leg numbers are clamped to 0..2 and made distinct, so BeginDying's legC = 3 - A - B
            // is still a valid leg. The host's fall direction is forced, with forward as the
            // fallback.
            if (_state == AIState.Dying) return;
            _netDeathSet = true;
            _netLegA = Mathf.Clamp(legA, 0, 2);
            _netLegB = Mathf.Clamp(legB, 0, 2);
            if (_netLegB == _netLegA) _netLegB = (_netLegA + 1) % 3;
            _hasForcedFall = true;
            _forcedFallDir = fallDir.sqrMagnitude > 0.01f ? fallDir.normalized : Forward;
            if (_state == AIState.Emerging) { _state = AIState.Walking; _rootY = GroundY; _eyePower = 1f; }
            Health = 0f;
            BeginDying();
        }

        /// <summary>Per-frame update for a network puppet: blend to host state, run emergence / dying locally, render beams.</summary>
        private void PuppetUpdate(float dt)
        {
            if (_state == AIState.Emerging)
            {
                // The puppet plays its own emergence. It hands over once the host is no longer
                // emerging and the local clock has reached 90 % of EmergeSeconds, about 25.1 s
                // with the defaults.
                UpdateEmerging(dt);
                // the host's emergence timing is authoritative: stand up once the host reports it has finished
                if (_state == AIState.Emerging && _netHasState && _netState != AIState.Emerging
                    && _emergeT >= EmergeSeconds * 0.9f)
                {
                    _state = AIState.Walking;
                    _rootY = GroundY;
                    _eyePower = 1f;
                    _emergePitch = 0f;
                    _emergeLookYaw = 0f;
                }
                UpdateHood(dt);
            }
            else if (_state == AIState.Dying)
            {
                UpdateDying(dt);
                UpdateHood(dt);
            }
            else
            {
                // Outside emergence and dying, the puppet only mirrors walking or attacking; dying
                // reaches it only through NetDie.
                _state = _netState == AIState.Attacking ? AIState.Attacking : AIState.Walking;
                // The blend factor is 1 - e^(-10 dt): about 0.15 per frame at 60 fps. Feet use a
                // faster rate of 14.
                float k = 1f - Mathf.Exp(-10f * dt);
                Vector3 prev = _pos;
                if (_netHasState)
                {
                    _pos = Vector3.Lerp(_pos, _netPos, k);
                    _rootY = Mathf.Lerp(_rootY, _netRootY, k);
                    _yaw = Mathf.LerpAngle(_yaw, _netYaw, k);
                    float fk = 1f - Mathf.Exp(-14f * dt);
                    for (int i = 0; i < 3; i++)
                    {
                        // When the host reports a step ending, the landing effects play locally.
                        bool was = _stepping[i];
                        _footPos[i] = Vector3.Lerp(_footPos[i], _netFoot[i], fk);
                        _stepping[i] = _netStepping[i];
                        _stepT[i] = _netStepT[i];
                        if (was && !_stepping[i]) OnFootLanded(i);
                    }
                    // The hood follows the host's rotation here; UpdateHood is not called in this
                    // branch.
                    if (_parts.HoodPivot != null)
                        _parts.HoodPivot.localRotation = Quaternion.Slerp(_parts.HoodPivot.localRotation, _netHoodRot, 1f - Mathf.Exp(-12f * dt));
                }
                Vector3 moved = new Vector3(_pos.x - prev.x, 0f, _pos.z - prev.z);
                // Speed is measured from the blended movement, so bob, nod and leg bow match what
                // the host is doing.
                float inst = moved.magnitude / Mathf.Max(1e-3f, dt);
                _currentSpeed = Mathf.Lerp(_currentSpeed, inst, 1f - Mathf.Exp(-4f * dt));
                // Crippling follows the host once and then lurches on its own local timing.
                if (_netCrippled && !_crippled) SetCrippled();
                if (_crippled) UpdateCrippled(dt);
                // When the host reports the shield up, energy is kept at least 1 and the down
                // timer at 0, so ShieldActive matches the host flag.
                _shieldEnergy = Mathf.Max(_netShieldActive ? 1f : 0f, _netShieldFrac * ShieldCapacity);
                _shieldDownTimer = _netShieldActive ? 0f : 1f;
                PuppetBeams(dt);
            }
            // Every branch ends with the same body, eye, effects and audio passes as the host,
            // apart from perception, the tractor and shield timing.
            ApplyBody();
            if (_parts.EnergyShield != null && _parts.EnergyShield.activeSelf) _parts.EnergyShield.SetActive(false);
            UpdateEye(dt);
            UpdateDamageFx(dt);
            UpdateAmbientAudio(dt);
            TickScorches();
        }

        /// <summary>Puppet: drives the heat-ray beams from host state; impact effects and local player damage run here.</summary>
        private void PuppetBeams(float dt)
        {
            // The charge glow eases towards the host value at rate 10.
            _chargeGlow = Mathf.Lerp(_chargeGlow, _netCharge, 1f - Mathf.Exp(-10f * dt));
            bool firing = _netFiring && _netEnv > 0.01f;
            // _phase is set from the firing flag so that eye and hood code read a puppet's attack
            // the same way as a host's.
            _phase = firing ? AttackPhase.Fire : AttackPhase.Aim;
            if (firing)
            {
                Vector3 aim = _netAim;
                aim.y = GroundHeightAt(aim, out Vector3 impactNormal);
                _beamAim = aim;
                Vector3 along = _netAlong.sqrMagnitude > 0.01f ? _netAlong.normalized : Vector3.right;
                float env = _netEnv;
                SetBeam(_parts.LeftBeam, _parts.LeftBeamCore, EmitterPosition(true), aim - along * BeamSeparation, env, 0f);
                SetBeam(_parts.RightBeam, _parts.RightBeamCore, EmitterPosition(false), aim + along * BeamSeparation, env, 1.7f);
                if (_parts.BeamImpactLight != null)
                {
                    _parts.BeamImpactLight.transform.position = aim + Vector3.up * 4f;
                    _parts.BeamImpactLight.intensity = 3.5f * env * (0.8f + 0.4f * Random.value);
                }
                if (_parts.BeamAudio != null)
                {
                    _parts.BeamAudio.transform.position = aim;
                    _parts.BeamAudio.volume = 0.8f * env;
                    if (!_puppetBeamOn && _parts.BeamAudio.clip != null) _parts.BeamAudio.Play();
                }
                // A new firing run resets scorch spacing and the damage sum, as BeginFire does on
                // the host.
                if (!_puppetBeamOn) { _hasScorchPoint = false; _playerDamageAccum = 0f; }
                _puppetBeamOn = true;
                // Impact effects and damage to the local player run on this machine; ImpactEffects
                // skips the prop push for puppets.
                ImpactEffects(aim, impactNormal, env, dt);
                DamagePlayerInBeam(aim, env, dt);
            }
            else if (_puppetBeamOn)
            {
                _puppetBeamOn = false;
                HideBeams();
                if (_parts.BeamAudio != null) _parts.BeamAudio.Stop();
            }
        }

        // ------------------------------------------------------------------ math

        private Vector3 GetTarget()
        {
            // Returns, in order of preference: the local player's head, the last known target, the
            // main camera, or a point 400 m ahead of the root, updating the last target when a new
            // one is found.
            if (ExplosionVFX.TryGetPlayerHead(out Vector3 head))
            {
                _lastTarget = head;
                _hasTarget = true;
                return head;
            }
            if (_hasTarget) return _lastTarget;
            Camera cam = Camera.main;
            if (cam != null)
            {
                _lastTarget = cam.transform.position;
                _hasTarget = true;
                return _lastTarget;
            }
            return _parts != null && _parts.Root != null
                ? _parts.Root.position + _parts.Root.forward * 400f
                : Vector3.forward * 400f;
        }

        /// <summary>
        /// A clamped smoothstep from a to b: Sst(25, 80, 52.5) = 0.5, and inputs outside the range
        /// give 0 or 1.
        /// </summary>
        private static float Sst(float a, float b, float x)
        {
            float u = Mathf.Clamp01((x - a) / (b - a));
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Distance in the ground plane only; height differences are ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
