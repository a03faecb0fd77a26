/*
 * Runs a scripted military counter-attack against a locked tripod and the aircraft, drops and
 * convoys it uses. RunMovie checks numbered events to launch jet and bomber passes, airdrops,
 * artillery, extra tripods and ship attacks, then calls MovieFinale once, when time runs out or
 * few forces remain. Flybys are built by BuildAircraftModel, kept as XObj entries in _x and posed
 * by PlaceFlyby. Airdrop planes carry a Step counter that DropFrom advances, giving parachuted
 * vehicles first and then paratroopers. Convoy vehicles share an id and a one-point route;
 * RouteGoal uses up the route and starts BreakConvoy, which sends every member of that id outward.
 * Vehicle layouts are parsed once per name and cached in _vdefs, failed lookups included.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion;

public partial class MilitaryCounterAttack : MonoBehaviour
{
    [HideFromIl2Cpp]
    private void RunMovie(float dt)
    {
        // Heading of _basePlayerDir in degrees, turned round by 180. Atan2(x, z) puts 0 along +z,
        // so a direction of (1, 0, 0) gives 90 and then 270.
        float baseYaw = UnityEngine.Mathf.Atan2(_basePlayerDir.x, _basePlayerDir.z) * UnityEngine.Mathf.Rad2Deg + 180f;
        {
            // Most events only fire while the target lives. At 100 and 120 the tripod and ship
            // parts run anyway.
            if (TakeEvent(1) && !_targetDead)
            {
                var f22 = SpawnPass(AircraftKind.F22, true, 0f, 0f);
                Doom(f22, 0.55f);
            }

            if (TakeEvent(20) && !_targetDead)
            {
                // A pair of FA-18 passes; only the first one is handed to Doom.
                var fa = SpawnPass(AircraftKind.FA18, true, -16f, 0f);
                Doom(fa, 0.6f);
                SpawnPass(AircraftKind.FA18, true, 16f, 0.7f);
                // Two C-17s fly in to drop a tank, Humvees and paratroopers near the tripod.
                QueueAirdrop(2);
            }

            if (TakeEvent(40) && !_targetDead)
            {
                var a10 = SpawnPass(AircraftKind.A10, true, 0f, 0f);
                Doom(a10, 0.5f);
                StartHimars(12, false);
                // A second tripod comes in, announced to the player right after.
                Main.SpawnTripodNearHorizon(false);
                UberpodCage.Notify("ANOTHER ONE", "There's another one... coming over the hill.");
            }

            if (TakeEvent(60) && !_targetDead)
            {
                var b52 = SpawnPass(AircraftKind.B52, true, 0f, 0f);
                Doom(b52, 0.62f);
                // Does nothing when there is no live locked tripod or no ship near it.
                BurnAShip();
            }

            if (TakeEvent(80) && !_targetDead)
            {
                StartAC130(30f);
                // Two F-22s at baseYaw + 160, 80 above the ground at the mode centre, speed 300,
                // wingman 20 to the side.
                FlyFormation(AircraftKind.F22, 2, baseYaw + 160f, 80f, 300f, 20f);
            }

            if (TakeEvent(100))
            {
                Main.SpawnTripodNearHorizon(false);
                BurnAShip();
                // The B-2 is only spawned while the target lives; otherwise Doom receives null.
                var b2 = _targetDead ? null : SpawnPass(AircraftKind.B2, true, 0f, 0f);
                Doom(b2, 0.58f);
            }

            if (TakeEvent(120))
            {
                BurnAShip();
            }

            // the army is lost after a while, or sooner once almost nothing of it is left
            if (!_movieFinale)
            {
                // Ends at _t 150, or from _t 70 once LivingForces is 2 or less. For example, one
                // tank, one heli and 4 soldiers count 3, so nothing happens; losing the heli
                // leaves 2 and starts the finale.
                if (_t > 150f || (_t > 70f && LivingForces() <= 2))
                {
                    _movieFinale = true;
                    MovieFinale();
                }
            }
        }
    }

    /// <summary>
    /// Rough strength of the army: each living vehicle counts 1, each heli with Phase below 3
    /// counts 1, and every four soldiers count 1.
    /// </summary>
    [HideFromIl2Cpp]
    private int LivingForces()
    {
        int n = 0;
        for (int i = 0; i < _vehicles.Count; i++)
        {
            if (_vehicles[i] != null && !_vehicles[i].Dead)
            {
                n++;
            }
        }

        for (int i = 0; i < _helis.Count; i++)
        {
            if (_helis[i] != null && _helis[i].Phase < 3)
            {
                n++;
            }
        }

        // Integer division, so 7 soldiers add 1 and 3 soldiers add nothing.
        return n + Soldiers.AliveCount / 4;
    }

    [HideFromIl2Cpp]
    private void BurnAShip()
    {
        // Needs a live locked tripod to turn on a ship.
        if (_lockedTripod == null || _lockedTripod.IsDead)
        {
            return;
        }

        // Looks for a ship from the tripod's ground position; only its transform and name are used
        // here.
        if (!Battleships.TryGetShipToBoard(_lockedTripod.GroundPosition, out var tf, out var rb, out var name, out _, out _))
        {
            return;
        }

        // Aims 8 units above the ship's origin. The notice only shows when the tripod accepts the
        // attack point.
        if (_lockedTripod.RequestAttackPoint(tf.position + Vector3.up * 8f, 1200f, true))
        {
            UberpodCage.Notify("THE " + name.ToUpperInvariant(), "It's turned on the " + name + "!");
        }
    }

    [HideFromIl2Cpp]
    private void MovieFinale()
    {
        MelonLogger.Msg("[Military] The movie counterattack is lost.");
        UberpodCage.Notify("HUMANITY HAS FALLEN", "The army is gone. Nothing we have can touch them. Run.");
        Radio.Say("radio_fall_back", 1f);
        Radio.Say("radio_lost_contact", 1f);
        // Radio calls and the soldiers' flight come before the effects, so a failing effect block
        // cannot stop them.
        Soldiers.AllFlee();
        // red weed, fires and falling ash once the army is gone
        try
        {
            MovieFX.RedWeedEnabled = true;
            MovieFX.AshAndFiresEnabled = true;
            MovieFX.FalloutAsh(180f);
        }
        catch
        {
        }

        // a siren across the land
        try
        {
            var audioClip = AssetLoader.GetClip("siren");
            if (audioClip != null)
            {
                // Parented to this component's object, so it goes away with it.
                var gameObject = new GameObject("FallenSiren");
                gameObject.transform.SetParent(transform, false);
                var audioSource = gameObject.AddComponent<AudioSource>();
                // spatialBlend 0 makes the siren 2D, so it sounds the same wherever the player
                // stands.
                audioSource.spatialBlend = 0f;
                audioSource.volume = 0.3f;
                audioSource.pitch = 0.85f;
                audioSource.clip = audioClip;
                audioSource.Play();
                // A pitch of 0.85 slows playback, so the clip lasts length / 0.85; 1 second is
                // added as margin. A 10 s clip is removed after about 12.8 s.
                Destroy(gameObject, audioClip.length / 0.85f + 1f);
            }
        }
        catch
        {
        }

        // most of the remaining vehicles and every heli go down at once
        for (int i = 0; i < _vehicles.Count; i++)
        {
            // Each living vehicle gets its own 70% roll, so on average about 3 of 10 survive.
            if (_vehicles[i] != null && !_vehicles[i].Dead && UnityEngine.Random.value < 0.7f)
            {
                KillVehicle(_vehicles[i]);
            }
        }

        for (int i = 0; i < _helis.Count; i++)
        {
            // Uses the same Phase < 3 test as LivingForces, so every heli counted as alive is shot
            // down.
            if (_helis[i] != null && _helis[i].Phase < 3)
            {
                ShootDownHeli(_helis[i]);
            }
        }

        Main.SpawnTripodNearHorizon(false);
        // The mode's end is set 240 past the current _t.
        _modeEndAt = _t + 240f;
    }

    /// <summary>
    ///     A formation flyby: the leader in front with sound, wingmen alternating
    ///     left and right, each pair further back.
    /// </summary>
    [HideFromIl2Cpp]
    private void FlyFormation(AircraftKind kind, int count, float yawDeg, float altitude, float speed, float spacing)
    {
        // The leader sits at the front with no offset. Later aircraft go in pairs by (i + 1) / 2
        // in integer division: odd i to the left, even i to the right. With spacing 20: i = 1 is
        // at -20 and 16 back, i = 2 at +20 and 16 back, i = 3 at -40 and 32 back.
        for (int i = 0; i < count; i++)
        {
            float lateral = i == 0 ? 0f : ((i % 2 == 1 ? -1f : 1f) * spacing * ((i + 1) / 2));
            float back = i == 0 ? 0f : spacing * 0.8f * ((i + 1) / 2);
            // Odd slots fly 6 higher. Only the leader gets sound.
            SpawnFlyby(kind, yawDeg, altitude + i % 2 * 6f, speed, lateral, back, i == 0);
        }
    }

    /// <summary>
    ///     One aircraft crossing the mode centre along the given heading, at the given
    ///     altitude over the ground there, optionally with its flyover sound.
    /// </summary>
    [HideFromIl2Cpp]
    private XObj SpawnFlyby(AircraftKind kind, float yawDeg, float altitude, float speed, float lateral, float back, bool withSound)
    {
        // right = (z, 0, -x) is dir turned 90 degrees clockwise seen from above; a dir of (0, 0,
        // 1) gives right (1, 0, 0).
        Vector3 dir = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward;
        Vector3 right = new(dir.z, 0f, -dir.x);
        // Each plane starts HALF + back before the centre on its heading, so its straight path
        // crosses the centre.
        const float HALF = 1700f;
        Vector3 center = _modeCenter;
        Vector3 g = center;
        // Altitude is measured from the ground at the centre, not at the spawn point.
        float groundY = GroundAt(center, out g);
        Vector3 pos = center - dir * (HALF + back) + right * lateral;
        pos.y = groundY + altitude;
        GameObject model = BuildAircraftModel(kind, out Transform rotor, out Transform tail);
        // A missing model adds nothing and returns null, and callers such as FlyCargo check for
        // that.
        if (model == null)
        {
            return null;
        }

        model.transform.SetParent(transform, false);
        // Life is the time to cover the whole track: 3400 + back at speed. At 300 with no back
        // offset that is about 11.3 s. Kind 1 marks a plain flyby; FlyCargo turns it into 7.
        var x = new XObj
        {
            Kind = X_FLYBY,
            Go = model,
            T = model.transform,
            Pos = pos,
            Dir = dir,
            Speed = speed,
            Alt = altitude,
            Life = (HALF * 2f + back) / speed,
            Air = kind,
            Rotor = rotor,
            Tail = tail
        };
        if (withSound)
        {
            SoundFor(kind, out var clip, out var vol, out var pitch, out var peak, out var loop);
            x.Src = MakeAircraftAudio(model, "FlybyAudio");
            x.Clip = AssetLoader.GetClip(clip);
            if (x.Src != null && x.Clip != null)
            {
                x.Src.clip = x.Clip;
                x.Src.volume = vol;
                x.Src.pitch = pitch;
                x.Src.loop = loop;
                // High passes get a larger audible range so they can still be heard from the
                // ground.
                if (altitude > 300f)
                {
                    x.Src.minDistance = 160f;
                    x.Src.maxDistance = 4000f;
                }

                // Looping clips play at once. One-shot clips are timed through ClipAt instead.
                if (loop)
                {
                    x.Src.Play();
                }
                else
                {
                    // Time to reach the centre, minus the peak offset divided by pitch (playback
                    // speed scales clip time), so the loudest part lands overhead. F-22 at 300
                    // with no back offset: 1700 / 300 - 3 is about 2.67 s.
                    x.ClipAt = Mathf.Max(0f, (HALF + back) / speed - peak / pitch);
                }
            }
        }

        _x.Add(x);
        // Posed once right away at its start position and heading.
        PlaceFlyby(x);
        return x;
    }

    [HideFromIl2Cpp]
    private static void SoundFor(AircraftKind k, out string clip, out float vol, out float pitch, out float peak, out bool loop)
    {
        // Defaults first; each case only overrides what differs from them.
        pitch = 1f;
        loop = false;
        peak = 3.5f;
        vol = 1f;
        switch (k)
        {
            case AircraftKind.F22:
                clip = "f22flyover";
                peak = 3f;
                break;
            case AircraftKind.FA18:
                clip = "jetflyover";
                peak = 3.6f;
                break;
            case AircraftKind.A10:
                clip = "a10flyover";
                peak = 4.6f;
                break;
            case AircraftKind.B2:
                clip = "b2flyover";
                peak = 5.5f;
                vol = 0.4f;
                break;
            case AircraftKind.B52:
                // The high B-52 clip loops when that file exists; otherwise the one-shot flyover
                // is used.
                clip = AssetLoader.HasFile("b52_high.wav") ? "b52_high" : "b52flyover";
                loop = AssetLoader.HasFile("b52_high.wav");
                vol = 0.45f;
                break;
            case AircraftKind.C130:
                clip = AssetLoader.HasFile("c130flyover.wav") ? "c130flyover" : "b2flyover";
                peak = 5f;
                vol = 0.32f;
                break;
            case AircraftKind.C17:
                clip = AssetLoader.HasFile("c17flyover.wav") ? "c17flyover" : "b2flyover";
                peak = 6f;
                vol = 0.32f;
                break;
            case AircraftKind.MQ9:
                clip = AssetLoader.HasFile("c130flyover.wav") ? "c130flyover" : "jetflyover";
                // The drone reuses a transport or jet clip, pitched up and kept quiet.
                pitch = 1.45f;
                peak = 5f;
                vol = 0.15f;
                break;
            case AircraftKind.AH60:
            // All three helicopter kinds share the looping rotor sound.
            case AircraftKind.UH60:
            case AircraftKind.UH1:
                clip = "rotor";
                loop = true;
                vol = 0.8f;
                break;
            // Any other kind, such as the AC-130, gets the quieter B-2 clip.
            default:
                clip = "b2flyover";
                vol = 0.4f;
                break;
        }
    }

    /// <summary>
    ///     Builds the model of an aircraft, with rotor and tail rotor when the split
    ///     heli models are available. Null when there is no model on disk.
    /// </summary>
    [HideFromIl2Cpp]
    private static GameObject BuildAircraftModel(AircraftKind kind, out Transform rotor, out Transform tail)
    {
        rotor = null;
        tail = null;
        try
        {
            // 'is A or B' binds before &&, so this reads as (AH-60 or UH-60) and split models
            // available. The UH-1 never takes this branch.
            if (kind is AircraftKind.AH60 or AircraftKind.UH60 && SplitHelisAvailable())
            {
                return BuildSplitModel(kind, out rotor, out tail);
            }

            var k = kind;
            // Length comes from the requested kind before any substitution below. A C-17 without
            // C17.obj therefore uses the C-130 mesh scaled to 53.
            var len = AircraftLength(kind);
            if (kind == AircraftKind.C17 && !AssetLoader.HasFile("C17.obj"))
            {
                k = AircraftKind.C130;
            }

            if (kind == AircraftKind.AC130 && !AssetLoader.HasFile("AC130.obj"))
            {
                k = AircraftKind.C130;
            }

            // The UH-1 borrows the single-mesh UH-60 model, scaled to HeliLength.
            if (kind == AircraftKind.UH1)
            {
                k = AircraftKind.UH60;
            }

            var mesh = AssetLoader.GetAircraftMesh(k, len);
            if (mesh == null)
            {
                return null;
            }

            var flyby = new GameObject("Flyby_" + kind);
            var gameObject = new GameObject("Model");
            gameObject.transform.SetParent(flyby.transform, false);
            if (k == AircraftKind.UH60)
            {
                // The yaw offset sits on the child, so PlaceFlyby can turn the root along Dir
                // without undoing it.
                gameObject.transform.localRotation = Quaternion.Euler(0f, UH60YawOffset, 0f);
            }

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            // The B-52 gets a fixed dark grey; other kinds use AircraftColor.
            var tint = k == AircraftKind.B52 ? new Color(0.3f, 0.32f, 0.31f) : AircraftColor(k);
            renderer.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, tint, k == AircraftKind.B52 ? "B52" : k.ToString(), false);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return flyby;
        }
        catch (Exception e)
        {
            // Any failure logs a warning and returns null, the same as a missing mesh.
            MelonLogger.Warning("[Military] No model for " + kind + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Length the model of an aircraft kind is scaled to.</summary>
    [HideFromIl2Cpp]
    private static float AircraftLength(AircraftKind k)
    {
        // Helicopters and any kind not listed fall through to HeliLength.
        return k switch
        {
            AircraftKind.F22 => F22Length,
            AircraftKind.A10 => A10Length,
            AircraftKind.B2 => B2Length,
            AircraftKind.B52 => 48.5f,
            AircraftKind.FA18 => 17.1f,
            AircraftKind.MQ9 => 11f,
            AircraftKind.C130 => 29.8f,
            AircraftKind.AC130 => 29.8f,
            AircraftKind.C17 => 53f,
            _ => HeliLength
        };
    }

    /// <summary>
    ///     Places a flyby at its position and heading: helis follow the ground and
    ///     pitch forward, planes bank gently; rotors spin.
    /// </summary>
    [HideFromIl2Cpp]
    private void PlaceFlyby(XObj x)
    {
        // Each call moves a heli's height 5% of the way toward ground plus Alt. At 100 with a
        // target of 60, the next height is 98.
        bool heli = x.Air is AircraftKind.AH60 or AircraftKind.UH60 or AircraftKind.UH1;
        if (heli)
        {
            var pGround = x.Pos;
            float g2 = GroundAt(x.Pos, out pGround);
            x.Pos.y = Mathf.Lerp(x.Pos.y, g2 + x.Alt, 0.05f);
        }

        x.T.position = x.Pos;
        // Planes roll up to 4 degrees either way on a sine of Age, offset by Ang. Helis don't roll
        // but are pitched 9 degrees nose-down.
        float bank = heli ? 0f : 4f * Mathf.Sin(x.Age * 0.9f + x.Ang);
        x.T.rotation = Quaternion.LookRotation(x.Dir) * Quaternion.Euler(heli ? 9f : 0f, 0f, bank);
        if (x.Rotor != null || x.Tail != null)
        {
            // The rotor turns 1100 degrees per second, kept within 360. The tail rotor turns about
            // its own x axis at 2.3 times that angle.
            x.RotorAng = (x.RotorAng + 1100f * Time.deltaTime) % 360f;
            if (x.Rotor != null)
            {
                x.Rotor.localRotation = Quaternion.Euler(0f, -x.RotorAng, 0f);
            }

            if (x.Tail != null)
            {
                x.Tail.localRotation = Quaternion.Euler(x.RotorAng * 2.3f, 0f, 0f);
            }
        }
    }

    /// <summary>A heli formation crossing the field: three Apaches ahead, four Blackhawks behind.</summary>
    [HideFromIl2Cpp]
    private void FlyHelis(float yawDeg)
    {
        // Apaches at -32, 0 and +32 to the side. The outer two sit 25 back, and only the middle
        // one plays sound.
        for (int i = 0; i < 3; i++)
        {
            SpawnFlyby(AircraftKind.AH60, yawDeg, 42f, 55f, (i - 1) * 32f, UnityEngine.Mathf.Abs(i - 1) * 25f, i == 1);
        }

        for (int i = 0; i < 4; i++)
        {
            // Blackhawks at -57, -19, 19 and 57 to the side, 90 or 110 back in turn, all silent.
            SpawnFlyby(AircraftKind.UH60, yawDeg, 50f, 55f, (i - 1.5f) * 38f, 90f + i % 2 * 20f, false);
        }
    }

    /// <summary>
    ///     A C-130 and a C-17 high overhead; the C-17 drops paratroopers when
    ///     soldiers are available.
    /// </summary>
    [HideFromIl2Cpp]
    private void FlyCargo(float yawDeg)
    {
        // The C-130 flies 120 to the left; the C-17 flies 120 to the right and 60 further back.
        SpawnFlyby(AircraftKind.C130, yawDeg, 420f, 85f, -120f, 0f, true);
        var c17 = SpawnFlyby(AircraftKind.C17, yawDeg, 450f, 80f, 120f, 60f, true);
        // Only a C-17 that was actually built, while soldiers are available and the target lives,
        // turns into a drop plane.
        if (c17 != null && Soldiers.Available && !_targetDead)
        {
            // converts to an airdrop pass that drops paratroopers
            c17.Kind = X_DROPPER;
            c17.Count = 8;
            c17.Flag = false;
            // Named "para" rather than "cargo", so DropFrom skips the vehicle loads and only sends
            // paratroopers.
            c17.Name = "para";
            // The drop centre is 260 from the tripod toward the player's side.
            c17.Center = _lockedTripod.GroundPosition + _basePlayerDir * 260f;
        }
    }

    /// <summary>
    ///     C-17s flying in low to drop a tank, Humvees and paratroopers near the
    ///     tripod, on the player's side of it.
    /// </summary>
    [HideFromIl2Cpp]
    public void QueueAirdrop(int planes)
    {
        if (_lockedTripod == null)
        {
            return;
        }

        var tp = _lockedTripod.GroundPosition;
        // Heading of the player direction. Each plane flies across it, 90 degrees off, and every
        // plane after the first is turned a further 8.
        float axisYaw = UnityEngine.Mathf.Rad2Deg * UnityEngine.Mathf.Atan2(_basePlayerDir.x, _basePlayerDir.z);
        for (int p = 0; p < planes; p++)
        {
            float heading = (axisYaw + 90f + (p == 0 ? 0f : 8f)) % 360f;
            // The first drop point is 285 out, swung -12 degrees. Each later plane is swung +14
            // degrees and 25 further per index, so p = 1 drops at 310.
            var dropPoint = tp + Quaternion.Euler(0f, p == 0 ? -12f : 14f, 0f) * _basePlayerDir * (285f + 25f * p);
            var pg = dropPoint;
            float gy = GroundAt(dropPoint, out pg);
            var h = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            GameObject go = BuildAircraftModel(AircraftKind.C17, out var rotor, out var tail);
            if (go == null)
            {
                // A plane without a model is skipped; the rest still come.
                continue;
            }

            go.transform.SetParent(transform, false);
            // Life = run * 2 / 78, so the plane flies as far past the drop point as it came. p =
            // 0: 1100 gives about 28.2 s; p = 1: 1260 gives about 32.3 s.
            float run = 1100f + 160f * p; // distance up track at spawn, further for each later plane
            const float ALT = 300f;
            var x = new XObj
            {
                Kind = X_DROPPER,
                Go = go,
                T = go.transform,
                Dir = h,
                Speed = 78f,
                Alt = ALT,
                Air = AircraftKind.C17,
                Pos = dropPoint - h * run,
                Center = dropPoint,
                Life = run * 2f / 78f,
                Count = 3 + (Soldiers.Available ? 6 : 0),
                Name = "cargo",
                Step = p
            };
            // Height is set from the ground at the drop point, not at the spawn point.
            x.Pos.y = gy + ALT;
            x.Src = MakeAircraftAudio(go, "C17Audio");
            SoundFor(AircraftKind.C17, out var sclip, out var sv, out _, out var speak, out _);
            x.Clip = AssetLoader.GetClip(sclip);
            if (x.Src != null && x.Clip != null)
            {
                x.Src.clip = x.Clip;
                x.Src.volume = sv;
                x.Src.minDistance = 160f;
                x.Src.maxDistance = 4000f;
                // Unlike SpawnFlyby, pitch is not taken into account; the C-17's peak of 6 is
                // subtracted as is.
                x.ClipAt = Mathf.Max(0f, run / x.Speed - speak);
            }

            _x.Add(x);
            PlaceFlyby(x);
        }

        Radio.Say("radio_airdrop", 20f);
        MelonLogger.Msg("[Military] C-17 airdrop inbound (" + planes + " aircraft).");
    }

    /// <summary>
    ///     Drops the next load off a transport: a tank and two Humvees under cargo
    ///     chutes first, then paratroopers.
    /// </summary>
    [HideFromIl2Cpp]
    private void DropFrom(XObj plane)
    {
        // loads leave from the ramp, behind and below the plane's centre
        var dropAt = plane.Pos - plane.Dir * 24f + Vector3.down * 3f;
        if (plane.Name == "cargo" && plane.Step < 3)
        {
            var v = plane.Step == 0 ? MakeDropTank(dropAt) : MakeDropHumvee(dropAt);
            if (v != null)
            {
                // The vehicle becomes a Kind 2 entry carrying it down. It starts with 55% of the
                // plane's forward speed; at 78 that is about 42.9.
                v.Dropping = true;
                var drop = new XObj
                {
                    Kind = X_PALLET,
                    Vehicle = v,
                    Pos = dropAt,
                    Vel = plane.Dir * plane.Speed * 0.55f,
                    Chutes = new List<GameObject>()
                };
                // A tank gets three size-11 chutes at x = -7, 0 and 7. A Humvee gets two size-8
                // chutes at x = -3.5 and 3.5. All sit 15 above the vehicle.
                int chutes = plane.Step == 0 ? 3 : 2;
                for (int i = 0; i < chutes; i++)
                {
                    drop.Chutes.Add(MakeCanopy(v.T, new Vector3((i - (chutes - 1) * 0.5f) * 7f, 15f, 0f), plane.Step == 0 ? 11f : 8f));
                }

                _x.Add(drop);
            }
        }
        else if (Soldiers.Available && !_targetDead)
        {
            // A random sideways drift of up to 1.5, made flat by zeroing y.
            var drift = UnityEngine.Random.insideUnitSphere * 1.5f;
            drift.y = 0f;
            Soldiers.SpawnParatrooper(dropAt + Vector3.down * 4f, drift, _lockedTripod);
        }

        // Step advances even when nothing spawned, so a failed tank isn't tried again.
        plane.Step++;
    }

    /// <summary>The tank pushed out of a C-17's ramp.</summary>
    [HideFromIl2Cpp]
    private MilVehicle MakeDropTank(Vector3 at)
    {
        // The spawn helpers take the tripod position plus a yaw from _basePlayerDir and a
        // distance. The drop point is converted into those terms, and a new vehicle is found by
        // the list having grown.
        int before = _vehicles.Count;
        var tpos = _lockedTripod != null ? _lockedTripod.GroundPosition : at;
        var dir = new Vector3(at.x - tpos.x, 0f, at.z - tpos.z);
        float yaw = Vector3.SignedAngle(_basePlayerDir, dir, Vector3.up);
        float dist = dir.magnitude;
        // a Leopard if there is one on disk, else the Abrams or the simple tank
        if (VehicleAvailable("Leopard2") && UnityEngine.Random.value < 0.5f)
        {
            SpawnModelAt("Leopard2", tpos, yaw, dist, 0);
        }
        else if (UseAbrams && AbramsAvailable())
        {
            SpawnAbrams(tpos, yaw, dist);
        }
        else
        {
            SpawnVehicle(true, tpos, yaw, dist);
        }

        return _vehicles.Count > before ? _vehicles[_vehicles.Count - 1] : null;
    }

    /// <summary>Humvees go out two per C-17.</summary>
    [HideFromIl2Cpp]
    private MilVehicle MakeDropHumvee(Vector3 at)
    {
        int before = _vehicles.Count;
        var tpos = _lockedTripod != null ? _lockedTripod.GroundPosition : at;
        var dir = new Vector3(at.x - tpos.x, 0f, at.z - tpos.z);
        float yaw = Vector3.SignedAngle(_basePlayerDir, dir, Vector3.up);
        float dist = dir.magnitude;
        // Without a Humvee model, the simple non-tank vehicle is used instead.
        if (VehicleAvailable("Humvee"))
        {
            SpawnModelAt("Humvee", tpos, yaw, dist, 1);
        }
        else
        {
            SpawnVehicle(false, tpos, yaw, dist);
        }

        return _vehicles.Count > before ? _vehicles[_vehicles.Count - 1] : null;
    }

    /// <summary>Cargo chute canopy above a dropped load, with a line for its rope.</summary>
    [HideFromIl2Cpp]
    private GameObject MakeCanopy(Transform parent, Vector3 local, float size)
    {
        try
        {
            // The material is made on first use and then shared by every canopy and rope.
            if (_matCargoChute == null)
            {
                _matCargoChute = MakeSolidMat(new Color(0.34f, 0.35f, 0.26f), "Mil_CargoChute");
            }

            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var collider = sphere.GetComponent<Collider>();
            if (collider != null)
            {
                // The collider is removed, so the canopy is visual only.
                Destroy(collider);
            }

            sphere.name = "CargoChute";
            sphere.transform.SetParent(parent, false);
            sphere.transform.localPosition = local;
            // Flattened to 32% height. Size 11 gives a local scale of (0.55, 0.176, 0.55),
            // relative to the vehicle's transform.
            sphere.transform.localScale = new Vector3(size, size * 0.32f, size) * 0.05f;
            var r = sphere.GetComponent<MeshRenderer>();
            if (r != null)
            {
                r.sharedMaterial = _matCargoChute;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // A two-point line in world space for the chute's rope, on a child, since the
            // sphere's MeshRenderer leaves no room for a second renderer.
            var ropeGo = new GameObject("CargoChuteRope");
            ropeGo.transform.SetParent(sphere.transform, false);
            var rope = ropeGo.AddComponent<LineRenderer>();
            rope.useWorldSpace = true;
            rope.positionCount = 2;
            rope.startWidth = 0.08f;
            rope.endWidth = 0.08f;
            rope.sharedMaterial = _matCargoChute;
            return sphere;
        }
        catch
        {
            // Any failure returns null instead of a canopy.
            return null;
        }
    }

    /// <summary>
    ///     A column of Humvees, trucks and a tank, spawned off to one flank and
    ///     driving in single file to a point near the tripod. The convoy breaks off
    ///     once it reaches its line - see RouteGoal.
    /// </summary>
    /// <param name="tp">Where the tripod is now.</param>
    /// <param name="side">Flank the column comes from.</param>
    [HideFromIl2Cpp]
    private void SpawnConvoy(Vector3 tp, float side)
    {
        // A new id for each convoy. RouteGoal only treats ids above 0 as convoys, and BreakConvoy
        // matches vehicles by id.
        _convoyId++;
        // The start is 560 out at 78 degrees times side from the player axis; the end is 250 out
        // at 42 degrees. A negative side mirrors the column onto the other flank.
        var axis = Quaternion.Euler(0f, side * 78f, 0f) * _basePlayerDir;
        var chaseLine = Quaternion.Euler(0f, side * 42f, 0f) * _basePlayerDir;
        var startPos = tp + axis * 560f;
        var end = tp + chaseLine * 250f;
        var dir = end - startPos;
        dir.y = 0f;
        var n = dir.normalized;
        var types = new[] { "Humvee", "truck", "tank", "truck", "Humvee" };
        for (int i = 0; i < types.Length; i++)
        {
            // single file along the heading, 20 units a slot, never a slot in the water
            var s = startPos - n * (20f * i);
            // A slot in water is left empty; the other slots keep their offsets.
            if (InWater(s))
            {
                continue;
            }

            var rel = new Vector3(s.x - tp.x, 0f, s.z - tp.z);
            float relYaw = Vector3.SignedAngle(_basePlayerDir, rel, Vector3.up);
            float relDist = rel.magnitude;
            int before = _vehicles.Count;
            // Trucks, and Humvees without a model, both become the simple non-tank vehicle.
            if (types[i] == "Humvee" && VehicleAvailable("Humvee"))
            {
                SpawnModelAt("Humvee", tp, relYaw, relDist, 1);
            }
            else if (types[i] == "tank")
            {
                if (UseAbrams && AbramsAvailable())
                {
                    SpawnAbrams(tp, relYaw, relDist);
                }
                else
                {
                    SpawnVehicle(true, tp, relYaw, relDist);
                }
            }
            else
            {
                SpawnVehicle(false, tp, relYaw, relDist);
            }

            // A spawn that added nothing is skipped.
            if (_vehicles.Count == before)
            {
                continue;
            }

            var v = _vehicles[_vehicles.Count - 1];
            v.ConvoyId = _convoyId;
            v.Route = new[] { end - n * (20f * i) };
            v.RouteI = 0;
            // The vehicle's own speed is saved and it crawls at 10 until BreakConvoy restores it.
            v.NormalSpeed = v.Speed;
            v.Speed = 10f;
            // face along the column's heading
            v.Yaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
            v.Stopped = false;
        }

        MelonLogger.Msg("[Military] An armoured convoy is on the road.");
    }

    /// <summary>
    ///     Where a vehicle is driving this frame: its route's next checkpoint while it
    ///     has one. Returns false when it has no route or the route is done.
    /// </summary>
    [HideFromIl2Cpp]
    private bool RouteGoal(MilVehicle v, Vector3 pos, ref Vector3 drive, ref float driveDist)
    {
        // Returns false with no route, leaving drive and driveDist as they were.
        if (v.Route == null)
        {
            return false;
        }

        // Route used up: the vehicle stops. The first convoy member to get here breaks off the
        // whole convoy, itself included, so it is handed an exit route right away.
        if (v.RouteI >= v.Route.Length)
        {
            v.Route = null;
            v.Stopped = true;
            if (v.ConvoyId > 0 && !v.BrokeOff)
            {
                BreakConvoy(v.ConvoyId, "reached the line");
            }

            return false;
        }

        var c = v.Route[v.RouteI];
        drive = new Vector3(c.x - pos.x, 0f, c.z - pos.z);
        driveDist = drive.magnitude;
        // Within 7 units on the flat, the next checkpoint is chosen. This frame still drives
        // toward the one just reached.
        if (driveDist < 7f)
        {
            v.RouteI++;
        }

        return true;
    }

    /// <summary>
    ///     Sends whatever is left of a convoy back out away from the tripod, fanned
    ///     sideways so the vehicles don't share one road.
    /// </summary>
    [HideFromIl2Cpp]
    private void BreakConvoy(int id, string why)
    {
        if (_lockedTripod == null)
        {
            return;
        }

        var tpos = _lockedTripod.GroundPosition;
        int i = 0;
        // i counts only the vehicles that break off, so the fanning is spread over them alone.
        for (int k = 0; k < _vehicles.Count; k++)
        {
            var v = _vehicles[k];
            if (v == null || v.Dead || v.ConvoyId != id || v.BrokeOff)
            {
                continue;
            }

            v.BrokeOff = true;
            var away = new Vector3(v.BasePos.x - tpos.x, 0f, v.BasePos.z - tpos.z);
            // Distance of BasePos from the tripod, moved by -40 to +30 and held between 160 and
            // 280.
            float exitDist = Mathf.Clamp(away.magnitude + UnityEngine.Random.Range(-40f, 30f), 160f, 280f);
            float sign = i % 2 == 0 ? 1f : -1f;
            // Turn angles in order: +18, -18, +30, -30, +42, and so on.
            float fan = sign * (18f + 12f * (i / 2));
            var exit = tpos + (Quaternion.Euler(0f, fan, 0f) * away.normalized) * exitDist;
            if (InWater(exit))
            {
                // An exit point in water is swapped for BasePos.
                exit = v.BasePos; // its own ground, which is its way back out
            }

            v.Route = new[] { exit };
            v.RouteI = 0;
            // Saved speed is restored when one was stored; otherwise the current speed is kept.
            v.Speed = v.NormalSpeed > 0f ? v.NormalSpeed : v.Speed;
            v.Stopped = false;
            i++;
        }

        // _breakSaid latches the announcement; while it stays set, later break-offs are silent.
        if (i > 0 && !_breakSaid)
        {
            _breakSaid = true;
            UberpodCage.Notify("CONVOY", "The convoy is breaking off! (" + why + ")");
            Radio.Say("radio_convoy_break", 15f);
            MelonLogger.Msg("[Military] The convoy broke off: " + why + ".");
        }
    }

    #region modelled vehicles

    /// <summary>Whether a vehicle model of that name is on disk.</summary>
    [HideFromIl2Cpp]
    private static bool VehicleAvailable(string name)
    {
        // A failed parse counts as not available, since it caches null.
        return GetVehicleDef(name) != null;
    }

    /// <summary>
    ///     Loads a vehicle model once by name: NAMEBody.obj, NAME_layout.txt beside
    ///     it, and whichever of NAMETurret.obj / NAMEGun.obj make up the turret.
    /// </summary>
    [HideFromIl2Cpp]
    private static VehicleDef GetVehicleDef(string name)
    {
        // Null results are cached too, so a missing or broken model isn't searched for again.
        if (_vdefs.TryGetValue(name, out var cached))
        {
            return cached;
        }

        VehicleDef builder = null;
        try
        {
            var layout = AssetLoader.FindAnywhere(name + "_layout.txt");
            // Both the layout file and NAMEBody.obj are needed; without either, null is cached.
            if (layout != null && AssetLoader.HasFile(name + "Body.obj"))
            {
                builder = new VehicleDef { Name = name };
                foreach (var raw in System.IO.File.ReadAllLines(layout))
                {
                    // Splits on spaces and tabs. Lines with fewer than two words, or starting with
                    // #, are skipped. Keys ignore case, and unknown keys are ignored.
                    var p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2 || p[0].StartsWith("#"))
                    {
                        continue;
                    }

                    switch (p[0].ToLowerInvariant())
                    {
                        case "turret":
                            // For example "turret 0 1.2 0.5" sets the turret point. HasTurret is
                            // true only if NAMETurret.obj exists.
                            builder.Turret = V3(p, 1);
                            builder.HasTurret = AssetLoader.HasFile(name + "Turret.obj");
                            break;
                        case "gun":
                            builder.Gun = V3(p, 1);
                            builder.HasGun = AssetLoader.HasFile(name + "Gun.obj");
                            break;
                        case "muzzle":
                            builder.Muzzle = V3(p, 1);
                            break;
                        case "wheel":
                            // Needs a mesh name, x, y, z and a radius; shorter wheel lines are
                            // dropped.
                            if (p.Length >= 6)
                            {
                                builder.Wheels.Add(new AbramsWheelDef { Mesh = p[1], Pos = V3(p, 2), Radius = F(p[5]) });
                            }
                            break;
                        case "weapon":
                            // "hmg" picks weapon 1; any other word picks 0.
                            builder.Weapon = p[1].ToLowerInvariant() == "hmg" ? 1 : 0;
                            break;
                        case "gunmin":
                            builder.GunMin = F(p[1]);
                            break;
                        case "gunmax":
                            builder.GunMax = F(p[1]);
                            break;
                        case "turretspeed":
                            builder.TurretSpeed = F(p[1]);
                            break;
                        case "length":
                            builder.Length = F(p[1]);
                            break;
                        case "tint":
                            if (p.Length >= 4)
                            {
                                builder.Tint = new Color(F(p[1]), F(p[2]), F(p[3]));
                            }
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[Military] " + name + "_layout.txt: " + ex.Message);
            // On any exception while reading or parsing, values read so far are thrown away and
            // null is cached for the name.
            builder = null;
        }

        _vdefs[name] = builder;
        return builder;
    }

    /// <summary>
    /// Reads three words starting at index i. A line with too few throws, which GetVehicleDef
    /// catches, and the whole model then caches as null.
    /// </summary>
    [HideFromIl2Cpp]
    private static Vector3 V3(string[] p, int i) => new(F(p[i]), F(p[i + 1]), F(p[i + 2]));

    #endregion
}
