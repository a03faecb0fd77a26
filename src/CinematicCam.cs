/*
 * A flat-screen spectator camera that, while Enabled, is created on first use and each tick frames
 * the nearest living tripod within 1500 units of the player's head. Tick picks a shot, works out a
 * wanted position and look point for it, then smooths toward them. NextShot rotates among four
 * tripod shots on random 9 to 14 second timers, and Tick falls back to a follow view behind the
 * player when no tripod is near. A shot change sets _cut so the next frame snaps into place
 * instead of gliding. Turning the camera off destroys its object.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// A spectator camera with its own transform, parented to nothing (DontDestroyOnLoad). It rides along
    /// as a third person view of the fight and never visits inside the rig. One hard rule is that it must
    /// not be part of the player's camera rig: no camera on the player root or under PlayerRep, no listener
    /// on it, enabled only while the toggle is on, and the game's own main camera is never changed.
    /// </summary>
    public static class CinematicCam
    {
        /// <summary>
        /// Ensure clears this flag when the camera cannot be built, so a failed creation is not
        /// retried every frame.
        /// </summary>
        public static bool Enabled;

        private static GameObject _go;
        private static Camera _cam;
        private enum Shot { Hero, Orbit, Shoulder, LongLens, Follow }
        private static Shot _shot;
        /// <summary>
        /// _shotT is seconds into the current shot and _shotLen its length. _seed is a random 0..1
        /// value drawn for each shot, and it picks the side for the Hero shot.
        /// </summary>
        private static float _shotT, _shotLen, _orbitA, _seed;
        private static Vector3 _pos, _look, _vel, _lookVel;
        private static float _fov = 50f, _fovWant = 50f;
        /// <summary>
        /// This is set on each shot change and on creation, so the next Tick jumps straight to the
        /// wanted pose and zeroes the smoothing velocities.
        /// </summary>
        private static bool _cut;

        public static void SetEnabled(bool on)
        {
            Enabled = on;
            if (!on) Destroy();
            MelonLogger.Msg("[CinematicCam] " + (on ? "on (spectator view only)." : "off."));
        }

        public static void Destroy()
        {
            if (_go != null) { try { UnityEngine.Object.Destroy(_go); } catch { } }
            _go = null; _cam = null;
        }

        private static bool Ensure()
        {
            if (_cam != null) return true;
            try
            {
                _go = new GameObject("TripodInvasion_CinematicCam");
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _cam = _go.AddComponent<Camera>();
                // With no stereo eye target the camera renders to the flat display, and depth 100
                // draws it after cameras of lower depth. Mask, clear flags and background are
                // copied from the main camera when there is one.
                _cam.stereoTargetEye = StereoTargetEyeMask.None;
                _cam.targetDisplay = 0;
                _cam.depth = 100f;
                _cam.nearClipPlane = 0.3f;
                _cam.farClipPlane = 5000f;
                _cam.fieldOfView = _fov;
                Camera main = Camera.main;
                if (main != null) { _cam.cullingMask = main.cullingMask; _cam.clearFlags = main.clearFlags; _cam.backgroundColor = main.backgroundColor; }
                _cut = true;
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CinematicCam] Could not create the camera: " + ex.Message);
                Enabled = false;
                return false;
            }
        }

        public static void Tick(float dt)
        {
            if (!Enabled) return;
            if (!Ensure()) return;
            if (!ExplosionVFX.TryGetPlayerHead(out Vector3 head)) return;

            TripodController t = Nearest(head);
            _shotT += dt;
            // A new shot is chosen when the current one runs out, or when the tripod is gone
            // during a tripod shot. It is also chosen when a tripod appears during the follow
            // view, but only after 4 s of following.
            if (_shotT > _shotLen || (t == null && _shot != Shot.Follow) || (t != null && _shot == Shot.Follow && _shotT > 4f))
                NextShot(t != null);

            Vector3 wantPos, wantLook;
            if (t == null) { Follow(head, out wantPos, out wantLook); }
            else
            {
                Vector3 g = t.GroundPosition;
                Vector3 hd = TripodHead(t);
                // Height is the ground-to-head span, never less than 20, and the tripod shots
                // scale their distances by it. A 40 unit tripod therefore puts the Hero camera 36
                // units toward the player.
                float height = Mathf.Max(20f, hd.y - g.y);
                Vector3 toPlayer = Flat(head - g);
                if (toPlayer.sqrMagnitude < 1f) toPlayer = Vector3.forward;
                toPlayer.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, toPlayer);
                switch (_shot)
                {
                    case Shot.Hero:
                        // Low angle, 1.6 above the ground, 90% of a height toward the player and
                        // pushed to a side chosen by _seed.
                        wantPos = g + toPlayer * (height * 0.9f) + side * (height * 0.35f * Mathf.Sign(_seed - 0.5f));
                        wantPos.y = Ground(wantPos) + 1.6f;
                        wantLook = Vector3.Lerp(g, hd, 0.75f);
                        _fovWant = 55f; break;
                    case Shot.Orbit:
                        // A slow orbit at 6 degrees per second and 2.2 heights out, kept at least
                        // 3 above the ground and 45% of a height up.
                        _orbitA += dt * 6f;
                        Quaternion o = Quaternion.AngleAxis(_orbitA, Vector3.up);
                        wantPos = g + o * (toPlayer * height * 2.2f);
                        wantPos.y = Mathf.Max(Ground(wantPos) + 3f, g.y + height * 0.45f);
                        wantLook = Vector3.Lerp(g, hd, 0.6f);
                        _fovWant = 45f; break;
                    case Shot.Shoulder:
                        Vector3 back = Flat(head - g).normalized;
                        // Behind the player's head, on the far side from the tripod: 4.5 back, 1.2
                        // to the side and 0.4 up.
                        wantPos = head + back * 4.5f + Vector3.Cross(Vector3.up, back) * 1.2f + Vector3.up * 0.4f;
                        wantLook = Vector3.Lerp(g, hd, 0.7f);
                        _fovWant = 42f; break;
                    case Shot.LongLens:
                        // Far away (6 heights out and 1.5 to the side) with a 14 degree field of
                        // view, which flattens the depth.
                        wantPos = g + toPlayer * (height * 6f) + side * (height * 1.5f);
                        wantPos.y = Ground(wantPos) + 2.5f;
                        wantLook = Vector3.Lerp(g, hd, 0.55f);
                        _fovWant = 14f; break;
                    default:
                        Follow(head, out wantPos, out wantLook); break;
                }
            }

            if (_cut) { _pos = wantPos; _look = wantLook; _vel = _lookVel = Vector3.zero; _fov = _fovWant; _cut = false; }
            // Position settles over about 1.6 s and the look point over 0.9 s, so the camera turns
            // before it travels.
            _pos = Vector3.SmoothDamp(_pos, wantPos, ref _vel, 1.6f, 80f, dt);
            _look = Vector3.SmoothDamp(_look, wantLook, ref _lookVel, 0.9f, 200f, dt);
            _fov = Mathf.Lerp(_fov, _fovWant, dt * 0.6f);
            float e = Time.time;
            // Slow Perlin noise of ±0.3 per axis, scaled by 0.01, is added to the look direction
            // for a faint handheld drift.
            Vector3 hand = new Vector3(Mathf.PerlinNoise(e * 0.15f, 1f) - 0.5f, Mathf.PerlinNoise(2f, e * 0.13f) - 0.5f, 0f) * 0.6f;
            _go.transform.position = _pos;
            _go.transform.rotation = Quaternion.LookRotation((_look - _pos).normalized + _go.transform.TransformDirection(hand) * 0.01f, Vector3.up);
            _cam.fieldOfView = _fov;
        }

        private static void NextShot(bool haveTripod)
        {
            _shotT = 0f; _seed = UnityEngine.Random.value; _cut = true;
            // The follow view gets an effectively endless length, and Tick's own checks are what
            // end it.
            if (!haveTripod) { _shot = Shot.Follow; _shotLen = 9999f; return; }
            Shot prev = _shot;
            // Random.Range with int bounds excludes 4, so only the four tripod shots are drawn and
            // never Follow. Up to four redraws try to avoid the previous shot, but a repeat can
            // still happen.
            for (int i = 0; i < 4 && _shot == prev; i++) _shot = (Shot)UnityEngine.Random.Range(0, 4);
            _shotLen = UnityEngine.Random.Range(9f, 14f);
            _orbitA = UnityEngine.Random.Range(-40f, 40f);
        }

        private static void Follow(Vector3 head, out Vector3 pos, out Vector3 look)
        {
            Vector3 fwd = Vector3.forward;
            // Follows the player's horizontal facing from the main camera, and uses +Z if that
            // camera is missing or looks almost straight up or down.
            try { Camera m = Camera.main; if (m != null) fwd = Flat(m.transform.forward).normalized; } catch { }
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            pos = head - fwd * 4.5f + Vector3.up * 1.4f;
            look = head + fwd * 6f;
            _fovWant = 55f;
        }

        private static TripodController Nearest(Vector3 p)
        {
            // 2,250,000 is 1500 squared, so only tripods within 1500 units count; null and dead
            // entries are skipped.
            TripodController best = null; float bestD = 2250000f;
            List<TripodController> l = Main.ActiveTripods;
            for (int i = 0; i < l.Count; i++)
            {
                TripodController t = l[i];
                if (t == null || t.IsDead) continue;
                float d = (t.GroundPosition - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        private static Vector3 TripodHead(TripodController t)
        {
            // Uses the eye spot when the tripod exposes one, and otherwise a point 40 units above
            // its ground position.
            try { if (t.Parts != null && t.Parts.EyeSpot != null) return t.Parts.EyeSpot.transform.position; } catch { }
            return t.GroundPosition + Vector3.up * 40f;
        }

        private static float Ground(Vector3 p)
        {
            // Casts down from 300 above over 900 units, ignoring triggers, and returns the hit
            // height but never below 0. If nothing is hit, it returns the point's own height.
            if (UnityEngine.Physics.Raycast(p + Vector3.up * 300f, Vector3.down, out RaycastHit h, 900f, -1, QueryTriggerInteraction.Ignore))
                return Mathf.Max(h.point.y, 0f);
            return p.y;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
