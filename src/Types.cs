/*
 * Shared enums for the machine's alert level, AI state, attack cycle, aircraft and projectile
 * kinds, face layout mode, pod, strike, liquid, soldier and battle kinds; none of them carries
 * logic here.
 */
namespace Tripod_invasion
{
    public enum TripodAlert
    {
        Patrolling,
        Hunting,
        Investigating
    }

    public enum AIState
    {
        Emerging,
        Walking,
        Attacking,
        Dying,
        Idle
    }

    public enum AttackPhase
    {
        Aim,
        Charge,
        Fire,
        Recover
    }

    public enum AircraftKind { F22, A10, B2, AH60, UH60, B52, FA18, MQ9, C130, C17, AC130, UH1 }

    enum ProjectileKind { TankShell, Rocket, Cannon, Bomb, Javelin, DumbBomb, Jdam, Moab }

    public enum FaceLayout { AutoFitToMesh, SpecNumbers }

    public enum PodKind { Tripod, Uberpod }

    public enum WaterRescueChoice { Boat, Helicopter, Random }

    public enum SoldierState { Run, Fire, Flee, Swim, Parachute, Grabbed, Caged, Dead }

    public enum StrikeKind { F22, A10, Hornets, Reaper, B52, B2, AC130, HIMARS, Apache, LastResort }

    public enum LiquidKind { None, Water, Lava, Acid }

    public enum BattleMode { None, GroundAssault, AirAssault, Airdrop, Civilian, MovieLoss }
}
