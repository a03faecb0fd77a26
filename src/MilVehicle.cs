/*
 * Plain state holders for the military side: one class each for a ground vehicle, a wheel layout,
 * a helicopter rotor layout, a helicopter, a projectile, a debris piece, an anti-tank team and a
 * fixed-wing pass. None of them has methods, so all movement, firing and wreck logic lives in code
 * that reads and writes these public fields. Being classes, instances pass by reference, so a
 * record changed through one list or variable is changed for every holder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion;

/// <summary>One ground vehicle of a convoy: movement, turret and gun state, wheels and tracks.</summary>
internal class MilVehicle
{
    public GameObject Go;
    public Transform T;
    public bool IsTank;
    public bool Stopped;
    public float Speed;
    public float StopDist;
    public float FireTimer;
    public float SalvoTimer;
    public float Yaw;
    public int SalvoLeft;
    public AudioSource Src;
    public Vector3 BasePos;
    public float RecoilT;
    public bool Dead;
    public MeshRenderer Renderer;
    public bool IsAbrams;
    public Transform Turret;
    public Transform Gun;
    public Vector3 GunPivot;
    public Vector3 MuzzleLocal;
    public float TurretYaw;
    public float GunPitch;
    public float StanceYaw;
    /// <summary>
    /// The list reference is readonly, but its contents can still be added to or cleared; it starts
    /// empty for each vehicle.
    /// </summary>
    public readonly List<Renderer> Renderers = new();
    /// <summary>
    /// Wheels and the three arrays after it start null and must be assigned before any index is
    /// read.
    /// </summary>
    public Transform[] Wheels;
    public float[] WheelRadius;
    public float[] WheelAngle;
    public bool[] WheelLeft;
    public Material TrackMat;
    public float TrackScroll;
    public string Model;
    public int Weapon;
    /// <summary>
    /// NaN marks these three as unset; every comparison with NaN is false, so float.IsNaN is needed
    /// to tell an unset limit from a set one.
    /// </summary>
    public float GunMin = float.NaN;
    public float GunMax = float.NaN;
    public float TurretSpeed = float.NaN;
    public float NormalSpeed;
    public bool Dropping;
    public bool BrokeOff;
    public Vector3[] Route;
    public int RouteI;
    public int ConvoyId;
}

/// <summary>One wheel's mesh name, position and radius.</summary>
internal class AbramsWheelDef
{
    public string Mesh;
    public Vector3 Pos;
    public float Radius;
}

/// <summary>One helicopter model's rotor layout: name prefix, hubs, tail rotor axis and speeds.</summary>
internal class HeliPartDef
{
    public string Prefix;
    /// <summary>
    /// These defaults apply to any model whose definition leaves them out: an 8 unit rotor radius,
    /// a tail axis along -X, and 258 and 1190 for the two rotor rates.
    /// </summary>
    public float RotorRadius = 8f;
    public Vector3 RotorHub;
    public Vector3 TailHub;
    public Vector3 TailAxis = Vector3.left;
    public float RotorRpm = 258f;
    public float TailRpm = 1190f;
}

/// <summary>One helicopter: flight, rotor, weapon and wreck state.</summary>
internal class MilHeli
{
    public GameObject Go;
    public Transform T;
    public Transform Rotor;
    public Transform TailRotor;
    public AircraftKind Kind;
    public Vector3 Pos;
    public Vector3 Vel;
    public Vector3 Slot;
    public float OrbitAngle;
    public float OrbitSpeed;
    public float OrbitRadius;
    public float Altitude;
    public float RotorDegPerSec = 1100f;
    public float TailDegPerSec = 2530f;
    public float RotorFactor = 1f;
    public float TailFactor = 1f;
    public int Phase;
    public float FireTimer;
    public float SecondMissileTimer;
    public float BurstTimer;
    public float RoundTimer;
    public float PhaseAge;
    public float Yaw;
    public float BobPhase;
    public float RotorAngle;
    public bool Bursting;
    public int Rounds;
    public float Length;
    public AudioSource RotorSrc;
    public AudioSource GunSrc;
    public readonly List<Renderer> Renderers = new();
    public bool Split;
    /// <summary>
    /// ExplodeAt starts at -1 rather than 0, so it can be told apart from a time of zero; Bottom
    /// starts at 2 and BasePitch at 1.
    /// </summary>
    public float ExplodeAt = -1f;
    public float Bottom = 2f;
    public float BasePitch = 1f;
    public float TailAngle;
    public float Spin;
    public float SmokeT;
    public bool Exploded;
    public Vector3 EngineLocal;
}

/// <summary>One live projectile: position, velocity, flight limits and effects.</summary>
internal class MilProjectile
{
    public GameObject Go;
    public Transform T;
    public ProjectileKind Kind;
    public Vector3 Pos;
    public Vector3 Vel;
    public float Life;
    public float Damage;
    public float Radius;
    public float Speed;
    public float MaxSpeed;
    public float Accel;
    public float Turn;
    public float Age;
    public float SmokeT;
    public float StartY;
    public bool Ignited;
    public AudioSource Src;
    public GameObject Chute;
    public LineRenderer Lines;
    public bool ChuteOpen;
    public Vector3 Target;
}

/// <summary>
/// Motion of one loose wreck piece: velocity, spin axis and rate, its age and whether it has
/// landed.
/// </summary>
internal class MilDebris
{
    public Transform T;
    public Vector3 Vel;
    public Vector3 SpinAxis;
    public float SpinRate;
    public float Age;
    public bool Landed;
}

/// <summary>
/// One anti-tank team on the ground: its object, position, a timer and its own audio source.
/// </summary>
internal class MilJavelinTeam
{
    public GameObject Go;
    public Vector3 Pos;
    public float Timer;
    public AudioSource Src;
}

/// <summary>One fixed-wing pass: flight path, missiles, gun bursts, bombs and flares.</summary>
internal class MilAircraft
{
    public GameObject Go;
    public Transform T;
    public AircraftKind Kind;
    public Vector3 Start;
    public Vector3 Pos;
    public Vector3 Dir;
    public Vector3 Right;
    public Vector3 Origin;
    public float Speed;
    public float Length;
    public float Age;
    public float Duration;
    public float BankPhase;
    public float ShakeTimer;
    public AudioSource Src;
    public AudioSource GunSrc;
    public int MissilesLeft;
    public float MissileTimer;
    public bool BurstStarted;
    public int RoundsLeft;
    public float RoundTimer;
    public bool BombDropped;
    public bool VaporDone;
    public int FlaresLeft;
    public float FlareT;
    public float LeadDist;
    public float TargetAlong;
    public Transform[] Burners;
    public float DirYaw;
    public float AltStart;
    public float AltEnd;
    public float RampLen;
    public bool Strike;
    public int BombsLeft;
    public float BombTimer;
    public bool Doomed;
    public float DoomAt;
    /// <summary>
    /// ClimbAt starts at -1 like MilHeli.ExplodeAt, while DoomAt starts at 0, so only ClimbAt can
    /// be told apart from a time of zero before it is assigned.
    /// </summary>
    public float ClimbAt = -1f;
}
