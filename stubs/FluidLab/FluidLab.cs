// Stand-in for the FluidLab water mod, which the tripod mod's FluidLabBridge finds by reflection
// (an assembly named FluidLab): a liquid volume component holding its world box and density, the
// common densities, and the creator that places a volume. No fluid is simulated.
using UnityEngine;

namespace FluidLab
{
    public static class CommonDensities
    {
        public const float Water = 1000f;
        public const float Lava = 3100f;
        public const float Acid = 1300f;
    }

    /// <summary>A box of liquid: centre and size (world axes, from the object's position) and density.</summary>
    public class LiquidVolume : MonoBehaviour
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public float Density { get; set; } = CommonDensities.Water;

        public Vector3 WorldCenter => transform.position + center;
        public Vector3 WorldSize => size;
    }

    public static class LiquidCreator
    {
        /// <summary>A new object at the centre holding a liquid volume of that size and density.</summary>
        public static LiquidVolume CreateLiquid(Vector3 center, Vector3 size, float density, Transform parent)
        {
            var go = new GameObject("FluidLab_Liquid");
            go.transform.SetParent(parent, false);
            go.transform.position = center;
            LiquidVolume v = go.AddComponent<LiquidVolume>();
            v.size = size;
            v.Density = density;
            return v;
        }
    }
}
