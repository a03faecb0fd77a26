/*
 * The Uberpod's grab of the player. Tick looks for a hunting Uberpod close enough that sees the
 * player, then runs a two-phase hold: Lifting pulls the player along an arc from where he stood
 * into one of the walker's cages with the tractor beam drawn, and Caged keeps his feet on the cage
 * floor while the walker carries him around. FixedTick does the actual driving of the rig on the
 * physics step through DriveRig, which the support helicopter and the rescue flows also use to
 * hold the player. The cage opens through Release: shot open by the player (TryShootCage), by the
 * CageRescue Black Hawk, or when the captor dies. Notify is the shared on-screen notice every
 * system uses; it logs and, when BoneLib's notifier can be found, pops the notice up in the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    public static class UberpodCage
    {
        /// <summary>
        /// Menu toggle (Combat page). Off stops new grabs; a player already held stays held until
        /// released.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Flat distance from the walker's ground point to the player's feet within which it grabs.
        /// </summary>
        private const float GrabRange = 45f;
        /// <summary>Seconds the lift from the ground into the cage takes.</summary>
        private const float LiftSeconds = 3.2f;
        /// <summary>Damage the cage takes from the player's own shots before it bursts.</summary>
        private const float CageHealth = 200f;
        /// <summary>Seconds after a release before any Uberpod may grab again.</summary>
        private const float RegrabCooldown = 25f;

        private enum Phase { None, Lifting, Caged }

        private static Phase _phase;
        private static TripodController _captor;
        private static int _cage;
        /// <summary>Where the player's feet were when the lift began; the start of the arc.</summary>
        private static Vector3 _liftFrom;
        private static float _phaseT;
        private static float _cageDamage;
        /// <summary>Time.time before which no new grab starts.</summary>
        private static float _noGrabUntil;
        private static float _checkT;
        /// <summary>
        /// Feet target from the last frame, its velocity and its Time.time, so FixedTick hands
        /// the velocity to DriveRig and the hold does not lag behind a walking captor.
        /// </summary>
        private static Vector3 _lastTarget, _targetVel;
        private static float _targetStamp;
        private static bool _haveLastTarget;

        /// <summary>The walker whose cage holds (or is lifting) the player; null when free.</summary>
        public static TripodController HeldBy => _phase != Phase.None ? _captor : null;
        /// <summary>True while an Uberpod owns the player's pose: being lifted or caged.</summary>
        public static bool IsHeld => _phase != Phase.None;
        /// <summary>True once the player is inside the cage.</summary>
        public static bool IsCaged => _phase == Phase.Caged;

        // ------------------------------------------------------------------ ticks

        /// <summary>
        /// Frame tick: drops a hold whose captor is gone, draws the beam while lifting, turns a
        /// finished lift into a cage, and otherwise looks for a grab twice a second.
        /// </summary>
        public static void Tick(float dt)
        {
            try
            {
                if (_phase == Phase.None)
                {
                    _checkT -= dt;
                    if (_checkT > 0f) return;
                    _checkT = 0.5f;
                    TryStartGrab();
                    return;
                }
                _phaseT += dt;
                if (_captor == null || _captor.IsDead || !_captor.HasCages)
                {
                    Release("the Uberpod went down", true);
                    Notify("FREE!", "The Uberpod went down and the cage broke open.");
                    return;
                }
                if (_phase == Phase.Lifting)
                {
                    UpdateTarget(dt);
                    if (ExplosionVFX.TryGetPlayerHead(out Vector3 head)) _captor.SetPlayerTractor(true, head);
                    if (_phaseT >= LiftSeconds)
                    {
                        _captor.SetPlayerTractor(false, Vector3.zero);
                        _phase = Phase.Caged;
                        _phaseT = 0f;
                        if (_captor.CagePoints(_cage, out Vector3 floor, out _, out _, out _)) _captor.OnPlayerCaged(floor);
                        ExplosionVFX.PulseControllers(0.8f, 0.4f);
                        MelonLogger.Msg("[UberpodCage] The player is caged.");
                    }
                }
                else UpdateTarget(dt);
            }
            catch (Exception ex) { MelonLogger.Warning("[UberpodCage] " + ex.Message); }
        }

        /// <summary>
        /// Physics tick: drives the rig along the lift arc or onto the cage floor, led forward by
        /// the target's frame velocity for the time since Tick measured it (at most 0.05 s).
        /// Losing the rig (a respawn or teleport) lets go quietly.
        /// </summary>
        public static void FixedTick(float fdt)
        {
            if (_phase == Phase.None || _captor == null || !_haveLastTarget) return;
            float since = Mathf.Clamp(Time.time - _targetStamp, 0f, 0.05f);
            if (!DriveRig(_lastTarget + _targetVel * since, _targetVel, _phase == Phase.Lifting ? 8f : 12f, out float error) || error > 30f)
                Release("lost hold of the player (respawned or teleported)", false);
        }

        /// <summary>
        /// Where the feet should be now: on the lift arc (smoothstep through an apex 12 m above
        /// the midpoint, as the soldiers are lifted) or on the cage floor. Also measures the
        /// target's velocity over the frame for FixedTick.
        /// </summary>
        private static void UpdateTarget(float dt)
        {
            if (!_captor.CagePoints(_cage, out Vector3 floor, out _, out _, out _)) return;
            Vector3 target = floor;
            if (_phase == Phase.Lifting)
            {
                float k = Mathf.Clamp01(_phaseT / LiftSeconds);
                float ease = k * k * (3f - 2f * k);
                Vector3 apex = Vector3.Lerp(_liftFrom, floor, 0.5f) + Vector3.up * 12f;
                target = Vector3.Lerp(Vector3.Lerp(_liftFrom, apex, ease), Vector3.Lerp(apex, floor, ease), ease);
            }
            Vector3 vel = _haveLastTarget && dt > 0.0001f ? (target - _lastTarget) / dt : Vector3.zero;
            if (vel.sqrMagnitude > 40f * 40f) vel = vel.normalized * 40f;
            _targetVel = vel;
            _lastTarget = target;
            _targetStamp = Time.time;
            _haveLastTarget = true;
        }

        // ------------------------------------------------------------------ grab / release

        /// <summary>
        /// The first Uberpod that can grab, is within GrabRange and sees the player's head takes
        /// him into its nearer cage.
        /// </summary>
        private static void TryStartGrab()
        {
            if (!Enabled || Time.time < _noGrabUntil) return;
            if (SupportHeli.PlayerAboard || RescueMission.HoldingPlayer || InSeat()) return;
            List<TripodController> tripods = Main.ActiveTripods;
            if (tripods == null || tripods.Count == 0) return;
            if (!TryGetFeet(out Vector3 feet) || !ExplosionVFX.TryGetPlayerHead(out Vector3 head)) return;
            for (int i = 0; i < tripods.Count; i++)
            {
                TripodController tc = tripods[i];
                if (tc == null || !tc.IsUberpod || !tc.HasCages || !tc.CanGrabNow) continue;
                Vector3 g = tc.GroundPosition;
                float dx = feet.x - g.x, dz = feet.z - g.z;
                if (dx * dx + dz * dz > GrabRange * GrabRange) continue;
                if (!tc.CanSeePoint(head)) continue;
                int best = 0;
                float bestSq = float.MaxValue;
                for (int c = 0; c < tc.CageCount; c++)
                {
                    if (!tc.CagePoints(c, out _, out Vector3 centre, out _, out _)) continue;
                    float sq = (centre - feet).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = c; }
                }
                _captor = tc;
                _cage = best;
                _liftFrom = feet;
                _phase = Phase.Lifting;
                _phaseT = 0f;
                _cageDamage = 0f;
                _haveLastTarget = false;
                tc.SetPlayerTractor(true, head);
                ExplosionVFX.PulseControllers(1f, 0.6f);
                Notify("UBERPOD", "It's got you! Shoot the cage or call for help once you're in.");
                MelonLogger.Msg("[UberpodCage] An Uberpod grabbed the player.");
                return;
            }
        }

        /// <summary>
        /// Lets the player go. With burst the cage creaks open with sparks and he is tipped out
        /// of it; either way no Uberpod grabs again for RegrabCooldown seconds.
        /// </summary>
        public static void Release(string why, bool burst)
        {
            if (_phase == Phase.None) return;
            TripodController tc = _captor;
            int cage = _cage;
            _phase = Phase.None;
            _captor = null;
            _haveLastTarget = false;
            _noGrabUntil = Time.time + RegrabCooldown;
            try
            {
                if (tc != null)
                {
                    tc.SetPlayerTractor(false, Vector3.zero);
                    if (burst && tc.CagePoints(cage, out _, out Vector3 centre, out _, out Quaternion rot))
                    {
                        tc.OnCageBurst(centre);
                        // Out through the side of the cage away from the walker, with a little lift.
                        Vector3 side = rot * Vector3.right;
                        Vector3 away = new Vector3(centre.x - tc.GroundPosition.x, 0f, centre.z - tc.GroundPosition.z);
                        if (away.sqrMagnitude > 0.01f) side = away.normalized;
                        SetRigVelocity(side * 3f + Vector3.up * 1.5f);
                    }
                }
            }
            catch (Exception ex) { MelonLogger.Warning("[UberpodCage] Release: " + ex.Message); }
            MelonLogger.Msg("[UberpodCage] Released: " + why);
        }

        /// <summary>Drops every hold and timer without effects (scene change, stop-all).</summary>
        public static void Reset()
        {
            try { if (_captor != null) _captor.SetPlayerTractor(false, Vector3.zero); } catch { }
            _phase = Phase.None;
            _captor = null;
            _cage = 0;
            _phaseT = 0f;
            _cageDamage = 0f;
            _noGrabUntil = 0f;
            _checkT = 0f;
            _haveLastTarget = false;
        }

        // ------------------------------------------------------------------ queries

        /// <summary>Centre of the cage the player is in or being lifted to.</summary>
        public static bool TryGetCageCentre(out Vector3 centre)
        {
            centre = Vector3.zero;
            if (_phase == Phase.None || _captor == null) return false;
            return _captor.CagePoints(_cage, out _, out centre, out _, out _);
        }

        /// <summary>True when the point (a remote player's head) lies inside any live Uberpod cage.</summary>
        public static bool InAnyCage(Vector3 p)
        {
            List<TripodController> tripods = Main.ActiveTripods;
            if (tripods == null) return false;
            for (int i = 0; i < tripods.Count; i++)
            {
                TripodController tc = tripods[i];
                if (tc == null || tc.IsDead || !tc.IsUberpod || !tc.HasCages) continue;
                for (int c = 0; c < tc.CageCount; c++)
                {
                    if (!tc.CagePoints(c, out _, out Vector3 centre, out Vector3 half, out Quaternion rot)) continue;
                    Vector3 local = Quaternion.Inverse(rot) * (p - centre);
                    if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z) return true;
                }
            }
            return false;
        }

        private static Type _seatType;
        private static PropertyInfo _seatProp;
        private static FieldInfo _seatField;

        /// <summary>
        /// True when the game has the player sitting in a seat (a vehicle): the rig's activeSeat,
        /// read by reflection since not every build exposes it. Seated players are not grabbed.
        /// </summary>
        public static bool InSeat()
        {
            try
            {
                RigManager rm = BoneLib.Player.RigManager;
                if (rm == null) return false;
                Type t = rm.GetType();
                if (t != _seatType)
                {
                    // Looked up once per rig type, since DeckRide asks on every physics step.
                    const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    _seatType = t;
                    _seatProp = t.GetProperty("activeSeat", F);
                    _seatField = _seatProp == null ? t.GetField("activeSeat", F) : null;
                }
                object seat = _seatProp != null ? _seatProp.GetValue(rm, null)
                            : _seatField != null ? _seatField.GetValue(rm) : null;
                if (seat is UnityEngine.Object uo) return uo != null;
                return seat != null;
            }
            catch { return false; }
        }

        /// <summary>World position of the player's feet body; false when there is no rig.</summary>
        public static bool TryGetFeet(out Vector3 feet)
        {
            feet = Vector3.zero;
            try
            {
                RigManager rm = BoneLib.Player.RigManager;
                if (rm == null || rm.physicsRig == null || rm.physicsRig.rbFeet == null) return false;
                feet = rm.physicsRig.rbFeet.position;
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ rig driving

        private static Transform _rigCache;
        private static Rigidbody[] _rigBodies;

        /// <summary>Every body in the player's physics rig, cached per rig.</summary>
        private static Rigidbody[] RigBodies(out Rigidbody feetBody)
        {
            feetBody = null;
            RigManager rm = BoneLib.Player.RigManager;
            if (rm == null || rm.physicsRig == null || rm.physicsRig.rbFeet == null) return null;
            feetBody = rm.physicsRig.rbFeet;
            Transform pr = rm.physicsRig.transform;
            if (_rigCache != pr || _rigBodies == null)
            {
                _rigCache = pr;
                var l = new List<Rigidbody>();
                foreach (Rigidbody rb in pr.GetComponentsInChildren<Rigidbody>(true)) if (rb != null) l.Add(rb);
                _rigBodies = l.ToArray();
            }
            return _rigBodies;
        }

        /// <summary>Gives every moving body of the player's rig this velocity (a fling or a hand-off).</summary>
        public static void SetRigVelocity(Vector3 vel)
        {
            try
            {
                Rigidbody[] bodies = RigBodies(out _);
                if (bodies == null) return;
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody rb = bodies[i];
                    if (rb == null || rb.isKinematic) continue;
                    rb.velocity = vel;
                }
            }
            catch { }
        }

        /// <summary>
        /// One physics step of holding the player: every moving rig body gets the target's
        /// velocity plus a spring pull (rate spring per second, capped at 30 m/s) taking the feet
        /// to feetTarget. error is the feet's distance from the target in metres. False when
        /// there is no rig to drive.
        /// </summary>
        public static bool DriveRig(Vector3 feetTarget, Vector3 vel, float spring, out float error)
        {
            error = 0f;
            try
            {
                Rigidbody[] bodies = RigBodies(out Rigidbody feetBody);
                if (bodies == null || feetBody == null) return false;
                Vector3 off = feetTarget - feetBody.position;
                error = off.magnitude;
                Vector3 pull = off * spring;
                if (pull.sqrMagnitude > 30f * 30f) pull = pull.normalized * 30f;
                Vector3 v = vel + pull;
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody rb = bodies[i];
                    if (rb == null || rb.isKinematic) continue;
                    rb.velocity = v;
                }
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ shooting the cage

        /// <summary>
        /// A player shot against every live Uberpod cage (oriented boxes). A hit throws sparks and
        /// consumes the shot; hits on the cage holding the player add up, and at CageHealth the
        /// cage bursts and lets him go.
        /// </summary>
        public static bool TryShootCage(Vector3 origin, Vector3 dir, float damage)
        {
            List<TripodController> tripods = Main.ActiveTripods;
            if (tripods == null || dir.sqrMagnitude < 1e-6f) return false;
            dir.Normalize();
            float bestT = 300f;
            TripodController hitTc = null;
            int hitCage = -1;
            for (int i = 0; i < tripods.Count; i++)
            {
                TripodController tc = tripods[i];
                if (tc == null || tc.IsDead || !tc.IsUberpod || !tc.HasCages) continue;
                for (int c = 0; c < tc.CageCount; c++)
                {
                    if (!tc.CagePoints(c, out _, out Vector3 centre, out Vector3 half, out Quaternion rot)) continue;
                    Quaternion inv = Quaternion.Inverse(rot);
                    if (RayBox(inv * (origin - centre), inv * dir, half, out float t) && t < bestT)
                    { bestT = t; hitTc = tc; hitCage = c; }
                }
            }
            if (hitTc == null) return false;
            Vector3 at = origin + dir * bestT;
            try { BattleFX.Sparks(at, -dir, false, 8); } catch { }
            if (_phase != Phase.None && hitTc == _captor && hitCage == _cage)
            {
                _cageDamage += damage;
                if (_cageDamage >= CageHealth)
                {
                    Release("the player shot the cage open", true);
                    Notify("FREE!", "You shot your way out of the cage!");
                }
            }
            return true;
        }

        /// <summary>
        /// Slab test of a ray (box-local) against a centred box; t is the entry distance, or the
        /// exit distance when the ray starts inside (a shot from inside hits the bars).
        /// </summary>
        private static bool RayBox(Vector3 o, Vector3 d, Vector3 half, out float t)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            t = 0f;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z;
                float da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float ha = a == 0 ? half.x : a == 1 ? half.y : half.z;
                if (Mathf.Abs(da) < 1e-8f)
                {
                    if (oa < -ha || oa > ha) return false;
                    continue;
                }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tMin) tMin = t1;
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            t = tMin >= 0f ? tMin : tMax;
            return true;
        }

        // ------------------------------------------------------------------ notices

        private static string _lastNotice;
        private static float _lastNoticeAt = -10f;
        private static bool _notifierResolved;
        private static MethodInfo _send;
        private static Type _noteType;

        /// <summary>
        /// Shows a titled notice: always logged, and popped up through BoneLib's notifier when it
        /// is present. The same notice repeated within two seconds is dropped.
        /// </summary>
        public static void Notify(string title, string message)
        {
            string key = title + "|" + message;
            float now = Time.unscaledTime;
            if (key == _lastNotice && now - _lastNoticeAt < 2f) return;
            _lastNotice = key;
            _lastNoticeAt = now;
            MelonLogger.Msg("[" + title + "] " + message);
            try
            {
                if (!_notifierResolved) ResolveNotifier();
                if (_send == null) return;
                object note = Activator.CreateInstance(_noteType);
                SetMember(note, "Title", title);
                SetMember(note, "Message", message);
                SetMember(note, "ShowTitleOnPopup", true);
                SetMember(note, "PopupLength", 4f);
                _send.Invoke(null, new[] { note });
            }
            catch { _send = null; }
        }

        /// <summary>Finds BoneLib.Notifications.Notifier.Send(notification) once; null when absent.</summary>
        private static void ResolveNotifier()
        {
            _notifierResolved = true;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType("BoneLib.Notifications.Notifier", false);
                    if (t == null) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (m.Name != "Send" || m.GetParameters().Length != 1) continue;
                        Type pt = m.GetParameters()[0].ParameterType;
                        if (pt.GetConstructor(Type.EmptyTypes) == null) continue;
                        _send = m;
                        _noteType = pt;
                        return;
                    }
                }
            }
            catch { _send = null; }
        }

        /// <summary>
        /// Sets a field or property, converting through the member type's implicit operator when
        /// the value's own type does not fit (BoneLib wraps notice text in its own type).
        /// </summary>
        private static void SetMember(object o, string name, object value)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public;
            Type t = o.GetType();
            PropertyInfo p = t.GetProperty(name, F);
            FieldInfo f = p == null ? t.GetField(name, F) : null;
            Type mt = p != null ? p.PropertyType : f != null ? f.FieldType : null;
            if (mt == null) return;
            if (value != null && !mt.IsInstanceOfType(value))
            {
                MethodInfo conv = mt.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null, new[] { value.GetType() }, null);
                if (conv == null) return;
                value = conv.Invoke(null, new[] { value });
            }
            if (p != null && p.CanWrite) p.SetValue(o, value, null);
            else if (f != null) f.SetValue(o, value);
        }
    }
}
