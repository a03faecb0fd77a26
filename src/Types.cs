/*
 * Shared enums for the machine's alert level, AI state, attack cycle, aircraft and projectile
 * kinds, and face layout mode; none of them carries logic here.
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
        Dying
    }

    public enum AttackPhase
    {
        Aim,
        Charge,
        Fire,
        Recover
    }

    public enum AircraftKind { F22, A10, B2, AH60, UH60, B52 }

    enum ProjectileKind { TankShell, Rocket, Cannon, Bomb, Javelin }

    public enum FaceLayout { AutoFitToMesh, SpecNumbers }
}
