// Stand-in for the game's gun component, Il2CppSLZ.Marrow.Gun: the class GunHook finds by name and
// patches with Harmony, its Fire() method and the muzzle transform (firePointTransform) the patch
// reads. With no game, a host (or test) calls Fire() to pull the trigger; the bullet itself is the
// mod's business (its postfix traces the shot).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
        /// <summary>The muzzle: the shot leaves from its position along its forward axis.</summary>
        public Transform firePointTransform;
        /// <summary>Rounds fired so far.</summary>
        public int shotsFired;
        public Gun() { }
        public Gun(IntPtr ptr) : base(ptr) { }

        /// <summary>Fires one round. Not inlined, so a Harmony patch on it always runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() { shotsFired++; }
    }
}
