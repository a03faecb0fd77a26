/*
 * Runs one rescue at a time as a static state machine. A request passes Ready, then StartHeli or
 * StartBoat builds the vehicle and sets a Phase. Tick then advances TickHeli or TickBoat each
 * frame, while FixedTick drives the player's rig and the boat's deck body on the physics step. The
 * player is moved only through Hold and LetGo, which leave a target and velocity for FixedTick to
 * follow with a spring. Landing, meeting and starting spots come from ring searches that mix
 * raycasts with FluidLabBridge liquid lookups. Helicopters parked on a helipad live in a separate
 * list that Clear leaves alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    // ===================================================================
    // The RESCUE.
    //
    // A HELICOPTER: flies in from far away, lands beside the player (or
    // hovers over the water and lowers a hook), waits for the player to
    // board, then takes them to the destroyer's helipad, to open ground
    // away from the Tripods, or - for an evacuation - back to where they
    // started. On the helipad it stays parked and spools down.
    //
    // A BOAT or RAFT: comes over the water to the player. In the water the
    // crew throws a life ring and pulls them to the ladder; from above they
    // are lowered in. It then takes the player alongside a ship and
    // transfers them onto its deck, or away from the Tripods if there is no
    // ship. The boat waits up to three minutes for the player, then leaves.
    // ===================================================================
    public static class RescueMission
    {
        /// <summary>
        /// Read only by Ready and RequestDelayed. Turning it off stops new rescues, including a
        /// pending delayed one when it fires, but a rescue already under way keeps ticking to its
        /// end.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>Whether a rescue for a player in the water sends the boat, the helicopter,
        /// or picks one at random.</summary>
        public static WaterRescueChoice WaterChoice = WaterRescueChoice.Random;

        // Helicopter tuning.
        public static float HeliSpeed = 50f;
        /// <summary>
        /// HeliCarrySpeed and HeliCarryAccel replace HeliSpeed and the fixed 13 m/s² acceleration
        /// in TickHeli while the player is held and not stepping out. Only the HeliToShip and
        /// HeliToLz flights use this pair, so the carried leg is slower and gentler than the
        /// inbound run.
        /// </summary>
        public static float HeliCarrySpeed = 24f;
        public static float HeliCarryAccel = 5f;
        /// <summary>
        /// Top speeds in m/s, copied into _maxSpeed by StartBoat for the boat or the raft.
        /// TickToShip may raise the cruise to as much as 1.9 times this to catch a moving ship.
        /// </summary>
        public static float BoatSpeed = 13f;
        public static float RaftSpeed = 11f;
        /// <summary>
        /// Radius in metres around the door point. The player's feet or head inside it counts as
        /// boarding the landed helicopter. Squared values are compared, so 3.2 becomes 10.24.
        /// </summary>
        public static float BoardDistance = 3.2f;

        /// <summary>
        /// The Heli values are only reached while _heli exists and the Boat values only while _boat
        /// exists, because Tick chooses the vehicle by which object is alive, not by the phase.
        /// HeliDepart, BoatAway and BoatLeave are left out of Active, so a new request may replace
        /// a rescue in those phases.
        /// </summary>
        enum Phase
        {
            None,
            HeliInbound, HeliLanding, HeliWaitBoard, HeliHover, HeliWinch, HeliTakeoff,
            HeliToShip, HeliShipLand, HeliOnDeck, HeliToLz, HeliLandAway, HeliDropped, HeliDepart,
            BoatInbound, BoatWait, BoatPull, BoatClimb, BoatAway,
            BoatToShip, BoatTransfer, BoatLeave,
        }
        /// <summary>
        /// Current step of the flow; None means no rescue. Change it only through SetPhase, so that
        /// _phaseT restarts with it.
        /// </summary>
        static Phase _phase = Phase.None;
        /// <summary>
        /// Seconds spent in the current phase, added to in Tick. Phases use it for timeouts and
        /// delays, and a few reset it on purpose to restart their wait.
        /// </summary>
        static float _phaseT;
        /// <summary>
        /// Time.time at which a delayed Request fires; -1 means nothing is pending. Tick consumes
        /// it and Clear cancels it.
        /// </summary>
        static float _pendingAt = -1f;
        static string _pendingWhy;
        /// <summary>
        /// Count of exceptions caught by Fail. At five, the rescue is cleared and the count
        /// restarts.
        /// </summary>
        static int _errors;
        /// <summary>An evacuation: taking the player back to where they started.</summary>
        static bool _evac;
        /// <summary>Which model to fly for an evacuation.</summary>
        static AircraftKind _evacKind = AircraftKind.UH60;

        /// <summary>
        /// "Evacuate me in a": the chosen aircraft comes for the player and takes them
        /// back to the spawn point.
        /// </summary>
        public static void RequestEvac(AircraftKind kind)
        {
            // Runs the same readiness checks as any rescue before testing the spawn point, so a
            // departing rescue may already have been cleared by the time the spawn test fails.
            Vector3 pHead;
            if (!Ready(out pHead)) return;
            if (!NewForces.HaveSpawn)
            {
                UberpodCage.Notify("EVAC", "I don't know where you started on this map yet.");
                return;
            }
            // Already there: don't send a helicopter to move them a few metres.
            float away = new Vector2(pHead.x - NewForces.SpawnPoint.x,
                                     pHead.z - NewForces.SpawnPoint.z).magnitude;
            // Only horizontal distance counts. A player 30 m from the spawn but 100 m above it
            // gets away = 30 and is told they are already there.
            if (away < 40f)
            {
                UberpodCage.Notify("EVAC", "You're already at the spawn point.");
                return;
            }
            // The flag must be set before StartHeli, because BuildHeli reads it to pick the
            // evacuation model and ChooseDestination reads it to fly to the spawn point. It is
            // cleared again when nothing could be built, so the next rescue is an ordinary one.
            _evac = true;
            _evacKind = kind;
            if (StartHeli(pHead))
            {
                string who = "";
                switch (kind)
                {
                    case AircraftKind.UH1:    who = "A Huey"; break;
                    case AircraftKind.AH60:   who = "An Apache (you ride on its wing)"; break;
                    default:                  who = "A Black Hawk"; break;
                }
                UberpodCage.Notify("EVAC", who + " is coming to fly you back to the spawn point.");
                MelonLogger.Msg("[Rescue] Evac " + kind + " on its way.");
            }
            else
            {
                _evac = false;
            }
        }

        /// <summary>
        /// The evacuation aircraft: the UH-1 from its own files when present, otherwise the
        /// counterattack's split or whole helicopter model.
        /// </summary>
        static bool BuildEvacHeli()
        {
            // Tries the UH1 model from its own files, then MilitaryCounterAttack's split model,
            // then its whole model, stopping at the first that yields a root. Rotor and tail stay
            // null when a model has none, and later uses of them check for that.
            Transform rotor = null, tail = null;
            GameObject root = null;
            try
            {
                // The body file alone decides this path. Rotor and tail meshes are optional, and
                // LayTxt returns the given offsets when the layout text or a key is absent.
                if (_evacKind == AircraftKind.UH1 && AssetLoader.HasFile("UH1Body.obj"))
                {
                    root = new GameObject("Evac_UH1");
                    Mesh body  = AssetLoader.LoadObjScaled("UH1Body.obj", 1f);
                    Mesh r     = AssetLoader.LoadObjScaled("UH1Rotor.obj", 1f);
                    Mesh t     = AssetLoader.LoadObjScaled("UH1Tail.obj", 1f);
                    string lay = ReadText("UH1_layout.txt");
                    Vector3 rotorL = LayTxt(lay, "rotor", new Vector3(0f, 2.6f, 0.3f));
                    Vector3 tailL  = LayTxt(lay, "tail",  new Vector3(0.4f, 1.9f, -8.6f));
                    if (body != null) AddMesh(root.transform, "Body", body, Vector3.zero,
                        new Color(0.3f, 0.33f, 0.24f), "UH1");
                    if (r != null) rotor = AddMesh(root.transform, "Rotor", r, rotorL,
                        new Color(0.12f, 0.12f, 0.12f), "UH1");
                    if (t != null) tail = AddMesh(root.transform, "Tail", t, tailL,
                        new Color(0.12f, 0.12f, 0.12f), "UH1");
                }
                // The counterattack builders are asked for UH60 in place of UH1, so a missing UH1
                // body still gives a flyable aircraft.
                AircraftKind bird = _evacKind == AircraftKind.UH1 ? AircraftKind.UH60 : _evacKind;
                if (root == null && MilitaryCounterAttack.SplitHelisAvailable())
                    root = MilitaryCounterAttack.BuildSplitModel(bird, out rotor, out tail);
                if (root == null)
                {
                    Mesh rotorMesh;
                    root = MilitaryCounterAttack.BuildHeliModel(bird, out rotor, out tail,
                                                                out rotorMesh);
                }
                if (root == null) return false;
                // The root is put at the origin with no rotation while still unparented. The
                // renderers' world bounds then equal model-space bounds for the measurement below.
                root.transform.position = Vector3.zero;
                root.transform.rotation = Quaternion.identity;

                // Stand the model on its wheels: measure the body only, without the rotor
                // and the tail rotor.
                Bounds b = new Bounds(Vector3.zero, Vector3.zero);
                // Only renderers outside the rotor and tail subtrees are encapsulated. If every
                // renderer belongs to them, or there are none, a fixed 3 × 4 × 16 m box centred
                // 1.5 m up is used instead.
                bool any = false;
                var rends = root.GetComponentsInChildren<MeshRenderer>();
                for (int i = 0; i < rends.Length; i++)
                {
                    if (rotor != null && rends[i].transform.IsChildOf(rotor)) continue;
                    if (tail != null && rends[i].transform.IsChildOf(tail)) continue;
                    if (!any) { b = rends[i].bounds; any = true; }
                    else b.Encapsulate(rends[i].bounds);
                }
                if (!any) b = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(3f, 4f, 16f));

                // The model hangs inside a new wrapper, and the flight code moves the wrapper.
                // Raising the model by -b.min.y puts its lowest body point on the wrapper's
                // origin, so _hpos is the wheel contact point. For example, a body reaching down
                // to y = -1.4 is lifted 1.4 m, and landing at a ground point sets it on the
                // ground.
                GameObject aircraftGo = new GameObject("Evac_" + _evacKind);
                root.transform.SetParent(aircraftGo.transform, false);
                float wheelDy = -b.min.y;
                root.transform.localPosition = new Vector3(0f, wheelDy, 0f);
                _heli = aircraftGo;
                _ht = aircraftGo.transform;
                _rotor = rotor;
                _tail = tail;

                // Door and seat come from the measured bounds rather than a layout. doorX is the
                // larger half-width: a body spanning x from -1.5 to 1.7 gives doorX 1.7. In the
                // default case that puts the door at x 1.67 and the seat at x 0.6, both 0.95 m
                // above the wheels and shifted toward +Z by 12% and 10% of the body length.
                float floorY = 0f;                     // the cabin floor
                float bodyH = b.size.y;
                float doorX = Mathf.Max(b.max.x, -b.min.x);
                // The door on the body's right side and the seat inside it.
                if (_evacKind == AircraftKind.AH60)
                {
                    // For AH60 the door and seat sit at 72% and 55% of the half-width, and at 44%
                    // and 43% of the body height, so both points are high on the body's side.
                    _lDoor = new Vector3(doorX * 0.72f, floorY + bodyH * 0.44f, b.center.z);
                    _lCabin = new Vector3(doorX * 0.55f, floorY + bodyH * 0.43f, b.center.z);
                }
                else
                {
                    _lDoor = new Vector3(doorX * 0.98f, floorY + 0.95f, b.center.z + b.size.z * 0.12f);
                    _lCabin = new Vector3(doorX * 0.35f, floorY + 0.95f, b.center.z + b.size.z * 0.1f);
                }
                // The hoist hangs 0.3 m outside the widest side, 2.2 m above the wheels, in line
                // with the door along the length.
                _lHoist = new Vector3(doorX + 0.3f, floorY + 2.2f, _lDoor.z);

                // Rotor and tail points are read back in wrapper space after the lift, so they
                // include wheelDy. Without those parts they fall back to the top of the body and
                // to the rear end at 70% of the body height.
                _lRotor = rotor != null ? aircraftGo.transform.InverseTransformPoint(rotor.position)
                                        : new Vector3(0f, bodyH, 0f);
                _lTail  = tail != null ? aircraftGo.transform.InverseTransformPoint(tail.position)
                                       : new Vector3(0f, bodyH * 0.7f, b.min.z);
                MelonLogger.Msg("[Rescue] Evac " + _evacKind + ": body " + b.size.ToString("F1")
                    + ", door " + _lDoor.ToString("F1") + ", seat " + _lCabin.ToString("F1"));

                // Same 3-D looping rotor sound as the default model: full volume out to 25 m,
                // fading logarithmically to 900 m, with Doppler off. The UH1 takes its own rotor
                // clip when AssetLoader has it, and the common one otherwise.
                _rotorSrc = _heli.AddComponent<AudioSource>();
                if (_rotorSrc != null)
                {
                    // The Huey uses its own rotor sound when there is one.
                    _rotorSrc.clip = _evacKind == AircraftKind.UH1
                        ? AssetLoader.ClipOr("huey_rotor", "rotor") : AssetLoader.GetClip("rotor");
                    _rotorSrc.loop = true; _rotorSrc.spatialBlend = 1f;
                    _rotorSrc.minDistance = 25f; _rotorSrc.maxDistance = 900f;
                    _rotorSrc.rolloffMode = AudioRolloffMode.Logarithmic;
                    _rotorSrc.dopplerLevel = 0f;
                    _rotorSrc.volume = 1f;
                    if (_rotorSrc.clip != null) _rotorSrc.Play();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception destroys the partial model and resets _heli and _ht. BuildHeli
                // then goes on to the default model, so the evacuation still flies.
                MelonLogger.Warning("[Rescue] Evac helicopter: " + e.Message);
                if (root != null) UnityEngine.Object.Destroy(root);
                _heli = null; _ht = null;
                return false;
            }
        }

        /// <summary>A vector out of a layout text line ("rotor x y z").</summary>
        static Vector3 LayTxt(string txt, string key, Vector3 fallback)
        {
            // Empty or missing text gives the fallback, which is what ReadText returns for an
            // absent file.
            if (string.IsNullOrEmpty(txt)) return fallback;
            string[] lines = txt.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Each line is split on spaces and tabs. Only the first line whose first word is
                // the key and whose next three words all parse as invariant-culture floats is
                // used. So the line rotor 0 2.6 0.3 yields (0, 2.6, 0.3), and a line with a bad
                // number is passed over for a later one.
                string[] w = lines[i].Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 4 || w[0] != key) continue;
                float x, y, z;
                if (float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                 && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                 && float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    return new Vector3(x, y, z);
            }
            return fallback;
        }
        /// <summary>
        /// World-space landing point, set by FindLandingSpot, HoverSpotBeside, ChooseLandAway or
        /// ChooseDestination. HeliLanding, HeliToLz and HeliLandAway fly to it.
        /// </summary>
        static Vector3 _lz;                                        // the landing point
        /// <summary>
        /// Height in metres above the water from which SomethingOver casts down, looking for a roof
        /// over a boat spot.
        /// </summary>
        public static float OverheadCheck = 30f;

        // Lowering a player who stands above the boat.
        public static float LowerFromHeight = 2.5f;   // above this, the player is lowered in
        /// <summary>
        /// LowerFromHeight: feet more than this above the water count as standing above the boat.
        /// LowerReach: during BoatWait, a player who is above the boat, within this horizontal
        /// distance of it and less than 45 m up is lowered in.
        /// </summary>
        public static float LowerReach = 16f;         // ...when this close

        /// <summary>
        /// Head position at the time of the request. HeliInbound and HeliHover keep it updated so
        /// the helicopter follows a moving player, and the takeoff height and the land-near-pickup
        /// fallback measure from it.
        /// </summary>
        static Vector3 _pickup;            // where the player is
        /// <summary>
        /// Set when no landing spot was found 11–26 m from the player. The helicopter then holds
        /// 1.3 m above a spot 8 m beside them instead of touching down.
        /// </summary>
        static bool _lzHover;              // no level ground: hover instead of landing
        /// <summary>
        /// Chosen once in StartHeli from OverWater at the head. True sends the helicopter to
        /// HeliHover and the hoist instead of landing, and rules out the landing spot near the
        /// pickup in ChooseLandAway.
        /// </summary>
        static bool _overWaterPickup;      // true: hover over the player and lower the hook
        /// <summary>
        /// Surface height from that same test; the hoist keeps the hook at least 0.3 m above it.
        /// </summary>
        static float _waterY;

        // ------------ the helicopter ------------
        static GameObject _heli;
        /// <summary>
        /// _ht is the transform that PoseHeli moves. _rotor and _tail are the spinning parts and
        /// may be null for a model without them.
        /// </summary>
        static Transform _ht, _rotor, _tail;
        /// <summary>
        /// _hpos and _hvel are the simulated position and velocity that FlyToward integrates;
        /// PoseHeli adds bob to _hpos for display only. _hlast and _hsmoothVel turn the per-frame
        /// change of _hpos into a smoothed velocity, which the holds and releases pass on to the
        /// player.
        /// </summary>
        static Vector3 _hpos, _hvel, _hlast, _hsmoothVel;
        /// <summary>
        /// Heading in degrees about the vertical: 0 faces +Z and 90 faces +X, as YawOf computes.
        /// </summary>
        static float _hyaw;
        /// <summary>
        /// Rotor angle in degrees and spin in degrees per second. 1150 is full spin; TickParked
        /// runs it down to zero and uses it to scale the parked sound.
        /// </summary>
        static float _rotorAng, _rotorRate = 1150f, _bob;
        static Vector3 _lRotor, _lTail;        // the rotor and tail, model local
        /// <summary>
        /// Points in the helicopter's model space, turned into world points with _ht.TransformPoint
        /// each tick: the door used to board and step out, the winch hook's anchor, and the cabin
        /// spot the player's feet are held at.
        /// </summary>
        static Vector3 _lDoor;                 // the door
        static Vector3 _lHoist;                // the winch hook
        static Vector3 _lCabin;                // where the player sits
        static AudioSource _rotorSrc;

        // The hoist cable and hook.
        static GameObject _hook;
        /// <summary>
        /// Line drawn from the hoist to the hook. Both it and the hook sphere are made on first use
        /// in UpdateCable and destroyed by Clear.
        /// </summary>
        static LineRenderer _cable;
        /// <summary>
        /// Cable length paid out below the hoist, in metres. HookPos hangs the hook this far
        /// straight down, and the hook is hidden while the length is 0.3 m or less.
        /// </summary>
        static float _hookLen;
        /// <summary>
        /// Whether the grab-the-hook prompt has been given this rescue, so it is said only once.
        /// </summary>
        static bool _hookMsg;

        // Ship deliveries: the helicopter flies to the helipad and lands on it.
        static Transform _ship;
        /// <summary>
        /// Helipad point in the ship's local space, filled by Battleships.TryGetHelipad. The
        /// landing aims for it and the parked helicopter rides it.
        /// </summary>
        static Vector3 _padLocal;
        /// <summary>
        /// Kept in ship space during HeliShipLand, so the descent moves toward a pad that travels
        /// with the ship. _hpos is recomputed from it each tick.
        /// </summary>
        static Vector3 _shipLocal;         // the helicopter's position in the ship's frame
        /// <summary>
        /// The ship's rigid body, used for its velocity and to check it is still afloat. StepOut
        /// hands it to DeckRide when the player is put down.
        /// </summary>
        static Rigidbody _shipBody;
        static float _padH;
        /// <summary>
        /// _stepOut is true while the player is being moved out of the door. _stepT is when that
        /// began, for its five-second limit.
        /// </summary>
        static bool _stepOut;
        static float _stepT;

        // ------------ the boat ------------
        static GameObject _boat;
        /// <summary>
        /// _bt is the boat's transform. _boatBody, on the next line, is its deck rigid body, which
        /// only the full boat has; the raft has none.
        /// </summary>
        static Transform _bt;
        static Rigidbody _boatBody;
        /// <summary>
        /// Simulated position of the boat at water level. PlaceBoat adds swell and heel on top of
        /// it for the pose.
        /// </summary>
        static Vector3 _bpos;
        /// <summary>
        /// Pose computed each frame by PlaceBoat and applied to the deck body by FixedTick through
        /// DeckRide.Move, so a player standing on deck is carried on the physics step.
        /// </summary>
        static Vector3 _boatPosePos;
        static Quaternion _boatPoseRot = Quaternion.identity;
        /// <summary>
        /// False until PlaceBoat has set the transform once. FixedTick does not move the deck body
        /// before then.
        /// </summary>
        static bool _boatPlaced;
        /// <summary>
        /// Picks the raft's sizes, speeds, seat and messages instead of the boat's.
        /// </summary>
        static bool _raft;
        /// <summary>
        /// Decided once in StartBoat. When true, the boat chases the swimmer and stops short of
        /// them.
        /// </summary>
        static bool _playerInWater;
        /// <summary>
        /// _byaw is the heading in degrees, _bspeed the current speed in m/s, _bwater the water
        /// surface under the boat, and _bbob the clock for the swell.
        /// </summary>
        static float _byaw, _bspeed, _bwater, _bbob;
        /// <summary>
        /// Half length and half beam in metres, set from the layout file in StartBoat. They size
        /// the look-ahead, the avoidance sweep and the spot alongside a ship.
        /// </summary>
        static float _bHalfLen = 7.3f, _bHalfBeam = 2.5f;
        /// <summary>The rescue boat's top speed.</summary>
        static float _maxSpeed;
        // Deck-local points of the boat.
        static Vector3 _lDeck, _lLadBotP, _lLadBotS, _lLadTopP, _lLadTopS,
                       _lRingP, _lRingS, _lSeat;
        // While locked, the boat rides alongside the ship in the ship's own frame.
        static bool _locked;
        /// <summary>
        /// The ship being taken to, as returned by Battleships.TryGetShipToBoard. PathClear ignores
        /// hits on it, so the approach is not blocked by the target itself.
        /// </summary>
        static Transform _targetShip;
        static Rigidbody _targetShipBody;
        static string _targetShipName = "";
        /// <summary>
        /// _tsHalfLen and _tsHalfBeam are that ship's half sizes along its local X and Z. _tsSide
        /// is +1 or -1 for the side of local Z the boat lies alongside.
        /// </summary>
        static float _tsHalfLen, _tsHalfBeam, _tsSide;
        /// <summary>
        /// Boat position in the ship's local space while locked, with y zeroed. TickToShip and
        /// TickTransfer rebuild the world position from it each tick.
        /// </summary>
        static Vector3 _bLocal;        // where alongside the ship it is, ship local
        static AudioSource _boatEngine;

        // The life ring.
        static GameObject _ring;
        /// <summary>
        /// Rope drawn from the boat's ring point to the ring, built with the ring on the first
        /// throw.
        /// </summary>
        static LineRenderer _rope;
        /// <summary>
        /// _ringFrom and _ringTo are the ends of the throw, and _ringPos is where the ring is now.
        /// The catch test and the pull both use _ringPos.
        /// </summary>
        static Vector3 _ringFrom, _ringTo, _ringPos;
        /// <summary>
        /// Moves with a swimmer during BoatInbound, so the boat keeps chasing them.
        /// </summary>
        static Vector3 _meet;              // where the boat meets the player
        /// <summary>
        /// Runs from 0 to 1 over the 1.1 s throw.
        /// </summary>
        static float _ringT;
        /// <summary>
        /// Seconds into a climb or transfer, measured from _climbFrom, the feet position where it
        /// began.
        /// </summary>
        static float _climbT;
        static Vector3 _climbFrom;
        /// <summary>
        /// True while a player is being lowered from above, which stretches the climb time with the
        /// height. Cleared once the climb ends.
        /// </summary>
        static bool _lowering;
        /// <summary>
        /// _ringFlying holds during the throw, _ringHeld once the ring is caught, and _ringThrown
        /// once any throw has happened. _portSide picks which ring point and ladder are used; the
        /// throw or the ladder reached sets it.
        /// </summary>
        static bool _ringFlying, _ringHeld, _portSide, _ringThrown;
        /// <summary>
        /// True while the player is held on the raft's seat. TickBoat re-holds them there each
        /// frame, except during the transfer to a ship.
        /// </summary>
        static bool _seated;
        /// <summary>
        /// Destination from FarWaterGoal, used by BoatAway.
        /// </summary>
        static Vector3 _boatGoal;

        // ============================================================
        // entry points
        // ============================================================

        public static bool Active => _phase != Phase.None && _phase != Phase.BoatLeave
            && _phase != Phase.HeliDepart && _phase != Phase.BoatAway;

        /// <summary>
        /// A later call replaces an earlier pending one. When it fires, Tick calls Request, which
        /// runs all of Ready's checks again at that moment.
        /// </summary>
        public static void RequestDelayed(float delay, string why)
        {
            if (!Enabled || Active) return;
            _pendingAt = Time.time + delay;
            _pendingWhy = why;
        }

        public static void Request(string why)
        {
            Vector3 head;
            if (!Ready(out head)) return;

            float wY;
            // The player counts as in the water when OverWater holds and the head is less than 1.7
            // m above the surface, e.g. surface 5.0 and head 6.2. A failed StartBoat gives its own
            // reason and then falls through to the helicopter, which uses its hoist over water.
            bool waterHere = OverWater(head, out wY) && head.y < wY + 1.7f;
            // In the water either the boat or the helicopter comes; if the boat can't,
            // the helicopter does.
            if (waterHere && (WaterChoice == WaterRescueChoice.Boat
                    || (WaterChoice == WaterRescueChoice.Random && UnityEngine.Random.value < 0.5f))
                && StartBoat(head, false))
                MelonLogger.Msg("[Rescue] Rescue on its way (" + why + ").");
            else if (StartHeli(head))
                MelonLogger.Msg("[Rescue] Rescue on its way (" + why + ").");
        }

        /// <summary>The player calls the helicopter.</summary>
        public static void RequestHeli()
        {
            // Always the helicopter, even for a swimmer; StartHeli chooses the hoist over water by
            // itself.
            Vector3 head;
            if (!Ready(out head)) return;
            if (StartHeli(head)) MelonLogger.Msg("[Rescue] Rescue helicopter on its way (you called it).");
        }

        /// <summary>The player calls the rescue boat; only on maps with water.</summary>
        public static void RequestBoat()
        {
            Vector3 head;
            if (!Ready(out head)) return;
            // HasLiquids only tells whether the map has any liquid. StartBoat can still give up
            // when it finds no reachable water or start spot near the player.
            if (!FluidLabBridge.HasLiquids)
                UberpodCage.Notify("RESCUE", "There's no water on this map for the rescue boat.");
            else if (StartBoat(head, false))
                MelonLogger.Msg("[Rescue] Rescue boat on its way (you called it).");
        }

        /// <summary>A raft comes for the player and takes them to a ship.</summary>
        public static void RequestRaftToShip()
        {
            Vector3 head;
            if (!Ready(out head)) return;
            Transform ship; Rigidbody rb; string sName;
            float sHalfLen, sHalfBeam;
            // Only checks that some ship exists before a raft is built. BeginToShip asks again
            // from the raft's position once the player is aboard, and heads away from the Tripods
            // if none is found then.
            bool HaveShip = Battleships.TryGetShipToBoard(head, out ship, out rb,
                                                          out sName, out sHalfLen, out sHalfBeam);
            if (!HaveShip) { UberpodCage.Notify("NO SHIPS",
                "No ships here yet. The battleships and the destroyer come with the military counterattack on maps with open water."); return; }
            if (StartBoat(head, true)) MelonLogger.Msg("[Rescue] The raft is coming to take you to the " + sName + ".");
        }

        static bool Ready(out Vector3 head)
        {
            // The checks run in order and the first failure ends them, some with a notice to the
            // player. If an old flow is still in a non-Active phase (a departing helicopter, a
            // boat leaving or heading away), passing the checks clears it here. Its objects then
            // do not linger beside the new one. Exceptions go to Fail and count as not ready.
            head = Vector3.zero;
            try
            {
                if (!Enabled) { UberpodCage.Notify("RESCUE", "Rescues are off (Combat page)."); return false; }
                if (Main.QuestMode) return false;
                if (Active) { UberpodCage.Notify("RESCUE", "A rescue is already on its way."); return false; }
                if (NetSync.BlockClientAction()) return false;
                if (!ExplosionVFX.TryGetPlayerHead(out head)) return false;
                // Already aboard the rescue boat.
                if (_boatBody != null && DeckRide.CurrentDeck == _boatBody)
                { UberpodCage.Notify("RESCUE", "You're already on the boat."); return false; }
                if (_phase != Phase.None) Clear();
                return true;
            }
            catch (Exception e) { Fail(e); return false; }
        }

        /// <summary>
        /// Water (not another liquid) under a point, with its surface less than
        /// three metres above it.
        /// </summary>
        static bool OverWater(Vector3 p, out float waterY)
        {
            // The point passes when the liquid under its XZ is water and the surface lies below
            // p.y + 3. For a head at 10, a surface at 12 counts and one at 13.5 does not. A point
            // in the air far above water also counts.
            waterY = 0f;
            LiquidKind kind;
            if (!FluidLabBridge.LiquidAtXZ(p.x, p.z, out waterY, out kind)
                || kind != LiquidKind.Water) return false;
            return waterY < p.y + 3f;
        }

        // The player, held in place while carried.
        static bool _hold;
        /// <summary>
        /// _holdTarget is where the player's feet are pulled. _holdVel is the velocity they are
        /// given and the one the target is extrapolated with. _holdSpring is the stiffness passed
        /// to DriveRig.
        /// </summary>
        static Vector3 _holdTarget, _holdVel;
        static float _holdSpring = 12f;
        /// <summary>
        /// _holdT is when the current hold began and gates the jump. _holdStamp is when the target
        /// was last set and bounds the extrapolation.
        /// </summary>
        static float _holdT, _holdStamp;

        /// <summary>True while the rescue is holding the player's rig.</summary>
        public static bool HoldingPlayer => _hold;

        /// <summary>
        /// Phases call this every frame with a fresh target, so the player follows a moving
        /// vehicle. Only the first call of a hold sets _holdT, so repeated calls do not push back
        /// the 1.5 s before a jump is allowed.
        /// </summary>
        static void Hold(Vector3 feetTarget, Vector3 vel, float spring)
        {
            if (!_hold) { _holdT = Time.time; }
            _hold = true;
            _holdTarget = feetTarget;
            _holdVel = vel;
            _holdSpring = spring;
            _holdStamp = Time.time;
        }

        /// <summary>
        /// Does nothing when no hold is active, so callers may release freely. The velocity is
        /// handed to the rig; that is how a jump keeps the helicopter's motion and a transfer keeps
        /// the ship's.
        /// </summary>
        static void LetGo(Vector3 vel)
        {
            if (!_hold) return;
            _hold = false;
            UberpodCage.SetRigVelocity(vel);
        }

        /// <summary>
        /// The deck body and the held player are both driven here, on the physics step. The hold
        /// target is pushed forward along _holdVel by the time since it was set, at most 0.05 s. At
        /// 24 m/s and 0.02 s it leads by 0.48 m, so a fast helicopter does not drag the player
        /// behind.
        /// </summary>
        public static void FixedTick(float fdt)
        {
            try
            {
                // The boat's body is moved on the fixed tick, so whoever stands on it is carried.
                if (_boatBody != null && _boatPlaced)
                    DeckRide.Move(_boatBody, _boatPosePos, _boatPoseRot);
                if (!_hold) return;
                float since = Mathf.Clamp(Time.time - _holdStamp, 0f, 0.05f);
                float driftC;
                // A false return from DriveRig, or a drift reading above 24, ends the hold. The
                // helicopter then departs, except on deck, where the phase itself parks it once
                // nobody is held; a boat leaves.
                if (!UberpodCage.DriveRig(_holdTarget + _holdVel * since, _holdVel,
                                          _holdSpring, out driftC) || driftC > 24f)
                {
                    _hold = false;
                    MelonLoader.MelonLogger.Msg("[Rescue] Lost hold of you (respawned or teleported).");
                    if (_heli != null && _phase != Phase.HeliOnDeck)
                        SetPhase(Phase.HeliDepart);
                    else if (_boat != null)
                        SetPhase(Phase.BoatLeave);
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Order matters here. A due delayed request is turned into a real one first. Parked
        /// helicopters are updated every frame whether or not a rescue runs. Only then is the
        /// active vehicle advanced, and a flow whose vehicle is gone is cleared.
        /// </summary>
        public static void Tick(float dt)
        {
            if (_pendingAt > 0f && Time.time >= _pendingAt)
            {
                _pendingAt = -1f;
                // _pendingAt is cleared before Request, so a request that fails is not retried
                // each frame. A missing reason defaults to a crash.
                Request(_pendingWhy ?? "a crash");
            }

            // Helicopters left on the destroyer's helipad spool down regardless of
            // where the rescue flow is now.
            TickParked(dt);

            if (_phase == Phase.None) return;
            try
            {
                _phaseT += dt;
                // When both vehicles exist, the helicopter is the one ticked.
                if (_heli != null) TickHeli(dt);
                else if (_boat != null) TickBoat(dt);
                else Clear();
            }
            catch (Exception e) { Fail(e); }
        }

        // ============================================================
        // helicopter
        // ============================================================

        /// <summary>Starts the rescue helicopter. True if one started; false only if
        /// its model could not be built.</summary>
        static bool StartHeli(Vector3 head)
        {
            // Only a failed model build returns false; every later step always succeeds.
            if (!BuildHeli()) return false;
            float wY;
            // This is OverWater alone, without the 1.7 m head rule, so a player standing just
            // above water still gets the hoist.
            _overWaterPickup = OverWater(head, out wY);
            _waterY = wY;
            _pickup = head;

            // The helicopter appears 750 m from the player on the side away from the nearest
            // Tripod. Its height is 70 m above whichever is higher, the ground under the spawn
            // point or the player's head: a head at 12 with ground at 40 gives 110.
            Vector3 away = AwayFromTripods(head);
            Vector3 spawn = head + away * 750f;
            spawn.y = Mathf.Max(GroundY(spawn, head.y) + 70f, head.y + 70f);
            _hpos = spawn; _hlast = spawn;
            // It starts already moving toward the player at HeliSpeed and facing that way.
            _hvel = -away * HeliSpeed;                  // already at flying speed
            _hyaw = YawOf(-away);
            _rotorAng = 0f;
            _rotorRate = 1150f;
            _hookLen = 0f; _hookMsg = false; _stepOut = false;

            SetPhase(Phase.HeliInbound);
            // Poses the model at once, so it is not shown at the origin for a frame.
            PoseHeli(0f);
            Radio.Say("radio_rescue_heli", 5f);
            UberpodCage.Notify("RESCUE", _overWaterPickup
                ? "A rescue helicopter is coming to winch you up."
                : "A rescue helicopter is coming for you.");
            return true;
        }

        /// <summary>
        /// An evacuation tries its own model first and falls back to this default one. All three
        /// parts must load; otherwise no helicopter is made and StartHeli fails.
        /// </summary>
        static bool BuildHeli()
        {
            if (_evac && BuildEvacHeli()) return true;
            Mesh body = AssetLoader.LoadObjScaled("JayhawkBody.obj", 1f);
            Mesh rotor = AssetLoader.LoadObjScaled("JayhawkRotor.obj", 1f);
            Mesh tail = AssetLoader.LoadObjScaled("JayhawkTail.obj", 1f);
            if (body == null || rotor == null || tail == null)
            {
                MelonLogger.Warning("[Rescue] The Jayhawk model (Rescue/JayhawkBody.obj ...) is missing.");
                return false;
            }

            // Layout points come from the JSON file when present, otherwise from the built-in
            // values, and B2G turns each into model space.
            var jw = ReadText("Jayhawk_layout.json");
            // The layout points are in the modelling tool's axes; B2G converts them.
            _lRotor = B2G(Lay(jw, "rotor", new Vector3(0f, -2.37f, 3.45f)));
            _lTail = B2G(Lay(jw, "tail", new Vector3(-0.41f, 8.68f, 4.04f)));
            _lDoor = B2G(Lay(jw, "door", new Vector3(-1.86f, -2.53f, 0.75f)));
            _lHoist = B2G(Lay(jw, "hoist", new Vector3(-2.01f, -2.63f, 2.35f)));
            _lCabin = B2G(Lay(jw, "cabinFeet", new Vector3(-0.51f, -2.23f, 0.50f)));

            // Unlike the evacuation model, this one has no wrapper, so its own origin is what
            // _hpos places.
            _heli = new GameObject("RescueHeli_Jayhawk");
            _ht = _heli.transform;
            AddMesh(_ht, "Body", body, Vector3.zero, new Color(0.8f, 0.3f, 0.12f), "Jayhawk");
            _rotor = AddMesh(_ht, "Rotor", rotor, _lRotor, new Color(0.15f, 0.15f, 0.15f), "Jayhawk");
            _tail = AddMesh(_ht, "Tail", tail, _lTail, new Color(0.15f, 0.15f, 0.15f), "Jayhawk");

            // The rotor sound: its own 3-D source and loop.
            _rotorSrc = _heli.AddComponent<AudioSource>();
            if (_rotorSrc != null)
            {
                _rotorSrc.clip = AssetLoader.GetClip("rotor");
                _rotorSrc.loop = true; _rotorSrc.spatialBlend = 1f;
                _rotorSrc.minDistance = 25f; _rotorSrc.maxDistance = 900f;
                _rotorSrc.rolloffMode = AudioRolloffMode.Logarithmic;
                _rotorSrc.dopplerLevel = 0f;
                _rotorSrc.volume = 1f;
                if (_rotorSrc.clip != null) _rotorSrc.Play();
            }
            return true;
        }

        /// <summary>
        /// Each frame the current phase sets a goal and calls FlyToward, or pins the position to a
        /// ship. Afterwards the model is posed, the smoothed velocity updated, the player re-held
        /// at the cabin and the cable drawn. Phases that end the flow through Clear or Park return
        /// at once.
        /// </summary>
        static void TickHeli(float dt)
        {
            Vector3 pHead;
            bool have = ExplosionVFX.TryGetPlayerHead(out pHead);
            Vector3 pFeet;
            // When the feet cannot be read, they are taken as 1.6 m below the head.
            if (!UberpodCage.TryGetFeet(out pFeet)) pFeet = pHead - Vector3.up * 1.6f;

            // Carrying means the player is held aboard and not being stepped out.
            bool carrying = _hold && !_stepOut;
            // Slower and gentler while carrying the player.
            float MAX = carrying ? HeliCarrySpeed : HeliSpeed;
            float ACCEL = carrying ? HeliCarryAccel : 13f;

            switch (_phase)
            {
                case Phase.HeliInbound:
                {
                    // Follows the player while inbound and aims 35 m above them, but at least 30 m
                    // above the ground under the helicopter, so it does not descend into terrain
                    // on the way in.
                    if (have) _pickup = pHead;
                    Vector3 over = _pickup + Vector3.up * 35f;
                    over.y = Mathf.Max(over.y, GroundY(_hpos, _pickup.y) + 30f);
                    FlyToward(over, HeliSpeed, 12f, dt, true);
                    // Arrives once within 60 m horizontally and slower than 20 m/s, which
                    // FlyToward's braking brings about near the goal.
                    if (Flat(_hpos, _pickup) < 60f && _hvel.magnitude < 20f)
                    {
                        if (_overWaterPickup) SetPhase(Phase.HeliHover);
                        else
                        {
                            Vector3 bl;
                            // Landing spots are searched 11 to 26 m from the player: rings at 11,
                            // 17 and 23 m, with 12 directions each. With none found, the
                            // helicopter hovers at a point 8 m to the side instead.
                            _lzHover = !FindLandingSpot(_pickup, 11f, 26f, out bl);
                            if (_lzHover) bl = HoverSpotBeside(_pickup);
                            _lz = bl;
                            SetPhase(Phase.HeliLanding);
                        }
                    }
                    break;
                }
                case Phase.HeliLanding:
                {
                    // A hover's goal is 1.3 m above the ground point. A landing goes to the point
                    // itself, which FlyToward allows by lowering its floor in this phase.
                    Vector3 g = _lz + Vector3.up * (_lzHover ? 1.3f : 0f);
                    FlyToward(g, 14f, 6f, dt, false);
                    // Turns at 40° per second while coming down, so the right-hand door faces the
                    // player.
                    FaceDoorToward(have ? pHead : _pickup, dt, 40f);
                    // Touchdown comes when within 0.6 m sideways and less than 0.15 m above the
                    // goal. The position is then snapped to the goal and the motion stopped.
                    if (Flat(_hpos, g) < 0.6f && _hpos.y - g.y < 0.15f)
                    {
                        _hpos = g; _hvel = Vector3.zero;
                        SetPhase(Phase.HeliWaitBoard);
                        Radio.Say("radio_get_in", 30f);
                        UberpodCage.Notify("RESCUE", "Get in the door on its right side.");
                    }
                    break;
                }
                case Phase.HeliWaitBoard:
                {
                    // Kept still; it only turns slowly, at 6° per second, to keep the door toward
                    // the player.
                    _hvel = Vector3.zero;
                    if (have) FaceDoorToward(pHead, dt, 6f);
                    Vector3 doorW = _ht.TransformPoint(_lDoor);

                    // The player's feet or head at the door is enough to board.
                    bool feetAtDoor = (pFeet - doorW).sqrMagnitude < BoardDistance * BoardDistance;
                    bool inDoor = (pHead - doorW).sqrMagnitude < BoardDistance * BoardDistance;
                    // Boarding puts the player under a hold at the cabin seat, re-aimed every
                    // frame at the end of TickHeli. If nobody boards within 150 s, the helicopter
                    // leaves.
                    if (feetAtDoor || inDoor)
                    {
                        Hold(_ht.TransformPoint(_lCabin), Vector3.zero, 14f);
                        Radio.Say("radio_got_you", 20f);
                        UberpodCage.Notify("RESCUE", "You're aboard. Press A to jump out.");
                        SetPhase(Phase.HeliTakeoff);
                    }
                    else if (_phaseT > 150f)
                    {
                        UberpodCage.Notify("RESCUE", "The rescue helicopter could not wait any longer.");
                        SetPhase(Phase.HeliDepart);
                    }
                    break;
                }
                case Phase.HeliHover:
                case Phase.HeliWinch:
                    TickHoist(dt, have, pHead, pFeet);
                    break;
                case Phase.HeliTakeoff:
                {
                    // Climbs straight up at up to 6 m/s, aiming 35 m above the ground under it or
                    // above the pickup height, whichever is higher. It picks a destination after 5
                    // s whether or not it has reached that height.
                    Vector3 up = new Vector3(_hpos.x, Mathf.Max(GroundY(_hpos, _hpos.y) + 35f,
                        _pickup.y + 35f), _hpos.z);
                    FlyToward(up, 6f, 3f, dt, false);
                    if (_phaseT > 5f) ChooseDestination();
                    break;
                }
                case Phase.HeliToShip:
                {
                    Vector3 shipVel;
                    // If the ship sinks or vanishes on the way, the delivery switches to landing
                    // away from the Tripods.
                    if (!ShipStillThere(out shipVel)) { ChooseLandAway(); break; }
                    Vector3 padW = _ship.TransformPoint(_padLocal);
                    // The helicopter first heads for a point 45 m from the pad, opposite the
                    // direction held in rightW (the ship's local left), and 18 m up. The ship's
                    // velocity is added to the flight so that point does not run away. Within 20 m
                    // the approach switches to the ship's frame.
                    Vector3 rightW = Flatten(_ship.TransformDirection(Vector3.left)); // nose that way
                    Vector3 hover = padW - rightW * 45f + Vector3.up * 18f;
                    // Flown relative to the moving ship.
                    FlyToward(hover, MAX, ACCEL, dt, true, shipVel);
                    if ((hover - _hpos).magnitude < 20f)
                    {
                        // Saving the position in ship space lets the landing continue in that
                        // frame.
                        _shipLocal = _ship.InverseTransformPoint(_hpos);
                        SetPhase(Phase.HeliShipLand);
                        Radio.Say("radio_landing_ship", 30f);
                    }
                    break;
                }
                case Phase.HeliShipLand:
                {
                    Vector3 shipVel;
                    if (!ShipStillThere(out shipVel)) { ChooseLandAway(); break; }
                    // Moved in the ship's own frame, so the pad never runs away from it.
                    Vector3 pad = _padLocal;
                    // Horizontal gap to the pad and height above it, both in ship space.
                    Vector3 off = new Vector3(pad.x - _shipLocal.x, 0f, pad.z - _shipLocal.z);
                    float alt = _shipLocal.y - pad.y;
                    if (off.magnitude > 0.05f)
                    {
                        // Horizontal speed is sqrt(5 × gap) + 0.2, capped at 7 m/s. A 10 m gap
                        // gives 7 and a 1 m gap 2.44, so it slows as it lines up. ClampMagnitude
                        // keeps a single step from overshooting.
                        float v = Mathf.Min(7f, Mathf.Sqrt(5f * off.magnitude) + 0.2f);
                        Vector3 step = Vector3.ClampMagnitude(off, v * dt);
                        _shipLocal += step;
                    }
                    // It only descends once within 1.5 m of the pad horizontally.
                    if (off.magnitude < 1.5f)
                    {
                        // Descend faster while high above the deck, slower near it.
                        float dScale = Mathf.Lerp(0.6f, 3f, Mathf.Clamp01(alt / 10f));
                        // Descent rate scales from 0.6 m/s near the deck to 3 m/s at 10 m or more,
                        // and never goes below the pad. At 5 m up it sinks at 1.8 m/s.
                        _shipLocal.y = Mathf.Max(pad.y, _shipLocal.y - dScale * dt);
                    }
                    // World position and velocity are taken from the ship each tick, and the
                    // heading turns toward the ship's local left at 30° per second.
                    _hpos = _ship.TransformPoint(_shipLocal);
                    _hvel = shipVel;
                    _hyaw = Mathf.MoveTowardsAngle(_hyaw,
                        YawOf(Flatten(_ship.TransformDirection(Vector3.left))), 30f * dt);
                    // Touchdown needs both a horizontal gap of 0.05 m or less and a height within
                    // 0.01 m of the pad.
                    if (off.magnitude <= 0.05f && _shipLocal.y - pad.y <= 0.01f)
                    {
                        _shipLocal = pad;
                        SetPhase(Phase.HeliOnDeck);
                        UberpodCage.Notify("RESCUE", "Down on the destroyer's helipad.");
                    }
                    break;
                }
                case Phase.HeliOnDeck:
                {
                    // Rides the destroyer's pad.
                    if (_ship == null) { Clear(); return; }
                    // On deck the helicopter is pinned to the pad and to the ship's heading. The
                    // player is stepped out after 1.2 s, and once they are released the helicopter
                    // is parked 3 s into the phase.
                    Vector3 sv = Battleships.ShipVelocity(_shipBody);
                    _hpos = _ship.TransformPoint(_padLocal);
                    _hvel = sv;
                    _hyaw = YawOf(Flatten(_ship.TransformDirection(Vector3.left)));
                    if (_hold && _phaseT > 1.2f) StepOut(sv, _shipBody);
                    if (!_hold && _phaseT > 3f) { Park(); return; }
                    break;
                }
                case Phase.HeliToLz:
                {
                    // Flies at carry speed to 40 m above the zone, and at least 30 m above the
                    // ground under it. It starts down when within 30 m horizontally and slower
                    // than 8 m/s.
                    Vector3 g = _lz + Vector3.up * 40f;
                    g.y = Mathf.Max(g.y, GroundY(_hpos, _lz.y) + 30f);
                    FlyToward(g, MAX, ACCEL, dt, true);
                    if (Flat(_hpos, _lz) < 30f && _hvel.magnitude < 8f) SetPhase(Phase.HeliLandAway);
                    break;
                }
                case Phase.HeliLandAway:
                {
                    // Lands at up to 10 m/s. FlyToward lets it reach the ground in this phase, and
                    // touchdown uses the same 0.6 m and 0.15 m test as the pickup.
                    FlyToward(_lz, 10f, 4f, dt, false);
                    if (Flat(_hpos, _lz) < 0.6f && _hpos.y - _lz.y < 0.15f)
                    {
                        _hpos = _lz; _hvel = Vector3.zero;
                        SetPhase(Phase.HeliDropped);
                    }
                    break;
                }
                case Phase.HeliDropped:
                    // Once down, the player is stepped out with no velocity after 1 s. When nobody
                    // is held and 9 s of the phase have passed, the helicopter leaves. A player
                    // who already jumped out means it simply waits out the 9 s.
                    _hvel = Vector3.zero;
                    if (_hold && _phaseT > 1f) StepOut(Vector3.zero, null);
                    if (!_hold && _phaseT > 9f) SetPhase(Phase.HeliDepart);
                    break;
                case Phase.HeliDepart:
                {
                    // Releases anyone still held with the helicopter's smoothed velocity. The goal
                    // is recomputed from the nose each frame, so it keeps flying forward and
                    // climbing. The flow clears once the player is lost, 900 m away, or after 40
                    // s.
                    if (_hold) LetGo(_hsmoothVel);
                    Vector3 nose = Quaternion.Euler(0f, _hyaw, 0f) * Vector3.forward;
                    FlyToward(_hpos + nose * 300f + Vector3.up * 60f, HeliSpeed, 8f, dt, true);
                    if (!have || (_hpos - pHead).magnitude > 900f || _phaseT > 40f) { Clear(); return; }
                    break;
                }
            }

            // Nothing below runs once the helicopter object is gone.
            if (_heli == null) return;
            // During the hover and winch the hoist code sets its own holds, so the jump check and
            // the cabin hold are skipped there.
            if (_hold && !_stepOut && _phase != Phase.HeliWinch && _phase != Phase.HeliHover) CheckJump();
            PoseHeli(dt);
            // The smoothed velocity follows the frame's actual motion with factor 1 - e^(-12·dt).
            // That is about 0.18 at 60 frames per second, so a sudden change is passed on over a
            // few frames.
            _hsmoothVel = dt > 0.0001f ? Vector3.Lerp(_hsmoothVel, (_hpos - _hlast) / dt,
                                                      1f - Mathf.Exp(-12f * dt)) : _hsmoothVel;
            _hlast = _hpos;
            // The cabin target is refreshed after posing, so it matches where the model is drawn
            // this frame.
            if (_hold && !_stepOut && _phase != Phase.HeliWinch && _phase != Phase.HeliHover)
                Hold(_ht.TransformPoint(_lCabin), _hsmoothVel, 14f);
            UpdateCable();
        }

        /// <summary>
        /// Hover and winch in one. The helicopter holds the hoist over the player at a fixed height
        /// above the hook's rest point, and pays out the cable once the hover is steady. A grab
        /// starts the winch, which pulls the held player up to the cabin.
        /// </summary>
        static void TickHoist(float dt, bool have, Vector3 head, Vector3 feet)
        {
            // Follow the player while they get to the hook.
            if (have && _phase == Phase.HeliHover) _pickup = head;
            // The hook rests 0.7 m below the head but never lower than 0.3 m above the water: a
            // head at 10.5 over water at 10 gives max(10.3, 9.8) = 10.3.
            float hookRest = Mathf.Max(_waterY + 0.3f, _pickup.y - 0.7f);

            // Hold the hoist, not the fuselage centre, over the player.
            Vector3 roof = Quaternion.Euler(0f, _hyaw, 0f) * new Vector3(_lHoist.x, 0f, _lHoist.z);
            // The hover is 13 m above that rest point and at least 9 m above the ground under the
            // helicopter. The hoist offset, rotated by the heading, is subtracted so that the
            // hook, not the fuselage centre, hangs over the player.
            float hoverY = Mathf.Max(hookRest + 13f, GroundY(_hpos, hookRest) + 9f);
            Vector3 desired = new Vector3(_pickup.x - roof.x, hoverY, _pickup.z - roof.z);
            FlyToward(desired, 14f, 5f, dt, false);

            Vector3 hoistW = _ht.TransformPoint(_lHoist);
            if (_phase == Phase.HeliHover)
            {
                // Pay the hook out down to the rest height once the hover is steady.
                float maxLen = Mathf.Max(0f, hoistW.y - hookRest);
                bool stable = Flat(_hpos, desired) < 4f;
                // Within 4 m of the hover point the cable pays out at 3.2 m/s toward the rest
                // height; otherwise it is reeled in to at most 2 m. With the hoist 13 m above the
                // rest point, paying out takes about four seconds.
                _hookLen = Mathf.MoveTowards(_hookLen, stable ? maxLen : Mathf.Min(_hookLen, 2f), 3.2f * dt);
                // The prompt is given once, when the hook is within 1 m of full length and the
                // hover is steady.
                if (!_hookMsg && _hookLen > maxLen - 1f && stable)
                {
                    _hookMsg = true;
                    Radio.Say("radio_grab_hook", 30f);
                    UberpodCage.Notify("RESCUE", "Grab the hook! Get to it and you're winched up.");
                }
                Vector3 hook = HookPos();
                // The grab: head, feet or a hand at the hook
                bool grabbed = _hookLen > 2f && ((head - hook).sqrMagnitude < 2.6f * 2.6f
                    || (feet - hook).sqrMagnitude < 2.6f * 2.6f || HandNear(hook, 1.4f));
                // A grab needs more than 2 m of cable out, and then the head or feet within 2.6 m
                // of the hook, or a hand within 1.4 m.
                if (grabbed)
                {
                    SetPhase(Phase.HeliWinch);
                    Radio.Say("radio_got_you", 20f);
                }
                // The 150 s wait is measured in the hover phase only. The cable is cut to zero, so
                // it is not drawn as the helicopter leaves.
                if (_phaseT > 150f)
                {
                    UberpodCage.Notify("RESCUE", "The rescue helicopter could not wait any longer.");
                    _hookLen = 0f;
                    SetPhase(Phase.HeliDepart);
                }
            }
            else
            {
                // Winch up into the cabin.
                _hookLen = Mathf.MoveTowards(_hookLen, 0f, 2.2f * dt);
                // While winding in at 2.2 m/s, the player is held with their feet 1.7 m below the
                // hook. With 1.2 m or less left they are put on the cabin floor and the flight
                // takes off. From 12 m out this takes about 4.9 s.
                Vector3 hook = HookPos();
                if (_hookLen > 1.2f)
                {
                    Hold(hook - Vector3.up * 1.7f, _hsmoothVel, 12f);
                }
                else
                {
                    Hold(_ht.TransformPoint(_lCabin), _hsmoothVel, 14f);   // feet on the floor
                    _hookLen = 0f;
                    UberpodCage.Notify("RESCUE", "You're aboard. Press A to jump out.");
                    SetPhase(Phase.HeliTakeoff);
                }
            }
        }

        /// <summary>
        /// The hook hangs straight below the hoist by the cable length, with no swing.
        /// </summary>
        static Vector3 HookPos()
        {
            // Straight below the hoist.
            return _ht.TransformPoint(_lHoist) - Vector3.up * _hookLen;
        }

        static void UpdateCable()
        {
            // At 0.3 m or less the hook is hidden rather than destroyed, so it can be shown again.
            if (_hookLen <= 0.3f)
            {
                if (_hook != null) _hook.SetActive(false);
                return;
            }
            if (_hook == null)
            {
                // Made on the first visible frame. The sphere's collider is removed so it pushes
                // nothing, the player included.
                _hook = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _hook.name = "RescueHook";
                var col = _hook.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                _hook.transform.localScale = Vector3.one * 0.4f;
                var rend = _hook.GetComponent<MeshRenderer>();
                var m = AssetLoader.CreateSolidMaterial(null, new Color(1f, 0.8f, 0.1f), "RescueHook");
                if (rend != null && m != null) rend.sharedMaterial = m;

                // The cable is a two-point world-space line from the hoist to the hook, moved each
                // frame below.
                var cableGo = new GameObject("RescueCable");
                cableGo.transform.SetParent(_hook.transform, false);
                _cable = cableGo.AddComponent<LineRenderer>();
                if (_cable != null)
                {
                    _cable.positionCount = 2;
                    _cable.useWorldSpace = true;
                    _cable.startWidth = 0.05f; _cable.endWidth = 0.05f;
                    _cable.sharedMaterial = AssetLoader.CreateSolidMaterial(null, new Color(0.1f, 0.1f, 0.1f), "RescueCable");
                }
            }
            _hook.SetActive(true);
            Vector3 p = HookPos();
            _hook.transform.position = p;
            if (_cable != null) { _cable.SetPosition(0, _ht.TransformPoint(_lHoist)); _cable.SetPosition(1, p); }
        }

        static bool HandNear(Vector3 p, float r)
        {
            // Either hand counts. An exception while reading the hands counts as no hand near.
            try
            {
                var l = BoneLib.Player.LeftHand;
                var rh = BoneLib.Player.RightHand;
                if (l != null && (l.transform.position - p).sqrMagnitude < r * r) return true;
                if (rh != null && (rh.transform.position - p).sqrMagnitude < r * r) return true;
            }
            catch { }
            return false;
        }

        // ------------ ship helicopter deliveries ------------

        static void ChooseDestination()
        {
            // Evacuation: back to where the player started.
            if (_evac && NewForces.HaveSpawn)
            {
                // An evacuation looks for a landing spot within 60 m of the spawn point, then
                // within 140 m. If both fail, it goes on like an ordinary rescue.
                Vector3 start;
                if (FindLandingSpot(NewForces.SpawnPoint, 0f, 60f, out start)
                    || FindLandingSpot(NewForces.SpawnPoint, 0f, 140f, out start))
                {
                    _ship = null; _shipBody = null;
                    _lz = start;
                    SetPhase(Phase.HeliToLz);
                    UberpodCage.Notify("EVAC", "Hold on. Taking you back to where you started.");
                    return;
                }
            }
            Vector3 center;
            // TryGetHelipad writes straight into _ship, _padLocal and _shipBody. When it fails,
            // the helicopter looks for ground away from the Tripods.
            if (Battleships.TryGetHelipad(out _ship, out _padLocal, out _shipBody, out center))
            {
                SetPhase(Phase.HeliToShip);
                Radio.Say("radio_to_ship", 30f);
                UberpodCage.Notify("RESCUE", "Taking you to the destroyer.");
            }
            else
            {
                ChooseLandAway();
            }
        }

        static bool ShipStillThere(out Vector3 vel)
        {
            vel = Vector3.zero;
            // False when the ship, its body or its afloat state is gone, and the velocity is zero
            // then.
            if (_ship == null || _shipBody == null || !Battleships.DeckAfloat(_shipBody)) return false;
            vel = Battleships.ShipVelocity(_shipBody);
            return true;
        }

        /// <summary>
        /// Somewhere to land away from the Tripods - flat ground some hundreds of
        /// metres away, else near the pickup, else straight down where it is.
        /// </summary>
        static void ChooseLandAway()
        {
            // Clearing the ship fields first keeps PoseHeli from subtracting a ship's velocity on
            // this flight.
            _ship = null; _shipBody = null;

            Vector3 away = AwayFromTripods(_hpos);
            // 35 candidates are tried in order. Each distance, from 550 down to 300 m, is tried
            // straight away and then at 30°, 60° and 90° to either side. Each candidate is
            // searched within 60 m for a landing spot, and the first hit wins.
            float[] dist = { 550f, 700f, 400f, 850f, 300f };
            float[] turns = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };
            for (int i = 0; i < dist.Length; i++)
            {
                for (int k = 0; k < turns.Length; k++)
                {
                    Vector3 target = _hpos + Quaternion.Euler(0f, turns[k], 0f) * away * dist[i];
                    Vector3 spot;
                    if (FindLandingSpot(target, 0f, 60f, out spot))
                    {
                        _lz = spot;
                        SetPhase(Phase.HeliToLz);
                        return;
                    }
                }
            }
            Vector3 near;
            // Next comes a spot 10–40 m from the pickup, but not when the pickup was over water.
            if (!_overWaterPickup && FindLandingSpot(_pickup, 10f, 40f, out near))
            {
                _lz = near;
                SetPhase(Phase.HeliToLz);
                return;
            }
            // Nothing level anywhere near: come down on the spot.
            _lz = new Vector3(_hpos.x, GroundY(_hpos, _hpos.y), _hpos.z);
            // With nothing level found, the zone is the ground straight below the helicopter, and
            // the descent comes down there.
            SetPhase(Phase.HeliToLz);
        }

        /// <summary>
        /// Once down, the player is moved one step out of the door to starboard and
        /// let go there - onto the ship's deck body when there is one.
        /// </summary>
        static void StepOut(Vector3 vel, Rigidbody deck)
        {
            // Called every frame until done; the first call starts the clock. The player is held
            // at a point 1.7 m to the right of the door, moving with the given velocity.
            if (!_stepOut) { _stepOut = true; _stepT = Time.time; }
            Vector3 door = _ht.TransformPoint(_lDoor) + _ht.right * 1.7f;    // one step to starboard
            // GroundY skips the helicopter's own colliders, so the point is set 0.1 m above the
            // deck or ground beneath.
            door.y = GroundY(door + Vector3.up * 2f, door.y) + 0.1f;
            Hold(door, vel, 14f);
            Vector3 f;
            // Release comes when the feet are within 0.7 m of the point, or after 5 s. If the feet
            // cannot be read, the distance is taken as 0, which counts as arrived.
            bool at = (UberpodCage.TryGetFeet(out f) ? (f - door).magnitude : 0f) < 0.7f;
            if (at || Time.time - _stepT > 5f)
            {
                _stepOut = false;
                LetGo(vel);
                // On a ship the player is handed to DeckRide with the ship's body, so the deck
                // carries them after the release.
                if (deck != null) DeckRide.Board(deck, Time.fixedDeltaTime);
                Radio.Say("radio_rescue_done", 30f);
                UberpodCage.Notify("RESCUE", deck != null ? "You're on the USS Arleigh Burke."
                                                          : "You're safe. Good luck out there.");
                MelonLogger.Msg("[Rescue] Dropped off " + (deck != null ? "on the destroyer's deck." : "away from the Tripods."));
            }
        }

        /// <summary>The player jumps out with the A button once they have been aboard
        /// for a moment.</summary>
        static void CheckJump()
        {
            // A press is ignored for the first 1.5 s of a hold.
            if (Time.time - _holdT < 1.5f) return;
            bool pressed = false;
            try
            {
                var c = BoneLib.Player.RightController;
                pressed = c != null && c.GetAButtonDown();
            }
            catch { }
            if (!pressed) return;
            // The player leaves with the helicopter's smoothed velocity plus 3 m/s out of the
            // right side and 1.5 m/s up. Unless the helicopter is already down on the deck or at
            // the drop point, it then departs.
            LetGo(_hsmoothVel + _ht.right * 3f + Vector3.up * 1.5f);
            UberpodCage.Notify("JUMP!", "You jumped out of the rescue helicopter.");
            if (_phase != Phase.HeliOnDeck && _phase != Phase.HeliDropped)
                SetPhase(Phase.HeliDepart);
        }

        // ============================================================
        // helicopter motion
        // ============================================================

        /// <summary>
        /// Rate-limited approach: speed is capped and so is turning.
        /// </summary>
        static void FlyToward(Vector3 goal, float maxSpeed, float accel, float dt, bool faceVelocity)
        {
            // Without a carry velocity, the goal is treated as still.
            FlyToward(goal, maxSpeed, accel, dt, faceVelocity, Vector3.zero);
        }

        /// <summary>
        /// <paramref name="carry"/> is the goal's own velocity (a moving ship): it is
        /// added to the approach, and the nose follows the motion relative to it.
        /// </summary>
        static void FlyToward(Vector3 goal, float maxSpeed, float accel, float dt, bool faceVelocity, Vector3 carry)
        {
            // Target speed is the least of maxSpeed, sqrt(1.5 × accel × dist) and 1.2 × dist, so
            // the helicopter brakes in time. With maxSpeed 50 and accel 12, it is 42.4 m/s at 100
            // m and 1.2 m/s at 1 m.
            Vector3 to = goal - _hpos;
            float dist = to.magnitude;

            // Slow down in time to stop at the goal.
            float cappedV = Mathf.Min(maxSpeed, Mathf.Sqrt(2f * accel * 0.75f * dist), dist * 1.2f);

            // The carry is added on top, so over a moving ship the helicopter matches its motion
            // and closes the gap at the computed speed.
            Vector3 desired = carry + (dist > 0.001f ? to / dist * cappedV : Vector3.zero);

            // Velocity changes by at most accel × dt per frame, which smooths starts, stops and
            // turns.
            _hvel = Vector3.MoveTowards(_hvel, desired, accel * dt);
            _hpos += _hvel * dt;

            // Turn the nose to the direction of flight relative to the carry.
            Vector3 airVel = new Vector3(_hvel.x - carry.x, 0f, _hvel.z - carry.z);
            // The nose turns at 45° per second toward the direction of motion relative to the
            // carry. It turns only when that motion exceeds 3 m/s, so hovering does not spin it.
            if (faceVelocity && airVel.sqrMagnitude > 3f * 3f)
            {
                float target = Mathf.Atan2(airVel.x, airVel.z) * Mathf.Rad2Deg;
                _hyaw = Mathf.MoveTowardsAngle(_hyaw, target, 45f * dt);
            }

            float ground = GroundY(_hpos, _hpos.y);
            // Outside the two landing phases the helicopter is kept at least 6 m above the ground
            // or water, with any downward velocity cut. In those phases it may reach 0.05 m below
            // the ground point.
            float floor = _phase == Phase.HeliLanding || _phase == Phase.HeliLandAway ? -0.05f : 6f;
            if (_hpos.y < ground + floor) { _hpos.y = ground + floor; if (_hvel.y < 0f) _hvel.y = 0f; }
        }

        static void FaceDoorToward(Vector3 target, float dt, float rate)
        {
            // The wanted yaw makes the model's right side, and so the door, face the target. The
            // right vector at yaw θ is (cos θ, 0, -sin θ), which equals the direction when θ =
            // atan2(-z, x). Targets within 1 m horizontally are ignored.
            Vector3 nose = new Vector3(target.x - _hpos.x, 0f, target.z - _hpos.z);
            if (nose.sqrMagnitude < 1f) return;
            nose.Normalize();
            _hyaw = Mathf.MoveTowardsAngle(_hyaw,
                Mathf.Atan2(-nose.z, nose.x) * Mathf.Rad2Deg, rate * dt);
        }

        /// <summary>Poses the helicopter model: position, banking, bobbing and rotors.</summary>
        static void PoseHeli(float dt)
        {
            // Pitch and roll come from velocity in the helicopter's own frame, taken relative to
            // the ship in the ship phases. 30 m/s forward gives 9° of pitch and 10 m/s sideways
            // gives 6° of roll, capped at -8..12° and ±15°. Waiting, on-deck and dropped states
            // are level.
            if (_ht == null) return;
            Quaternion rot = Quaternion.Euler(0f, _hyaw, 0f);
            Vector3 ownVel = _hvel;
            if (_ship != null && (_phase == Phase.HeliToShip || _phase == Phase.HeliShipLand
                                  || _phase == Phase.HeliOnDeck))
                ownVel = _hvel - Battleships.ShipVelocity(_shipBody);
            Vector3 v = Quaternion.Inverse(rot) * ownVel;
            bool settled = _phase == Phase.HeliWaitBoard || _phase == Phase.HeliOnDeck
                           || _phase == Phase.HeliDropped;
            bool flat = settled || _phase == Phase.HeliShipLand;
            float pitch = settled ? 0f : Mathf.Clamp(v.z * 0.3f, -8f, 12f);
            float roll = settled ? 0f : Mathf.Clamp(-v.x * 0.6f, -15f, 15f);

            _bob += dt;
            // A slow 0.3 m vertical bob and a 1° rolling sway are added in flight. Both are off in
            // the landing and level phases, so touchdown meets the ground point exactly.
            float bob = flat || _phase == Phase.HeliLanding || _phase == Phase.HeliLandAway
                ? 0f : Mathf.Sin(_bob * 1.3f) * 0.3f;
            _ht.position = _hpos + Vector3.up * bob;
            _ht.rotation = Quaternion.Euler(pitch, _hyaw, roll + (flat
                ? 0f : Mathf.Sin(_bob * 0.9f) * 1f));

            SpinRotors(_rotor, _tail, ref _rotorAng, _rotorRate, dt);
        }

        static void SpinRotors(Transform rotor, Transform tail, ref float ang, float rate, float dt)
        {
            // The angle grows without bound. The main rotor turns about its local Y, and the tail
            // rotor turns 2.3 times as fast about its local X.
            ang += rate * dt;
            if (rotor != null) rotor.localRotation = Quaternion.Euler(0f, ang, 0f);
            if (tail != null) tail.localRotation = Quaternion.Euler(ang * 2.3f, 0f, 0f);
        }

        // --------- helicopters left on the destroyer ---------

        class Parked
        {
            /// <summary>
            /// A helicopter left on a helipad: its objects and sound, the ship and pad point it
            /// rides, and its own rotor angle and spin rate.
            /// </summary>
            public GameObject Go;
            public Transform T, Rotor, Tail;
            public Transform Ship;
            public Vector3 PadLocal;
            public float Ang, Rate;
            public AudioSource Src;
        }
        /// <summary>
        /// Kept apart from the rescue state: Clear leaves it alone, and only Park, TickParked and
        /// ClearAll remove entries.
        /// </summary>
        static readonly List<Parked> _parked = new List<Parked>();

        /// <summary>The helicopter stays on the helipad and spools down, and a new
        /// rescue can be called.</summary>
        static void Park()
        {
            // That ship's previous one goes - they do not stack.
            for (int i = _parked.Count - 1; i >= 0; i--)
                if (_parked[i].Ship == _ship)
                {
                    // A ship keeps at most one parked helicopter, so an older one on the same ship
                    // is destroyed first.
                    if (_parked[i].Go != null) UnityEngine.Object.Destroy(_parked[i].Go);
                    _parked.RemoveAt(i);
                }
            _parked.Add(new Parked
            {
                Go = _heli, T = _ht, Rotor = _rotor, Tail = _tail,
                Ship = _ship, PadLocal = _padLocal,
                Ang = _rotorAng, Rate = _rotorRate, Src = _rotorSrc,
            });
            MelonLogger.Msg("[Rescue] The helicopter stays parked on the destroyer's helipad.");
            // The fields are emptied before Clear, which would otherwise destroy the model just
            // parked. Clear then ends the flow, so a new request can start.
            _heli = null; _ht = null; _rotor = null; _tail = null; _rotorSrc = null;
            Clear();   // the rescue flow itself is done - a new one can come
        }

        /// <summary>A parked helicopter rides its ship and its rotors run down.</summary>
        static void TickParked(float dt)
        {
            for (int i = _parked.Count - 1; i >= 0; i--)
            {
                Parked p = _parked[i];
                // Entries whose model was destroyed are dropped, and an entry whose ship is gone
                // is destroyed along with it.
                if (p.Go == null) { _parked.RemoveAt(i); continue; }
                if (p.Ship == null) { UnityEngine.Object.Destroy(p.Go); _parked.RemoveAt(i); continue; }
                p.T.position = p.Ship.TransformPoint(p.PadLocal);
                // Pinned to the pad and to the ship's heading turned 90° toward its local left,
                // the same heading HeliOnDeck held.
                p.T.rotation = p.Ship.rotation * Quaternion.Euler(0f, -90f, 0f);
                // Spin runs down by 60° per second each second, so from 1150 it stops after about
                // 19 s. Meanwhile volume falls from 1 to 0 and pitch from 1 to 0.5, and the sound
                // stops at zero.
                p.Rate = Mathf.MoveTowards(p.Rate, 0f, 60f * dt);
                SpinRotors(p.Rotor, p.Tail, ref p.Ang, p.Rate, dt);
                if (p.Src != null)
                {
                    p.Src.volume = Mathf.Clamp01(p.Rate / 1150f);
                    p.Src.pitch = 0.5f + 0.5f * Mathf.Clamp01(p.Rate / 1150f);
                    if (p.Rate <= 0f && p.Src.isPlaying) p.Src.Stop();
                }
            }
        }

        // ============================================================
        // boat
        // ============================================================

        static bool StartBoat(Vector3 head, bool raft)
        {
            // Nothing is built until both a meeting point and a start point are found, so a failed
            // search leaves no objects behind.
            _raft = raft;
            // The boat's own size.
            string lay = ReadText(raft ? "CRRC_layout.json" : "CGBoat_layout.json");
            // Half length, half beam and a draught come from the layout file or the built-in
            // sizes: 7.3 × 2.5 with 1 m for the boat, 2.35 × 1.1 with 0.45 m for the raft.
            float hl = LayNum(lay, "halfLength", raft ? 2.35f : 7.3f);
            float hb = LayNum(lay, "halfBeam", raft ? 1.1f : 2.5f);
            float depth = raft ? 0.45f : 1f;

            // Where the boat meets the player: where they are in the water, or the
            // nearest water a boat can reach.
            Vector3 meet;
            float wY;
            // Same in-water rule as Request. A swimmer is met where they are; anyone else is met
            // at the nearest water where the hull fits.
            _playerInWater = OverWater(head, out wY) && head.y < wY + 1.7f;
            if (_playerInWater)
            {
                meet = new Vector3(head.x, wY, head.z);
            }
            else if (!FindMeetPoint(head, hl, hb, depth, out meet))
            {
                UberpodCage.Notify("RESCUE", "No water near you that a boat can reach. Get closer to the water.");
                MelonLogger.Msg("[Rescue] No water near you for the " + (raft ? "raft." : "rescue boat."));
                return false;
            }
            Vector3 pos = Vector3.zero, heading = Vector3.zero;
            bool found = false;

            // Where it starts: rings around the meeting point, away from the Tripods,
            // taking the best kind of water first and relaxing the demands tier by tier.
            Vector3 away = AwayFromTripods(meet);
            // Start points lie on six rings, from 240 m in to 28 m, around the meeting point. Each
            // ring has 16 headings starting from the side away from the Tripods, and each
            // candidate points the boat back at the meeting point. Tier 0 wants a perfect fit
            // (level 3), tier 1 accepts shallow water (level 2), and tier 2 also drops the
            // obstacle test. Every tier needs water all the way to the meeting point.
            float[] rings = { 240f, 170f, 110f, 70f, 45f, 28f };
            for (int tier = 0; tier < 3 && !found; tier++)
            {
                for (int r = 0; r < rings.Length && !found; r++)
                {
                    for (int k = 0; k < 16 && !found; k++)
                    {
                        Vector3 h = Quaternion.Euler(0f, k * 22.5f, 0f) * away;
                        Vector3 p = meet + h * rings[r];
                        float lvl;
                        if (BoatFitLevel(p, -h, hl, hb, depth, out lvl) < (tier == 0 ? 3 : 2))
                            continue;
                        // Water all the way to the meeting point.
                        if (!WaterAllTheWay(p, meet)) continue;
                        // Nothing in the way, except in the last tier.
                        if (tier < 2 && !PathClear(p, meet, lvl, hb)) continue;

                        // The start height is the water level that the fit test found.
                        pos = new Vector3(p.x, lvl, p.z);
                        heading = -h;
                        found = true;
                        if (tier > 0)
                            MelonLogger.Msg("[Rescue] The boat starts from the best water there is (tier " + tier + ").");
                    }
                }
            }
            if (!found)
            {
                UberpodCage.Notify("RESCUE", "Not enough open water here for the " + (raft ? "raft." : "rescue boat."));
                return false;
            }

            // The model is built only now, from the same layout text, which also supplies its deck
            // points.
            if (!BuildBoat(lay, raft)) return false;
            _bHalfLen = hl; _bHalfBeam = hb;
            _bpos = pos;
            _bwater = pos.y;
            _byaw = YawOf(heading);
            _maxSpeed = raft ? RaftSpeed : BoatSpeed;
            // The boat starts at full speed, as the helicopter does.
            _bspeed = _maxSpeed;
            _boatPlaced = false;
            _locked = false; _ringThrown = false; _seated = false;
            _meet = meet;
            _pickup = head;
            _targetShip = null; _targetShipBody = null;

            SetPhase(Phase.BoatInbound);
            // This first PlaceBoat sets the transform and the deck body directly, because
            // FixedTick does not move the body until it has been placed.
            PlaceBoat(0f);
            if (raft)
            {
                Radio.Say("radio_rescue_boat", 5f);
                UberpodCage.Notify("RAFT", "A raft is coming to take you to a ship. Get in when it arrives.");
            }
            else
            {
                Radio.Say("radio_rescue_boat", 5f);
                UberpodCage.Notify("RESCUE", "A rescue boat is coming for you.");
            }
            return true;
        }

        // ------------ boat ------------

        static bool BuildBoat(string lay, bool raft)
        {
            // The hull mesh is required. The full boat may add a separate collider mesh, and falls
            // back to the hull when that is absent.
            Mesh hull = AssetLoader.LoadObjScaled(raft ? "CRRC.obj" : "CGBoat.obj", 1f);
            if (hull == null)
            {
                MelonLogger.Warning("[Rescue] The " + (raft ? "raft (Rescue/CRRC.obj)" : "rescue boat (Rescue/CGBoat.obj)") + " model is missing.");
                return false;
            }
            Mesh collider = raft ? null : AssetLoader.LoadObjScaled("CGBoatCollider.obj", 1f);
            // Deck, ladder bottoms and tops on both sides, ring points and the raft seat are
            // layout points converted by B2G. The default deck (-4.19, 0, 1.28) becomes (4.19,
            // 1.28, 0).
            _lDeck    = B2G(Lay(lay, "deck", new Vector3(-4.19f, 0f, 1.28f)));
            _lLadBotP = B2G(Lay(lay, "ladderBottomP", new Vector3(-1.39f, 2.6f, 0f)));
            _lLadBotS = B2G(Lay(lay, "ladderBottomS", new Vector3(-1.39f, -2.6f, 0f)));
            _lLadTopP = B2G(Lay(lay, "ladderTopP", new Vector3(-1.39f, 1.7f, 1.1f)));
            _lLadTopS = B2G(Lay(lay, "ladderTopS", new Vector3(-1.39f, -1.7f, 1.1f)));
            _lRingP   = B2G(Lay(lay, "ringP", new Vector3(-5.49f, 2.3f, 2f)));
            _lRingS   = B2G(Lay(lay, "ringS", new Vector3(-5.49f, -2.3f, 2f)));
            // Where the rescued person sits in the raft.
            _lSeat    = B2G(Lay(lay, "seatFeet", new Vector3(-0.6f, 0f, 0.1f)));

            _boat = new GameObject(raft ? "RescueRaft_CRRC" : "RescueBoat");
            _bt = _boat.transform;
            AddMesh(_bt, "Hull", hull, Vector3.zero,
                raft ? new Color(0.12f, 0.12f, 0.12f) : new Color(0.5f, 0.52f, 0.55f),
                raft ? "CRRC" : "CGBoat");

            // The boat gets a deck body, so the player can walk around on it.
            if (!raft)
            {
                try
                {
                    // Only the full boat gets a deck body and a mesh collider registered with
                    // DeckRide, so the player can walk on it. A failure here is logged and the
                    // boat still runs without a deck.
                    _boatBody = DeckRide.MakeDeckBody(_boat);
                    GameObject c = new GameObject("DeckCollider");
                    c.transform.SetParent(_bt, false);
                    var mc = c.AddComponent<MeshCollider>();
                    if (mc != null) mc.sharedMesh = collider ?? hull;
                    DeckRide.Register(_boatBody, "the rescue boat");
                }
                catch (Exception e) { MelonLogger.Warning("[Rescue] Boat deck: " + e.Message); }
            }

            // The engine loop is optional; with no clip, TickBoat skips its pitch changes.
            var bclip = AssetLoader.LoadWavFile(raft ? "outboard_engine.wav" : "boat_engine.wav");
            if (bclip != null)
            {
                _boatEngine = _boat.AddComponent<AudioSource>();
                _boatEngine.clip = bclip;
                _boatEngine.loop = true;
                _boatEngine.spatialBlend = 1f;
                _boatEngine.rolloffMode = AudioRolloffMode.Logarithmic;
                _boatEngine.minDistance = raft ? 6f : 12f;
                _boatEngine.maxDistance = 600f;
                _boatEngine.dopplerLevel = 0f;
                _boatEngine.volume = raft ? 0.75f : 0.9f;
                _boatEngine.Play();
            }
            return true;
        }

        /// <summary>
        /// Each frame the phase steers the boat or moves the player. Afterwards the seated player
        /// is re-held, the pose is computed and the engine pitch is set from speed.
        /// </summary>
        static void TickBoat(float dt)
        {
            Vector3 head;
            bool have = ExplosionVFX.TryGetPlayerHead(out head);
            Vector3 pFeet;
            if (!UberpodCage.TryGetFeet(out pFeet)) pFeet = head - Vector3.up * 1.6f;
            Vector3 dirB = Quaternion.Euler(0f, _byaw, 0f) * Vector3.forward;

            switch (_phase)
            {
                case Phase.BoatInbound:
                {
                    // Keep chasing a player in the water.
                    if (have && _playerInWater) _meet = new Vector3(head.x, _bwater, head.z);

                    // While inbound, a swimmer's position replaces the meeting point each frame,
                    // and the distance is measured flat.
                    Vector3 to = new Vector3(_meet.x - _bpos.x, 0f, _meet.z - _bpos.z);
                    float d = to.magnitude;
                    // A player in the water is not run over: stop short of them.
                    float stopAt = _playerInWater ? (_raft ? 3.5f : 9f) : 0.5f;
                    // The boat stops 9 m short of a swimmer (3.5 m for the raft) and 0.5 m short
                    // otherwise, braking as sqrt(4.4 × remaining). 20 m from a swimmer gives
                    // sqrt(48.4) ≈ 7 m/s, below the 13 m/s top speed.
                    float wantSpeed = Mathf.Min(_maxSpeed, Mathf.Sqrt(4.4f * Mathf.Max(0f, d - stopAt)));

                    float wantYaw = AvoidYaw(YawOf(to), d, dt);
                    // Close to a swimmer, the boat turns broadside to them.
                    if (!_raft && _playerInWater && d < 35f)
                    {
                        // Within 35 m of a swimmer the full boat turns side-on, choosing the
                        // perpendicular closer to its current heading.
                        Vector3 tgt = Vector3.Cross(Vector3.up, to.normalized);
                        if (Vector3.Dot(tgt, dirB) < 0f) tgt = -tgt;
                        wantYaw = YawOf(tgt);
                    }

                    SteerBoat(wantYaw, wantSpeed, dt);

                    // Arrival comes 1.5 m past the stopping distance, or anywhere within 30 m once
                    // 70 s have passed. The boat then stops and gives the instructions that fit
                    // the raft, a swimmer or someone standing above.
                    if (d < stopAt + 1.5f || (_phaseT > 70f && d < 30f))
                    {
                        _bspeed = 0f;
                        SetPhase(Phase.BoatWait);
                        bool up = pFeet.y > _bwater + LowerFromHeight;
                        if (_raft)
                            UberpodCage.Notify("RAFT", up ? "The raft is alongside below you. Stand at the edge above it and you'll be lowered in."
                                                          : "The raft is here. Step into it.");
                        else if (_playerInWater) ThrowRing(head);
                        else UberpodCage.Notify("RESCUE", up ? "The boat is alongside below you. Stand at the edge above it and the crew will lower you down."
                                                             : "The boat is at the water's edge. Walk or swim to it and climb the ladder.");
                    }
                    break;
                }
                case Phase.BoatWait:
                {
                    // The boat keeps its heading at zero speed while waiting.
                    SteerBoat(_byaw, 0f, dt);

                    // Player standing above the boat: lowered down into it.
                    if (pFeet.y > _bwater + LowerFromHeight && pFeet.y < _bwater + 45f
                        && Flat(pFeet, _bpos) < LowerReach)
                    {
                        // Someone standing 2.5 to 45 m above the water and within LowerReach of
                        // the boat is lowered in, on the raft and the boat alike. This is checked
                        // before any other way of boarding.
                        UberpodCage.Notify("RESCUE", "Hold on, lowering you down.");
                        MelonLogger.Msg("[Rescue] Lowering you down from above into the " + (_raft ? "raft." : "boat."));
                        _lowering = true;
                        BeginClimb(pFeet);
                        break;
                    }

                    if (_raft)
                    {
                        // Stepping onto the raft's seat boards it.
                        Vector3 seat = _bt.TransformPoint(_lSeat);
                        // The raft is boarded by standing within 3 m of its seat sideways and 2.5
                        // m in height. The player is then held on the seat and the trip to a ship
                        // begins. The raft waits 150 s.
                        if (Flat(pFeet, seat) < 3f && Mathf.Abs(pFeet.y - seat.y) < 2.5f)
                        {
                            _seated = true;
                            Hold(seat, Vector3.zero, 12f);
                            BeginToShip();
                        }
                        else if (_phaseT > 150f)
                        {
                            UberpodCage.Notify("RAFT", "The raft could not wait any longer.");
                            SetPhase(Phase.BoatLeave);
                        }
                    }
                    else
                    {
                        UpdateRing(dt);

                        // The ring can only be caught after it has landed, with the head within
                        // 2.3 m of it or a hand within 1.2 m.
                        if (_ringThrown && !_ringFlying && !_ringHeld)
                        {
                            // Caught by swimming to it or grabbing it.
                            if ((head - _ringPos).sqrMagnitude < 2.3f * 2.3f || HandNear(_ringPos, 1.2f))
                            {
                                _ringHeld = true;
                                SetPhase(Phase.BoatPull);
                                break;
                            }
                        }

                        // The ladders.
                        Vector3 botP = _bt.TransformPoint(_lLadBotP), botS = _bt.TransformPoint(_lLadBotS);
                        // Reaching either ladder bottom with the feet or head within 3.2 m starts
                        // the climb on that side.
                        if ((pFeet - botP).sqrMagnitude < 3.2f * 3.2f || (head - botP).sqrMagnitude < 3.2f * 3.2f)
                        {
                            _portSide = true;
                            BeginClimb(pFeet);
                            break;
                        }
                        if ((pFeet - botS).sqrMagnitude < 3.2f * 3.2f || (head - botS).sqrMagnitude < 3.2f * 3.2f)
                        {
                            _portSide = false;
                            BeginClimb(pFeet);
                            break;
                        }

                        // Throw the ring again if the player takes too long.
                        if (_ringThrown && !_ringFlying && _phaseT > 25f)
                        {
                            // A ring left floating for 25 s is thrown again and the phase clock
                            // restarts. A first throw is made after 6 s if the player is within 40
                            // m.
                            ThrowRing(head);
                            _phaseT = 0f;
                        }
                        else if (!_ringThrown && _phaseT > 6f && have
                                 && Flat(head, _bpos) < 40f)
                            ThrowRing(head);

                        // The 180 s limit counts from the last restart of the phase clock.
                        if (_phaseT > 180f)
                        {
                            UberpodCage.Notify("RESCUE", "The rescue boat could not wait any longer.");
                            SetPhase(Phase.BoatLeave);
                        }
                    }
                    break;
                }
                case Phase.BoatPull:
                {
                    // The player holds the ring - pull it in to the ladder.
                    SteerBoat(_byaw, 0f, dt);
                    // The ring is drawn toward the chosen ladder's foot at 1.9 m/s, with the
                    // player held 1.1 m below it. Within 0.8 m the climb begins from where their
                    // feet are.
                    Vector3 lad = _bt.TransformPoint(_portSide ? _lLadBotP : _lLadBotS);
                    Vector3 inHand = new Vector3(lad.x, _bwater + 0.1f, lad.z);
                    _ringPos = Vector3.MoveTowards(_ringPos, inHand, 1.9f * dt);
                    Hold(_ringPos - Vector3.up * 1.1f, Vector3.zero, 10f);
                    DrawRing();
                    if ((_ringPos - inHand).sqrMagnitude < 0.8f * 0.8f)
                        BeginClimb(pFeet);
                    break;
                }
                case Phase.BoatClimb:
                {
                    SteerBoat(_byaw, 0f, dt);
                    _climbT += dt;

                    Vector3 aboard, aboardDeck;
                    // The climb runs in two stages: first from the start to a point above the
                    // ladder top (or 1.2 m above the raft seat), then over 1.4 s down to the deck
                    // or seat.
                    if (_raft)
                    {
                        // Over the tube, then down onto the seat.
                        aboardDeck = _bt.TransformPoint(_lSeat);
                        aboard = aboardDeck + Vector3.up * 1.2f;
                    }
                    else
                    {
                        aboard = _bt.TransformPoint(_portSide ? _lLadTopP : _lLadTopS) + Vector3.up * 1f;
                        aboardDeck = _bt.TransformPoint(_lDeck) + Vector3.up * 0.3f;
                    }
                    // Lowered from above: slower from higher up.
                    float climbTime = _lowering ? Mathf.Clamp((_climbFrom.y - aboard.y) / 4f, 2.2f, 7f) : 2.2f;

                    // A lowered player takes one second per 4 m of drop, kept within 2.2–7 s, so
                    // from 12 m above it takes 3 s. A ladder climb takes 2.2 s.
                    Vector3 g;
                    if (_climbT < climbTime)
                        g = Vector3.Lerp(_climbFrom, aboard, Smooth(_climbT / climbTime));
                    else
                        g = Vector3.Lerp(aboard, aboardDeck, Smooth((_climbT - climbTime) / 1.4f));

                    // The held player moves with the boat's velocity, and the ring is hidden from
                    // the climb on.
                    Hold(g, BoatVelocity(), 12f);
                    if (_ring != null) _ring.SetActive(false);
                    // The climb ends 1.5 s into the second stage. The raft keeps holding the
                    // player on the seat; the boat releases them onto its deck body for DeckRide
                    // to carry. Either way, the trip toward a ship starts.
                    if (_climbT > climbTime + 1.5f)
                    {
                        _lowering = false;
                        if (_raft)
                        {
                            // Stays held on the seat.
                            _seated = true;
                            Hold(_bt.TransformPoint(_lSeat), BoatVelocity(), 12f);
                        }
                        else
                        {
                            LetGo(Vector3.zero);
                            // On the boat's deck now - carried by it from here.
                            DeckRide.Board(_boatBody, Time.fixedDeltaTime);
                            Radio.Say("radio_boat_aboard", 30f);
                        }
                        BeginToShip();
                    }
                    break;
                }
                case Phase.BoatToShip:
                {
                    TickToShip(dt, have, head, pFeet);
                    break;
                }
                case Phase.BoatTransfer:
                {
                    TickTransfer(dt, pFeet);
                    break;
                }
                case Phase.BoatAway:
                {
                    // Away from the Tripods, slowing to a stop at the goal.
                    Vector3 to = new Vector3(_boatGoal.x - _bpos.x, 0f, _boatGoal.z - _bpos.z);
                    // Cruises at 70% of top speed and stops within 40 m of the goal, steering
                    // round obstacles while more than 2 m away.
                    float ang = to.magnitude > 40f ? _maxSpeed * 0.7f : 0f;
                    SteerBoat(to.sqrMagnitude > 4f ? AvoidYaw(YawOf(to), to.magnitude, dt) : _byaw, ang, dt);

                    // Still aboard: as soon as a ship is there, head for it.
                    bool boarded = (_boatBody != null && DeckRide.CurrentDeck == _boatBody)
                                   || (_seated && _hold);
                    Transform nextShip; Rigidbody nextBody; string nextName;
                    float sHalfLen, sHalfBeam;
                    // While the player rides the deck, a ship appearing sends the boat to it, and
                    // the phase clock is held at zero so the boat does not leave. Once they are
                    // off and either gone or 60 m away after 25 s, it leaves.
                    if (boarded && Battleships.TryGetShipToBoard(_bpos, out nextShip, out nextBody,
                                                                 out nextName, out sHalfLen, out sHalfBeam))
                        BeginToShip();
                    else if (_seated && _hold && to.magnitude <= 40f)
                    {
                        // Seated on the raft at the goal with no ship: let them get out.
                        _seated = false;
                        LetGo(BoatVelocity());
                        _phaseT = 0f;
                        UberpodCage.Notify("RAFT", "No ship to reach. You're clear of the Tripods.");
                    }
                    else if (boarded) _phaseT = 0f;      // they are still riding it
                    else if (_phaseT > 25f && (!have || Flat(head, _bpos) > 60f))
                        SetPhase(Phase.BoatLeave);
                    break;
                }
                case Phase.BoatLeave:
                {
                    // Leaving releases any held player. The boat then drives at full speed on its
                    // current heading until the player is lost, 450 m away, or 40 s pass, and the
                    // flow clears.
                    _locked = false;
                    if (_hold) LetGo(Vector3.zero);
                    SteerBoat(_byaw, _maxSpeed, dt);
                    if (!have || Flat(head, _bpos) > 450f || _phaseT > 40f) { Clear(); return; }
                    break;
                }
            }

            if (_boat == null) return;
            // The seated hold follows the seat each frame; during the transfer, the climb path
            // sets its own target instead.
            if (_seated && _hold && _phase != Phase.BoatTransfer) Hold(_bt.TransformPoint(_lSeat), BoatVelocity(), 12f);
            PlaceBoat(dt);

            // Engine pitch rises from 0.75 at rest to 1.2 at top speed, and no further when
            // catching up with a ship.
            if (_boatEngine != null)
                _boatEngine.pitch = 0.75f + 0.45f * Mathf.Clamp01(_bspeed / _maxSpeed);
        }

        /// <summary>The boat's velocity: the ship's while riding alongside it, else its
        /// own heading and speed.</summary>
        static Vector3 BoatVelocity()
        {
            // While locked alongside, the boat moves with the ship, so the ship's velocity is
            // returned; otherwise heading times speed.
            if (_locked && _targetShipBody != null) return Battleships.ShipVelocity(_targetShipBody);
            return Quaternion.Euler(0f, _byaw, 0f) * Vector3.forward * _bspeed;
        }

        static void BeginClimb(Vector3 feet)
        {
            // Stores where the feet are, so the climb path starts there.
            _climbFrom = feet;
            _climbT = 0f;
            SetPhase(Phase.BoatClimb);
        }

        /// <summary>Takes the player to a ship that can be boarded, or away from the
        /// Tripods if there is none.</summary>
        static void BeginToShip()
        {
            string SName; float sHalfLen, sHalfBeam;
            // When a ship is found, the boat comes alongside on whichever side of the ship's local
            // Z it is on now, and stays unlocked until TickToShip reaches the spot.
            if (Battleships.TryGetShipToBoard(_bpos, out _targetShip, out _targetShipBody,
                                              out SName, out sHalfLen, out sHalfBeam))
            {
                _targetShipName = SName;

                _tsHalfLen = sHalfLen; _tsHalfBeam = sHalfBeam;
                // The boat comes alongside on the side it is already on.
                _tsSide = _targetShip.InverseTransformPoint(_bpos).z >= 0f ? 1f : -1f;
                _locked = false;
                SetPhase(Phase.BoatToShip);
                UberpodCage.Notify(_raft ? "RAFT" : "RESCUE", "Taking you to the " + SName + "." + (_raft ? "" : " Walk around the deck if you like."));
                return;
            }

            // With no ship, the boat heads for open water away from the Tripods, and the player
            // may walk the deck meanwhile.
            _boatGoal = FarWaterGoal();
            SetPhase(Phase.BoatAway);
            UberpodCage.Notify("RESCUE", "You're aboard. Walk around the deck - the boat is taking you away from the Tripods.");
        }

        /// <summary>The spot alongside the ship where the boat waits, ship local.</summary>
        static Vector3 ShipSideLocal()
        {
            // 30% of the ship's half length toward local +X, and out from the hull by both half
            // beams plus 2.5 m. A ship half beam of 10 and a boat half beam of 2.5 put it 15 m
            // out.
            return new Vector3(_tsHalfLen * 0.3f, 0f, _tsSide * (_tsHalfBeam + _bHalfBeam + 2.5f));
        }

        static void TickToShip(float dt, bool haveHead, Vector3 head, Vector3 feet)
        {
            // If the ship is gone or sinking the boat looks again, which falls back to going away
            // from the Tripods.
            if (_targetShip == null || _targetShipBody == null || !Battleships.DeckAfloat(_targetShipBody))
            { _locked = false; BeginToShip(); return; }

            Battleships.HoldForRescue(_targetShipBody);
            Vector3 shipVel = Battleships.ShipVelocity(_targetShipBody);

            if (!_locked)
            {
                // Boat position in the ship's frame, taken at the ship's height so the comparison
                // is flat.
                Vector3 bLocal = _targetShip.InverseTransformPoint(
                    new Vector3(_bpos.x, _targetShip.position.y, _bpos.z));
                float beam = _tsHalfBeam + _bHalfBeam + 2.5f;

                // Track the side the boat is actually on.
                bool alongShip = Mathf.Abs(bLocal.x) < _tsHalfLen + 4f;
                // Beside the hull, meaning within the half length plus 4 m along it, the side is
                // updated to wherever the boat actually is.
                if (alongShip && Mathf.Abs(bLocal.z) > _tsHalfBeam)
                    _tsSide = bLocal.z >= 0f ? 1f : -1f;

                // Past the bow or stern and in line with the hull: go round the end
                // instead of through the ship.
                Vector3 want3d = _targetShip.TransformPoint(ShipSideLocal());
                Vector3 target = want3d;
                // Past an end and within the beam band, aiming straight for the side point would
                // cross the ship. The target instead becomes a point 18 m beyond that end and 6 m
                // further out on the chosen side.
                if (!alongShip && Mathf.Abs(bLocal.z) < beam - 0.5f)
                {
                    float endX = Mathf.Sign(bLocal.x) * (_tsHalfLen + 18f);
                    target = _targetShip.TransformPoint(new Vector3(endX, 0f, _tsSide * (beam + 6f)));
                }

                Vector3 to = new Vector3(target.x - _bpos.x, 0f, target.z - _bpos.z);

                Vector3 to2d = new Vector3(want3d.x - _bpos.x, 0f, want3d.z - _bpos.z);
                // Distance to the final side point sets the speed and the lead, even while the
                // target is the end point.
                float d2d = to2d.magnitude;

                // Fast enough to catch up with a moving ship, slowing on arrival.
                float maxS = Mathf.Clamp(shipVel.magnitude + 6f, _maxSpeed, _maxSpeed * 1.9f);
                // Cruise is ship speed plus 6, kept within 1 to 1.9 times the top speed. The
                // wanted speed is ship speed plus sqrt(4 × distance). With a 13 m/s boat and a 10
                // m/s ship the cruise is 16; at 25 m the wanted speed is 10 + 10 = 20, capped to
                // 16.
                float wantSpeed = Mathf.Min(maxS, shipVel.magnitude + Mathf.Sqrt(4f * d2d));

                // Intercept: aim where the ship will be.
                float lead = Mathf.Clamp(d2d / Mathf.Max(4f, maxS), 0.5f, 4f);
                // The heading leads the ship by the time needed to cover the distance at cruise,
                // clamped to 0.5–4 s. 100 m at 16 m/s gives 6.25 s, clamped to 4 s, which adds 40
                // m of ship travel at 10 m/s.
                float interceptYaw = YawOf(to + shipVel * lead);

                // Obstacle avoidance is only used beyond 90 m.
                SteerBoat(d2d < 90f ? interceptYaw
                                    : AvoidYaw(interceptYaw, to.magnitude, dt), wantSpeed, dt);

                // Close enough, or long enough on the right side: lock on to the ship.
                bool close = d2d < 30f;
                // The boat locks on within 30 m, or after 40 s when within 140 m and no longer in
                // line with the hull. From then on it is moved in the ship's frame, and SteerBoat
                // does nothing.
                bool waited = _phaseT > 40f && d2d < 140f && (alongShip || Mathf.Abs(bLocal.z) >= beam - 0.5f);
                if (close || waited)
                {
                    _locked = true;
                    _bLocal = _targetShip.InverseTransformPoint(new Vector3(_bpos.x, _targetShip.position.y, _bpos.z));
                    _bLocal.y = 0f;
                    if (Mathf.Abs(_bLocal.z) > _tsHalfBeam) _tsSide = _bLocal.z >= 0f ? 1f : -1f;
                }
                return;
            }

            // Riding the ship: moved in its own frame to the waiting spot alongside.
            Vector3 localPos = ShipSideLocal();
            // Locked, the boat slides in ship space toward the side point. Past an end and inside
            // the beam band, the along-ship motion is zeroed, so it moves out sideways before
            // running along the hull.
            Vector3 dl = localPos - _bLocal;
            dl.y = 0f;
            if (Mathf.Abs(_bLocal.x) > _tsHalfLen + 2f && Mathf.Abs(_bLocal.z) < Mathf.Abs(localPos.z) - 0.5f)
                dl.x = 0f;
            // Speed is 1.5 × distance + 0.3 m/s, capped at 5 m/s, or at 9 m/s when more than 30 m
            // off. 2 m away gives 3.3 m/s.
            _bLocal += Vector3.ClampMagnitude(dl, Mathf.Min(dl.magnitude > 30f ? 9f : 5f, dl.magnitude * 1.5f + 0.3f) * dt);

            Vector3 pw = _targetShip.TransformPoint(_bLocal);
            // The world position keeps the boat's own water level. The heading turns at 25° per
            // second to the ship's local left, so the boat lies parallel to the hull.
            _bpos = new Vector3(pw.x, _bwater, pw.z);
            float wantYaw = YawOf(Flatten(_targetShip.TransformDirection(Vector3.left)));
            _byaw = Mathf.MoveTowardsAngle(_byaw, wantYaw, 25f * dt);
            _bspeed = shipVel.magnitude;

            Vector3 dp = localPos - _bLocal; dp.y = 0f;
            // At the spot (within 0.4 m and 3°, and at least 2 s in), the player must still be
            // aboard. That means held on the raft, or for the boat, on its deck or within half a
            // length plus 2 m of it. If not, the boat leaves without them.
            if (dp.magnitude < 0.4f && Mathf.Abs(Mathf.DeltaAngle(_byaw, wantYaw)) < 3f && _phaseT > 2f)
            {
                if (!(_raft ? _hold : (_boatBody != null && DeckRide.CurrentDeck == _boatBody)
                                      || (haveHead && Flat(head, _bpos) < _bHalfLen + 2f)))
                {
                    SetPhase(Phase.BoatLeave);
                    return;
                }
                // Otherwise the climb onto the ship starts from the feet.
                _climbFrom = feet;
                _climbT = 0f;
                SetPhase(Phase.BoatTransfer);
                UberpodCage.Notify("ALONGSIDE", "Climbing aboard the " + _targetShipName + ".");
            }
        }

        /// <summary>The player climbs from the boat over the ship's rail and is put
        /// down on its deck.</summary>
        static void TickTransfer(float dt, Vector3 feet)
        {
            // If the ship goes or sinks mid-climb, the player is released and the boat leaves.
            if (_targetShip == null || !Battleships.DeckAfloat(_targetShipBody))
            {
                LetGo(Vector3.zero); SetPhase(Phase.BoatLeave); return;
            }
            // The boat stays at its spot in the ship's frame.
            Vector3 pw = _targetShip.TransformPoint(_bLocal);
            _bpos = new Vector3(pw.x, _bwater, pw.z);
            Vector3 shipVel = Battleships.ShipVelocity(_targetShipBody);

            _climbT += dt;
            // The rail by the boat, and a point further inboard on the deck.
            float railX = _tsHalfLen * 0.3f;
            Vector3 rail;
            // The rail point is 1.5 m in from the side, and the landing point is up to 5 m in but
            // at least 1 m from the centreline; both sit at 30% of the half length. DeckPoint
            // gives their deck height. The fallbacks are 9 m up for the rail, and the rail itself
            // for the landing point.
            if (!Battleships.DeckPoint(_targetShip, _targetShipBody, new Vector3(railX, 0f, _tsSide * (_tsHalfBeam - 1.5f)), out rail))
                rail = _targetShip.TransformPoint(new Vector3(railX, 9f, _tsSide * (_tsHalfBeam - 1.5f)));
            Vector3 inboard;
            if (!Battleships.DeckPoint(_targetShip, _targetShipBody, new Vector3(railX, 0f, _tsSide * Mathf.Max(1f, _tsHalfBeam - 5f)), out inboard))
                inboard = rail;
            Vector3 deck = rail + Vector3.up * 1.4f;                           // over the rail
            Vector3 overRail = new Vector3(deck.x, _climbFrom.y, deck.z);

            Vector3 pt;
            // The path has three parts, each eased by Smooth: 1.2 s to a point halfway to the rail
            // and 0.5 m up, then 2.2 s to 1.4 m over the rail, then 1.2 s down to 0.2 m above the
            // inboard point.
            if (_climbT < 1.2f)
                pt = Vector3.Lerp(_climbFrom, Vector3.Lerp(_climbFrom, overRail, 0.5f) + Vector3.up * 0.5f,
                                  Smooth(_climbT / 1.2f));
            else if (_climbT < 3.4f)
                pt = Vector3.Lerp(Vector3.Lerp(_climbFrom, overRail, 0.5f) + Vector3.up * 0.5f,
                                  deck, Smooth((_climbT - 1.2f) / 2.2f));
            else
                pt = Vector3.Lerp(deck, inboard + Vector3.up * 0.2f, Smooth((_climbT - 3.4f) / 1.2f));

            _seated = false;
            // Clearing _seated stops TickBoat from re-holding the player on the raft seat.
            Hold(pt, shipVel, 14f);
            // At 4.8 s the player is released with the ship's velocity and handed to DeckRide with
            // the ship's body, and the boat leaves.
            if (_climbT > 4.8f)
            {
                LetGo(shipVel);
                // On the deck now - carried by the ship from here
                DeckRide.Board(_targetShipBody, Time.fixedDeltaTime);
                Radio.Say("radio_rescue_done", 30f);
                UberpodCage.Notify("ABOARD", "You're on the " + _targetShipName + ". Walk around the deck!");
                MelonLogger.Msg("[Rescue] You're aboard the " + _targetShipName + ".");
                _locked = false;
                SetPhase(Phase.BoatLeave);
            }
        }

        static float Smooth(float u)
        {
            // Smoothstep: 3u² - 2u³ after clamping, so it starts and ends with zero slope. u =
            // 0.25 gives 0.156 and 0.5 gives 0.5.
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Turns at a rate, accelerates at a rate, and never leaves the water.
        /// </summary>
        static void SteerBoat(float wantYaw, float wantSpeed, float dt)
        {
            // While locked alongside a ship, the boat is moved by TickToShip instead.
            if (_locked) return;

            // No water ahead: creep instead of charging.
            Vector3 ahead = _bpos
                + Quaternion.Euler(0f, _byaw, 0f) * Vector3.forward * (_bHalfLen + 6f + _bspeed * 1.5f);
            // Water is checked ahead at half a length plus 6 m plus 1.5 s of travel: 7.3 + 6 +
            // 19.5 = 32.8 m at 13 m/s. With no water there the boat creeps at 0.8 m/s, except on
            // the way in.
            float aheadWater;
            LiquidKind aheadKind;
            bool floorAhead = FluidLabBridge.LiquidAtXZ(ahead.x, ahead.z, out aheadWater, out aheadKind)
                && aheadKind == LiquidKind.Water;
            if (!floorAhead && _phase != Phase.BoatInbound) wantSpeed = Mathf.Min(wantSpeed, 0.8f);

            // Turn rate grows with speed. The boat's 24° per second is scaled by speed/4, kept
            // within 0.4–1.3, giving 9.6°/s at rest and 31.2°/s at 13 m/s. The raft starts from
            // 40° per second.
            float turnRate = (_raft ? 40f : 24f) * Mathf.Clamp(_bspeed / 4f, 0.4f, 1.3f);

            _byaw = Mathf.MoveTowardsAngle(_byaw, wantYaw, turnRate * dt);
            // Speed changes by 3 m/s² for the boat and 4 m/s² for the raft.
            _bspeed = Mathf.MoveTowards(_bspeed, wantSpeed, (_raft ? 4f : 3f) * dt);

            Vector3 fwd = Quaternion.Euler(0f, _byaw, 0f) * Vector3.forward;
            Vector3 next = _bpos + fwd * (_bspeed * dt);
            float ny;
            LiquidKind nk;
            // A step is taken only onto water, and the water height there becomes the new level. A
            // step onto land stops the boat instead.
            if (FluidLabBridge.LiquidAtXZ(next.x, next.z, out ny, out nk) && nk == LiquidKind.Water)
            {
                _bpos = new Vector3(next.x, ny, next.z);
                _bwater = ny;
            }
            else _bspeed = 0f;       // no water ahead - do not run aground
        }

        static void PlaceBoat(float dt)
        {
            // Swell and heel follow sine waves of _bbob. damp shrinks them to 45% while someone is
            // on the deck or seated, or while the boat rides a ship.
            _bbob += dt;
            // Calmer while someone is aboard or it rides the ship.
            float damp = (_boatBody != null && DeckRide.CurrentDeck == _boatBody) || _seated || _locked ? 0.45f : 1f;
            float spd = Mathf.Clamp01(_bspeed / Mathf.Max(1f, _maxSpeed));
            float roll, pitch, rise;
            if (_raft)
            {
                // Light inflatable: more roll, the bow lifts more with speed.
                roll = damp * 2.5f * Mathf.Sin(_bbob * 0.9f);
                // Speed lowers the pitch by up to 5° for the raft and 2.5° for the boat.
                pitch = damp * (1.1f * Mathf.Sin(_bbob * 0.7f + 1f)) - spd * 5f;
                rise = damp * 0.08f * Mathf.Sin(_bbob * 1.1f);
            }
            else
            {
                // Rigid hull, slower and heavier.
                roll = damp * 1.6f * Mathf.Sin(_bbob * 0.9f);
                pitch = damp * (1.1f * Mathf.Sin(_bbob * 0.7f + 1f)) - spd * 2.5f;
                rise = damp * 0.18f * Mathf.Sin(_bbob * 1.1f);
            }

            // The pose is handed to the deck body on the fixed tick; the transform is
            // only set directly the first time, or when there is no body.
            Vector3 pose = new Vector3(_bpos.x, _bwater + rise, _bpos.z);
            // The extra 90° turns the model so its bow, along local -X, points along the heading.
            // Roll is about that axis and pitch about the beam.
            Quaternion poseRot = Quaternion.Euler(0f, _byaw + 90f, 0f) * Quaternion.Euler(roll, 0f, pitch);
            _boatPosePos = pose; _boatPoseRot = poseRot;
            // The pose is stored for FixedTick. The transform is set directly only the first time,
            // or every frame when there is no deck body, as on the raft.
            if (!_boatPlaced || _boatBody == null)
            {
                _bt.position = pose;
                _bt.rotation = poseRot;
                if (_boatBody != null) { _boatBody.position = pose; _boatBody.rotation = poseRot; }
                _boatPlaced = true;
            }
        }

        /// <summary>
        /// True if a boat of this footprint fits there: level water under its whole
        /// outline, nothing over it, and enough depth.
        /// </summary>
        static bool BoatFits(Vector3 p, Vector3 heading, float hl, float hb, float depth, out float waterY)
        {
            // Only a score of 3 counts.
            return BoatFitLevel(p, heading, hl, hb, depth, out waterY) >= 3;
        }

        /// <summary>How well a boat fits there: 0 no water or not level, 1 something
        /// overhead, 2 too shallow or an uneven bottom, 3 a good spot.</summary>
        static int BoatFitLevel(Vector3 p, Vector3 heading, float hl, float hb, float depth, out float waterY)
        {
            waterY = 0f;
            // Five points are tested: the centre, bow and stern 2 m beyond the half length, and
            // both sides 1 m beyond the half beam, where side is the heading turned 90°. For the
            // boat that reaches 9.3 m fore and aft and 3.5 m abeam.
            Vector3 side = new Vector3(heading.z, 0f, -heading.x);
            // The centre, bow, stern and both sides.
            Vector3[] pts = {
                p,
                p + heading * (hl + 2f),
                p - heading * (hl + 2f),
                p + side * (hb + 1f),
                p - side * (hb + 1f),
            };

            for (int i = 0; i < pts.Length; i++)
            {
                float y;
                LiquidKind k;
                if (!FluidLabBridge.LiquidAtXZ(pts[i].x, pts[i].z, out y, out k)
                    || k != LiquidKind.Water) return 0;

                // Every point needs water, and each surface may differ from the centre's by at
                // most 1.5 m; otherwise the score is 0. The centre's surface becomes waterY.
                if (i == 0) waterY = y;
                else if (Mathf.Abs(y - waterY) > 1.5f) return 0;
            }

            // Nothing over the hull: a bridge, a culvert, a pier.
            for (int i = 0; i < pts.Length; i++)
                if (SomethingOver(pts[i], waterY)) return 1;

            // A bottom within reach must be deep enough and even.
            float bottomY;
            // Before this, any roof over any point gives a score of 1. Depth is checked only when
            // the centre finds a bottom within the draught. Then every other point must find a
            // bottom within the draught plus 2 m, within 0.35 m of the centre's, and the centre's
            // must not be more than 0.1 m above the water; otherwise the score is 2. No bottom
            // under the centre counts as deep water and scores 3.
            if (BottomWithin(pts[0], waterY, depth, out bottomY))
            {
                for (int i = 1; i < pts.Length; i++)
                {
                    float b;
                    if (!BottomWithin(pts[i], waterY, depth + 2f, out b) || Mathf.Abs(b - bottomY) > 0.35f)
                        return 2;
                }
                if (bottomY > waterY + 0.1f) return 2;
            }
            return 3;
        }

        static bool SomethingOver(Vector3 p, float waterY)
        {
            try
            {
                // A ray runs from OverheadCheck above the water down to 0.6 m above it. Any hit
                // other than a moving physics object or the boat's own hull counts as a roof.
                // Exceptions count as clear.
                float top = waterY + OverheadCheck;
                float bottom = waterY + 0.6f;      // down to just above the waterline
                var hits = UnityEngine.Physics.RaycastAll(
                    new UnityEngine.Vector3(p.x, top, p.z),
                    UnityEngine.Vector3.down, top - bottom,
                    -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                for (int i = 0; i < hits.Length; i++)
                {
                    var h = hits[i];

                    // A loose physics object is not a roof.
                    if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;

                    // The boat's own hull.
                    if (_bt != null && h.collider != null && h.collider.transform.IsChildOf(_bt)) continue;

                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>The highest bottom within <paramref name="depth"/> of the surface;
        /// a sloped bottom reports a height far above the water, so it never fits.</summary>
        static bool BottomWithin(Vector3 p, float waterY, float depth, out float bottomY)
        {
            bottomY = 0f;
            try
            {
                // The ray starts 0.3 m above the water and reaches the given depth below it, and
                // hits on anything with a rigid body are skipped. A hit steeper than about 14°
                // (normal y below 0.97) returns a bottom 99 m above the hit, which always fails
                // the evenness test. Otherwise the highest hit is reported.
                var hits = UnityEngine.Physics.RaycastAll(
                    new UnityEngine.Vector3(p.x, waterY + 0.3f, p.z),
                    UnityEngine.Vector3.down, depth + 0.3f,
                    -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                bool found = false;
                for (int i = 0; i < hits.Length; i++)
                {
                    var h = hits[i];
                    if (h.rigidbody != null) continue;

                    if (h.normal.y < 0.97f)
                    {
                        bottomY = h.point.y + 99f;
                        return true;
                    }
                    if (!found || h.point.y > bottomY) { bottomY = h.point.y; found = true; }
                }
                return found;
            }
            catch { return false; }
        }

        /// <summary>
        /// The nearest point on water the boat can reach, searched in rings around the
        /// player: a good spot first, else the nearest shallow one, else one with
        /// something overhead.
        /// </summary>
        static bool FindMeetPoint(Vector3 head, float hl, float hb, float depth, out Vector3 meet)
        {
            // Rings grow 4 m at a time from 4 to 160 m around the player, and the first perfect
            // fit is returned at once. The first shallow point and the first roofed point are kept
            // as fallbacks, shallow before roofed.
            meet = head;
            Vector3 shallow = Vector3.zero, roofed = Vector3.zero;
            bool haveShallow = false, haveRoofed = false;
            float shallowR = 0f;
            for (float r = 4f; r <= 160f; r += 4f)
            {
                // Once a shallow spot is found, the search goes on only 24 m further out looking
                // for a perfect one. A shallow hit at 20 m stops the search after the 44 m ring.
                if (haveShallow && r > shallowR + 24f) break;
                // Directions per ring are 0.6 × radius, kept within 8 to 36: 8 at 4 m, 12 at 20 m,
                // and 36 from 60 m out.
                int n = Mathf.Clamp(Mathf.CeilToInt(r * 0.6f), 8, 36);
                for (int k = 0; k < n; k++)
                {
                    Vector3 h = Quaternion.Euler(0f, k * 360f / n, 0f) * Vector3.forward;
                    Vector3 p = head + h * r;
                    float y;
                    float subY = 0f;
                    // Broadside to the player first, then pointing at them.
                    int lvl = BoatFitLevel(p, new Vector3(h.z, 0f, -h.x), hl, hb, depth, out y);
                    int sub = lvl >= 3 ? 0 : BoatFitLevel(p, h, hl, hb, depth, out subY);
                    if (sub > lvl) { lvl = sub; y = subY; }

                    if (lvl >= 3)
                    {
                        meet = new Vector3(p.x, y, p.z);
                        return true;
                    }
                    if (lvl == 2 && !haveShallow)
                    { shallow = new Vector3(p.x, y, p.z); haveShallow = true; shallowR = r; }
                    if (lvl == 1 && !haveRoofed)
                    { roofed = new Vector3(p.x, y, p.z); haveRoofed = true; }
                }
            }

            if (haveShallow)
            {
                meet = shallow;
                MelonLogger.Msg("[Rescue] Meeting you over a shallow bottom (no deeper water close by).");
                return true;
            }
            if (haveRoofed)
            {
                meet = roofed;
                MelonLogger.Msg("[Rescue] Every spot nearby has something over it (an invisible roof?): meeting you anyway.");
                return true;
            }
            return false;
        }

        /// <summary>Water under the whole line between two points.</summary>
        static bool WaterAllTheWay(Vector3 from, Vector3 to)
        {
            // Samples every 10 m or less between the ends, leaving the ends themselves out. 45 m
            // gives n = 5 and samples at 9, 18, 27 and 36 m. Points less than 10 m apart get one
            // midpoint sample.
            Vector3 to2 = new Vector3(to.x - from.x, 0f, to.z - from.z);
            int n = Mathf.Max(2, Mathf.CeilToInt(to2.magnitude / 10f));
            for (int i = 1; i < n; i++)
            {
                Vector3 p = from + to2 * (i / (float)n);
                float ignore;
                LiquidKind kind;
                if (!FluidLabBridge.LiquidAtXZ(p.x, p.z, out ignore, out kind)
                    || kind != LiquidKind.Water)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Steers around obstacles: keeps the wanted heading when its run is clear,
        /// else tries ever wider offsets to either side, rechecked every 0.4 s.
        /// </summary>
        static float AvoidYaw(float wantYaw, float dist, float dt)
        {
            // A choice is reused for 0.4 s between checks. A run shorter than 14 m, or a clear run
            // of up to 70 m, keeps the wanted heading and resets the offset.
            _avoidT -= dt;
            if (_avoidT > 0f) return wantYaw + _avoidOff;

            _avoidT = 0.4f;
            float testLen = Mathf.Min(dist, 70f);
            if (testLen < 14f || RunClear(wantYaw, testLen))
            {
                _avoidOff = 0f;
                return wantYaw;
            }

            // Offsets of 30° to 130° are tried on both sides, the side of the last offset first,
            // so the boat does not flip between sides. Each offset needs 45 m of clear water. With
            // none clear, the last offset is kept.
            float side = _avoidOff < 0f ? -1f : 1f;
            float[] offs = { 30f, 55f, 80f, 105f, 130f };
            for (int i = 0; i < offs.Length; i++)
            {
                if (RunClear(wantYaw + side * offs[i], 45f))
                { _avoidOff = side * offs[i]; return wantYaw + _avoidOff; }
                if (RunClear(wantYaw - side * offs[i], 45f))
                { _avoidOff = -side * offs[i]; return wantYaw + _avoidOff; }
            }
            return wantYaw + _avoidOff;
        }

        static bool RunClear(float yaw, float len)
        {
            // A run is clear when water reaches its end and PathClear finds nothing at the boat's
            // level.
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 to = _bpos + dir * len;
            return WaterAllTheWay(_bpos, to) && PathClear(_bpos, to, _bwater, _bHalfBeam);
        }

        /// <summary>
        /// Nothing solid in the boat's way between two points, ignoring loose objects,
        /// the boat itself, the target ship and hits in the last few metres.
        /// </summary>
        static bool PathClear(Vector3 from, Vector3 to, float waterY, float halfBeam)
        {
            try
            {
                // A sphere the size of the half beam, limited to 0.8–1.5 m, is swept 2.2 m above
                // the water. Moving physics objects, the boat, the target ship, hits that start
                // inside the sphere and hits in the last 4 m are ignored. Runs under 1 m, and
                // exceptions, count as clear.
                Vector3 a = new Vector3(from.x, waterY + 2.2f, from.z);
                Vector3 b = new Vector3(to.x, waterY + 2.2f, to.z) - a;
                float len = b.magnitude;
                if (len < 1f) return true;
                float r = Mathf.Clamp(halfBeam, 0.8f, 1.5f);

                var hits = UnityEngine.Physics.SphereCastAll(
                    a, r, b / len, len, -1, QueryTriggerInteraction.Ignore);
                if (hits == null) return true;

                for (int i = 0; i < hits.Length; i++)
                {
                    var h = hits[i];

                    if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;
                    if (_bt != null && h.collider != null && h.collider.transform.IsChildOf(_bt)) continue;
                    if (_targetShipBody != null && h.rigidbody == _targetShipBody) continue;
                    if (_targetShip != null && h.collider != null
                        && h.collider.transform.IsChildOf(_targetShip)) continue;
                    if (h.distance <= 0f) continue;
                    if (len - h.distance < 4f) continue;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Open water well away from the Tripods for the boat to head for.
        /// </summary>
        static Vector3 FarWaterGoal()
        {
            // Tries 450, 320, 220 and 140 m, each in seven directions fanned from 90° left to 90°
            // right of straight away: 28 candidates. Each needs at least a shallow fit for a 1 m
            // draught, water all the way and a clear path.
            Vector3 wayOut = AwayFromTripods(_bpos);
            float[] ranges = { 450f, 320f, 220f, 140f };
            for (int r = 0; r < ranges.Length; r++)
            {
                for (int k = 0; k < 7; k++)
                {
                    // Away from the Tripods, fanned out a little.
                    Vector3 target = _bpos + Quaternion.Euler(0f,
                        (k - 3) * 30f, 0f) * wayOut * ranges[r];
                    float y;
                    if (BoatFitLevel(target, wayOut, _bHalfLen, _bHalfBeam, 1f, out y) >= 2
                        && WaterAllTheWay(_bpos, target)
                        && PathClear(_bpos, target, y, _bHalfBeam))
                        return target;
                }
            }
            // With no candidate found, the goal is where the boat already is, and BoatAway then
            // holds it still because the goal is within 40 m.
            return _bpos;   // nowhere better
        }

        // ------------ the life ring ------------

        static void ThrowRing(Vector3 head)
        {
            // The ring and its rope are built on the first throw and reused afterwards.
            if (_ring == null)
            {
                _ring = new GameObject("LifeRing");
                var mf = _ring.AddComponent<MeshFilter>();
                mf.sharedMesh = TorusMesh(0.36f, 0.09f);
                var mr = _ring.AddComponent<MeshRenderer>();
                var m = AssetLoader.CreateSolidMaterial(null, new Color(1f, 0.42f, 0.1f), "LifeRing");
                if (mr != null && m != null) mr.sharedMaterial = m;

                // The rope.
                var ropeGo = new GameObject("LifeRingRope");
                ropeGo.transform.SetParent(_ring.transform, false);
                _rope = ropeGo.AddComponent<LineRenderer>();
                if (_rope != null)
                {
                    _rope.positionCount = 2;
                    _rope.useWorldSpace = true;
                    _rope.startWidth = 0.03f; _rope.endWidth = 0.03f;
                    _rope.sharedMaterial = AssetLoader.CreateSolidMaterial(null,
                        new Color(0.9f, 0.85f, 0.7f), "LifeRingRope");
                }
            }
            _ring.SetActive(true);

            // Thrown from the side the player is on.
            Vector3 rel = new Vector3(head.x - _bpos.x, 0f, head.z - _bpos.z);
            // The side is chosen by which side of the boat's heading the player is on, and the
            // throw starts from that side's ring point.
            Vector3 right = Quaternion.Euler(0f, _byaw, 0f) * Vector3.right;
            _portSide = Vector3.Dot(rel, right) < 0f;
            _ringFrom = _bt.TransformPoint(_portSide ? _lRingP : _lRingS);

            // Lands in the water just short of the player.
            float len = rel.magnitude;
            Vector3 dir = len > 0.1f ? rel / len : right;
            Vector3 to = new Vector3(_ringFrom.x, _bwater + 0.08f, _ringFrom.z);
            // The landing point is searched from the boat's centre toward the player. It starts
            // 1.2 m short of them, at most 18 m out, and moves inward 1 m at a time, taking the
            // first water found; a player 10 m away gives probes at 8.8, 7.8 and so on. Without a
            // hit, the ring drops beside the throw point.
            for (float d = Mathf.Min(len - 1.2f, 18f); d > 2f; d -= 1f)
            {
                Vector3 probe = new Vector3(_bpos.x, 0f, _bpos.z) + dir * d;
                float wy;
                LiquidKind kind;
                if (FluidLabBridge.LiquidAtXZ(probe.x, probe.z, out wy, out kind)
                    && kind == LiquidKind.Water)
                { to = new Vector3(probe.x, wy + 0.08f, probe.z); break; }
            }
            _ringTo = to;
            _ringPos = _ringFrom;
            _ringT = 0f;
            _ringFlying = true;
            _ringHeld = false;
            _ringThrown = true;
            Radio.Say("radio_grab_ring", 20f);
            UberpodCage.Notify("RESCUE", "Grab the life ring - or climb the ladder!");
        }

        static void UpdateRing(float dt)
        {
            // Nothing happens before a throw.
            if (_ring == null || !_ringThrown) return;
            if (_ringFlying)
            {
                // ~1.1 s flight on a shallow arc
                _ringT += dt / 1.1f;
                float u = Mathf.Clamp01(_ringT);
                Vector3 p = Vector3.Lerp(_ringFrom, _ringTo, u);
                // The flight lasts 1.1 s, along a straight line plus a parabola peaking 2.5 m up
                // at the midpoint. On landing a splash plays, and the ring then bobs by 4 cm.
                p += Vector3.up * (4f * u * (1f - u) * 2.5f);     // a shallow arc
                _ringPos = p;
                if (u >= 1f)
                {
                    _ringFlying = false;
                    BattleFX.WaterSplash(_ringTo, 0.4f, LiquidKind.Water);
                }
            }
            else
            {
                // Floating, bobbing gently.
                _ringPos = _ringTo + Vector3.up * (0.04f * Mathf.Sin(Time.time * 2f));
            }
            DrawRing();
        }

        static void DrawRing()
        {
            // The ring stays upright, and the rope runs from the current side's ring point to it.
            if (_ring == null) return;
            _ring.transform.position = _ringPos;
            _ring.transform.rotation = Quaternion.identity;
            if (_rope != null)
            {
                _rope.enabled = true;
                _rope.SetPosition(0, _bt.TransformPoint(_portSide ? _lRingP : _lRingS));
                _rope.SetPosition(1, _ringPos);
            }
        }

        /// <summary>A little torus mesh.</summary>
        static Mesh TorusMesh(float R, float r)
        {
            // 20 segments around the ring and 8 around the tube give 160 vertices and 320
            // triangles. Indices wrap with modulo, so the last segment joins the first.
            int M = 20, m = 8;
            Vector3[] verts = new Vector3[M * m];
            Vector3[] norms = new Vector3[M * m];
            int[] tris = new int[M * m * 6];
            for (int i = 0; i < M; i++)
            {
                float u = i * Mathf.PI * 2f / M;
                Vector3 ring = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u));
                for (int j = 0; j < m; j++)
                {
                    float v = j * Mathf.PI * 2f / m;
                    Vector3 n = ring * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    verts[i * m + j] = ring * R + n * r;
                    norms[i * m + j] = n;
                }
            }
            int t = 0;
            for (int i = 0; i < M; i++)
                for (int j = 0; j < m; j++)
                {
                    int a = i * m + j;
                    int b = ((i + 1) % M) * m + j;
                    int c = i * m + (j + 1) % m;
                    int d = ((i + 1) % M) * m + (j + 1) % m;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }
            Mesh mesh = new Mesh();
            mesh.name = "LifeRing";
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // ============================================================
        // plumbing
        // ============================================================

        static void SetPhase(Phase p) { _phase = p; _phaseT = 0f; }

        /// <summary>Converts a layout point from the modelling tool's axes to Unity's.</summary>
        static Vector3 B2G(Vector3 b)
        {
            // Swaps and negates axes: (x, y, z) becomes (-x, z, -y), so the default rotor (0,
            // -2.37, 3.45) lands at (0, 3.45, 2.37).
            return new Vector3(-b.x, b.z, -b.y);
        }

        static float YawOf(Vector3 dir)
        {
            // Heading in degrees: +Z is 0 and +X is 90, matching Quaternion.Euler(0, yaw, 0)
            // applied to forward.
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        static Vector3 Flatten(Vector3 v)
        {
            v.y = 0f;
            // A vertical or zero vector falls back to +Z.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Away from the Tripods - straight away from the nearest live one, or a
        /// random way if there are none.
        /// </summary>
        static Vector3 AwayFromTripods(Vector3 from)
        {
            TripodController tr = null;
            float best = float.MaxValue;

            // The nearest living Tripod by ground position decides the way; with none, the
            // direction is random. The result is flattened, and it is +Z when the point is within
            // 1 m horizontally of that Tripod.
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                var t = Main.ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                float d = (t.GroundPosition - from).sqrMagnitude;
                if (d < best) { best = d; tr = t; }
            }

            Vector3 away = tr != null
                ? from - tr.GroundPosition
                : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            away.y = 0f;
            return (away.sqrMagnitude >= 1f ? away : Vector3.forward).normalized;
        }

        /// <summary>
        /// The ground (or water surface) under a point, ignoring the player's rig and
        /// the helicopter itself.
        /// </summary>
        static float GroundY(Vector3 p, float fallback)
        {
            // Takes the highest hit of a ray from 60 m above the point down 800 m, skipping the
            // player's rig and the helicopter. A water surface above that hit wins. With no hit at
            // all, the fallback is returned and water is not consulted.
            Transform plasma = null;
            try
            {
                var rm = BoneLib.Player.RigManager;
                if (rm != null) plasma = rm.transform;
            }
            catch { }

            var hits = UnityEngine.Physics.RaycastAll(
                new Vector3(p.x, p.y + 60f, p.z),
                UnityEngine.Vector3.down, 800f,
                -1, QueryTriggerInteraction.Ignore);

            bool found = false;
            float result = float.NegativeInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                if (plasma != null && h.collider.transform.IsChildOf(plasma)) continue;
                if (_heli != null && h.collider.transform.IsChildOf(_heli.transform)) continue;
                if (h.point.y > result) { result = h.point.y; found = true; }
            }
            if (!found) return fallback;

            float wd; LiquidKind sk;
            if (FluidLabBridge.LiquidAtXZ(p.x, p.z, out wd, out sk) && wd > result) result = wd;
            return result;
        }

        /// <summary>
        /// A level, dry spot with room for the rotor, searched in rings from
        /// <paramref name="minR"/> to <paramref name="maxR"/> around a point.
        /// </summary>
        static bool FindLandingSpot(Vector3 around, float minR, float maxR, out Vector3 spot)
        {
            // Rings step 6 m from minR to maxR. A zero radius gives one probe and any other radius
            // 12, rotated by 7° per metre of radius so the rings do not line up. From 0 to 60 m
            // that is 11 rings and 121 probes.
            spot = around;
            for (float r = minR; r <= maxR + 0.1f; r += 6f)
            {
                int n = r < 1f ? 1 : 12;
                for (int k = 0; k < n; k++)
                {
                    Vector3 dir = Quaternion.Euler(0f, k * 30f + r * 7f, 0f) * Vector3.forward;
                    Vector3 q = around + dir * r;
                    RaycastHit hit;
                    if (!UnityEngine.Physics.Raycast(new Vector3(q.x, around.y + 120f, q.z),
                                  UnityEngine.Vector3.down, out hit, 400f,
                                  -1, QueryTriggerInteraction.Ignore))
                        continue;
                    // A spot needs ground within about 26° of level (normal y 0.9 or more), not on
                    // a physics body, not under water to within 0.3 m, and it must pass
                    // RotorClear.
                    if (hit.normal.y < 0.9f || hit.rigidbody != null) continue;

                    float wy;
                    LiquidKind kind;
                    if (FluidLabBridge.LiquidAtXZ(hit.point.x, hit.point.z, out wy, out kind)
                        && wy > hit.point.y - 0.3f) continue;   // in the water

                    if (RotorClear(hit.point))
                    {
                        spot = hit.point;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Nothing above the spot, and level ground in a ring around it for the rotor.
        /// </summary>
        static bool RotorClear(Vector3 g)
        {
            // Clear means no hit in 30 m straight up. At eight points 7.5 m out, rays from 12 m
            // above must find ground within 1.3 m of the spot's height; a missing hit fails the
            // test.
            if (UnityEngine.Physics.Raycast(g + Vector3.up * 0.5f, UnityEngine.Vector3.up, 30f,
                                            -1, QueryTriggerInteraction.Ignore))
                return false;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = g + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 7.5f
                              + Vector3.up * 12f;
                RaycastHit h;
                if (!UnityEngine.Physics.Raycast(p, UnityEngine.Vector3.down, out h, 20f,
                                     -1, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(h.point.y - g.y) > 1.3f) return false;
            }
            return true;
        }

        /// <summary>
        /// Near the player, for a hover when there is nowhere to land.
        /// </summary>
        static Vector3 HoverSpotBeside(Vector3 head)
        {
            // 8 m to the side of the player, perpendicular to the away-from-Tripods direction, at
            // the ground height there.
            Vector3 away = AwayFromTripods(head);
            Vector3 side = head + new Vector3(away.z, 0f, -away.x) * 8f;
            return new Vector3(side.x, GroundY(side, head.y - 1.6f), side.z);
        }

        // ---------- model plumbing ----------

        static Transform AddMesh(Transform parent, string name, Mesh mesh, Vector3 localPos, Color tint, string texBase)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, tint, texBase, false);
            // Shadows are turned off on every part built here.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        static string ReadText(string file)
        {
            try
            {
                // Missing files and read errors both give an empty string, which the layout
                // readers treat as no layout.
                string path = AssetLoader.FindAnywhere(file);
                return path != null ? File.ReadAllText(path) : "";
            }
            catch { return ""; }
        }

        /// <summary>A vector out of a layout JSON ("key": [x, y, z]).</summary>
        static Vector3 Lay(string json, string key, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(json)) return fallback;
            // Finds the first occurrence of the key followed by a bracketed list, and reads its
            // first three numbers with the invariant culture. Later numbers in the list are
            // ignored.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key)
                + "\"\\s*:\\s*\\[\\s*([-0-9.eE]+)\\s*,\\s*([-0-9.eE]+)\\s*,\\s*([-0-9.eE]+)");
            if (!m.Success) return fallback;
            return new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                               float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                               float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>A number out of a layout JSON ("key": n).</summary>
        static float LayNum(string json, string key, float fallback)
        {
            if (string.IsNullOrEmpty(json)) return fallback;
            // Same as Lay, for a single number after the key.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*([-0-9.eE]+)");
            if (!m.Success) return fallback;
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Loads the rescue models, materials and sounds ahead of time.</summary>
        public static void PrewarmModels()
        {
            // Prefetches all six models first, then loads them one by one. It builds materials for
            // all but the collider mesh and pumps the loader's warm-up after each, and a failure
            // on one file does not stop the rest.
            if (Main.QuestMode) return;
            string[] files = { "JayhawkBody.obj", "JayhawkRotor.obj", "JayhawkTail.obj",
                               "CGBoat.obj", "CGBoatCollider.obj", "CRRC.obj" };
            for (int i = 0; i < files.Length; i++)
                AssetLoader.PrefetchObj(files[i], false);
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    Mesh m = AssetLoader.LoadObjScaled(files[i], 1f);
                    if (m != null && !files[i].Contains("Collider"))
                        AssetLoader.GetMaterialsFor(m, new Color(0.6f, 0.6f, 0.6f),
                            files[i].StartsWith("Jayhawk") ? "Jayhawk"
                            : files[i].StartsWith("CRRC") ? "CRRC" : "CGBoat", false);
                }
                catch { }
                AssetLoader.PumpWarmup(false);
            }
            AssetLoader.LoadWavFile("boat_engine.wav");
            AssetLoader.LoadWavFile("outboard_engine.wav");
            AssetLoader.LoadWavFile("ship_engine_big.wav");
        }

        /// <summary>Ends the current rescue and removes its objects.</summary>
        public static void Clear()
        {
            // Releases the player first, so they are not left held. The deck body is unregistered
            // before the boat is destroyed, and the parked list is not touched.
            if (_hold) LetGo(Vector3.zero);
            _hold = false;
            _stepOut = false;
            _seated = false;
            _locked = false;
            _lowering = false;
            _avoidOff = 0f;
            _avoidT = 0f;
            _pendingAt = -1f;
            if (_heli != null) UnityEngine.Object.Destroy(_heli);
            if (_hook != null) UnityEngine.Object.Destroy(_hook);
            if (_boatBody != null) DeckRide.Unregister(_boatBody);
            if (_boat != null) UnityEngine.Object.Destroy(_boat);
            if (_ring != null) UnityEngine.Object.Destroy(_ring);
            _heli = null; _ht = null; _rotor = null; _tail = null;
            _hook = null; _cable = null; _rotorSrc = null;
            _boat = null; _bt = null; _boatBody = null; _boatEngine = null;
            _ring = null; _rope = null;
            _boatPlaced = false;
            _ship = null; _shipBody = null;
            _targetShip = null; _targetShipBody = null;
            _hookLen = 0f;
            // The evacuation flag is reset here, so a later ordinary rescue does not fly to the
            // spawn point.
            _evac = false;
            _phase = Phase.None;
        }

        /// <summary>Ends the rescue and removes the parked helicopters too.</summary>
        public static void ClearAll()
        {
            // Also destroys every parked helicopter and empties the list.
            Clear();
            for (int i = 0; i < _parked.Count; i++)
                if (_parked[i].Go != null) UnityEngine.Object.Destroy(_parked[i].Go);
            _parked.Clear();
        }

        public static string Status()
        {
            // One line for a status display: the phase name, whether the player is held, and the
            // count of parked helicopters.
            return "Rescue: " + _phase + (_hold ? " (holding you)" : "")
                + (_parked.Count > 0 ? ", " + _parked.Count + " helicopter(s) parked" : "");
        }

        static void Fail(Exception e)
        {
            // Errors accumulate across rescues. The fifth one clears the flow and restarts the
            // count.
            _errors++;
            MelonLogger.Warning("[Rescue] " + e.Message);
            if (_errors >= 5)
            {
                MelonLogger.Warning("[Rescue] Too many errors: the rescue is called off.");
                Clear();
                _errors = 0;
            }
        }

        /// <summary>
        /// AvoidYaw's state: the time left until the next check, and the current heading offset in
        /// degrees. Clear resets both.
        /// </summary>
        static float _avoidT;
        static float _avoidOff;

    }
}
