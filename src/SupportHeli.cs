/*
 * Runs a single support helicopter as a static state machine. Call picks a landing zone near the
 * player, builds a model and places it far away in the Inbound phase. The model is the
 * tandem-rotor one from OBJ files when they are present, otherwise the single-rotor one from
 * MilitaryCounterAttack. Each frame, Tick advances _phaseT and runs one phase method; every phase
 * updates the shared _pos, _vel and _yaw, and Pose or the crash code writes them onto the
 * transform. While the player is aboard, FixedTick pulls the rig to the cabin point using the
 * velocity Tick measured. The heat-ray hooks turn an airborne ride into a crash, and Clear tears
 * everything down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// All state is static, so there is at most one helicopter. A new Call during Departing, Wreck
    /// or Exploded reaches the parameterless Clear and replaces the old helicopter with a fresh
    /// one.
    /// </summary>
    public static class SupportHeli
    {
        /// <summary>
        /// The horizontal distance from the landing zone at which the helicopter appears, 90 units
        /// above the zone's height.
        /// </summary>
        public static float CallDistance = 700f;
        /// <summary>
        /// The top speed for the inbound leg; the return leg uses 80 percent of it.
        /// </summary>
        public static float CruiseSpeed = 48f;
        public static float OrbitSpeed = 17f;
        /// <summary>
        /// The radius of the circle flown around the covered target's ground position.
        /// </summary>
        public static float OrbitRadius = 135f;
        /// <summary>
        /// The minimum height above the target's HoodPivot while orbiting; OrbitAltitude takes
        /// whichever is higher, this or 40 above the ground.
        /// </summary>
        public static float OrbitAboveHood = 6f;
        /// <summary>
        /// The seconds of Orbit counted by _rideT before the "Low on fuel" return; time in the
        /// other phases does not count.
        /// </summary>
        public static float RideSeconds = 210f;
        /// <summary>
        /// The horizontal radius around the boarding point; Waiting also requires the feet to be
        /// within 4 units vertically.
        /// </summary>
        public static float BoardDistance = 4.5f;
        public static float CrashDamageToPlayer = 45f;
        /// <summary>
        /// The seconds the helicopter sits in Waiting before it gives up and enters Departing.
        /// </summary>
        public static float WaitSeconds = 120f;
        /// <summary>
        /// The horizontal radius within which SnapBeam pulls a heat-ray aim point onto the
        /// helicopter.
        /// </summary>
        public static float BeamHitRadius = 20f;

        private enum Phase
        {
            None,
            Inbound,    // flying to the LZ
            Landing,    // settling onto the LZ
            Waiting,    // on the ground, player can board
            Takeoff,    // climbing out with the player aboard
            Orbit,      // covering fire over the Tripods
            Return,     // flying back to the LZ
            Descend,    // landing at the LZ
            /// <summary>
            /// Descend enters this phase with _phaseT set to -4, so the first four seconds are
            /// spent sitting on the ground before it flies off.
            /// </summary>
            Departing,  // leaving for good
            Crashing,   // hit by the heat ray
            Wreck,      // burning on the ground
            Exploded,   // destroyed in the air
        }

        /// <summary>
        /// Tick does nothing while this is None, and Active reports whether it is anything else.
        /// </summary>
        private static Phase _phase = Phase.None;
        /// <summary>
        /// Records at the moment of the heat-ray hit whether the player was aboard, so a rescue is
        /// still requested after the player has jumped out of the falling aircraft.
        /// </summary>
        private static bool _rescueWhenDown;
        private static GameObject _go;
        private static Transform _t;
        /// <summary>
        /// The main rotor on the single-rotor model, or the front rotor on the tandem model; _tail
        /// is the tail rotor or the rear rotor.
        /// </summary>
        private static Transform _rotor;
        private static Transform _tail;
        /// <summary>
        /// Set by Build. It picks the rotor animation, the boarding offsets, the orbit heading and
        /// the jump direction.
        /// </summary>
        private static bool _chinook;
        private static string HeliName => _chinook ? "Chinook" : "Black Hawk";
        private static string BoardHint => _chinook ? "Walk up the open ramp at the back to get in."
            : "Walk up to the open left door to get in.";

        // ----- state -----
        private static Vector3 _pos;
        /// <summary>
        /// The velocity integrated into _pos by every moving phase and read by Pose for pitch and
        /// bank.
        /// </summary>
        private static Vector3 _vel;
        private static Vector3 _lastPos;
        /// <summary>
        /// A smoothed velocity measured from frame-to-frame motion. It is handed to the rig in
        /// FixedTick and on release.
        /// </summary>
        private static Vector3 _holdVel;
        /// <summary>
        /// The heading in degrees about world up; 0 faces +z and 90 faces +x.
        /// </summary>
        private static float _yaw;
        private static float _rotorAng;
        /// <summary>
        /// The rotor speed in degrees per second: 1350 or 1100 at start, wound down toward 500
        /// while crashing.
        /// </summary>
        private static float _rotorSpeed;
        /// <summary>
        /// Seconds in the current phase, reset to 0 on every transition; a negative start delays
        /// Departing.
        /// </summary>
        private static float _phaseT;
        private static float _bob;
        /// <summary>
        /// Replaced in Build by the negated lowest point of the body mesh, so that a pivot placed
        /// at ground + _bottom puts the skid on the ground.
        /// </summary>
        private static float _bottom = 1.2f;          // local height of the landing skid
        private static float _rideT;
        /// <summary>
        /// Seconds of Orbit without a living target; above 15 the ride ends.
        /// </summary>
        private static float _noTargetT;

        /// <summary>
        /// The chosen touchdown point on the ground. GroundAt also falls back to its height when a
        /// raycast misses.
        /// </summary>
        private static Vector3 _lz;
        /// <summary>
        /// Starts as _lz.y, and PlanTouchdown raises it so that no sampled ground pokes through the
        /// tilted gear plane.
        /// </summary>
        private static float _landY;
        private static Vector3 _landN = Vector3.up;   // landing-gear surface normal at the LZ
        /// <summary>
        /// True when FindLandingZone found no scored spot; the helicopter then stops 2.5 units
        /// above the gear height and keeps bobbing.
        /// </summary>
        private static bool _hoverLz;
        /// <summary>
        /// The model-space point where the rig is held during the ride; _boardLocal is the point
        /// the player's feet must reach to board.
        /// </summary>
        private static Vector3 _cabinLocal;
        private static Vector3 _boardLocal;

        // ----- boarding -----
        private static bool _aboard;
        /// <summary>
        /// The Time.time of boarding; CheckJump ignores A presses for 1.5 seconds after it.
        /// </summary>
        private static float _aboardT;
        /// <summary>
        /// The Time.time of the last Tick, so that FixedTick can extrapolate the cabin point
        /// between frames.
        /// </summary>
        private static float _holdTime;
        /// <summary>
        /// The model-space point where crash smoke and flashes are emitted.
        /// </summary>
        private static Vector3 _engineLocal = new Vector3(0f, 1.5f, -1.5f);
        /// <summary>
        /// The pivot height above the impact point for the wreck lying on its side.
        /// </summary>
        private static float _wreckLift = 0.7f;

        // ----- patrol -----
        private static TripodController _orbitTarget;
        /// <summary>
        /// The bearing in radians around the orbit centre, measured in the x-z plane from +x toward
        /// +z.
        /// </summary>
        private static float _orbitAng;
        /// <summary>
        /// Counts down from 5 seconds between unforced target searches.
        /// </summary>
        private static float _retargetT;

        // ----- crash -----
        private static float _spin;
        /// <summary>
        /// The countdown to the next smoke puff, shared by Crashing and Wreck.
        /// </summary>
        private static float _smokeT;
        private static float _wreckT;
        /// <summary>
        /// The Time.time at which a falling helicopter blows up in the air; -1 means not scheduled,
        /// and only a jump during Crashing sets it.
        /// </summary>
        private static float _explodeAt = -1f;
        /// <summary>
        /// Also read by the landing-zone check, which runs before Build.
        /// </summary>
        public static bool UseChinook = true;

        /// <summary>
        /// A looping 3D rotor sound attached to the model, stopped when the wreck hits the ground.
        /// </summary>
        private static AudioSource _rotorSrc;

        // ----- Chinook parts: the Black Hawk's single top rotor becomes two tandem rotors, plus a rear ramp -----
        private static Transform _rampDoor;
        /// <summary>
        /// These three angles may be replaced from the layout file in BuildChinook, and since they
        /// are static fields the replaced values also stay for later builds.
        /// </summary>
        private static float _rampClosedDeg = 33f;    // closed tilt of the ramp about its hinge
        private static float _plankClosedDeg = 180f;  // closed tilt of the planks about their hinge
        private static float _doorOpenDeg = -22.3f;   // open swing of the door about its hinge
        private static Transform _ramp;
        private static Transform _planks;
        private static float _rampOpen;       // 0 = closed, 1 = open
        /// <summary>
        /// The ramp target, where true means open; UpdateRamp moves _rampOpen toward it a little
        /// every frame.
        /// </summary>
        private static bool _rampWant;
        /// <summary>
        /// The time for a full open or close, never less than 0.5 seconds.
        /// </summary>
        public static float RampSeconds = 4.5f;
        /// <summary>
        /// True only for the tandem model with a ramp mesh loaded; without a ramp, RampIsOpen is
        /// always true, so boarding is never held back.
        /// </summary>
        private static bool HasRamp => _chinook && _ramp != null;
        /// <summary>
        /// MoveTowards reaches exactly 1, and the 0.999 threshold just compares that end value.
        /// </summary>
        private static bool RampIsOpen => !HasRamp || _rampOpen >= 0.999f;
        /// <summary>
        /// Makes sure the "door is open" notice appears once per build.
        /// </summary>
        private static bool _doorMsgShown;

        public static bool PlayerAboard => _aboard;
        public static bool Active => _phase != Phase.None;
        /// <summary>
        /// Inbound, Landing, Departing and Crashing are not airborne here, so heat-ray hits and
        /// SnapBeam affect only the ride phases.
        /// </summary>
        private static bool Airborne => _phase == Phase.Takeoff || _phase == Phase.Orbit
            || _phase == Phase.Return || _phase == Phase.Descend;

        // ============================================================
        // Public entry for the [CALL SUPPORT] button
        // ============================================================
        public static void Call()
        {
            try
            {
                // Pressing the button during the ride sends the helicopter back to the landing
                // zone to put the player down.
                if (_phase == Phase.Takeoff || _phase == Phase.Orbit)
                {
                    _phase = Phase.Return;
                    _phaseT = 0f;
                    UberpodCage.Notify("SUPPORT", "Heading back to the landing zone.");
                    return;
                }
                if (_phase == Phase.Inbound || _phase == Phase.Landing)
                {
                    UberpodCage.Notify("SUPPORT", "Your helicopter is already on its way.");
                    return;
                }
                if (_phase == Phase.Waiting)
                {
                    UberpodCage.Notify("SUPPORT", "Your helicopter is waiting. " + BoardHint);
                    return;
                }
                // No message is shown in these phases; the request is simply ignored.
                if (_phase == Phase.Return || _phase == Phase.Descend || _phase == Phase.Crashing)
                {
                    return;
                }

                // Only None, Departing, Wreck and Exploded get this far; this resets the phase and
                // destroys any previous model before a new one is built.
                Clear();

                Vector3 head;
                if (!ExplosionVFX.TryGetPlayerHead(out head))
                {
                    MelonLogger.Warning("[Support] No player to send the helicopter to.");
                    return;
                }

                if (!FindLandingZone(head, out _lz, out _hoverLz))
                {
                    MelonLogger.Warning("[Support] Could not find ground near you.");
                    return;
                }
                // Flat for now; PlanTouchdown refines the height when the helicopter reaches the
                // zone.
                _landY = _lz.y;
                _landN = Vector3.up;

                if (!Build())
                {
                    MelonLogger.Warning("[Support] No helicopter model (CH47 or UH-60) found, so no helicopter.");
                    return;
                }

                // Start CallDistance away, on the far side from the nearest Tripod, and come in from there.
                TripodController nearest = Main.GetNearestActiveTripod();
                // The horizontal direction from the nearest walker to the player. For example,
                // with the player at x 0 and the walker at x 100, away is (-1,0,0): the helicopter
                // appears 700 units toward -x and flies in along +x.
                Vector3 away;
                if (nearest != null)
                {
                    away = new Vector3(head.x - nearest.GroundPosition.x, 0f, head.z - nearest.GroundPosition.z);
                }
                else
                {
                    away = -Vector3.forward;
                }
                // Covers the player standing almost on top of the walker, where the direction
                // cannot be normalized.
                if (away.sqrMagnitude < 1f) away = Vector3.back;
                away.Normalize();

                _pos = _lz + away * CallDistance + Vector3.up * 90f;
                _lastPos = _pos;
                _vel = -away * CruiseSpeed;
                // A heading along -away, which points toward the zone; with away = (-1,0,0) this
                // is atan2(1,0) = 90 degrees, facing +x.
                _yaw = Mathf.Atan2(-away.x, -away.z) * Mathf.Rad2Deg;
                _rotorSpeed = _chinook ? 1350f : 1100f;
                _phase = Phase.Inbound;
                _phaseT = 0f;
                _rideT = 0f;
                // Writes the starting position and attitude onto the transform now instead of
                // waiting for the first Tick.
                Pose(0f);

                UberpodCage.Notify("SUPPORT INBOUND",
                    "A " + HeliName + " is on its way to pick you up.");
                MelonLogger.Msg("[Support] " + HeliName + " inbound" + (_hoverLz ? " (no clear landing spot: it will hover low)." : "."));
            }
            catch (Exception e)
            {
                // Errors are counted, and repeated failures remove the helicopter.
                Fail(e);
            }
        }

        /// <summary>
        /// Scores 80 candidate spots: 16 bearings 22.5 degrees apart, starting from the camera's
        /// flattened facing, at five radii. It keeps the lowest score. Flat ground at foot height
        /// at radius 18 scores 0.36 against 0.48 at radius 24, so the nearer spot wins, and on a
        /// tie the earlier ring and bearing are kept. If no candidate has ground under it, it
        /// hovers 14 units in front of the player.
        /// </summary>
        private static bool FindLandingZone(Vector3 head, out Vector3 lz, out bool hover)
        {
            hover = false;
            lz = Vector3.zero;

            // The player's feet, roughly: we want to come down beside them.
            float feetY = head.y - 1.6f;

            // Direction the player is facing, so we prefer the open ground in front of them.
            Vector3 facing = Vector3.forward;
            // Any failure while reading the camera leaves the facing at world forward.
            try
            {
                if (Camera.main != null)
                {
                    facing = Camera.main.transform.forward;
                    facing.y = 0f;
                    if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
                    facing.Normalize();
                }
            }
            catch {}

            // Try progressively further out, rotating around the player, and pick the spot with
            // the flattest ground at about the player's height, as close as possible.
            float[] radii = { 18f, 24f, 32f, 40f, 50f };
            float bestScore = float.MaxValue;
            for (int r = 0; r < radii.Length; r++)
            {
                for (int a = 0; a < 16; a++)
                {
                    Vector3 dir = Quaternion.Euler(0f, a * 22.5f, 0f) * facing;
                    Vector3 feet = new Vector3(head.x, 0f, head.z) + dir * radii[r];

                    float gy;
                    // Looks for ground between 60 above and 100 below head height; a candidate
                    // with nothing below is skipped entirely.
                    if (!GroundHeight(new Vector3(feet.x, head.y, feet.z), out gy)) continue;

                    // Flatness: how far the ground drops just outside the pad in four directions.
                    float lowest = gy;
                    float highest = gy;
                    for (int q = 0; q < 4; q++)
                    {
                        // The four edge samples lie 6 units out along the world axes, not along
                        // the facing, and each is cast from the pad's own ground height.
                        Vector3 edge = feet + Quaternion.Euler(0f, q * 90f, 0f) * Vector3.forward * 6f;
                        float ey;
                        if (!GroundHeight(new Vector3(edge.x, gy, edge.z), out ey))
                        {
                            // No ground at all under the pad's edge: cantilevered off a ledge.
                            highest += 10f;
                            continue;
                        }
                        lowest = Mathf.Min(lowest, ey);
                        highest = Mathf.Max(highest, ey);
                    }

                    Vector3 spot = new Vector3(feet.x, gy, feet.z);
                    // For example, ground 2 above the feet with edges spread over 1 unit at radius
                    // 32 scores 1 + 0.5 + 0.64 = 2.14.
                    float score = (highest - lowest)             // flatness
                                + Mathf.Abs(gy - feetY) * 0.25f  // similar height to the player
                                + radii[r] * 0.02f;              // and as close as possible
                    if (!Clear(spot)) score += 8f;               // something solid in the way
                    // The 1000 penalty means water is picked only when every candidate with ground
                    // is submerged.
                    if (FluidLabBridge.IsSubmerged(spot + Vector3.up * 0.3f)) score += 1000f; // water / dive pool

                    if (score < bestScore)
                    {
                        bestScore = score;
                        lz = spot;
                    }
                }
            }

            // bestScore drops below MaxValue as soon as any candidate had ground, however poorly
            // it scored.
            if (bestScore < float.MaxValue) return true;

            // Nothing found in range: come down in front of the player and hover low.
            Vector3 fallback = new Vector3(head.x, 0f, head.z) + facing * 14f;
            RaycastHit fhit;
            // The fallback casts from 40 above head height down 120 units; on a miss it uses foot
            // height directly.
            if (Physics.Raycast(new Vector3(fallback.x, head.y + 40f, fallback.z), Vector3.down, out fhit,
                120f, -1, QueryTriggerInteraction.Ignore))
            {
                lz = fhit.point;
            }
            else
            {
                lz = new Vector3(fallback.x, feetY, fallback.z);
            }
            hover = true;
            return true;
        }

        /// <summary>
        /// Casts from 60 above p down 160 units, so it finds ground from p.y + 60 to p.y - 100,
        /// ignoring triggers. On a miss it returns false and sets y to p.y.
        /// </summary>
        private static bool GroundHeight(Vector3 p, out float y)
        {
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, out hit, 160f,
                -1, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            y = p.y;
            return false;
        }

        // Sample the ground under the landing gear so the helicopter settles on a sloped LZ
        // with its gear resting on the terrain, tipped to fit it.
        private static void PlanTouchdown()
        {
            // Samples are laid out along the current heading, so the plan matches the yaw the
            // helicopter keeps while it comes down.
            Quaternion yawQ = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = yawQ * Vector3.forward;
            Vector3 right = yawQ * Vector3.right;

            // Half the gear footprint along and across the body.
            float halfLen = _chinook ? 5.5f : 3.5f;
            float halfTrack = _chinook ? 1.7f : 1.3f;

            // Indices 0 to 3 are front-left, front-right, rear-left and rear-right; 4 is the
            // centre; 5 to 8 are the middles of the front, rear, left and right edges. Negative
            // side values are on the left.
            float[] along = { halfLen, halfLen, -halfLen, -halfLen, 0f, halfLen, -halfLen, 0f, 0f };
            float[] side = { -halfTrack, halfTrack, -halfTrack, halfTrack, 0f, 0f, 0f, -halfTrack, halfTrack };
            float[] ys = new float[along.Length];
            for (int i = 0; i < along.Length; i++)
            {
                // A sample with no ground below it counts as the zone's own height.
                if (!GroundHeight(_lz + fwd * along[i] + right * side[i], out ys[i])) ys[i] = _lz.y;
            }

            float front = (ys[0] + ys[1]) * 0.5f;
            float rear = (ys[2] + ys[3]) * 0.5f;
            float leftSide = (ys[0] + ys[2]) * 0.5f;
            float rightSide = (ys[1] + ys[3]) * 0.5f;

            // How much of the height difference between the two ends and sides the gear takes up.
            float slopeF = Mathf.Clamp((front - rear) / (2f * halfLen), -0.36f, 0.36f);
            float slopeR = Mathf.Clamp((rightSide - leftSide) / (2f * halfTrack), -0.36f, 0.36f);

            // Contact height: the most any sampled point of ground rises above the tilted plane.
            float baseY = (ys[0] + ys[1] + ys[2] + ys[3]) * 0.25f;
            float minClear = 0f;
            for (int i = 0; i < along.Length; i++)
            {
                // This is the distance by which a sample rises above the plane through the corner
                // average. In that example, baseY is 0.5 and a centre at 0.7 sticks up 0.2, so
                // _landY becomes 0.7.
                float clear = ys[i] - (baseY + slopeF * along[i] + slopeR * side[i]);
                minClear = Mathf.Max(minClear, clear);
            }
            // Raise the landing height by the worst point, so no part of the gear sinks into a crest.
            _landY = baseY + minClear;

            // The surface normal for the two slopes; Pose turns world up onto it to tip the landed
            // model.
            _landN = (Vector3.up - fwd * slopeF - right * slopeR).normalized;
        }

        // How nearly the skid is resting: 0 = hovering, 1 = firmly down.
        private static float Settled()
        {
            if ((_phase == Phase.Waiting || (_phase == Phase.Departing && _phaseT < 0f)) && !_hoverLz) return 1f;
            if (_phase == Phase.Landing || _phase == Phase.Descend || _phase == Phase.Takeoff
                || (_phase == Phase.Departing && _phaseT < 8f))
            {
                return 1f - Mathf.Clamp01((_pos.y - (_landY + _bottom)) / 6f);
            }
            return 0f;
        }

        // True when nothing solid, apart from the player's rig or light loose props, is where
        // the helicopter would sit.
        private static bool Clear(Vector3 ground)
        {
            bool heavy = UseChinook && AssetLoader.HasFile("CH47Body.obj");
            Collider[] hits = Physics.OverlapSphere(ground + Vector3.up * (heavy ? 9f : 5f),
                heavy ? 7.5f : 4.2f, -1, QueryTriggerInteraction.Ignore);
            if (hits == null) return true;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null) continue;
                Rigidbody rb = col.attachedRigidbody;
                // Non-kinematic bodies under 60 mass are ignored. Static colliders, kinematic
                // bodies and heavy bodies block unless their root object's name contains one of
                // the rig names.
                if (rb != null && !rb.isKinematic && rb.mass < 60f) continue; // something loose: fine
                string rootName = col.transform.root.name;
                if (rootName.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) < 0
                    && rootName.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        // ============================================================
        // Building the model: the Chinook when we have it, else the UH-60
        // ============================================================
        private static bool Build()
        {
            _chinook = UseChinook && BuildChinook();
            if (!_chinook)
            {
                Transform mainRotor;
                Transform tailRotor;
                Mesh body;
                _go = MilitaryCounterAttack.BuildHeliModel(AircraftKind.UH60, out mainRotor, out tailRotor, out body);
                if (_go == null) return false;
                _t = _go.transform;
                _rotor = mainRotor;
                _tail = tailRotor;

                Bounds b = body.bounds;
                // Body bounds, turned by the model's yaw offset so the gear and cabin offsets are in the final frame.
                Quaternion meshFix = Quaternion.Euler(0f, MilitaryCounterAttack.UH60YawOffset, 0f);
                Vector3 mn = meshFix * b.min;
                Vector3 mx = meshFix * b.max;
                float lowest = Mathf.Min(mn.y, mx.y);
                float height = Mathf.Abs(mx.y - mn.y);
                float centreZ = (mn.z + mx.z) * 0.5f;
                float length = Mathf.Abs(mx.z - mn.z);
                float halfWidth = Mathf.Abs(mx.x - mn.x) * 0.5f;

                // Negating the lowest point puts the pivot that far above the skids.
                _bottom = -lowest;
                // The cabin point sits on the left side (negative x), at most 0.8 in, one fifth of
                // the way up the body and slightly forward of centre; boarding uses the same
                // point.
                _cabinLocal = new Vector3(-Mathf.Min(0.8f, halfWidth * 0.35f), lowest + height * 0.2f,
                    centreZ + length * 0.05f);
                _boardLocal = _cabinLocal;
                _engineLocal = new Vector3(0f, 1.5f, -1.5f);
                // The wreck pivot sits at 60 percent of the skid depth when the model lies on its
                // side.
                _wreckLift = _bottom * 0.6f;
            }

            _rotorSrc = _go.AddComponent<AudioSource>();
            if (_rotorSrc != null)
            {
                _rotorSrc.clip = AssetLoader.GetClip("rotor");
                _rotorSrc.loop = true;
                _rotorSrc.spatialBlend = 1f;
                _rotorSrc.minDistance = 25f;
                _rotorSrc.maxDistance = 1500f;
                _rotorSrc.volume = 1f;
                // Without a clip the source is still attached, and it stays silent.
                if (_rotorSrc.clip != null) _rotorSrc.Play();
            }

            return true;
        }

        // ============================================================
        // Chinook: the body plus two tandem rotors, each a child part at its own pivot.
        // ============================================================
        private static Transform ChinookPart(string name, Mesh mesh, Vector3 localPos, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, new Color(0.30f, 0.33f, 0.24f), "CH47", false);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Finds the first "key": number pair anywhere in the text with a regular expression, so
        /// nesting and structure are ignored. It returns the fallback when the key is missing or
        /// the number does not parse; for example, "rampClosedDeg": 30.5 gives 30.5.
        /// </summary>
        private static float JsonNum(string txt, string key, float fallback)
        {
            var m = Regex.Match(txt, "\"" + key + "\"\\s*:\\s*(-?[\\d.eE+-]+)");
            float v;
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>
        /// A smoothstep curve: 0.5 maps to 0.5 and 0.25 maps to 0.15625, starting and ending at
        /// zero speed.
        /// </summary>
        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Move the ramp toward open or closed over RampSeconds.
        private static void UpdateRamp(float dt)
        {
            if (!HasRamp) return;
            float before = _rampOpen;
            _rampOpen = Mathf.MoveTowards(_rampOpen, _rampWant ? 1f : 0f, dt / Mathf.Max(0.5f, RampSeconds));
            if (_rampOpen != before) PoseRamp();
        }

        // Each ramp surface turns about its own hinge by its own angle.
        private static void PoseRamp()
        {
            if (_ramp == null) return;
            // Staged opening: the door swings first, then the ramp lowers, and the planks
            // fold out last.
            float t = _rampOpen; // 0 closed, 1 open
            float doorT = Ease(Mathf.InverseLerp(0f, 0.30f, t));
            float rampT = Ease(Mathf.InverseLerp(0.20f, 0.85f, t));
            float plankT = Ease(Mathf.InverseLerp(0.75f, 1.00f, t));
            _ramp.localRotation = Quaternion.Euler(_rampClosedDeg * (1f - rampT), 0f, 0f);
            if (_planks != null) _planks.localRotation = Quaternion.Euler(_plankClosedDeg * (1f - plankT), 0f, 0f);
            if (_rampDoor != null) _rampDoor.localRotation = Quaternion.Euler(_doorOpenDeg * doorT, 0f, 0f);
        }

        /// <summary>
        /// Matches "key": [x, y, z]. Unlike JsonNum it uses float.Parse, so a malformed number
        /// throws; BuildChinook catches this, keeps the values read so far and leaves the rest at
        /// their defaults.
        /// </summary>
        private static Vector3 JsonVec(string txt, string key, Vector3 fallback)
        {
            var m = Regex.Match(txt, "\"" + key + "\"\\s*:\\s*\\[\\s*(-?[\\d.eE+-]+)\\s*,\\s*(-?[\\d.eE+-]+)\\s*,\\s*(-?[\\d.eE+-]+)\\s*\\]");
            return m.Success ? new Vector3(
                float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)) : fallback;
        }

        /// <summary>
        /// Requires the body and both rotor meshes; the ramp, planks and door are optional. Any
        /// exception destroys the partly built object, clears the references and returns false, so
        /// Build uses the other model.
        /// </summary>
        private static bool BuildChinook()
        {
            try
            {
                if (!AssetLoader.HasFile("CH47Body.obj") || !AssetLoader.HasFile("CH47RotorFront.obj")
                    || !AssetLoader.HasFile("CH47RotorRear.obj")) return false;
                Mesh body = AssetLoader.LoadObjScaled("CH47Body.obj", 1f);
                Mesh front = AssetLoader.LoadObjScaled("CH47RotorFront.obj", 1f);
                Mesh rear = AssetLoader.LoadObjScaled("CH47RotorRear.obj", 1f);
                if (body == null || front == null || rear == null) return false;

                // Fallback pivots, overridden from CH47_layout.json when it exists.
                // rampFoot is where the lowered tailgate meets the ground behind the heli.
                Vector3 rotorFrontPos = new Vector3(-0.016f, 4.56f, 5.876f);
                Vector3 rotorRearPos = new Vector3(0.009f, 5.612f, -5.876f);
                Vector3 rampFootPos = new Vector3(0f, 0.15f, -7.6f);
                Vector3 rampRidePos = new Vector3(0f, 0.62f, -5.4f);
                Vector3 enginePos = new Vector3(0f, 4.2f, -5.5f);
                Vector3 rampHinge = new Vector3(0f, 0.88f, -3.9f);
                Vector3 plankHinge = new Vector3(0f, -0.51f, -2.59f);
                Vector3 doorHinge = new Vector3(0f, 2.4315f, -7.5868f);
                try
                {
                    // Without a layout file every default above stays in effect.
                    string layoutPath = AssetLoader.FindAnywhere("CH47_layout.json");
                    if (layoutPath != null)
                    {
                        string txt = File.ReadAllText(layoutPath);
                        rotorFrontPos = JsonVec(txt, "rotorFront", rotorFrontPos);
                        rotorRearPos = JsonVec(txt, "rotorRear", rotorRearPos);
                        rampFootPos = JsonVec(txt, "rampFoot", rampFootPos);
                        rampRidePos = JsonVec(txt, "rampRide", rampRidePos);
                        enginePos = JsonVec(txt, "engine", enginePos);
                        rampHinge = JsonVec(txt, "rampHinge", rampHinge);
                        plankHinge = JsonVec(txt, "plankHinge", plankHinge);
                        doorHinge = JsonVec(txt, "doorHinge", doorHinge);
                        _rampClosedDeg = JsonNum(txt, "rampClosedDeg", _rampClosedDeg);
                        _plankClosedDeg = JsonNum(txt, "plankClosedDeg", _plankClosedDeg);
                        _doorOpenDeg = JsonNum(txt, "doorOpenDeg", _doorOpenDeg);
                    }
                }
                catch (Exception e) { MelonLogger.Warning("[Support] CH47_layout.json: " + e.Message); }

                _go = new GameObject("Support_CH47");
                _t = _go.transform;
                ChinookPart("Body", body, Vector3.zero, _t);
                _rotor = ChinookPart("RotorFront", front, rotorFrontPos, _t);
                _tail = ChinookPart("RotorRear", rear, rotorRearPos, _t);

                // The ramp is three parts on their own hinges: the ramp itself, its planks
                // (hung on the ramp) and the door (hung on the body).
                _ramp = null; _planks = null; _rampDoor = null;
                var rampMesh = AssetLoader.HasFile("CH47Ramp.obj") ? AssetLoader.LoadObjScaled("CH47Ramp.obj", 1f) : null;
                if (rampMesh != null)
                {
                    _ramp = ChinookPart("Ramp", rampMesh, rampHinge, _t);
                    var planksMesh = AssetLoader.HasFile("CH47RampPlanks.obj") ? AssetLoader.LoadObjScaled("CH47RampPlanks.obj", 1f) : null;
                    if (planksMesh != null)
                    {
                        // The planks hang on the ramp, so they turn with it and add their own
                        // angle on top.
                        _planks = ChinookPart("RampPlanks", planksMesh, plankHinge, _ramp);
                    }
                    var doorMesh = AssetLoader.HasFile("CH47RampDoor.obj") ? AssetLoader.LoadObjScaled("CH47RampDoor.obj", 1f) : null;
                    if (doorMesh != null)
                    {
                        _rampDoor = ChinookPart("RampDoor", doorMesh, doorHinge, _t);
                    }
                }
                _rampOpen = 0f;
                _rampWant = false;
                _doorMsgShown = false;
                // Shows the closed pose before the first frame.
                PoseRamp();

                // Read from the unrotated body bounds, unlike the other model, whose bounds are
                // first turned by its yaw offset.
                _bottom = -body.bounds.min.y;
                _cabinLocal = rampRidePos;
                // The player boards at the ramp's foot, behind the body, but rides at _cabinLocal
                // on the ramp.
                _boardLocal = rampFootPos;          // board at the base of the ramp
                _engineLocal = enginePos;
                // Adds the half width because the wreck settles rolled 70 degrees onto its side.
                _wreckLift = _bottom + body.bounds.extents.x;

                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Support] Chinook model failed, using the Black Hawk: " + e.Message);
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null; _t = null; _rotor = null; _tail = null;
                return false;
            }
        }

        // Heavy CH47 objs are loaded+converted ahead of time so the first call doesn't stall.
        public static void PrewarmModels()
        {
            string[] files = {
                "CH47Body.obj", "CH47RotorFront.obj", "CH47RotorRear.obj",
                "CH47Ramp.obj", "CH47RampPlanks.obj", "CH47RampDoor.obj",
            };
            if (!AssetLoader.HasFile(files[0])) return;
            for (int i = 0; i < files.Length; i++) AssetLoader.PrefetchObj(files[i], false);
            for (int i = 0; i < files.Length; i++)
            {
                if (!AssetLoader.HasFile(files[i])) continue;
                Mesh m = AssetLoader.LoadObjScaled(files[i], 1f);
                if (m != null)
                    AssetLoader.GetMaterialsFor(m, new Color(0.30f, 0.33f, 0.24f), "CH47", false);
                AssetLoader.PumpWarmup(false);
            }
        }

        // ============================================================
        // Update
        // ============================================================
        public static void Tick(float dt)
        {
            if (_phase == Phase.None) return;
            try
            {
                if (_go == null && _phase != Phase.Exploded)
                {
                    // The model is already gone here, so only the rig and the phase are reset.
                    Release(false);
                    _phase = Phase.None;
                    return;
                }

                _phaseT += dt;

                switch (_phase)
                {
                    case Phase.Inbound: Inbound(dt); break;
                    case Phase.Landing: Landing(dt); break;
                    case Phase.Waiting: Waiting(dt); break;
                    case Phase.Takeoff: Takeoff(dt); break;
                    case Phase.Orbit: Orbit(dt); break;
                    case Phase.Return: ReturnToLz(dt); break;
                    case Phase.Descend: Descend(dt); break;
                    case Phase.Departing: Departing(dt); break;
                    case Phase.Crashing: Crashing(dt); break;
                    case Phase.Wreck: Wreck(dt); break;
                    case Phase.Exploded:
                        if (_phaseT > 6f) Clear();
                        return;
                }

                if (_go == null) return;

                UpdateRamp(dt);

                if (_aboard) CheckJump();

                // Measure how fast we are moving, for carrying the rig and for the hand-off.
                _holdVel = dt > 0.0001f
                    ? Vector3.Lerp(_holdVel, (_pos - _lastPos) / dt, 1f - Mathf.Exp(-12f * dt))
                    : _holdVel;
                _lastPos = _pos;
                // FixedTick measures how old the pose is from this stamp.
                _holdTime = Time.time;
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // Hold the player's rig in the cabin every physics step, driving its position and velocity.
        public static void FixedTick(float fdt)
        {
            if (!_aboard || _t == null) return;
            try
            {
                float age = Mathf.Clamp(Time.time - _holdTime, 0f, 0.05f);
                Vector3 want = _t.TransformPoint(_cabinLocal) + _holdVel * age;
                float error;
                if (!UberpodCage.DriveRig(want, _holdVel, 9f, out error)) { Release(false); return; }
                if (error > 25f) Release(false); // way off: something grabbed or moved us
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // ---------------- phases ----------------

        private static void Inbound(float dt)
        {
            // Aim above the LZ and let the final approach land it.
            Vector3 goal = _lz + Vector3.up * 35f;
            Vector3 to = goal - _pos;
            float hDist = new Vector2(to.x, to.z).magnitude;

            // Slow down as we get close, so we arrive bleeding speed.
            float cruise = Mathf.Lerp(4f, CruiseSpeed, Mathf.InverseLerp(20f, 220f, hDist));
            FlyToward(goal, cruise, 14f, dt, true);

            // A clearance of 25 keeps the long approach from clipping terrain between spawn and
            // zone.
            KeepAboveGround(25f, dt);

            if (hDist < 12f)
            {
                _phase = Phase.Landing;
                _phaseT = 0f;
                // Sampled under the current heading, which Landing never changes.
                PlanTouchdown();
            }
            Pose(dt);
        }

        /// <summary>
        /// Pulls horizontally at 0.8 per unit of offset, capped at 6, while the sink rate scales
        /// from 0.6 at the ground up to 6 at 25 units high; for example, 12.5 units above the
        /// target gives 3.3. Touchdown snaps onto the target within 0.05.
        /// </summary>
        private static void Landing(float dt)
        {
            // Slow the descent as we near the ground, and match horizontal position.
            // Descend to the planned gear height, not a flat _lz.y on an uneven LZ.
            float targetY = _landY + _bottom + (_hoverLz ? 2.5f : 0f);
            Vector3 target = new Vector3(_lz.x, targetY, _lz.z);
            float descend = _pos.y - targetY;
            float downRate = Mathf.Lerp(0.6f, 6f, Mathf.Clamp01(descend / 25f));
            Vector3 toCenter = new Vector3(target.x - _pos.x, 0f, target.z - _pos.z);
            Vector3 want = Vector3.ClampMagnitude(toCenter * 0.8f, 6f) + Vector3.down * downRate;
            _vel = Vector3.MoveTowards(_vel, want, 8f * dt);
            _pos += _vel * dt;

            if (_pos.y <= targetY + 0.05f)
            {
                _pos.y = targetY;
                _vel = Vector3.zero;
                _phase = Phase.Waiting;
                _phaseT = 0f;
                BattleFX.DustRing(_lz, 16f);
                // With a ramp, the boarding message waits until the ramp is fully open, and
                // Waiting shows it.
                if (HasRamp) _rampWant = true; else
                UberpodCage.Notify("YOUR RIDE IS HERE", BoardHint);
            }

            // Below 12 units a dust ring appears on about three frames in ten.
            if (descend < 12f && UnityEngine.Random.value < 0.3f)
            {
                BattleFX.DustRing(_lz, 10f);
            }
            Pose(dt);
        }

        /// <summary>
        /// Boarding needs the ramp fully open, feet within BoardDistance horizontally and 4 units
        /// vertically of the boarding point, and the rig not held. With 4.5 the squared limit is
        /// 20.25, so feet 3 right and 3 behind (18) board.
        /// </summary>
        private static void Waiting(float dt)
        {
            if (HasRamp)
            {
                _rampWant = true;
                if (RampIsOpen && !_doorMsgShown) { _doorMsgShown = true;
                    UberpodCage.Notify("THE DOOR IS OPEN", "Get in!");
                    MelonLogger.Msg("[Support] The Chinook's back door is open."); }
            }
            if (_hoverLz)
            {
                float gear = _landY + _bottom + 2.5f;
                // Over a hover zone the helicopter hangs 2.5 above gear height and drifts 0.3 up
                // and down.
                _pos.y = gear + Mathf.Sin(Time.time * 1.3f) * 0.3f;
            }
            Pose(dt);

            Vector3 feet;
            if (!UberpodCage.TryGetFeet(out feet)) return;

            Vector3 door = _t.TransformPoint(_boardLocal);
            float dx = feet.x - door.x;
            float dz = feet.z - door.z;
            if (RampIsOpen && dx * dx + dz * dz < BoardDistance * BoardDistance
                && Mathf.Abs(feet.y - door.y) < 4f && !UberpodCage.IsHeld)
            {
                _aboard = true;
                _aboardT = Time.time;
                _phase = Phase.Takeoff;
                _phaseT = 0f;
                ExplosionVFX.PulseControllers(0.5f, 0.3f);
                UberpodCage.Notify("HOLD ON", "Press A to jump out. CALL SUPPORT again to land.");
                MelonLogger.Msg("[Support] You are aboard. Lifting off.");
                return;
            }

            // Leaves with _phaseT at 0, so there is no four-second ground pause as there is after
            // Descend.
            if (_phaseT > WaitSeconds)
            {
                _phase = Phase.Departing;
                _phaseT = 0f;
                UberpodCage.Notify("SUPPORT", "The helicopter could not wait any longer.");
            }
        }

        /// <summary>
        /// Forces a new target search every frame. For the first 2.5 seconds it climbs straight up
        /// at up to 6 units per second without turning; after that it flies toward the orbit circle
        /// at up to 30 and faces its motion. It switches to Orbit once within 6 of the orbit height
        /// and past 4 seconds.
        /// </summary>
        private static void Takeoff(float dt)
        {
            PickOrbitTarget(true);
            float alt = OrbitAltitude();
            Vector3 goal = new Vector3(_pos.x, alt, _pos.z);

            if (_phaseT > 2.5f && _orbitTarget != null)
            {
                Vector3 c = _orbitTarget.GroundPosition;
                goal = new Vector3(c.x + Mathf.Cos(_orbitAng) * OrbitRadius, alt,
                    c.z + Mathf.Sin(_orbitAng) * OrbitRadius);
            }

            FlyToward(goal, _phaseT < 2.5f ? 6f : 30f, 6f, dt, _phaseT > 2.5f);

            if (_phaseT < 1.5f) BattleFX.DustRing(_lz, 12f);

            if (_pos.y > alt - 6f && _phaseT > 4f)
            {
                _phase = Phase.Orbit;
                _phaseT = 0f;
            }
            Pose(dt);
        }

        /// <summary>
        /// The goal is always the point 0.35 radians, about 20 degrees, ahead of the current
        /// bearing. At bearing 0 and radius 135, that is about (127, 46) from the centre, so
        /// FlyToward chases a point that keeps sliding round the circle. With no target, the circle
        /// is centred on the zone.
        /// </summary>
        private static void Orbit(float dt)
        {
            _rideT += dt;
            PickOrbitTarget(false);

            Vector3 c = _orbitTarget != null ? _orbitTarget.GroundPosition : _lz;
            if (_orbitTarget == null) _noTargetT += dt; else _noTargetT = 0f;

            float alt = OrbitAltitude();

            Vector3 from = new Vector3(_pos.x - c.x, 0f, _pos.z - c.z);
            _orbitAng = (from.sqrMagnitude > 1f ? Mathf.Atan2(from.z, from.x) : _orbitAng) + 0.35f;
            Vector3 goal = new Vector3(c.x + Mathf.Cos(_orbitAng) * OrbitRadius, alt,
                c.z + Mathf.Sin(_orbitAng) * OrbitRadius);

            // The Black Hawk faces along its flight path; the Chinook keeps its nose pointing
            // away from the Tripod, so its open ramp faces it.
            FlyToward(goal, OrbitSpeed, 7f, dt, !_chinook);
            if (_chinook)
            {
                Vector3 away = new Vector3(_pos.x - c.x, 0f, _pos.z - c.z);
                if (away.sqrMagnitude > 1f)
                {
                    // Points the nose straight away from the orbit centre, turning at 35 degrees
                    // per second.
                    _yaw = Mathf.MoveTowardsAngle(_yaw,
                        Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, 35f * dt);
                }
            }
            KeepAboveGround(20f, dt);
            Pose(dt);

            // Whichever limit is met first ends the ride, and the message names the cause.
            if (_rideT > RideSeconds || _noTargetT > 15f)
            {
                _phase = Phase.Return;
                _phaseT = 0f;
                UberpodCage.Notify("SUPPORT", _noTargetT > 15f ? "No Tripods left. Taking you back." : "Low on fuel. Taking you back.");
            }
        }

        /// <summary>
        /// The same approach as Inbound, but slower: up to 80 percent of cruise, falling to 5 at 20
        /// units out. Within 12 units it plans a touchdown for the current heading and descends.
        /// </summary>
        private static void ReturnToLz(float dt)
        {
            Vector3 goal = _lz + Vector3.up * 35f;
            float hDist = new Vector2(goal.x - _pos.x, goal.z - _pos.z).magnitude;
            FlyToward(goal, Mathf.Lerp(5f, CruiseSpeed * 0.8f, Mathf.InverseLerp(20f, 200f, hDist)), 10f, dt, true);
            KeepAboveGround(25f, dt);

            if (hDist < 12f)
            {
                _phase = Phase.Descend;
                _phaseT = 0f;
                PlanTouchdown();
            }
            Pose(dt);
        }

        /// <summary>
        /// Unlike Landing there is no horizontal pull, so leftover horizontal velocity just decays
        /// toward zero. On touchdown the rig is let go with the hold velocity, and Departing starts
        /// four seconds in the past.
        /// </summary>
        private static void Descend(float dt)
        {
            float targetY = _landY + _bottom + (_hoverLz ? 2.5f : 0f);
            float descend = _pos.y - targetY;
            float downRate = Mathf.Lerp(0.6f, 6f, Mathf.Clamp01(descend / 25f));
            _vel = Vector3.MoveTowards(_vel, Vector3.down * downRate, 8f * dt);
            _pos += _vel * dt;

            if (_pos.y <= targetY + 0.05f)
            {
                _pos.y = targetY;
                _vel = Vector3.zero;
                Release(false);
                UberpodCage.Notify("SUPPORT", "Landed. Out you get.");
                _phase = Phase.Departing;
                _phaseT = -4f;
            }
            Pose(dt);
        }

        /// <summary>
        /// Once the grace time is over, it closes the ramp when nobody is aboard and flies away
        /// from the player's head. The goal is recomputed from the current position every frame, so
        /// it never arrives, and the helicopter is cleared 18 seconds after the grace time.
        /// </summary>
        private static void Departing(float dt)
        {
            // Sit on the ground for the first few seconds after landing.
            if (_phaseT < 0f) { Pose(dt); return; }
            if (!_aboard) _rampWant = false;
            Vector3 head;
            Vector3 away = ExplosionVFX.TryGetPlayerHead(out head)
                ? new Vector3(_pos.x - head.x, 0f, _pos.z - head.z) : Vector3.forward;
            if (away.sqrMagnitude < 1f) away = Vector3.forward;
            away.Normalize();

            // Heads 300 out and 60 up from wherever it is, at up to 55 units per second.
            FlyToward(_pos + away * 300f + Vector3.up * 60f, 55f, 10f, dt, true);
            Pose(dt);

            if (_phaseT > 18f) Clear();
        }

        // ============================================================
        // Heat-ray: the aim point is snapped onto us, then OnHeatRayHit is called.
        // ============================================================
        // Called from HeatRayBeam: snap an aim point right onto us.
        public static bool SnapBeam(ref Vector3 aim)
        {
            if (!_aboard || !Airborne || _t == null) return false;
            float dx = aim.x - _pos.x;
            float dz = aim.z - _pos.z;
            if (dx * dx + dz * dz > BeamHitRadius * BeamHitRadius) return false;
            aim = _pos + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-0.5f, 1f),
                UnityEngine.Random.Range(-1.5f, 1.5f));
            return true;
        }

        /// <summary>
        /// Starts the crash from any ride phase, whether or not the player is aboard. Spin and the
        /// pending air explosion are reset, and the aboard state is stored for the rescue request.
        /// </summary>
        public static void OnHeatRayHit()
        {
            if (!Airborne) return;
            _phase = Phase.Crashing;
            _phaseT = 0f;
            _spin = 0f;
            _explodeAt = -1f;
            _rescueWhenDown = _aboard;
            Radio.Say("radio_heli_down", 12f);
            ExplosionVFX.SpawnAt(_pos + Vector3.up * 1.5f, 5f);
            ExplosionVFX.PulseControllers(1f, 0.6f);
            UberpodCage.Notify("MAYDAY! MAYDAY!", "We're going down! Press A to jump out!");
            MelonLogger.Msg("[Support] The heat ray hit the " + HeliName + ". It is going down.");
        }

        /// <summary>
        /// Spin builds at 90 degrees per second squared to 230, which takes about 2.6 seconds. Fall
        /// speed is 4 + 7t, capped at 38 from about 4.9 seconds on. Horizontal drift shrinks by 2
        /// percent each frame. The transform is set directly here, not through Pose.
        /// </summary>
        private static void Crashing(float dt)
        {
            _spin = Mathf.MoveTowards(_spin, 230f, 90f * dt);
            _yaw += _spin * dt;

            // Lose power: drift forward and drop, faster and faster.
            Vector3 drift = new Vector3(_vel.x, 0f, _vel.z) * 0.98f;
            float fall = Mathf.Min(4f + _phaseT * 7f, 38f);
            _vel = new Vector3(drift.x, -fall, drift.z);
            _pos += _vel * dt;
            // The rotor winds down toward 500 degrees per second but keeps turning while the
            // aircraft falls.
            _rotorSpeed = Mathf.MoveTowards(_rotorSpeed, 500f, 150f * dt);

            _smokeT -= dt;
            if (_smokeT <= 0f)
            {
                _smokeT = 0.06f;
                Vector3 e = _t.TransformPoint(_engineLocal);
                BattleFX.BlackSmoke(e, 1.1f);
                BattleFX.MuzzleBlast(e, Vector3.up, 0.6f);
            }

            // A jump scheduled the air explosion, and that takes priority over reaching the
            // ground.
            if (_explodeAt > 0f && Time.time >= _explodeAt)
            {
                ExplodeInAir();
                return;
            }

            // Impact when we reach the ground or the water surface.
            Vector3 hitN;
            float ground = GroundAt(_pos, out hitN);
            float surf;
            // A water surface above the ground counts as the impact height, so the helicopter
            // crashes on the surface.
            if (FluidLabBridge.SurfaceAt(new Vector3(_pos.x, ground, _pos.z), 200f, out surf) && surf > ground)
                ground = surf;
            // Impact happens when the skid, which is _bottom below the pivot, reaches the ground
            // or water height.
            if (_pos.y - _bottom <= ground)
            {
                CrashIntoGround(new Vector3(_pos.x, ground, _pos.z));
                return;
            }

            // A wobble in both pitch and roll around a fixed nose-up and sideways tilt.
            float tilt = Mathf.Sin(_phaseT * 7f) * 8f;
            _t.position = _pos;
            _t.rotation = Quaternion.Euler(10f + tilt * 0.5f, _yaw, 14f + tilt);
            SpinRotors(dt);
        }

        /// <summary>
        /// Destroys the model at once; Tick keeps the Exploded phase for 6 seconds and then clears.
        /// A rescue follows only when the player was aboard at the time of the hit.
        /// </summary>
        private static void ExplodeInAir()
        {
            ExplosionVFX.SpawnAt(_pos, 14f);
            BattleFX.Explosion(_pos, 12f);
            for (int i = 0; i < 3; i++) BattleFX.BlackSmoke(_pos + UnityEngine.Random.insideUnitSphere * 4f, 3f);
            ExplosionVFX.ShakeFromDistance(_pos, 800f, 0.7f, 0.8f);

            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _t = null;
            _phase = Phase.Exploded;
            _phaseT = 0f;
            MelonLogger.Msg("[Support] The " + HeliName + " exploded in the air.");
            if (_rescueWhenDown)
            {
                _rescueWhenDown = false;
                RescueMission.RequestDelayed(5f, "the " + HeliName + " went down");
            }
        }

        /// <summary>
        /// Places the player (if still aboard) on the ground with damage and a 5-units-per-second
        /// push up and to a random side. It then lays the wreck on its side, starts two fires and
        /// silences the rotor. A rescue is requested if the player was aboard at impact or at the
        /// hit.
        /// </summary>
        private static void CrashIntoGround(Vector3 ground)
        {
            bool wasAboard = _aboard;

            ExplosionVFX.SpawnAt(ground + Vector3.up * 2f, 13f, ground.y);
            ExplosionVFX.ShakeFromDistance(ground, 900f, 1f, 1f);
            ExplosionVFX.PulseControllers(1f, 0.8f);

            if (wasAboard)
            {
                Release(false);
                TripodPlayerBridge.TryDamage(CrashDamageToPlayer);
                UberpodCage.SetRigVelocity(new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.6f,
                    UnityEngine.Random.Range(-1f, 1f)).normalized * 5f);
                UberpodCage.Notify("CRASH", "The helicopter is down. Get away from the fire!");
            }

            // Settle the wreck on its side where it hit.
            _pos = new Vector3(ground.x, ground.y + _wreckLift, ground.z);
            _t.position = _pos;
            _t.rotation = Quaternion.Euler(8f, _yaw, 70f);
            // The rotors are left at fixed, bent angles, since Wreck never spins them again.
            if (_rotor != null) _rotor.localRotation = Quaternion.Euler(12f, _rotorAng, 6f);
            if (_chinook && _tail != null) _tail.localRotation = Quaternion.Euler(-10f, -_rotorAng * 0.7f, -7f);

            MovieFX.StartFire(ground + Vector3.up * 0.5f, 110f, 2.6f);
            // The second fire is placed 5 units behind the pivot in the model's frame, in the
            // wreck's new pose.
            MovieFX.StartFire(_t.TransformPoint(new Vector3(0f, 0f, -5f)), 80f, 1.6f);
            if (_rotorSrc != null) _rotorSrc.Stop();

            _phase = Phase.Wreck;
            _phaseT = 0f;
            _wreckT = 0f;
            MelonLogger.Msg("[Support] The " + HeliName + " crashed" + (wasAboard ? " with you in it." : "."));
            if (wasAboard || _rescueWhenDown)
            {
                _rescueWhenDown = false;
                RescueMission.RequestDelayed(6f, "the " + HeliName + " went down");
            }
        }

        /// <summary>
        /// Puffs smoke every 0.35 seconds for the first 100 seconds and clears the wreck after 150
        /// seconds. The transform is no longer touched.
        /// </summary>
        private static void Wreck(float dt)
        {
            _wreckT += dt;
            _smokeT -= dt;
            if (_smokeT <= 0f && _wreckT < 100f)
            {
                _smokeT = 0.35f;
                BattleFX.BlackSmoke(_pos + Vector3.up * 2f + UnityEngine.Random.insideUnitSphere * 2f, 2f);
            }
            if (_wreckT > 150f) Clear();
        }

        // ============================================================
        // Boarding and jumping
        // ============================================================
        private static void CheckJump()
        {
            // The 1.5-second window also covers the press that may still be held when the player
            // boards.
            if (Time.time - _aboardT < 1.5f) return;   // don't catch the A press from the board
            bool pressed = false;
            // A failure while reading the controller counts as not pressed.
            try { pressed = JumpPressed(); } catch {}
            if (!pressed) return;

            Release(true);
            // Jumping from a falling aircraft schedules the air explosion 1.3 seconds later;
            // Crashing checks for it every frame.
            if (_phase == Phase.Crashing)
            {
                // The falling aircraft blows up in the air shortly after the jump.
                _explodeAt = Time.time + 1.3f;
                UberpodCage.Notify("JUMP!", "You jumped clear!");
                MelonLogger.Msg("[Support] You jumped out of the falling " + HeliName + ".");
            }
            else if (Airborne || _phase == Phase.Takeoff)
            {
                // After a jump during the ride, the empty helicopter leaves at once with no ground
                // pause.
                _phase = Phase.Departing;
                _phaseT = 0f;
                UberpodCage.Notify("JUMP!", "You jumped out. The helicopter is leaving.");
                MelonLogger.Msg("[Support] You jumped out of the " + HeliName + ".");
            }
        }

        private static bool JumpPressed()
        {
            BaseController ctrl = BoneLib.Player.RightController;
            return ctrl != null && ctrl.GetAButtonDown();
        }

        /// <summary>
        /// Does nothing when the player is not aboard, so Clear and the landing and crash paths can
        /// call it without checking. The rig gets the helicopter's smoothed velocity; a jump adds 3
        /// units per second out of the ramp (backward) or the door (left) and 1.5 up.
        /// </summary>
        private static void Release(bool jumped)
        {
            if (!_aboard) return;
            _aboard = false;

            Vector3 v = _holdVel;
            if (jumped && _t != null)
            {
                Vector3 outward = (_chinook ? -_t.forward : -_t.right) * 3f + Vector3.up * 1.5f;
                v += outward;
            }
            UberpodCage.SetRigVelocity(v);
        }

        // ============================================================
        // Flight helpers
        // ============================================================
        private static void FlyToward(Vector3 goal, float maxSpeed, float accel, float dt, bool faceVelocity)
        {
            // The wanted velocity is 0.9 of the offset, capped at maxSpeed: a goal 10 units away
            // asks for 9 even when 30 is allowed, so the helicopter eases in. The change per frame
            // is limited to accel * dt.
            Vector3 want = Vector3.ClampMagnitude((goal - _pos) * 0.9f, maxSpeed);
            _vel = Vector3.MoveTowards(_vel, want, accel * dt);
            _pos += _vel * dt;

            Vector3 flat = new Vector3(_vel.x, 0f, _vel.z);
            // Turns toward its horizontal motion at 50 degrees per second, but only above 2 units
            // per second, so hovering does not swing the nose around.
            if (faceVelocity && flat.sqrMagnitude > 4f)
            {
                float target = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, target, 50f * dt);
            }
        }

        /// <summary>
        /// Below the clearance it eases upward at a rate of 3 per second and cancels any sinking,
        /// leaving upward motion as it is.
        /// </summary>
        private static void KeepAboveGround(float clearance, float dt)
        {
            Vector3 n;
            float ground = GroundAt(_pos, out n);
            if (_pos.y < ground + clearance)
            {
                _pos.y = Mathf.Lerp(_pos.y, ground + clearance, 1f - Mathf.Exp(-3f * dt));
                if (_vel.y < 0f) _vel.y = 0f;
            }
        }

        /// <summary>
        /// Builds an in-flight attitude from velocity in the helicopter's own frame and a ground
        /// attitude from the landing normal, then blends them by how settled it is. At 48 units per
        /// second forward the pitch would be 14.4, clamped to 14.
        /// </summary>
        private static void Pose(float dt)
        {
            if (_t == null) return;

            Quaternion yawQ = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 local = Quaternion.Inverse(yawQ) * _vel;

            float pitch = Mathf.Clamp(local.z * 0.3f, -8f, 14f);   // nose down accelerating
            float roll = Mathf.Clamp(-local.x * 0.7f, -20f, 20f);  // bank into the turn

            // While orbiting, the tandem model banks gently and its pitch is eased toward -5
            // degrees, while the other model leans toward a 12-degree bank.
            if (_phase == Phase.Orbit)
            {
                if (_chinook)
                {
                    // Gentle roll, and the pitch eased toward -5 degrees.
                    roll = Mathf.Clamp(-local.x * 0.40f, -8f, 8f);
                    pitch = Mathf.Lerp(pitch, -5f, 0.6f);
                }
                else roll = Mathf.Lerp(roll, 12f, 0.6f);            // bank into the orbit
            }

            // Hover bob, faded out as the helicopter settles onto the ground.
            float settled = Settled();
            _bob += dt;
            // The 0.35-unit bob is scaled by 1 - settled, so it vanishes once the helicopter is
            // firmly down.
            Vector3 hover = new Vector3(0f, Mathf.Sin(_bob * 1.3f) * 0.35f * (1f - settled), 0f);
            _t.position = _pos + hover;

            Quaternion inFlight = Quaternion.Euler(pitch, _yaw, roll + Mathf.Sin(_bob * 0.9f) * 1.2f);

            // On the ground: the heading tipped to the landing surface's normal.
            Quaternion onGround = Quaternion.FromToRotation(Vector3.up, _landN) * yawQ;
            _t.rotation = settled >= 1f ? onGround : Quaternion.Slerp(inFlight, onGround, settled);

            SpinRotors(dt);
        }

        private static void SpinRotors(float dt)
        {
            // Accumulated without wrapping; Euler angles take any value.
            _rotorAng += _rotorSpeed * dt;

            // Chinook: two counter-rotating tandem rotors.
            if (_chinook)
            {
                if (_rotor != null) _rotor.localRotation = Quaternion.Euler(0f, -_rotorAng, 0f);
                if (_tail != null) _tail.localRotation = Quaternion.Euler(0f, _rotorAng, 0f);
                return;
            }
            if (_rotor != null) _rotor.localRotation = Quaternion.Euler(0f, _rotorAng, 0f);
            // The tail rotor turns about its x axis 2.3 times as fast as the main rotor, and stops
            // during the crash.
            if (_tail != null && _phase != Phase.Crashing)
            {
                _tail.localRotation = Quaternion.Euler(_rotorAng * 2.3f, 0f, 0f);
            }
        }

        /// <summary>
        /// Uses Time.deltaTime instead of the phase's dt. It keeps the current target unless
        /// forced, five seconds have passed, or the target is gone or dead. Choosing is by 3D
        /// distance from the helicopter to each living walker's ground position.
        /// </summary>
        private static void PickOrbitTarget(bool force)
        {
            _retargetT -= Time.deltaTime;
            if (!force && _retargetT > 0f && _orbitTarget != null && !_orbitTarget.IsDead) return;
            _retargetT = 5f;

            // Cover the Tripod nearest the helicopter.
            TripodController best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                float d = (t.GroundPosition - _pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = t; }
            }

            // The orbit bearing is reset only when the target changes, so the circle starts from
            // where the helicopter already is.
            if (best != _orbitTarget && best != null)
            {
                Vector3 from = new Vector3(_pos.x - best.GroundPosition.x, 0f, _pos.z - best.GroundPosition.z);
                _orbitAng = Mathf.Atan2(from.z, from.x);
            }
            _orbitTarget = best;
        }

        /// <summary>
        /// For example, ground 10 below the helicopter and a hood at 60 give max(50, 66) = 66.
        /// </summary>
        private static float OrbitAltitude()
        {
            Vector3 n;
            float alt = GroundAt(_pos, out n) + 40f;
            if (_orbitTarget != null && _orbitTarget.Parts != null && _orbitTarget.Parts.HoodPivot != null)
            {
                alt = Mathf.Max(alt, _orbitTarget.Parts.HoodPivot.position.y + OrbitAboveHood);
            }
            return alt;
        }

        /// <summary>
        /// Casts from 5 above p down 600 units; on a miss it returns the zone's height with an
        /// upward normal.
        /// </summary>
        private static float GroundAt(Vector3 p, out Vector3 normal)
        {
            normal = Vector3.up;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(p.x, p.y + 5f, p.z), Vector3.down, out hit, 600f,
                -1, QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                return hit.point.y;
            }
            return _lz.y;
        }

        // ============================================================
        // Teardown
        // ============================================================
        public static void Clear()
        {
            Release(false);
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _t = null; _rotor = null; _tail = null; _rotorSrc = null;
            _ramp = null; _planks = null; _rampDoor = null;
            _rampOpen = 0f; _rampWant = false; _doorMsgShown = false;
            _phase = Phase.None;
            _orbitTarget = null;
            _explodeAt = -1f;
        }

        public static string Status()
        {
            return "Support helicopter: " + _phase + (_aboard ? " (you are aboard)" : "");
        }

        /// <summary>
        /// The count never decays on success, so any five failures across calls trigger the
        /// removal, and the count then starts over.
        /// </summary>
        private static void Fail(Exception e)
        {
            _errors++;
            MelonLogger.Warning("[Support] " + e.Message);
            if (_errors >= 5)
            {
                MelonLogger.Warning("[Support] Too many errors: the helicopter is removed.");
                Clear();
                _errors = 0;
            }
        }

        private static int _errors;
    }
}
