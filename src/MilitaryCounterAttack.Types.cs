using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack
    {
        /// <summary>
        /// One extra in _x: a flyby (Kind 1), a dropped vehicle under chutes (2), a wreck (3), the
        /// gunship (4), a battery (5), a helicopter run (6) or a drop plane (7). UpdateExtras steps
        /// it by Kind until Done is set or its Life runs out.
        /// </summary>
        private class XObj
        {
            public int Kind;
            public GameObject Go;
            public Transform T;
            public Transform Rotor;
            public Transform Tail;
            public AudioSource Src;
            public AudioClip Clip;
            public float ClipAt;
            public AircraftKind Air;
            public MilVehicle Vehicle;
            public List<GameObject> Chutes;
            public string Name;
            public Vector3 Pos;
            public Vector3 Dir;
            public Vector3 Vel;
            public Vector3 Center;
            public float Speed;
            public float Alt;
            public float Radius;
            public float Ang;
            public float RotorAng;
            public float Life;
            public float Age;
            public float TimerA;
            public float TimerB;
            public float TimerC;
            public int Count;
            public int Step;
            public bool Flag;
            public bool Flag2;
            public bool Done;
        }

        /// <summary>A cached ground height (Y) and normal (N), found at time T.</summary>
        private struct GroundHit
        {
            public float Y;
            public Vector3 N;
            public float T;
        }

        /// <summary>How one aircraft kind flies its pass; see SpecFor.</summary>
        private class PassSpec
        {
            public float Speed;
            public float Over;
            public float HoodClear;
            public float Lead;
            public float Length;
            public float Exit;
            public string Clip;
            public float ClipPitch;
            public float ClipVolume;
        }

        /// <summary>A vehicle model read from NAME_layout.txt; see GetVehicleDef.</summary>
        private class VehicleDef
        {
            public string Name;
            public Vector3 Turret;
            public Vector3 Gun;
            public Vector3 Muzzle;
            public bool HasTurret;
            public bool HasGun;
            public readonly List<AbramsWheelDef> Wheels = new List<AbramsWheelDef>();
            public int Weapon;
            public float GunMin = float.NaN;
            public float GunMax = float.NaN;
            public float TurretSpeed = float.NaN;
            public float Length;
            public Color Tint = new Color(0.55f, 0.48f, 0.36f);
        }
    }
}
