/*
 * Runs friendly aircraft passes against the locked walking machine and fires each aircraft's
 * weapons. SpawnPass takes per-kind numbers from SpecFor and lays a straight ground track from the
 * player's head toward the target's aim point. It builds the mesh, audio and afterburner objects
 * and adds the aircraft to _aircraft. Each frame UpdateAircraft ages every aircraft, places it
 * with MoveAircraft and removes it once its pass is over. It then calls that kind's weapon
 * routine, which compares Along (the aircraft's distance along the track) with AlongOf (the
 * target's projected distance) to decide when to fire. Bomb routines also add the free-fall time
 * sqrt(2h/g) to that comparison.
 */
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack : MonoBehaviour
    {
        /// <summary>
        /// Launches one rocket from 6 m above the vehicle, mostly upward (70) with 30 forward and
        /// up to 9 sideways; with no sideways part the launch speed is sqrt(70² + 30²) ≈ 76.2. The
        /// real launch clip plays only when rocketlaunch.wav exists; otherwise tankfire plays at a
        /// higher pitch.
        /// </summary>
        [HideFromIl2Cpp]
        private void FireRocket(MilVehicle v)
        {
            Vector3 muzzle = v.T.position + v.T.up * 6f;
            Vector3 sideways = v.T.right * Random.Range(-9f, 9f);
            Vector3 vel = Vector3.up * 70f + v.T.forward * 30f + sideways;
            MilProjectile r = SpawnProjectile(ProjectileKind.Rocket, muzzle, vel, 12f,
                RocketDamage, RocketRadius, new Vector3(0.9f, 0.9f, 5.5f),
                _matRocket, 1.3f, 1.2f, new Color(0.9f, 0.9f, 0.95f));
            // SpawnProjectile can return null, so the speed tuning, muzzle flash and sound happen
            // only for a rocket that was actually created.
            if (r != null) { r.Speed = vel.magnitude; r.MaxSpeed = 190f; r.Accel = 110f; r.Turn = 2.1f; BattleFX.MuzzleBlast(muzzle, Vector3.up, 0.8f); if (AssetLoader.HasFile("rocketlaunch.wav")) PlayClip(v.Src, AssetLoader.ClipOr("rocketlaunch", "tankfire"), 0.8f, Random.Range(0.94f, 1.06f)); else PlaySound(v.Src, "tankfire", 0.55f, 1.45f); }
        }

        /// <summary>
        /// Pitch is set on the shared source before PlayOneShot and stays on the source after the
        /// call.
        /// </summary>
        private static void PlayClip(AudioSource src, AudioClip clip, float volume, float pitch) { if (src == null || clip == null) return; src.pitch = pitch; src.PlayOneShot(clip, volume); }
        /// <summary>
        /// Silently does nothing when the source is missing or no clip of that name loads.
        /// </summary>
        private static void PlaySound(AudioSource src, string clipName, float volume, float pitch) { if (src == null) return; AudioClip clip = AssetLoader.GetClip(clipName); if (clip == null) return; src.pitch = pitch; src.PlayOneShot(clip, volume); }

        // ------------------------------ aircraft passes ------------------------------

        private void SpawnAircraft(AircraftKind kind) { SpawnPass(kind, false, 0f, 0f); }

        /// <summary>
        /// Per-kind pass numbers: Over is the height above the player's head at the start,
        /// HoodClear the height above the target's aim point at the end, Lead the seconds of flight
        /// before reaching the player, and Exit the distance flown past the target. Any kind
        /// without its own case, including the B-2, takes the default branch. For the F/A-18, speed
        /// 250 and Lead 2.6 give a run-in of 650 m.
        /// </summary>
        [HideFromIl2Cpp]
        private static PassSpec SpecFor(AircraftKind kind)
        {
            PassSpec sp = new PassSpec();
            sp.ClipPitch = 1f; sp.ClipVolume = 1f;
            switch (kind)
            {
                case AircraftKind.F22:
                    sp.Speed = F22Speed; sp.Over = 34f; sp.HoodClear = 45f; sp.Lead = 2.2f;
                    sp.Length = F22Length; sp.Exit = 650f; sp.Clip = "f22flyover";
                    break;
                case AircraftKind.A10:
                    sp.Speed = A10Speed; sp.Over = 28f; sp.HoodClear = 38f; sp.Lead = 3.5f;
                    sp.Length = A10Length; sp.Exit = 500f; sp.Clip = "a10flyover";
                    break;
                case AircraftKind.B52:
                    sp.Speed = 68f; sp.Over = 165f; sp.HoodClear = 150f; sp.Lead = 5f;
                    sp.Length = 48f; sp.Exit = 600f; sp.Clip = "b2flyover"; sp.ClipPitch = 0.8f;
                    // A dedicated clip replaces the pitched-down B-2 clip only when its file is
                    // present, and it also resets the pitch and lowers the volume.
                    if (AssetLoader.HasFile("b52flyover.wav")) { sp.Clip = "b52flyover"; sp.ClipPitch = 1f; sp.ClipVolume = 0.45f; }
                    break;
                case AircraftKind.MQ9:
                    sp.Speed = 55f; sp.Over = 230f; sp.HoodClear = 240f; sp.Lead = 3f;
                    sp.Length = 11f; sp.Exit = 450f; sp.Clip = "jetflyover"; sp.ClipPitch = 1.9f; sp.ClipVolume = 0.25f;
                    // The drone's fallback is a jet clip pitched to 1.9, swapped for the
                    // pitched-up c130flyover clip when that file exists.
                    if (AssetLoader.HasFile("c130flyover.wav")) { sp.Clip = "c130flyover"; sp.ClipPitch = 1.45f; sp.ClipVolume = 0.22f; }
                    break;
                case AircraftKind.FA18:
                    sp.Speed = 250f; sp.Over = 40f; sp.HoodClear = 48f; sp.Lead = 2.6f;
                    sp.Length = 18f; sp.Exit = 650f; sp.Clip = "jetflyover";
                    break;
                case AircraftKind.C130:
                    sp.Speed = 85f; sp.Over = 190f; sp.HoodClear = 220f; sp.Lead = 5f;
                    sp.Length = 30f; sp.Exit = 650f; sp.Clip = "b2flyover"; sp.ClipPitch = 1.25f;
                    if (AssetLoader.HasFile("c130flyover.wav")) { sp.Clip = "c130flyover"; sp.ClipPitch = 1f; sp.ClipVolume = 0.4f; }
                    break;
                default: // B2
                    sp.Speed = B2Speed; sp.Over = 110f; sp.HoodClear = B2Height; sp.Lead = 5f;
                    sp.Length = B2Length; sp.Exit = 500f; sp.Clip = "b2flyover"; sp.ClipVolume = 0.6f;
                    break;
            }
            return sp;
        }

        /// <summary>
        /// Returns null, with nothing spawned, when no target is locked or no mesh exists for the
        /// kind. The strike flag and leadExtra only change loadout, run-in length and the radio
        /// call.
        /// </summary>
        [HideFromIl2Cpp]
        private MilAircraft SpawnPass(AircraftKind kind, bool strike, float lateral, float leadExtra)
        {
            if (_lockedTripod == null) return null;
            PassSpec sp = SpecFor(kind);

            Mesh mesh = AssetLoader.GetAircraftMesh(kind, sp.Length);
            if (mesh == null) { MelonLogger.Warning("[Military] No mesh for " + kind + "; skipping that aircraft."); return null; }

            Vector3 tripod = _lockedTripod.GetAimPoint();
            Vector3 head;
            // Without a tracked head, the pass starts 350 m from the target's ground position
            // along _basePlayerDir at standing eye height.
            if (!ExplosionVFX.TryGetPlayerHead(out head)) head = _lockedTripod.GroundPosition + _basePlayerDir * 350f + Vector3.up * 1.7f;

            Vector3 toTarget = new Vector3(tripod.x - head.x, 0f, tripod.z - head.z);
            float along0 = toTarget.magnitude;
            // When the player is within 30 m of the target horizontally, the direction is taken
            // from the reversed base player direction, or world forward if that is near zero. The
            // distance is then forced to 30 so later divisions and ramps stay positive.
            if (along0 < 30f) { toTarget = -_basePlayerDir; if (toTarget.sqrMagnitude < 0.01f) toTarget = Vector3.forward; toTarget.Normalize(); along0 = 30f; }
            else toTarget /= along0;
            // Horizontal perpendicular to the track; for a track of (0,0,1) this gives (1,0,0).
            Vector3 right = new Vector3(toTarget.z, 0f, -toTarget.x);

            MilAircraft a = new MilAircraft();
            a.Kind = kind; a.Speed = sp.Speed; a.Length = sp.Length; a.Strike = strike;
            a.Dir = toTarget; a.Right = right; a.DirYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            // The track origin is the spot under the player's head, shifted sideways by lateral;
            // Along is measured from here.
            a.Origin = new Vector3(head.x, 0f, head.z) + right * lateral;
            // Distance flown before reaching the origin, for example 250 × (2.6 + 0) = 650 m for
            // the F/A-18.
            a.LeadDist = sp.Speed * (sp.Lead + leadExtra);
            a.TargetAlong = along0; a.AltStart = head.y + sp.Over; a.AltEnd = tripod.y + sp.HoodClear;
            // The altitude ramp spans at least 60 m so a close target does not cause a sudden
            // pitch change.
            a.RampLen = Mathf.Max(60f, along0);
            // Flight time for run-in, approach and exit, capped at 48 s. For example, an F/A-18
            // with a 400 m approach gives (650 + 400 + 650) / 250 = 6.8 s.
            a.Duration = Mathf.Min(48f, (a.LeadDist + along0 + sp.Exit) / sp.Speed);
            // A negative ClimbAt means no climb-out. BankPhase spreads the bank sway over a full
            // cycle so aircraft in the air together do not roll in step.
            a.ClimbAt = -1f; a.BankPhase = Random.Range(0f, 6.28f);
            // Start is where MoveAircraft places the aircraft at age zero, since Along is then
            // -LeadDist.
            a.Start = a.Origin - toTarget * a.LeadDist;

            GameObject go = new GameObject("Mil_" + kind);
            // The aircraft is a child of this component, so it inherits this object's lifetime.
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(kind), kind.ToString(), false);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            a.Go = go; a.T = go.transform;

            a.Src = MakeAircraftAudio(go, "FlyoverAudio");
            // Only the A-10 gets a second source, so the cannon clip never replaces the flyover
            // clip on the main source.
            a.GunSrc = (kind == AircraftKind.A10) ? MakeAircraftAudio(go, "GunAudio") : null;

            switch (kind)
            {
                case AircraftKind.F22:
                    // Strike passes carry two missiles. The flares are dropped only after every
                    // missile has been fired.
                    a.MissilesLeft = strike ? 2 : F22MissileCount; a.MissileTimer = 0f; a.FlaresLeft = 5;
                    a.Burners = AddBurners(go, sp.Length, 0.9f);
                    break;
                case AircraftKind.FA18:
                    a.BombsLeft = 2; a.FlaresLeft = 4; a.Burners = AddBurners(go, sp.Length, 0.7f);
                    break;
                case AircraftKind.B52:  a.BombsLeft = CarpetBombs; break;
                case AircraftKind.MQ9:  a.MissilesLeft = 1; break;
                case AircraftKind.C130: a.BombsLeft = 1; break;
            }

            AudioClip flyClip = AssetLoader.GetClip(sp.Clip);
            // The flyover is set as the source's clip rather than played as a one-shot, so
            // LetSoundFinish can later read its length and play time.
            if (a.Src != null && flyClip != null) { a.Src.clip = flyClip; a.Src.pitch = sp.ClipPitch; a.Src.volume = sp.ClipVolume; a.Src.Play(); }
            // Positioning once before adding keeps the new object from being drawn at the parent's
            // origin for a frame.
            MoveAircraft(a);
            _aircraft.Add(a);

            string radio = null;
            if (kind == AircraftKind.F22) radio = "radio_f22_in";
            else if (kind == AircraftKind.A10) radio = "radio_a10_in";
            else if (kind == AircraftKind.B2) radio = "radio_b2_in";
            else if (kind == AircraftKind.B52) radio = "radio_strike_b52";
            else if (kind == AircraftKind.MQ9) radio = "radio_strike_reaper";
            else if (kind == AircraftKind.FA18) radio = (leadExtra > 0f) ? null : "radio_strike_hornet";
            if (radio != null) Radio.Say(radio, 8f);

            MelonLogger.Msg("[Military] " + kind + " inbound" + (strike ? " (airstrike)." : "."));
            return a;
        }

        /// <summary>
        /// Two box meshes sit at ±spread behind the tail. For length 18 they sit at z = -9 - 1.2 =
        /// -10.2. MoveAircraft rescales them every frame.
        /// </summary>
        [HideFromIl2Cpp]
        private Transform[] AddBurners(GameObject go, float length, float spread)
        {
            Transform[] res = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject b = new GameObject("Afterburner");
                b.transform.SetParent(go.transform, false);
                b.transform.localPosition = new Vector3(i == 0 ? -spread : spread, 0f, -length * 0.5f - 1.2f);
                b.AddComponent<MeshFilter>().sharedMesh = _boxMesh;
                MeshRenderer mr = b.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _matBurner; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                res[i] = b.transform;
            }
            return res;
        }

        /// <summary>
        /// Moves a still-playing source under this component, keeping its world position, so
        /// destroying the aircraft does not cut the sound. It then deletes the source when the clip
        /// ends. For a 12 s clip at 9 s the source lives 3.1 s more. Sources with 0.05 s or less
        /// left are left to be destroyed with the aircraft, and any exception is ignored.
        /// </summary>
        private void LetSoundFinish(AudioSource s)
        {
            try
            {
                if (s == null || !s.isPlaying || s.clip == null) return;
                float left = (s.clip.length - s.time) / s.pitch;
                if (left <= 0.05f) return;
                s.transform.SetParent(transform, true);
                Destroy(s.gameObject, left + 0.1f);
            }
            catch { }
        }

        /// <summary>
        /// 3D source with linear falloff: full volume within 90 m and silent at 2500 m. Doppler is
        /// off so fast passes do not bend the pitch.
        /// </summary>
        private static AudioSource MakeAircraftAudio(GameObject go, string name)
        {
            GameObject ausrc = new GameObject(name);
            ausrc.transform.SetParent(go.transform, false);
            AudioSource ao = ausrc.AddComponent<AudioSource>();
            ao.playOnAwake = false; ao.loop = false; ao.spatialBlend = 1f;
            ao.rolloffMode = AudioRolloffMode.Linear; ao.minDistance = 90f;
            ao.maxDistance = 2500f; ao.dopplerLevel = 0f; ao.volume = 1f;
            return ao;
        }

        private void UpdateAircraft(float dt)
        {
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = _aircraft.Count - 1; i >= 0; i--)
            {
                MilAircraft a = _aircraft[i];
                if (a == null || a.Go == null) { _aircraft.RemoveAt(i); continue; }
                a.Age += dt;
                // After its duration an aircraft is removed only where FogFade allows it to
                // vanish, or 45 s later in any case. Its sounds are handed off first so they can
                // finish.
                if (a.Age >= a.Duration && (FogFade.CanVanish(a.Pos) || a.Age >= a.Duration + 45f)) { LetSoundFinish(a.Src); LetSoundFinish(a.GunSrc); Destroy(a.Go); _aircraft.RemoveAt(i); continue; }
                MoveAircraft(a);

                // A doomed aircraft whose DoomAircraft call returns true leaves the list without
                // running its weapons.
                if (a.Doomed && DoomAircraft(a)) { _aircraft.RemoveAt(i); continue; }
                // Once the target is dead, aircraft still fly and shake the camera but fire
                // nothing.
                if (_targetDead) continue;
                switch (a.Kind)
                {
                    case AircraftKind.F22:  UpdateF22(a, dt); break;
                    case AircraftKind.A10:  UpdateA10(a, dt); break;
                    // Case order does not matter in a C# switch, so the B-2 and any unlisted kind
                    // end up here.
                    default:                UpdateB2(a); break;
                    case AircraftKind.B52:  UpdateB52(a, dt); break;
                    case AircraftKind.MQ9:  UpdateReaper(a); break;
                    case AircraftKind.FA18: UpdateHornet(a, dt); break;
                    case AircraftKind.C130: UpdateLastResortPlane(a); break;
                }
            }
        }

        // ------------------------------ aircraft movement & VFX ------------------------------

        [HideFromIl2Cpp]
        private static float Along(MilAircraft a) { return a.Speed * a.Age - a.LeadDist; }

        /// <summary>
        /// Altitude eases from AltStart to AltEnd over RampLen with smoothstep. A quarter of the
        /// way along, t = 0.25 gives 0.0625 × 2.5 = 0.156 of the change. Before the origin the
        /// altitude holds AltStart, and after the ramp it holds AltEnd.
        /// </summary>
        [HideFromIl2Cpp]
        private static float AltAt(MilAircraft a, float along)
        {
            if (along <= 0f) return a.AltStart;
            if (along >= a.RampLen) return a.AltEnd;
            float t = along / a.RampLen; t = t * t * (3f - 2f * t);
            return Mathf.Lerp(a.AltStart, a.AltEnd, t);
        }

        /// <summary>
        /// Horizontal distance of a point along the track, measured from Origin. Points behind the
        /// origin give negative values.
        /// </summary>
        [HideFromIl2Cpp]
        private static float AlongOf(MilAircraft a, Vector3 p)
        {
            Vector3 d = p - a.Origin; d.y = 0f; return Vector3.Dot(d, a.Dir);
        }

        [HideFromIl2Cpp]
        private void MoveAircraft(MilAircraft a)
        {
            float along = Along(a);
            Vector3 pos = a.Origin + a.Dir * along; pos.y = AltAt(a, along);

            // Nose pitch comes from the altitude slope, using the difference in height 6 m ahead
            // and 6 m behind.
            float nose = Mathf.Atan((AltAt(a, along + 6f) - AltAt(a, along - 6f)) / 12f) * Mathf.Rad2Deg;
            bool jet = (a.Kind == AircraftKind.F22 || a.Kind == AircraftKind.FA18);
            // Jets sway ±4° at 1.5 rad/s and other aircraft ±8° at 0.8 rad/s.
            float bank = (jet ? 4f : 8f) * Mathf.Sin(a.Age * (jet ? 1.5f : 0.8f) + a.BankPhase);
            // After ClimbAt (set by the F-22 and F/A-18 routines) the aircraft climbs with
            // constant upward acceleration. Its height rises by 0.5·F22ClimbOut·h² and its nose
            // lifts by the angle of vertical speed over forward speed.
            if (a.ClimbAt >= 0f && a.Age > a.ClimbAt)
            {
                float h = a.Age - a.ClimbAt;
                pos.y += 0.5f * F22ClimbOut * h * h;
                nose += Mathf.Atan2(F22ClimbOut * h, a.Speed) * Mathf.Rad2Deg;
            }

            a.Pos = pos; a.T.position = pos;
            float yawOff = (a.Kind == AircraftKind.F22) ? F22YawOffset : (a.Kind == AircraftKind.A10) ? A10YawOffset : (a.Kind == AircraftKind.B2 ? B2YawOffset : 0f);
            // Yaw to the track first, then pitch and roll in that frame, then a fixed per-kind yaw
            // in the model's own frame.
            a.T.rotation = Quaternion.Euler(0f, a.DirYaw, 0f) * Quaternion.Euler(-nose, 0f, bank) * Quaternion.Euler(0f, yawOff, 0f);

            if (a.Burners != null)
                for (int i = 0; i < a.Burners.Length; i++)
                {
                    if (a.Burners[i] == null) continue;
                    // Flicker runs from 0.85 to 1.15. A different noise row per burner keeps the
                    // two from pulsing together.
                    float flick = 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 18f, i * 7.3f);
                    a.Burners[i].localScale = new Vector3(1.10f * flick, 1.10f * flick, 4.5f * flick);
                }

            // Vapour cone the frame it passes beneath the player.
            if (!a.VaporDone && (jet || a.Kind == AircraftKind.A10) && along >= -a.Speed * 0.12f)
            {
                a.VaporDone = true;
                if (jet)
                {
                    BattleFX.VaporCone(pos, a.Dir * a.Speed);
                    AudioClip boom = AssetLoader.GetClip("thunder");
                    if (boom != null)
                    {
                        GameObject bgo = new GameObject("SonicBoom");
                        bgo.transform.SetParent(transform, false);
                        bgo.transform.position = pos + Vector3.down * 20f;
                        AudioSource bs = bgo.AddComponent<AudioSource>();
                        bs.spatialBlend = 1f; bs.rolloffMode = AudioRolloffMode.Linear;
                        bs.minDistance = 120f; bs.maxDistance = 2500f; bs.dopplerLevel = 0f;
                        bs.pitch = 0.6f;
                        bs.PlayOneShot(boom, 1f);
                        // Pitch 0.6 stretches playback, so the clip lasts length/0.6. A 3 s clip
                        // keeps its object for 5.5 s.
                        Destroy(bgo, boom.length / 0.6f + 0.5f);
                    }
                    ExplosionVFX.ShakeFromDistance(pos, 400f, 0.6f, 0.4f);
                }
            }

            // Uses the frame's deltaTime rather than dt. Every 0.3 s each aircraft except the
            // drone shakes the camera, and the three heavy aircraft shake it harder.
            a.ShakeTimer -= Time.deltaTime;
            if (a.ShakeTimer <= 0f && a.Kind != AircraftKind.MQ9)
            {
                a.ShakeTimer = 0.30f;
                float inten = (a.Kind == AircraftKind.B2 || a.Kind == AircraftKind.B52 || a.Kind == AircraftKind.C130) ? 0.35f : 0.25f;
                ExplosionVFX.ShakeFromDistance(pos, 320f, inten, 0.25f);
            }
        }

        /// <summary>
        /// Holds fire while the aircraft is both less than 25 m past the origin and more than 150 m
        /// short of the target. It then fires one missile every 0.35 s and switches to flares when
        /// empty.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateF22(MilAircraft a, float dt)
        {
            if (a.MissilesLeft <= 0) { PopFlares(a, dt); return; }
            float along = Along(a);
            if (along < 25f && along < a.TargetAlong - 150f) return;
            a.MissileTimer -= dt;
            if (a.MissileTimer > 0f) return;

            a.MissilesLeft--;
            a.MissileTimer = 0.35f;
            // The last missile starts the climb-out 0.45 s later.
            if (a.MissilesLeft == 0) a.ClimbAt = a.Age + 0.45f;
            // Sides alternate by parity of the missiles left, -3 m when even and +3 m when odd.
            // The missile keeps the aircraft's velocity plus 8 downward.
            Vector3 start = a.Pos + Vector3.down * 2f + a.Right * (((a.MissilesLeft & 1) == 0) ? -3f : 3f);
            Vector3 vel = a.Dir * a.Speed + Vector3.down * 8f;
            MilProjectile m = SpawnProjectile(ProjectileKind.Rocket, start, vel, 10f,
                MissileDamage, MissileRadius, new Vector3(0.7f, 0.7f, 5f),
                _matRocket, 1.1f, 1.0f, new Color(0.95f, 0.95f, 1f));
            if (m != null) { m.Speed = vel.magnitude; m.MaxSpeed = 360f; m.Accel = 160f; m.Turn = 3.2f; }
        }

        /// <summary>
        /// Drops one flare every 0.18 s until FlaresLeft reaches zero.
        /// </summary>
        [HideFromIl2Cpp]
        private void PopFlares(MilAircraft a, float dt)
        {
            if (a.FlaresLeft <= 0) return;
            a.FlareT -= dt;
            if (a.FlareT > 0f) return;
            a.FlareT = 0.18f;
            a.FlaresLeft--;
            BattleFX.Flares(a.Pos + Vector3.down * 1.5f, a.Dir * a.Speed);
        }

        /// <summary>
        /// The burst starts when the aim point is within CannonLeadDistance ahead along the track;
        /// from then on, rounds come every CannonInterval.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateA10(MilAircraft a, float dt)
        {
            if (!a.BurstStarted)
            {
                float along = Along(a);
                float aimAlong = AlongOf(a, _lockedTripod.GetAimPoint());
                if ((aimAlong - along) <= CannonLeadDistance)
                {
                    a.BurstStarted = true;
                    a.RoundsLeft = CannonRounds;
                    a.RoundTimer = 0f;
                    AudioClip gun = AssetLoader.GetClip("a10brrrt");
                    if (a.GunSrc != null && gun != null) { a.GunSrc.clip = gun; a.GunSrc.Play(); }
                }
                return;
            }

            if (a.RoundsLeft <= 0) return;
            a.RoundTimer -= dt;
            // The timer carries its remainder, so a long frame fires several rounds. With interval
            // 0.02 and dt 0.05, rounds fire at -0.05, -0.03 and -0.01, leaving 0.01.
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
            // Rounds leave from 0.45 of the length ahead of centre and 1.4 m below, aimed at the
            // lead point LeadPoint returns. Every other round adds a muzzle blast.
            Vector3 start = a.Pos + a.Dir * (a.Length * 0.45f) + Vector3.down * 1.4f;
            Vector3 lead = LeadPoint(start, CannonSpeed, false, 2.5f);
            Vector3 vel = (lead - start).normalized * CannonSpeed;
            if ((a.RoundsLeft & 1) == 0) BattleFX.MuzzleBlast(start, vel, 0.5f, false);
            SpawnProjectile(ProjectileKind.Cannon, start, vel, 2.5f,
                CannonDamage, 0f, new Vector3(0.28f, 0.28f, 7f),
                _matTracer, 0.5f, 0.12f, new Color(1f, 0.9f, 0.3f));
        }

        /// <summary>
        /// Drops the single bomb once the aircraft's forward travel during the fall would reach the
        /// predicted impact point. With 110 m of height and g = 9.81, the fall time is sqrt(220 /
        /// 9.81) ≈ 4.74 s. The target's position is pushed ahead by its speed over that time.
        /// Height below 5 m is treated as 5.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateB2(MilAircraft a)
        {
            if (a.BombDropped) return;
            Vector3 aim = _lockedTripod.GetAimPoint();
            float groundAlt = a.Pos.y - aim.y;
            if (groundAlt < 5f) groundAlt = 5f;
            float fall = Mathf.Sqrt(2f * groundAlt / Gravity);
            Vector3 impact = aim + _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * fall);
            float impAlong = AlongOf(a, impact);
            bool canDrop = (Along(a) + a.Speed * fall) >= impAlong;
            bool timeout = Along(a) >= impAlong + 40f;   // pass over, miss slightly long
            if (canDrop || timeout) DropBomb(a);
        }

        [HideFromIl2Cpp]
        private void DropBomb(MilAircraft a)
        {
            // The flag is set before spawning, so a failed spawn is not retried.
            a.BombDropped = true;
            Vector3 start = a.Pos + Vector3.down * 3f;
            Vector3 vel = a.Dir * a.Speed;
            MilProjectile b = SpawnProjectile(ProjectileKind.Bomb, start, vel, 14f, BombDamage, BombRadius,
                new Vector3(1.8f, 1.8f, 6f), _matBomb,
                0f, 0f, Color.white);
            if (b != null) { MelonLogger.Msg("[Military] B-2 bomb away."); AddWhistle(b, 0.9f); }
        }

        /// <summary>
        /// A real whistle file plays once at normal pitch; the fallback hiss loops at pitch 1.6.
        /// The source is kept on the projectile.
        /// </summary>
        [HideFromIl2Cpp]
        private void AddWhistle(MilProjectile p, float volume)
        {
            bool real = AssetLoader.HasFile("bombwhistle.wav");
            AudioClip clip = AssetLoader.ClipOr("bombwhistle", "hiss");
            if (clip == null || p == null || p.Go == null) return;
            AudioSource src = p.Go.AddComponent<AudioSource>();
            src.clip = clip; src.loop = !real; src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 60f;
            src.maxDistance = 1500f; src.dopplerLevel = 0f; src.volume = volume;
            src.pitch = real ? 1f : 1.6f;
            src.Play();
            p.Src = src;
        }

        /// <summary>
        /// The carpet starts when a bomb would land half a carpet short of the predicted target
        /// position. It then releases CarpetBombs bombs evenly spaced over CarpetLength. At speed
        /// 68 with a 120 m carpet and 24 bombs, the spacing is 120/68/24 ≈ 0.074 s. Max(1, …)
        /// avoids dividing by zero.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateB52(MilAircraft a, float dt)
        {
            if (a.BombsLeft <= 0) return;
            float groundAlt = a.Pos.y - _lockedTripod.GroundY; if (groundAlt < 5f) groundAlt = 5f;
            float fall = Mathf.Sqrt(2f * groundAlt / Gravity);
            Vector3 impact = _lockedTripod.GroundPosition + _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * fall);
            float impAlong = AlongOf(a, impact);
            if (Along(a) + a.Speed * fall < impAlong - CarpetLength * 0.5f) return;

            a.BombTimer -= dt;
            if (a.BombTimer > 0f) return;
            a.BombTimer = (CarpetLength / a.Speed) / Mathf.Max(1, CarpetBombs);
            a.BombsLeft--;
            if (a.BombsLeft == CarpetBombs - 1) MelonLogger.Msg("[Airstrike] B-52: bombs away.");

            Vector3 start = a.Pos + Vector3.down * 3f + a.Right * Random.Range(-6f, 6f);
            Vector3 vel = a.Dir * a.Speed + a.Right * Random.Range(-3f, 3f);
            MilProjectile bmb = SpawnProjectile(ProjectileKind.DumbBomb, start, vel, 30f,
                CarpetDamage, CarpetRadius, new Vector3(0.6f, 0.6f, 2.6f),
                _matBomb, 0f, 0f, Color.white);
            // Every bomb that leaves a multiple of six remaining whistles, including the last.
            if (bmb != null && (a.BombsLeft % 6) == 0) AddWhistle(bmb, 0.5f);
        }

        // ---- Reaper: one Hellfire, homing while falling, when the tripod reaches firing range.
        [HideFromIl2Cpp]
        private void UpdateReaper(MilAircraft a)
        {
            if (a.MissilesLeft <= 0) return;
            // Fires once the aircraft is within ReaperRange of the aim point along the track.
            // MissilesLeft is cleared before spawning, so there is exactly one attempt.
            if (Along(a) < AlongOf(a, _lockedTripod.GetAimPoint()) - ReaperRange) return;
            a.MissilesLeft = 0;
            Vector3 start = a.Pos + Vector3.down * 1.5f;
            Vector3 vel = a.Dir * a.Speed + Vector3.down * 25f;
            MilProjectile m = SpawnProjectile(ProjectileKind.Rocket, start, vel, 14f,
                HellfireDamage, HellfireRadius, new Vector3(0.45f, 0.45f, 3f),
                _matRocket, 0.9f, 1.2f, new Color(0.95f, 0.95f, 1f));
            if (m != null) { m.Speed = vel.magnitude; m.MaxSpeed = 330f; m.Accel = 140f; m.Turn = 2.6f; MelonLogger.Msg("[Airstrike] Reaper: Hellfire away."); }
        }

        // ---- Hornet: flare popper that dumps two JDAMs on the tripod when its pass crosses it.
        [HideFromIl2Cpp]
        private void UpdateHornet(MilAircraft a, float dt)
        {
            if (a.BombsLeft <= 0) { PopFlares(a, dt); return; }
            Vector3 aim = _lockedTripod.GetAimPoint();
            float groundAlt = a.Pos.y - aim.y; if (groundAlt < 5f) groundAlt = 5f;
            float fall = Mathf.Sqrt(2f * groundAlt / Gravity);
            Vector3 impact = aim + _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * fall);
            // Release begins when the bombs would land no more than 15 m short. The two bombs drop
            // 0.3 s apart, on alternating sides, and the climb-out starts 0.6 s after the second.
            if (Along(a) + a.Speed * fall < AlongOf(a, impact) - 15f) return;
            a.BombTimer -= dt;
            if (a.BombTimer > 0f) return;
            a.BombTimer = 0.3f;
            a.BombsLeft--;
            if (a.BombsLeft == 0) a.ClimbAt = a.Age + 0.6f;
            Vector3 start = a.Pos + Vector3.down * 1.6f + a.Right * (((a.BombsLeft & 1) == 0) ? -2.2f : 2.2f);
            SpawnProjectile(ProjectileKind.Jdam, start, a.Dir * a.Speed, 20f,
                JdamDamage, JdamRadius, new Vector3(0.55f, 0.55f, 3.3f), _matBomb,
                0f, 0f, Color.white);
        }

        // ---- C-130: MOAB over the tripod when it reaches the drop line.
        [HideFromIl2Cpp]
        private void UpdateLastResortPlane(MilAircraft a)
        {
            if (a.BombsLeft <= 0) return;
            Vector3 ground = _lockedTripod.GroundPosition;
            // The drop comes 40 m before the target's ground position along the track. BombsLeft
            // is cleared first, so DropMoab runs only once per pass.
            if (Along(a) < AlongOf(a, ground) - 40f) return;
            a.BombsLeft = 0;
            DropMoab(a, ground);
        }
    }
}
