/*
 * Runs a scripted helicopter rescue as a small state machine that Tick steps each frame. Call
 * checks that the player is caged, builds the helicopter model with rotor and gun audio, and
 * places it 650 units out on a random bearing. Tick then moves it through three phases: Inbound
 * flies to a hover station beside the cage; Firing holds there, draws tracers and sparks, then
 * releases the cage; Leaving flies on and climbs until a timer runs out. All state lives in static
 * fields shared by these steps, and Clear destroys the model and resets the phase to None, which
 * makes Tick return at once.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// A live Black Hawk shoots the cage open. The helicopter flies in from far off, hovers under control
    /// beside the cage, runs a minigun at it for a couple of seconds (tracers, muzzle sparks, rotor noise),
    /// the cage releases, and the aircraft keeps its bearing and flies off until it is cleared.
    /// You watch it happen.
    /// </summary>
    public static class CageRescue
    {
        /// <summary>
        /// Top speed for the inbound and outbound legs, and the speed the helicopter already has
        /// when it appears.
        /// </summary>
        public static float Speed = 50f;
        public static float FireSeconds = 2.6f;

        private enum Phase { None, Inbound, Firing, Leaving }
        private static Phase _phase = Phase.None;

        /// <summary>
        /// True from a successful Call until Clear, including the whole Leaving phase.
        /// </summary>
        public static bool Active => _phase != Phase.None;

        /// <summary>
        /// _phaseT counts seconds since the last phase change, and _yaw is the heading in degrees
        /// with 0 along +Z.
        /// </summary>
        private static float _phaseT, _yaw, _rotorAng, _bob;
        private static GameObject _go;
        private static Transform _t, _rotor, _tail;
        /// <summary>
        /// These are the simulated position and velocity; Pose copies them onto the model each
        /// tick, so the transform is never read back.
        /// </summary>
        private static Vector3 _pos, _vel;
        private static AudioSource _rotorSrc, _gunSrc;
        private static LineRenderer _tracer;
        private static Material _tracerMat;

        public static void Call()
        {
            try
            {
                if (!UberpodCage.IsCaged) { UberpodCage.Notify("RESCUE", "You're not in an Uberpod cage."); return; }
                // A call while inbound or firing is refused, but a call during Leaving falls
                // through to Clear, which removes the departing helicopter and starts a fresh run.
                if (_phase == Phase.Inbound || _phase == Phase.Firing)
                { UberpodCage.Notify("RESCUE", "The Black Hawk is already on its way."); return; }
                Clear();
                if (!UberpodCage.TryGetCageCentre(out Vector3 centre)) return;
                // The split model is tried first, and the other builder only if it returns null;
                // both give back the rotor and tail transforms that Pose spins.
                _go = MilitaryCounterAttack.BuildSplitModel(AircraftKind.UH60, out _rotor, out _tail);
                if (_go == null) _go = MilitaryCounterAttack.BuildHeliModel(AircraftKind.UH60, out _rotor, out _tail, out _);
                if (_go == null) { MelonLogger.Warning("[CageRescue] No UH-60 model."); return; }
                _t = _go.transform;
                Vector3 bearing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // Because velocity starts aimed back at the cage at full Speed, the helicopter is
                // already flying in on its first frame.
                _pos = centre + bearing * 650f + Vector3.up * 40f;
                _vel = -bearing * Speed;
                // Atan2(x, z) turns the inbound direction into a Unity yaw, so the nose faces the
                // cage from the start.
                _yaw = Mathf.Atan2(-bearing.x, -bearing.z) * Mathf.Rad2Deg;
                _rotorSrc = _go.AddComponent<AudioSource>();
                if (_rotorSrc != null)
                {
                    _rotorSrc.clip = AssetLoader.GetClip("rotor");
                    _rotorSrc.loop = true; _rotorSrc.spatialBlend = 1f; _rotorSrc.minDistance = 25f;
                    _rotorSrc.maxDistance = 900f; _rotorSrc.rolloffMode = AudioRolloffMode.Logarithmic; _rotorSrc.dopplerLevel = 0f;
                    if (_rotorSrc.clip != null) _rotorSrc.Play();
                }
                _gunSrc = _go.AddComponent<AudioSource>();
                if (_gunSrc != null)
                {
                    _gunSrc.spatialBlend = 1f; _gunSrc.minDistance = 20f; _gunSrc.maxDistance = 700f; _gunSrc.dopplerLevel = 0f;
                }
                // The phase is set only after the model and audio exist, and the catch below calls
                // Clear, so a failed setup leaves Tick idle.
                _phase = Phase.Inbound; _phaseT = 0f;
                Radio.Say("radio_rescue_heli", 5f);
                UberpodCage.Notify("RESCUE", "A Black Hawk is coming to shoot you out of the cage. Hold on!");
                MelonLogger.Msg("[CageRescue] Black Hawk inbound to shoot the cage open.");
            }
            catch (Exception ex) { MelonLogger.Warning("[CageRescue] " + ex.Message); Clear(); }
        }

        public static void Tick(float dt)
        {
            if (_phase == Phase.None) return;
            try
            {
                // Unity's null check also catches a destroyed model, and in that case the run is
                // dropped.
                if (_go == null) { Clear(); return; }
                _phaseT += dt;
                bool found = UberpodCage.TryGetCageCentre(out Vector3 cage);
                // A lost cage makes the helicopter leave, and the switch then takes the Leaving
                // branch, so the default position from the failed lookup is never used.
                if (!found && _phase != Phase.Leaving) SetLeaving();

                switch (_phase)
                {
                    case Phase.Inbound:
                        // The station stays on whatever horizontal side of the cage the helicopter
                        // is on, 32 units out and 4 up; an offset under 1 unit falls back to +Z so
                        // a zero vector is never normalised.
                        Vector3 offset = new Vector3(_pos.x - cage.x, 0f, _pos.z - cage.z);
                        if (offset.sqrMagnitude < 1f) offset = Vector3.forward;
                        Vector3 station = cage + offset.normalized * 32f + Vector3.up * 4f;
                        Fly(station, Speed, 13f, dt);
                        FaceToward(cage, dt, 70f);
                        // Firing begins only once the helicopter is within 6 units of the station
                        // and slower than 8, that is, settled into a hover.
                        if ((station - _pos).magnitude < 6f && _vel.magnitude < 8f)
                        { _phase = Phase.Firing; _phaseT = 0f; }
                        break;
                    case Phase.Firing:
                        Vector3 holdOffset = new Vector3(_pos.x - cage.x, 0f, _pos.z - cage.z);
                        if (holdOffset.sqrMagnitude < 1f) holdOffset = Vector3.forward;
                        // This is the same station as Inbound, but capped at speed 12 and
                        // acceleration 8 so it holds position gently while firing.
                        Fly(cage + holdOffset.normalized * 32f + Vector3.up * 4f, 12f, 8f, dt);
                        FaceToward(cage, dt, 90f);
                        Fire(cage);
                        // With FireSeconds at 2.6, the cage is released on the first tick after
                        // 2.6 s of firing.
                        if (_phaseT > FireSeconds)
                        {
                            UberpodCage.Release("the Black Hawk shot the cage open", true);
                            UberpodCage.Notify("FREE!", "The Black Hawk shot you out of the cage!");
                            MelonLogger.Msg("[CageRescue] The Black Hawk shot the cage open.");
                            SetLeaving();
                        }
                        break;
                    case Phase.Leaving:
                        Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                        // The goal is always 300 units ahead along the current heading and 50 up,
                        // so the helicopter keeps climbing away on the bearing it held while
                        // firing.
                        Fly(_pos + fwd * 300f + Vector3.up * 50f, Speed, 8f, dt);
                        Vector3 flat = new Vector3(_vel.x, 0f, _vel.z);
                        // The heading follows horizontal velocity at up to 40 degrees per second,
                        // but only above 3 units per second (9 squared), so a near-hover does not
                        // swing the nose.
                        if (flat.sqrMagnitude > 9f)
                            _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 40f * dt);
                        if (_phaseT > 20f) { Clear(); return; }
                        break;
                }
                Pose(dt);
            }
            catch (Exception ex) { MelonLogger.Warning("[CageRescue] " + ex.Message); Clear(); }
        }

        private static void SetLeaving()
        {
            _phase = Phase.Leaving; _phaseT = 0f;
            if (_tracer != null) _tracer.enabled = false;
            if (_gunSrc != null) _gunSrc.Stop();
        }

        private static void Fire(Vector3 cage)
        {
            // The material is built once and survives Clear, while the line renderer is a child of
            // the model and so is rebuilt for each run.
            if (_tracerMat == null)
            {
                _tracerMat = AssetLoader.CreateSafeMaterial(null, new Color(1f, 0.8f, 0.45f), "CageRescue_Tracer");
                if (_tracerMat != null) { _tracerMat.renderQueue = 3008; AssetLoader.Persist(_tracerMat); }
            }
            if (_tracer == null)
            {
                GameObject go = new GameObject("Tracer");
                go.transform.SetParent(_t, false);
                _tracer = go.AddComponent<LineRenderer>();
                if (_tracer != null)
                {
                    _tracer.positionCount = 2; _tracer.useWorldSpace = true;
                    _tracer.startWidth = 0.12f; _tracer.endWidth = 0.05f;
                    _tracer.sharedMaterial = _tracerMat;
                }
            }
            if (_gunSrc != null && !_gunSrc.isPlaying)
            {
                AudioClip mg = AssetLoader.GetClip("minigun");
                if (mg != null) { _gunSrc.clip = mg; _gunSrc.loop = true; _gunSrc.Play(); }
            }
            if (_tracer == null) return;
            // Muzzle point in the model's local space: to the right of, above and ahead of its
            // origin.
            Vector3 muzzle = _t.TransformPoint(new Vector3(1.4f, 0.6f, 2.2f));
            Vector3 on = cage + UnityEngine.Random.insideUnitSphere * 1.2f;
            // Each tick draws a streak covering 15% of the muzzle-to-target line, starting at a
            // random fraction from 0.1 to 0.8, and shows it only on even frames so it flickers;
            // for example, 0.7 draws from 70% to 85% of the way.
            float phase = UnityEngine.Random.Range(0.1f, 0.8f);
            Vector3 d = on - muzzle;
            _tracer.enabled = (Time.frameCount % 2) == 0;
            _tracer.SetPosition(0, muzzle + d * phase);
            _tracer.SetPosition(1, muzzle + d * Mathf.Min(1f, phase + 0.15f));
            // About 35% of ticks spawn sparks at the hit point, facing back toward the muzzle.
            if (UnityEngine.Random.value < 0.35f)
                ExplosionVFX.SpawnImpactSparks(on, -d.normalized, false, 6);
        }

        /// <summary>
        /// Target speed is the least of maxSpeed, sqrt(2·accel·0.8·dist) (the speed that can still
        /// stop within dist using 80% of accel) and 1.5·dist, and velocity changes by at most
        /// accel·dt per call. With accel 13 the target is about 45.6 at 100 units, about 14.4 at
        /// 10, and 6 at 4 units.
        /// </summary>
        private static void Fly(Vector3 goal, float maxSpeed, float accel, float dt)
        {
            Vector3 to = goal - _pos;
            float dist = to.magnitude;
            float want = Mathf.Min(maxSpeed, Mathf.Sqrt(2f * accel * 0.8f * dist), dist * 1.5f);
            Vector3 desired = dist > 0.001f ? to / dist * want : Vector3.zero;
            _vel = Vector3.MoveTowards(_vel, desired, accel * dt);
            _pos += _vel * dt;
        }

        private static void FaceToward(Vector3 p, float dt, float rate)
        {
            Vector3 d = new Vector3(p.x - _pos.x, 0f, p.z - _pos.z);
            if (d.sqrMagnitude > 1f) _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, rate * dt);
        }

        private static void Pose(float dt)
        {
            // Velocity in the helicopter's own frame: z is forward, x sideways. Pitch is 0.3
            // degrees per unit of forward speed, clamped to -8..14, so 50 forward gives 15, which
            // clamps to 14; roll is -0.6 per unit of sideways speed, clamped to ±18.
            Vector3 lv = Quaternion.Inverse(Quaternion.Euler(0f, _yaw, 0f)) * _vel;
            _bob += dt;
            _t.position = _pos + Vector3.up * (Mathf.Sin(_bob * 1.3f) * 0.3f);
            _t.rotation = Quaternion.Euler(Mathf.Clamp(lv.z * 0.3f, -8f, 14f), _yaw, Mathf.Clamp(-lv.x * 0.6f, -18f, 18f));
            _rotorAng += 1550f * dt;
            if (_rotor != null) _rotor.localRotation = Quaternion.Euler(0f, _rotorAng, 0f);
            if (_tail != null) _tail.localRotation = Quaternion.Euler(_rotorAng * 2.3f, 0f, 0f);
        }

        public static void Clear()
        {
            // Destroying the model also removes its audio sources and tracer child, so only the
            // references need clearing here.
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _t = null; _rotor = null; _tail = null; _rotorSrc = null; _gunSrc = null; _tracer = null;
            _phase = Phase.None;
        }
    }
}
