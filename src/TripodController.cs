/*
 * Simulates one giant three-legged walker per instance, advanced once per frame by ManualUpdate
 * with the time step capped at 0.1 s. Initialize buries the body and feet below GroundY and enters
 * Emerging. After that, perception picks a look point and alert level, and the current state
 * (Emerging, Walking, Attacking or Dying) moves the body, feet and attack. Shared passes for
 * limping, stumbling, hood, body pose, water, shield, eye, tractor beam, damage effects, audio and
 * scorch decals then run in that order, and ApplyBody turns the simulated positions into
 * transforms for the root, feet and leg rigs. A puppet instance skips the AI and eases toward the
 * state packed by WriteNetState on the authority and unpacked by ReadNetState, forwarding damage
 * through NetSync. Tuning values, the scorch-decal list and a scratch list of player heads are
 * static and shared by all instances; everything else is per walker.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.Attributes;

namespace Tripod_invasion
{
    /// <summary>
    /// The Tripod creature. A single MonoBehaviour driving:
    ///   * Procedural walk cycle with 3 alternating tripod gait feet,
    ///   * Hooded head carrying a posable pivot (turns to track the player),
    ///   * Walk / attack AI with a visible aim/charge/sweep/recover chain,
    ///   * Health, destruction and a crippled (limping) state,
    ///   * An energy shield that absorbs damage and regenerates.
    /// </summary>
    public class TripodController : MonoBehaviour
    {
        // =====================================================================
        //  TUNING
        // =====================================================================

        // ------------------------------------------------------------- Movement
        public static float WalkSpeed = 7.2f;
        /// <summary>
        /// Maximum body yaw change per second. Walking and the aim phase both turn with
        /// MoveTowardsAngle at this rate, so a 90° turn takes 4.5 s.
        /// </summary>
        public static float TurnRateDegPerSec = 20f;
        public static float StepTriggerDistance = 10.5f;    // unused: kept for config compatibility
        public static float StepArcHeight = 7.5f;           // unused: kept for config compatibility
        public static float StepDuration = 1.35f;           // unused: kept for config compatibility
        public static float StepLead = 12f;                 // unused: kept for config compatibility
        /// <summary>
        /// For procedural (non-model) legs, a foot in mid-swing bows its leg backward by up to this
        /// distance and upward by a quarter of it. The bow peaks halfway through the air time,
        /// where AirSwing reaches 1.
        /// </summary>
        public static float SwingBow = 7f;
        public static float StepDragBack = 0.18f;           // unused: kept for config compatibility
        /// <summary>
        /// Forward bow of planted procedural legs, scaled by current speed over WalkSpeed: the full
        /// 2.2 at walking speed and zero when standing still.
        /// </summary>
        public static float PlantedBow = 2.2f;
        public static float ToeDangleDegrees = 28f;
        /// <summary>
        /// Stop distance while hunting: the body stops closing once it is within 70 flat units of
        /// its look point. Investigating and patrolling stop at ArriveDistance instead.
        /// </summary>
        public static float MinApproachDistance = 70f;
        public static float UberpodApproachDistance = 30f;  // Uberpod closes to short range before firing
        /// <summary>
        /// Radius of the circle the Uberpod walks while UberpodCage reports a cage held by this
        /// walker. The circle centre is fixed this far to the body's right when carrying starts.
        /// </summary>
        public static float CarryRadius = 60f;
        /// <summary>Alternating-tripod gait: each foot takes a step when the gait
        /// phase passes its offset; the phase advances with body speed over
        /// <see cref="GaitStride"/>.</summary>
        public static float GaitStride = 16f;
        /// <summary>
        /// Peel, air and settle times add up to one step (1.25 s with these values). Their ratios
        /// give the lift fraction StepLiftQ 0.2 and the land fraction StepLandQ 0.84 of step
        /// progress.
        /// </summary>
        public static float GaitAirSeconds = 0.8f;            // swing time per step
        public static float GaitPeelSeconds = 0.25f;         // toe peel-off at the start of a step
        public static float GaitSettleSeconds = 0.2f;        // settle after touchdown
        public static float GaitLift = 2f;                   // ground clearance over the stride
        /// <summary>
        /// ToeAngle tilts a stepping foot up to ToePeelDegrees while it peels off and eases it back
        /// to level by mid-air. It then reaches to minus ToeReachDegrees just before touchdown and
        /// returns to level during the settle time.
        /// </summary>
        public static float ToePeelDegrees = 38f;
        public static float ToeReachDegrees = 24f;
        /// <summary>
        /// Phase offset of each foot within one gait cycle. A foot starts a step when the gait
        /// phase minus its offset crosses a whole number. Within one cycle foot 2 steps at phase 0,
        /// foot 1 at 0.43 and foot 0 at 0.77, which spreads the three lifts across the cycle.
        /// </summary>
        public static readonly float[] GaitOffsets = { 0.77f, 0.43f, 0f };
        public static float SpotlightGlow = 2.6f;               // hood spotlight emission multiplier
        /// <summary>
        /// Scales the gait bob ApplyBody adds to body height. At 0 the body does not bob with the
        /// gait at all.
        /// </summary>
        public static float GaitBob = 0f;
        /// <summary>
        /// UpdateHood multiplies the speed factor by 1 + GaitNod × cos(gait phase), so with 1.5 the
        /// nod swings between −0.5 and 2.5 degrees at full speed.
        /// </summary>
        public static float GaitNod = 1.5f;                  // hood forward-pitch per footfall
        public static float StretchDropRate = 6f;          // how fast the body follows stretch down
        public static float StretchRiseRate = 1.5f;          // body follows stretch back up slowly
        /// <summary>
        /// Extra outward distance per foot that StandFoot adds, measured away from the hip
        /// centroid. It applies only when model legs stand still with StandWide set. Foot 0 spreads
        /// 14.9 and the other two 8.2.
        /// </summary>
        public static readonly float[] StandSpread = { 14.9f, 8.2f, 8.2f };
        public static bool StandWide = true;
        /// <summary>
        /// While standing wide, a planted foot further than this from its stand spot keeps the gait
        /// running at 0.22 cycles per second, so the feet shuffle out into the wide stance.
        /// </summary>
        public static float StandSettleTolerance = 1.5f;

        // ------------------------------------------------------------- Emergence
        public static float EmergeBodyDepth = 95f;
        public static float EmergeFootDepth = 40f;
        public static float LegThrustHeight = 18f;           // drive-down target height above home
        /// <summary>
        /// A leg's thrust begins LegStride × its index after the tremor ends. With these values
        /// legs 0, 1 and 2 start at 4, 6.6 and 9.2 s, and leg 2 lands at 12.4 s, just as the body
        /// starts rising.
        /// </summary>
        public static float LegStride = 2.6f;                // seconds between leg starts
        public static float LegThrustSeconds = 2.2f;
        public static float LegSettleSeconds = 1f;
        public static float BodyRiseSeconds = 10f;
        public static float TremorSeconds = 4f;              // rumble before the legs thrust
        public static float StandSeconds = 2.5f;             // eye flickers on before the horn
        public static float HornHoldSeconds = 3f;            // how long it holds after the horn
        /// <summary>
        /// The feet burst out of the ground at their walk positions pushed outward from the body
        /// centre by this factor; foot 0 uses EmergeSpreadBack. They step in during the rise. A
        /// factor of 1.001 or less makes them emerge in place.
        /// </summary>
        public static float EmergeSpreadSide = 1.8f;
        public static float EmergeSpreadBack = 2.4f;
        /// <summary>
        /// Step-in timing as fractions of body-rise progress: a foot in slot s starts at Start + s
        /// × Gap, takes Length to finish and arcs up by EmergeStepInLift. Here slot 0 (foot 1)
        /// steps over 0.6–0.75, slot 1 (foot 2) over 0.69–0.84 and slot 2 (foot 0) over 0.78–0.93.
        /// </summary>
        public static float EmergeStepInStart = 0.6f;
        public static float EmergeStepInLength = 0.15f;
        public static float EmergeStepInGap = 0.09f;
        public static float EmergeStepInLift = 6f;

        // ------------------------------------------------------------- Combat
        public static float CrippledSpeedFactor = 0.42f;
        /// <summary>
        /// Stretches each step's duration while crippled, so a 1.25 s step takes 1.875 s.
        /// </summary>
        public static float CrippledStepFactor = 1.5f;
        /// <summary>
        /// A hunting walker starts an attack within this flat distance of its target. Aim and
        /// charge give up beyond 1.3 × this (214.5), unless an air target has set a larger reach.
        /// </summary>
        public static float AttackRange = 165f;
        public static float ChargeSeconds = 1.4f;
        public static float SweepSeconds = 3.6f;
        /// <summary>
        /// The beam sweeps across the aim point along the horizontal perpendicular to the line of
        /// fire, covering 2 × 24 = 48 units in SweepSeconds.
        /// </summary>
        public static float SweepHalfWidth = 24f;
        /// <summary>
        /// The player takes beam damage while the flat (x, z) distance from their head to the
        /// beam's landing point is within this radius.
        /// </summary>
        public static float BeamPlayerRadius = 8f;
        /// <summary>
        /// The left and right beams land this far to either side of the aim point, along the sweep
        /// direction.
        /// </summary>
        public static float BeamSeparation = 1.6f;
        /// <summary>
        /// After an attack ends, the next one waits a random time between these bounds. A crippled
        /// walker multiplies that wait by 1.8.
        /// </summary>
        public static float AttackCooldownMin = 5f;
        public static float AttackCooldownMax = 9f;
        /// <summary>
        /// A tractor target must weigh at least 0.5 and less than this, and lie within
        /// TractorSearchRadius of the root. A held body is released after TractorHoldSeconds, or as
        /// soon as it is within 7 units of the origin.
        /// </summary>
        public static float TractorMaxMass = 150f;
        public static float TractorSearchRadius = 140f;
        public static float TractorHoldSeconds = 4.5f;
        /// <summary>
        /// Cap on the pull speed. The pull is 6 + half the distance, so the cap only applies beyond
        /// 40 units.
        /// </summary>
        public static float TractorPullSpeed = 26f;
        /// <summary>
        /// Peak downward body offset during a heavy stumble. The legs also splay outward by up to
        /// min(9, 0.32 × this), which is 8.96 here.
        /// </summary>
        public static float StumbleDrop = 28f;
        public static float StumbleSeconds = 3.2f;

        // ------------------------------------------------- Death (collapse)
        public static float DeathThroesSeconds = 3.2f;
        public static float DeathBuckleSeconds = 2.6f;
        public static float DeathFallSeconds = 2f;
        public static float DeathFallReach = 24f;
        public static float DeathTilt = 68f;
        /// <summary>
        /// When set, UpdateWreck builds an alien arm on the wreck 5 s after impact and animates it
        /// from then on.
        /// </summary>
        public static bool DeathAlienArm = true;
        /// <summary>
        /// The whole GameObject is destroyed once the wreck has existed for this many seconds.
        /// </summary>
        public static float WreckSeconds = 120f;
        public static float DyingDrop = 52f;

        // ------------------------------------------------- Shield
        public static float ShieldCapacity = 1200f;
        public static float ShieldRegenPerSecond = 55f;
        public static float ShieldRegenDelay = 5f;
        public static float ShieldDownSeconds = 12f;

        // ------------------------------------------------- Perception / AI
        public static float SightRange = 240f;
        public static float SightHalfFovDeg = 50f;
        public static float ProximitySenseRange = 60f;       // close range always alerts it
        public static float SpotSeconds = 2.5f;              // continuous sight until the alert
        /// <summary>
        /// Hunting drops to Investigating after this many seconds without sight. Investigating ends
        /// on arriving within ArriveDistance of the last known position, or after
        /// InvestigateSeconds.
        /// </summary>
        public static float LoseSightGrace = 2f;
        public static float InvestigateSeconds = 8f;
        /// <summary>
        /// Patrol destinations are picked at a random distance in this range; the later pick
        /// attempts halve it.
        /// </summary>
        public static float PatrolMinDistance = 160f;
        public static float PatrolMaxDistance = 450f;
        public static float PatrolPauseSeconds = 3.5f;
        public static float PatrolSpeedFactor = 0.8f;
        public static float ScanSeconds = 4.5f;
        public static float ArriveDistance = 25f;
        /// <summary>
        /// Line-of-sight raycasts run only every PerceptionInterval plus up to 0.08 s of random
        /// jitter, which spreads several walkers' raycasts over different frames.
        /// </summary>
        public static float PerceptionInterval = 0.25f;
        /// <summary>
        /// Other live walkers within SeparationRange push this walker's heading away from them. The
        /// weight falls linearly to zero at the range edge and is then scaled by SeparationWeight.
        /// </summary>
        public static float SeparationRange = 110f;
        public static float SeparationWeight = 2f;

        public static bool Verbose = false;

        /// <summary>
        /// ShieldColor blends from ShieldWarn toward ShieldBase as shield energy rises from 10 % to
        /// 50 % of capacity.
        /// </summary>
        private static readonly UnityEngine.Color ShieldBase = new UnityEngine.Color(0.22f, 0.85f, 1f);
        private static readonly UnityEngine.Color ShieldWarn = new UnityEngine.Color(1f, 0.45f, 0.12f);

        // ------------------------------------------------- Body springs
        public static float LandingSink = 0.75f;
        public static float SpringOmega = 6f;
        public static float SpringZeta = 0.45f;
        /// <summary>
        /// The hood dip and side-tip springs use the same impulse form. A footfall adds
        /// HeadDipDegrees × HeadOmega × 1.6 to the dip speed, plus a tip impulse up to
        /// HeadTipDegrees, scaled by how far to the side the foot lands.
        /// </summary>
        public static float HeadDipDegrees = 2.2f;
        public static float HeadTipDegrees = 1.8f;
        public static float HeadOmega = 5.5f;
        public static float HeadZeta = 0.4f;
        /// <summary>
        /// While one or two feet are in the air, the body sways toward the centre of the planted
        /// feet by WeightShift of their offset, clamped to WeightShiftMax.
        /// </summary>
        public static float WeightShift = 0.12f;
        public static float WeightShiftMax = 1.6f;

        public static float UnderwaterSightRange = 25f;      // a fully submerged player is hard to spot
        public static float UnderwaterBeamDamage = 0.25f;    // the heat ray loses power going under
        /// <summary>
        /// Padding added to the shield ellipsoid: the side margin beyond the foot reach and the top
        /// margin above the hood.
        /// </summary>
        public static float ShieldSideMargin = 8f;
        public static float ShieldTopMargin = 6f;
        /// <summary>
        /// FootGroundAt probes six points this far around a foot and lets the foot rest up to
        /// FootClawMaxRise above the plain ground raycast, so a foot can stand on the edge of
        /// raised objects.
        /// </summary>
        public static float FootClawRadius = 3.2f;
        public static float FootClawMaxRise = 2.5f;

        /// <summary>
        /// Emergence length; here 4 + 5.2 + 2.2 + 1 + 10 + 2.5 + 3 = 27.9 s. UpdateEmerging runs
        /// longer if the arm animation is still going.
        /// </summary>
        public static float EmergeSeconds => TremorSeconds + LegStride * 2f + LegThrustSeconds
                                              + LegSettleSeconds + BodyRiseSeconds + StandSeconds + HornHoldSeconds;

        /// <summary>
        /// Time from death until the hood hits the ground and the wreck phase begins: 3.2 + 2.6 + 2
        /// = 7.8 s here.
        /// </summary>
        public static float DyingSeconds => DeathThroesSeconds + DeathBuckleSeconds + DeathFallSeconds;

        private static readonly UnityEngine.Collider[] NoColliders = new UnityEngine.Collider[0];
        /// <summary>
        /// Scratch list filled by PlayerTargets.Get. Because it is static it is shared by all
        /// walkers, and it holds only the heads gathered by the most recent call.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Vector3> _heads = new System.Collections.Generic.List<UnityEngine.Vector3>();
        /// <summary>
        /// Scorch decals from all walkers, capped at MaxScorches; when full, the oldest is removed
        /// first.
        /// </summary>
        private static readonly System.Collections.Generic.List<ScorchMark> Scorches = new System.Collections.Generic.List<ScorchMark>();
        /// <summary>
        /// Frame of the last TickScorches run, so the shared decal list ages once per frame however
        /// many walkers call it.
        /// </summary>
        private static int _scorchTickFrame = -1;

        // =====================================================================
        //  Per-instance state
        // =====================================================================
        private bool _carrying;
        /// <summary>
        /// Centre of the Uberpod carry circle, fixed when carrying starts.
        /// </summary>
        private UnityEngine.Vector3 _carryCentre;
        private AIState _state;
        private AttackPhase _phase;
        private bool _initialized;
        private float _age;

        /// <summary>
        /// Horizontal position of the walker. Its y is kept at 0; body height lives in _rootY.
        /// </summary>
        private UnityEngine.Vector3 _pos;
        private float _yaw;
        /// <summary>
        /// Body height before ApplyBody adds the spring, stumble, dying, crippled and leg-stretch
        /// offsets.
        /// </summary>
        private float _rootY;
        /// <summary>
        /// Body spring offset and velocity. OnFootLanded kicks them and ApplyBody integrates them.
        /// </summary>
        private float _springY;
        private float _springV;
        /// <summary>
        /// Hood dip and side-tip spring angles and velocities. Footfalls kick them and UpdateHood
        /// integrates them.
        /// </summary>
        private float _headDip;
        private float _headDipV;
        private float _headTip;
        private float _headTipV;
        /// <summary>
        /// Smoothed weight-shift offset added to the root position.
        /// </summary>
        private UnityEngine.Vector3 _sway;
        private float _bobPhase;
        private float _currentSpeed;

        // Perception
        private TripodAlert _alert;
        private bool _seesPlayer;
        /// <summary>
        /// Spot meter from 0 to 1. Reaching 1 while the player is seen switches the alert to
        /// Hunting.
        /// </summary>
        private float _awareness;
        /// <summary>
        /// Seconds without sight while hunting; compared against LoseSightGrace.
        /// </summary>
        private float _lostTimer;
        private float _perceptionTimer;
        private float _investigateTimer;
        private float _searchTimer;
        private float _scanTimer;
        private bool _scanning;
        /// <summary>
        /// _lastSeenPos is the hunting and investigating goal; _searchCenter is kept alongside it,
        /// and _searchDest is the patrol goal.
        /// </summary>
        private UnityEngine.Vector3 _lastSeenPos;
        private UnityEngine.Vector3 _searchCenter;
        private UnityEngine.Vector3 _searchDest;
        /// <summary>
        /// Latest head position from perception, with _hasTarget set once one has been found.
        /// </summary>
        private UnityEngine.Vector3 _lastTarget;
        private bool _hasTarget;
        /// <summary>
        /// The head followed most recently. PickTrackedHead prefers whichever head is nearest to
        /// it, so the target does not keep switching between players.
        /// </summary>
        private UnityEngine.Vector3 _trackedHead;
        private bool _hasTracked;

        // Walk cycle
        private float _gaitPhase;
        /// <summary>
        /// Yaw at the previous gait update, used to measure the turn rate; _gaitYawInit marks the
        /// first update.
        /// </summary>
        private float _gaitLastYaw;
        private bool _gaitYawInit;
        /// <summary>
        /// Hood yaw and pitch relative to the body, eased toward the look point in UpdateHood.
        /// </summary>
        private float _hoodYaw;
        private float _hoodPitch;
        /// <summary>
        /// The point the hood looks at and the walking heading steers toward. It is set by
        /// perception, ScriptLook or an attack on a point.
        /// </summary>
        private UnityEngine.Vector3 _lookPoint;
        /// <summary>
        /// Simulated world position of each foot; ApplyBody copies it, plus pose offsets, onto
        /// Parts.Feet.
        /// </summary>
        private readonly UnityEngine.Vector3[] _footPos = new UnityEngine.Vector3[3];
        /// <summary>
        /// Start and end of each foot's current step.
        /// </summary>
        private readonly UnityEngine.Vector3[] _stepFrom = new UnityEngine.Vector3[3];
        private readonly UnityEngine.Vector3[] _stepTo = new UnityEngine.Vector3[3];
        /// <summary>
        /// Normalised step progress, going from 0 to 1 over StepTotalSeconds (stretched while
        /// crippled); _stepping marks feet in the air.
        /// </summary>
        private readonly float[] _stepT = new float[3];
        private readonly bool[] _stepping = new bool[3];
        /// <summary>
        /// Set when a step passes its land fraction, so OnFootLanded fires once per step.
        /// </summary>
        private readonly bool[] _landedThisStep = new bool[3];

        // Emerge
        private readonly UnityEngine.Vector3[] _emergeHome = new UnityEngine.Vector3[3];
        /// <summary>The planted/walk position of each foot.</summary>
        private readonly UnityEngine.Vector3[] _emergeNear = new UnityEngine.Vector3[3];
        /// <summary>
        /// Once-only flags for each foot's step-in, thrust start and landing.
        /// </summary>
        private readonly bool[] _emergeSteppedIn = new bool[3];
        private readonly bool[] _legStarted = new bool[3];
        private readonly bool[] _legLanded = new bool[3];
        /// <summary>
        /// Eye brightness multiplier: 0 while buried, flickering during the stand, 1 once active.
        /// </summary>
        private float _eyePower = 1f;
        /// <summary>
        /// Per-foot bow and toe tilt for the emergence pose, reset and recomputed every emergence
        /// frame.
        /// </summary>
        private readonly float[] _emergeBow = new float[3];
        private readonly float[] _emergeToeTilt = new float[3];
        /// <summary>
        /// Emergence clock, advanced at dt × EmergeTimeScale.
        /// </summary>
        private float _emergeT;
        /// <summary>
        /// Arm animation, created at most once (tracked by _armsTried) and finished when the walker
        /// leaves Emerging.
        /// </summary>
        private TripodArmsAnim _arms;
        private bool _armsTried;
        /// <summary>
        /// Intervals for emergence dust puffs and camera shakes.
        /// </summary>
        private float _dustTimer;
        private float _shakeTimer;
        /// <summary>
        /// Once-only emergence events.
        /// </summary>
        private bool _emergeHornDone;
        private bool _bodyBurstDone;
        private bool _cracksDone;
        private bool _hoodBreakDone;
        private bool _standDone;
        private bool _hornShockDone;
        /// <summary>
        /// Extra hood pitch during emergence (25° while buried, easing to 0 over the rise) and the
        /// head-sweep yaw of the stand phase.
        /// </summary>
        private float _emergePitch;
        private float _emergeLookYaw;
        /// <summary>
        /// Intervals for tremor puffs and falling dirt.
        /// </summary>
        private float _tremorPuffT;
        private float _dirtFallT;

        // Cripple lurch
        private bool _crippled;
        /// <summary>
        /// Seconds since the last lurch. 99 means no lurch is running, and LurchAmount is zero from
        /// 2.2 s on.
        /// </summary>
        private float _lurchT = 99f;
        /// <summary>
        /// Countdown to the next lurch.
        /// </summary>
        private float _lurchTimer;
        /// <summary>
        /// Intervals for crippled smoke and sparks.
        /// </summary>
        private float _smokeT;
        private float _cripSparkT;
        /// <summary>
        /// The foot that buckles during a lurch; it also sets which way the hood rolls.
        /// </summary>
        private int _lurchLeg;

        private static int _lodCounter;
        /// <summary>
        /// Each new walker takes the next value of 0, 1, 2, so walkers whose leg posing is
        /// throttled pose on different frames.
        /// </summary>
        private readonly int _lodPhase = _lodCounter++ % 3;

        // Beam attack
        private float _attackCooldown = 3f;
        /// <summary>
        /// Time in the current attack phase and time since firing began.
        /// </summary>
        private float _attackT;
        private float _fireT;
        /// <summary>
        /// Sweep endpoints on the ground.
        /// </summary>
        private UnityEngine.Vector3 _sweepStart;
        private UnityEngine.Vector3 _sweepEnd;
        /// <summary>
        /// Current beam landing point.
        /// </summary>
        private UnityEngine.Vector3 _beamAim;
        /// <summary>
        /// Last point where a scorch decal was placed this sweep.
        /// </summary>
        private UnityEngine.Vector3 _lastScorchPoint;
        private bool _hasScorchPoint;
        /// <summary>
        /// Charge brightness: rises from 0 to 1 over ChargeSeconds and fades during Recover. It
        /// drives the eye, cheeks and nozzle glow.
        /// </summary>
        private float _chargeGlow;
        /// <summary>
        /// Intervals for impact sparks, explosions, prop pushes and controller pulses while firing.
        /// </summary>
        private float _impactSparkTimer;
        private float _impactBoomTimer;
        private float _impactPushTimer;
        private float _playerPulseTimer;
        /// <summary>
        /// Beam damage collects here and is applied in chunks of 6 or more.
        /// </summary>
        private float _playerDamageAccum;

        // Stumble
        private bool _stumbling;
        private float _stumbleT;

        // Death
        private UnityEngine.Vector3 _fallDir = UnityEngine.Vector3.forward;
        /// <summary>
        /// Time since death began, plus the interval for explosions during the collapse.
        /// </summary>
        private float _dyingT;
        private float _dyingBoomTimer;
        private bool _finalBlastDone;
        private bool _reportedKilled;
        /// <summary>
        /// Three distinct foot indices: A buckles first, B second, and C stays planted and is
        /// dragged along the fall direction.
        /// </summary>
        private int _legA;
        private int _legB;
        private int _legC;
        /// <summary>
        /// Once-only collapse events.
        /// </summary>
        private bool _impactDone;
        private bool _buckleADone;
        private bool _buckleBDone;
        /// <summary>
        /// Intervals for death sparks and creaks.
        /// </summary>
        private float _deathSparkT;
        private float _deathCreakT;
        /// <summary>
        /// Alien arm built on the wreck.
        /// </summary>
        private UnityEngine.GameObject _alienArm;
        /// <summary>
        /// Fall direction set by KillByBlast or NetDie; it overrides the one computed from the
        /// buckling legs.
        /// </summary>
        private bool _hasForcedFall;
        private UnityEngine.Vector3 _forcedFallDir;

        // Wreck
        private float _wreckAge;
        /// <summary>
        /// Per-foot water tracking for splash, drip and wake effects.
        /// </summary>
        private readonly float[] _footPrevY = new float[3];
        private readonly bool[] _footWaterKnown = new bool[3];
        private readonly float[] _footDrip = new float[3];
        private readonly float[] _footDripT = new float[3];
        private readonly float[] _footWakeT = new float[3];
        private readonly LiquidKind[] _footLiquid = new LiquidKind[3];
        /// <summary>
        /// Whether the beam currently lands on liquid, and which kind.
        /// </summary>
        private bool _beamOnLiquid;
        private LiquidKind _beamLiquid;
        /// <summary>
        /// Intervals for steam, boiling splashes and water columns where the beam hits liquid.
        /// </summary>
        private float _steamT;
        private float _boilT;
        private float _geyserT;
        /// <summary>
        /// Wreck water state set at crash time; _wreckSink is how far the hood settles below the
        /// surface over time.
        /// </summary>
        private bool _wreckInWater;
        private LiquidKind _wreckLiquid;
        private float _wreckWaterY;
        private float _wreckSink;
        private float _wreckSteamT;

        // Shield
        private bool _shieldEnabled;
        /// <summary>
        /// Current shield energy, the wait before regeneration, and the remaining shield-down time.
        /// </summary>
        private float _shieldEnergy;
        private float _shieldRegenWait;
        private float _shieldDownTimer;
        /// <summary>
        /// Brief flash timer set when the shield breaks or death begins.
        /// </summary>
        private float _shieldBreakFlash;
        private float _shieldPop = 1f;
        private float _rippleAge = 99f;
        /// <summary>
        /// Earliest time of the next weak ripple.
        /// </summary>
        private float _nextRipple;
        /// <summary>
        /// Copies of each shield LineRenderer's points; _lineDist is sized to match.
        /// </summary>
        private UnityEngine.Vector3[][] _shieldPts;
        private float[] _lineDist;
        private UnityEngine.LineRenderer[] _shieldLines;
        private bool _shieldVisible = true;

        // Eye
        private float _eyeFlash;
        /// <summary>
        /// Per-walker material instances for eye, cheeks and eye fog, recoloured by UpdateEye and
        /// destroyed in OnDestroy.
        /// </summary>
        private UnityEngine.Material _eyeMat;
        private UnityEngine.Material _cheekLMat;
        private UnityEngine.Material _cheekRMat;
        private UnityEngine.Material _eyeFogMat;
        private bool _eyeMatHasBase;
        /// <summary>
        /// Last nozzle glow state, so the renderers are toggled only when it changes.
        /// </summary>
        private bool _nozzleGlowOn;

        // Tractor
        private float _stretchDrop;
        /// <summary>
        /// Object held by the tractor beam and how long it has been held.
        /// </summary>
        private UnityEngine.Rigidbody _tractorBody;
        private float _tractorTimer;
        /// <summary>
        /// Recently released tractor bodies and when each one regains collisions with the walker;
        /// the two lists are kept index-aligned.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Rigidbody> _releasedBodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        private readonly System.Collections.Generic.List<float> _releasedUntil = new System.Collections.Generic.List<float>();
        /// <summary>
        /// Countdown to the next tractor search.
        /// </summary>
        private float _tractorCooldown = 8f;

        // Ambient audio
        private UnityEngine.AudioClip _clipHorn;
        private UnityEngine.AudioClip _clipHeat;
        private UnityEngine.AudioClip _clipStep;
        private UnityEngine.AudioClip _clipCreak;
        private UnityEngine.AudioClip _clipHiss;
        /// <summary>
        /// Countdowns for the next ambient horn, creak and damage effect.
        /// </summary>
        private float _hornTimer = 20f;
        private float _creakTimer = 6f;
        private float _damageFxTimer = 2f;
        /// <summary>
        /// While set, SetPlayerTractor drives the beam and UpdateTractor lets go of any object
        /// being held.
        /// </summary>
        private bool _playerTractor;

        // Vehicle targets: the heat ray can be aimed at a point (e.g. a helicopter)
        private bool _attackingVehicle;
        private UnityEngine.Vector3 _vehicleTarget;
        private float _attackReach;

        // External scripted movement
        public System.Nullable<UnityEngine.Vector3> ScriptedDest;
        /// <summary>
        /// Switches emergence to UpdateHeadFirst: a single smooth rise over HeadFirstSeconds with
        /// the feet at their walk positions.
        /// </summary>
        public bool HeadFirstRise;
        /// <summary>
        /// When set, this overrides the perception look point every frame.
        /// </summary>
        public System.Nullable<UnityEngine.Vector3> ScriptLook;
        /// <summary>
        /// During a head-first rise, the body turns toward this point at 12° per second.
        /// </summary>
        public System.Nullable<UnityEngine.Vector3> RiseFace;
        /// <summary>
        /// Set when StandNow is called outside emergence; Initialize then finishes the emergence at
        /// once.
        /// </summary>
        private bool _standWhenReady;

        /// <summary>
        /// Multiplier on the emergence clock.
        /// </summary>
        public float EmergeTimeScale = 1f;
        public float HeadFirstSeconds = 26f;
        /// <summary>
        /// Points per wavy beam line.
        /// </summary>
        private const int BeamPoints = 14;
        /// <summary>
        /// Whether the beam is snapped to a helicopter this frame, and whether that helicopter is
        /// the military one.
        /// </summary>
        private bool _beamOnHeli;
        private bool _beamOnMilHeli;

        // ------------------------------------------------------------- Scorch decals
        private static UnityEngine.Mesh _scorchMesh;
        private static UnityEngine.Material _scorchMat;
        /// <summary>
        /// A decal lasts ScorchLife seconds, then shrinks to nothing over ScorchShrink seconds.
        /// </summary>
        private const int MaxScorches = 70;
        private const float ScorchLife = 50f;
        private const float ScorchShrink = 5f;

        // ------------------------------------------------ Net puppet (multiplayer)
        private bool _netHasState;
        private bool _netCrippled;
        private bool _netFiring;
        private bool _netShieldActive;
        private bool _puppetBeamOn;
        private bool _netDeathSet;
        private int _netLegA;
        private int _netLegB;
        private AIState _netState;
        private UnityEngine.Vector3 _netPos;
        private UnityEngine.Vector3 _netAim;
        private UnityEngine.Vector3 _netAlong;
        private float _netRootY;
        private float _netYaw;
        private float _netCharge;
        private float _netEnv;
        private float _netShieldFrac = 1f;
        private UnityEngine.Quaternion _netHoodRot = UnityEngine.Quaternion.identity;
        private readonly UnityEngine.Vector3[] _netFoot = new UnityEngine.Vector3[3];
        private readonly bool[] _netStepping = new bool[3];
        private readonly float[] _netStepT = new float[3];
        /// <summary>
        /// Frame of the last ManualUpdate, so a second call in the same frame does nothing.
        /// </summary>
        private int _lastFrame = -1;

        public TripodController(IntPtr ptr) : base(ptr)
        {
        }

        // =====================================================================
        //  Public state
        // =====================================================================
        public TripodParts Parts { get; private set; }
        /// <summary>
        /// Reference ground height from Initialize. Ground raycasts are clamped to ±35 of it, and
        /// the shield's bottom sits on it.
        /// </summary>
        public float GroundY { get; private set; }
        public float MaxHealth { get; private set; }
        public float Health { get; private set; }
        public AIState State => _state;
        public bool IsDead => _state == AIState.Dying;
        /// <summary>
        /// True only when the shield is enabled, not in its down time, the walker is alive and some
        /// energy remains.
        /// </summary>
        public bool ShieldActive => _shieldEnabled && _shieldDownTimer <= 0f && _state != AIState.Dying && _shieldEnergy > 0f;
        public bool ShieldEnabledNow => _shieldEnabled;
        /// <summary>
        /// Health over MaxHealth, clamped to 0–1; 0 when MaxHealth is not positive.
        /// </summary>
        public float HealthFraction => MaxHealth > 0f ? Mathf.Clamp01(Health / MaxHealth) : 0f;
        /// <summary>
        /// When above 0, TakeDamage cannot push health below MaxHealth × this. KillByBlast resets
        /// it to 0.
        /// </summary>
        public float DamageFloorFraction { get; set; }

        /// <summary>
        /// Sets up a fresh walker at the root's position with full health and shield energy. It
        /// faces a random yaw, picks a patrol destination and turns toward it when it is more than
        /// 2 units away. Then it places each foot's walk point and wider burst-out point, buries
        /// the feet and body and enters Emerging. ManualUpdate does nothing until _initialized is
        /// set at the end.
        /// </summary>
        [HideFromIl2Cpp]
        public void Initialize(TripodParts parts, float groundY, float maxHealth, bool shieldEnabled)
        {
            Parts = parts;
            GroundY = groundY;
            // Floors MaxHealth at 1, so HealthFraction always has a positive divisor.
            MaxHealth = Mathf.Max(1f, maxHealth);
            Health = MaxHealth;
            _shieldEnabled = shieldEnabled;
            _shieldEnergy = ShieldCapacity;
            Vector3 start = parts.Root.position;
            _pos = new Vector3(start.x, 0f, start.z);
            _yaw = UnityEngine.Random.Range(0f, 360f);
            _alert = TripodAlert.Patrolling;
            PickPatrolDest();
            _lastSeenPos = _searchDest;
            float dx = _searchDest.x - _pos.x;
            float dz = _searchDest.z - _pos.z;
            // 4 is 2 units squared: closer destinations keep the random yaw.
            if (dx * dx + dz * dz > 4f)
                _yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            _lookPoint = _searchDest;

            for (int i = 0; i < 3; i++)
            {
                // Walk point of the foot on the ground, raised onto any climbable surface by
                // FootGroundAt.
                Vector3 near = HomeFoot(i);
                near.y = FootGroundAt(near);
                _emergeNear[i] = near;
                Vector3 home = near;
                float spread = i == 0 ? EmergeSpreadBack : EmergeSpreadSide;
                if (spread > 1.001f)
                {
                    // The burst-out point scales the walk offset from the body centre; a walk foot
                    // 10 units to the right with spread 1.8 bursts out 18 units to the right.
                    home = new Vector3(_pos.x + (near.x - _pos.x) * spread, GroundY, _pos.z + (near.z - _pos.z) * spread);
                    home.y = FootGroundAt(home);
                }
                _emergeHome[i] = home;
                // Feet start EmergeFootDepth below the reference ground, straight under their
                // burst-out points.
                _footPos[i] = new Vector3(home.x, groundY - EmergeFootDepth, home.z);
            }
            _rootY = groundY - EmergeBodyDepth;
            _eyePower = 0f;
            _state = AIState.Emerging;
            // A StandNow requested before this point finishes the emergence now that the state is
            // Emerging.
            if (_standWhenReady) StandNow();

            CacheMaterials();
            CacheShield();
            AssignAudio();
            // The shield object is kept hidden; UpdateShield keeps it inactive as well.
            if (parts.EnergyShield != null) parts.EnergyShield.SetActive(false);
            _shieldVisible = false;
            if (parts.AmbienceAudio != null && parts.AmbienceAudio.clip != null)
                parts.AmbienceAudio.Play();
            ApplyBody();
            _initialized = true;
            if (Verbose)
                MelonLogger.Msg("[TripodController] Initialized. Health " + Health.ToString("F0") + ", shield " + shieldEnabled);
        }

        /// <summary>
        /// Reading Renderer.material gives this walker its own material instances, which UpdateEye
        /// recolours and OnDestroy destroys. _eyeMatHasBase records whether the eye shader also
        /// exposes _BaseColor.
        /// </summary>
        private void CacheMaterials()
        {
            try
            {
                if (Parts.EyeLens != null)
                {
                    _eyeMat = Parts.EyeLens.material;
                    _eyeMatHasBase = _eyeMat != null && _eyeMat.HasProperty("_BaseColor");
                }
                if (Parts.LeftCheekRenderer != null) _cheekLMat = Parts.LeftCheekRenderer.material;
                if (Parts.RightCheekRenderer != null) _cheekRMat = Parts.RightCheekRenderer.material;
                if (Parts.EyeLensFogClear != null) _eyeFogMat = Parts.EyeLensFogClear.material;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodController] Material cache failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the current points of each shield line. A missing array gives empty caches, and a
        /// missing line gets an empty array, so the indices stay aligned with ShieldLines.
        /// </summary>
        private void CacheShield()
        {
            _shieldLines = Parts.ShieldLines;
            if (_shieldLines == null)
            {
                _shieldPts = new Vector3[0][];
                _lineDist = new float[0];
                return;
            }
            _shieldPts = new Vector3[_shieldLines.Length][];
            _lineDist = new float[_shieldLines.Length];
            for (int i = 0; i < _shieldLines.Length; i++)
            {
                LineRenderer line = _shieldLines[i];
                if (line == null)
                {
                    _shieldPts[i] = new Vector3[0];
                    continue;
                }
                int count = line.positionCount;
                var pts = new Vector3[count];
                for (int p = 0; p < count; p++) pts[p] = line.GetPosition(p);
                _shieldPts[i] = pts;
            }
        }

        /// <summary>
        /// Looks up the clips by name and puts the horn, heat-ray and hiss clips on their sources;
        /// the ambience source is set to loop.
        /// </summary>
        private void AssignAudio()
        {
            _clipHorn = AssetLoader.GetClip("horn");
            _clipHeat = AssetLoader.GetClip("heatray");
            _clipStep = AssetLoader.GetClip("footstep");
            _clipCreak = AssetLoader.GetClip("creak");
            _clipHiss = AssetLoader.GetClip("hiss");
            AudioClip ambience = AssetLoader.GetClip("ambience");
            if (Parts.HornAudio != null) Parts.HornAudio.clip = _clipHorn;
            if (Parts.BeamAudio != null) Parts.BeamAudio.clip = _clipHeat;
            if (Parts.ChargeAudio != null) Parts.ChargeAudio.clip = _clipHiss;
            if (Parts.AmbienceAudio != null)
            {
                Parts.AmbienceAudio.clip = ambience;
                Parts.AmbienceAudio.loop = true;
            }
        }

        /// <summary>
        /// Unity's per-frame entry. ManualUpdate's frame guard stops a double step if it is also
        /// called directly in the same frame.
        /// </summary>
        public void Update()
        {
            ManualUpdate();
        }

        /// <summary>
        /// Releases the tractor target and restores collisions for recently released bodies. It
        /// removes the walker from Main.ActiveTripods and destroys its material instances and
        /// part-owned assets; errors are logged rather than thrown.
        /// </summary>
        public void OnDestroy()
        {
            try
            {
                ReleaseTractor(false);
                for (int i = 0; i < _releasedBodies.Count; i++)
                    TripodHitbox.UnignoreBody(_releasedBodies[i]);
                _releasedBodies.Clear();
                _releasedUntil.Clear();
                if (Main.ActiveTripods != null) Main.ActiveTripods.Remove(this);
                if (_eyeMat != null) UnityEngine.Object.Destroy(_eyeMat);
                if (_cheekLMat != null) UnityEngine.Object.Destroy(_cheekLMat);
                if (_cheekRMat != null) UnityEngine.Object.Destroy(_cheekRMat);
                if (_eyeFogMat != null) UnityEngine.Object.Destroy(_eyeFogMat);
                if (Parts != null) Parts.DestroyOwnedAssets();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodController] OnDestroy: " + ex.Message);
            }
        }

        public void ManualUpdate()
        {
            // Does nothing before Initialize or once the rig is gone.
            if (!_initialized || Parts == null || Parts.Root == null) return;
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;
            // Caps the step at 0.1 s, so a long frame cannot push the springs, gait and timers far
            // ahead in one update.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;
            try
            {
                _age += dt;
                // Puppets take their motion from network state and skip perception and the AI.
                if (IsPuppet)
                {
                    PuppetUpdate(dt);
                    return;
                }
                // Perception runs first, so the state update sees this frame's look point and
                // alert. ScriptLook then overrides the look point.
                UpdatePerception(dt);
                if (ScriptLook.HasValue) _lookPoint = ScriptLook.Value;
                switch (_state)
                {
                    case AIState.Emerging: UpdateEmerging(dt); break;
                    case AIState.Walking: UpdateWalking(dt); break;
                    case AIState.Attacking: UpdateAttacking(dt); break;
                    case AIState.Dying: UpdateDying(dt); break;
                }
                // The emergence arm animation is finished as soon as any other state takes over.
                if (_arms != null && _state != AIState.Emerging)
                {
                    _arms.Finish();
                    _arms = null;
                }
                // Limp effects run only while walking or attacking.
                if (_crippled && _state != AIState.Dying && _state != AIState.Emerging)
                    UpdateCrippled(dt);
                UpdateStumble(dt);
                UpdateHood(dt);
                // ApplyBody runs after all motion and the hood update, so the transforms show this
                // frame's simulation; water, shield and eye effects then read those poses.
                ApplyBody();
                UpdateWater(dt);
                UpdateShield(dt);
                UpdateEye(dt);
                UpdateTractor(dt);
                UpdateDamageFx(dt);
                UpdateAmbientAudio(dt);
                TickScorches();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[TripodController] ManualUpdate error: " + ex);
            }
        }

        /// <summary>
        /// World centre of the hood bounds, or the component's own position when the hood is
        /// missing.
        /// </summary>
        public Vector3 GetAimPoint()
        {
            if (Parts == null || Parts.HoodPivot == null) return transform.position;
            return Parts.HoodPivot.TransformPoint(Parts.HoodBounds.center);
        }

        public Vector3 GroundPosition => new Vector3(_pos.x, GroundY, _pos.z);

        /// <summary>
        /// Cages count as present when the array has at least one entry and its first entry is
        /// non-null.
        /// </summary>
        public bool HasCages => Parts != null && Parts.Cages != null && Parts.Cages.Length != 0 && Parts.Cages[0] != null;

        public int CageCount => HasCages ? Parts.Cages.Length : 0;

        /// <summary>
        /// Grabbing is allowed only while walking or attacking, alive and not stumbling.
        /// </summary>
        public bool CanGrabNow => Parts != null && !IsDead
                                  && (_state == AIState.Walking || _state == AIState.Attacking)
                                  && !_stumbling;

        /// <summary>
        /// Any exception during the check counts as not seen.
        /// </summary>
        public bool CanSeePoint(Vector3 p)
        {
            try
            {
                return Parts != null && Parts.HoodPivot != null && CanSee(p);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For cage i it returns the world centre, a floor point 0.35 above the bottom of the cage
        /// bounds, the absolute half-extents scaled by the lossy scale, and the cage rotation. It
        /// returns false with zeroed outputs for an invalid index or a missing cage.
        /// </summary>
        public bool CagePoints(int i, out Vector3 floor, out Vector3 centre, out Vector3 half, out Quaternion rot)
        {
            floor = centre = half = Vector3.zero;
            rot = Quaternion.identity;
            if (!HasCages || i < 0 || i >= Parts.Cages.Length) return false;
            Transform cage = Parts.Cages[i];
            if (cage == null) return false;
            Bounds bounds = Parts.CageBounds[i];
            centre = cage.TransformPoint(bounds.center);
            floor = cage.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)) + cage.up * 0.35f;
            Vector3 scale = cage.lossyScale;
            half = new Vector3(Mathf.Abs(bounds.extents.x * scale.x), Mathf.Abs(bounds.extents.y * scale.y), Mathf.Abs(bounds.extents.z * scale.z));
            rot = cage.rotation;
            return true;
        }

        /// <summary>
        /// Shows the tractor beam from the origin to the given point while on. Turning it on lets
        /// go of any held object and plays the hiss only on the change from off to on. The width
        /// pulses between 2.4 and 4 at 18 rad/s and tapers to half at the far end.
        /// </summary>
        public void SetPlayerTractor(bool on, Vector3 to)
        {
            bool wasOn = _playerTractor;
            _playerTractor = on;
            if (Parts == null || Parts.TractorBeam == null || Parts.TractorOrigin == null) return;
            LineRenderer beam = Parts.TractorBeam;
            if (!on)
            {
                beam.enabled = false;
                return;
            }
            if (_tractorBody != null) ReleaseTractor(false);
            if (!wasOn) PlayOneShot(Parts.ChargeAudio, _clipHiss, 0.8f, 1.1f);
            beam.enabled = true;
            beam.SetPosition(0, Parts.TractorOrigin.position);
            beam.SetPosition(1, to);
            float width = 4f * (0.8f + 0.2f * Mathf.Sin(Time.time * 18f));
            beam.startWidth = width;
            beam.endWidth = width * 0.5f;
        }

        /// <summary>
        /// Moves the step audio source to the cage point before playing, so the sound comes from
        /// there.
        /// </summary>
        public void OnPlayerCaged(Vector3 at)
        {
            if (Parts == null) return;
            if (Parts.StepAudio != null) Parts.StepAudio.transform.position = at;
            PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 1.35f);
            ExplosionVFX.SpawnImpactSparks(at, Vector3.up, false, 10);
        }

        /// <summary>
        /// Same placement as OnPlayerCaged, with a lower-pitched creak and downward sparks.
        /// </summary>
        public void OnCageBurst(Vector3 at)
        {
            if (Parts == null) return;
            if (Parts.StepAudio != null) Parts.StepAudio.transform.position = at;
            PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.8f);
            BattleFX.Sparks(at, Vector3.down, false, 30);
        }

        /// <summary>
        /// Unit heading for _yaw, with 0° pointing along +z and 90° along +x, matching the
        /// Atan2(dx, dz) bearings used throughout.
        /// </summary>
        public Vector3 Forward => new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_yaw * Mathf.Deg2Rad));

        public float CurrentSpeed => _currentSpeed;

        /// <summary>
        /// Puppets forward damage to the authority. Against an active shield, normal damage only
        /// drains the shield, while bypassing damage drains 35 % of the amount from the shield and
        /// still hits health in full. With DamageFloorFraction 0.5 and MaxHealth 1000, Health 600
        /// taking 200 ends at 500, and Health 450 stays at 450. Reaching 0 starts dying.
        /// </summary>
        public void TakeDamage(float amount, bool bypassShield)
        {
            if (_state == AIState.Dying || amount <= 0f) return;
            if (IsPuppet)
            {
                NetSync.RequestDamage(NetId, amount, bypassShield);
                return;
            }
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
            if (DamageFloorFraction > 0f)
            {
                float floor = MaxHealth * DamageFloorFraction;
                if (next < floor) next = Mathf.Min(Health, floor);
            }
            Health = next;
            if (Verbose)
                MelonLogger.Msg("[TripodController] Health " + Health.ToString("F0") + "/" + MaxHealth.ToString("F0"));
            if (Health <= 0f)
            {
                Health = 0f;
                BeginDying();
            }
        }

        public void OnShieldImpact(Vector3 worldPoint)
        {
            OnShieldImpact(worldPoint, 0.5f);
        }

        /// <summary>
        /// Ripples are limited to one per 0.04 s unless the strength is 0.8 or more; strong hits
        /// also hiss through the horn source.
        /// </summary>
        public void OnShieldImpact(Vector3 worldPoint, float strength)
        {
            if (Parts == null) return;
            if (Time.time < _nextRipple && strength < 0.8f) return;
            _nextRipple = Time.time + 0.04f;
            GetShieldEllipsoid(out Vector3 centre, out Vector3 radii);
            BattleFX.ShieldRipple(centre, radii, worldPoint, strength, ShieldColor());
            if (strength >= 0.8f)
                PlayOneShot(Parts.StepAudio, _clipHiss, 0.5f, UnityEngine.Random.Range(1.6f, 1.9f));
        }

        private Color ShieldColor()
        {
            float frac = Mathf.Clamp01(_shieldEnergy / ShieldCapacity);
            return Color.Lerp(ShieldWarn, ShieldBase, Sst(0.1f, 0.5f, frac));
        }

        /// <summary>
        /// Builds the shield ellipsoid from the ground up to ShieldTopMargin above the hood, at
        /// least 20 tall. With ry = height / 1.6 and the centre 0.6 × ry up, the top touches the
        /// hood top and the bottom lies 0.4 × ry below ground. Without parts, a 70-unit height
        /// gives ry 43.75, centre 26.25 up and horizontal radius max(21.5 / 0.8, 14 / 0.6) =
        /// 26.875.
        /// </summary>
        public void GetShieldEllipsoid(out Vector3 centre, out Vector3 radii)
        {
            float bottom = GroundY;
            float top = bottom + 70f;
            float hoodRadius = 14f;
            if (Parts != null && Parts.HoodPivot != null)
            {
                top = Parts.HoodPivot.position.y + Parts.HoodBounds.max.y + ShieldTopMargin;
                hoodRadius = Mathf.Max(Parts.HoodBounds.extents.x, Parts.HoodBounds.extents.z) + 4f;
            }
            top = Mathf.Max(top, bottom + 20f);
            float ry = (top - bottom) / 1.6f;
            float cy = bottom + 0.6f * ry;
            float rxz = Mathf.Max(((Parts != null ? Parts.FootReach : 13.5f) + ShieldSideMargin) / 0.8f, hoodRadius / 0.6f);
            centre = new Vector3(_pos.x, cy, _pos.z);
            radii = new Vector3(rxz, ry, rxz);
        }

        /// <summary>
        /// Scales the segment into the ellipsoid's unit-sphere space, solves |a + d·t|² = 1 and
        /// takes the smaller root as the entry point. There is no hit while emerging, when the
        /// start is already inside, when the segment has no length or misses, or when entry falls
        /// outside t 0–1. The normal is the ellipsoid gradient, the unit-space point divided by the
        /// radii, normalised.
        /// </summary>
        public bool ShieldSegmentHit(Vector3 p0, Vector3 p1, out Vector3 point, out Vector3 normal)
        {
            point = p0;
            normal = Vector3.up;
            if (!ShieldActive || _state == AIState.Emerging) return false;
            GetShieldEllipsoid(out Vector3 centre, out Vector3 radii);
            Vector3 a = new Vector3((p0.x - centre.x) / radii.x, (p0.y - centre.y) / radii.y, (p0.z - centre.z) / radii.z);
            Vector3 b = new Vector3((p1.x - centre.x) / radii.x, (p1.y - centre.y) / radii.y, (p1.z - centre.z) / radii.z);
            if (a.sqrMagnitude <= 1f) return false;
            Vector3 d = b - a;
            float qa = Vector3.Dot(d, d);
            if (qa < 1e-10f) return false;
            float qb = 2f * Vector3.Dot(a, d);
            float qc = Vector3.Dot(a, a) - 1f;
            float disc = qb * qb - 4f * qa * qc;
            if (disc < 0f) return false;
            float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
            if (t < 0f || t > 1f) return false;
            point = Vector3.Lerp(p0, p1, t);
            Vector3 unit = a + d * t;
            normal = new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized;
            return true;
        }

        /// <summary>
        /// Uses AttackRange as the range limit.
        /// </summary>
        public bool RequestAttackPoint(Vector3 point)
        {
            return RequestAttackPoint(point, AttackRange);
        }

        /// <summary>
        /// Does not override the hunting check.
        /// </summary>
        public bool RequestAttackPoint(Vector3 point, float maxRange)
        {
            return RequestAttackPoint(point, maxRange, false);
        }

        /// <summary>
        /// Starts a heat-ray attack on an arbitrary point, only for a non-puppet, non-Uberpod
        /// walker that is walking, not stumbling, off cooldown and within maxRange. Unless
        /// evenWhileHunting is set, a walker that is hunting and sees the player refuses.
        /// </summary>
        public bool RequestAttackPoint(Vector3 point, float maxRange, bool evenWhileHunting)
        {
            if (IsPuppet || IsUberpod) return false;
            if (_state != AIState.Walking || _stumbling || _attackCooldown > 0f) return false;
            if (!evenWhileHunting && _alert == TripodAlert.Hunting && _seesPlayer) return false;
            if (Flat(_pos, point) > maxRange) return false;
            _attackingVehicle = true;
            _vehicleTarget = point;
            _lookPoint = point;
            _attackReach = 0f;
            BeginAttack();
            return true;
        }

        /// <summary>
        /// Same checks as RequestAttackPoint, then widens the give-up range of aim and charge to
        /// maxRange.
        /// </summary>
        public bool RequestAttackAirTarget(Vector3 point, float maxRange)
        {
            if (!RequestAttackPoint(point, maxRange)) return false;
            _attackReach = maxRange;
            return true;
        }

        /// <summary>
        /// Lets the caller move the target while an attack on a point is running.
        /// </summary>
        public void UpdateAttackPoint(Vector3 point)
        {
            if (_attackingVehicle) _vehicleTarget = point;
        }

        public bool IsAttackingPoint => _attackingVehicle;

        public void OnEyeHit()
        {
            _eyeFlash = 1f;
        }

        /// <summary>
        /// Turning the shield on refills it and clears any down time; turning it off only clears
        /// the flag.
        /// </summary>
        public void SetShieldEnabled(bool on)
        {
            if (_shieldEnabled == on) return;
            _shieldEnabled = on;
            if (on)
            {
                _shieldEnergy = ShieldCapacity;
                _shieldDownTimer = 0f;
                _shieldPop = 0f;
            }
        }

        /// <summary>
        /// Starts StumbleSeconds of sagging, cancels any attack and shakes cameras and controllers.
        /// It is ignored while emerging, dying or already stumbling.
        /// </summary>
        public void TriggerHeavyStumble()
        {
            if (_state == AIState.Dying || _state == AIState.Emerging || _stumbling) return;
            _stumbling = true;
            _stumbleT = 0f;
            AbortAttack();
            PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.7f);
            ExplosionVFX.ShakeFromDistance(Parts.Root.position, 600f, 1f, 1.4f);
            ExplosionVFX.PulseControllers(0.9f, 0.5f);
            BurstDust(Parts.Root.position, 40);
        }

        public TripodAlert Alert => _alert;

        public bool SeesPlayer => _seesPlayer;

        // =====================================================================
        //  Perception
        // =====================================================================
        private void UpdatePerception(float dt)
        {
            // Refreshes the tracked head every frame, falling back to the main camera when
            // PlayerTargets gives no head and reports none hidden. On each perception tick it
            // decides _seesPlayer with raycasts. Awareness then builds or decays, and the alert
            // machine picks the look point: the seen head or last known position while hunting,
            // the last known position while investigating, or the patrol destination.
            if (_state == AIState.Dying) return;
            bool hasHead = PickTrackedHead(out Vector3 head);
            if (!hasHead && PlayerTargets.HiddenCount == 0)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    head = cam.transform.position;
                    hasHead = true;
                }
            }
            if (hasHead)
            {
                _lastTarget = head;
                _hasTarget = true;
            }
            // While emerging the walker cannot see and looks at its patrol destination.
            if (_state == AIState.Emerging)
            {
                _seesPlayer = false;
                _lookPoint = _searchDest;
                return;
            }

            _perceptionTimer -= dt;
            if (_perceptionTimer <= 0f)
            {
                _perceptionTimer = PerceptionInterval + UnityEngine.Random.Range(0f, 0.08f);
                _seesPlayer = hasHead && CanSee(head);
                // When the tracked head is hidden and several heads exist, the nearest visible one
                // within SightRange becomes the target and the new tracked head.
                if (!_seesPlayer && _heads.Count > 1)
                {
                    int best = -1;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < _heads.Count; i++)
                    {
                        float dist = Flat(_pos, _heads[i]);
                        if (dist < bestDist && dist <= SightRange && CanSee(_heads[i]))
                        {
                            best = i;
                            bestDist = dist;
                        }
                    }
                    if (best >= 0)
                    {
                        head = _heads[best];
                        _trackedHead = head;
                        _hasTracked = true;
                        _seesPlayer = true;
                        _lastTarget = head;
                    }
                }
            }
            else if (!hasHead)
            {
                // Between ticks _seesPlayer keeps its last value, unless the head has vanished
                // altogether.
                _seesPlayer = false;
            }

            float range = hasHead ? Flat(_pos, head) : 99999f;
            if (_seesPlayer)
            {
                Vector3 toHead = head - Parts.HoodPivot.position;
                float bearing = Mathf.Atan2(toHead.x, toHead.z) * Mathf.Rad2Deg;
                // In view means within SightHalfFovDeg of the hood's world yaw (body yaw plus hood
                // yaw), or close enough to sense.
                bool inView = Mathf.Abs(Mathf.DeltaAngle(_yaw + _hoodYaw, bearing)) <= SightHalfFovDeg
                              || range <= ProximitySenseRange;
                if (inView)
                    _awareness = Mathf.Min(1f, _awareness + dt * (1f + 2f * (1f - Mathf.Clamp01(range / SightRange))) / SpotSeconds);
                else
                    _awareness = Mathf.Max(0f, _awareness - dt * 0.5f);
            }
            else
            {
                _awareness = Mathf.Max(0f, _awareness - dt * 0.5f);
            }

            // Awareness can only switch the alert to Hunting; dropping back happens in the alert
            // machine below.
            if (_alert != TripodAlert.Hunting && _seesPlayer && _awareness >= 1f)
            {
                _alert = TripodAlert.Hunting;
                _lostTimer = 0f;
                _scanning = false;
                _lastSeenPos = head;
                MelonLogger.Msg("[TripodController] Tripod spotted the player.");
            }

            // While attacking a point the alert machine is skipped, so the look point stays on the
            // vehicle target.
            if (_attackingVehicle && _state == AIState.Attacking)
            {
                _lookPoint = _vehicleTarget;
                return;
            }

            switch (_alert)
            {
                case TripodAlert.Hunting:
                    if (_seesPlayer)
                    {
                        _lastSeenPos = head;
                        _lostTimer = 0f;
                    }
                    else
                    {
                        _lostTimer += dt;
                        // After LoseSightGrace seconds without sight the walker walks to the last
                        // known position, for up to InvestigateSeconds.
                        if (_lostTimer >= LoseSightGrace)
                        {
                            _alert = TripodAlert.Investigating;
                            _investigateTimer = InvestigateSeconds;
                            MelonLogger.Msg("[TripodController] Tripod lost sight of the player; checking the last known position.");
                        }
                    }
                    _lookPoint = _seesPlayer ? head : _lastSeenPos;
                    return;
                case TripodAlert.Investigating:
                    _investigateTimer -= dt;
                    if (Flat(_pos, _lastSeenPos) < ArriveDistance || _investigateTimer <= 0f)
                    {
                        _alert = TripodAlert.Patrolling;
                        _scanning = false;
                        PickPatrolDest();
                        MelonLogger.Msg("[TripodController] Tripod gave up and went back to patrolling.");
                    }
                    _lookPoint = _lastSeenPos;
                    return;
                default:
                    // Patrol: on arriving within ArriveDistance it pauses for PatrolPauseSeconds
                    // to scan, then picks a new destination. If the search timer runs out first,
                    // it picks anew without arriving.
                    _searchTimer -= dt;
                    if (Flat(_pos, _searchDest) < ArriveDistance)
                    {
                        if (!_scanning)
                        {
                            _scanning = true;
                            _scanTimer = PatrolPauseSeconds;
                        }
                        else
                        {
                            _scanTimer -= dt;
                            if (_scanTimer <= 0f)
                            {
                                _scanning = false;
                                PickPatrolDest();
                            }
                        }
                    }
                    else if (_searchTimer <= 0f)
                    {
                        PickPatrolDest();
                    }
                    _lookPoint = _searchDest;
                    return;
            }
        }

        /// <summary>
        /// Fills the shared head list. With several heads it keeps the one nearest in 3D to the
        /// previously tracked head, or, if none has been tracked yet, the one nearest to the body
        /// on the ground plane.
        /// </summary>
        private bool PickTrackedHead(out Vector3 head)
        {
            head = Vector3.zero;
            int count = PlayerTargets.Get(_heads, true);
            if (count == 0) return false;
            int best = 0;
            if (count > 1)
            {
                Vector3 reference = _hasTracked ? _trackedHead : _pos;
                float bestSq = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    Vector3 h = _heads[i];
                    float dx = h.x - reference.x;
                    float dy = _hasTracked ? h.y - reference.y : 0f;
                    float dz = h.z - reference.z;
                    float sq = dx * dx + dy * dy + dz * dz;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        best = i;
                    }
                }
            }
            head = _heads[best];
            _trackedHead = head;
            _hasTracked = true;
            return true;
        }

        /// <summary>
        /// A scripted destination is used directly, with a 9999 s timer. Otherwise up to 14 random
        /// bearings at a patrol distance, halved after the eighth attempt, are tested with
        /// PatrolPathHasGround. If none passes, the walker heads PatrolMinDistance back behind
        /// itself, within ±40°. Destinations sit 2 above GroundY with a 90 s timer.
        /// </summary>
        private void PickPatrolDest()
        {
            if (ScriptedDest.HasValue)
            {
                Vector3 scripted = ScriptedDest.Value;
                _searchDest = new Vector3(scripted.x, GroundY + 2f, scripted.z);
                _searchTimer = 9999f;
                return;
            }
            Vector3 dest = Vector3.zero;
            bool found = false;
            for (int attempt = 0; attempt < 14 && !found; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, 6.2832f);
                float dist = UnityEngine.Random.Range(PatrolMinDistance, PatrolMaxDistance) * (attempt < 8 ? 1f : 0.5f);
                Vector3 candidate = new Vector3(_pos.x + Mathf.Sin(angle) * dist, GroundY, _pos.z + Mathf.Cos(angle) * dist);
                if (PatrolPathHasGround(candidate))
                {
                    dest = candidate;
                    found = true;
                }
            }
            if (!found)
            {
                float back = (_yaw + 180f + UnityEngine.Random.Range(-40f, 40f)) * Mathf.Deg2Rad;
                dest = new Vector3(_pos.x + Mathf.Sin(back) * PatrolMinDistance, GroundY, _pos.z + Mathf.Cos(back) * PatrolMinDistance);
            }
            _searchDest = new Vector3(dest.x, GroundY + 2f, dest.z);
            _searchTimer = 90f;
        }

        /// <summary>
        /// Samples the straight path about every 50 units; a 300-unit path gives 6 samples at 50,
        /// 100 … 300. Each sample needs a raycast hit, from 80 above GroundY, lying within 40 of
        /// GroundY. The last sample also needs a surface normal y of at least 0.6, a slope of about
        /// 53° or less.
        /// </summary>
        private bool PatrolPathHasGround(Vector3 target)
        {
            Vector3 from = new Vector3(_pos.x, GroundY, _pos.z);
            float dist = Vector3.Distance(from, target);
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 50f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, target, (float)i / steps);
                if (!Physics.Raycast(new Vector3(p.x, GroundY + 80f, p.z), Vector3.down, out RaycastHit hit, 300f, -1, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(hit.point.y - GroundY) > 40f) return false;
                if (i == steps && hit.normal.y < 0.6f) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks from the hood bounds centre. A submerged head is visible only within
        /// UnderwaterSightRange. Either the head or a point 0.8 below it being clear counts as
        /// seen.
        /// </summary>
        private bool CanSee(Vector3 head)
        {
            Vector3 eye = Parts.HoodPivot.TransformPoint(Parts.HoodBounds.center);
            float dist = Vector3.Distance(eye, head);
            if (dist > SightRange) return false;
            if (dist > UnderwaterSightRange && FluidLabBridge.IsSubmerged(head)) return false;
            return LineClear(eye, head) || LineClear(eye, head + Vector3.down * 0.8f);
        }

        /// <summary>
        /// Casts up to six hops, each stopping 1 unit short of the target. Hits on any
        /// TripodHitbox, or on dynamic bodies lighter than 400, are stepped past 0.2 beyond the
        /// hit. A body whose root name contains RigManager or PhysicsRig counts as reaching the
        /// player. Anything else blocks, as does running out of hops.
        /// </summary>
        private bool LineClear(Vector3 from, Vector3 to)
        {
            Vector3 origin = from;
            for (int hop = 0; hop < 6; hop++)
            {
                Vector3 dir = to - origin;
                float dist = dir.magnitude - 1f;
                if (dist <= 0.5f) return true;
                dir.Normalize();
                if (!Physics.Raycast(origin, dir, out RaycastHit hit, dist, -1, QueryTriggerInteraction.Ignore))
                    return true;
                Collider col = hit.collider;
                if (col == null) return true;
                if (col.GetComponentInParent<TripodHitbox>() != null)
                {
                    origin = hit.point + dir * 0.2f;
                    continue;
                }
                Rigidbody body = col.attachedRigidbody;
                if (body != null)
                {
                    string rootName = body.transform.root.name;
                    if (rootName.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0
                        || rootName.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (!body.isKinematic && body.mass < 400f)
                    {
                        origin = hit.point + dir * 0.2f;
                        continue;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sums unit directions away from each live walker closer than SeparationRange, weighted 1
        /// − distance / range; one neighbour 55 away with range 110 adds 0.5 away from it. Two
        /// walkers at the same spot push along a random direction.
        /// </summary>
        private Vector3 Separation()
        {
            Vector3 push = Vector3.zero;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController other = Main.ActiveTripods[i];
                if (other == null || other == this || other.IsDead) continue;
                Vector3 otherPos = other.GroundPosition;
                float dx = _pos.x - otherPos.x;
                float dz = _pos.z - otherPos.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist >= SeparationRange) continue;
                if (dist < 0.1f)
                {
                    dx = UnityEngine.Random.Range(-1f, 1f);
                    dz = UnityEngine.Random.Range(-1f, 1f);
                    dist = Mathf.Max(0.1f, Mathf.Sqrt(dx * dx + dz * dz));
                }
                float weight = 1f - dist / SeparationRange;
                push += new Vector3(dx / dist, 0f, dz / dist) * weight;
            }
            return push;
        }

        /// <summary>
        /// Sets or clears the scripted destination. Setting one while active drops the alert to
        /// Patrolling and re-picks the destination at once.
        /// </summary>
        public void ScriptWalkTo(Vector3? dest)
        {
            ScriptedDest = dest;
            if (dest.HasValue && _state != AIState.Emerging && _state != AIState.Dying)
            {
                _alert = TripodAlert.Patrolling;
                _scanning = false;
                PickPatrolDest();
            }
        }

        /// <summary>
        /// Makes the walker hunt toward the given point immediately, fully aware, and clears script
        /// overrides. It is ignored while emerging or dying.
        /// </summary>
        public void Alarm(Vector3 at)
        {
            if (_state == AIState.Dying || _state == AIState.Emerging) return;
            ScriptedDest = null;
            ScriptLook = null;
            _alert = TripodAlert.Hunting;
            _awareness = 1f;
            _lostTimer = 0f;
            _scanning = false;
            _lastSeenPos = at;
            _lastTarget = at;
            _hasTarget = true;
            MelonLogger.Msg("[TripodController] Tripod's probe found the player.");
        }

        /// <summary>
        /// Arrived means within ArriveDistance + 4 of the scripted destination on the ground plane.
        /// </summary>
        public bool ArrivedAtScript => ScriptedDest.HasValue && Flat(_pos, ScriptedDest.Value) < ArriveDistance + 4f;

        public bool IsEmerging => _state == AIState.Emerging;

        /// <summary>
        /// Snaps yaw toward p, ignoring points within 0.1, and keeps the current look height.
        /// During emergence the buried feet are re-placed for the new yaw.
        /// </summary>
        public void FaceTowards(Vector3 p)
        {
            float dx = p.x - _pos.x;
            float dz = p.z - _pos.z;
            if (dx * dx + dz * dz < 0.01f) return;
            _yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            _lookPoint = new Vector3(p.x, _lookPoint.y, p.z);
            if (_state == AIState.Emerging) ReplantForYaw();
        }

        /// <summary>
        /// Recomputes the walk and burst-out points for the current yaw. Each foot moves to its new
        /// burst-out point while keeping how far it was below its old walk point, so a buried foot
        /// stays buried by the same amount. Exceptions are ignored.
        /// </summary>
        private void ReplantForYaw()
        {
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 near = HomeFoot(i);
                    near.y = FootGroundAt(near);
                    Vector3 oldNear = _emergeNear[i];
                    _emergeNear[i] = near;
                    Vector3 home = near;
                    float spread = i == 0 ? EmergeSpreadBack : EmergeSpreadSide;
                    if (spread > 1.001f)
                    {
                        home = new Vector3(_pos.x + (near.x - _pos.x) * spread, GroundY, _pos.z + (near.z - _pos.z) * spread);
                        home.y = FootGroundAt(home);
                    }
                    _emergeHome[i] = home;
                    float buried = oldNear.y - _footPos[i].y;
                    _footPos[i] = new Vector3(home.x, home.y - Mathf.Max(0f, buried), home.z);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips the emergence: the feet go on their walk points, all once-only events are marked
        /// done, the arms are finished, the body sits on the ground with the eye on, and the walker
        /// starts walking with a 3 s attack cooldown. Called outside Emerging, it only sets
        /// _standWhenReady, which Initialize checks after entering Emerging.
        /// </summary>
        public void StandNow()
        {
            if (_state != AIState.Emerging)
            {
                _standWhenReady = true;
                return;
            }
            _standWhenReady = false;
            for (int i = 0; i < 3; i++)
            {
                _footPos[i] = _emergeNear[i];
                _legStarted[i] = _legLanded[i] = true;
                _emergeSteppedIn[i] = true;
                _emergeBow[i] = 0f;
                _emergeToeTilt[i] = 0f;
            }
            if (!_armsTried)
            {
                _armsTried = true;
                _arms = TripodArmsAnim.Create(Parts);
            }
            if (_arms != null)
            {
                _arms.Finish();
                _arms = null;
            }
            _cracksDone = _hoodBreakDone = _standDone = _emergeHornDone = _hornShockDone = true;
            _rootY = GroundY;
            _state = AIState.Walking;
            _attackCooldown = 3f;
            _eyePower = 1f;
            _emergePitch = 0f;
            _emergeLookYaw = 0f;
            ApplyBody();
        }

        /// <summary>
        /// Body-rise progress from 0 to 1. A head-first rise uses the whole clock over
        /// HeadFirstSeconds; otherwise it is the time past the leg phase over BodyRiseSeconds.
        /// Outside emergence it is 1.
        /// </summary>
        public float BodyRiseProgress
        {
            get
            {
                if (_state != AIState.Emerging) return 1f;
                if (HeadFirstRise) return Mathf.Clamp01(_emergeT / Mathf.Max(0.01f, HeadFirstSeconds));
                float riseStart = TremorSeconds + LegStride * 2f + LegThrustSeconds + LegSettleSeconds;
                return Mathf.Clamp01((_emergeT - riseStart) / Mathf.Max(0.01f, BodyRiseSeconds));
            }
        }

        /// <summary>
        /// Plays the horn, swallowing any error.
        /// </summary>
        public void HornNow()
        {
            try
            {
                PlayHorn();
            }
            catch
            {
            }
        }

        // =====================================================================
        //  Emergence
        // =====================================================================
        private void UpdateEmerging(float dt)
        {
            // Timeline with the default values: tremor 0–4 s, leg thrusts starting at 4, 6.6 and
            // 9.2 s, body rise 12.4–22.4 s, stand 22.4–24.9 s, horn at 24.9 s with the shockwave
            // 0.6 s later, and walking from 27.9 s or once the arms finish. The clock runs at
            // EmergeTimeScale.
            if (HeadFirstRise)
            {
                UpdateHeadFirst(dt);
                return;
            }
            _emergeT += dt * EmergeTimeScale;
            float tremorEnd = TremorSeconds;
            float legsEnd = tremorEnd + LegStride * 2f + LegThrustSeconds + LegSettleSeconds;
            float riseEnd = legsEnd + BodyRiseSeconds;
            float standEnd = riseEnd + StandSeconds;
            float buriedY = GroundY - EmergeBodyDepth;
            Vector3 centre = GroundPosition;

            if (!_armsTried)
            {
                _armsTried = true;
                _arms = TripodArmsAnim.Create(Parts);
            }
            // Arm time counts from HoodArms.DelayAfterHorn after the stand ends, so it is negative
            // before then.
            if (_arms != null) _arms.Set(_emergeT - (standEnd + HoodArms.DelayAfterHorn));
            float finishAt = EmergeSeconds;
            // An unfinished arm animation pushes the finish time to 0.3 s after its end.
            if (_arms != null && !_arms.Done)
                finishAt = Mathf.Max(finishAt, standEnd + HoodArms.DelayAfterHorn + _arms.Seconds + 0.3f);

            if (!_cracksDone)
            {
                _cracksDone = true;
                MovieFX.SpawnGroundCracks(centre, 30f, tremorEnd + LegStride * 2f);
                PlayOneShot(Parts.StepAudio, AssetLoader.GetClip("thunder"), 1f, 0.35f);
            }

            if (_emergeT < legsEnd)
            {
                // Tremor strength ramps from 0 to 1 over the tremor phase, and puffs speed up from
                // every 0.5 s to every 0.12 s.
                float tremor = Mathf.Clamp01(_emergeT / tremorEnd);
                _tremorPuffT -= dt;
                if (_tremorPuffT <= 0f)
                {
                    _tremorPuffT = Mathf.Lerp(0.5f, 0.12f, tremor);
                    Vector2 off = UnityEngine.Random.insideUnitCircle * 26f;
                    Vector3 puff = new Vector3(centre.x + off.x, 0f, centre.z + off.y);
                    puff.y = GroundHeightAt(puff);
                    // Puffs over liquid become wakes on the surface instead of dust.
                    if (FluidLabBridge.SurfaceAt(puff, 0f, out float level, out LiquidKind kind) && puff.y < level)
                    {
                        BattleFX.WaterWake(new Vector3(puff.x, level, puff.z), 1f + 1.5f * tremor, kind);
                    }
                    else
                    {
                        BurstDust(puff, 4 + Mathf.RoundToInt(6f * tremor));
                        MovieFX.Footfall(puff);
                    }
                }
                _shakeTimer -= dt;
                if (_shakeTimer <= 0f)
                {
                    _shakeTimer = 0.25f;
                    ExplosionVFX.ShakeFromDistance(centre, 500f, Mathf.Lerp(0.15f, 0.65f, tremor), 0.3f);
                }
            }

            for (int i = 0; i < 3; i++)
            {
                // Time since this leg's thrust began; negative means the leg is still buried.
                float legT = _emergeT - tremorEnd - i * LegStride;
                Vector3 home = _emergeHome[i];
                float buriedFootY = GroundY - EmergeFootDepth;
                float footY;
                Vector3 wobble = Vector3.zero;
                _emergeBow[i] = 0f;
                _emergeToeTilt[i] = 0f;
                if (legT <= 0f)
                {
                    footY = buriedFootY;
                }
                else
                {
                    if (!_legStarted[i])
                    {
                        _legStarted[i] = true;
                        BurstDust(home, 40);
                        MovieFX.GroundBurst(home, 2.2f);
                        BattleFX.DustRing(home, 14f);
                        ExplosionVFX.ShakeFromDistance(home, 500f, 0.9f, 0.5f);
                        PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.6f);
                        PlayOneShot(Parts.StepAudio, _clipStep, 0.8f, 0.5f);
                    }
                    if (legT < LegThrustSeconds)
                    {
                        float t = legT / LegThrustSeconds;
                        // Cubic ease-out: the foot leaves the ground fast and slows into the
                        // overshoot peak LegThrustHeight above home, while its wobble shrinks to
                        // zero.
                        float ease = 1f - (1f - t) * (1f - t) * (1f - t);
                        footY = Mathf.Lerp(buriedFootY, home.y + LegThrustHeight, ease);
                        wobble = new Vector3(Mathf.Sin(legT * 3.1f + i), 0f, Mathf.Cos(legT * 2.7f + i * 2f)) * (1.6f * (1f - t));
                        _emergeBow[i] = 4f * Mathf.Sin(t * Mathf.PI);
                        _emergeToeTilt[i] = 40f * (1f - t * 0.5f);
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
                        // Settles from the peak down to home along s², speeding up into the
                        // landing.
                        footY = Mathf.Lerp(home.y + LegThrustHeight, home.y, s * s);
                        _emergeToeTilt[i] = 20f * (1f - s);
                    }
                    else
                    {
                        footY = home.y;
                        // The landing is placed and announced only once per leg.
                        if (!_legLanded[i])
                        {
                            _legLanded[i] = true;
                            _footPos[i] = new Vector3(home.x, home.y, home.z);
                            OnFootLanded(i);
                            BattleFX.DustRing(home, 10f);
                        }
                        // While the body rises, the landed legs bow in a single sine arch.
                        if (_emergeT > legsEnd && _emergeT < riseEnd)
                            _emergeBow[i] = 3f * Mathf.Sin(Mathf.Clamp01((_emergeT - legsEnd) / BodyRiseSeconds) * Mathf.PI);

                        Vector3 near = _emergeNear[i];
                        if ((near - home).sqrMagnitude > 0.01f)
                        {
                            float rise = Mathf.Clamp01((_emergeT - legsEnd) / BodyRiseSeconds);
                            // Slot order puts foot 1 first, then foot 2, then foot 0.
                            int slot = i == 0 ? 2 : i - 1;
                            float step = Mathf.Clamp01((rise - EmergeStepInStart - slot * EmergeStepInGap) / EmergeStepInLength);
                            // Any step-in still running is completed when the rise ends.
                            if (_emergeT >= riseEnd) step = 1f;
                            if (step > 0f)
                            {
                                // Smoothstep travel from the burst-out point to the walk point,
                                // with a sine arc of EmergeStepInLift on top.
                                float ease = step * step * (3f - 2f * step);
                                Vector3 flat = Vector3.Lerp(home, near, ease);
                                footY = Mathf.Lerp(home.y, near.y, ease) + EmergeStepInLift * Mathf.Sin(Mathf.PI * step);
                                home = new Vector3(flat.x, home.y, flat.z);
                                _emergeBow[i] = 0f;
                                if (step >= 1f && !_emergeSteppedIn[i])
                                {
                                    _emergeSteppedIn[i] = true;
                                    OnFootLanded(i);
                                    BattleFX.DustRing(near, 8f);
                                }
                            }
                        }
                    }
                }
                _footPos[i] = new Vector3(home.x + wobble.x, footY, home.z + wobble.z);
            }

            float riseT = _emergeT - legsEnd;
            if (riseT <= 0f)
            {
                _rootY = buriedY;
                _emergePitch = 25f;
            }
            else
            {
                // The body rises in three heaves. Each third of the rise moves it a third of the
                // way, using a smoothstep between 15 % and 85 % of that third, so it pauses
                // between heaves. At rise 0.5: heave 1, within 0.5, lift (1 + 0.5) / 3 = 0.5.
                float rise = Mathf.Clamp01(riseT / BodyRiseSeconds);
                const float heaves = 3f;
                float heave = Mathf.Floor(rise * heaves);
                float within = rise * heaves - heave;
                float lift = (heave + Sst(0.15f, 0.85f, within)) / heaves;
                _rootY = Mathf.Lerp(buriedY, GroundY, lift);
                // Pitch eases from 25° to 0 over the second part of the rise, with a sway that
                // fades as the rise completes.
                _emergePitch = Mathf.Lerp(25f, 0f, Sst(0.3f, 1f, rise)) + 2f * Mathf.Sin(_emergeT * 2.2f) * (1f - rise);

                // At 22 % of the rise (about 2.2 s in with the defaults) the hood breaks the
                // surface, throwing a dust ring or a water ring and splash.
                if (!_hoodBreakDone && rise > 0.22f)
                {
                    _hoodBreakDone = true;
                    MovieFX.GroundBurst(centre, 4f);
                    if (FluidLabBridge.SurfaceAt(centre, 0f, out float level, out LiquidKind kind) && centre.y < level)
                    {
                        Vector3 crest = new Vector3(centre.x, level, centre.z);
                        BattleFX.WaterRing(crest, 45f, kind);
                        FluidLabBridge.Splash(crest, 25f, 3f);
                    }
                    else
                    {
                        BattleFX.DustRing(centre, 45f);
                        BurstDust(centre, 80);
                    }
                    ExplosionVFX.ShakeFromDistance(centre, 900f, 1f, 0.9f);
                    ExplosionVFX.PulseControllers(0.8f, 0.7f);
                    PlayOneShot(Parts.StepAudio, AssetLoader.GetClip("thunder"), 1f, 0.5f);
                }
                // Dirt falls from random hood points every 0.08 s until the rise completes; in
                // liquid, only points above the surface give cascades.
                if (_hoodBreakDone && rise < 1f)
                {
                    _dirtFallT -= dt;
                    if (_dirtFallT <= 0f && Parts.HoodPivot != null)
                    {
                        _dirtFallT = 0.08f;
                        Vector3 fall = RandomHoodPoint();
                        if (FluidLabBridge.SurfaceAt(centre, 0f, out float level, out LiquidKind kind) && centre.y < level)
                        {
                            if (fall.y > level + 0.5f) BattleFX.WaterCascade(fall, 2.5f, kind);
                        }
                        else
                        {
                            BattleFX.DirtFall(fall, 2.5f);
                        }
                    }
                }
                _dustTimer -= dt;
                if (_dustTimer <= 0f && rise < 0.95f)
                {
                    _dustTimer = 0.3f;
                    BurstDust(centre, 16);
                }
                _shakeTimer -= dt;
                if (_shakeTimer <= 0f)
                {
                    _shakeTimer = 0.25f;
                    ExplosionVFX.ShakeFromDistance(centre, 600f, 0.7f * (1f - rise * 0.5f), 0.3f);
                }
                // Occasional creak near the start of the second and third heaves.
                if (within < 0.2f && heave >= 1f && UnityEngine.Random.value < 0.05f)
                    PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.5f);
            }

            if (_emergeT >= riseEnd && _emergeT < standEnd)
            {
                float stand = (_emergeT - riseEnd) / StandSeconds;
                _rootY = GroundY;
                // For the first 70 % of the stand the eye drops to 0.1 whenever Perlin noise is
                // below 0.5; otherwise it brightens at 1.6 × stand progress.
                bool flickerOff = stand < 0.7f && Mathf.PerlinNoise(_emergeT * 8f, 1.3f) < 0.5f;
                _eyePower = flickerOff ? 0.1f : Mathf.Clamp01(stand * 1.6f);
                // The hood sweeps through ±35° over one and a half half-cycles during the stand.
                _emergeLookYaw = 35f * Mathf.Sin(stand * Mathf.PI * 1.5f);
                if (!_standDone)
                {
                    _standDone = true;
                    PlayOneShot(Parts.StepAudio, _clipHiss, 0.8f, 0.7f);
                }
                if (Parts.HoodPivot != null && UnityEngine.Random.value < 0.15f)
                    BattleFX.DirtFall(RandomHoodPoint(), 2f);
            }

            if (_emergeT >= standEnd)
            {
                _eyePower = 1f;
                // After the stand the sweep yaw decays exponentially back to 0.
                _emergeLookYaw = Mathf.Lerp(_emergeLookYaw, 0f, 1f - Mathf.Exp(-2f * dt));
                if (!_emergeHornDone)
                {
                    _emergeHornDone = true;
                    PlayHorn();
                }
                // The horn's shockwave and EMP come 0.6 s after the horn.
                if (!_hornShockDone && _emergeT >= standEnd + 0.6f)
                {
                    _hornShockDone = true;
                    BattleFX.DustRing(centre, 60f);
                    ExplosionVFX.ShakeFromDistance(centre, 900f, 0.9f, 1.2f);
                    BattleFX.BeginEMP(2.5f);
                }
            }

            if (_emergeT >= finishAt)
            {
                if (_arms != null)
                {
                    _arms.Finish();
                    _arms = null;
                }
                // Feet that emerged spread out are snapped onto their walk points.
                for (int i = 0; i < 3; i++)
                {
                    if ((_emergeNear[i] - _emergeHome[i]).sqrMagnitude > 0.01f)
                        _footPos[i] = _emergeNear[i];
                }
                _rootY = GroundY;
                _state = AIState.Walking;
                _attackCooldown = 3f;
                _shieldPop = 0f;
                _eyePower = 1f;
                _emergePitch = 0f;
                _emergeLookYaw = 0f;
                for (int i = 0; i < 3; i++)
                {
                    _emergeBow[i] = 0f;
                    _emergeToeTilt[i] = 0f;
                }
                if (Verbose) MelonLogger.Msg("[TripodController] Emergence complete.");
            }
        }

        /// <summary>
        /// Alternative rise on its own clock, not scaled by EmergeTimeScale. The body rises along a
        /// smoothstep over HeadFirstSeconds (at least 1 s), and the feet sit under their walk
        /// points sunk as far as the body; halfway through the time the body is halfway up. With
        /// RiseFace set, the body turns toward it at 12° per second, re-planting the feet while
        /// more than 3° off.
        /// </summary>
        private void UpdateHeadFirst(float dt)
        {
            _emergeT += dt;
            if (RiseFace.HasValue)
            {
                Vector3 face = RiseFace.Value;
                float wantYaw = Mathf.Atan2(face.x - _pos.x, face.z - _pos.z) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(_yaw, wantYaw)) > 3f)
                {
                    _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, 12f * dt);
                    ReplantForYaw();
                }
                _lookPoint = face;
            }
            float seconds = Mathf.Max(1f, HeadFirstSeconds);
            float t = Mathf.Clamp01(_emergeT / seconds);
            float ease = t * t * (3f - 2f * t);
            float buriedY = GroundY - EmergeBodyDepth;
            _rootY = Mathf.Lerp(buriedY, GroundY, ease);
            float sunk = GroundY - _rootY;
            for (int i = 0; i < 3; i++)
            {
                Vector3 near = _emergeNear[i];
                _footPos[i] = new Vector3(near.x, near.y - sunk, near.z);
                _emergeBow[i] = 0f;
                _emergeToeTilt[i] = 0f;
            }
            _emergePitch = 0f;
            _emergeLookYaw = 0f;

            Vector3 centre = GroundPosition;
            bool inWater = FluidLabBridge.SurfaceAt(centre, 0f, out float level, out LiquidKind kind) && centre.y < level;
            _tremorPuffT -= dt;
            if (_tremorPuffT <= 0f)
            {
                _tremorPuffT = 0.35f;
                Vector2 off = UnityEngine.Random.insideUnitCircle * 22f;
                if (inWater)
                    BattleFX.WaterWake(new Vector3(centre.x + off.x, level, centre.z + off.y), 1.5f + 2f * (1f - t), kind);
                else
                    BurstDust(new Vector3(centre.x + off.x, centre.y, centre.z + off.y), 8);
            }
            if (!_hoodBreakDone && t > 0.18f)
            {
                _hoodBreakDone = true;
                if (inWater)
                {
                    BattleFX.WaterRing(new Vector3(centre.x, level, centre.z), 45f, kind);
                    FluidLabBridge.Splash(new Vector3(centre.x, level, centre.z), 25f, 3f);
                }
                else
                {
                    BattleFX.DustRing(centre, 45f);
                    BurstDust(centre, 60);
                }
                ExplosionVFX.ShakeFromDistance(centre, 900f, 0.8f, 0.9f);
                PlayOneShot(Parts.StepAudio, AssetLoader.GetClip("thunder"), 1f, 0.5f);
            }
            if (_hoodBreakDone && t < 1f && Parts.HoodPivot != null)
            {
                _dirtFallT -= dt;
                if (_dirtFallT <= 0f)
                {
                    _dirtFallT = 0.08f;
                    Vector3 fall = RandomHoodPoint();
                    if (inWater)
                    {
                        if (fall.y > level + 0.5f) BattleFX.WaterCascade(fall, 2.5f, kind);
                    }
                    else
                    {
                        BattleFX.DirtFall(fall, 2.5f);
                    }
                }
            }
            _shakeTimer -= dt;
            if (_shakeTimer <= 0f)
            {
                _shakeTimer = 0.3f;
                ExplosionVFX.ShakeFromDistance(centre, 600f, 0.4f, 0.3f);
            }
            // The eye stays dark until 85 % of the rise, then flickers to 0.1 whenever Perlin
            // noise is below 0.4.
            _eyePower = t < 0.85f ? 0f : (Mathf.PerlinNoise(_emergeT * 8f, 1.3f) < 0.4f ? 0.1f : 1f);

            // The arms are created and finished at once, so this rise shows only their end pose.
            if (t >= 1f)
            {
                if (!_armsTried)
                {
                    _armsTried = true;
                    _arms = TripodArmsAnim.Create(Parts);
                }
                if (_arms != null)
                {
                    _arms.Finish();
                    _arms = null;
                }
                for (int i = 0; i < 3; i++) _footPos[i] = _emergeNear[i];
                _rootY = GroundY;
                _eyePower = 1f;
                _state = AIState.Walking;
                _attackCooldown = 3f;
            }
        }

        // =====================================================================
        //  Walking / gait
        // =====================================================================
        private void UpdateWalking(float dt)
        {
            // Steers toward the look point, or a carry-circle point for an Uberpod holding a cage,
            // with separation added. It turns at TurnRateDegPerSec and moves forward at a speed
            // cut by turning, patrol, limping and lagging feet, then follows the ground height and
            // may start an attack.
            Vector3 target = _lookPoint;
            if (IsUberpod && UberpodCage.IsCaged && UberpodCage.HeldBy == this)
            {
                if (!_carrying)
                {
                    _carrying = true;
                    // Horizontal right of the current heading.
                    Vector3 right = new Vector3(Forward.z, 0f, -Forward.x);
                    _carryCentre = _pos + right * CarryRadius;
                }
                Vector3 fromCentre = new Vector3(_pos.x - _carryCentre.x, 0f, _pos.z - _carryCentre.z);
                if (fromCentre.sqrMagnitude < 1f) fromCentre = Vector3.left;
                // Each frame the target lies 0.9 rad further round the circle than the body, so
                // the body keeps walking the circle.
                float angle = Mathf.Atan2(fromCentre.z, fromCentre.x) - 0.9f;
                target = _carryCentre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * CarryRadius;
            }
            else
            {
                _carrying = false;
            }

            float dist = Flat(_pos, target);
            Vector3 toTarget = new Vector3(target.x - _pos.x, 0f, target.z - _pos.z);
            Vector3 heading = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : Forward;
            heading += Separation() * SeparationWeight;
            float wantYaw = heading.sqrMagnitude > 0.0001f ? Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg : _yaw;
            float yawOff = Mathf.DeltaAngle(_yaw, wantYaw);
            _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, TurnRateDegPerSec * dt);

            // Hunting stops at MinApproachDistance, except an Uberpod with the cage enabled, which
            // closes to UberpodApproachDistance.
            float stopDist = _alert == TripodAlert.Hunting ? MinApproachDistance : ArriveDistance;
            if (IsUberpod && UberpodCage.Enabled && _alert == TripodAlert.Hunting)
                stopDist = UberpodApproachDistance;
            // A patrol scan pause holds the walker still.
            bool pausedScanning = _alert == TripodAlert.Patrolling && _scanning;
            float speed = 0f;
            if (dist > stopDist && !_stumbling && !pausedScanning)
                speed = WalkSpeed * (1f - Sst(25f, 80f, Mathf.Abs(yawOff)));
            if (_alert == TripodAlert.Patrolling) speed *= PatrolSpeedFactor;
            if (_crippled) speed *= CrippledSpeedFactor * (_lurchT < 2.2f ? 0.2f : 1f);
            // The speed passed to UpdateGait is the intended speed; the factor it returns then
            // slows the body when planted feet lag far behind.
            speed *= UpdateGait(dt, speed);
            _currentSpeed = speed;
            _pos += Forward * (speed * dt);
            _bobPhase += dt * (speed / Mathf.Max(0.1f, WalkSpeed)) * 2.6f;
            FollowGroundHeight(dt);

            _attackCooldown -= dt;
            // An attack needs hunting, the player in sight, range within AttackRange, the cooldown
            // expired, no stumble, a heading within 35° and a walker that is not the Uberpod.
            if (_alert == TripodAlert.Hunting && _seesPlayer && dist <= AttackRange && _attackCooldown <= 0f
                && !_stumbling && Mathf.Abs(yawOff) < 35f && !IsUberpod)
                BeginAttack();
        }

        /// <summary>
        /// Procedural legs use GaitStride; model legs use 12 × AssetLoader.HoodFrameScale.
        /// </summary>
        private float Stride => Parts == null || !Parts.UsesModelLegs ? GaitStride : 12f * AssetLoader.HoodFrameScale;

        /// <summary>
        /// 1.25 s with the default values; the lift fraction is 0.2 and the land fraction 0.84.
        /// </summary>
        private static float StepTotalSeconds => GaitPeelSeconds + GaitAirSeconds + GaitSettleSeconds;

        private static float StepLiftQ => GaitPeelSeconds / StepTotalSeconds;

        private static float StepLandQ => (GaitPeelSeconds + GaitAirSeconds) / StepTotalSeconds;

        /// <summary>
        /// Advances each step in progress, firing OnFootLanded once when it passes the land
        /// fraction and ending it at 1. While emerging, dying or stumbling it stops there and
        /// returns 1. Otherwise it advances the gait phase at a rate set by speed, starts steps on
        /// phase crossings, adds a catch-up step for a foot left too far behind, and returns a 0–1
        /// speed factor.
        /// </summary>
        private float UpdateGait(float dt, float speed)
        {
            float slow = _crippled ? CrippledStepFactor : 1f;
            float liftQ = StepLiftQ;
            float landQ = StepLandQ;
            for (int i = 0; i < 3; i++)
            {
                if (!_stepping[i]) continue;
                _stepT[i] += dt / (StepTotalSeconds * slow);
                float q = Mathf.Clamp01(_stepT[i]);
                _footPos[i] = StepPosition(i, q, liftQ, landQ);
                if (q >= landQ && !_landedThisStep[i])
                {
                    _landedThisStep[i] = true;
                    OnFootLanded(i);
                }
                if (_stepT[i] >= 1f)
                {
                    _footPos[i] = _stepTo[i];
                    _stepping[i] = false;
                }
            }
            if (_state == AIState.Emerging || _state == AIState.Dying || _stumbling) return 1f;

            if (!_gaitYawInit)
            {
                _gaitLastYaw = _yaw;
                _gaitYawInit = true;
            }
            // Turn rate in degrees per second since the previous gait update.
            float turnRate = dt > 1e-05f ? Mathf.Abs(Mathf.DeltaAngle(_gaitLastYaw, _yaw)) / dt : 0f;
            _gaitLastYaw = _yaw;

            // Largest distance of any planted foot from its walk point and from its stand point.
            float homeOff = 0f;
            float standOff = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (_stepping[i]) continue;
                homeOff = Mathf.Max(homeOff, Flat(_footPos[i], HomeFoot(i)));
                standOff = Mathf.Max(standOff, Flat(_footPos[i], StandFoot(i)));
            }

            bool standing = speed < 0.05f && Parts != null && Parts.UsesModelLegs && StandWide;
            float stride = Stride;
            float stepSeconds = (GaitPeelSeconds + GaitAirSeconds) * slow;
            // Cycles per second that keep steps in pace with the body. At speed 7.2, stride 16 and
            // 1.05 s of peel and air: 7.2 / (16 + 7.56) ≈ 0.31, so each foot steps about every 3.3
            // s.
            float rate = speed / (stride + speed * stepSeconds);
            // When nearly still, turning above 2° per second steps at up to 0.3 cycles per second
            // (turn rate / 90), and feet off their spots step at 0.22.
            if (rate < 0.12f)
            {
                if (turnRate > 2f)
                    rate = Mathf.Max(rate, Mathf.Min(0.3f, turnRate / 90f));
                else if (standing ? standOff > StandSettleTolerance : homeOff > 4f)
                    rate = Mathf.Max(rate, 0.22f);
            }

            float prevPhase = _gaitPhase;
            _gaitPhase += rate * dt;
            if (_gaitPhase > 1000f)
            {
                _gaitPhase -= 1000f;
                prevPhase -= 1000f;
            }
            for (int i = 0; i < 3; i++)
            {
                if (_stepping[i]) continue;
                float offset = GaitOffsets[i];
                // A foot starts a step when the phase minus its offset crosses a whole number
                // during this update.
                if (Mathf.Floor(prevPhase - offset) != Mathf.Floor(_gaitPhase - offset))
                    StartStep(i, speed);
            }
            // With all feet planted, the first foot more than half a stride plus 7 from its walk
            // point steps at once, one foot per update.
            if (!_stepping[0] && !_stepping[1] && !_stepping[2])
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Flat(_footPos[i], HomeFoot(i)) > stride * 0.5f + 7f)
                    {
                        StartStep(i, speed);
                        break;
                    }
                }
            }
            // Slows the body as planted feet lag: with stride 16 the factor is 1 up to 12 units of
            // lag and 0 at 17.
            return 1f - Sst(stride * 0.5f + 4f, stride * 0.5f + 9f, homeOff);
        }

        /// <summary>
        /// Before the lift fraction the foot stays at its start while the toe peels; after the land
        /// fraction it sits at the target. In between, progress follows t − sin(2πt) / (2π), which
        /// starts and ends at zero speed. Height is the higher of the straight line and the ground
        /// under the point, plus GaitLift × sin(πt)^1.4; at t = 0.5 the foot is halfway along and 2
        /// units up.
        /// </summary>
        private Vector3 StepPosition(int i, float q, float qa, float qb)
        {
            if (q <= qa) return _stepFrom[i];
            if (q >= qb) return _stepTo[i];
            float t = (q - qa) / (qb - qa);
            float along = t - Mathf.Sin(2f * Mathf.PI * t) / (2f * Mathf.PI);
            Vector3 p = Vector3.Lerp(_stepFrom[i], _stepTo[i], along);
            float lift = GaitLift * Mathf.Pow(Mathf.Sin(Mathf.PI * t), 1.4f);
            float lineY = Mathf.Lerp(_stepFrom[i].y, _stepTo[i].y, along);
            float groundY = FootGroundAt(p);
            p.y = Mathf.Max(lineY, groundY) + lift;
            return p;
        }

        /// <summary>
        /// At half the peel (q = 0.1 with the defaults) the toe is at 38 × smoothstep(0.5) = 19°.
        /// The swing uses cos² down to 0, then sin² out to the reach angle.
        /// </summary>
        private static float ToeAngle(float q)
        {
            float liftQ = StepLiftQ;
            float landQ = StepLandQ;
            if (q < liftQ) return ToePeelDegrees * Sst(0f, 1f, q / liftQ);
            if (q < landQ)
            {
                float t = (q - liftQ) / (landQ - liftQ);
                if (t < 0.5f)
                {
                    float c = Mathf.Cos(Mathf.PI * t);
                    return ToePeelDegrees * c * c;
                }
                float s = Mathf.Sin(Mathf.PI * (t - 0.5f));
                return -ToeReachDegrees * s * s;
            }
            return -ToeReachDegrees * (1f - Sst(0f, 1f, (q - landQ) / Mathf.Max(0.0001f, 1f - landQ)));
        }

        /// <summary>
        /// 0 outside the air window, rising to 1 at its middle.
        /// </summary>
        private static float AirSwing(float q)
        {
            float liftQ = StepLiftQ;
            float landQ = StepLandQ;
            if (q <= liftQ || q >= landQ) return 0f;
            return Mathf.Sin(Mathf.PI * (q - liftQ) / (landQ - liftQ));
        }

        /// <summary>
        /// A walking foot lands ahead of its walk point by half a stride plus the distance the body
        /// covers during the step. As speed falls below a quarter of WalkSpeed, the target blends
        /// toward the stand point. At speed 7.2 with stride 16, uncrippled, the target is 8 + 7.2 ×
        /// 1.05 = 15.56 ahead. There is a 20 % chance of a creak.
        /// </summary>
        private void StartStep(int i, float speed)
        {
            float slow = _crippled ? CrippledStepFactor : 1f;
            float stepSeconds = (GaitPeelSeconds + GaitAirSeconds) * slow;
            float moving = Mathf.Clamp01(speed / (0.25f * WalkSpeed));
            Vector3 home = HomeFoot(i);
            Vector3 to = home + Forward * ((Stride * 0.5f + speed * stepSeconds) * moving);
            Vector3 stand = StandFoot(i);
            to += new Vector3(stand.x - home.x, 0f, stand.z - home.z) * (1f - moving);
            to.y = FootGroundAt(to);
            _stepFrom[i] = _footPos[i];
            _stepTo[i] = to;
            _stepT[i] = 0f;
            _stepping[i] = true;
            _landedThisStep[i] = false;
            if (UnityEngine.Random.value < 0.2f)
                PlayOneShot(Parts.StepAudio, _clipCreak, 0.5f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// Kicks the body spring downward and the hood dip and tip springs, only for a live
        /// authority walker. It plays a step at the foot and makes a water ring if the foot is more
        /// than 0.3 below a liquid surface (radius 4 + 0.8 × depth, 4–12), or dust otherwise, then
        /// shakes nearby cameras.
        /// </summary>
        private void OnFootLanded(int i)
        {
            var p = _footPos[i];
            Soldiers.OnFootfall(p);
            // Body follows under load: the landing foot sinks the body a little and the hood
            // dips forward and tips toward the landing side.
            if (!IsPuppet && _state != AIState.Dying)
            {
                _springV -= LandingSink * SpringOmega * 1.6f;
                _headDipV += HeadDipDegrees * HeadOmega * 1.6f;
                // Signed distance of the foot along the body's right axis; the tip reaches full
                // strength at 6 units out.
                float side = UnityEngine.Vector3.Dot(p - _pos, UnityEngine.Quaternion.Euler(0f, _yaw, 0f)
                                                               * UnityEngine.Vector3.right);
                _headTipV += -UnityEngine.Mathf.Sign(side)
                             * UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(side) / 6f) * HeadTipDegrees
                             * HeadOmega * 1.6f;
            }
            if (Parts.StepAudio != null)
            {
                Parts.StepAudio.transform.position = p;
                PlayOneShot(Parts.StepAudio, _clipStep, 1f, UnityEngine.Random.Range(0.82f, 0.98f));
            }
            if (FluidLabBridge.SurfaceAt(p, 0f, out float lvl, out var kind) && p.y < lvl - 0.3f)
            {
                BattleFX.WaterRing(new UnityEngine.Vector3(p.x, lvl, p.z),
                    UnityEngine.Mathf.Clamp(4f + (lvl - p.y) * 0.8f, 4f, 12f), kind);
            }
            else
            {
                BurstDust(p, 14);
                MovieFX.Footfall(p);
            }
            ExplosionVFX.ShakeFromDistance(p, 260f, 0.55f, 0.3f);
        }

        /// <summary>Water interaction for the three feet: splash rings at the waterline when a foot
        /// crosses the surface (in or out), a drip after a foot has been wet, and once a foot is
        /// deep enough while stepping it leaves a wake.</summary>
        private void UpdateWater(float dt)
        {
            // Runs only when the fluid bridge reports liquids.
            if (!FluidLabBridge.HasLiquids || Parts == null) return;
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = _footPos[i];
                bool inWater = FluidLabBridge.SurfaceAt(p, 1.5f, out float lvl, out var kind);
                // The waterline counts as 0.2 below the surface level.
                float surf = lvl - 0.2f;
                bool nowBelow = inWater && p.y < surf;
                bool wasBelow = _footPrevY[i] < surf;
                // A crossing counts only when both this frame's and the previous frame's probes
                // found liquid, so a foot first coming into range does not splash.
                if (inWater && _footWaterKnown[i] && nowBelow != wasBelow
                    && _state != AIState.Dying)
                {
                    Vector3 crest = new Vector3(p.x, lvl, p.z);
                    if (nowBelow)
                    {
                        BattleFX.WaterSplash(crest, 1.5f, kind);
                        FluidLabBridge.Splash(crest, 12f, 2.5f);
                    }
                    else
                    {
                        BattleFX.WaterSplash(crest, 0.8f, kind);
                        // A foot leaving the water drips for 1.6 s, every 0.07 s, in the liquid it
                        // left.
                        _footDrip[i] = 1.6f;
                        _footLiquid[i] = kind;
                    }
                }
                _footPrevY[i] = p.y;
                _footWaterKnown[i] = inWater;

                if (!nowBelow && _footDrip[i] > 0f)
                {
                    _footDrip[i] -= dt;
                    _footDripT[i] -= dt;
                    if (_footDripT[i] <= 0f)
                    {
                        _footDripT[i] = 0.07f;
                        BattleFX.WaterCascade(p + UnityEngine.Vector3.up * 1.2f, 1.2f, _footLiquid[i]);
                    }
                }
                // A stepping foot more than 1 below the surface leaves a wake every 0.12 s.
                if (nowBelow && _stepping[i] && lvl - p.y > 1f)
                {
                    _footWakeT[i] -= dt;
                    if (_footWakeT[i] <= 0f)
                    {
                        _footWakeT[i] = 0.12f;
                        Vector3 hub = Parts.HoodPivot != null ? Parts.HoodPivot.position
                                                              : p + UnityEngine.Vector3.up * 40f;
                        // The wake sits where the line from the foot up to the hood crosses the
                        // surface.
                        float f = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.InverseLerp(p.y, hub.y, lvl));
                        Vector3 v = UnityEngine.Vector3.Lerp(p, hub, f);
                        BattleFX.WaterWake(new UnityEngine.Vector3(v.x, lvl, v.z), 1.2f, kind);
                    }
                }
            }
        }

        private void FollowGroundHeight(float dt)
        {
            // While any foot is stepping the body targets the lower of the average foot height and
            // the ground under it; with all feet planted it targets the foot average. It eases
            // there at rate 5 per second.
            float feetY = (_footPos[0].y + _footPos[1].y + _footPos[2].y) / 3f;
            float wantY = Mathf.Min(feetY, GroundHeightAt(new Vector3(_pos.x, GroundY, _pos.z)));
            if (!_stepping[0] && !_stepping[1] && !_stepping[2]) wantY = feetY;
            _rootY = Mathf.Lerp(_rootY, wantY, 1f - Mathf.Exp(-5f * dt));
        }

        // =====================================================================
        //  Heat ray attack
        // =====================================================================
        private void BeginAttack()
        {
            // Enters the Aim phase and stops the body for this frame.
            _state = AIState.Attacking;
            _phase = AttackPhase.Aim;
            _attackT = 0f;
            _chargeGlow = 0f;
            _currentSpeed = 0f;
        }

        private void UpdateAttacking(float dt)
        {
            // Moves through Aim, Charge, Fire and Recover. The body keeps turning toward the
            // target except while firing, so it stays still during the sweep. Aim and charge abort
            // when the player is out of sight, unless a point is being attacked.
            if (_attackingVehicle) _lookPoint = _vehicleTarget;
            Vector3 target = _lookPoint;
            float dist = Flat(_pos, target);
            float wantYaw = Mathf.Atan2(target.x - _pos.x, target.z - _pos.z) * Mathf.Rad2Deg;
            float yawOff = Mathf.DeltaAngle(_yaw, wantYaw);
            _attackT += dt;
            _currentSpeed = 0f;
            if (_phase != AttackPhase.Fire)
                _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, TurnRateDegPerSec * dt);
            // Zero speed lets steps in progress finish and lets feet settle toward their stand
            // points.
            UpdateGait(dt, 0f);
            FollowGroundHeight(dt);

            if ((_phase == AttackPhase.Aim || _phase == AttackPhase.Charge) && !_seesPlayer && !_attackingVehicle)
            {
                AbortAttack();
                return;
            }

            switch (_phase)
            {
                case AttackPhase.Aim:
                    // Aim and charge end beyond 1.3 × AttackRange, or beyond _attackReach when
                    // that is larger.
                    if (dist > Mathf.Max(AttackRange * 1.3f, _attackReach))
                    {
                        EndAttack();
                        return;
                    }
                    // Charging starts once the heading is within 8°, or after 3 s of aiming
                    // regardless.
                    if (Mathf.Abs(yawOff) < 8f || _attackT > 3f)
                    {
                        _phase = AttackPhase.Charge;
                        _attackT = 0f;
                        if (Parts.ChargeAudio != null && Parts.ChargeAudio.clip != null)
                            Parts.ChargeAudio.Play();
                    }
                    break;
                case AttackPhase.Charge:
                    _chargeGlow = Mathf.Clamp01(_attackT / ChargeSeconds);
                    if (dist > Mathf.Max(AttackRange * 1.3f, _attackReach))
                    {
                        EndAttack();
                        return;
                    }
                    if (_attackT >= ChargeSeconds) BeginFire();
                    break;
                case AttackPhase.Fire:
                    UpdateFire(dt);
                    break;
                case AttackPhase.Recover:
                    // The charge glow fades at 1.5 per second and the attack ends 0.8 s into
                    // Recover.
                    _chargeGlow = Mathf.Max(0f, _chargeGlow - dt * 1.5f);
                    if (_attackT >= 0.8f) EndAttack();
                    break;
            }
        }

        /// <summary>
        /// The sweep centre is the look point dropped onto the ground. The endpoints lie
        /// SweepHalfWidth either side along the horizontal perpendicular to the line of fire, and a
        /// coin flip picks the direction.
        /// </summary>
        private void BeginFire()
        {
            _phase = AttackPhase.Fire;
            _fireT = 0f;
            _hasScorchPoint = false;
            _playerDamageAccum = 0f;
            _impactSparkTimer = _impactBoomTimer = _impactPushTimer = _playerPulseTimer = 0f;
            Vector3 centre = _lookPoint;
            centre.y = GroundHeightAt(centre);
            Vector3 dir = new Vector3(centre.x - _pos.x, 0f, centre.z - _pos.z);
            if (dir.sqrMagnitude < 1f) dir = Forward;
            dir.Normalize();
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            float sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _sweepStart = centre - side * (SweepHalfWidth * sign);
            _sweepEnd = centre + side * (SweepHalfWidth * sign);
            _beamAim = _sweepStart;
            if (Parts.BeamAudio != null && Parts.BeamAudio.clip != null) Parts.BeamAudio.Play();
        }

        /// <summary>
        /// Moves the aim along the sweep with a smoothstep, snapping it to the ground, then to a
        /// liquid surface, then to a helicopter. The envelope ramps from 0 to 1 in the first 0.2 s
        /// and back to 0 over the last 0.35 s, scaling the beam widths, light, volume, effects and
        /// damage.
        /// </summary>
        private void UpdateFire(float dt)
        {
            _fireT += dt;
            float t = Mathf.Clamp01(_fireT / SweepSeconds);
            float ease = t * t * (3f - 2f * t);
            Vector3 aim = Vector3.Lerp(_sweepStart, _sweepEnd, ease);
            aim.y = GroundHeightAt(aim, out Vector3 normal);
            BeamOntoLiquid(ref aim, ref normal);
            BeamOntoHelicopter(ref aim, ref normal);
            _beamAim = aim;
            float env = Sst(0f, 0.2f, _fireT) * (1f - Sst(SweepSeconds - 0.35f, SweepSeconds, _fireT));
            Vector3 along = new Vector3(_sweepEnd.x - _sweepStart.x, 0f, _sweepEnd.z - _sweepStart.z);
            Vector3 alongDir = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.right;
            SetBeam(Parts.LeftBeam, Parts.LeftBeamCore, EmitterPosition(true), aim - alongDir * BeamSeparation, env, 0f);
            SetBeam(Parts.RightBeam, Parts.RightBeamCore, EmitterPosition(false), aim + alongDir * BeamSeparation, env, 1.7f);
            if (Parts.BeamImpactLight != null)
            {
                Parts.BeamImpactLight.transform.position = aim + Vector3.up * 4f;
                Parts.BeamImpactLight.intensity = 3.5f * env * (0.8f + 0.4f * UnityEngine.Random.value);
            }
            if (Parts.BeamAudio != null)
            {
                Parts.BeamAudio.transform.position = aim;
                Parts.BeamAudio.volume = 0.8f * env;
            }
            ImpactEffects(aim, normal, env, dt);
            DamagePlayerInBeam(aim, env, dt);
            if (_fireT >= SweepSeconds)
            {
                HideBeams();
                if (Parts.BeamAudio != null) Parts.BeamAudio.Stop();
                _phase = AttackPhase.Recover;
                _attackT = 0f;
            }
        }

        /// <summary>
        /// Without arm emitters, the beams start 3 either side of the hood pivot and 2 below it.
        /// </summary>
        private Vector3 EmitterPosition(bool left)
        {
            Transform emitter = left ? Parts.LeftArmEmitter : Parts.RightArmEmitter;
            if (emitter != null) return emitter.position;
            return Parts.HoodPivot.position + Parts.HoodPivot.right * (left ? -3f : 3f) + Vector3.down * 2f;
        }

        /// <summary>
        /// The outer glow widens toward the target (0.8× to 1.15×) and the core stays uniform; both
        /// are hidden at an envelope of 0.01 or less. Flicker varies between 0.76 and 1, and the
        /// phase keeps the two beams out of step.
        /// </summary>
        private void SetBeam(LineRenderer glow, LineRenderer core, Vector3 from, Vector3 to, float env, float phase)
        {
            float flicker = 0.88f + 0.12f * Mathf.Sin(Time.time * 47f + phase);
            if (glow != null)
            {
                glow.enabled = env > 0.01f;
                SetWavyLine(glow, from, to, 0.4f * env, phase);
                float width = 1.6f * env * flicker;
                glow.startWidth = width * 0.8f;
                glow.endWidth = width * 1.15f;
            }
            if (core != null)
            {
                core.enabled = env > 0.01f;
                SetWavyLine(core, from, to, 0.2f * env, phase);
                float width = 0.55f * env * flicker;
                core.startWidth = width;
                core.endWidth = width;
            }
        }

        /// <summary>
        /// Places BeamPoints points from start to end, offset on two axes perpendicular to the line
        /// and scaled by sin(πt), so both ends stay on the true endpoints. The side axis is built
        /// from world up, or from world right when the beam is nearly vertical.
        /// </summary>
        private static void SetWavyLine(LineRenderer lr, Vector3 from, Vector3 to, float amplitude, float phase)
        {
            if (lr.positionCount != BeamPoints) lr.positionCount = BeamPoints;
            Vector3 span = to - from;
            Vector3 dir = span.sqrMagnitude > 1e-06f ? span.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 up = Vector3.Cross(dir, side);
            float time = Time.time;
            for (int i = 0; i < BeamPoints; i++)
            {
                float t = i / (float)(BeamPoints - 1);
                float amp = Mathf.Sin(t * Mathf.PI) * amplitude;
                Vector3 wave = side * (Mathf.Sin(t * 9f + time * 23f + phase) * amp)
                               + up * (Mathf.Cos(t * 7f + time * 19f + phase) * amp * 0.7f);
                lr.SetPosition(i, from + span * t + wave);
            }
        }

        private void HideBeams()
        {
            if (Parts == null) return;
            if (Parts.LeftBeam != null) Parts.LeftBeam.enabled = false;
            if (Parts.RightBeam != null) Parts.RightBeam.enabled = false;
            if (Parts.LeftBeamCore != null) Parts.LeftBeamCore.enabled = false;
            if (Parts.RightBeamCore != null) Parts.RightBeamCore.enabled = false;
            if (Parts.BeamImpactLight != null) Parts.BeamImpactLight.intensity = 0f;
        }

        /// <summary>
        /// Runs after the liquid check, so a helicopter snap overrides it. The support helicopter
        /// is tried first, then the military one.
        /// </summary>
        private void BeamOntoHelicopter(ref Vector3 aim, ref Vector3 normal)
        {
            _beamOnHeli = SupportHeli.SnapBeam(ref aim);
            _beamOnMilHeli = !_beamOnHeli && MilitaryCounterAttack.SnapBeamToHeli(ref aim);
            if (_beamOnMilHeli) _beamOnHeli = true;
            if (!_beamOnHeli) return;
            _beamOnLiquid = false;
            normal = Vector3.up;
        }

        /// <summary>
        /// Aim points below a liquid surface move up onto it with an upward normal.
        /// </summary>
        private void BeamOntoLiquid(ref Vector3 aim, ref Vector3 normal)
        {
            _beamOnLiquid = FluidLabBridge.SurfaceAt(aim, 0f, out float level, out LiquidKind kind) && aim.y < level;
            if (!_beamOnLiquid) return;
            _beamLiquid = kind;
            aim.y = level;
            normal = Vector3.up;
        }

        /// <summary>
        /// Steam every 0.06 s, boiling splashes every 0.25–0.4 s and water columns every 0.5–0.9 s.
        /// Props are pushed every 0.15 s, on the authority only.
        /// </summary>
        private void LiquidImpactEffects(Vector3 aim, float env, float dt)
        {
            MilitaryCounterAttack.OnHeatRayAt(aim);
            _steamT -= dt;
            if (_steamT <= 0f)
            {
                _steamT = 0.06f;
                Vector3 off = new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), 0f, UnityEngine.Random.Range(-2.5f, 2.5f));
                BattleFX.Steam(aim + off, 1.3f * env, _beamLiquid);
            }
            _boilT -= dt;
            if (_boilT <= 0f)
            {
                _boilT = UnityEngine.Random.Range(0.25f, 0.4f);
                BattleFX.WaterSplash(aim, 0.9f, _beamLiquid);
                FluidLabBridge.Splash(aim, 8f, 1.5f);
            }
            _geyserT -= dt;
            if (_geyserT <= 0f)
            {
                _geyserT = UnityEngine.Random.Range(0.5f, 0.9f);
                Vector3 off = new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                BattleFX.WaterColumn(aim + off, UnityEngine.Random.Range(2.5f, 4f), _beamLiquid);
            }
            _impactPushTimer -= dt;
            if (_impactPushTimer <= 0f)
            {
                _impactPushTimer = 0.15f;
                if (!IsPuppet) PushPropsNear(aim, 9f);
            }
        }

        /// <summary>
        /// Skipped below an envelope of 0.2. Helicopter hits report damage and spark; liquid hits
        /// boil. Ground hits add effects and a scorch each time the beam has moved 1.7 units, plus
        /// sparks, explosions every 0.35–0.6 s and prop pushes.
        /// </summary>
        private void ImpactEffects(Vector3 aim, Vector3 normal, float env, float dt)
        {
            if (env < 0.2f) return;
            if (_beamOnHeli)
            {
                if (_beamOnMilHeli) MilitaryCounterAttack.HeatRayHitHeli();
                else SupportHeli.OnHeatRayHit();
                _impactSparkTimer -= dt;
                if (_impactSparkTimer <= 0f)
                {
                    _impactSparkTimer = 0.06f;
                    ExplosionVFX.SpawnImpactSparks(aim, Vector3.up, false, 10);
                }
                return;
            }
            if (_beamOnLiquid)
            {
                LiquidImpactEffects(aim, env, dt);
                return;
            }
            MovieFX.OnHeatRayImpact(aim, normal, env, dt);
            MilitaryCounterAttack.OnHeatRayAt(aim);
            if (!_hasScorchPoint || Vector3.Distance(_lastScorchPoint, aim) > 1.7f)
            {
                _hasScorchPoint = true;
                _lastScorchPoint = aim;
                SpawnScorch(aim, normal, UnityEngine.Random.Range(2.6f, 4.2f));
            }
            _impactSparkTimer -= dt;
            if (_impactSparkTimer <= 0f)
            {
                _impactSparkTimer = 0.08f;
                ExplosionVFX.SpawnImpactSparks(aim, Vector3.up, false, 6);
            }
            _impactBoomTimer -= dt;
            if (_impactBoomTimer <= 0f)
            {
                _impactBoomTimer = UnityEngine.Random.Range(0.35f, 0.6f);
                Vector3 off = new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-2f, 2f));
                ExplosionVFX.SpawnAt(aim + off, UnityEngine.Random.Range(4f, 7f), aim.y);
            }
            _impactPushTimer -= dt;
            if (_impactPushTimer <= 0f)
            {
                _impactPushTimer = 0.15f;
                if (!IsPuppet) PushPropsNear(aim, 9f);
            }
        }

        /// <summary>
        /// Applies an impulse explosion of mass × 6 with the mass clamped to 1–200, so anything
        /// heavier gets the same kick as a 200-mass body; 1.5 is the upward lift modifier.
        /// </summary>
        private void PushPropsNear(Vector3 center, float radius)
        {
            try
            {
                var hits = Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    if (col == null) continue;
                    Rigidbody body = col.attachedRigidbody;
                    if (body == null || body.isKinematic || IsProtectedBody(body)) continue;
                    float mass = Mathf.Clamp(body.mass, 1f, 200f);
                    body.AddExplosionForce(mass * 6f, center, radius, 1.5f, ForceMode.Impulse);
                }
            }
            catch (Exception ex)
            {
                if (Verbose) MelonLogger.Warning("[TripodController] PushPropsNear: " + ex.Message);
            }
        }

        /// <summary>
        /// Skipped below an envelope of 0.3, while UberpodCage.IsHeld, or while the player is
        /// aboard the support helicopter. Damage HeatRayDamagePerSec × dt accumulates and is
        /// applied once it reaches 6; at 30 per second that is every 0.2 s. Submerged heads take
        /// UnderwaterBeamDamage of it. Controllers pulse every 0.2 s.
        /// </summary>
        private void DamagePlayerInBeam(Vector3 aim, float env, float dt)
        {
            if (env < 0.3f) return;
            if (UberpodCage.IsHeld) return;
            if (SupportHeli.PlayerAboard) return;
            if (!ExplosionVFX.TryGetPlayerHead(out Vector3 head)) return;
            if (Flat(head, aim) > BeamPlayerRadius) return;
            float damage = Main.HeatRayDamagePerSec * dt;
            if (FluidLabBridge.IsSubmerged(head)) damage *= UnderwaterBeamDamage;
            _playerDamageAccum += damage;
            if (_playerDamageAccum >= 6f)
            {
                TripodPlayerBridge.TryDamage(_playerDamageAccum);
                _playerDamageAccum = 0f;
            }
            _playerPulseTimer -= dt;
            if (_playerPulseTimer <= 0f)
            {
                _playerPulseTimer = 0.2f;
                ExplosionVFX.PulseControllers(0.7f, 0.15f);
            }
        }

        /// <summary>
        /// Returns to walking with a fresh random cooldown, ×1.8 when crippled, and clears any
        /// point target.
        /// </summary>
        private void EndAttack()
        {
            HideBeams();
            if (Parts.BeamAudio != null) Parts.BeamAudio.Stop();
            _chargeGlow = 0f;
            _state = AIState.Walking;
            _attackCooldown = UnityEngine.Random.Range(AttackCooldownMin, AttackCooldownMax);
            _attackingVehicle = false;
            _attackReach = 0f;
            if (_crippled) _attackCooldown *= 1.8f;
        }

        /// <summary>
        /// Does nothing outside an attack; otherwise stops the charge sound and ends the attack.
        /// </summary>
        private void AbortAttack()
        {
            if (_state != AIState.Attacking) return;
            if (Parts.ChargeAudio != null) Parts.ChargeAudio.Stop();
            EndAttack();
        }

        // ------------------------------------------------------------- Scorch decals
        private static void SpawnScorch(Vector3 point, Vector3 normal, float radius)
        {
            // Creates the shared mesh and material the first time, removes the oldest decals to
            // stay below MaxScorches, and places the new decal 0.12 off the surface, aligned to
            // the normal with a random spin and scaled to the radius.
            try
            {
                if (_scorchMesh == null) _scorchMesh = BuildScorchMesh();
                if (_scorchMat == null)
                {
                    _scorchMat = AssetLoader.CreateSafeMaterial(null, Color.white, "Tripod_Scorch");
                    // Queue 2895 draws the decals after ordinary opaque geometry and before
                    // Unity's Transparent queue at 3000.
                    _scorchMat.renderQueue = 2895;
                }
                while (Scorches.Count >= MaxScorches) RemoveScorch(0);

                GameObject go = new GameObject("TripodScorch");
                Vector3 up = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
                go.transform.position = point + up * 0.12f;
                go.transform.rotation = Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                go.transform.localScale = new Vector3(radius, 1f, radius);
                go.AddComponent<MeshFilter>().sharedMesh = _scorchMesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _scorchMat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ScorchMark mark = new ScorchMark();
                mark.Go = go;
                mark.Born = Time.time;
                mark.Radius = radius;
                Scorches.Add(mark);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodController] SpawnScorch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Flat disc of radius about 1 in the x–z plane: a centre vertex plus an inner ring at 0.6
        /// and an outer ring at 1, 20 vertices each, with the radius wobbled by at most ±16 %.
        /// Vertex colours change from centre to inner ring to edge. That gives 41 vertices and 60
        /// triangles: a centre fan plus two triangles per ring segment.
        /// </summary>
        private static Mesh BuildScorchMesh()
        {
            const int rim = 20;
            var verts = new Vector3[1 + rim * 2];
            var colors = new Color32[verts.Length];
            var uvs = new Vector2[verts.Length];
            Color32 centreColor = new Color32(9, 7, 6, 255);
            Color32 innerColor = new Color32(22, 16, 12, 255);
            Color32 edgeColor = new Color32(105, 36, 10, 255);
            verts[0] = Vector3.zero;
            colors[0] = centreColor;
            for (int i = 0; i < rim; i++)
            {
                float angle = 2f * Mathf.PI * i / rim;
                float wobble = 1f + 0.1f * Mathf.Sin(angle * 3f) + 0.06f * Mathf.Sin(angle * 7f + 1f);
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                verts[1 + i] = new Vector3(cos * 0.6f * wobble, 0f, sin * 0.6f * wobble);
                colors[1 + i] = innerColor;
                verts[1 + rim + i] = new Vector3(cos * wobble, 0f, sin * wobble);
                colors[1 + rim + i] = edgeColor;
            }
            var tris = new int[rim * 9];
            int n = 0;
            for (int i = 0; i < rim; i++)
            {
                int in0 = 1 + i;
                int in1 = 1 + (i + 1) % rim;
                int out0 = 1 + rim + i;
                int out1 = 1 + rim + (i + 1) % rim;
                tris[n++] = 0; tris[n++] = in1; tris[n++] = in0;
                tris[n++] = in0; tris[n++] = in1; tris[n++] = out0;
                tris[n++] = in1; tris[n++] = out1; tris[n++] = out0;
            }
            Mesh mesh = new Mesh();
            mesh.name = "TripodScorchMesh";
            mesh.vertices = verts;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Removes the entry before destroying its object.
        /// </summary>
        private static void RemoveScorch(int index)
        {
            ScorchMark mark = Scorches[index];
            Scorches.RemoveAt(index);
            if (mark != null && mark.Go != null) UnityEngine.Object.Destroy(mark.Go);
        }

        /// <summary>
        /// Walks backward so removals keep the remaining indices valid. A decal aged 52.5 s has
        /// shrunk to half its radius, since (52.5 − 50) / 5 = 0.5 of the shrink time has passed.
        /// </summary>
        private static void TickScorches()
        {
            int frame = Time.frameCount;
            if (frame == _scorchTickFrame) return;
            _scorchTickFrame = frame;
            for (int i = Scorches.Count - 1; i >= 0; i--)
            {
                ScorchMark mark = Scorches[i];
                if (mark == null || mark.Go == null)
                {
                    Scorches.RemoveAt(i);
                    continue;
                }
                float age = Time.time - mark.Born;
                if (age < ScorchLife) continue;
                float left = 1f - (age - ScorchLife) / ScorchShrink;
                if (left <= 0f) RemoveScorch(i);
                else mark.Go.transform.localScale = new Vector3(mark.Radius * left, 1f, mark.Radius * left);
            }
        }

        /// <summary>
        /// Destroys every decal from all walkers.
        /// </summary>
        public static void ClearScorches()
        {
            for (int i = Scorches.Count - 1; i >= 0; i--) RemoveScorch(i);
        }

        // =====================================================================
        //  Tractor beam
        // =====================================================================
        private void UpdateTractor(float dt)
        {
            // Released bodies regain collisions with the walker 2 s after release, or are dropped
            // once destroyed.
            for (int i = _releasedBodies.Count - 1; i >= 0; i--)
            {
                if (Time.time >= _releasedUntil[i] || _releasedBodies[i] == null)
                {
                    TripodHitbox.UnignoreBody(_releasedBodies[i]);
                    _releasedBodies.RemoveAt(i);
                    _releasedUntil.RemoveAt(i);
                }
            }
            // A held object is let go while emerging, while dying, or while the player tractor is
            // active.
            if (_state == AIState.Emerging || _state == AIState.Dying || _playerTractor)
            {
                if (_tractorBody != null) ReleaseTractor(false);
                return;
            }
            if (_tractorBody != null)
            {
                HoldTractor(dt);
                return;
            }
            // The cooldown runs 2.5× faster for the Uberpod. A search starts only when not
            // stumbling and not firing.
            _tractorCooldown -= dt * (IsUberpod ? 2.5f : 1f);
            bool firing = _state == AIState.Attacking && _phase == AttackPhase.Fire;
            if (_tractorCooldown <= 0f && !_stumbling && !firing) TryStartTractor();
        }

        /// <summary>
        /// Locks onto the dynamic body nearest the tractor origin among those within the search
        /// radius of the root, excluding protected ones. Missing beam parts retry after 30 s, no
        /// target after 4 s and errors after 6 s. The locked body's collisions with the walker are
        /// switched off through TripodHitbox.
        /// </summary>
        private void TryStartTractor()
        {
            try
            {
                if (Parts.TractorOrigin == null || Parts.TractorBeam == null)
                {
                    _tractorCooldown = 30f;
                    return;
                }
                var hits = Physics.OverlapSphere(Parts.Root.position, TractorSearchRadius, -1, QueryTriggerInteraction.Ignore);
                Rigidbody best = null;
                float bestSq = float.MaxValue;
                Vector3 origin = Parts.TractorOrigin.position;
                if (hits != null)
                {
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider col = hits[i];
                        if (col == null) continue;
                        Rigidbody body = col.attachedRigidbody;
                        if (body == null || body.isKinematic) continue;
                        float mass = body.mass;
                        if (mass >= TractorMaxMass || mass < 0.5f || IsProtectedBody(body)) continue;
                        float sq = (body.worldCenterOfMass - origin).sqrMagnitude;
                        if (sq < bestSq)
                        {
                            bestSq = sq;
                            best = body;
                        }
                    }
                }
                if (best == null)
                {
                    _tractorCooldown = 4f;
                    return;
                }
                _tractorBody = best;
                _tractorTimer = 0f;
                TripodHitbox.IgnoreBody(best);
                PlayOneShot(Parts.ChargeAudio, _clipHiss, 0.7f, 1.2f);
                if (Verbose)
                    MelonLogger.Msg("[TripodController] Tractor beam locked on " + best.name + " (" + best.mass.ToString("F0") + " kg)");
            }
            catch (Exception ex)
            {
                _tractorCooldown = 6f;
                if (Verbose) MelonLogger.Warning("[TripodController] TryStartTractor: " + ex.Message);
            }
        }

        /// <summary>
        /// Eases the body's velocity toward the origin at rate 4 and its spin toward a fixed tumble
        /// at rate 2. At 20 units the pull speed is 6 + 10 = 16. It lets go, with a fling, within 7
        /// units or after TractorHoldSeconds.
        /// </summary>
        private void HoldTractor(float dt)
        {
            Rigidbody body = _tractorBody;
            if (body == null || Parts.TractorOrigin == null)
            {
                ReleaseTractor(false);
                return;
            }
            _tractorTimer += dt;
            Vector3 origin = Parts.TractorOrigin.position;
            Vector3 centre = body.worldCenterOfMass;
            Vector3 toOrigin = origin - centre;
            float dist = toOrigin.magnitude;
            if (dist < 7f || _tractorTimer > TractorHoldSeconds)
            {
                ReleaseTractor(true);
                return;
            }
            Vector3 pull = toOrigin / dist * Mathf.Min(TractorPullSpeed, 6f + dist * 0.5f);
            body.velocity = Vector3.Lerp(body.velocity, pull, 1f - Mathf.Exp(-4f * dt));
            body.angularVelocity = Vector3.Lerp(body.angularVelocity, new Vector3(1.2f, 2.4f, 0.8f), 1f - Mathf.Exp(-2f * dt));
            LineRenderer beam = Parts.TractorBeam;
            beam.enabled = true;
            beam.SetPosition(0, origin);
            beam.SetPosition(1, centre);
            float width = 5f * (0.8f + 0.2f * Mathf.Sin(Time.time * 18f));
            beam.startWidth = width;
            beam.endWidth = width * 0.6f;
        }

        /// <summary>
        /// A fling throws the body at 14 in a random horizontal direction plus 6 upward. The body
        /// is remembered for 2 s before collisions are restored, and the next search waits 10–18 s.
        /// </summary>
        private void ReleaseTractor(bool fling)
        {
            Rigidbody body = _tractorBody;
            _tractorBody = null;
            _tractorTimer = 0f;
            _tractorCooldown = UnityEngine.Random.Range(10f, 18f);
            if (Parts != null && Parts.TractorBeam != null) Parts.TractorBeam.enabled = false;
            if (body == null) return;
            if (fling)
            {
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                body.velocity = dir * 14f + Vector3.up * 6f;
                ExplosionVFX.SpawnImpactSparks(body.worldCenterOfMass, Vector3.up, false, 10);
            }
            _releasedBodies.Add(body);
            _releasedUntil.Add(Time.time + 2f);
        }

        /// <summary>
        /// Treats bodies whose root name contains Tripod, RigManager, PhysicsRig or Military (any
        /// case) as off limits, as well as null.
        /// </summary>
        private static bool IsProtectedBody(Rigidbody rb)
        {
            if (rb == null) return true;
            string rootName = rb.transform.root.name;
            if (rootName.IndexOf("Tripod", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (rootName.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (rootName.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (rootName.IndexOf("Military", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // =====================================================================
        //  Stumble / shield / hood / eye
        // =====================================================================
        private void UpdateStumble(float dt)
        {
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
        /// With 3.2 s it sags fully over the first 0.576 s, holds until 1.76 s and recovers to 0 by
        /// 3.2 s.
        /// </summary>
        private float StumbleAmount()
        {
            if (!_stumbling) return 0f;
            float t = _stumbleT / StumbleSeconds;
            float sag = Sst(0f, 0.18f, t);
            float recover = Sst(0.55f, 1f, t);
            return sag * (1f - recover);
        }

        /// <summary>
        /// Each drain restarts the regeneration delay. Emptying the shield starts the down time,
        /// flashes, breaks the visual ellipsoid and, on the authority, sends a radio line.
        /// </summary>
        private void DrainShield(float amount)
        {
            _shieldEnergy -= amount;
            _shieldRegenWait = ShieldRegenDelay;
            if (_shieldEnergy > 0f) return;
            _shieldEnergy = 0f;
            _shieldDownTimer = ShieldDownSeconds;
            _shieldBreakFlash = 0.35f;
            if (!IsPuppet) Radio.Say("radio_shield_down", 30f);
            PlayOneShot(Parts.HornAudio, _clipHiss, 1f, 0.6f);
            GetShieldEllipsoid(out Vector3 centre, out Vector3 radii);
            BattleFX.ShieldBreak(centre, radii, Color.Lerp(ShieldWarn, Color.white, 0.4f));
            ExplosionVFX.ShakeFromDistance(Parts.HoodPivot.position, 300f, 0.5f, 0.3f);
            if (Verbose) MelonLogger.Msg("[TripodController] Shield broken.");
        }

        /// <summary>
        /// When the down time expires the shield comes back at 30 %. Otherwise an enabled shield
        /// regenerates after the delay; from 360 to 1200 at 55 per second takes about 15.3 s. The
        /// EnergyShield object is kept inactive whenever it is found visible.
        /// </summary>
        private void UpdateShield(float dt)
        {
            if (Parts.EnergyShield == null || _shieldLines == null) return;
            if (_shieldDownTimer > 0f)
            {
                _shieldDownTimer -= dt;
                if (_shieldDownTimer <= 0f)
                {
                    _shieldDownTimer = 0f;
                    _shieldEnergy = ShieldCapacity * 0.3f;
                    _shieldPop = 0f;
                }
            }
            else if (_shieldEnabled && _shieldEnergy < ShieldCapacity)
            {
                _shieldRegenWait -= dt;
                if (_shieldRegenWait <= 0f)
                    _shieldEnergy = Mathf.Min(ShieldCapacity, _shieldEnergy + ShieldRegenPerSecond * dt);
            }
            if (_shieldBreakFlash > 0f) _shieldBreakFlash -= dt;
            _rippleAge += dt;
            if (_shieldVisible || Parts.EnergyShield.activeSelf)
            {
                _shieldVisible = false;
                Parts.EnergyShield.SetActive(false);
            }
        }

        /// <summary>
        /// The hood's yaw limit is 18° walking, 40° attacking and 65° while scanning on patrol,
        /// where it sweeps ±60°; it is 0 when dying or emerging. Yaw moves at 50° per second. Pitch
        /// follows the look elevation, clamped to −6…16° and scaled by 0.6, and is combined with
        /// nod, stumble, emergence, limp and spring terms.
        /// </summary>
        private void UpdateHood(float dt)
        {
            if (Parts.HoodPivot == null) return;
            Vector3 look = _lookPoint;
            // While firing, the hood follows the moving beam point instead of the target.
            if (_state == AIState.Attacking && _phase == AttackPhase.Fire) look = _beamAim;
            Vector3 toLook = look - Parts.HoodPivot.position;
            float flatDist = Mathf.Sqrt(toLook.x * toLook.x + toLook.z * toLook.z);
            float bearing = Mathf.Atan2(toLook.x, toLook.z) * Mathf.Rad2Deg;
            float yawOff = Mathf.DeltaAngle(_yaw, bearing);
            float yawLimit = _state == AIState.Attacking ? 40f : 18f;
            if (_state == AIState.Walking && _alert == TripodAlert.Patrolling && _scanning)
            {
                yawLimit = 65f;
                yawOff = 60f * Mathf.Sin(Time.time * 0.9f);
            }
            if (_state == AIState.Dying || _state == AIState.Emerging) yawLimit = 0f;
            yawOff = Mathf.Clamp(yawOff, -yawLimit, yawLimit);
            _hoodYaw = Mathf.MoveTowards(_hoodYaw, yawOff, 50f * dt);

            float pitch = Mathf.Clamp(Mathf.Atan2(-toLook.y, Mathf.Max(1f, flatDist)) * Mathf.Rad2Deg, -6f, 16f) * 0.6f;
            if (_state == AIState.Dying || _state == AIState.Emerging) pitch = 0f;
            _hoodPitch = Mathf.Lerp(_hoodPitch, pitch, 1f - Mathf.Exp(-3f * dt));

            float nod = Mathf.Clamp01(_currentSpeed / Mathf.Max(0.1f, 0.5f * WalkSpeed))
                        * (1f + GaitNod * Mathf.Cos(2f * Mathf.PI * (_gaitPhase - 0.4f)));
            float idleRoll = Mathf.Sin(Time.time * 0.6f) * 0.8f;
            float stumblePitch = 14f * StumbleAmount();
            float emergeShiver = _state == AIState.Emerging
                ? 3f * Mathf.Sin(Time.time * 4f) * (1f - Mathf.Clamp01(_emergeT / EmergeSeconds))
                : 0f;

            // Damped springs integrated with semi-implicit Euler, then clamped to ±6°.
            _headDipV += (-HeadOmega * HeadOmega * _headDip - 2f * HeadZeta * HeadOmega * _headDipV) * dt;
            _headDip += _headDipV * dt;
            _headTipV += (-HeadOmega * HeadOmega * _headTip - 2f * HeadZeta * HeadOmega * _headTipV) * dt;
            _headTip += _headTipV * dt;
            _headDip = Mathf.Clamp(_headDip, -6f, 6f);
            _headTip = Mathf.Clamp(_headTip, -6f, 6f);

            Parts.HoodPivot.localRotation = Quaternion.Euler(
                _hoodPitch + nod + stumblePitch + _emergePitch + CrippledPitch() + _headDip,
                _hoodYaw + _emergeLookYaw,
                idleRoll + emergeShiver + CrippledRoll() + _headTip);
        }

        /// <summary>
        /// Power fades over the 6 s after the crash landing, randomly dims to a quarter while
        /// crippled, and flickers below 35 % health. The spot's intensity adds charge and hit
        /// flash. The nozzle glows toggle only when their state changes.
        /// </summary>
        private void UpdateEye(float dt)
        {
            if (_eyeFlash > 0f) _eyeFlash = Mathf.Max(0f, _eyeFlash - dt * 2.5f);
            float power = _state == AIState.Dying ? 1f - Sst(DyingSeconds, DyingSeconds + 6f, _dyingT) : 1f;
            power *= _eyePower;
            if (_crippled && _state != AIState.Dying && Mathf.PerlinNoise(Time.time * 6f, 4.1f) < 0.3f)
                power *= 0.25f;
            float flicker = HealthFraction < 0.35f
                ? 0.75f + 0.25f * Mathf.Sin(Time.time * 31f) * Mathf.Sin(Time.time * 7f)
                : 1f;
            if (_state == AIState.Dying && Mathf.PerlinNoise(Time.time * 9f, 0.3f) < 0.35f) flicker *= 0.15f;

            if (Parts.EyeSpot != null)
                Parts.EyeSpot.intensity = (7f + _chargeGlow * 4f + _eyeFlash * 9f) * power * flicker;

            if (_eyeMat != null)
            {
                Color eye = Color.Lerp(Parts.EyeLensIsModel ? new Color(1f, 0.98f, 0.95f) : new Color(0.8f, 0.77f, 0.66f),
                                       Color.white, Mathf.Max(_eyeFlash, _chargeGlow * 0.6f)) * power;
                if (Parts.EyeLensIsModel) eye *= SpotlightGlow;
                eye.a = 1f;
                _eyeMat.color = eye;
                if (_eyeMatHasBase) _eyeMat.SetColor("_BaseColor", eye);
                if (_eyeFogMat != null)
                {
                    eye.a = Mathf.Clamp01(TripodBuilder.FogClarity);
                    _eyeFogMat.color = eye;
                }
            }

            float firing = _state == AIState.Attacking && _phase == AttackPhase.Fire ? 1f : 0f;
            float heat = Mathf.Max(_chargeGlow, firing);
            bool nozzleOn = heat > 0.05f && power > 0.05f;
            if (nozzleOn != _nozzleGlowOn)
            {
                _nozzleGlowOn = nozzleOn;
                for (int i = 0; i < Parts.NozzleGlows.Count; i++)
                {
                    if (Parts.NozzleGlows[i] != null) Parts.NozzleGlows[i].enabled = nozzleOn;
                }
            }

            // Idle cheek colour breathes between 0.6 and 1.4 times its base and blends toward the
            // hot colour with charge or firing.
            float breathe = 0.25f + 0.1f * Mathf.Sin(Time.time * 2f);
            Color idle = new Color(0.1f, 0.3f, 0.4f);
            Color hot = new Color(0.55f, 1f, 1f);
            Color cheek = Color.Lerp(idle * (breathe / 0.25f), hot, heat) * power;
            if (_cheekLMat != null) _cheekLMat.color = cheek;
            if (_cheekRMat != null) _cheekRMat.color = cheek;
            UpdateFaceVisibility();
        }

        /// <summary>
        /// Hides the face renderers when the player's head is more than about 78° off the eye
        /// socket's forward (dot below 0.2). Each hood light shows only while alive, with eye power
        /// above 0.5, when its surface normal faces the viewer.
        /// </summary>
        private void UpdateFaceVisibility()
        {
            if (Parts.MainEyeSocket == null) return;
            bool facing = true;
            if (ExplosionVFX.TryGetPlayerHead(out Vector3 head))
            {
                Vector3 toHead = head - Parts.MainEyeSocket.position;
                if (toHead.sqrMagnitude > 0.01f)
                    facing = Vector3.Dot(Parts.MainEyeSocket.forward, toHead.normalized) > 0.2f;
            }
            if (Parts.EyeLens != null && !Parts.EyeLensIsModel && Parts.EyeLens.enabled != facing)
                Parts.EyeLens.enabled = facing;
            for (int i = 0; i < Parts.EyeExtras.Count; i++)
            {
                Renderer extra = Parts.EyeExtras[i];
                if (extra != null && extra.enabled != facing) extra.enabled = facing;
            }
            if (Parts.LeftCheekRenderer != null && Parts.LeftCheekRenderer.enabled != facing)
                Parts.LeftCheekRenderer.enabled = facing;
            if (Parts.RightCheekRenderer != null && Parts.RightCheekRenderer.enabled != facing)
                Parts.RightCheekRenderer.enabled = facing;

            if (Parts.HoodLights.Count > 0 && Parts.HoodPivot != null)
            {
                if (!ExplosionVFX.TryGetPlayerHead(out Vector3 viewer)) return;
                bool alive = _state != AIState.Dying;
                for (int i = 0; i < Parts.HoodLights.Count; i++)
                {
                    HoodLight light = Parts.HoodLights[i];
                    if (light.R == null) continue;
                    Transform lt = light.R.transform;
                    Vector3 normal = Parts.HoodPivot.TransformDirection(light.LocalNormal);
                    bool on = alive && _eyePower > 0.5f && Vector3.Dot(normal, viewer - lt.position) > 0f;
                    if (light.R.enabled != on) light.R.enabled = on;
                }
            }
        }

        /// <summary>
        /// Below 65 % health it sparks from the hood every 1–2.4 s; below 35 % it makes small
        /// explosions every 2–4 s instead.
        /// </summary>
        private void UpdateDamageFx(float dt)
        {
            if (_state == AIState.Dying || _state == AIState.Emerging) return;
            float health = HealthFraction;
            if (health >= 0.65f) return;
            _damageFxTimer -= dt;
            if (_damageFxTimer > 0f) return;
            Vector3 at = RandomHoodPoint();
            if (health < 0.35f)
            {
                _damageFxTimer = UnityEngine.Random.Range(2f, 4f);
                ExplosionVFX.SpawnAt(at, UnityEngine.Random.Range(3f, 5f), float.NaN);
                return;
            }
            _damageFxTimer = UnityEngine.Random.Range(1f, 2.4f);
            ExplosionVFX.SpawnImpactSparks(at, Vector3.up, false, 8);
        }

        /// <summary>
        /// Random point within 85 % of the hood bounds in hood space, returned in world space.
        /// </summary>
        private Vector3 RandomHoodPoint()
        {
            Bounds bounds = Parts.HoodBounds;
            Vector3 r = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
            Vector3 local = bounds.center + Vector3.Scale(r, bounds.extents) * 0.85f;
            return Parts.HoodPivot.TransformPoint(local);
        }

        // =====================================================================
        //  Death
        // =====================================================================
        private void BeginDying()
        {
            // Stops attack, beams, audio and the tractor, plants any stepping foot on the ground,
            // then picks the buckling legs and the fall direction.
            if (_state == AIState.Dying) return;
            _state = AIState.Dying;
            _dyingT = 0f;
            _dyingBoomTimer = 0.4f;
            _stumbling = false;
            _chargeGlow = 0f;
            _impactDone = _buckleADone = _buckleBDone = false;
            _wreckAge = 0f;
            HideBeams();
            if (Parts.BeamAudio != null) Parts.BeamAudio.Stop();
            if (Parts.ChargeAudio != null) Parts.ChargeAudio.Stop();
            if (Parts.AmbienceAudio != null) Parts.AmbienceAudio.Stop();
            ReleaseTractor(false);

            for (int i = 0; i < 3; i++)
            {
                if (_stepping[i])
                    _footPos[i] = new Vector3(_footPos[i].x, FootGroundAt(_footPos[i]), _footPos[i].z);
                _stepping[i] = false;
            }
            _legA = UnityEngine.Random.Range(0, 3);
            // B differs from A by 1 or 2 modulo 3, and C = 3 − A − B is the remaining index
            // because 0 + 1 + 2 = 3. For A = 2 and an offset of 2: B = 1, C = 0.
            _legB = (_legA + (UnityEngine.Random.value < 0.5f ? 1 : 2)) % 3;
            _legC = 3 - _legA - _legB;
            Vector3 toA = new Vector3(_footPos[_legA].x - _pos.x, 0f, _footPos[_legA].z - _pos.z);
            Vector3 toB = new Vector3(_footPos[_legB].x - _pos.x, 0f, _footPos[_legB].z - _pos.z);
            // The body falls mostly toward leg A and partly toward leg B.
            Vector3 fall = toA.normalized * 0.7f + toB.normalized * 0.3f;
            _fallDir = fall.sqrMagnitude > 0.01f ? fall.normalized : Forward;
            if (_hasForcedFall) _fallDir = _forcedFallDir;
            // A puppet told its legs by NetDie uses those instead of its own random pick.
            if (_netDeathSet)
            {
                _legA = _netLegA;
                _legB = _netLegB;
                _legC = 3 - _legA - _legB;
            }
            // The authority broadcasts the chosen legs and fall direction so clients collapse the
            // same way.
            if (!IsPuppet) NetSync.OnTripodDeath(this, _legA, _legB, _fallDir);

            _shieldBreakFlash = 0.3f;
            PlayOneShot(Parts.HornAudio, _clipHorn, 1f, 0.42f);
            PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.5f);
            ExplosionVFX.PulseControllers(0.8f, 0.6f);
            MelonLogger.Msg("[TripodController] Tripod destroyed: it is collapsing.");
        }

        /// <summary>
        /// During the collapse it throws sparks, explosions and creaks, fires the two buckle
        /// impacts at the end of the throes and 55 % into the buckle, and crash-lands at
        /// DyingSeconds. After that the wreck ages until the object is destroyed.
        /// </summary>
        private void UpdateDying(float dt)
        {
            _dyingT += dt;
            _currentSpeed = 0f;
            float t = _dyingT;
            float throesEnd = DeathThroesSeconds;
            float total = DyingSeconds;
            if (t < total)
            {
                _deathSparkT -= dt;
                if (_deathSparkT <= 0f)
                {
                    _deathSparkT = UnityEngine.Random.Range(0.12f, 0.35f);
                    Vector3 at = RandomHoodPoint();
                    ExplosionVFX.SpawnImpactSparks(at, (at - Parts.HoodPivot.position).normalized, false, 10);
                }
                _dyingBoomTimer -= dt;
                if (_dyingBoomTimer <= 0f)
                {
                    _dyingBoomTimer = UnityEngine.Random.Range(0.9f, 1.8f);
                    ExplosionVFX.Spawn(RandomHoodPoint(), UnityEngine.Random.Range(3.5f, 6f), float.NaN);
                }
                _deathCreakT -= dt;
                if (_deathCreakT <= 0f)
                {
                    _deathCreakT = UnityEngine.Random.Range(0.5f, 1.1f);
                    PlayOneShot(Parts.StepAudio, _clipCreak, 0.9f, UnityEngine.Random.Range(0.45f, 0.7f));
                }
            }
            if (!_buckleADone && t >= throesEnd)
            {
                _buckleADone = true;
                Vector3 foot = _footPos[_legA];
                BurstDust(foot, 30);
                MovieFX.GroundBurst(foot, 1.5f);
                PlayOneShot(Parts.StepAudio, _clipStep, 1f, 0.55f);
                ExplosionVFX.ShakeFromDistance(foot, 500f, 0.7f, 0.4f);
            }
            if (!_buckleBDone && t >= throesEnd + DeathBuckleSeconds * 0.55f)
            {
                _buckleBDone = true;
                Vector3 foot = _footPos[_legB];
                BurstDust(foot, 30);
                MovieFX.GroundBurst(foot, 1.5f);
                PlayOneShot(Parts.StepAudio, _clipCreak, 1f, 0.4f);
                ExplosionVFX.ShakeFromDistance(foot, 500f, 0.7f, 0.4f);
            }
            if (!_impactDone && t >= total)
            {
                _impactDone = true;
                CrashLanding();
            }
            if (_impactDone)
            {
                _wreckAge += dt;
                UpdateWreck(dt);
                if (_wreckAge >= WreckSeconds) UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Checks whether the hood lands in liquid more than 0.3 deep; if so the wreck will sink by
        /// 0.6 × depth, clamped to 1.5–4. It spawns bursts, fires and shakes at the impact point
        /// and 10 units ahead, and reports the kill once.
        /// </summary>
        private void CrashLanding()
        {
            Vector3 hood = Parts.HoodPivot != null ? Parts.HoodPivot.position : GroundPosition;
            Vector3 impact = new Vector3(hood.x, GroundHeightAt(hood), hood.z);
            Vector3 ahead = impact + _fallDir * 10f;
            ahead.y = GroundHeightAt(ahead);
            _wreckInWater = FluidLabBridge.SurfaceAt(impact, 0f, out float level, out LiquidKind kind) && impact.y < level - 0.3f;
            if (_wreckInWater)
            {
                _wreckLiquid = kind;
                _wreckWaterY = level;
                _wreckSink = Mathf.Clamp((level - impact.y) * 0.6f, 1.5f, 4f);
                Vector3 crest = new Vector3(impact.x, level, impact.z);
                BattleFX.WaterRing(crest, 60f, kind);
                FluidLabBridge.Splash(crest, 30f, 3f);
                MelonLogger.Msg("[TripodController] The Tripod crashed into the water.");
            }
            else
            {
                BurstDust(impact, 70);
                BurstDust(ahead, 50);
            }
            MovieFX.GroundBurst(impact, 4f);
            MovieFX.GroundBurst(ahead, 3f);
            BattleFX.Explosion(impact, 18f, false, impact.y);
            ExplosionVFX.ShakeFromDistance(impact, 1100f, 1f, 1.4f);
            ExplosionVFX.PulseControllers(1f, 0.9f);
            PlayOneShot(Parts.StepAudio, _clipStep, 1f, 0.35f);
            PlayOneShot(Parts.HornAudio, _clipCreak, 1f, 0.32f);
            MovieFX.StartFire(impact, 90f, 1.6f);
            MovieFX.StartFire(ahead, 70f, 1.2f);
            if (!_reportedKilled)
            {
                _reportedKilled = true;
                Main.OnTripodKilled(this);
            }
            MelonLogger.Msg("[TripodController] The Tripod has crashed to the ground.");
        }

        /// <summary>
        /// A wreck in liquid steams for 45 s, slowing from every 0.12 s to every 0.8 s. Sparks
        /// continue for 40 s. The alien arm appears at 5 s.
        /// </summary>
        private void UpdateWreck(float dt)
        {
            if (_wreckInWater && _wreckAge < 45f && Parts.HoodPivot != null)
            {
                _wreckSteamT -= dt;
                if (_wreckSteamT <= 0f)
                {
                    float cool = Mathf.Clamp01(_wreckAge / 45f);
                    _wreckSteamT = Mathf.Lerp(0.12f, 0.8f, cool);
                    Vector3 at = RandomHoodPoint();
                    BattleFX.Steam(new Vector3(at.x, _wreckWaterY, at.z), Mathf.Lerp(2.2f, 0.8f, cool), _wreckLiquid);
                }
            }
            _deathSparkT -= dt;
            if (_deathSparkT <= 0f && _wreckAge < 40f)
            {
                _deathSparkT = UnityEngine.Random.Range(1.5f, 4f);
                ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 8);
            }
            if (DeathAlienArm && _alienArm == null && _wreckAge >= 5f && Parts.HoodPivot != null)
                _alienArm = TripodBuilder.BuildAlienArm(Parts);
            if (_alienArm != null)
                TripodBuilder.AnimateAlienArm(_alienArm, _wreckAge - 5f);
        }

        /// <summary>
        /// Gives the body's drop, slide, tilt and roll for the current death time. The throes grow
        /// a shaking offset; the buckle drops from 2.3 to 17 in three eased jolts; the fall squares
        /// its progress toward the rest pose; after impact a bounce decays with e^(−4s). The rest
        /// drop is the hood pivot height minus max(6, 0.9 × hood half-height); a pivot at 63 with
        /// half-height 10 gives 54.
        /// </summary>
        private void DeathPose(out float drop, out float slide, out float tilt, out float roll)
        {
            float t = _dyingT;
            float throesEnd = DeathThroesSeconds;
            float buckleEnd = throesEnd + DeathBuckleSeconds;
            float total = DyingSeconds;
            Bounds hood = Parts.HoodBounds;
            float restDrop = (Parts.HoodPivot != null ? Parts.HoodPivot.localPosition.y : 63f) - Mathf.Max(6f, hood.extents.y * 0.9f);
            // Roll side from leg A: sin(0.5) and sin(2.6) are positive and sin(4.7) negative, so
            // legs 0 and 1 roll one way and leg 2 the other.
            float rollSign = Mathf.Sign(Mathf.Sin(_legA * 2.1f + 0.5f));

            if (t < throesEnd)
            {
                float s = t / throesEnd;
                drop = 1.5f * s + 0.8f * Mathf.Abs(Mathf.Sin(t * 3.1f)) * s;
                slide = 1.5f * Mathf.Sin(t * 1.7f) * s;
                tilt = 6f * s + 3f * Mathf.Sin(t * 2.3f) * s;
                roll = 7f * Mathf.Sin(t * 1.3f) * s;
                return;
            }
            if (t < buckleEnd)
            {
                float s = (t - throesEnd) / DeathBuckleSeconds;
                const float jolts = 3f;
                float jolt = Mathf.Floor(s * jolts);
                float within = s * jolts - jolt;
                // Quintic smootherstep inside each third, so every jolt starts and stops smoothly.
                float eased = (jolt + within * within * within * (within * (within * 6f - 15f) + 10f)) / jolts;
                drop = Mathf.Lerp(2.3f, 17f, eased);
                slide = Mathf.Lerp(0f, DeathFallReach * 0.2f, eased);
                tilt = Mathf.Lerp(6f, 20f, eased) + 2f * Mathf.Sin(t * 9f) * (1f - s);
                roll = Mathf.Lerp(0f, 9f, eased) * rollSign;
                return;
            }
            if (t < total)
            {
                float s = (t - buckleEnd) / DeathFallSeconds;
                float fall = s * s;
                drop = Mathf.Lerp(17f, restDrop, fall);
                slide = Mathf.Lerp(DeathFallReach * 0.2f, DeathFallReach, fall);
                tilt = Mathf.Lerp(20f, DeathTilt, fall);
                roll = Mathf.Lerp(9f, 14f, fall) * rollSign;
                return;
            }
            float since = t - total;
            float bounce = Mathf.Exp(-since * 4f) * Mathf.Sin(since * 14f);
            drop = restDrop - 2.2f * bounce;
            // A wreck in liquid settles by _wreckSink over about 14 s.
            if (_wreckInWater) drop += _wreckSink * Sst(0.5f, 14f, since);
            slide = DeathFallReach;
            tilt = DeathTilt - 4f * bounce;
            roll = 14f * rollSign;
        }

        /// <summary>
        /// Only the drop part of the death pose, or 0 when alive.
        /// </summary>
        private float DyingDropAmount()
        {
            if (_state != AIState.Dying) return 0f;
            DeathPose(out float drop, out _, out _, out _);
            return drop;
        }

        private void FinalBlast()
        {
            _finalBlastDone = true;
        }

        public bool Crippled => _crippled;

        /// <summary>
        /// Kills at once, falling away from the blast point. It clears the damage floor and cuts
        /// any emergence short so the collapse starts from a standing body.
        /// </summary>
        public void KillByBlast(Vector3 blastPos)
        {
            if (_state == AIState.Dying) return;
            Vector3 away = new Vector3(_pos.x - blastPos.x, 0f, _pos.z - blastPos.z);
            _forcedFallDir = away.sqrMagnitude > 1f ? away.normalized : Forward;
            _hasForcedFall = true;
            DamageFloorFraction = 0f;
            if (_state == AIState.Emerging)
            {
                _state = AIState.Walking;
                _rootY = GroundY;
                _eyePower = 1f;
            }
            Health = 0f;
            BeginDying();
        }

        // =====================================================================
        //  Crippled
        // =====================================================================
        public void SetCrippled()
        {
            if (_crippled || _state == AIState.Dying) return;
            _crippled = true;
            _lurchTimer = UnityEngine.Random.Range(2.5f, 4f);
            PlayOneShot(Parts.HornAudio, _clipHorn, 0.8f, 0.5f);
            MelonLogger.Msg("[TripodController] The Tripod is badly damaged and staggering.");
        }

        /// <summary>
        /// Every 5–9 s, once the previous lurch is over, a random foot buckles with a creak, shake,
        /// sparks and dust. Black smoke rises every 0.12 s and sparks fly every 0.8–2.2 s.
        /// </summary>
        private void UpdateCrippled(float dt)
        {
            if (_lurchT < 99f) _lurchT += dt;
            _lurchTimer -= dt;
            if (_lurchTimer <= 0f && _lurchT >= 2.2f)
            {
                _lurchTimer = UnityEngine.Random.Range(5f, 9f);
                _lurchT = 0f;
                _lurchLeg = UnityEngine.Random.Range(0, 3);
                PlayOneShot(Parts.StepAudio, _clipCreak, 1f, UnityEngine.Random.Range(0.4f, 0.55f));
                ExplosionVFX.ShakeFromDistance(GroundPosition, 500f, 0.6f, 0.4f);
                if (Parts.HoodPivot != null)
                    ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 14);
                BurstDust(_footPos[_lurchLeg], 24);
            }
            _smokeT -= dt;
            if (_smokeT <= 0f && Parts.HoodPivot != null)
            {
                _smokeT = 0.12f;
                Bounds hood = Parts.HoodBounds;
                BattleFX.BlackSmoke(Parts.HoodPivot.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f) * hood.size.x, hood.max.y * 0.8f, hood.center.z)), 1.3f);
            }
            _cripSparkT -= dt;
            if (_cripSparkT <= 0f && Parts.HoodPivot != null)
            {
                _cripSparkT = UnityEngine.Random.Range(0.8f, 2.2f);
                ExplosionVFX.SpawnImpactSparks(RandomHoodPoint(), Vector3.up, false, 8);
            }
        }

        /// <summary>
        /// Lurch envelope: ramps in over 0.45 s, holds until 1.1 s and eases out by 2.2 s.
        /// </summary>
        private float LurchAmount()
        {
            float t = _lurchT;
            if (t >= 2.2f) return 0f;
            if (t < 0.45f) return Sst(0f, 0.45f, t);
            if (t < 1.1f) return 1f;
            return 1f - Sst(1.1f, 2.2f, t);
        }

        /// <summary>
        /// Constant sag of 3, plus up to 7 during a lurch and a slow ±0.8 sway.
        /// </summary>
        private float CrippledDrop()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            return 3f + 7f * LurchAmount() + 0.8f * Mathf.Sin(Time.time * 1.9f);
        }

        /// <summary>
        /// Constant forward pitch of 6° with a ±4° sway, plus up to 16° during a lurch.
        /// </summary>
        private float CrippledPitch()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            return 6f + 4f * Mathf.Sin(Time.time * 0.8f) + 16f * LurchAmount();
        }

        /// <summary>
        /// Slow ±7° roll, plus 12° toward the lurching side; foot 1 rolls the opposite way.
        /// </summary>
        private float CrippledRoll()
        {
            if (!_crippled || _state == AIState.Dying) return 0f;
            float side = _lurchLeg == 1 ? -1f : 1f;
            return 7f * Mathf.Sin(Time.time * 0.55f) + 12f * LurchAmount() * side;
        }

        // =====================================================================
        //  Net puppet (multiplayer)
        // =====================================================================
        public int NetId { get; set; }

        /// <summary>
        /// Set by MakePuppet; a puppet never runs the AI.
        /// </summary>
        public bool IsPuppet { get; private set; }

        public bool IsUberpod => Parts != null && Parts.Kind == PodKind.Uberpod;

        public float NetSpawnYaw => _yaw;

        public float NetEmergeTime => _emergeT;

        /// <summary>
        /// Turns this walker into a client copy. Puppets still emerging continue from the
        /// authority's emergence time; others start standing on their walk points with the
        /// emergence clock at its end.
        /// </summary>
        [HideFromIl2Cpp]
        public void MakePuppet(float yaw, AIState state, float emergeT)
        {
            IsPuppet = true;
            _yaw = yaw;
            for (int i = 0; i < 3; i++)
            {
                Vector3 home = HomeFoot(i);
                home.y = FootGroundAt(home);
                _emergeHome[i] = home;
            }
            _netState = state;
            if (state == AIState.Emerging)
            {
                _emergeT = Mathf.Max(0f, emergeT);
                return;
            }
            _state = AIState.Walking;
            _rootY = GroundY;
            _eyePower = 1f;
            _emergeT = EmergeSeconds;
            for (int i = 0; i < 3; i++) _footPos[i] = _emergeHome[i];
        }

        /// <summary>
        /// Packs 31 floats: 0–1 x and z, 2 root height, 3 yaw, 4–7 hood rotation, 8–16 the three
        /// feet, 17 state, 18 flags (bits 1, 2, 4 stepping, 8 crippled, 16 shield, 32 firing),
        /// 19–21 step progress, 22 charge, 23 beam envelope, 24–26 beam aim, 27–28 sweep direction,
        /// 29 shield fraction, 30 health. It returns the count written.
        /// </summary>
        [HideFromIl2Cpp]
        public int WriteNetState(float[] buffer)
        {
            buffer[0] = _pos.x;
            buffer[1] = _pos.z;
            buffer[2] = _rootY;
            buffer[3] = _yaw;
            Quaternion hood = Parts.HoodPivot != null ? Parts.HoodPivot.localRotation : Quaternion.identity;
            buffer[4] = hood.x;
            buffer[5] = hood.y;
            buffer[6] = hood.z;
            buffer[7] = hood.w;
            for (int i = 0; i < 3; i++)
            {
                buffer[8 + i * 3] = _footPos[i].x;
                buffer[9 + i * 3] = _footPos[i].y;
                buffer[10 + i * 3] = _footPos[i].z;
            }
            buffer[17] = (int)_state;
            bool firing = _state == AIState.Attacking && _phase == AttackPhase.Fire;
            int flags = (_stepping[0] ? 1 : 0) | (_stepping[1] ? 2 : 0) | (_stepping[2] ? 4 : 0)
                        | (_crippled ? 8 : 0) | (ShieldActive ? 16 : 0) | (firing ? 32 : 0);
            buffer[18] = flags;
            buffer[19] = _stepT[0];
            buffer[20] = _stepT[1];
            buffer[21] = _stepT[2];
            buffer[22] = _chargeGlow;
            // Same envelope formula as UpdateFire, so clients scale the beam identically.
            buffer[23] = firing ? Sst(0f, 0.2f, _fireT) * (1f - Sst(SweepSeconds - 0.35f, SweepSeconds, _fireT)) : 0f;
            buffer[24] = _beamAim.x;
            buffer[25] = _beamAim.y;
            buffer[26] = _beamAim.z;
            Vector3 along = new Vector3(_sweepEnd.x - _sweepStart.x, 0f, _sweepEnd.z - _sweepStart.z);
            along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.right;
            buffer[27] = along.x;
            buffer[28] = along.z;
            buffer[29] = Mathf.Clamp01(_shieldEnergy / ShieldCapacity);
            buffer[30] = Health;
            return 31;
        }

        /// <summary>
        /// Ignores buffers shorter than 31. The first state received snaps position, height, yaw
        /// and feet into place unless the puppet is emerging or dying; later states are eased
        /// toward in PuppetUpdate.
        /// </summary>
        [HideFromIl2Cpp]
        public void ReadNetState(float[] buffer, int count)
        {
            if (count < 31) return;
            _netPos = new Vector3(buffer[0], 0f, buffer[1]);
            _netRootY = buffer[2];
            _netYaw = buffer[3];
            _netHoodRot = new Quaternion(buffer[4], buffer[5], buffer[6], buffer[7]);
            for (int i = 0; i < 3; i++)
                _netFoot[i] = new Vector3(buffer[8 + i * 3], buffer[9 + i * 3], buffer[10 + i * 3]);
            _netState = (AIState)(int)buffer[17];
            int flags = (int)buffer[18];
            _netStepping[0] = (flags & 1) != 0;
            _netStepping[1] = (flags & 2) != 0;
            _netStepping[2] = (flags & 4) != 0;
            _netCrippled = (flags & 8) != 0;
            _netShieldActive = (flags & 16) != 0;
            _netFiring = (flags & 32) != 0;
            _netStepT[0] = buffer[19];
            _netStepT[1] = buffer[20];
            _netStepT[2] = buffer[21];
            _netCharge = buffer[22];
            _netEnv = buffer[23];
            _netAim = new Vector3(buffer[24], buffer[25], buffer[26]);
            _netAlong = new Vector3(buffer[27], 0f, buffer[28]);
            _netShieldFrac = buffer[29];
            Health = buffer[30];
            if (!_netHasState)
            {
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

        /// <summary>
        /// Applies the authority's collapse: leg indices are clamped to 0–2 and made distinct, and
        /// the fall direction is forced, then dying begins.
        /// </summary>
        [HideFromIl2Cpp]
        public void NetDie(int legA, int legB, Vector3 fallDir)
        {
            if (_state == AIState.Dying) return;
            _netDeathSet = true;
            _netLegA = Mathf.Clamp(legA, 0, 2);
            _netLegB = Mathf.Clamp(legB, 0, 2);
            if (_netLegB == _netLegA) _netLegB = (_netLegA + 1) % 3;
            _hasForcedFall = true;
            _forcedFallDir = fallDir.sqrMagnitude > 0.01f ? fallDir.normalized : Forward;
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
        /// An emerging puppet runs its own emergence and switches to walking once the authority has
        /// left Emerging and the local clock reaches 90 % of EmergeSeconds. A walking puppet eases
        /// toward the latest network state. Dying runs locally.
        /// </summary>
        private void PuppetUpdate(float dt)
        {
            if (_state == AIState.Emerging)
            {
                UpdateEmerging(dt);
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
                // Attacking or walking mirrors the authority; other states show as walking.
                _state = _netState == AIState.Attacking ? AIState.Attacking : AIState.Walking;
                // Fraction moved toward the network state this frame; at 60 fps that is about 15 %
                // per frame.
                float k = 1f - Mathf.Exp(-10f * dt);
                Vector3 prevPos = _pos;
                if (_netHasState)
                {
                    _pos = Vector3.Lerp(_pos, _netPos, k);
                    _rootY = Mathf.Lerp(_rootY, _netRootY, k);
                    _yaw = Mathf.LerpAngle(_yaw, _netYaw, k);
                    float footK = 1f - Mathf.Exp(-14f * dt);
                    for (int i = 0; i < 3; i++)
                    {
                        bool wasStepping = _stepping[i];
                        _footPos[i] = Vector3.Lerp(_footPos[i], _netFoot[i], footK);
                        _stepping[i] = _netStepping[i];
                        _stepT[i] = _netStepT[i];
                        // Landing effects play when the authority's step flag clears for a foot.
                        if (wasStepping && !_stepping[i]) OnFootLanded(i);
                    }
                    if (Parts.HoodPivot != null)
                        Parts.HoodPivot.localRotation = Quaternion.Slerp(Parts.HoodPivot.localRotation, _netHoodRot, 1f - Mathf.Exp(-12f * dt));
                }
                float speed = new Vector3(_pos.x - prevPos.x, 0f, _pos.z - prevPos.z).magnitude / Mathf.Max(0.001f, dt);
                _currentSpeed = Mathf.Lerp(_currentSpeed, speed, 1f - Mathf.Exp(-4f * dt));
                if (_netCrippled && !_crippled) SetCrippled();
                if (_crippled) UpdateCrippled(dt);
                // Fakes shield energy and down time so ShieldActive and the shield colour match
                // the authority.
                _shieldEnergy = Mathf.Max(_netShieldActive ? 1f : 0f, _netShieldFrac * ShieldCapacity);
                _shieldDownTimer = _netShieldActive ? 0f : 1f;
                PuppetBeams(dt);
            }
            ApplyBody();
            UpdateWater(dt);
            if (Parts.EnergyShield != null && Parts.EnergyShield.activeSelf)
                Parts.EnergyShield.SetActive(false);
            UpdateEye(dt);
            UpdateDamageFx(dt);
            UpdateAmbientAudio(dt);
            TickScorches();
        }

        /// <summary>
        /// Eases the charge glow toward the network value. While the authority fires, it redraws
        /// the beams at the received aim, snapped to ground, liquid and helicopters locally, and
        /// plays impact effects and player damage. Scorch spacing and damage accumulation reset
        /// when a beam starts, and the beams hide when it stops.
        /// </summary>
        private void PuppetBeams(float dt)
        {
            _chargeGlow = Mathf.Lerp(_chargeGlow, _netCharge, 1f - Mathf.Exp(-10f * dt));
            bool firing = _netFiring && _netEnv > 0.01f;
            _phase = firing ? AttackPhase.Fire : AttackPhase.Aim;
            if (firing)
            {
                Vector3 aim = _netAim;
                aim.y = GroundHeightAt(aim, out Vector3 normal);
                BeamOntoLiquid(ref aim, ref normal);
                BeamOntoHelicopter(ref aim, ref normal);
                _beamAim = aim;
                Vector3 along = _netAlong.sqrMagnitude > 0.01f ? _netAlong.normalized : Vector3.right;
                float env = _netEnv;
                SetBeam(Parts.LeftBeam, Parts.LeftBeamCore, EmitterPosition(true), aim - along * BeamSeparation, env, 0f);
                SetBeam(Parts.RightBeam, Parts.RightBeamCore, EmitterPosition(false), aim + along * BeamSeparation, env, 1.7f);
                if (Parts.BeamImpactLight != null)
                {
                    Parts.BeamImpactLight.transform.position = aim + Vector3.up * 4f;
                    Parts.BeamImpactLight.intensity = 3.5f * env * (0.8f + 0.4f * UnityEngine.Random.value);
                }
                if (Parts.BeamAudio != null)
                {
                    Parts.BeamAudio.transform.position = aim;
                    Parts.BeamAudio.volume = 0.8f * env;
                    if (!_puppetBeamOn && Parts.BeamAudio.clip != null) Parts.BeamAudio.Play();
                }
                if (!_puppetBeamOn)
                {
                    _hasScorchPoint = false;
                    _playerDamageAccum = 0f;
                }
                _puppetBeamOn = true;
                ImpactEffects(aim, normal, env, dt);
                DamagePlayerInBeam(aim, env, dt);
                return;
            }
            if (_puppetBeamOn)
            {
                _puppetBeamOn = false;
                HideBeams();
                if (Parts.BeamAudio != null) Parts.BeamAudio.Stop();
            }
        }

        // =====================================================================
        //  Body / legs
        // =====================================================================
        private void ApplyBody()
        {
            // Writes the simulation to transforms: the root from position, height and offsets; the
            // death tilt onto the hood; each foot with toe, bow, buckle and lurch offsets; the leg
            // stretch drop; then leg posing, throttled by distance.
            Transform root = Parts.Root;
            if (root == null) return;
            float speed01 = Mathf.Clamp01(_currentSpeed / Mathf.Max(0.1f, 0.5f * WalkSpeed));
            float bob = IsPuppet ? 0f : GaitBob * (Mathf.Cos(2f * Mathf.PI * (_gaitPhase - 0.45f)) - 1f) * speed01;
            float stumble = StumbleAmount();
            // The spring step is capped at 0.05 s so large frames do not blow up the integration.
            float sdt = Mathf.Min(Time.deltaTime, 0.05f);
            _springV += (-SpringOmega * SpringOmega * _springY - 2f * SpringZeta * SpringOmega * _springV) * sdt;
            _springY += _springV * sdt;
            _springY = Mathf.Clamp(_springY, -2f, 1f);
            float bodyY = _rootY + bob + _springY - StumbleDrop * stumble - DyingDropAmount() - CrippledDrop();

            Vector3 shift = Vector3.zero;
            if (!IsPuppet && _state != AIState.Dying && _state != AIState.Emerging)
            {
                Vector3 planted = Vector3.zero;
                int count = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (_stepping[i]) continue;
                    planted += _footPos[i];
                    count++;
                }
                // Weight shift applies only with one or two feet planted; with all three planted
                // the target is zero and the sway eases back.
                if (count > 0 && count < 3)
                {
                    planted /= count;
                    shift = Vector3.ClampMagnitude(new Vector3(planted.x - _pos.x, 0f, planted.z - _pos.z) * WeightShift, WeightShiftMax);
                }
            }
            _sway = Vector3.Lerp(_sway, shift, 1f - Mathf.Exp(-2.5f * sdt));
            root.position = new Vector3(_pos.x + _sway.x, bodyY, _pos.z + _sway.z);
            root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            if (_state == AIState.Dying && Parts.HoodPivot != null)
            {
                DeathPose(out _, out float slide, out float tilt, out float roll);
                root.position += _fallDir * slide;
                Vector3 tiltAxis = Vector3.Cross(Vector3.up, _fallDir);
                // The hood's world rotation during the collapse: tilt about the horizontal axis
                // across the fall direction, roll about the fall direction itself, then the body
                // and hood yaw.
                Quaternion world = Quaternion.AngleAxis(tilt, tiltAxis) * Quaternion.AngleAxis(roll, _fallDir)
                                   * Quaternion.Euler(0f, _yaw + _hoodYaw, 0f);
                Parts.HoodPivot.localRotation = Quaternion.Inverse(root.rotation) * world;
            }

            // Stumbling splays the feet outward up to 9.
            float splay = Mathf.Min(9f, StumbleDrop * 0.32f * stumble);
            for (int i = 0; i < 3; i++)
            {
                Vector3 foot = _footPos[i];
                Vector3 outward = root.TransformDirection(Parts.Legs[i].OutwardLocal);
                outward.y = 0f;
                outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
                if (splay > 0f) foot += outward * splay;

                Quaternion footRot = Quaternion.Euler(0f, _yaw, 0f);
                Vector3 bow = Vector3.zero;
                Vector3 stepDir = Forward;
                bool modelLegs = Parts.UsesModelLegs;
                if (_stepping[i])
                {
                    Vector3 travel = _stepTo[i] - _stepFrom[i];
                    travel.y = 0f;
                    if (travel.sqrMagnitude > 0.01f) stepDir = travel.normalized;
                    float q = Mathf.Clamp01(_stepT[i]);
                    float toe = ToeAngle(q);
                    Vector3 toeAxis = Vector3.Cross(Vector3.up, stepDir);
                    footRot = Quaternion.AngleAxis(toe, toeAxis) * footRot;
                    // The foot rises as the toe angle grows, 2.6 for model legs and 1.4 otherwise
                    // at 90°.
                    foot.y += (modelLegs ? 2.6f : 1.4f) * Mathf.Abs(Mathf.Sin(toe * Mathf.Deg2Rad));
                    if (!modelLegs)
                    {
                        float swing = AirSwing(q);
                        bow = -stepDir * (SwingBow * swing) + Vector3.up * (SwingBow * 0.25f * swing);
                    }
                }
                else if (!modelLegs && (_state == AIState.Walking || _state == AIState.Attacking))
                {
                    bow = Forward * (PlantedBow * Mathf.Clamp01(_currentSpeed / Mathf.Max(0.1f, WalkSpeed)));
                }

                if (_state == AIState.Emerging)
                {
                    bow = outward * _emergeBow[i] + Vector3.up * (_emergeBow[i] * 0.3f);
                    if (_emergeToeTilt[i] > 0.1f)
                        footRot = Quaternion.AngleAxis(-_emergeToeTilt[i], Vector3.Cross(Vector3.up, outward)) * footRot;
                }

                if (_state == AIState.Dying)
                {
                    float throesEnd = DeathThroesSeconds;
                    float buckleEnd = throesEnd + DeathBuckleSeconds;
                    float buckleA = Sst(throesEnd, throesEnd + DeathBuckleSeconds * 0.5f, _dyingT);
                    float buckleB = Sst(throesEnd + DeathBuckleSeconds * 0.55f, buckleEnd + DeathFallSeconds * 0.5f, _dyingT);
                    float fall = Sst(buckleEnd, DyingSeconds, _dyingT);
                    // Leg A bends with the first buckle and leg B with the second; leg C, with no
                    // outward kick, bends with 60 % of the fall and is dragged 5 units along the
                    // fall direction.
                    float buckle = i == _legA ? buckleA : i == _legB ? buckleB : fall * 0.6f;
                    float kick = i == _legC ? 0f : 9f * buckle;
                    foot += outward * kick;
                    if (i == _legC) foot += _fallDir * (5f * fall);
                    foot.y = GroundHeightAt(foot);
                    bow = (outward * 9f + Vector3.up * 4f) * buckle;
                    footRot = Quaternion.AngleAxis(35f * buckle, Vector3.Cross(Vector3.up, outward)) * footRot;
                    if (_dyingT < DeathThroesSeconds)
                        bow += outward * (0.6f * Mathf.Sin(_dyingT * 13f + i));
                }

                if (_crippled && _state != AIState.Dying && i == _lurchLeg && _lurchT < 2.2f)
                {
                    float lurch = LurchAmount();
                    foot += outward * (4.5f * lurch);
                    foot.y = GroundHeightAt(foot);
                    bow += outward * (6f * lurch) + Vector3.up * (2f * lurch);
                }

                Parts.Legs[i].Bow = bow;
                // Planted legs carry load from the body spring's sag plus 0.15; stepping legs
                // carry none.
                Parts.Legs[i].Load = _stepping[i] ? 0f : Mathf.Max(0f, -_springY) + 0.15f;
                Parts.Feet[i].rotation = footRot;
                Parts.Feet[i].position = foot;
            }

            // Lowers the body by what the model legs need to reach their feet, at most 8. It drops
            // quickly and rises slowly, and never lags the need by more than 1.5.
            if (Parts.UsesModelLegs && _state != AIState.Emerging && _state != AIState.Dying)
            {
                float need = 0f;
                for (int i = 0; i < 3; i++)
                {
                    TripodLegRig leg = Parts.Legs[i];
                    if (leg != null && leg.Model != null)
                        need = Mathf.Max(need, leg.Model.StretchNeed(leg));
                }
                float target = Mathf.Min(need, 8f);
                float sdt2 = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                float rate = target > _stretchDrop ? StretchDropRate : StretchRiseRate;
                _stretchDrop = Mathf.Lerp(_stretchDrop, target, 1f - Mathf.Exp(-rate * sdt2));
                if (target - _stretchDrop > 1.5f) _stretchDrop = target - 1.5f;
                if (_stretchDrop > 0.001f) root.position -= new Vector3(0f, _stretchDrop, 0f);
            }
            else
            {
                _stretchDrop = 0f;
            }

            // Pose legs every frame nearby, and every 2nd to 4th frame as the player gets further
            // away. On Quest the thresholds are 70, 150 and 300 units; otherwise 250 and 500.
            int poseEvery = 1;
            if (_state != AIState.Emerging && _state != AIState.Dying && ExplosionVFX.TryGetPlayerHead(out Vector3 head))
            {
                float sq = (head - new Vector3(_pos.x, head.y, _pos.z)).sqrMagnitude;
                if (Main.QuestMode)
                {
                    if (sq > 90000f) poseEvery = 4;
                    else if (sq > 22500f) poseEvery = 3;
                    else if (sq > 4900f) poseEvery = 2;
                }
                else if (sq > 250000f) poseEvery = 3;
                else if (sq > 62500f) poseEvery = 2;
            }
            if ((Time.frameCount + _lodPhase) % poseEvery == 0)
            {
                for (int i = 0; i < 3; i++) Parts.Legs[i].Pose();
            }
        }

        // =====================================================================
        //  Audio / FX helpers
        // =====================================================================
        private void UpdateAmbientAudio(float dt)
        {
            // While walking or attacking, the horn sounds every 28–48 s and the ambience source
            // creaks every 5–11 s.
            if (_state == AIState.Dying || _state == AIState.Emerging) return;
            _hornTimer -= dt;
            if (_hornTimer <= 0f)
            {
                _hornTimer = UnityEngine.Random.Range(28f, 48f);
                PlayHorn();
            }
            _creakTimer -= dt;
            if (_creakTimer <= 0f)
            {
                _creakTimer = UnityEngine.Random.Range(5f, 11f);
                PlayOneShot(Parts.StepAudio, _clipCreak, 0.35f, UnityEngine.Random.Range(0.85f, 1.05f));
            }
        }

        /// <summary>
        /// Restarts the horn clip with a small random pitch change.
        /// </summary>
        private void PlayHorn()
        {
            if (Parts.HornAudio == null || _clipHorn == null) return;
            Parts.HornAudio.pitch = UnityEngine.Random.Range(0.94f, 1.04f);
            Parts.HornAudio.Stop();
            Parts.HornAudio.Play();
        }

        /// <summary>
        /// Sets the source pitch, then plays the clip as a one-shot; missing sources or clips are
        /// skipped.
        /// </summary>
        private static void PlayOneShot(AudioSource src, AudioClip clip, float volume, float pitch)
        {
            if (src == null || clip == null) return;
            src.pitch = pitch;
            src.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Moves the shared dust system to the point and emits there; errors are swallowed.
        /// </summary>
        private void BurstDust(Vector3 at, int count)
        {
            if (Parts == null || Parts.EmergenceDust == null || count <= 0) return;
            try
            {
                Parts.EmergenceDust.transform.position = new Vector3(at.x, at.y, at.z);
                FogFade.EmitFogged(Parts.EmergenceDust, count, at);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stand point of a foot. It uses FootStandHome when provided, otherwise the walk point.
        /// With model legs and StandWide, it is pushed outward from the hip centroid (or the body
        /// centre if a hip is missing) by StandSpread.
        /// </summary>
        private Vector3 StandFoot(int i)
        {
            Vector3 stand = HomeFoot(i);
            if (Parts != null && Parts.FootStandHome != null)
            {
                Vector3 local = Quaternion.Euler(0f, _yaw, 0f) * Parts.FootStandHome[i];
                stand = new Vector3(_pos.x + local.x, GroundY, _pos.z + local.z);
            }
            if (Parts == null || !Parts.UsesModelLegs || !StandWide || i < 0 || i >= StandSpread.Length)
                return stand;
            float cx = _pos.x;
            float cz = _pos.z;
            if (Parts.Legs != null && Parts.Legs.Length == 3
                && Parts.Legs[0] != null && Parts.Legs[1] != null && Parts.Legs[2] != null
                && Parts.Legs[0].Hip != null && Parts.Legs[1].Hip != null && Parts.Legs[2].Hip != null)
            {
                Vector3 h0 = Parts.Legs[0].Hip.position;
                Vector3 h1 = Parts.Legs[1].Hip.position;
                Vector3 h2 = Parts.Legs[2].Hip.position;
                cx = (h0.x + h1.x + h2.x) / 3f;
                cz = (h0.z + h1.z + h2.z) / 3f;
            }
            Vector3 outward = new Vector3(stand.x - cx, 0f, stand.z - cz);
            float len = outward.magnitude;
            if (len < 0.1f) return stand;
            float spread = StandSpread[i];
            return new Vector3(stand.x + outward.x / len * spread, stand.y, stand.z + outward.z / len * spread);
        }

        /// <summary>
        /// Walk point of a foot at GroundY: the part's home offset, or the builder default, rotated
        /// by yaw around the body.
        /// </summary>
        private Vector3 HomeFoot(int i)
        {
            Vector3 local = Parts != null && Parts.FootHome != null ? Parts.FootHome[i] : TripodBuilder.FootLocalOffset(i);
            Vector3 rotated = Quaternion.Euler(0f, _yaw, 0f) * local;
            return new Vector3(_pos.x + rotated.x, GroundY, _pos.z + rotated.z);
        }

        /// <summary>
        /// Raises the ground height to the highest climbable surface found at six points
        /// FootClawRadius around the foot, 60° apart.
        /// </summary>
        private float FootGroundAt(Vector3 p)
        {
            float ground = GroundHeightAt(p);
            float best = ground;
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 60f * Mathf.Deg2Rad;
                if (ClawGroundAt(p.x + Mathf.Cos(angle) * FootClawRadius, p.z + Mathf.Sin(angle) * FootClawRadius, ground, out float y) && y > best)
                    best = y;
            }
            return best;
        }

        /// <summary>
        /// Casts down from FootClawMaxRise + 6 above the reference height, covering about 8 below
        /// it. It keeps the highest hit that faces upward (normal y 0.5 or more), lies no more than
        /// FootClawMaxRise above the reference and is not a moving dynamic body.
        /// </summary>
        private static bool ClawGroundAt(float x, float z, float refY, out float y)
        {
            y = refY;
            bool found = false;
            try
            {
                var hits = Physics.RaycastAll(new Vector3(x, refY + FootClawMaxRise + 6f, z), Vector3.down, FootClawMaxRise + 14f, -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit hit = hits[i];
                    if (hit.normal.y < 0.5f || hit.point.y > refY + FootClawMaxRise) continue;
                    Rigidbody body = hit.rigidbody;
                    if (body != null && !body.isKinematic) continue;
                    if (!found || hit.point.y > y)
                    {
                        y = hit.point.y;
                        found = true;
                    }
                }
            }
            catch
            {
            }
            return found;
        }

        private float GroundHeightAt(Vector3 p)
        {
            return GroundHeightAt(p, out _);
        }

        /// <summary>
        /// Casts down from 25 above the higher of the point and GroundY, for 400. The hit height is
        /// clamped to GroundY ± 35; with no hit, or on error, it returns GroundY with an up normal.
        /// </summary>
        private float GroundHeightAt(Vector3 p, out Vector3 normal)
        {
            normal = Vector3.up;
            try
            {
                if (Physics.Raycast(new Vector3(p.x, Mathf.Max(GroundY, p.y) + 25f, p.z), Vector3.down, out RaycastHit hit, 400f, -1, QueryTriggerInteraction.Ignore))
                {
                    normal = hit.normal;
                    return Mathf.Clamp(hit.point.y, GroundY - 35f, GroundY + 35f);
                }
            }
            catch
            {
            }
            return GroundY;
        }

        private Vector3 GetTarget()
        {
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
            if (Parts == null || Parts.Root == null) return Vector3.forward * 400f;
            return Parts.Root.position + Parts.Root.forward * 400f;
        }

        /// <summary>
        /// Smoothstep of x between a and b, clamped to 0–1; Sst(25, 80, 52.5) = 0.5.
        /// </summary>
        private static float Sst(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
