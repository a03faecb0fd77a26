/*
 * Turns weapon rounds, rigidbody impacts, trigger contacts and explosions on the machine's hull
 * into zone-scaled damage for its controller. Every path ends in ApplyHit: collisions and triggers
 * arrive through ProcessImpact, which filters bodies and converts kinetic energy to damage; weapon
 * scripts come through HitCollider or HitRaycast; blasts come through ApplyExplosionDamage, which
 * picks one zone per tripod. ApplyHit spends a per-frame hit budget shared by all hitboxes, scales
 * by zone, reports to the controller and queues feedback. Queued feedback is merged per hitbox and
 * emitted by ManualUpdate. Attach registers each box in the static All list.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// The hull zone a hitbox belongs to; each zone has its own damage multiplier.
    /// </summary>
    public enum HitZone
    {
        Hood,   // armored top: body, turret, cannon
        Eye,    // the eye ball: the real target
        Leg,    // the leg beam
        Foot,   // the foot pad
    }

    /// <summary>
    /// How the damage reached a zone — explosions use their own zone multipliers.
    /// </summary>
    public enum HitSource
    {
        Collision,  // physics contact from any rigidbody in the scene
        Ordnance,   // any scripted projectile landing on the hull (bullet, Javelin, shell...)
        Explosion,  // splash damage from a blast falling off with distance
        Script,     // anything else calling TakeDamage
    }

    /// <summary>
    /// A hull-attached damage receiver the player can actually hit and break.
    /// Each zone is its own hitbox so round damage becomes spatial. The type
    /// must be registered with ClassInjector so the managed type materialises
    /// inside il2cpp, where Unity dispatches OnCollisionEnter and
    /// OnTriggerEnter on real MonoBehaviours.
    /// </summary>
    public class TripodHitbox : MonoBehaviour
    {
        /// <summary>Damage multipliers per zone, applied once in ApplyHit.</summary>
        public static float HoodMultiplier = 1f;
        /// <summary>
        /// Non-blast multipliers: a 40-point round becomes 40 on the hood, 120 on the eye, 14 on a
        /// leg and 20 on a foot.
        /// </summary>
        public static float EyeMultiplier  = 3f;
        public static float LegMultiplier  = 0.35f;
        public static float FootMultiplier = 0.5f;

        /// <summary>Damage multipliers per zone for explosion damage.</summary>
        public static float HoodBlastMultiplier = 1f;
        /// <summary>
        /// Used only when the source is Explosion, so the eye gets no bonus from blasts.
        /// </summary>
        public static float EyeBlastMultiplier  = 1f;
        public static float LegBlastMultiplier  = 0.5f;
        public static float FootBlastMultiplier = 0.5f;

        /// <summary>Collision damage per joule of impact energy, before MaxCollisionDamage.</summary>
        public static float EnergyToDamage     = 0.015f;
        /// <summary>
        /// Contacts below this speed are ignored; collisions use relative speed and triggers use
        /// the body's own speed.
        /// </summary>
        public static float MinImpactSpeed     = 3.5f;
        /// <summary>
        /// Bodies lighter than this are rejected before any energy is computed.
        /// </summary>
        public static float MinImpactMass      = 0.15f;
        /// <summary>
        /// Caps energy-derived damage before the zone multiplier, so an eye collision can still
        /// reach 360.
        /// </summary>
        public static float MaxCollisionDamage = 120f;

        /// <summary>At or above this impact energy (joules) a shield is ignored.</summary>
        public static float HeavyImpactEnergy  = 30000f;

        /// <summary>False ignores collisions from the player's own rigs.</summary>
        public static bool  AllowPlayerRigDamage = true;

        /// <summary>Zone hits beyond this number per frame are dropped.</summary>
        public static int   MaxHitsPerFrame = 12;

        /// <summary>Minimum seconds between impact FX emissions.</summary>
        public static float SparkInterval = 0.06f;

        /// <summary>
        /// When true, ApplyHit logs every absorbed and landed hit.
        /// </summary>
        public static bool  Verbose            = false;

        /// <summary>Every live hitbox, for explosion-driven splash scans and
        /// batched Update work.</summary>
        public static readonly List<TripodHitbox> All = new List<TripodHitbox>();

        /// <summary>Bodies mounted on the tripod (flame throwers, vines...) — their
        /// impact reactions must never be mistaken for weapon fire on the hull.</summary>
        public static readonly HashSet<int>          IgnoredBodies = new HashSet<int>();

        public TripodController Controller;
        public HitZone          Zone;
        public Collider         Col;
        /// <summary>
        /// Counts shielded hits too, while TotalDamageDealt only sums hits that got past the
        /// shield.
        /// </summary>
        public int              HitCount;
        public float            TotalDamageDealt;

        // Collision cooldown so a dome resting on a rock doesn't shred itself every FixedUpdate
        private float      _nextCollisionTime;

        // Feedback throttling state — see QueueFeedback / EmitPendingFeedback
        private float      _nextSparkTime;
        /// <summary>
        /// Earliest time the next big explosion effect may spawn; EmitPendingFeedback spaces these
        /// 0.6 s apart.
        /// </summary>
        private float      _nextBlastTime;
        /// <summary>
        /// Pending burst state, filled by QueueFeedback and consumed and reset by
        /// EmitPendingFeedback.
        /// </summary>
        private bool       _hasPending;
        private bool       _pendingShielded;
        private bool       _pendingBlast;
        private float      _pendingDamage;
        private Vector3    _pendingPoint;
        private Vector3    _pendingNormal;

        // Update guard: both the host tick and the self MonoBehaviour Update may
        // call ManualUpdate — a per-frame guard makes the second call a no-op.
        private int        _lastFrame = -1;

        /// <summary>
        /// Il2CppInterop builds the managed wrapper through this pointer constructor when Unity
        /// creates the component.
        /// </summary>
        public TripodHitbox(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Keyed by instance ID so ProcessImpact can reject a mounted body with a set lookup; the
        /// body stays ignored until UnignoreBody removes it.
        /// </summary>
        public static void IgnoreBody(Rigidbody rb)
        {
            if (rb != null) IgnoredBodies.Add(rb.GetInstanceID());
        }

        public static void UnignoreBody(Rigidbody rb)
        {
            if (rb != null) IgnoredBodies.Remove(rb.GetInstanceID());
        }

        /// <summary>
        /// Runs ManualUpdate on every live hitbox from the mod's tick and drops
        /// destroyed ones from the list.
        /// </summary>
        public static void TickAll()
        {
            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index; Unity's null check also catches destroyed components still in the list.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                TripodHitbox box = All[i];
                if (box == null) { All.RemoveAt(i); continue; }
                box.ManualUpdate();
            }
        }

        // Warning budget so a common failure (an odd collider type that rejects
        // a query) doesn't spam the log every frame.
        private static readonly HashSet<string> _warned = new HashSet<string>();

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so each key logs at most once per
            // session; the nocol key includes the object name, so each differently named object
            // warns once.
            if (_warned.Add(key))
                MelonLogger.Warning("[TripodHitbox] " + message);
        }

        // Frame-keyed hit budget (MaxHitsPerFrame).
        private static int _hitsThisFrame;
        private static int _budgetFrame = -1;

        /// <summary>
        /// Shared by every hitbox of every tripod: the first call in a new frame resets the
        /// counter, and with MaxHitsPerFrame at 12 the thirteenth hit that frame returns false;
        /// zero or less drops every hit.
        /// </summary>
        private static bool ConsumeFrameBudget()
        {
            int f = Time.frameCount;
            if (f != _budgetFrame) { _budgetFrame = f; _hitsThisFrame = 0; }
            if (_hitsThisFrame >= MaxHitsPerFrame) return false;
            _hitsThisFrame++;
            return true;
        }

        /// <summary>
        /// Returns null on a null object or failed AddComponent; otherwise wires owner, zone and
        /// collider and adds the box to All so TickAll and the blast scan can reach it.
        /// </summary>
        public static TripodHitbox Attach(GameObject go, TripodController owner,
                                          HitZone zone, Collider existing = null)
        {
            if (go == null) return null;
            TripodHitbox box = go.AddComponent<TripodHitbox>();
            if (box == null)
            {
                // The managed type isn't registered with ClassInjector — Unity
                // would silently refuse to attach our MonoBehaviour and damage
                // routing would be dead for the whole session.
                WarnOnce("attach", "TripodHitbox is not registered with " +
                    "ClassInjector; call RegisterTypeInIl2Cpp first.");
                return null;
            }
            box.Controller = owner;
            box.Zone       = zone;
            // An explicit collider wins, which lets one object carry several zone colliders;
            // otherwise the first collider on the object is used.
            box.Col        = existing != null ? existing : go.GetComponent<Collider>();
            if (box.Col == null)
                WarnOnce("nocol:" + go.name, "No collider on " + go.name +
                    "; hits there will not register.");
            All.Add(box);
            return box;
        }

        /// <summary>
        /// Keeps All from holding destroyed boxes; TickAll also prunes any that remain.
        /// </summary>
        public void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Applies a hit scaled by this zone. Returns the damage that reached
        /// the body. The zone multiplier is applied exactly once, here, so every
        /// caller (Raycast, OnCollisionEnter, OnTriggerEnter, blast scan) shares
        /// one scaling step.
        /// </summary>
        public float ApplyHit(float rawDamage, Vector3 point, Vector3 normal,
                              bool heavy, HitSource source)
        {
            // These early returns run before the frame budget is spent, so zero damage or a dead
            // controller never uses up a slot.
            if (Controller == null || rawDamage <= 0f) return 0f;
            if (Controller.IsDead) return 0f;
            // Bounded hit rate: the budget caps hits per frame.
            if (!ConsumeFrameBudget()) return 0f;

            bool blast = source == HitSource.Explosion;
            float zoneMult = ZoneMultiplier(blast);
            // Explosions use the blast table: 60 raw blast damage on a leg becomes 30, while 60
            // from a round on the eye becomes 180.
            float scaled = rawDamage * zoneMult;

            // The shield absorbs the hit unless the impact is heavy.
            bool shielded = Controller.ShieldActive && !heavy;

            HitCount++;
            // The controller gets the scaled damage and heavy flag before the shield branch, so it
            // also sees hits that ApplyHit then reports as absorbed.
            Controller.TakeDamage(scaled, heavy);

            // A shielded hit returns 0 to the caller, adds nothing to TotalDamageDealt and skips
            // the eye reaction, but still queues sparks flagged as shielded.
            if (shielded)
            {
                Controller.OnShieldImpact(point);
                QueueFeedback(point, normal, true, scaled, false);
                if (Verbose)
                    MelonLogger.Msg($"[TripodHitbox] {Zone} hit absorbed by shield ({scaled:F1})");
                return 0f;
            }

            TotalDamageDealt += scaled;
            // Only unshielded eye hits reach OnEyeHit, and only collision-sourced ones also pulse
            // the controllers.
            if (Zone == HitZone.Eye)
            {
                Controller.OnEyeHit();
                if (source == HitSource.Collision)
                    ExplosionVFX.PulseControllers(0.35f, 0.1f);
            }

            // Only a heavy collision sets bigBlast; heavy ordnance or explosion hits get sparks
            // alone.
            bool bigBlast = heavy && source == HitSource.Collision;
            QueueFeedback(point, normal, false, scaled, bigBlast);

            if (Verbose)
                MelonLogger.Msg($"[TripodHitbox] {Zone} took {scaled:F1} ({source}" +
                                (heavy ? ", heavy" : "") + ")");
            return scaled;
        }

        /// <summary>
        /// Hood and any zone value not listed fall to the default case.
        /// </summary>
        float ZoneMultiplier(bool blast)
        {
            switch (Zone)
            {
                case HitZone.Eye:  return blast ? EyeBlastMultiplier  : EyeMultiplier;
                case HitZone.Leg:  return blast ? LegBlastMultiplier  : LegMultiplier;
                case HitZone.Foot: return blast ? FootBlastMultiplier : FootMultiplier;
                default:           return blast ? HoodBlastMultiplier : HoodMultiplier;
            }
        }

        // ------------------------------------------------------------------
        // Physics impacts
        // ------------------------------------------------------------------
        //
        // Each incoming rigidbody's kinetic energy is turned into damage and
        // scaled by this zone.

        public void OnCollisionEnter(Collision collision)
        {
            try
            {
                HandleCollision(collision);
            }
            catch (Exception e)
            {
                WarnOnce("collision", "Collision handler failed: " + e.Message);
            }
        }

        private void HandleCollision(Collision collision)
        {
            if (collision == null || Controller == null)
                return;

            // With no contact points, the hitbox position and world up are used as the impact
            // point and normal.
            Vector3 point = transform.position;
            Vector3 normal = Vector3.up;
            if (collision.contactCount > 0)
            {
                ContactPoint cp = collision.GetContact(0);
                point = cp.point;
                normal = cp.normal;
            }
            // The relative velocity of the two bodies is used, so motion on either side counts
            // toward the speed threshold.
            ProcessImpact(collision.rigidbody, collision.relativeVelocity.magnitude,
                          point, normal);
        }

        // Trigger contacts: the impact is applied at the closest point on the
        // receiver to the body's center of mass.
        public void OnTriggerEnter(Collider other)
        {
            try
            {
                if (other == null || Controller == null) return;
                Rigidbody rb = other.attachedRigidbody;
                if (rb == null) return;

                Vector3 point = rb.worldCenterOfMass;
                // The impact is placed on the receiver's surface nearest the body's center of
                // mass; the normal points from there toward the body, or is world up within 1 cm
                // or without a collider.
                Vector3 pushPos = Col != null ? ClosestPointOn(Col, point) : point;
                Vector3 n = point - pushPos;
                n = n.sqrMagnitude > 0.0001f ? n.normalized : Vector3.up;
                ProcessImpact(rb, rb.velocity.magnitude, pushPos, n);
            }
            catch (Exception e)
            {
                WarnOnce("trigger", "Trigger handler failed: " + e.Message);
            }
        }

        /// <summary>
        /// Filters run in order: cooldown, kinematic, ignored set, same root, Tripod name, player
        /// rig, mass, speed, then energy. An 80 kg body at 5 m/s carries 0.5*80*25 = 1000 J, giving
        /// 15 damage; at 30 m/s it carries 36000 J, 540 capped to 120, and counts as heavy.
        /// </summary>
        void ProcessImpact(Rigidbody rb, float speed, Vector3 point, Vector3 normal)
        {
            // The 0.05 s cooldown is armed only after a contact produces damage, so rejected
            // contacts never block the next real one.
            if (Time.time < _nextCollisionTime) return;
            if (rb == null || rb.isKinematic) return;
            // Ignored-body set (tripod's own weapon rigs) is checked first
            // so a mounted part never damages its host just for colliding
            // with it.
            if (IgnoredBodies.Contains(rb.GetInstanceID())) return;

            // Compared at the root so any rigidbody in this hitbox's own hierarchy is ignored.
            Transform contactRoot = rb.transform.root;
            if (contactRoot == transform.root) return;
            // Any root whose name contains Tripod, in any case, is rejected, which also blocks
            // impacts from other tripods.
            if (contactRoot.name.IndexOf("Tripod", StringComparison.OrdinalIgnoreCase) >= 0)
                return; // own parts

            string rootName = contactRoot.name;
            // Player rigs are recognised only by substrings of the root name.
            if (!AllowPlayerRigDamage && IsPlayerRig(rootName)) return;

            float mass = rb.mass;
            if (mass < MinImpactMass) return;
            if (speed < MinImpactSpeed) return;

            float kinetic = 0.5f * mass * speed * speed;
            float dmg = Mathf.Min(kinetic * EnergyToDamage, MaxCollisionDamage);
            // A body passing both thresholds can still fall short: 0.15 kg at 3.5 m/s carries
            // about 0.92 J, under 0.02 damage; about 33 J is needed to reach 0.5.
            if (dmg < 0.5f) return;

            _nextCollisionTime = Time.time + 0.05f;
            ApplyHit(dmg, point, normal, heavy: kinetic >= HeavyImpactEnergy,
                     HitSource.Collision);
        }

        private static bool IsPlayerRig(string rootName)
        {
            return rootName.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0
                || rootName.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------
        // Static routing helpers — the single entry point every weapon script
        // should go through, instead of re-implementing zone matching.
        // ------------------------------------------------------------------

        /// <summary>
        /// Routes a hit on any collider to the matching zone hitbox. Returns the
        /// damage that reached the body (0 if the collider wasn't one of ours).
        /// </summary>
        public static float HitCollider(Collider col, float rawDamage, Vector3 point,
                                        Vector3 normal, bool heavy,
                                        HitSource source = HitSource.Ordnance)
        {
            if (col == null) return 0f;

            // The parent search lets a collider on a child object route to a hitbox placed higher
            // in the hierarchy.
            TripodHitbox hb = col.GetComponent<TripodHitbox>();
            if (hb == null) hb = col.GetComponentInParent<TripodHitbox>();
            if (hb == null) return 0f;

            return hb.ApplyHit(rawDamage, point, normal, heavy, source);
        }

        /// <summary>
        /// Same as <see cref="HitCollider"/>, driven by a RaycastHit. This is the
        /// call bullet/laser/beam scripts should make when they strike geometry.
        /// </summary>
        public static float HitRaycast(RaycastHit hit, float rawDamage, bool heavy,
                                       HitSource source = HitSource.Ordnance)
        {
            return HitCollider(hit.collider, rawDamage, hit.point, hit.normal, heavy, source);
        }

        // ------------------------------------------------------------------
        // Blast damage — splash falls off with distance from an explosion
        // ------------------------------------------------------------------

        /// <summary>
        /// Damages live zone hitboxes by distance from an explosion center,
        /// then applies the zone multiplier inside ApplyHit.
        /// </summary>
        public static int ApplyExplosionDamage(Vector3 center, float radius, float maxDamage, bool heavy)
        {
            // A radius at or below 0.01 is rejected, which also keeps the falloff division away
            // from zero.
            if (radius <= 0.01f || maxDamage <= 0f || All.Count == 0)
                return 0;

            // A blast can straddle several hull zones at once, but one
            // detonation scores as one hit per tripod: only the zone with the
            // strongest zone-scaled result is hit.
            var candidates = new Dictionary<int, BlastCandidate>();
            for (int i = 0; i < All.Count; i++)
            {
                TripodHitbox h = All[i];
                if (h == null || h.Col == null || h.Controller == null || h.Controller.IsDead) continue;

                // A center inside a convex collider returns the center itself, so distance 0 gives
                // full damage.
                Vector3 c = ClosestPointOn(h.Col, center);
                float dist = Vector3.Distance(center, c);
                if (dist > radius) continue;

                // Quadratic falloff: with radius 10 and maxDamage 200, a zone 5 away takes
                // 200*(1-0.25) = 150 raw; at the edge falloff is 0 and ApplyHit rejects it.
                float falloff = 1f - (dist / radius) * (dist / radius);
                float rawDamage = maxDamage * falloff;
                // Used only to rank zones; the raw value is what gets passed on, because ApplyHit
                // applies the blast multiplier itself and passing this would scale twice.
                float finalDamage = rawDamage * h.ZoneMultiplier(blast: true);

                // Keyed per controller so one blast hits each tripod once; a hood at 150 beats a
                // leg whose 150 raw scales to 75, and a tie keeps the zone found first.
                int key = h.Controller.GetInstanceID();
                if (!candidates.TryGetValue(key, out var existing) || finalDamage > existing.FinalDamage)
                {
                    candidates[key] = new BlastCandidate
                    {
                        Box = h,
                        RawDamage = rawDamage,
                        FinalDamage = finalDamage,
                        Point = c,
                    };
                }
            }

            int hit = 0;
            // Each chosen zone still goes through ApplyHit and spends one slot of the per-frame
            // budget.
            foreach (var kvp in candidates)
            {
                BlastCandidate w = kvp.Value;
                Vector3 n = (w.Point - center);
                n = n.sqrMagnitude > 0.0001f ? n.normalized : Vector3.up;
                // ApplyHit returns 0 for shielded, budget-dropped or zero-damage hits, and this
                // test still counts them, so the result is the number of tripods whose zone was
                // hit, not the number damaged.
                if (w.Box.ApplyHit(w.RawDamage, w.Point, n, heavy, HitSource.Explosion) >= 0f)
                    hit++;
            }
            return hit;
        }

        /// <summary>
        /// Holds the best zone found so far for one tripod during a blast scan.
        /// </summary>
        class BlastCandidate
        {
            public TripodHitbox Box;
            public float RawDamage;   // zone-less falloff damage
            public float FinalDamage; // zone-scaled result that actually lands
            public Vector3 Point;     // closest point on this zone's collider
        }

        private static Vector3 ClosestPointOn(Collider col, Vector3 point)
        {
            try
            {
                // Unity's Collider.ClosestPoint supports only box, sphere, capsule and convex mesh
                // colliders, so a non-convex mesh uses its world-space bounding box, whose closest
                // point can lie off the real surface.
                if (col is MeshCollider mc && !mc.convex)
                    return col.bounds.ClosestPoint(point);
                return col.ClosestPoint(point);
            }
            catch
            {
                // Any other query failure also falls back to the bounding box.
                return col.bounds.ClosestPoint(point);
            }
        }

        // ------------------------------------------------------------------
        // Impact feedback — sparks/smoke/light for physical hits, throttled so a
        // riot of grenade fragments doesn't spawn a burst per collider
        // ------------------------------------------------------------------
        //
        // Hits landing on the same zone within SparkInterval merge into one
        // burst: damage accumulates for the burst size, and the burst spawns
        // once the interval has passed.

        void QueueFeedback(Vector3 point, Vector3 normal, bool shielded,
                           float damage, bool bigBlast)
        {
            // The point and normal follow the first hit, then move only when one hit is at least
            // the whole damage queued so far: hits of 10 then 5 keep the first point, and a
            // following 20 moves it.
            if (!_hasPending || damage >= _pendingDamage)
            {
                _pendingPoint = point;
                _pendingNormal = normal;
            }
            _hasPending = true;
            // The shielded flag takes the latest hit's value, while bigBlast stays set once any
            // merged hit has set it.
            _pendingShielded = shielded;
            _pendingDamage += damage;
            _pendingBlast |= bigBlast;
        }

        void EmitPendingFeedback()
        {
            _hasPending = false;
            // The interval starts at emission, so after a quiet spell the next hit emits on the
            // next ManualUpdate and later hits wait SparkInterval.
            _nextSparkTime = Time.time + SparkInterval;

            // Spark count grows with merged damage: 0 gives 4, 50 gives 10, and 100 or more
            // reaches the cap of 16.
            int count = Mathf.Clamp(4 + Mathf.RoundToInt(_pendingDamage * 0.12f), 4, 16);
            ExplosionVFX.SpawnImpactSparks(_pendingPoint, _pendingNormal, _pendingShielded, count);

            // The extra explosion effect needs a heavy collision in the burst, an unshielded
            // latest hit and 0.6 s since the last one.
            if (_pendingBlast && !_pendingShielded && Time.time >= _nextBlastTime)
            {
                _nextBlastTime = Time.time + 0.6f;
                ExplosionVFX.SpawnAt(_pendingPoint, 3f, float.NaN);
            }
            // Resetting here keeps damage and the blast flag from carrying into the next burst.
            _pendingDamage = 0f;
            _pendingBlast = false;
        }

        // Unity's Update and TickAll may both run ManualUpdate in one frame;
        // the frame guard absorbs the second call.
        public void Update() => ManualUpdate();

        public void ManualUpdate()
        {
            // Keyed on frameCount, so whichever of TickAll and Update runs first in a frame does
            // the work.
            if (_lastFrame == Time.frameCount)
                return; // already ran this frame (host tick + self Update)
            _lastFrame = Time.frameCount;

            // Nothing is emitted until a hit is queued and the spark interval has passed.
            if (!_hasPending || Time.time < _nextSparkTime)
                return;
            EmitPendingFeedback();
        }
    }
}
