namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack
    {
        private class XObj { }
        private class GroundHit { }
        private class PassSpec { }
        private class VehicleDef { }
    }
}
