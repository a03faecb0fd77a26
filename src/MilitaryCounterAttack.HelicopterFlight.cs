/*
 * Helicopter flight, shoot-downs and weapons for the counter-attack component. StepHeli moves each
 * helicopter by phase: 0 flies to a formation slot around _heliAnchor, 1 circles the locked tripod
 * and fires, and any other phase below 3 flies away; phases 3 (falling) and 4 (wreck) go to
 * StepDownedHeli. The heat ray first calls SnapBeamToHeli, which searches every active
 * counter-attack for the nearest live helicopter and keeps it in shared static fields. A later
 * HeatRayHitHeli then shoots that helicopter down. Weapons add projectiles to a capped list that
 * UpdateProjectiles steps, and rotors thrown off wrecks go into a debris list that UpdateDebris
 * drops and later destroys.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using Tripod_invasion;
using UnityEngine;

namespace Tripod_invasion
{
    // ================================================================
    //  MILITARY COUNTER-ATTACK
    //    * an AH-60 and a UH-60 fly in and circle your tripod;
    //    * the AH-60 fires pairs of rockets at it;
    //    * the UH-60 strafes it with a minigun.
    //  Minigun rounds fly at lead points predicted with the tripod's
    //  speed and heading. The heat ray snaps to a helicopter near its
    //  aim point and shoots it down.
    // ================================================================
    public partial class MilitaryCounterAttack : MonoBehaviour
    {
        // ---------------- flight -----------------------------------

        [HideFromIl2Cpp]
        void StepHeli(MilHeli h, float dt)
        {
            // Both downed phases are handled by StepDownedHeli, so none of the flight, yaw or
            // weapon code below runs for them.
            if (h.Phase >= 3) { StepDownedHeli(h, dt); return; }
            // With no locked tripod, the helicopter's own position becomes the centre, so the
            // orbit, exit and yaw math still has a point to work from.
            Vector3 tp = _lockedTripod != null ? _lockedTripod.GroundPosition : h.Pos;

            // target point for this phase
            Vector3 target; float maxSpeed;
            // lateral axis perpendicular to the player-relative direction
            Vector3 relD = -_basePlayerDir;
            // lat is horizontal and perpendicular to relD, so a slot's x offsets sideways, y up
            // and z along relD from the anchor.
            Vector3 lat = Vector3.Cross(Vector3.up, relD).normalized;
            if (h.Phase == 0)
            {
                target = _heliAnchor + lat * h.Slot.x + Vector3.up * h.Slot.y + relD * h.Slot.z;
                maxSpeed = HeliCruiseSpeed * 1.2f;
            }
            else if (h.Phase == 1)
            {
                // Cos and Sin take radians, so OrbitSpeed is in radians per second. With
                // OrbitRadius 100 and angle 0, the target sits 100 m along +x from the tripod at
                // the fixed Altitude.
                h.OrbitAngle += h.OrbitSpeed * dt;
                target = new Vector3(tp.x + Mathf.Cos(h.OrbitAngle) * h.OrbitRadius, h.Altitude,
                                     tp.z + Mathf.Sin(h.OrbitAngle) * h.OrbitRadius);
                maxSpeed = 22f;
            }
            else // exiting
            {
                // The helicopter flies straight away from the tripod horizontally. Within 1 m the
                // direction is undefined, so _basePlayerDir is used instead. The target is
                // recomputed 400 m ahead every frame, so it keeps pulling outward and is never
                // reached.
                Vector3 away = new Vector3(h.Pos.x - tp.x, 0f, h.Pos.z - tp.z);
                away = away.sqrMagnitude > 1f ? away.normalized : _basePlayerDir;
                target = h.Pos + away * 400f + Vector3.up * 40f;
                maxSpeed = 70f;
            }

            // steer: accelerate toward target
            Vector3 step = Vector3.ClampMagnitude((target - h.Pos) * 0.9f, maxSpeed);
            // The desired velocity is 0.9 times the offset, capped at maxSpeed: 10 m away asks for
            // 9 m/s, and 100 m away in orbit asks for 90, capped to 22. Velocity then changes by
            // at most 16 m/s per second, so turns stay gradual.
            h.Vel = Vector3.MoveTowards(h.Vel, step, 16f * dt);
            h.Pos += h.Vel * dt;

            // ground avoidance
            Vector3 gn;
            float ground = GroundAt(h.Pos, out gn);
            // This keeps the helicopter at least 22 m above ground. Below that it is eased upward
            // with frame-rate-independent smoothing and any downward velocity is cancelled, so it
            // does not keep pressing into the floor.
            if (h.Pos.y < ground + 22f) { h.Pos.y = Mathf.Lerp(h.Pos.y, ground + 22f, 1f - Mathf.Exp(-3f * dt)); if (h.Vel.y < 0f) h.Vel.y = 0f; }

            // yaw: face the tripod while attacking, else the flight direction
            Vector3 toT = new Vector3(tp.x - h.Pos.x, 0f, tp.z - h.Pos.z);
            Vector3 horizVel = new Vector3(h.Vel.x, 0f, h.Vel.z);
            float wantYaw = h.Yaw;
            if (h.Phase == 1 && toT.sqrMagnitude > 1f)
            {
                // The UH-60's nose is turned 90 degrees from the tripod direction, which leaves
                // the tripod off its negative-x side, where the minigun muzzle is placed.
                Vector3 nose = h.Kind == AircraftKind.UH60 ? Quaternion.Euler(0f, 90f, 0f) * toT : toT;
                // Atan2(x, z) gives a Unity yaw with 0 along +z.
                wantYaw = Mathf.Atan2(nose.x, nose.z) * Mathf.Rad2Deg;
            }
            else if (horizVel.sqrMagnitude > 9f)
                wantYaw = Mathf.Atan2(horizVel.x, horizVel.z) * Mathf.Rad2Deg;
            // Yaw turns at no more than 55 degrees per second.
            h.Yaw = Mathf.MoveTowardsAngle(h.Yaw, wantYaw, 55f * dt);

            // pitch nose-down pushing forward, bank into sideways drift
            Vector3 localVel = Quaternion.Inverse(Quaternion.Euler(0f, h.Yaw, 0f)) * h.Vel;
            // Velocity is taken into the helicopter's yaw frame. Forward 20 m/s gives 6 degrees of
            // nose-down pitch, and a drift of 10 m/s toward +x gives -7 degrees of bank.
            float pitch = Mathf.Clamp(localVel.z * 0.3f, -8f, 16f);
            float banking = Mathf.Clamp(-localVel.x * 0.7f, -22f, 22f);

            // The bob is about plus or minus 0.5 m with a period near 4.8 s. It is added only to
            // the rendered position, so h.Pos, ground checks and beam snapping ignore it.
            h.BobPhase += dt;
            Vector3 bob = new Vector3(0f, Mathf.Sin(h.BobPhase * 1.3f) * 0.5f, 0f);
            h.T.position = h.Pos + bob;
            h.T.rotation = Quaternion.Euler(pitch, h.Yaw, banking + Mathf.Sin(h.BobPhase * 0.9f) * 1.5f);
            SpinHeliRotors(h, dt);

            // weapons (attack phase only)
            if (h.Phase != 1 || _targetDead || _lockedTripod == null) return;
            // LeadPoint reads _lockedTripod, which is why the line above returns when there is
            // none.
            if (h.Kind == AircraftKind.AH60) UpdateAH60Weapons(h, dt);
            else UpdateUH60Weapons(h, dt);
        }

        /// <summary>
        /// Split models spin the main rotor at their own rates with the opposite sign. Other models
        /// use fixed 1100 and 2530 degrees per second. RotorFactor and TailFactor scale both, so
        /// StepDownedHeli can wind them down.
        /// </summary>
        [HideFromIl2Cpp]
        static void SpinHeliRotors(MilHeli h, float dt)
        {
            if (h.Split)
            {
                h.RotorAngle = (h.RotorAngle + h.RotorDegPerSec * h.RotorFactor * dt) % 360f;
                h.TailAngle = (h.TailAngle + h.TailDegPerSec * h.TailFactor * dt) % 360f;
                if (h.Rotor != null) h.Rotor.localRotation = Quaternion.Euler(0f, -h.RotorAngle, 0f);
                if (h.TailRotor != null) h.TailRotor.localRotation = Quaternion.Euler(h.TailAngle, 0f, 0f);
                return;
            }
            // Wrapping at 3600 is ten full turns, so the wrap does not change the rotation shown.
            h.RotorAngle = (h.RotorAngle + 1100f * h.RotorFactor * dt) % 3600f;
            h.TailAngle = (h.TailAngle + 2530f * h.TailFactor * dt) % 360f;
            if (h.Rotor != null) h.Rotor.localRotation = Quaternion.Euler(0f, h.RotorAngle, 0f);
            if (h.TailRotor != null) h.TailRotor.localRotation = Quaternion.Euler(h.TailAngle, 0f, 0f);
        }

        // ---------------- heat ray hook ----------------

        [HideFromIl2Cpp]
        public static bool SnapBeamToHeli(ref Vector3 aim)
        {
            // The snap fields are cleared first, so a failed search leaves HeatRayHitHeli nothing
            // to act on.
            _snapHeli = null;
            _snapOwner = null;
            if (Main.ActiveMilitary == null) return false;
            // best starts at the squared hit radius, so only helicopters horizontally within
            // HeliBeamHitRadius can win. Squared distances avoid a square root.
            float best = HeliBeamHitRadius * HeliBeamHitRadius;
            for (int m = 0; m < Main.ActiveMilitary.Count; m++)
            {
                MilitaryCounterAttack c = Main.ActiveMilitary[m];
                if (c == null) continue;
                List<MilHeli> hs = c._helis;
                for (int i = 0; i < hs.Count; i++)
                {
                    MilHeli h = hs[i];
                    // Wrecks, helicopters that exploded in the air, and any not at least 2 m above
                    // the aim point are skipped. A helicopter still falling intact in phase 3 can
                    // still be snapped.
                    if (h == null || h.Go == null || h.T == null || h.Phase >= 4 || h.Exploded || h.Pos.y < aim.y + 2f) continue;
                    float dx = aim.x - h.Pos.x, dz = aim.z - h.Pos.z;
                    float d = dx * dx + dz * dz;
                    if (d < best) { best = d; _snapHeli = h; _snapOwner = c; }
                }
            }
            if (_snapHeli == null) return false;
            // The caller's aim is moved onto the helicopter with a small random offset (plus or
            // minus 1.2 m sideways, -0.4 to 0.8 m vertically), so the beam lands on the body.
            aim = _snapHeli.T.position + new Vector3(
                Random.Range(-1.2f, 1.2f), Random.Range(-0.4f, 0.8f), Random.Range(-1.2f, 1.2f));
            return true;
        }

        /// <summary>
        /// This acts on the helicopter from the last SnapBeamToHeli. Only one still flying (phase
        /// below 3) is shot down, so further hits on a falling one do nothing.
        /// </summary>
        public static void HeatRayHitHeli()
        {
            if (_snapHeli == null || _snapOwner == null || _snapHeli.Go == null) return;
            if (_snapHeli.Phase < 3) _snapOwner.ShootDownHeli(_snapHeli);
        }

        // ---------------- helicopter losses ----------------

        [HideFromIl2Cpp]
        void ShootDownHeli(MilHeli h)
        {
            if (ReferenceEquals(_heatRayHeli, h)) _heatRayHeli = null;
            h.Phase = 3;
            h.PhaseAge = 0f;
            h.Spin = 0f;
            h.SmokeT = 0f;
            h.Bursting = false; h.SecondMissileTimer = 0f;
            // With probability HeliAirExplodeChance, the helicopter blows up 1.3 to 2.8 s into its
            // fall, measured in PhaseAge. Otherwise -1 marks it to crash intact.
            h.ExplodeAt = Random.value < HeliAirExplodeChance ? Random.Range(1.3f, 2.8f) : -1f;
            if (h.GunSrc != null) h.GunSrc.Stop();
            // The live pitch is saved so StepDownedHeli can lower the rotor sound relative to it.
            if (h.RotorSrc != null) h.BasePitch = h.RotorSrc.pitch;
            Vector3 engine = h.T.TransformPoint(h.EngineLocal);
            ExplosionVFX.SpawnAt(engine, 6f);
            BattleFX.BlackSmoke(engine, 1.5f);
            ExplosionVFX.ShakeFromDistance(engine, 500f, 0.4f, 0.4f);
            MelonLogger.Msg("[Military] The heat ray hit " + HeliName(h.Kind) + ". It is going down" +
                (h.ExplodeAt > 0f ? " and will blow up in the air." : "."));
            Radio.Say("radio_heli_down", 12f);
        }

        [HideFromIl2Cpp]
        void StepDownedHeli(MilHeli h, float dt)
        {
            if (h.Phase == 4) { StepHeliWreck(h, dt); return; }

            // spin speeds up as it goes down
            h.Spin = Mathf.MoveTowards(h.Spin, h.Exploded ? 90f : 250f, 110f * dt);
            h.Yaw += h.Spin * dt;

            // drift decays, sink speeds up
            Vector3 horiz = new Vector3(h.Vel.x, 0f, h.Vel.z) * Mathf.Exp(-0.35f * dt);
            float sink = h.Exploded ? Mathf.Min(10f + h.PhaseAge * 9f, 55f) : Mathf.Min(3f + h.PhaseAge * 8f, 40f);
            h.Vel = new Vector3(horiz.x, -sink, horiz.z);
            h.Pos += h.Vel * dt;

            // rotors slow down
            h.RotorFactor = Mathf.MoveTowards(h.RotorFactor, 0.45f, 0.22f * dt);
            h.TailFactor = Mathf.MoveTowards(h.TailFactor, 0f, 0.9f * dt);
            if (h.RotorSrc != null) h.RotorSrc.pitch = h.BasePitch * (0.55f + 0.45f * h.RotorFactor);

            // tailing smoke from the engine
            h.SmokeT -= dt;
            // A smoke puff is emitted about every 0.05 s, roughly twenty per second.
            if (h.SmokeT <= 0f)
            {
                h.SmokeT = 0.05f;
                Vector3 engine = h.T.TransformPoint(h.EngineLocal);
                BattleFX.BlackSmoke(engine, h.Exploded ? 1.6f : 1.1f);
                BattleFX.MuzzleBlast(engine, Vector3.up, 0.6f, false);
            }

            // mid-air fireball
            if (h.ExplodeAt > 0f && h.PhaseAge >= h.ExplodeAt) ExplodeHeliInAir(h);

            // ground impact
            Vector3 gn;
            // ExplodeHeliInAir resets ExplodeAt to -1, so the mid-air check above fires only once.
            float ground = GroundAt(h.Pos, out gn);
            float surface;
            // Where SurfaceAt reports a surface above the terrain, that height counts as the
            // ground, so the helicopter crashes onto it.
            if (FluidLabBridge.SurfaceAt(new Vector3(h.Pos.x, ground, h.Pos.z), 200f, out surface) && surface > ground) ground = surface;
            // Impact is detected when the point 0.6 × Bottom below the pivot reaches the ground
            // height.
            if (h.Pos.y - h.Bottom * 0.6f <= ground)
            {
                CrashHeliIntoGround(h, new Vector3(h.Pos.x, ground, h.Pos.z));
                return;
            }

            // The tumble swings plus or minus 8 degrees. Pitch rocks around 12 degrees by half
            // that, and roll rocks around 16 degrees.
            float tumble = Mathf.Sin(h.PhaseAge * 7f) * 8f;
            h.T.position = h.Pos;
            h.T.rotation = Quaternion.Euler(12f + tumble * 0.5f, h.Yaw, 16f + tumble);
            SpinHeliRotors(h, dt);
        }

        [HideFromIl2Cpp]
        void ExplodeHeliInAir(MilHeli h)
        {
            h.ExplodeAt = -1f;
            h.Exploded = true;
            Vector3 fb = h.T.position;
            ExplosionVFX.SpawnAt(fb, 14f);
            BattleFX.Explosion(fb, 12f, false);
            for (int i = 0; i < 3; i++) BattleFX.BlackSmoke(fb + Random.insideUnitSphere * 4f, 3f);
            ExplosionVFX.ShakeFromDistance(fb, 900f, 0.7f, 0.8f);
            ScorchHeli(h);
            // rotor and tail separate from the wreck
            if (h.Rotor != null)
            {
                // The rotor leaves with half the helicopter's velocity plus 16 m/s upward and a
                // random kick, spinning fast. Clearing h.Rotor stops SpinHeliRotors turning it and
                // keeps the crash from throwing it again.
                ThrowDebris(h.Rotor, h.Vel * 0.5f + Vector3.up * 16f + Random.insideUnitSphere * 9f, true);
                h.Rotor = null;
            }
            if (h.TailRotor != null) { Object.Destroy(h.TailRotor.gameObject); h.TailRotor = null; }
            if (h.RotorSrc != null) h.RotorSrc.Stop();
            MelonLogger.Msg("[Military] " + HeliName(h.Kind) + " blew up in the air.");
        }

        [HideFromIl2Cpp]
        void CrashHeliIntoGround(MilHeli h, Vector3 ground)
        {
            // An explosion is smaller and a shake weaker if the helicopter already blew up in the
            // air.
            ExplosionVFX.SpawnAt(ground + Vector3.up * 2f, h.Exploded ? 9f : 13f, ground.y);
            ExplosionVFX.ShakeFromDistance(ground, 900f, h.Exploded ? 0.6f : 1f, 1f);
            BattleFX.DustRing(ground, 16f);
            ScorchHeli(h);
            Vector3 gn;
            // GroundAt is called here only for the surface normal gn, which tilts the wreck.
            GroundAt(ground, out gn);
            // A random side picks a roll of plus or minus 72 degrees, so the wreck lies on one
            // flank. The rotor is thrown along the right axis in the opposite direction.
            float side = Random.value < 0.5f ? -1f : 1f;
            h.Pos = new Vector3(ground.x, ground.y + 1.3f, ground.z);
            h.T.position = h.Pos;
            h.T.rotation = Quaternion.FromToRotation(Vector3.up, gn) * Quaternion.Euler(8f, h.Yaw, side * 72f);
            if (h.Rotor != null)
            {
                Vector3 throwDir = h.T.right * (-side * 7f);
                ThrowDebris(h.Rotor, throwDir + Vector3.up * 7f + Random.insideUnitSphere * 3f, false);
                h.Rotor = null;
            }
            if (h.TailRotor != null) h.TailRotor.localRotation = Quaternion.Euler(h.TailAngle, 0f, 0f);
            MovieFX.StartFire(ground + Vector3.up * 0.5f, 110f, 2.6f);
            // The second fire is placed 30% of the length behind the centre, toward the tail.
            MovieFX.StartFire(h.T.TransformPoint(new Vector3(0f, 0f, -h.Length * 0.3f)), 80f, 1.6f);
            if (h.RotorSrc != null) h.RotorSrc.Stop();
            if (h.GunSrc != null) h.GunSrc.Stop();
            // Phase 4 sends later frames to StepHeliWreck, which only emits smoke.
            h.Phase = 4;
            h.PhaseAge = 0f;
            h.SmokeT = 0f;
            h.Vel = Vector3.zero;
            MelonLogger.Msg("[Military] " + HeliName(h.Kind) + " crashed and is burning.");
        }

        [HideFromIl2Cpp]
        static void StepHeliWreck(MilHeli h, float dt)
        {
            h.SmokeT -= dt;
            // The wreck puffs smoke every 0.35 s until PhaseAge reaches 90 s. Nothing here removes
            // it.
            if (h.SmokeT <= 0f && h.PhaseAge < 90f)
            {
                h.SmokeT = 0.35f;
                BattleFX.BlackSmoke(h.Pos + Vector3.up * 2f + Random.insideUnitSphere * 2f, 2f);
            }
        }

        [HideFromIl2Cpp]
        static void ScorchHeli(MilHeli h)
        {
            // One property block darkens every renderer without editing shared materials. Setting
            // both _Color and _BaseColor covers shaders that use either name.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Color burned = new Color(0.1f, 0.09f, 0.08f, 1f);
            block.SetColor(Shader.PropertyToID("_Color"), burned);
            block.SetColor(Shader.PropertyToID("_BaseColor"), burned);
            for (int i = 0; i < h.Renderers.Count; i++)
                if (h.Renderers[i] != null) h.Renderers[i].SetPropertyBlock(block);
        }

        [HideFromIl2Cpp]
        void ThrowDebris(Transform t, Vector3 vel, bool fast)
        {
            // Reparenting with worldPositionStays keeps the part's world pose while detaching it
            // from the helicopter.
            t.SetParent(base.transform, true);
            MilDebris d = new MilDebris();
            d.T = t;
            d.Vel = vel;
            d.SpinAxis = Random.onUnitSphere;
            d.SpinRate = fast ? Random.Range(400f, 800f) : Random.Range(120f, 260f);
            _debris.Add(d);
        }

        void UpdateDebris(float dt)
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = _debris.Count - 1; i >= 0; i--)
            {
                MilDebris d = _debris[i];
                if (d == null || d.T == null) { _debris.RemoveAt(i); continue; }
                d.Age += dt;
                if (!d.Landed)
                {
                    // Gravity pulls at Gravity m/s² and drag removes about 18% of the speed per
                    // second. Spin is applied only while the part is airborne.
                    d.Vel += Vector3.down * (Gravity * dt);
                    d.Vel *= Mathf.Exp(-0.2f * dt);
                    Vector3 p = d.T.position + d.Vel * dt;
                    d.T.rotation = Quaternion.AngleAxis(d.SpinRate * dt, d.SpinAxis) * d.T.rotation;
                    Vector3 gn;
                    float ground = GroundAt(p, out gn);
                    // A piece lands only while moving down. It is set 0.4 m above the ground with
                    // a random yaw and up to 12 degrees of tilt about the surface normal.
                    if (p.y <= ground + 0.4f && d.Vel.y < 0f)
                    {
                        p.y = ground + 0.4f;
                        d.Landed = true;
                        d.T.rotation = Quaternion.FromToRotation(Vector3.up, gn) *
                                       Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(0f, 360f), Random.Range(-12f, 12f));
                        ExplosionVFX.SpawnImpactSparks(p, gn, false, 10);
                        BattleFX.DustRing(p, 7f);
                    }
                    d.T.position = p;
                }
                // Debris is removed after HeliWreckSeconds whether or not it has landed.
                if (d.Age > HeliWreckSeconds) { Object.Destroy(d.T.gameObject); _debris.RemoveAt(i); }
            }
        }

        // ---------------- weapons ----------------

        [HideFromIl2Cpp]
        void UpdateAH60Weapons(MilHeli h, float dt)
        {
            // Each volley fires a rocket from side -1 and then, 0.35 s later, one from side +1.
            if (h.SecondMissileTimer > 0f)
            {
                h.SecondMissileTimer -= dt;
                if (h.SecondMissileTimer <= 0f) FireHeliMissile(h, 1f);
            }
            h.FireTimer -= dt;
            if (h.FireTimer > 0f) return;
            // The interval is jittered by 0.85 to 1.2 so the two helicopters' volleys drift apart.
            h.FireTimer = AH60MissileInterval * Random.Range(0.85f, 1.2f);
            FireHeliMissile(h, -1f);
            h.SecondMissileTimer = 0.35f;
        }

        [HideFromIl2Cpp]
        void FireHeliMissile(MilHeli h, float side)
        {
            // The launch point is offset by side × 15% of the length sideways, 4% below and 5%
            // forward. For a 20 m airframe that is 3 m to the side.
            Vector3 pos = h.T.TransformPoint(new Vector3(side * h.Length * 0.15f, -h.Length * 0.04f, h.Length * 0.05f));
            Vector3 vel = h.T.forward * 45f + Vector3.down * 4f;
            MilProjectile r = SpawnProjectile(ProjectileKind.Rocket, pos, vel, 10f, AH60MissileDamage, AH60MissileRadius,
                                              new Vector3(0.5f, 0.5f, 3.4f), _matRocket, 0.9f, 0.8f,
                                              new Color(0.95f, 0.95f, 1f));
            // SpawnProjectile returns null at the projectile cap, and then the rocket tuning,
            // flash and hiss are skipped.
            if (r != null)
            {
                r.Speed = vel.magnitude;
                r.MaxSpeed = 230f;
                r.Accel = 150f;
                r.Turn = 2.8f;
                BattleFX.MuzzleBlast(pos, -h.T.forward, 0.5f, false);
                if (h.RotorSrc != null) { AudioClip hs = AssetLoader.ClipOr("missile", "hiss"); if (hs != null) h.RotorSrc.PlayOneShot(hs, 0.6f); }
            }
        }

        // Minigun: alternating bursts and pauses, gun sound while firing.
        [HideFromIl2Cpp]
        void UpdateUH60Weapons(MilHeli h, float dt)
        {
            // The timer toggles between bursts and pauses, starting or stopping the gun loop on
            // each switch.
            h.BurstTimer -= dt;
            if (h.BurstTimer <= 0f)
            {
                h.Bursting = !h.Bursting;
                h.BurstTimer = h.Bursting ? MinigunBurstSeconds * Random.Range(0.8f, 1.2f)
                                          : MinigunPauseSeconds * Random.Range(0.8f, 1.3f);
                if (h.GunSrc != null && h.GunSrc.clip != null)
                {
                    if (h.Bursting) h.GunSrc.Play();
                    else h.GunSrc.Stop();
                }
            }
            if (!h.Bursting) return;
            h.RoundTimer -= dt;
            // The loop carries the leftover time, so the rate does not depend on frame rate. With
            // an interval of 0.05 s, a timer at 0 and a 0.12 s frame fire three rounds and leave
            // 0.03 s.
            while (h.RoundTimer <= 0f)
            {
                h.RoundTimer += MinigunInterval;
                h.Rounds++;
                Vector3 muzzle = h.T.TransformPoint(new Vector3(-h.Length * 0.09f, -h.Length * 0.02f, h.Length * 0.06f));
                Vector3 lead = LeadPoint(muzzle, MinigunSpeed, false, 5f);
                Vector3 dir = (lead - muzzle).normalized * MinigunSpeed;
                SpawnProjectile(ProjectileKind.Cannon, muzzle, dir, 1.5f, MinigunDamage, 0f,
                                new Vector3(0.16f, 0.16f, 5f), _matTracer, 0.25f, 0.05f,
                                new Color(1f, 0.85f, 0.35f));
                // A muzzle flash shows only on even-numbered rounds, half of the shots.
                if ((h.Rounds & 1) == 0) BattleFX.MuzzleBlast(muzzle, dir, 0.3f, false);
            }
        }

        // where the tripod will be when a round or rocket arrives
        Vector3 LeadPoint(Vector3 from, float speed, bool ballistic, float spread)
        {
            // Flight time is distance divided by speed, floored at 1 to avoid division by zero. At
            // 300 m and 600 m/s, t is 0.5 s, so a tripod at 8 m/s is led by 4 m along Forward.
            Vector3 aim = _lockedTripod.GetAimPoint();
            float t = Vector3.Distance(from, aim) / Mathf.Max(1f, speed);
            aim += _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * t);
            // Gravity is a positive magnitude, so a ballistic shot aims higher by the drop ½gt².
            // The spread is uniform within a cube of plus or minus spread.
            if (ballistic) aim.y += 0.5f * Gravity * t * t;
            aim += new Vector3(Random.Range(-spread, spread), Random.Range(-spread, spread), Random.Range(-spread, spread));
            return aim;
        }

        [HideFromIl2Cpp]
        MilProjectile SpawnProjectile(ProjectileKind kind, Vector3 pos, Vector3 vel, float life, float damage,
                                      float radius, Vector3 scale, Material mat, float trailWidth, float trailTime, Color trailColor)
        {
            // At MaxProjectiles nothing is spawned and null is returned. The minigun ignores the
            // result, so its rounds are simply dropped.
            if (_projectiles.Count >= MaxProjectiles) return null;
            GameObject go = new GameObject("MilProjectile_" + kind.ToString());
            go.transform.SetParent(base.transform, false);
            go.transform.position = pos;
            // LookRotation needs a non-zero direction, so near-zero velocities keep the default
            // rotation.
            if (vel.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(vel);
            go.transform.localScale = scale;
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _boxMesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // A trail is added only when both width and time are positive.
            if (trailWidth > 0f && trailTime > 0f)
            {
                // width divided by the object's scale so the trail keeps its intended world width
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = _matTrail;
                tr.time = trailTime;
                tr.minVertexDistance = 2f;
                tr.startWidth = trailWidth / Mathf.Max(0.01f, scale.x);
                tr.endWidth = 0f;
                tr.startColor = trailColor;
                tr.endColor = trailColor;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            MilProjectile p = new MilProjectile();
            p.Go = go;
            p.T = go.transform;
            p.Kind = kind;
            p.Pos = pos;
            p.Vel = vel;
            p.Life = life;
            p.Damage = damage;
            p.Radius = radius;
            // StartY keeps the launch height for later use by StepProjectile.
            p.Speed = vel.magnitude;
            p.StartY = pos.y;
            _projectiles.Add(p);
            return p;
        }

        void UpdateProjectiles(float dt)
        {
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                MilProjectile p = _projectiles[i];
                if (p == null || p.Go == null) { _projectiles.RemoveAt(i); continue; }
                // When StepProjectile reports the projectile finished, its object and any chute
                // are destroyed. The loop runs backwards so the removal does not skip the next
                // entry.
                if (StepProjectile(p, dt))
                {
                    if (p.Go != null) Object.Destroy(p.Go);
                    if (p.Chute != null) Object.Destroy(p.Chute);
                    _projectiles.RemoveAt(i);
                }
            }
        }
    }
}
