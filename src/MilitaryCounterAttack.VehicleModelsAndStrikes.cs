/*
 * Builds the military's ground vehicles from mesh parts and runs their main guns, then drives the
 * timed extra strikes and aircraft losses around the locked walker. SpawnModelAt assembles a
 * vehicle from ModelPart pieces and adds it to _vehicles, while FireMain and TickBurst handle its
 * shots. Each strike is an XObj record added to the shared _x list with a Kind code: 4 for the
 * gunship, 5 for the battery, 6 for helicopters and 3 for wrecks. A Start method creates the
 * record, and the matching Step method advances it each frame until Done is set. These methods
 * read the shared _lockedTripod, _basePlayerDir and _targetDead fields, so a strike started after
 * the target dies stops firing or ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;

namespace Tripod_invasion;

public partial class MilitaryCounterAttack : MonoBehaviour
{
  /// <summary>
  /// Returns null when the mesh fails to load, so callers can fall back or abort. The part is named
  /// after the file without its extension and parented with worldPositionStays false, so localPos
  /// is an offset from the parent. Its renderer is added to v.Renderers, and shadows are turned
  /// off.
  /// </summary>
  [HideFromIl2Cpp]
  private static Transform ModelPart(MilVehicle v, VehicleDef d, string file, Transform parent, Vector3 localPos)
  {
    Mesh mesh = AssetLoader.LoadObjScaled(file, 1f);
    if (mesh == null)
    {
      return null;
    }
    GameObject gameObject = new GameObject(Path.GetFileNameWithoutExtension(file));
    gameObject.transform.SetParent(parent, false);
    gameObject.transform.localPosition = localPos;
    gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
    meshRenderer.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, d.Tint, d.Name, false);
    meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
    v.Renderers.Add(meshRenderer);
    return gameObject.transform;
  }

  /// <summary>Builds one ground vehicle on a dry point along its spoke, facing the target.</summary>
  [HideFromIl2Cpp]
  private bool SpawnModelAt(string name, Vector3 tripodGround, float angleDeg, float distance, int role)
  {
    VehicleDef vehicleDef = GetVehicleDef(name);
    if (vehicleDef == null)
    {
      return false;
    }
    // Tanks (role 0) stop at TankStopDistance, and every other role stops 25 units short of
    // TruckStopDistance. The same value goes to FindDrySpot and is stored as StopDist.
    float stopDist = ((role == 0) ? TankStopDistance : (TruckStopDistance - 25f));
    // FindDrySpot can change angleDeg and distance through ref, so the spawn point and the stance
    // side below use the adjusted values. A false result means no vehicle is built.
    if (!FindDrySpot(tripodGround, ref angleDeg, ref distance, stopDist))
    {
      return false;
    }
    GameObject gameObject = null;
    try
    {
      // The spoke is _basePlayerDir turned about the vertical axis by angleDeg, so an angle of 90
      // places the vehicle a quarter turn around from the base direction.
      Vector3 spoke = Quaternion.Euler(0f, angleDeg, 0f) * _basePlayerDir;
      Vector3 spawnPos = tripodGround + spoke * distance;
      // The ground height sets the vehicle's y position, and the normal is used later to tilt the
      // vehicle onto the slope.
      float groundY = GroundAt(spawnPos, out var normal);
      gameObject = new GameObject("Mil_" + name);
      gameObject.transform.SetParent(base.transform, false);
      gameObject.transform.position = new Vector3(spawnPos.x, groundY, spawnPos.z);
      MilVehicle v = new MilVehicle();
      v.Go = gameObject;
      v.T = gameObject.transform;
      v.IsTank = role == 0;
      v.IsAbrams = true;
      v.Model = name;
      // The body mesh is required: without it the half-built object is destroyed and the spawn
      // fails.
      if (ModelPart(v, vehicleDef, name + "Body.obj", gameObject.transform, Vector3.zero) == null)
      {
        UnityEngine.Object.Destroy(gameObject);
        return false;
      }
      // The turret mesh is optional. When it is missing, an empty pivot at the def's turret offset
      // takes its place, so Turret is never null after this step.
      v.Turret = (vehicleDef.HasTurret ? ModelPart(v, vehicleDef, name + "Turret.obj", gameObject.transform, vehicleDef.Turret) : null);
      if (v.Turret == null)
      {
        GameObject turretPivot = new GameObject("TurretPivot");
        turretPivot.transform.SetParent(gameObject.transform, false);
        turretPivot.transform.localPosition = vehicleDef.Turret;
        v.Turret = turretPivot.transform;
      }
      // The gun is parented to the turret so it follows the turret's yaw. When its mesh is
      // missing, an empty pivot is used in the same way as for the turret.
      v.Gun = (vehicleDef.HasGun ? ModelPart(v, vehicleDef, name + "Gun.obj", v.Turret, vehicleDef.Gun) : null);
      if (v.Gun == null)
      {
        GameObject gunPivot = new GameObject("GunPivot");
        gunPivot.transform.SetParent(v.Turret, false);
        gunPivot.transform.localPosition = vehicleDef.Gun;
        v.Gun = gunPivot.transform;
      }
      v.GunPivot = vehicleDef.Gun;
      v.MuzzleLocal = vehicleDef.Muzzle;
      v.GunMin = vehicleDef.GunMin;
      v.GunMax = vehicleDef.GunMax;
      v.TurretSpeed = vehicleDef.TurretSpeed;
      v.Weapon = vehicleDef.Weapon;
      List<Transform> wheels = new List<Transform>();
      List<float> radii = new List<float>();
      List<bool> left = new List<bool>();
      // A wheel is kept only if its mesh file exists and loads, and the three lists grow together
      // so the same index refers to one wheel in each. A radius of 0 is raised to 0.05. A wheel is
      // marked left when its x offset is negative.
      for (int i = 0; i < vehicleDef.Wheels.Count; i++)
      {
        AbramsWheelDef abramsWheelDef = vehicleDef.Wheels[i];
        Transform transform = (AssetLoader.HasFile(abramsWheelDef.Mesh + ".obj") ? ModelPart(v, vehicleDef, abramsWheelDef.Mesh + ".obj", gameObject.transform, abramsWheelDef.Pos) : null);
        if (!(transform == null))
        {
          wheels.Add(transform);
          radii.Add(Mathf.Max(0.05f, abramsWheelDef.Radius));
          left.Add(abramsWheelDef.Pos.x < 0f);
        }
      }
      v.Wheels = wheels.ToArray();
      v.WheelRadius = radii.ToArray();
      v.WheelLeft = left.ToArray();
      // One spin angle per kept wheel, each starting at zero.
      v.WheelAngle = new float[wheels.Count];
      // A fully 3D source with no Doppler, audible from 30 up to 1500 units.
      AudioSource audioSource = gameObject.AddComponent<AudioSource>();
      audioSource.playOnAwake = false;
      audioSource.spatialBlend = 1f;
      audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
      audioSource.minDistance = 30f;
      audioSource.maxDistance = 1500f;
      audioSource.dopplerLevel = 0f;
      v.Src = audioSource;
      v.Speed = ((role == 0) ? TankSpeed : TruckSpeed);
      v.StopDist = stopDist;
      // The first shot is delayed by a random 2 to 4.5 seconds, so vehicles spawned together do
      // not fire in unison.
      v.FireTimer = UnityEngine.Random.Range(2f, 4.5f);
      v.BasePos = gameObject.transform.position;
      Vector3 toTarget = tripodGround - spawnPos;
      // Heading in degrees (57.29578 is 180/π) from the spawn point toward the target's ground
      // point. A target lying straight along +X gives atan2(1, 0) = 90°.
      v.Yaw = Mathf.Atan2(toTarget.x, toTarget.z) * 57.29578f;
      // The sign follows the side of the spoke, so a negative angle gives a negative stance. The
      // size is AbramsStanceAngle for tanks and 15° for the other roles.
      v.StanceYaw = ((angleDeg < 0f) ? (-1f) : 1f) * ((role == 0) ? AbramsStanceAngle : 15f);
      // The vehicle is first yawed toward the target and then tilted from world up onto the ground
      // normal.
      gameObject.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, v.Yaw, 0f);
      // A vehicle is listed only after every part has been built. A failure before this point
      // destroys it in the catch block.
      _vehicles.Add(v);
      return true;
    }
    catch (System.Exception ex)
    {
      // The partial object is destroyed, so a failed spawn leaves nothing in the scene.
      MelonLogger.Warning("[Military] " + name + " failed: " + ex.Message);
      if (gameObject != null)
      {
        UnityEngine.Object.Destroy(gameObject);
      }
      return false;
    }
  }

  /// <summary>
  /// Weapon 1 arms a nine-round salvo that TickBurst fires over the following frames, and resets
  /// FireTimer to 2.6 × 0.85–1.2, which is 2.21 to 3.12 seconds. Any other weapon fires once
  /// through FireTank.
  /// </summary>
  [HideFromIl2Cpp]
  private void FireMain(MilVehicle v)
  {
    if (v.Weapon == 1)
    {
      v.SalvoLeft = 9;
      v.SalvoTimer = 0f;
      v.FireTimer = 2.6f * UnityEngine.Random.Range(0.85f, 1.2f);
    }
    else
    {
      FireTank(v);
    }
  }

  /// <summary>
  /// Fires one round each 0.11 seconds while rounds remain. Because FireMain sets SalvoTimer to 0,
  /// the first round goes out on the next tick, and nine rounds span about 0.88 seconds. The burst
  /// stops early if the target dies or the gun is missing.
  /// </summary>
  [HideFromIl2Cpp]
  private void TickBurst(MilVehicle v, float dt)
  {
    if (v.Weapon != 1 || v.SalvoLeft <= 0 || _targetDead || v.Gun == null)
    {
      return;
    }
    v.SalvoTimer -= dt;
    if (!(v.SalvoTimer > 0f))
    {
      v.SalvoTimer = 0.11f;
      v.SalvoLeft--;
      Vector3 position = v.Gun.TransformPoint(v.MuzzleLocal);
      // The aim direction comes from LeadPoint at the muzzle, and the round is launched at 0.8 ×
      // CannonSpeed.
      Vector3 velocity = (LeadPoint(position, CannonSpeed, false, 4f) - position).normalized * (CannonSpeed * 0.8f);
      SpawnProjectile(ProjectileKind.Cannon, position, velocity, 2.5f, 4f, 0f, new Vector3(0.12f, 0.12f, 3f), _matTracer, 0.18f, 0.08f, new Color(1f, 0.85f, 0.35f));
      // Checks run after the decrement, when SalvoLeft is 8 down to 0. The even values (8, 6, 4,
      // 2, 0) give five muzzle blasts, and the multiples of three (6, 3, 0) give three sound plays
      // per salvo.
      if ((v.SalvoLeft & 1) == 0)
      {
        BattleFX.MuzzleBlast(position, velocity, 0.25f, false, float.NaN);
      }
      if (v.SalvoLeft % 3 == 0)
      {
        PlayClip(v.Src, AssetLoader.ClipOr("rifle_burst", "minigun"), 0.6f, 0.62f);
      }
    }
  }

  [HideFromIl2Cpp]
  private void RunExtraStrike(StrikeKind k)
  {
    // A 45-second gunship orbit, a 12-rocket battery or a helicopter pair. Any other kind does
    // nothing.
    switch (k)
    {
      case StrikeKind.AC130:
        StartAC130(45f);
        break;
      case StrikeKind.HIMARS:
        StartHimars(12);
        break;
      case StrikeKind.Apache:
        StartApacheRun();
        break;
    }
  }

  /// <summary>AC-130 orbit: circles over the Uberpod firing heavy shells, 40mm bursts and tracers.</summary>
  [HideFromIl2Cpp]
  private void StartAC130(float seconds)
  {
    // Nothing happens without a locked target or when the aircraft model cannot be built.
    if (_lockedTripod == null)
    {
      return;
    }
    AircraftKind air = AircraftKind.AC130;
    Transform rotor;
    Transform tail;
    GameObject gameObject = BuildAircraftModel(air, out rotor, out tail);
    if (gameObject == null)
    {
      return;
    }
    gameObject.transform.SetParent(base.transform, false);
    XObj xObj = new XObj();
    xObj.Kind = X_AC130;
    xObj.Go = gameObject;
    xObj.T = gameObject.transform;
    // The last 14 seconds of Life are the exit spiral in StepAC130, so a 45-second call lives for
    // 59 seconds.
    xObj.Life = seconds + 14f;
    xObj.Radius = 650f;
    xObj.Alt = 330f;
    xObj.Speed = 72f;
    xObj.Air = air;
    xObj.Center = _lockedTripod.GroundPosition;
    // The orbit starts 1.2 radians around from the bearing of _basePlayerDir on the ground plane.
    xObj.Ang = Mathf.Atan2(_basePlayerDir.z, _basePlayerDir.x) + 1.2f;
    // Staggered first shots: heavy shell at 6 s, autocannon at 3.5 s, tracers at 9 s.
    xObj.TimerA = 6f;
    xObj.TimerB = 3.5f;
    xObj.TimerC = 9f;
    xObj.Src = MakeAircraftAudio(gameObject, "AC130Audio");
    // Uses the bundled wav when present and otherwise the named flyover clip. Playback is skipped
    // if either the source or the clip is missing.
    AudioClip audioClip = (AssetLoader.HasFile("b52_high.wav") ? AssetLoader.LoadWavFile("b52_high.wav") : AssetLoader.GetClip("b2flyover"));
    if (xObj.Src != null && audioClip != null)
    {
      xObj.Src.clip = audioClip;
      xObj.Src.loop = true;
      xObj.Src.pitch = 1.35f;
      xObj.Src.volume = 0.4f;
      xObj.Src.minDistance = 180f;
      xObj.Src.maxDistance = 3500f;
      xObj.Src.Play();
    }
    _x.Add(xObj);
    Radio.Say("radio_strike_ac130", 10f);
    MelonLogger.Msg("[Airstrike] AC-130 gunship on station.");
  }

  [HideFromIl2Cpp]
  private void StepAC130(XObj x, float dt)
  {
    if (_lockedTripod != null && !_lockedTripod.IsDead)
    {
      // The orbit centre eases toward the moving target by a 0.2·dt fraction each frame instead of
      // snapping to it.
      x.Center = Vector3.Lerp(x.Center, _lockedTripod.GroundPosition, 0.2f * dt);
    }
    // Angular speed is speed divided by radius, 72/650 ≈ 0.111 rad/s, so one full circle takes
    // about 57 seconds.
    float angSpeed = x.Speed / x.Radius;
    x.Ang += angSpeed * dt;
    bool flag = x.Age > x.Life - 14f;
    // During the exit the radius grows 120 units per second, from 650 to 650 + 14 × 120 = 2330 by
    // the end of Life.
    float radius = (flag ? (x.Radius + (x.Age - (x.Life - 14f)) * 120f) : x.Radius);
    float ground = GroundAt(x.Center, out var _);
    x.Pos = new Vector3(x.Center.x + Mathf.Cos(x.Ang) * radius, ground + x.Alt, x.Center.z + Mathf.Sin(x.Ang) * radius);
    // Tangent of the circle at angle Ang, used as the flight heading. The model is then banked 22°
    // about it.
    Vector3 tangent = new Vector3(0f - Mathf.Sin(x.Ang), 0f, Mathf.Cos(x.Ang));
    x.T.position = x.Pos;
    x.T.rotation = Quaternion.LookRotation(tangent) * Quaternion.Euler(0f, 0f, 22f);
    // Firing happens only before the exit phase and while the target is alive.
    if (!(flag || _targetDead))
    {
      Vector3 aimPoint = _lockedTripod.GetAimPoint();
      // (tangent.z, 0, -tangent.x) points outward from the orbit, so subtracting 3 of it puts the
      // gun port on the inner side, 2 units below the hull.
      Vector3 gunPort = x.Pos - new Vector3(tangent.z, 0f, 0f - tangent.x) * 3f + Vector3.down * 2f;
      x.TimerA -= dt;
      if (x.TimerA <= 0f)
      {
        // Heavy shells fire every 3.78 to 4.83 seconds (4.2 × 0.9 to 4.2 × 1.15), aimed with lead
        // at 420 units per second.
        x.TimerA = 4.2f * UnityEngine.Random.Range(0.9f, 1.15f);
        Vector3 shellAim = LeadPoint(gunPort, 420f, true, 6f);
        SpawnProjectile(ProjectileKind.TankShell, gunPort, (shellAim - gunPort).normalized * 420f, 6f, 260f, 22f, new Vector3(1f, 1f, 4f), _matShell, 1.1f, 0.6f, new Color(1f, 0.75f, 0.4f));
        BattleFX.MuzzleBlast(gunPort, shellAim - gunPort, 1.2f, false, float.NaN);
        PlayClip(x.Src, AssetLoader.GetClip("tankfire"), 0.9f, 0.75f);
      }
      x.TimerB -= dt;
      if (x.TimerB <= 0f)
      {
        x.Count++;
        Vector3 cannonAim = LeadPoint(gunPort, 500f, true, 9f);
        SpawnProjectile(ProjectileKind.TankShell, gunPort, (cannonAim - gunPort).normalized * 500f, 5f, 45f, 9f, new Vector3(0.5f, 0.5f, 2.5f), _matShell, 0.6f, 0.4f, new Color(1f, 0.8f, 0.4f));
        // Count increases before this check, so shots 1 to 4 of each group are 0.22 s apart and
        // the fifth is followed by a 2.4 s pause. The sound plays on every second shot.
        x.TimerB = ((x.Count % 5 == 0) ? 2.4f : 0.22f);
        if (x.Count % 2 == 0)
        {
          PlayClip(x.Src, AssetLoader.ClipOr("tankfire2", "tankfire"), 0.5f, 1.35f);
        }
      }
      // Once TimerC reaches zero, a tracer fires every frame until TimerC drops below -1.6. It is
      // then reset to 7, giving roughly a 1.6-second stream about every 8.6 seconds, scattered
      // within 7 units of the aim point.
      x.TimerC -= dt;
      if (!(x.TimerC <= 0f))
      {
        return;
      }
      if (x.TimerC < -1.6f)
      {
        x.TimerC = 7f;
        return;
      }
      Vector3 tracerAim = aimPoint + UnityEngine.Random.insideUnitSphere * 7f;
      SpawnProjectile(ProjectileKind.Cannon, gunPort, (tracerAim - gunPort).normalized * 700f, 3f, 6f, 0f, new Vector3(0.2f, 0.2f, 6f), _matTracer, 0.35f, 0.1f, new Color(1f, 0.9f, 0.35f));
    }
  }

  /// <summary>HIMARS / artillery: rockets or shells streak in over the Uberpod after an incoming whistle.</summary>
  [HideFromIl2Cpp]
  private void StartHimars(int rockets, bool artillery = false)
  {
    if (_lockedTripod == null)
    {
      return;
    }
    XObj xObj = new XObj();
    xObj.Kind = X_HIMARS;
    // Count is the number of rounds. The first impact timer of 6 or 7 seconds matches the
    // announced splash time.
    xObj.Count = rockets;
    xObj.Life = 30f;
    xObj.Flag = artillery;
    xObj.TimerA = (artillery ? 7f : 6f);
    // Used as the battery's sound position only when the player's head position is unavailable.
    xObj.Center = _lockedTripod.GroundPosition + _basePlayerDir * 2500f;
    try
    {
      GameObject gameObject = new GameObject(artillery ? "ArtilleryBattery" : "HimarsBattery");
      gameObject.transform.SetParent(base.transform, false);
      if (ExplosionVFX.TryGetPlayerHead(out var position))
      {
        // The launch sound is placed 900 units out along the base direction from the player's head
        // and 60 units up.
        gameObject.transform.position = position + _basePlayerDir * 900f + Vector3.up * 60f;
      }
      else
      {
        gameObject.transform.position = xObj.Center;
      }
      AudioSource audioSource = gameObject.AddComponent<AudioSource>();
      audioSource.spatialBlend = 1f;
      audioSource.minDistance = 400f;
      audioSource.maxDistance = 5000f;
      audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
      audioSource.dopplerLevel = 0f;
      AudioClip audioClip = ((!artillery) ? AssetLoader.ClipOr("himars", "tankfire") : AssetLoader.ClipOr("artillery", "tankfire"));
      if (audioClip != null)
      {
        audioSource.clip = audioClip;
        audioSource.volume = 0.6f;
        audioSource.pitch = (artillery ? 0.8f : 1f);
        audioSource.Play();
      }
      xObj.Go = gameObject;
      xObj.T = gameObject.transform;
      xObj.Src = audioSource;
    }
    catch
    {
    }
    _x.Add(xObj);
    UberpodCage.Notify(artillery ? "ARTILLERY" : "HIMARS", artillery ? "155 mm artillery on the way. Splash in seven seconds." : "Rockets away. Splash in six seconds.");
    Radio.Say((!artillery) ? "radio_himars" : "radio_artillery", 20f);
  }

  [HideFromIl2Cpp]
  private void StepHimars(XObj x, float dt)
  {
    // A dead target ends the strike immediately, including any rounds not yet fired.
    if (_targetDead)
    {
      x.Done = true;
      return;
    }
    x.TimerA -= dt;
    if (x.TimerA <= 2.2f)
    {
      // Flag2 makes the incoming whistle play once, when 2.2 seconds remain before the first
      // round. Its object is removed half a second after the clip ends.
      if (!x.Flag2)
      {
        x.Flag2 = true;
        try
        {
          GameObject gameObject = new GameObject("Incoming");
          gameObject.transform.SetParent(base.transform, false);
          gameObject.transform.position = _lockedTripod.GroundPosition + Vector3.up * 30f;
          AudioSource audioSource = gameObject.AddComponent<AudioSource>();
          audioSource.spatialBlend = 1f;
          audioSource.minDistance = 80f;
          audioSource.maxDistance = 2500f;
          audioSource.dopplerLevel = 0f;
          AudioClip audioClip = AssetLoader.ClipOr("incoming", "hiss");
          if (audioClip != null)
          {
            audioSource.PlayOneShot(audioClip, 0.9f);
            UnityEngine.Object.Destroy(gameObject, audioClip.length + 0.5f);
          }
          else
          {
            UnityEngine.Object.Destroy(gameObject);
          }
        }
        catch
        {
        }
      }
      if (!(x.TimerA > 0f))
      {
        // Done is set at the first expiry after the last round, so 12 rockets at 0.33 s spacing
        // fire over about 3.6 seconds.
        if (x.Count <= 0)
        {
          x.Done = true;
          return;
        }
        x.TimerA = (x.Flag ? 0.55f : 0.33f);
        x.Count--;
        Vector3 aimPoint = _lockedTripod.GetAimPoint();
        // Rounds start 260 units out along the base direction and 520 units up from the aim point,
        // jittered within 30 units, and fly toward a point scattered by 18 (artillery) or 10
        // (rockets).
        Vector3 start = aimPoint + _basePlayerDir * 260f + Vector3.up * 520f + UnityEngine.Random.insideUnitSphere * 30f;
        Vector3 toAim = aimPoint + UnityEngine.Random.insideUnitSphere * (x.Flag ? 18f : 10f) - start;
        Vector3 value = toAim.normalized * 260f;
        if (x.Flag)
        {
          // Artillery shells have no speed or turn settings and keep their 260 initial velocity.
          SpawnProjectile(ProjectileKind.DumbBomb, start, value, 6f, 200f, 24f, new Vector3(0.6f, 0.6f, 1.6f), _matBomb, 0.5f, 0.4f, new Color(0.9f, 0.9f, 0.9f));
          return;
        }
        // Rockets start at 260 and accelerate at 60 units per second² toward a 320 cap, with a
        // Turn value of 0.8.
        MilProjectile milProjectile = SpawnProjectile(ProjectileKind.Rocket, start, value, 6f, 150f, 16f, new Vector3(0.7f, 0.7f, 4f), _matRocket, 1f, 1f, new Color(0.92f, 0.92f, 0.95f));
        if (milProjectile != null)
        {
          milProjectile.Speed = 260f;
          milProjectile.MaxSpeed = 320f;
          milProjectile.Accel = 60f;
          milProjectile.Turn = 0.8f;
        }
      }
    }
  }

  /// <summary>Two AH-60s come in low, slow near the Uberpod to fire their missiles, then peel away.</summary>
  [HideFromIl2Cpp]
  private void StartApacheRun()
  {
    if (_lockedTripod == null)
    {
      return;
    }
    Vector3 groundPosition = _lockedTripod.GroundPosition;
    // The helicopters fly back along -_basePlayerDir. side is perpendicular to that on the
    // ground and separates the two.
    Vector3 heading = -_basePlayerDir;
    Vector3 side = new Vector3(heading.z, 0f, 0f - heading.x);
    for (int i = 0; i < 2; i++)
    {
      AircraftKind air = AircraftKind.AH60;
      Transform rotor;
      Transform tail;
      GameObject gameObject = BuildAircraftModel(air, out rotor, out tail);
      // A missing model skips only that helicopter, so the run can launch with one.
      if (gameObject == null)
      {
        continue;
      }
      gameObject.transform.SetParent(base.transform, false);
      XObj xObj = new XObj();
      xObj.Kind = X_APACHE;
      xObj.Go = gameObject;
      xObj.T = gameObject.transform;
      xObj.Rotor = rotor;
      xObj.Tail = tail;
      xObj.Air = air;
      xObj.Speed = 62f;
      xObj.Alt = 35f;
      xObj.Count = 4;
      xObj.Life = 60f;
      // Both start 1300 units out along the base direction, 60 units apart side by side, 35 units
      // above the ground.
      xObj.Pos = groundPosition + _basePlayerDir * 1300f + side * ((i == 0) ? (-30f) : 30f);
      xObj.Pos.y = GroundAt(xObj.Pos, out var _) + xObj.Alt;
      xObj.Dir = heading;
      // Step holds the index, 0 or 1, which stays below the egress value of 10. TimerA delays the
      // second helicopter's first missile by 0.6 s.
      xObj.Step = i;
      xObj.TimerA = 0.6f * (float)i;
      xObj.Src = MakeAircraftAudio(gameObject, "ApacheAudio");
      AudioClip clip = AssetLoader.GetClip("rotor");
      if (xObj.Src != null && clip != null)
      {
        xObj.Src.clip = clip;
        xObj.Src.loop = true;
        xObj.Src.minDistance = 45f;
        xObj.Src.maxDistance = 1400f;
        xObj.Src.Play();
      }
      _x.Add(xObj);
    }
    UberpodCage.Notify("APACHES", "Two Apaches coming in low for a Hellfire run.");
    Radio.Say("radio_apache_run", 15f);
  }

  [HideFromIl2Cpp]
  private void StepApache(XObj x, float dt)
  {
    // With no locked target the helicopter's own position is used, so the distance is zero.
    Vector3 target = ((_lockedTripod != null) ? _lockedTripod.GroundPosition : x.Pos);
    float magnitude = new Vector2(target.x - x.Pos.x, target.z - x.Pos.z).magnitude;
    // Within 650 units the helicopter slows toward 6 at 18 units per second² and turns toward the
    // target at 1.2 rad/s. Outside that range, before egress, it holds its speed and heading.
    if (x.Step < 10 && magnitude < 650f && !_targetDead)
    {
      x.Speed = Mathf.MoveTowards(x.Speed, 6f, 18f * dt);
      Vector3 toTarget = new Vector3(target.x - x.Pos.x, 0f, target.z - x.Pos.z).normalized;
      x.Dir = Vector3.RotateTowards(x.Dir, toTarget, 1.2f * dt, 0f);
      x.TimerA -= dt;
      // Missiles fire only once speed is below 20, about 2.3 seconds of braking from 62, and then
      // every 0.7 s.
      if (x.TimerA <= 0f && x.Speed < 20f)
      {
        x.TimerA = 0.7f;
        // Launch sides alternate by Count parity: counts 4 and 2 fire from +2.3 on local x, counts
        // 3 and 1 from -2.3.
        float side = ((x.Count % 2 == 0) ? 1f : (-1f));
        Vector3 from = x.T.TransformPoint(new Vector3(side * 2.3f, -0.6f, 1f));
        Vector3 launchVel = x.T.forward * 45f + Vector3.down * 4f;
        // Each missile launches at 45 along the nose, slightly downward, then accelerates at 160
        // toward 240.
        MilProjectile milProjectile = SpawnProjectile(ProjectileKind.Rocket, from, launchVel, 10f, AH60MissileDamage * 1.4f, AH60MissileRadius, new Vector3(0.5f, 0.5f, 3.4f), _matRocket, 0.9f, 0.8f, new Color(0.95f, 0.95f, 1f));
        if (milProjectile != null)
        {
          milProjectile.Speed = 45f;
          milProjectile.MaxSpeed = 240f;
          milProjectile.Accel = 160f;
          milProjectile.Turn = 3f;
        }
        BattleFX.MuzzleBlast(from, -x.T.forward, 0.5f, false, float.NaN);
        PlayClip(x.Src, AssetLoader.ClipOr("missile", "hiss"), 0.7f, 1f);
        // After the last missile, Step becomes 10 to start the egress and TimerB restarts.
        if (--x.Count <= 0)
        {
          x.Step = 10;
          x.TimerB = 0f;
        }
      }
    }
    else if (x.Step >= 10)
    {
      x.TimerB += dt;
      Vector3 away = new Vector3(x.Pos.x - target.x, 0f, x.Pos.z - target.z).normalized;
      // The escape heading blends straight away from the target with a sideways component, which
      // is 45° off the direct line. The side depends on the parity of the record's hash code for
      // AH60 aircraft and is -1 for any other.
      Vector3 sideways = new Vector3(away.z, 0f, 0f - away.x) * ((x.Air == AircraftKind.AH60 && (x.GetHashCode() & 1) == 0) ? 1f : (-1f));
      x.Dir = Vector3.RotateTowards(x.Dir, (away + sideways).normalized, 0.9f * dt, 0f);
      x.Speed = Mathf.MoveTowards(x.Speed, 65f, 12f * dt);
      // The record is finished 20 seconds after its last missile.
      if (x.TimerB > 20f)
      {
        x.Done = true;
      }
    }
    x.Pos += x.Dir * x.Speed * dt;
    float ground = GroundAt(x.Pos, out var _);
    // Height eases toward ground plus Alt by a factor of 1 − e^(−2·dt), which is about 3.2% per
    // frame at 60 fps.
    x.Pos.y = Mathf.Lerp(x.Pos.y, ground + x.Alt, 1f - Mathf.Exp(-2f * dt));
    x.T.position = x.Pos;
    // Nose pitch grows with speed at 0.18° per unit, clamped to 0–11°. At 62 it gives 11.16,
    // clamped to 11, and at 6 it gives 1.08.
    float z = Mathf.Clamp(x.Speed * 0.18f, 0f, 11f);
    x.T.rotation = Quaternion.LookRotation(x.Dir) * Quaternion.Euler(z, 0f, 0f);
    // The main rotor spins at 1100°/s and the tail rotor 2.3 times faster.
    x.RotorAng = (x.RotorAng + 1100f * dt) % 360f;
    if (x.Rotor != null)
    {
      x.Rotor.localRotation = Quaternion.Euler(0f, 0f - x.RotorAng, 0f);
    }
    if (x.Tail != null)
    {
      x.Tail.localRotation = Quaternion.Euler(x.RotorAng * 2.3f, 0f, 0f);
    }
  }

  /// <summary>Marks an aircraft to go down at the given fraction of its pass.</summary>
  [HideFromIl2Cpp]
  private void Doom(MilAircraft a, float fractionOfPass)
  {
    if (a != null)
    {
      a.Doomed = true;
      // DoomAt is in seconds of Age. A 20-second pass doomed at 0.5 goes down at 10 seconds.
      a.DoomAt = a.Duration * fractionOfPass;
    }
  }

  [HideFromIl2Cpp]
  private bool DoomAircraft(MilAircraft a)
  {
    // Returns false until the aircraft is doomed, its age has reached DoomAt and its object still
    // exists.
    if (!a.Doomed || a.Age < a.DoomAt || a.Go == null)
    {
      return false;
    }
    if (_lockedTripod != null && !_lockedTripod.IsDead)
    {
      // The target is asked to aim at the aircraft's position, so the loss appears as a hit from
      // the walker.
      _lockedTripod.RequestAttackAirTarget(a.Pos, 3000f);
    }
    ExplosionVFX.SpawnAt(a.Pos, 9f, float.NaN);
    BattleFX.BlackSmoke(a.Pos, 2f);
    if (a.Burners != null)
    {
      for (int i = 0; i < a.Burners.Length; i++)
      {
        if (a.Burners[i] != null)
        {
          a.Burners[i].gameObject.SetActive(false);
        }
      }
    }
    // The same GameObject, Transform and audio source move to a Kind 3 wreck record. It keeps 60%
    // of its flight velocity plus 5 units upward, and Ang randomly picks the roll direction as ±1.
    XObj xObj = new XObj();
    xObj.Kind = X_WRECK;
    xObj.Go = a.Go;
    xObj.T = a.T;
    xObj.Pos = a.Pos;
    xObj.Vel = a.Dir * a.Speed * 0.6f + Vector3.up * 5f;
    xObj.Life = 150f;
    xObj.Ang = ((UnityEngine.Random.Range(-1f, 1f) < 0f) ? (-1f) : 1f);
    xObj.Src = a.Src;
    _x.Add(xObj);
    UberpodCage.Notify("WE LOST ONE", "It hit the " + a.Kind.ToString() + "!");
    MelonLogger.Msg("[Military] The heat ray hit the " + a.Kind.ToString() + "; it's going down.");
    return true;
  }

  /// <summary>Falls under gravity trailing dark smoke until it hits the ground and burns.</summary>
  [HideFromIl2Cpp]
  private void StepWreck(XObj x, float dt)
  {
    if (!x.Flag)
    {
      // While falling, gravity is scaled to 0.7 × 9.81 ≈ 6.87 and velocity loses 8% per second to
      // drag. The wreck rolls at 120° per second in the direction of Ang.
      x.Vel += Vector3.down * Gravity * 0.7f * dt;
      x.Vel *= 1f - 0.08f * dt;
      x.Pos += x.Vel * dt;
      x.RotorAng += x.Ang * 120f * dt;
      x.T.position = x.Pos;
      x.T.rotation = Quaternion.LookRotation(x.Vel.normalized) * Quaternion.Euler(0f, 0f, x.RotorAng);
      x.TimerA -= dt;
      // A black smoke puff and a missile smoke puff every 0.07 seconds while falling.
      if (x.TimerA <= 0f)
      {
        x.TimerA = 0.07f;
        BattleFX.BlackSmoke(x.Pos, 1.4f);
        BattleFX.MissileSmoke(x.Pos, 1.6f);
      }
      float num = GroundAt(x.Pos, out var _);
      // Impact counts as soon as the wreck is within 1 unit of the ground. Setting Flag makes the
      // explosion, fire, soldier reaction and shake happen only once.
      if (!(x.Pos.y > num + 1f))
      {
        x.Flag = true;
        x.Pos.y = num + 0.5f;
        ExplosionVFX.SpawnAt(x.Pos, 22f, float.NaN);
        BattleFX.DustRing(x.Pos, 40f);
        BattleFX.Aftershocks(x.Pos, 14f, 3);
        MovieFX.StartFire(x.Pos, 120f, 3f);
        Soldiers.OnExplosion(x.Pos, 30f);
        ExplosionVFX.ShakeFromDistance(x.Pos, 1500f, 0.8f, 1f);
        if (x.Src != null)
        {
          x.Src.Stop();
        }
        // The hull is sunk 2 units into the ground and its nose tilted down along the final flight
        // path.
        x.T.position = x.Pos + Vector3.down * 2f;
        x.T.rotation = Quaternion.LookRotation(new Vector3(x.Vel.x, (0f - x.Vel.magnitude) * 0.25f, x.Vel.z).normalized) * Quaternion.Euler(0f, 0f, x.RotorAng);
        Scorch(x.Go);
      }
    }
    else
    {
      // After impact the wreck only smokes, with one puff every 0.6 seconds.
      x.TimerA -= dt;
      if (x.TimerA <= 0f)
      {
        x.TimerA = 0.6f;
        BattleFX.BlackSmoke(x.Pos + Vector3.up * 3f, 1.5f);
      }
    }
  }

  [HideFromIl2Cpp]
  private static void Scorch(GameObject go)
  {
    // Both _Color and _BaseColor are set, so shaders using either name turn dark. The block is
    // applied to every child MeshRenderer, and any exception is ignored.
    try
    {
      MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
      Color value = new Color(0.07f, 0.06f, 0.055f);
      materialPropertyBlock.SetColor(Shader.PropertyToID("_Color"), value);
      materialPropertyBlock.SetColor(Shader.PropertyToID("_BaseColor"), value);
      Il2CppArrayBase<MeshRenderer> componentsInChildren = go.GetComponentsInChildren<MeshRenderer>();
      for (int i = 0; i < componentsInChildren.Length; i++)
      {
        componentsInChildren[i].SetPropertyBlock(materialPropertyBlock);
      }
    }
    catch
    {
    }
  }
}
