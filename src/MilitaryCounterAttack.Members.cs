/*
 * Holds the counterattack's tuning values and shared caches as statics on the partial class:
 * times, speeds, lengths, counts, damage and radius pairs, yaw offsets and switches, then private
 * Abrams layout defaults, lookups keyed by aircraft kind or by name, and a reusable raycast
 * buffer. Every value is static, so it is shared by all MilitaryCounterAttack instances and lasts
 * for the whole process. A change made at runtime reaches every counterattack that reads the value
 * afterwards. No public value here is readonly or range-checked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack
    {
        /// <summary>
        /// Nothing here keeps F22Time below A10Time below B2Time; the defaults simply run 0.4, 12
        /// and 28.
        /// </summary>
        public static float F22Time = 0.4f;
        public static float A10Time = 12.0f;
        public static float B2Time = 28.0f;
        public static float F22Speed = 265.0f;
        public static float F22Length = 38.0f;
        public static float F22ClimbOut = 75.0f;
        public static float A10Speed = 66.0f;
        public static float A10Length = 32.0f;
        public static float B2Speed = 44.0f;
        public static float B2Height = 72.0f;
        public static float B2Length = 24.0f;
        /// <summary>Damage floor fraction written onto the target while the counterattack runs.</summary>
        public static float SurvivalFloorFraction = 0.12f;
        /// <summary>
        /// A count held as an int, unlike the float tunables around it, as are TankCount,
        /// TruckCount, TruckSalvoSize, CannonRounds, JavelinTeams, AH60Count, UH60Count,
        /// MaxProjectiles and CarpetBombs.
        /// </summary>
        public static int F22MissileCount = 4;
        /// <summary>
        /// The aircraft yaw offsets default to zero, while UH60YawOffset below already starts at
        /// the 180 that the VehicleYawOffset note gives for a mesh facing away.
        /// </summary>
        public static float F22YawOffset = 0.0f;
        public static float A10YawOffset = 0.0f;
        public static float B2YawOffset = 0.0f;
        public static int TankCount = 2;
        public static int TruckCount = 2;
        public static float TankSpeed = 14.0f;
        public static float TruckSpeed = 17.0f;
        public static float TankStopDistance = 170.0f;
        public static float TruckStopDistance = 215.0f;
        public static float FireRange = 270.0f;
        /// <summary>Uniform scale for the ground-column vehicles.</summary>
        public static float VehicleScale = 1.5f;
        /// <summary>Yaw correction for the vehicle meshes; bump this by 180 if they end up facing away.</summary>
        public static float VehicleYawOffset = 0.0f;
        public static float TankReload = 6.2f;
        public static float TruckSalvoPause = 9.5f;
        public static int TruckSalvoSize = 3;
        public static float ShellSpeed = 300.0f;
        /// <summary>
        /// Damage and radius come as separate fields per weapon (shell, rocket, missile, bomb,
        /// Javelin, AH60 missile, carpet, JDAM, Hellfire), so changing one leaves its partner as it
        /// was.
        /// </summary>
        public static float ShellDamage = 150.0f;
        public static float ShellRadius = 20.0f;
        public static float RocketDamage = 70.0f;
        public static float RocketRadius = 14.0f;
        public static float MissileDamage = 180.0f;
        public static float MissileRadius = 14.0f;
        public static float CannonSpeed = 650.0f;
        public static float CannonDamage = 22.0f;
        public static int CannonRounds = 24;
        public static float CannonInterval = 0.028f;
        public static float CannonLeadDistance = 260.0f;
        public static float BombDamage = 1400.0f;
        public static float BombRadius = 110.0f;
        public static int JavelinTeams = 2;
        public static float JavelinReload = 11.0f;
        public static float JavelinDamage = 160.0f;
        public static float JavelinRadius = 12.0f;
        public static float JavelinClimbHeight = 85.0f;
        /// <summary>Seconds between the Tripod firing its heat ray back at a vehicle.</summary>
        public static float FightBackInterval = 11.0f;
        public static float VehicleKillRadius = 11.0f;
        public static float HeliTime = 0.5f;
        public static int AH60Count = 2;
        public static int UH60Count = 3;
        public static float HeliLength = 18.0f;
        public static float HeliCruiseSpeed = 58.0f;
        public static float HeliStandoff = 240.0f;
        public static float HeliAltitudeAboveHood = 6.0f;
        public static float HeliApproachDistance = 520.0f;
        public static float AH60MissileInterval = 7.0f;
        public static float AH60MissileDamage = 140.0f;
        public static float AH60MissileRadius = 12.0f;
        public static float MinigunDamage = 5.0f;
        public static float MinigunInterval = 0.05f;
        public static float MinigunBurstSeconds = 2.6f;
        public static float MinigunPauseSeconds = 1.8f;
        public static float MinigunSpeed = 850.0f;
        /// <summary>Each helicopter gets an overlaid rotor (blades plus blur disc); this flag toggles it off.</summary>
        public static bool HeliRotorOverlay = true;
        public static float AH60YawOffset = 0.0f;
        public static float UH60YawOffset = 180.0f;
        public static float AH60RotorHeight = 0.0f;
        public static float UH60RotorHeight = 0.0f;
        public static int MaxProjectiles = 160;
        public static float EndDelayAfterKill = 12.0f;
        public static bool Verbose = false;
        /// <summary>
        /// A Dictionary holds at most one material per AircraftKind. Readonly fixes only the
        /// reference, so entries can still be added or replaced, and they outlive any single
        /// counterattack.
        /// </summary>
        private static readonly Dictionary<AircraftKind, Material> AircraftMats = new Dictionary<AircraftKind, Material>();
        /// <summary>
        /// These switches are on by default and, being public statics, flipping one affects every
        /// later reader.
        /// </summary>
        public static bool UseAbrams = true;
        public static bool UseSplitHelis = true;
        public static float AbramsStanceAngle = 25.0f;
        public static float AbramsTurretSpeed = 40.0f;
        public static float AbramsGunSpeed = 12.0f;
        public static float HeliAttackRange = 700.0f;
        public static float HeliTargetChance = 0.35f;
        public static float HeliBeamHitRadius = 18.0f;
        public static float HeliAirExplodeChance = 0.5f;
        public static float HeliWreckSeconds = 40.0f;
        public static float TailRotorMaxDegPerSec = 3000.0f;
        public static int CarpetBombs = 24;
        public static float CarpetLength = 120.0f;
        public static float CarpetDamage = 500.0f;
        public static float CarpetRadius = 30.0f;
        public static float JdamDamage = 1200.0f;
        public static float JdamRadius = 40.0f;
        public static float HellfireDamage = 200.0f;
        public static float HellfireRadius = 14.0f;
        public static float ReaperRange = 600.0f;
        public static float MoabDescent = 20.0f;
        public static float LastResortRadius = 100.0f;
        public static float LastResortScale = 2.0f;
        public static float NoGroundVehiclesWaterSpan = 300.0f;
        /// <summary>Abrams layout defaults; Abrams_layout.json may replace each.</summary>
        private static Vector3 _abTurretPivot = new Vector3(0f, 2.0f, -0.3f);
        private static Vector3 _abGunPivot = new Vector3(0f, 0.35f, 1.6f);
        private static Vector3 _abMuzzle = new Vector3(0f, 0f, 5.5f);
        /// <summary>
        /// Together with _abGunMax this gives a range from -8 to 20 with the minimum below the
        /// maximum; a replacement value is not checked against that here.
        /// </summary>
        private static float _abGunMin = -8.0f;
        private static float _abGunMax = 20.0f;
        private static float _abTrackScroll = 0.1f;
        /// <summary>
        /// The reference is readonly but the contents are not, and the list starts empty, so there
        /// are no wheel definitions until something adds them.
        /// </summary>
        private static readonly List<AbramsWheelDef> _abWheels = new List<AbramsWheelDef>();
        /// <summary>
        /// Holds at most one HeliPartDef per AircraftKind, as _vdefs holds one VehicleDef per
        /// string key; both start empty and keep what is added for the life of the process.
        /// </summary>
        private static readonly Dictionary<AircraftKind, HeliPartDef> _heliDefs = new Dictionary<AircraftKind, HeliPartDef>();
        private static readonly Dictionary<string, VehicleDef> _vdefs = new Dictionary<string, VehicleDef>();
        /// <summary>Airstrikes from BeginStrike, kept apart from Main.ActiveMilitary.</summary>
        private static readonly List<MilitaryCounterAttack> Strikes = new List<MilitaryCounterAttack>();
        /// <summary>
        /// A single 64-slot RaycastHit buffer in an Il2Cpp struct array, allocated once when the
        /// type initialises and shared by every instance, so it can hold at most 64 hits at a time.
        /// </summary>
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _groundBuf =
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(64L);
    }
}
