/*
 * Flies, hits and detonates the counterattack's ordnance, and starts and runs its battle modes.
 * Each StepProjectile call ages one projectile and applies its kind's flight rule: ballistic drop,
 * a turn-limited homing turn, a pop-up climb, a parachute glide or a guided bomb slew. It then
 * sweeps that step's segment through FindHit, which keeps the nearest of shield, hitbox and world
 * contacts and hands it to ShieldDetonate or Detonate. BeginMode creates the component, runs
 * LaunchMode and registers it only if that succeeds. RunMode then re-locks the target and consumes
 * the second-stamped events in _modeEvents once _t passes them. The Cosmetic flag keeps every
 * visual effect but skips damage, and DestroyEverything tears down everything the instance
 * spawned.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack : MonoBehaviour
    {
        /// <summary>
        /// Returns true once the projectile has run out of life or struck something, and false
        /// while it keeps flying; the guided kinds steer only while a live Tripod is locked.
        /// </summary>
        [HideFromIl2Cpp]
        private bool StepProjectile(MilProjectile p, float dt)
        {
            p.Life -= dt;
            p.Age += dt;
            // Life is checked before any movement, so an expired projectile just ends with no
            // blast and no Detonate call.
            if (p.Life <= 0f)
                return true;
            // Computed once per step; without a live target, the guided kinds keep their current
            // velocity, and the Rocket then flies straight because its case adds no gravity.
            bool haveTarget = _lockedTripod != null && !_lockedTripod.IsDead;

            // Engine smoke trails - the cloud of a visible missile, not particles.
            if (p.Kind == ProjectileKind.Rocket ||
                (p.Kind == ProjectileKind.Javelin && p.Ignited))
            {
                // At most one puff per call: once the timer hits zero it resets to 0.035 s, so a
                // long frame does not produce a burst of puffs.
                p.SmokeT -= dt;
                if (p.SmokeT <= 0f)
                {
                    p.SmokeT = 0.035f;
                    BattleFX.MissileSmoke(p.Pos, p.Kind == ProjectileKind.Javelin ? 0.8f : 1f);
                }
            }

            switch (p.Kind)
            {
                case ProjectileKind.TankShell:
                    // Velocity is changed before the position step below, so this frame's gravity
                    // already bends this frame's movement.
                    p.Vel.y -= Gravity * dt;
                    break;

                case ProjectileKind.Rocket:
                    if (haveTarget)
                    {
                        // RotateTowards caps the turn at p.Turn*dt radians, so a Turn of 2 at dt
                        // 0.02 swings the heading at most 0.04 rad, about 2.3 degrees; the zero
                        // magnitude delta keeps n a unit vector, and speed then grows by Accel*dt
                        // up to MaxSpeed.
                        Vector3 want = (_lockedTripod.GetAimPoint() - p.Pos).normalized;
                        Vector3 n = Vector3.RotateTowards(p.Vel.normalized, want,
                                                          p.Turn * dt, 0f);
                        p.Speed = Mathf.Min(p.MaxSpeed, p.Speed + p.Accel * dt);
                        p.Vel = n * p.Speed;
                    }
                    break;

                case ProjectileKind.Cannon:
                    // A quarter of normal gravity, so the ball drops far less over the same
                    // distance than a tank shell.
                    p.Vel.y -= (Gravity * 0.25f) * dt; // iron ball
                    break;

                case ProjectileKind.Javelin:
                    // Unlit, the missile falls under full gravity for its first 0.35 s of age,
                    // then ignites once with a blast thrown back along -Vel; after that it gets no
                    // gravity at all.
                    if (!p.Ignited)
                    {
                        p.Vel.y -= Gravity * dt;
                        if (p.Age >= 0.35f)
                        {
                            p.Ignited = true;
                            BattleFX.MuzzleBlast(p.Pos, -p.Vel, 0.5f, false);
                        }
                    }
                    else if (haveTarget)
                    {
                        Vector3 aim = _lockedTripod.GetAimPoint();
                        // Javelin pops up then dives at the aim point.
                        Vector3 want;
                        Vector3 horiz = new Vector3(aim.x - p.Pos.x, 0f, aim.z - p.Pos.z);
                        // The missile climbs while it is below the climb height over the aim point
                        // and more than 70 units away horizontally. Its waypoint is 35% of the
                        // horizontal gap ahead and 15 units above that height: with 200 units to
                        // go, it aims 70 units forward. Once inside 70 units or above the height,
                        // it turns straight at the aim point, which makes the dive.
                        bool needClimb = p.Pos.y < aim.y + JavelinClimbHeight && horiz.magnitude > 70f;
                        if (needClimb)
                            want = new Vector3(p.Pos.x + horiz.x * 0.35f, aim.y + JavelinClimbHeight + 15f,
                                               p.Pos.z + horiz.z * 0.35f);
                        else
                            want = aim;
                        // Same limited turn and speed ramp as the Rocket, but toward whichever
                        // point was chosen above.
                        Vector3 n = Vector3.RotateTowards(p.Vel.normalized, (want - p.Pos).normalized,
                                                          p.Turn * dt, 0f);
                        p.Speed = Mathf.Min(p.MaxSpeed, p.Speed + p.Accel * dt);
                        p.Vel = n * p.Speed;
                    }
                    break;

                case ProjectileKind.DumbBomb:
                    p.Vel.y -= Gravity * dt;
                    if (p.Src != null)
                    {
                        // Doppler as it falls.
                        float ground = _lockedTripod != null ? _lockedTripod.GroundY : p.Pos.y - 50f;
                        // frac is the share of the drop still left; with StartY 300 and ground 0,
                        // a bomb at 150 gives 0.5 and a pitch of 1.175, falling to 0.75 at the
                        // ground. The Max(1) keeps the divisor positive when StartY is at or below
                        // the ground.
                        float frac = Mathf.Clamp01((p.Pos.y - ground) / Mathf.Max(1f, p.StartY - ground));
                        p.Src.pitch = Mathf.Lerp(0.75f, 1.6f, frac);
                    }
                    break;

                case ProjectileKind.Moab:
                    // Free fall for the first 0.8 s of age, then the chute opens; the ChuteOpen
                    // flag makes the opening happen only once.
                    if (p.Age < 0.8f)
                    {
                        p.Vel.y -= Gravity * dt; // chute not open yet
                    }
                    else
                    {
                        if (!p.ChuteOpen)
                        {
                            p.ChuteOpen = true;
                            if (p.Chute != null)
                                p.Chute.SetActive(true);
                        }
                        // The fall speed eases toward -MoabDescent at 30 units/s per second
                        // instead of jumping there, so the chute visibly brakes the drop.
                        p.Vel.y = Mathf.MoveTowards(p.Vel.y, -MoabDescent, 30f * dt);
                        // Without a live target, the load drifts toward the stored p.Target
                        // instead.
                        Vector3 aimAt = haveTarget ? _lockedTripod.GroundPosition : p.Target;
                        Vector3 toAim = new Vector3(aimAt.x - p.Pos.x, 0f, aimAt.z - p.Pos.z);
                        // ttg estimates the seconds left at steady descent, at least 1. The wanted
                        // horizontal speed closes the remaining gap in that time, capped at 30: a
                        // 120-unit gap with a 200-unit drop at 20 units/s gives ttg 10 and 12
                        // units/s. The current drift then moves toward it at 12 units/s per
                        // second.
                        float ttg = Mathf.Max(1f, (p.Pos.y - aimAt.y) / MoabDescent);
                        Vector3 wantH = Vector3.ClampMagnitude(toAim / ttg, 30f);
                        Vector3 curH = new Vector3(p.Vel.x, 0f, p.Vel.z);
                        Vector3 newH = Vector3.MoveTowards(curH, wantH, 12f * dt);
                        p.Vel = new Vector3(newH.x, p.Vel.y, newH.z);
                    }
                    // The canopy rides 17 units above the load and stays level; each of the four
                    // rigging lines uses two points, so Lines needs at least eight positions.
                    if (p.Chute != null && p.ChuteOpen)
                    {
                        Vector3 above = p.Pos + Vector3.up * 17f;
                        p.Chute.transform.position = above;
                        p.Chute.transform.rotation = Quaternion.identity;
                        if (p.Lines != null)
                        {
                            Vector3 load = p.Pos + Vector3.up * 4.6f;
                            for (int i = 0; i < 4; i++)
                            {
                                // Anchor angles start at 0.4 rad and step a quarter turn, which
                                // places the four line tops 7 units out around the canopy and 1.2
                                // below its centre.
                                float a = i * Mathf.PI * 0.5f + 0.4f;
                                p.Lines.SetPosition(i * 2, load);
                                p.Lines.SetPosition(i * 2 + 1, above + new Vector3(Mathf.Cos(a) * 7f, -1.2f, Mathf.Sin(a) * 7f));
                            }
                        }
                    }
                    break;

                case ProjectileKind.Bomb:
                case ProjectileKind.Jdam:
                    // Gravity still applies to guided bombs; steering changes only the horizontal
                    // velocity, and the vertical part carries over into needV unchanged.
                    p.Vel.y -= Gravity * dt;
                    if (haveTarget)
                    {
                        // Guided: slew toward the circle point.
                        Vector3 aim = _lockedTripod.GetAimPoint();
                        float drop = Mathf.Max(1f, p.Pos.y - aim.y);
                        // tti is the free-fall time for the height left, plus 0.05 s. A 100-unit
                        // drop with a Gravity of 9.81 gives about 4.57 s, so a 46-unit offset asks
                        // for about 10 units/s sideways, reached at no more than 45 units/s per
                        // second.
                        float tti = Mathf.Sqrt(2f * drop / Gravity) + 0.05f;
                        Vector3 needV = new Vector3((aim.x - p.Pos.x) / tti,
                                                    p.Vel.y,
                                                    (aim.z - p.Pos.z) / tti);
                        p.Vel = Vector3.MoveTowards(p.Vel, needV, 45f * dt);
                    }
                    if (p.Src != null)
                    {
                        float ground = _lockedTripod != null ? _lockedTripod.GroundY : p.Pos.y - 50f;
                        float frac = Mathf.Clamp01((p.Pos.y - ground) / Mathf.Max(1f, p.StartY - ground));
                        p.Src.pitch = Mathf.Lerp(0.75f, 1.6f, frac);
                    }
                    break;
            }

            // The movement segment is checked for contacts before the projectile moves; Bomb and
            // Moab skip the shield test, so they pass through the bubble and hit what lies inside.
            Vector3 step = p.Vel * dt;
            float len = step.magnitude;
            Vector3 from = p.Pos;
            Vector3 to = from + step;

            Vector3 hitPoint;
            Vector3 hitNormal;
            TripodHitbox hitbox;
            TripodController shieldTripod;
            if (FindHit(from, step, len, p.Kind != ProjectileKind.Bomb && p.Kind != ProjectileKind.Moab,
                        out hitPoint, out hitNormal, out hitbox, out shieldTripod))
            {
                // A shield contact takes a separate path; FindHit only reports shieldTripod when
                // the shield was the nearest contact.
                if (shieldTripod != null)
                    ShieldDetonate(p, hitPoint, hitNormal, shieldTripod);
                else
                    Detonate(p, hitPoint, hitNormal, hitbox);
                return true;
            }

            // The projectile moves only when nothing was struck, and a struck projectile keeps its
            // old position.
            p.Pos = to;
            p.T.position = to;
            // The rotation is skipped below 0.1 units/s because LookRotation needs a non-zero
            // direction.
            if (p.Vel.sqrMagnitude > 0.01f)
                p.T.rotation = Quaternion.LookRotation(p.Vel);
            return false;
        }

        // Shields first, then the hitboxes, then a plain world ray for the
        // ground and buildings.
        [HideFromIl2Cpp]
        private bool FindHit(Vector3 p0, Vector3 step, float stepLen, bool testShields,
                             out Vector3 point, out Vector3 normal, out TripodHitbox hitbox,
                             out TripodController shieldTripod)
        {
            // The out values get defaults first because C# requires them on every return; on a
            // miss, the caller sees p0 and an upward normal.
            point = p0;
            normal = Vector3.up;
            hitbox = null;
            shieldTripod = null;
            // A near-zero step would make the division below blow up, so it counts as no hit.
            if (stepLen < 0.0001f)
                return false;

            Vector3 dir = step / stepLen;
            Ray ray = new Ray(p0, dir);
            // best starts past the segment's end, so any contact within stepLen can win. Every
            // later test must be strictly closer, so the nearest contact wins whatever its kind,
            // and a tie keeps the one found first.
            float best = stepLen + 1f;
            bool found = false;

            // A shell that clips the shield hits the bubble first.
            if (testShields && Main.ActiveTripods != null)
                for (int s = 0; s < Main.ActiveTripods.Count; s++)
                {
                    TripodController ts = Main.ActiveTripods[s];
                    if (ts == null || ts.IsDead)
                        continue;
                    Vector3 sp, sn;
                    // The shield test works on the whole segment p0..p0+step, and its contact
                    // distance is measured here from p0.
                    if (ts.ShieldSegmentHit(p0, p0 + step, out sp, out sn))
                    {
                        float ds = Vector3.Distance(p0, sp);
                        if (ds < best)
                        {
                            best = ds;
                            point = sp;
                            normal = sn;
                            shieldTripod = ts;
                            found = true;
                        }
                    }
                }

            List<TripodHitbox> all = TripodHitbox.All;
            for (int i = 0; i < all.Count; i++)
            {
                TripodHitbox hb = all[i];
                if (hb == null || hb.Col == null || hb.Controller == null || hb.Controller.IsDead)
                    continue;

                Bounds b = hb.Col.bounds;
                // A cheap rejection test: colliders whose bounds sphere, the half-diagonal plus
                // 0.5, the segment never comes near are skipped before the exact per-collider
                // raycast.
                if (!SegmentNear(p0, dir, stepLen, b.center, b.extents.magnitude + 0.5f))
                    continue;

                RaycastHit rh;
                // Collider.Raycast checks only this collider, out to the step length.
                if (hb.Col.Raycast(ray, out rh, stepLen) && rh.distance < best)
                {
                    best = rh.distance;
                    point = rh.point;
                    normal = rh.normal;
                    hitbox = hb;
                    // A closer hitbox overrides an earlier shield contact, so the shield reference
                    // is cleared.
                    shieldTripod = null;
                    found = true;
                }
            }

            // Ground, forest rooftops, buildings - whatever is solid.
            RaycastHit world;
            // The mask ~0 covers every layer and triggers are ignored. A hitbox collider also
            // found by this ray at the same distance stays a hitbox hit, because only a strictly
            // closer world hit replaces it.
            if (Physics.Raycast(p0, dir, out world, stepLen, ~0,
                                QueryTriggerInteraction.Ignore) &&
                world.distance < best)
            {
                best = world.distance;
                point = world.point;
                normal = world.normal;
                hitbox = null;
                shieldTripod = null;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Finds the point on the segment nearest to center by projecting onto the unit vector dir
        /// and clamping to 0..len. With p0 at the origin, dir +x, len 10, center (15,0,3) and
        /// radius 6, t clamps to 10, and the squared distance of 34 is within 36.
        /// </summary>
        private static bool SegmentNear(Vector3 p0, Vector3 dir, float len, Vector3 center, float radius)
        {
            float t = Mathf.Clamp(Vector3.Dot(center - p0, dir), 0f, len);
            Vector3 closest = p0 + dir * t;
            return (center - closest).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// The effect sizes and damage calls differ by kind, and Cosmetic suppresses only the
        /// damage. Shield contacts never come here.
        /// </summary>
        [HideFromIl2Cpp]
        private void Detonate(MilProjectile p, Vector3 point, Vector3 normal, TripodHitbox hitbox)
        {
            switch (p.Kind)
            {
                case ProjectileKind.TankShell:
                    ExplosionVFX.SpawnAt(point, 8f);
                    if (!Cosmetic)
                        TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Rocket:
                    ExplosionVFX.SpawnAt(point, 7f);
                    if (!Cosmetic)
                        TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Javelin:
                    ExplosionVFX.SpawnAt(point, 8f);
                    if (!Cosmetic)
                        TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Cannon:
                    // The cannon ball has no splash damage: it damages only a hitbox it struck
                    // directly, shows sparks in Cosmetic mode, and throws up dirt on any other
                    // surface.
                    if (hitbox != null && Cosmetic)
                        ExplosionVFX.SpawnImpactSparks(point, normal, false, 5);
                    else if (hitbox != null)
                        hitbox.ApplyHit(p.Damage, point, normal, false, HitSource.Ordnance);
                    else
                        BattleFX.DirtSpout(point, normal);
                    break;
                case ProjectileKind.Bomb:
                    // The Bomb ignores p.Damage and p.Radius and uses BombImpact's fixed
                    // BombRadius and BombDamage.
                    BombImpact(point);
                    break;
                case ProjectileKind.DumbBomb:
                    ExplosionVFX.SpawnAt(point, 11f);
                    BattleFX.Aftershocks(point, 11f, UnityEngine.Random.Range(1, 3));
                    ExplosionVFX.ShakeFromDistance(point, 450f, 0.5f, 0.5f);
                    if (!Cosmetic)
                        TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, false);
                    break;
                case ProjectileKind.Jdam:
                    ExplosionVFX.SpawnAt(point, 15f);
                    BattleFX.DustRing(point, 25f);
                    BattleFX.Aftershocks(point, 15f, 3);
                    if (!Cosmetic)
                        TripodHitbox.ApplyExplosionDamage(point, p.Radius, p.Damage, true);
                    ExplosionVFX.ShakeFromDistance(point, 600f, 0.6f, 0.6f);
                    break;
                case ProjectileKind.Moab:
                    LastResortBlast(point);
                    break;
            }
        }

        // A hit on the shield bubble: a blast sized by the ordnance, damage
        // straight to the Tripod, and an impact on the shield.
        [HideFromIl2Cpp]
        private void ShieldDetonate(MilProjectile p, Vector3 point, Vector3 normal, TripodController t)
        {
            // Only TankShell, Javelin, Rocket, DumbBomb, Jdam and Cannon can reach this path,
            // because Bomb and Moab skip the shield test in FindHit; the default branch therefore
            // serves the Cannon.
            float strength;
            switch (p.Kind)
            {
                case ProjectileKind.TankShell:
                    strength = 1f;
                    ExplosionVFX.Spawn(point, 7f);
                    break;
                case ProjectileKind.Javelin:
                    strength = 1f;
                    ExplosionVFX.Spawn(point, 7f);
                    break;
                case ProjectileKind.Rocket:
                    strength = 0.75f;
                    ExplosionVFX.Spawn(point, 6f);
                    break;
                case ProjectileKind.DumbBomb:
                    strength = 0.8f;
                    ExplosionVFX.Spawn(point, 9f);
                    break;
                case ProjectileKind.Jdam:
                    strength = 1f;
                    ExplosionVFX.Spawn(point, 12f);
                    break;
                default:
                    strength = 0.3f;
                    ExplosionVFX.SpawnImpactSparks(point, normal, true, 6);
                    break;
            }
            // The projectile's full damage goes straight to the Tripod, with no falloff by
            // distance. The shield impact effect plays even in Cosmetic mode.
            if (!Cosmetic)
                t.TakeDamage(p.Damage, false);
            t.OnShieldImpact(point, strength);
        }

        /// <summary>
        /// The stumble comes before the damage, and IsDead is checked again afterwards because the
        /// blast itself can kill the Tripod. Crippling it and zeroing DamageFloorFraction then
        /// apply only to a Tripod that survived; in MovieLoss the floor stays, so it survives.
        /// </summary>
        private void BombImpact(Vector3 point)
        {
            MelonLogger.Msg("[Military] B-2 bomb impact.");
            // The heavy hit happens on impact...
            if (!Cosmetic && _lockedTripod != null && !_lockedTripod.IsDead)
                _lockedTripod.TriggerHeavyStumble();

            // NaN is passed as the ground height when no Tripod is locked.
            float ground = _lockedTripod != null ? _lockedTripod.GroundY : float.NaN;
            ExplosionVFX.SpawnMicroNuke(point, 1f, ground);
            if (!Cosmetic)
                TripodHitbox.ApplyExplosionDamage(point, BombRadius, BombDamage, true);
            if (!Cosmetic && _lockedTripod != null && !_lockedTripod.IsDead)
            {
                _lockedTripod.SetCrippled();
                if (_mode != BattleMode.MovieLoss)
                    _lockedTripod.DamageFloorFraction = 0f;
            }

            ExplosionVFX.ShakeFromDistance(point, 1500f, 1f, 1.6f);
            ExplosionVFX.PulseControllers(1f, 1f);
        }

        private void DestroyEverything()
        {
            // Strike-only runs leave the Tripod's damage floor as it is; every other run zeroes it
            // on teardown.
            if (_lockedTripod != null && !_strikeOnly)
                _lockedTripod.DamageFloorFraction = 0f;

            for (int i = 0; i < _vehicles.Count; i++)
                if (_vehicles[i] != null && _vehicles[i].Go != null)
                    Destroy(_vehicles[i].Go);
            _vehicles.Clear();

            for (int i = 0; i < _aircraft.Count; i++)
                if (_aircraft[i] != null && _aircraft[i].Go != null)
                    Destroy(_aircraft[i].Go);
            _aircraft.Clear();

            // A parachute is a separate object that is placed in world space each step, so it is
            // destroyed on its own next to the projectile's object.
            for (int i = 0; i < _projectiles.Count; i++)
                if (_projectiles[i] != null)
                {
                    if (_projectiles[i].Go != null)
                        Destroy(_projectiles[i].Go);
                    if (_projectiles[i].Chute != null)
                        Destroy(_projectiles[i].Chute);
                }
            _projectiles.Clear();

            for (int i = 0; i < _javelins.Count; i++)
                if (_javelins[i] != null && _javelins[i].Go != null)
                    Destroy(_javelins[i].Go);
            _javelins.Clear();

            for (int i = 0; i < _helis.Count; i++)
                if (_helis[i] != null && _helis[i].Go != null)
                    Destroy(_helis[i].Go);
            _helis.Clear();

            for (int i = 0; i < _debris.Count; i++)
                if (_debris[i] != null && _debris[i].T != null)
                    Destroy(_debris[i].T.gameObject);
            _debris.Clear();

            _heatRayHeli = null;
            // The snap helicopter reference is released only when this instance owns it, so
            // teardown does not clear another battle's hold on it.
            if (_snapOwner == this)
            {
                _snapOwner = null;
                _snapHeli = null;
            }

            DestroyExtras();
        }

        [HideFromIl2Cpp]
        public BattleMode GetMode() { return _mode; }

        // --- battle modes ---------------------------------------------------
        [HideFromIl2Cpp]
        public static MilitaryCounterAttack BeginMode(BattleMode mode, TripodController target)
        {
            // With no target given, the nearest active Tripod is used; only AirAssault may go
            // ahead with no live Tripod, and its target can then be null.
            if (target == null)
                target = Main.GetNearestActiveTripod();
            if (target == null || target.IsDead)
            {
                if (mode != BattleMode.AirAssault)
                {
                    UberpodCage.Notify("MILITARY", "No Tripods to fight. Spawn one first.");
                    return null;
                }
            }

            GameObject go = new GameObject("TripodMilitary_" + mode.ToString());
            MilitaryCounterAttack mca = go.AddComponent<MilitaryCounterAttack>();
            if (mca == null)
            {
                Destroy(go);
                return null;
            }

            // A failed launch is logged and its object destroyed, and the instance is never added
            // to Main.ActiveMilitary, so only launched battles are tracked.
            try { mca.LaunchMode(mode, target); }
            catch (Exception ex)
            {
                MelonLogger.Error("[Military] " + mode + " failed: " + ex);
                Destroy(go);
                return null;
            }

            if (Main.ActiveMilitary != null)
                Main.ActiveMilitary.Add(mca);
            return mca;
        }

        // The quick call: always lands TWO C-17s for whichever Tripod we're
        // already fighting - so the shortcut stays fast and never starts a
        // second, invisible counterattack underneath an existing one.
        [HideFromIl2Cpp]
        public static void CallAirdrop()
        {
            TripodController t = Main.GetNearestActiveTripod();
            if (t == null)
            {
                UberpodCage.Notify("C-17 AIRDROP", "No Tripods to fight. Spawn one first.");
                return;
            }

            // Already fighting this one: the aircraft join that battle, never
            // a separate battle on the same Tripod, which would double-spawn
            // every vehicle and soldier.
            if (Main.ActiveMilitary != null)
                for (int i = 0; i < Main.ActiveMilitary.Count; i++)
                {
                    MilitaryCounterAttack c = Main.ActiveMilitary[i];
                    // Strike-only and Cosmetic battles are passed over, so the aircraft join only
                    // a full battle on the same Tripod, and only the first such battle in the
                    // list.
                    if (c != null && c.LockedTripod == t && !c._strikeOnly && !c.Cosmetic)
                    {
                        c.QueueAirdrop(2);
                        UberpodCage.Notify("C-17 AIRDROP",
                            "Two C-17s inbound with tanks, Humvees and paratroopers.");
                        return;
                    }
                }

            BeginMode(BattleMode.Airdrop, t);
            UberpodCage.Notify("C-17 AIRDROP",
                "Two C-17s inbound with tanks, Humvees and paratroopers.");
        }

        [HideFromIl2Cpp]
        private void LaunchMode(BattleMode mode, TripodController target)
        {
            // _t restarts at zero here, and every mode event and air wave time is measured against
            // it.
            _mode = mode;
            _lockedTripod = target;
            _t = 0f;
            _launched = true;

            // Direction from the Tripod toward the player.
            Vector3 player;
            bool playerOk = ExplosionVFX.TryGetPlayerHead(out player);
            Vector3 tp = target != null ? target.GroundPosition : player;
            // _basePlayerDir is the flat direction from the Tripod to the player and falls back to
            // world back when either is missing. A player within 1 unit horizontally gives too
            // short a vector, so the Tripod's backward facing is used instead.
            Vector3 dir = playerOk && target != null
                ? new Vector3(player.x - tp.x, 0f, player.z - tp.z)
                : Vector3.back;
            if (dir.sqrMagnitude < 1f)
                dir = target != null ? -target.Forward : Vector3.back;
            _basePlayerDir = dir.normalized;
            _modeCenter = playerOk ? player : tp;

            // The assets are loaded before any mode spawns units.
            EnsureAssets();

            switch (mode)
            {
                case BattleMode.GroundAssault:
                    LaunchGround(false);
                    // The second marks 25, 45 and 70 are consumed by RunGround through TakeEvent.
                    _modeEvents.AddRange(new[] { 25, 45, 70 });
                    Radio.Say("radio_air_inbound", 60f);
                    UberpodCage.Notify("GROUND ASSAULT", "Armour, infantry and a convoy are moving in. C-17s, HIMARS and artillery to follow.");
                    break;
                case BattleMode.AirAssault:
                    _strikeOnly = false;
                    _heliLeaveAt = 70f;
                    UberpodCage.Notify("AIR ASSAULT", "Every aircraft we have is in the air. Look up!");
                    Radio.Say("radio_air_inbound", 60f);
                    break;
                case BattleMode.MovieLoss:
                    // MovieLoss relies on a non-null target, which BeginMode guarantees for every
                    // mode except AirAssault.
                    target.DamageFloorFraction = 0.85f;
                    _fightScale = 0.32f;
                    _heliLeaveAt = float.MaxValue;   // the gunship stays till the end
                    LaunchGround(true);
                    Battleships.Deploy(target, false);
                    _modeEvents.AddRange(new[] { 1, 20, 40, 60, 80, 100, 120 });
                    Radio.Say("radio_air_inbound", 60f);
                    UberpodCage.Notify("EVERYTHING WE HAVE", "The whole army is moving in. This is it.");
                    break;
                case BattleMode.Airdrop:
                    QueueAirdrop(2);
                    break;
            }
            MelonLogger.Msg("[Military] " + mode + " launched.");
        }

        [HideFromIl2Cpp]
        private void LaunchGround(bool movie)
        {
            Vector3 tp = _lockedTripod.GroundPosition;

            // A large stretch of water on the map: no ground vehicles, only
            // infantry and Javelin teams.
            bool swampGround = FluidLabBridge.HasLiquids &&
                FluidLabBridge.LargestWaterSpan() >= NoGroundVehiclesWaterSpan;
            if (!swampGround)
            {
                // Armour line first, with Leopard 2 models mixed in when available.
                float[] tankAngles = { -18f, 18f, -32f, 32f, -8f, 8f };
                // Tank i sits at 320 + 18i, from 320 to 374 units with six tanks. The odd slots
                // use the Leopard 2 model when one is available.
                int tanks = movie ? 6 : 4;
                for (int i = 0; i < tanks; i++)
                {
                    float ang = tankAngles[i];
                    float dist = 320f + 18f * i;
                    if ((i & 1) == 1 && VehicleAvailable("Leopard2"))
                        SpawnModelAt("Leopard2", tp, ang, dist, 0);
                    else
                        SpawnVehicle(true, tp, ang, dist);
                }

                // Fast Humvee screen.
                float[] humAngles = { -48f, 48f, -62f, 62f };
                // Three or four Humvees at 300, 312, 324 and 336 units, each falling back to a
                // generic wheeled vehicle when the model is missing.
                for (int i = 0; i < (movie ? 4 : 3); i++)
                    if (VehicleAvailable("Humvee"))
                        SpawnModelAt("Humvee", tp, humAngles[i], 300f + 12f * i, 1);
                    else
                        SpawnVehicle(false, tp, humAngles[i], 300f + 12f * i);

                // Flanks: a wheeled pair out at 345m.
                SpawnVehicle(false, tp, -76f, 345f);
                SpawnVehicle(false, tp, 76f, 345f);

                // The supply convoy, from a random side.
                SpawnConvoy(tp, UnityEngine.Random.value < 0.5f ? 1f : -1f);
            }

            // Javelin teams on both wings of the armour.
            float[] jAngles = { -72f, 72f, -95f, 95f };
            // Four teams at 215, 230, 245 and 260 units; the index also staggers their first shot
            // times.
            for (int i = 0; i < 4; i++)
                SpawnJavelinTeam(tp, jAngles[i], 215f + 15f * i, i);

            // Infantry squads close on the Tripod from several directions;
            // movie mode sends more of them.
            if (Soldiers.Available)
            {
                float[] angles = { -28f, -10f, 10f, 28f, -42f, 42f };
                int squads = movie ? 6 : 4;
                for (int i = 0; i < squads; i++)
                {
                    // Squads are spread by angle around the Tripod-to-player direction at 290 to
                    // 325 units, with six soldiers each.
                    Vector3 dir = Quaternion.Euler(0f, angles[i], 0f) * _basePlayerDir;
                    Soldiers.SpawnSquad(tp + dir * (300f + UnityEngine.Random.Range(-10f, 25f)),
                                        _lockedTripod, 6,
                                        UnityEngine.Random.Range(125f, 165f), movie);
                }
            }

            if (movie)
            {
                // _heliDone is set before the gunships spawn, the same as the AirAssault Apache
                // wave does.
                _heliDone = true;
                SpawnHelicopters();
            }
        }

        [HideFromIl2Cpp]
        private void SpawnJavelinTeam(Vector3 tp, float ang, float dist, int i)
        {
            // FindDrySpot can change ang and dist through ref; when it fails, no team is placed.
            if (!FindDrySpot(tp, ref ang, ref dist, float.MaxValue))
                return;
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * _basePlayerDir;
            Vector3 pos = tp + dir * dist;
            Vector3 groundNormal;
            pos.y = GroundAt(pos, out groundNormal);

            MilJavelinTeam t = new MilJavelinTeam();
            t.Pos = pos;
            // The first shot waits 3 to 7 s plus 2 s per index, so team 3 waits 9 to 13 s.
            t.Timer = UnityEngine.Random.Range(3f, 7f) + i * 2f;
            t.Go = new GameObject("MilJavelinTeam");
            // The team is parented to this component's object, with fully 3D audio heard from 25
            // to 900 units and no doppler.
            t.Go.transform.SetParent(transform, false);
            t.Go.transform.position = pos + Vector3.up * 1.5f;
            t.Src = t.Go.AddComponent<AudioSource>();
            t.Src.playOnAwake = false;
            t.Src.spatialBlend = 1f;
            t.Src.rolloffMode = AudioRolloffMode.Logarithmic;
            t.Src.minDistance = 25f;
            t.Src.maxDistance = 900f;
            t.Src.dopplerLevel = 0f;
            _javelins.Add(t);
        }

        // --- per-frame -------------------------------------------------------
        [HideFromIl2Cpp]
        private void RunMode(float dt)
        {
            // Re-acquire a dead target: follow-me, never idle.
            if (_lockedTripod == null || _lockedTripod.IsDead)
            {
                // When a target dies, the battle switches to the nearest live Tripod. MovieLoss
                // sets the 0.85 damage floor on the newcomer, as LaunchMode did on the first.
                TripodController fresh = Main.GetNearestActiveTripod();
                if (fresh != null && !fresh.IsDead)
                {
                    _lockedTripod = fresh;
                    if (_mode == BattleMode.MovieLoss)
                        fresh.DamageFloorFraction = 0.85f;
                }
            }
            // This flag is refreshed every call, and RunGround and RunAir use it to hold back
            // strikes.
            _targetDead = _lockedTripod == null || _lockedTripod.IsDead;

            // Airdrop has no case here, so only the shared soldier steering below runs for it.
            switch (_mode)
            {
                case BattleMode.GroundAssault:
                    RunGround();
                    break;
                case BattleMode.AirAssault:
                    RunAir();
                    break;
                case BattleMode.MovieLoss:
                    RunMovie(dt);
                    break;
            }

            // Keep steering the Tripod at soldier clusters while any soldiers
            // are left alive.
            _modeSoldierT -= dt;
            // The timer resets only when every condition passes, so while the check fails it stays
            // at or below zero and is retried on every call.
            if (_modeSoldierT <= 0f && !_targetDead && Soldiers.AliveCount > 0)
            {
                // The next check comes 4 to 6.5 s later in MovieLoss and 10.4 to 16.9 s later
                // otherwise.
                _modeSoldierT = (_mode == BattleMode.MovieLoss ? 5f : 13f) * UnityEngine.Random.Range(0.8f, 1.3f);

                Vector3 c;
                // A new point is requested only while the Tripod is not already attacking one.
                if (SoldierCluster(out c) && !_lockedTripod.IsAttackingPoint)
                    _lockedTripod.RequestAttackPoint(c, 600f, true);
            }
        }

        [HideFromIl2Cpp]
        private bool TakeEvent(int at)
        {
            for (int i = 0; i < _modeEvents.Count; i++)
                if (_modeEvents[i] == at && _t >= at)
                {
                    _modeEvents.RemoveAt(i);
                    return true;
                }
            return false;
        }

        [HideFromIl2Cpp]
        private void RunGround()
        {
            if (TakeEvent(25))
                QueueAirdrop(2);            // more armour even if we killed the first lot
            // TakeEvent runs before the death check, so the 45 s event is consumed even when the
            // target is dead and its salvo never comes later.
            if (TakeEvent(45) && !_targetDead)
                StartHimars(12, false);     // salvo in
            if (TakeEvent(70) && !_targetDead)
                StartHimars(10, true);      // final sortie
        }

        [HideFromIl2Cpp]
        private void RunAir()
        {
            // Wave times in seconds.
            float[] waveTimes = { 0.2f, 4f, 8f, 10f, 14f, 20f, 26f, 32f, 36f, 42f, 50f };
            // Waves go out one per call in order, each waiting until _t passes its time, so
            // several overdue waves fire on consecutive calls and not all at once.
            if (_airWave >= waveTimes.Length)
                return;
            if (_t < waveTimes[_airWave])
                return;

            // Headings are measured from the side facing away from the player.
            float baseYaw = Mathf.Atan2(_basePlayerDir.x, _basePlayerDir.z) * Mathf.Rad2Deg + 180f;
            // The formation flights always fly, but the damaging passes and gunships need a live
            // target.
            bool strike = !_targetDead;

            switch (_airWave)
            {
                case 0: // F-22s straight in: dogfight + a bomb
                    FlyFormation(AircraftKind.F22, 4, baseYaw, 110f, 290f, 22f);
                    if (strike) SpawnPass(AircraftKind.F22, true, 0f, 0f);
                    break;
                case 1: // F-18s from the wings
                    FlyFormation(AircraftKind.FA18, 2, baseYaw + 90f, 90f, 240f, 26f);
                    if (strike) { SpawnPass(AircraftKind.FA18, true, -16f, 0f); SpawnPass(AircraftKind.FA18, true, 16f, 0.7f); }
                    break;
                case 2: // A-10s on the deck
                    FlyFormation(AircraftKind.A10, 2, baseYaw + 200f, 65f, 115f, 30f);
                    if (strike) SpawnPass(AircraftKind.A10, true, 0f, 0f);
                    break;
                case 3: // Apaches
                    FlyHelis(baseYaw + 30f);
                    if (strike) { _heliDone = true; SpawnHelicopters(); }
                    break;
                case 4: // a Reaper
                    FlyFormation(AircraftKind.MQ9, 1, baseYaw - 60f, 380f, 55f, 0f);
                    if (strike) SpawnPass(AircraftKind.MQ9, true, 0f, 0f);
                    break;
                case 5: // B-2s
                    FlyFormation(AircraftKind.B2, 2, baseYaw + 135f, 520f, 75f, 90f);
                    break;
                case 6: // B-52s with the heavy bombs
                    FlyFormation(AircraftKind.B52, 3, baseYaw + 45f, 650f, 105f, 110f);
                    if (strike) SpawnPass(AircraftKind.B52, true, 0f, 0f);
                    break;
                case 7: // last C-17s
                    FlyCargo(baseYaw + 270f);
                    break;
                case 8: // AC-130 gunship at the end
                    if (strike) StartAC130(40f);
                    break;
                case 9: // second dogfight wave
                    FlyFormation(AircraftKind.F22, 2, baseYaw + 180f, 55f, 330f, 18f);
                    break;
                case 10: // last B-2s
                    if (strike) SpawnPass(AircraftKind.B2, true, 0f, 0f);
                    break;
            }

            _airWave++;
            // The wrap-up deadline is set once, 70 s after the final wave.
            if (_airWave == waveTimes.Length)
                _modeEndAt = _t + 70f; // last wave flown; helis wrap up and go
        }
    }
}
