/*
 * Holds the mutable state of military units: ground vehicles, helicopters, javelin teams,
 * fixed-wing aircraft and projectiles. Each class has only public fields and no methods, so the
 * code that spawns and updates these units has to set and advance every timer, counter and flag
 * itself. The scene object, transform, renderer and audio fields are nullable, so they can be
 * empty until assigned.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace Tripod_invasion;

/// <summary>
/// A single record type covers both tank and non-tank ground vehicles, with IsTank telling them
/// apart.
/// </summary>
internal class MilVehicle
{
    public GameObject? Go;
    public Transform? T;
    public bool IsTank;
    public bool Stopped;
    public float Speed;
    public float StopDist;
    public float FireTimer;
    public float SalvoTimer;
    public float Yaw;
    public int SalvoLeft;
    public AudioSource? Src;
    public Vector3 BasePos;
    public float RecoilT;
    public bool Dead;
    public MeshRenderer? Renderer;
}

internal class MilHeli
{
    public GameObject? Go;
    public Transform? T;
    public Transform? Rotor;
    public Transform? TailRotor;
    public AircraftKind Kind;
    public Vector3 Pos, Vel, Slot;
    public float OrbitAngle, OrbitSpeed, OrbitRadius;
    public float Altitude;
    /// <summary>
    /// Phase is a plain int, and this class defines no names for its values.
    /// </summary>
    public int Phase;
    public float FireTimer, SecondMissileTimer, BurstTimer, RoundTimer, PhaseAge;
    public float Yaw, BobPhase, RotorAngle;
    public bool Bursting;
    public int Rounds;
    public float Length;
    public AudioSource? RotorSrc, GunSrc;
}

internal class MilJavelinTeam
{
    public Vector3 Pos;
    public float Timer;
    public AudioSource? Src;
    public GameObject? Go;
}

internal class MilAircraft
{
    public GameObject? Go;
    public Transform? T;
    public AircraftKind Kind;
    public float Speed, Age, Duration, BankPhase, ShakeTimer;
    public Vector3 Start;
    public float Length;
    public AudioSource? Src, GunSrc;
    public int MissilesLeft;
    public float MissileTimer;
    public bool BurstStarted;
    public int RoundsLeft;
    public float RoundTimer;
    public bool BombDropped, VaporDone;
    public int FlaresLeft;
    public float FlareT;
    public Transform[]? Burners;
}

internal class MilProjectile
{
    public GameObject? Go;
    public Transform? T;
    public ProjectileKind Kind;
    public Vector3 Pos, Vel;
    /// <summary>
    /// The fields declared here and on neighbouring lines have no defaults beyond zero, so each
    /// must be set on creation.
    /// </summary>
    public float Life, Damage, Radius, Speed, MaxSpeed, Accel, Turn, Age, SmokeT;
    public float StartY;
    public bool Ignited;
    public AudioSource? Src;
}
