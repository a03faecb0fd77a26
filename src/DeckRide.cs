/*
 * Carries the player's physics rig along with registered moving deck rigidbodies. Decks are
 * registered, then driven through Move, which stages each deck's previous and new pose. FixedTick
 * runs each physics step: it drops destroyed decks and, while Assist is on, calls Carry. Carry
 * raycasts down from the feet and picks the nearest registered deck that was hit. It maps the feet
 * point from that deck's previous pose to its new one and shifts every non-kinematic rig body by
 * the result. All state is static and shared: the deck list, the current deck, a loss timer and a
 * cached array of rig bodies.
 */
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    // Carries the player along with moving airborne decks. Each registered
    // deck stages its previous and new pose when it moves; every fixed step
    // the deck under the player's feet is found and the rigid move from the
    // previous to the new deck pose is applied to every non-kinematic body of
    // the player's physics rig.
    public static class DeckRide
    {
        /// <summary>
        /// One entry per registered body; Register rejects duplicates, so every lookup loop stops
        /// at its first match.
        /// </summary>
        private class Deck
        {
            public Rigidbody Body;        // deck rigidbody
            public string Name;
            public Vector3 PrevPos;       // deck pose before the last move
            public Vector3 NewPos;        // deck pose after the last move
            public bool Moved;            // a move has been staged for this deck
            public Quaternion PrevRot = Quaternion.identity;
            public Quaternion NewRot = Quaternion.identity;
        }

        static readonly List<Deck> Decks = new List<Deck>();
        static Deck _on;                  // the deck the player's feet are standing on
        static Vector3 _lastDeckVel;      // last applied ride velocity
        /// <summary>
        /// Seconds the feet have gone without finding a deck while a deck is still locked; zeroed
        /// by Board and whenever Carry finds a deck.
        /// </summary>
        static float _offT;
        /// <summary>
        /// Cache key for _rigBodies; the array is rebuilt only when a different rig transform is
        /// passed in.
        /// </summary>
        static Transform _rigCache;
        static Rigidbody[] _rigBodies;

        // when false, the carry is skipped.
        public static bool Assist = true;

        public static Rigidbody CurrentDeck => _on == null ? null : _on.Body;
        public static string CurrentDeckName => _on == null ? null : _on.Name;

        // ---- registration ----------------------------------------------------------

        public static void Register(Rigidbody body, string name)
        {
            // A null body is ignored and an already tracked body returns early. Seeding the
            // previous and new pose with the current pose makes the deck's point velocity zero
            // until it moves.
            if (body == null)
            {
                return;
            }
            for (var i = 0; i < Decks.Count; i++)
            {
                if (Decks[i].Body == body)
                {
                    return;                              // already tracked
                }
            }
            var d = new Deck();
            d.Body = body;
            d.Name = name;
            d.PrevPos = body.position;
            d.NewPos = body.position;
            d.PrevRot = body.rotation;
            d.NewRot = body.rotation;
            Decks.Add(d);
        }

        public static void Unregister(Rigidbody body)
        {
            // Runs backwards so RemoveAt does not skip entries. It also drops entries whose body
            // was destroyed, which compare equal to null in Unity, and releases the lock if the
            // removed deck held it.
            for (var i = Decks.Count - 1; i >= 0; i--)
            {
                if (Decks[i].Body == null || Decks[i].Body == body)
                {
                    if (_on == Decks[i])
                    {
                        _on = null;
                    }
                    Decks.RemoveAt(i);
                }
            }
        }

        // deck move. Applies the move through the rigidbody and stages the
        // prev/new deck pose for the ride math.
        public static void Move(Rigidbody body, Vector3 pos, Quaternion rot)
        {
            if (body == null)
            {
                return;
            }
            // The body is moved even when it is not registered; in that case the loop finds no
            // entry and no pose is staged.
            body.MovePosition(pos);
            body.MoveRotation(rot);
            for (var i = 0; i < Decks.Count; i++)
            {
                var d = Decks[i];
                if (d.Body != body)
                {
                    continue;
                }
                // On the first move the previous pose equals the target, so the staged delta is
                // zero. After that, the last target becomes the previous pose. For example, a deck
                // staged at (0,10,0) and moved to (0,10,0.1) gets a delta of (0,0,0.1).
                d.PrevPos = d.Moved ? d.NewPos : pos;
                d.PrevRot = d.Moved ? d.NewRot : rot;
                d.NewPos = pos;
                d.NewRot = rot;
                d.Moved = true;
                return;
            }
        }

        // point velocity of deck `d` at world point `p`: the deck's rigid map from
        // its previous pose to its new pose evaluated at p, over dt.
        static Vector3 PointVelocity(Deck d, Vector3 p, float dt)
        {
            // Guards the division below against a zero or near-zero step.
            if (dt <= 0.00001f)
            {
                return Vector3.zero;
            }
            // Example: the previous pose is at the origin with no rotation, the new pose is at
            // (1,0,0) turned 90° about Y, and p=(0,0,2). Then local is (0,0,2), the rotated local
            // point is (2,0,0), and the result is (3,0,-2)/dt.
            var local = Quaternion.Inverse(d.PrevRot) * (p - d.PrevPos);
            return (d.NewPos + (d.NewRot * local) - p) / dt;
        }

        // ---- player <-> deck -------------------------------------------------------

        // the deck the player just boarded becomes the ride lock; the ride
        // velocity is seeded with the feet's point velocity.
        public static void Board(Rigidbody body, float dt)
        {
            // A body that is not registered changes nothing. Boarding takes the lock at once,
            // without waiting for Carry's raycast.
            for (var i = 0; i < Decks.Count; i++)
            {
                if (Decks[i].Body != body)
                {
                    continue;
                }
                _on = Decks[i];
                // The ride velocity is seeded only when UberpodCage.TryGetFeet yields a point;
                // otherwise it is zero.
                _lastDeckVel = UberpodCage.TryGetFeet(out var f)
                    ? PointVelocity(_on, f, dt) : Vector3.zero;
                _offT = 0f;
                return;
            }
        }

        // ---- deck point velocity ---------------------------------------------------

        // deck point velocity at world point p for a registered deck; zero for
        // any other body.
        public static Vector3 VelocityAt(Rigidbody body, Vector3 p)
        {
            for (var i = 0; i < Decks.Count; i++)
            {
                if (Decks[i].Body != body)
                {
                    continue;
                }
                // Uses the fixed physics step, so the result is in units per second for one fixed
                // step.
                return PointVelocity(Decks[i], p, Time.fixedDeltaTime);
            }
            return Vector3.zero;
        }

        // ---- FixedUpdate: prune dead decks, then the carry -------------------------

        public static void FixedTick(float dt)
        {
            // With no decks, the lock is dropped and neither pruning nor the carry runs.
            if (Decks.Count == 0)
            {
                _on = null;
                return;
            }
            for (var i = Decks.Count - 1; i >= 0; i--)
            {
                if (Decks[i].Body == null)
                {
                    if (_on == Decks[i])
                    {
                        _on = null;
                    }
                    Decks.RemoveAt(i);
                }
            }
            if (!Assist)
            {
                return;
            }
            // Any exception from Carry is swallowed, so a failing step simply carries nothing.
            try
            {
                Carry(dt);
            }
            catch
            {
                // never let the carry throw into the caller
            }
        }

        // every rigidbody in the player's rig subtree (cached per rig), so the
        // carry delta reaches the whole body, not just the feet.
        static Rigidbody[] RigBodies(Transform physicsRig)
        {
            // Includes inactive children and filters out nulls. Bodies destroyed later stay in the
            // array and are skipped by Carry's null check.
            if (_rigCache != physicsRig || _rigBodies == null)
            {
                _rigCache = physicsRig;
                var rs = physicsRig.GetComponentsInChildren<Rigidbody>(true);
                var l = new List<Rigidbody>();
                for (var i = 0; i < rs.Length; i++)
                {
                    if (rs[i] != null)
                    {
                        l.Add(rs[i]);
                    }
                }
                _rigBodies = l.ToArray();
            }
            return _rigBodies;
        }

        // the carry: applies the deck's previous-pose -> new-pose rigid move at
        // the feet to every non-kinematic part of the player's rig.
        static void Carry(float dt)
        {
            // the support heli, the uberpod cage and the rescue hold own the
            // player's pose themselves.
            if (SupportHeli.PlayerAboard || UberpodCage.IsHeld ||
                RescueMission.HoldingPlayer || UberpodCage.InSeat())
            {
                // The lock is dropped, so riding resumes only once a later raycast finds a deck
                // again.
                _on = null;
                return;
            }
            var rm = BoneLib.Player.RigManager;
            if (rm == null)
            {
                return;
            }
            var pr = rm.physicsRig;
            if (pr == null || pr.rbFeet == null)
            {
                return;
            }
            var feet = pr.rbFeet.position;

            // 1) the nearest registered deck below the feet.
            Deck find = null;
            // Starting 0.5 m above the feet with a 2.2 m reach finds decks up to 1.7 m below the
            // feet. The cast uses all layers and ignores triggers. RaycastAll results are
            // unsorted, hence the running minimum.
            var hits = Physics.RaycastAll(feet + Vector3.up * 0.5f, Vector3.down, 2.2f, -1, QueryTriggerInteraction.Ignore);
            var best = float.MaxValue;
            for (var i = 0; i < hits.Length; i++)
            {
                var hb = hits[i].rigidbody;
                // Hits with no rigidbody, or no closer than the best so far, are skipped before
                // the deck list is scanned.
                if (hb == null || hits[i].distance >= best)
                {
                    continue;
                }
                for (var j = 0; j < Decks.Count; j++)
                {
                    if (Decks[j].Body == hb)
                    {
                        find = Decks[j];
                        best = hits[i].distance;
                        break;
                    }
                }
            }
            if (find == null)
            {
                // loss hysteresis: hold the deck lock for 0.35 s after the feet
                // lose the deck before letting it go.
                if (_on != null)
                {
                    // Example: with a step of about 0.0111 s (90 Hz), the lock survives about 32
                    // missed steps. No carry is applied during this grace time.
                    _offT += dt;
                    if (_offT > 0.35f)
                    {
                        _on = null;
                    }
                }
                return;
            }
            _offT = 0f;
            _on = find;
            var d = find;
            // Moved is never reset in this class; each staged move is consumed below once it has
            // been mapped, so a deck carries only once per move that Move stages.
            if (!d.Moved)
            {
                return;                                  // a deck that never moved does not carry
            }

            // 2) the feet point in the deck's previous frame.
            var localPt = Quaternion.Inverse(d.PrevRot) * (feet - d.PrevPos);

            // 3) map the feet point to the deck's new pose and apply the delta to
            //    the player's whole rig so torso and head follow the feet.
            var pred = d.NewPos + d.NewRot * localPt;
            var delta = pred - feet;
            d.PrevPos = d.NewPos;
            d.PrevRot = d.NewRot;
            // 1e-10 is 0.00001 m squared and 4.0 is 2 m squared. A delta of (0,0,0.1), with a
            // squared length of 0.01, passes.
            if (delta.sqrMagnitude < 1e-10f || delta.sqrMagnitude > 4.0f)
            {
                return;                                  // ~zero move, or a >2 m jump
            }
            var bodies = RigBodies(pr.transform);
            for (var i = 0; i < bodies.Length; i++)
            {
                var rb = bodies[i];
                if (rb == null || rb.isKinematic)
                {
                    continue;
                }
                // Setting Rigidbody.position moves the body directly to the new spot without
                // changing its velocity. Kinematic parts are left to whatever drives them.
                rb.position = rb.position + delta;
            }
            // The dt floor keeps the division finite.
            _lastDeckVel = delta / Mathf.Max(dt, 0.0001f);
        }

        // ---- deck bodies -----------------------------------------------------------

        // kinematic, gravity-free deck rigidbody added to root.
        public static Rigidbody MakeDeckBody(GameObject root)
        {
            // Returns null if the component could not be added.
            var rb = root.AddComponent<Rigidbody>();
            if (rb == null)
            {
                return null;
            }
            // Kinematic and gravity-free, so the deck moves only through Move. Interpolation
            // smooths its rendered motion between physics steps.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            return rb;
        }

        /// <summary>
        /// Leaves the rig cache, the loss timer and the ride velocity as they are.
        /// </summary>
        public static void Clear()
        {
            Decks.Clear();
            _on = null;
        }
    }
}
