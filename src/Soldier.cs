/*
 * Bundles one figure's state as public mutable fields with no methods or constructor, so each
 * field starts at its type's default of zero, false or null.
 */
using System;
using UnityEngine;

namespace Tripod_invasion
{
    internal sealed class Soldier
    {
        public GameObject Go;
        public Transform T;
        public MeshFilter Mf;
        public MeshRenderer Mr;
        public SoldierState State;
        public VClip Clip;
        public float ClipT, StateT, FireFor, BurstT, GroundT, ThinkT;
        public Vector3 Pos, Goal;
        public float Yaw, Speed;
        public bool Burnt;
        public float Char;
        public MaterialPropertyBlock Mpb;
        public TripodController Captor;
        public int Cage;
        public Vector3 LiftFrom;
        public LineRenderer Grab;
        public GameObject Chute;
        public float FallSpeed;
        public bool Movie;
        public float RideYaw;
        public Vector3 RideLocal;
        public Transform RideOn;
        public Vector3 Anchor;
        public bool Civilian;
        /// <summary>
        /// This is the only field with an initializer, so it starts at 1 instead of the zero that
        /// every other float here gets.
        /// </summary>
        public float ClipRate = 1f;
    }
}
