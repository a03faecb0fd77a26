// Stand-in for the game's player rig types in Il2CppSLZ.Marrow (RigManager, PhysicsRig, Hand,
// BaseController and the rig's health), written from how the mod calls them. With no game, a host
// builds a rig out of UnityEngine stand-in GameObjects with RigManager.Build and hands it to
// BoneLib.Player. Only the members the mod reads are here.
using System;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>The player's health. The mod reads it by reflection (RigManager.health) and calls
    /// TakeDamage(float), or lowers curr_Health itself.</summary>
    public class Health : MonoBehaviour
    {
        public float max_Health = 10f;
        public float curr_Health = 10f;
        public Health() { }
        public Health(IntPtr ptr) : base(ptr) { }
        public bool alive => curr_Health > 0f;
        /// <summary>Lowers curr_Health by the amount; it stops at zero.</summary>
        public void TakeDamage(float damage)
        {
            if (damage <= 0f) return;
            curr_Health = Mathf.Max(0f, curr_Health - damage);
        }
    }

    /// <summary>A VR controller. GetAButtonDown is true during one frame after a host calls PressA.</summary>
    public class BaseController : MonoBehaviour
    {
        private bool _aPending;
        private int _aFrame = -1;
        public BaseController() { }
        public BaseController(IntPtr ptr) : base(ptr) { }

        /// <summary>Host side: presses the A button. The press is reported as "down" for the whole
        /// first frame in which anyone asks, and not after.</summary>
        public void PressA() { _aPending = true; _aFrame = -1; }

        public bool GetAButtonDown()
        {
            if (!_aPending) return false;
            if (_aFrame < 0) _aFrame = Time.frameCount;
            if (_aFrame == Time.frameCount) return true;
            _aPending = false;
            return false;
        }
    }

    /// <summary>One of the player's physical hands: its body and the controller driving it.</summary>
    public class Hand : MonoBehaviour
    {
        public Rigidbody rb;
        public BaseController Controller;
        public Hand() { }
        public Hand(IntPtr ptr) : base(ptr) { }
    }

    /// <summary>The physical torso; the mod pushes the pelvis body.</summary>
    public class Torso
    {
        public Rigidbody rbPelvis;
    }

    /// <summary>The player's physical body: feet, pelvis, head and hands.</summary>
    public class PhysicsRig : MonoBehaviour
    {
        public Rigidbody rbFeet;
        public Transform m_head;
        public Hand leftHand;
        public Hand rightHand;
        public Torso torso = new Torso();
        public PhysicsRig() { }
        public PhysicsRig(IntPtr ptr) : base(ptr) { }
    }

    /// <summary>The root of the player's rig.</summary>
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Health health;
        public RigManager() { }
        public RigManager(IntPtr ptr) : base(ptr) { }

        /// <summary>Moves the whole rig so its feet stand at the position; with zeroVelocity every
        /// body in the rig stops.</summary>
        public void Teleport(Vector3 feetPosition, bool zeroVelocity)
        {
            Vector3 feet = physicsRig != null && physicsRig.rbFeet != null ? physicsRig.rbFeet.position : transform.position;
            transform.position += feetPosition - feet;
            if (zeroVelocity)
            {
                foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>Host side: builds a player rig with its feet at the position, facing +Z.
        /// "[RigManager (Blank)]" (RigManager, Health) holds "PhysicsRig", whose children "Feet"
        /// (0 m), "Pelvis" (1 m), "Head" (1.7 m, a MainCamera camera when withCamera) and
        /// "Hand (left)"/"Hand (right)" (1.2 m, each with a Hand and a BaseController) are
        /// sibling bodies that do not use gravity (there is no floor).</summary>
        public static RigManager Build(Vector3 feetPosition, bool withCamera = true)
        {
            var root = new GameObject("[RigManager (Blank)]");
            root.transform.position = feetPosition;
            RigManager rm = root.AddComponent<RigManager>();
            rm.health = root.AddComponent<Health>();

            var prGo = new GameObject("PhysicsRig");
            prGo.transform.SetParent(root.transform, false);
            PhysicsRig pr = prGo.AddComponent<PhysicsRig>();
            rm.physicsRig = pr;

            pr.rbFeet = Body(prGo.transform, "Feet", new Vector3(0f, 0f, 0f));
            pr.torso.rbPelvis = Body(prGo.transform, "Pelvis", new Vector3(0f, 1f, 0f));
            Rigidbody head = Body(prGo.transform, "Head", new Vector3(0f, 1.7f, 0f));
            pr.m_head = head.transform;
            if (withCamera)
            {
                head.gameObject.tag = "MainCamera";
                head.gameObject.AddComponent<Camera>();
            }
            pr.leftHand = MakeHand(prGo.transform, "Hand (left)", new Vector3(-0.3f, 1.2f, 0.3f));
            pr.rightHand = MakeHand(prGo.transform, "Hand (right)", new Vector3(0.3f, 1.2f, 0.3f));
            return rm;
        }

        private static Rigidbody Body(Transform parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            return rb;
        }

        private static Hand MakeHand(Transform parent, string name, Vector3 local)
        {
            Rigidbody rb = Body(parent, name, local);
            Hand h = rb.gameObject.AddComponent<Hand>();
            h.rb = rb;
            h.Controller = rb.gameObject.AddComponent<BaseController>();
            return h;
        }
    }
}
