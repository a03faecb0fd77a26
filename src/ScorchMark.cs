/*
 * Plain data holder that pairs a GameObject with two float values, Born and Radius.
 */
using UnityEngine;

namespace Tripod_invasion
{
    internal class ScorchMark
    {
        public GameObject Go;
        public float Born;
        public float Radius;
    }
}
