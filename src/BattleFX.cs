/*
 * Plays battle effects from a set of particle systems that are built once under a root that
 * survives scene loads, plus pooled shield-ripple meshes and a brief light blackout. Most public
 * entry points first check the build, drop anything farther than MaxEffectDistance from the last
 * known head position, and then call Emit, EmitFlat, EmitCone or EmitRaw. Those helpers move and
 * reconfigure the shared system before each burst, scale counts by quality and tint for distance
 * haze. Effects that unfold over time are queued as jobs whose steps run from Tick. Tick must be
 * called once per frame with the frame time: it refreshes the head, then advances jobs, ripples
 * and the EMP flicker, and ClearAll cancels all three.
 */
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>Extra "battle" effects: viscous debris, smoke, fire, lingering dust, sparks and a big nuclear mushroom.</summary>
    public static class BattleFX
    {
        /// <summary>Occasional dark storm cloud sent in ahead of a shower during a night raid.</summary>
        public static bool StormCloudEnabled = true;

        /// <summary>An EMP pulse cuts power to tripod lights for a moment.</summary>
        public static bool EmpEnabled = true;

        /// <summary>Cap on simultaneous shield ripples (each is a cheap batch, not a particle system).</summary>
        public static int MaxShieldRipples = 14;

        /// <summary>Beyond this the emission is skipped outright, so a fight on the far side of the map never runs here.</summary>
        public static float MaxEffectDistance = 900f;

        /// <summary>
        /// The build is attempted once: _built short-circuits later calls, and _failed makes every
        /// later call give up without retrying after a setup exception.
        /// </summary>
        private static bool _built, _failed;
        /// <summary>
        /// Parent of every particle system; each system is a child whose transform is moved to the
        /// emit point before each burst.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Each system is shared by every caller of its kind, so its start size, speed, lifetime,
        /// shape radius and colour are overwritten before each emission and keep whatever the last
        /// caller set.
        /// </summary>
        private static ParticleSystem _flash, _fire, _smoke, _lightSmoke, _debris, _dust, _sparks, _shieldSparks, _flare, _cloud;
        private static ParticleSystem _glow;
        private static ParticleSystem _spray, _mist;
        /// <summary>
        /// Stays null unless its sprite sheet loads; its one caller checks for that.
        /// </summary>
        private static ParticleSystem _scorch;
        // Base colours per system, so we can blend back toward full colour with distance after an atmospheric desat.
        private static readonly Dictionary<int, Color[]> _baseCol = new Dictionary<int, Color[]>();
        /// <summary>
        /// Water and acid min/max start-colour pairs for the spray and mist systems; TintWater
        /// switches between them before water emissions.
        /// </summary>
        private static readonly Color Spray0 = new Color(0.70f, 0.77f, 0.82f), Spray1 = new Color(0.93f, 0.96f, 1.00f);
        private static readonly Color Mist0 = new Color(0.80f, 0.82f, 0.85f), Mist1 = new Color(0.96f, 0.97f, 0.98f);
        private static readonly Color AcidSpray0 = new Color(0.52f, 0.78f, 0.28f), AcidSpray1 = new Color(0.74f, 0.95f, 0.42f);
        private static readonly Color AcidMist0 = new Color(0.68f, 0.84f, 0.52f), AcidMist1 = new Color(0.85f, 0.95f, 0.7f);
        /// <summary>
        /// When set, Explosion halves its fire count and makes each fire particle larger and
        /// longer-lived.
        /// </summary>
        private static bool _sheets;          // real smoke/fire flipbooks found and applied
        // Last known player head position. Updated once a tick by the driver, so every emit can cull itself cheaply.
        private static Vector3 _head;
        /// <summary>
        /// False when the head was not found this tick; Far then culls nothing.
        /// </summary>
        private static bool _haveHead;

        // Shield "water ripple" effect: small frame batches that sit along an inflated-ellipsoid shield.
        private static Material _rippleMat;
        /// <summary>
        /// Built by the first BuildCapMesh call and indexed by vertex, ring * CapSegs + segment;
        /// every ripple mesh reads the same tables.
        /// </summary>
        private static Vector3[] _capDirs;
        private static float[]   _capAngle;
        private static float[]   _capPhi;
        /// <summary>
        /// 12 rings by 28 segments gives 13 × 28 = 364 vertices, because ring 0 is the pole and is
        /// repeated 28 times.
        /// </summary>
        private const int    CapRings = 12;
        private const int    CapSegs = 28;
        private const float  CapMaxAngleDeg = 75f;  // ~75 deg from the impact reads as the "surface plane"
        /// <summary>
        /// Pooled ripple: Frame sits at the shield centre scaled by its radii, Cap is a child
        /// turned to face the hit, and Mesh and Colors belong to this ripple alone so each fades on
        /// its own schedule.
        /// </summary>
        private class Ripple
        {
            public GameObject Frame;
            public GameObject Cap;
            public Mesh       Mesh;
            public Color[]    Colors;
            /// <summary>
            /// Age counts up to Life in seconds; MaxAngle is the widest angle from the hit, in
            /// radians, that the crest reaches.
            /// </summary>
            public float      Age, Life, MaxAngle;
            public float      Strength;
            public Color      Col;
            /// <summary>
            /// Inactive ripples are reused by GetRipple before any new one is made.
            /// </summary>
            public bool       Active;
        }
        /// <summary>
        /// Grows only until MaxShieldRipples, after which the most-finished ripple is taken over.
        /// </summary>
        private static readonly List<Ripple> _ripples = new List<Ripple>();

        /// <summary>
        /// Quality factor clamped to 0.25–1.5; it scales particle counts in Emit, job step rates in
        /// AddJob and, only above 1, the particle caps in Make.
        /// </summary>
        private static float Q => Mathf.Clamp(ExplosionVFX.QualityScale, 0.25f, 1.5f);
        /// <summary>True once the bundled smoke/fire flipbooks are loaded and in use.</summary>
        public static bool Realistic => _sheets;

        public static void Tick(float dt)
        {
            // Nothing runs until the systems are built; after a failed build Tick does nothing.
            if (!EnsureBuilt()) return;
            // Refreshed before the jobs so deferred emissions cull against this frame's head
            // position.
            _haveHead = ExplosionVFX.TryGetPlayerHead(out _head);
            TickJobs(dt);
            TickRipples(dt);
            TickEmp(dt);
        }

        /// <summary>
        /// Cancels queued jobs, hides every ripple, gives dimmed lights back their saved state and
        /// clears live particles from the systems listed.
        /// </summary>
        public static void ClearAll()
        {
            _jobs.Clear();
            for (int i = 0; i < _ripples.Count; i++) { _ripples[i].Active = false; if (_ripples[i].Frame != null) _ripples[i].Frame.SetActive(false); }
            // Without this, lights dimmed by a running pulse would stay dark, since no tick would
            // be left to restore them.
            RestoreEmp();
            ClearPs(_flash); ClearPs(_fire); ClearPs(_smoke); ClearPs(_lightSmoke); ClearPs(_debris);
            ClearPs(_dust); ClearPs(_sparks); ClearPs(_shieldSparks); ClearPs(_flare); ClearPs(_cloud); ClearPs(_glow);
            ClearPs(_spray); ClearPs(_mist);
        }

        // ==================================================================== held-fire emitters (no particle system involved)

        /// <summary>Muzzle flash + powder smoke at the barrel, a ground-dust bloom at the feet when it is low to the ground.</summary>
        public static void MuzzleBlast(Vector3 pos, Vector3 dir, float scale, bool withGroundDust = false, float groundY = float.NaN)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // A near-zero direction gives LookRotation nothing to work with, so the blast falls
            // back to world forward.
            Quaternion rot = Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward);
            // One flash sprite alive 0.06–0.10 s; the fire and smoke counts grow with scale before
            // Emit applies quality.
            Emit(_flash, pos, rot, 1, 2.2f * scale, 3.0f * scale, 0f, 0f, 0.06f, 0.10f, 0.1f);
            Emit(_fire, pos, rot, Mathf.RoundToInt(4 * scale), 0.8f * scale, 1.6f * scale, 6f * scale, 14f * scale, 0.15f, 0.30f, 0.3f * scale);
            Emit(_lightSmoke, pos, rot, Mathf.RoundToInt(5 * scale), 1.5f * scale, 3.0f * scale, 3f * scale, 9f * scale, 1.5f, 3.0f, 0.4f * scale);
            // NaN groundY means no ground was found and the dust is skipped. Example scale 1: 12
            // dust puffs on a 2 m ring 0.4 m above the ground.
            if (withGroundDust && !float.IsNaN(groundY))
                EmitFlat(_dust, new Vector3(pos.x, groundY + 0.4f, pos.z), Mathf.RoundToInt(12 * scale), 1.5f * scale, 3.0f * scale, 8f * scale, 14f * scale, 1.0f, 2.0f, 2f * scale);
        }

        /// <summary>Continuous thin trail behind a flying missile. One small emission.</summary>
        public static void MissileSmoke(Vector3 pos, float scale)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;                       // the trail lingers after the origin is gone, so check each emit
            // Euler(-90, 0, 0) turns the emitter's forward from +Z to straight up, so cone shapes
            // puff upward.
            Emit(_lightSmoke, pos, Quaternion.Euler(-90, 0, 0), 1, 0.9f * scale, 1.6f * scale, 0.2f, 0.8f, 3.5f, 6f, 0.1f);
            Emit(_fire, pos, Quaternion.Euler(-90, 0, 0), 1, 0.35f * scale, 0.6f * scale, 0f, 0.2f, 0.06f, 0.12f, 0.05f);
        }

        /// <summary>Small ground spout where the firing ray hits a world surface.</summary>
        public static void DirtSpout(Vector3 pos, Vector3 normal)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // A zero normal falls back to straight up.
            Quaternion rot = Quaternion.LookRotation(normal.sqrMagnitude > 1e-4f ? normal.normalized : Vector3.up);
            Emit(_debris, pos, rot, 4, 0.15f, 0.45f, 8f, 18f, 0.8f, 1.6f, 0.3f);
            Emit(_dust, pos, rot, 2, 1.2f, 2.5f, 3f, 7f, 1.2f, 2.2f, 0.3f);
        }

        // ==================================================================== one-shot weapon-specific effects

        /// <summary>One-shot toxic/organic vapor puff behind a small vessel.</summary>
        public static void VaporCone(Vector3 pos, Vector3 velocity)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;                // one puff, but the vessel that fired it may be gone by now
            // Velocities under 1 m/s fall back to world back.
            Vector3 back = velocity.sqrMagnitude > 1f ? -velocity.normalized : Vector3.back;
            // The ring's plane faces the back direction, so the 18 puffs spread sideways around
            // the wake rather than along it.
            EmitFlat(_lightSmoke, pos, 18, 1.5f, 3.0f, 4f, 8f, 0.5f, 0.9f, 3f, Quaternion.LookRotation(back));
        }

        /// <summary>Decoy flares dropped behind a drone during an evasion.</summary>
        public static void Flares(Vector3 pos, Vector3 velocity)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;                // both are one-shot; the drone that dropped them may be gone by now
            // Back and a little down; for a zero velocity normalized gives a zero vector, so the
            // flares then drop straight down.
            Vector3 back = (-velocity.normalized + Vector3.down * 0.6f).normalized;
            Emit(_flare, pos, Quaternion.LookRotation(back), 4, 0.8f, 1.4f, 10f, 25f, 2.5f, 4.0f, 1.0f);
            Emit(_lightSmoke, pos, Quaternion.LookRotation(back), 3, 1.2f, 2.2f, 8f, 20f, 3f, 5.0f, 1.0f);
        }

        /// <summary>Ground strike where a bolt lands: blue sparks, a glow, flung debris and smoke. The last strike
        /// of a series leaves smoke smouldering on the spot for a while.</summary>
        public static void LightningGround(Vector3 pos, bool last)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // Points each cone straight up.
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            // The last strike is heavier: 40 sparks against 22, a 9–12 m glow against 5–7 m, 14
            // debris against 6 and 6 smoke puffs against 2.
            Emit(_shieldSparks, pos + Vector3.up * 0.3f, up, last ? 40 : 22, 0.12f, 0.35f, 8f, 22f, 0.3f, 0.9f, 1f);
            Emit(_glow, pos + Vector3.up * 0.5f, up, 1, last ? 9f : 5f, last ? 12f : 7f, 0f, 0f, 0.6f, 1f, 0.1f);
            // Debris goes out at a random tilt up to 40 degrees off vertical.
            Emit(_debris, pos, Tilted(40f), last ? 14 : 6, 0.2f, 0.7f, 8f, 18f, 1f, 2f, 1f);
            Emit(_smoke, pos, up, last ? 6 : 2, 3f, 6f, 1f, 3f, 5f, 9f, 1.5f);
            if (last)
            {
                // Smoulder: after 0.5 s, one smoke puff every 0.35 s (at Q = 1) for 14 s, about 40
                // puffs, each culled by Emit through the same shared systems.
                AddJob(0.5f, 14f, 0.35f, k =>
                {
                    Emit(_smoke, pos + Vector3.up * 0.5f, up, 1, 2.5f, 5f, 1.5f, 3f, 6f, 10f, 2f);
                });
            }
        }

        // ==================================================================== one-shot detonations (go through the queue)

        /// <summary>A char-lined ground scar where a charge detonated: dust, a brief flash,
        /// a scorched ring, flying dirt, and a little lingering smoke that thins out on its own.</summary>
        public static void Explosion(Vector3 pos, float radius, bool nuke = false, float groundY = float.NaN)
        {
            if (!EnsureBuilt()) return;
            // Only a nuclear detonation is worth the cost of a blast far from the player's head.
            if (!nuke && Far(pos)) return;
            // Radius clamped to 1–60 m; every size, speed and count below is a multiple of R.
            float R = Mathf.Clamp(radius, 1f, 60f);
            // Points each cone straight up.
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            // A detonation in a body of water becomes a steam bloom and a column lifting off the surface.
            bool dryLand = !float.IsNaN(groundY) && pos.y - groundY < R * 1.5f;
            // Fluid boundary: over lava a small charge boils the surface too; over SAFE water this is an underwater
            // blast, so the pop stays small and low and only the rising bubbles and spray remain.
            if (FluidLabBridge.SurfaceAt(pos, R * 1.2f, out float wSurf, out LiquidKind wKind))
            {
                // A nuke doubles the column radius; WaterColumn itself passes lava on to
                // LavaSplash.
                WaterColumn(new Vector3(pos.x, wSurf, pos.z), nuke ? R * 2f : R, wKind);
                // Lava leaves dryLand as it was, so land effects can still play; any other liquid
                // clears it, and a small charge more than 0.5 m under the surface stops after the
                // column.
                if (wKind != LiquidKind.Lava) { dryLand = false; if (!nuke && pos.y < wSurf - 0.5f) return; }
            }

            // Flash: one soft bloom, decays while immediately swelling into smoke.
            Emit(_flash, pos, up, 1, R * (nuke ? 5.0f : 2.6f), R * (nuke ? 6.0f : 3.2f), 0f, 0f,
                 0.14f, nuke ? 0.35f : 0.20f, 0.2f);

            // Fire core.
            int fireN = Mathf.Min(nuke ? 60 : 40, 10 + Mathf.RoundToInt(R * 0.8f));
            // Example R = 10: min(40, 10 + 8) = 18 fire particles, halved to 9 with flipbooks; a
            // nuke at R = 60 gives 58, or 29. Max(6) keeps small blasts from dropping below six.
            if (_sheets) fireN = Mathf.Max(6, fireN / 2);     // real sprites read at a fraction of the count
            // With flipbooks each fire particle is 0.7–1.5 R instead of 0.45–1.05 R and lives
            // longer, making up for the halved count.
            Emit(_fire, pos, up, fireN, R * (_sheets ? 0.70f : 0.45f), R * (_sheets ? 1.50f : 1.05f), R * 0.50f, R * 1.6f,
                 _sheets ? 0.9f : 0.6f, nuke ? 2.8f : _sheets ? 2.0f : 1.4f, R * 0.3f);

            // Immediate spark burst: viscous shrapnel arcing away from the impact point.
            Emit(_sparks, pos, up, Mathf.Min(60, 14 + Mathf.RoundToInt(R)), 0.15f, 0.4f,
                 R * 2f, R * 4.5f, 0.4f, 1.1f, R * 0.2f);

            // Chunks flung out from the blast at random tilts.
            for (int i = 0; i < 3; i++)
            {
                // Three volleys with their own random tilt up to 50 degrees off vertical; each has
                // min(20, 4 + 0.4 R) chunks, so R = 10 gives 8 per volley.
                Emit(_debris, pos, Tilted(50f),
                     Mathf.Min(20, 4 + Mathf.RoundToInt(R * 0.4f)), 0.3f, Mathf.Max(0.5f, R * 0.12f),
                     R * 1.4f, R * 3f, 1.5f, 3.5f, R * 0.2f);
            }

            // Dust that LINGERS: a tight low bloom plus a gentle drifting cloud above it.
            if (dryLand)
            {
                // Dust starts 0.6 m above the ground rather than at blast height, so an air burst
                // within the dry-land band still raises dust below it.
                Vector3 gp = new Vector3(pos.x, groundY + 0.6f, pos.z);
                // A fast low ring, then a slower wider cloud 0.2 R higher that lives 4–8 s. R = 10
                // gives 26 and 14 puffs.
                EmitFlat(_dust, gp, Mathf.Min(nuke ? 70 : 40, 16 + Mathf.RoundToInt(R)), R * 0.35f, R * 0.8f, R * 2.4f, R * 4.2f, 1.6f, 3.2f, R * 0.3f);
                EmitFlat(_dust, gp + Vector3.up * R * 0.2f, Mathf.Min(30, 8 + Mathf.RoundToInt(R * 0.6f)), R * 0.7f, R * 1.4f, R * 0.6f, R * 1.3f, 4f, 8f, R * 0.5f);
                // Scorched ground where it hit land, fading in then lingering
                if (_scorch != null)
                    EmitRaw(_scorch, new Vector3(pos.x, groundY + 0.08f, pos.z), Quaternion.identity, 1, R * 1.6f, R * 2.4f, 0f, 0f, 80f, 120f, 0.01f);
                // Only non-nuclear blasts with R of 3 or more get ground flames.
                if (!nuke && R >= 3f)
                {
                    // Flames licking where it landed, out toward the rim, for a few seconds: infrequent, small,
                    // and dropping out with distance so a fight far away costs nothing here.
                    Vector3 src = gp;
                    // Every 0.22 s for 9–16 s a flame patch lands within 0.55 R of the centre, 0.4
                    // m below the dust point, shrinking as k rises. Example R = 10: scale 1.6 at
                    // the start, 0.64 at the end. Flames checks distance at each step.
                    AddJob(0.4f, UnityEngine.Random.Range(9f, 16f), 0.22f, k =>
                    {
                        var o = UnityEngine.Random.insideUnitCircle * R * 0.55f;
                        Flames(new Vector3(src.x + o.x, src.y - 0.4f, src.z + o.y), Mathf.Clamp(R * 0.16f, 0.4f, 2.2f) * (1f - 0.6f * k));
                    });
                }
            }

            // A small lingering rising puff, then a long slow thin-out: not the mushroom.
            float smokeDur = nuke ? 0f : 2.2f;
            // smokeDur only matters for non-nuclear blasts; the job runs for twice it, 4.4 s.
            if (!nuke)
            {
                // Each step lifts the emit point from 0.4 R toward 2 R above the blast as k goes
                // from 0 to 1, so the puffs form a short rising trail.
                AddJob(0.15f, smokeDur * 2f, 0.12f, k =>
                {
                    Emit(_smoke, pos + Vector3.up * (R * 0.4f + k * R * 1.6f), up, 1,
                         R * 0.8f, R * 1.6f, R * 0.3f, R * 0.7f, 8f, 14f, R * 0.3f);
                });
                // Secondary flare-ups for R of 4 or more: for 1.1 s, fire and sparks at random
                // points in the upper half of a 0.6 R sphere.
                if (R >= 4f)
                {
                    AddJob(0.25f, 1.1f, 0.28f, k =>
                    {
                        // Abs on y keeps each flare-up at or above blast height.
                        Vector3 o = UnityEngine.Random.insideUnitSphere * R * 0.6f; o.y = Mathf.Abs(o.y);
                        Emit(_fire, pos + o, up, 3, R * 0.3f, R * 0.6f, R * 0.3f, R * 0.8f, 0.5f, 1.1f, R * 0.1f);
                        Emit(_sparks, pos + o, up, 8, 0.1f, 0.3f, R * 1.5f, R * 3f, 0.4f, 1.0f, R * 0.1f);
                    });
                }
            }
            else
            {
                // A nuke with ground under it builds the mushroom up from the ground; otherwise
                // from its own height.
                Nuke(pos, R, dryLand ? groundY : pos.y);
            }
        }

        /// <summary>
        /// Extra smaller booms strung around a big shot so it lingers: they fire in quick succession near the centre,
        /// each with its own debris, scorch, dust and a shake tick. Cheaper than a giant single blast and reads as one
        /// long tremor. Each one goes through the normal explosion path, so distance culling and the cap still apply.
        /// </summary>
        public static void Aftershocks(Vector3 pos, float radius, int count)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // A count of zero or less queues nothing.
            for (int i = 0; i < count; i++)
            {
                // Each delay draws its own step, so later indices usually but not always fire
                // later; index 0 fires after 0.35–0.35 s plus nothing, at 0.35 s.
                float delay = 0.35f + i * UnityEngine.Random.Range(0.25f, 0.60f);
                // Booms land within 1.4 radius horizontally, each 35–60% of the main radius.
                var off = UnityEngine.Random.insideUnitCircle * radius * 1.4f;
                Vector3 p = pos + new Vector3(off.x, 0, off.y);
                float r = radius * UnityEngine.Random.Range(0.35f, 0.60f);
                // A duration of 0.01 s with a 1 s interval gives exactly one step.
                AddJob(delay, 0.01f, 1f, _ =>
                {
                    // The ray starts 40 m above and reaches 80 m below the point, ignoring
                    // triggers; no hit leaves g as NaN, which Explosion reads as no ground.
                    float g = Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f, -1, QueryTriggerInteraction.Ignore)
                        ? hit.point.y : float.NaN;
                    // On a hit the boom sits 0.3 r above the ground, inside Explosion's 1.5 R
                    // dry-land band, so its dust and scorch play.
                    Explosion(float.IsNaN(g) ? p : new Vector3(p.x, g + r * 0.30f, p.z), r, false, g);
                    ExplosionVFX.ShakeFromDistance(p, 300f, 0.35f, 0.30f);
                });
            }
        }

        /// <summary>
        /// Builds the mushroom from queued jobs on the shared systems: ground ring from 0.05 s,
        /// swelling smoke at 0.6 s, the stem for 4.5 s from 0.2 s, the cap from 2.4 s to 7.4 s and
        /// lingering smoke from 5 s to 30 s.
        /// </summary>
        private static void Nuke(Vector3 pos, float R, float groundY)
        {
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            Vector3 ground = new Vector3(pos.x, groundY, pos.z);
            // Seven times R, so the largest R of 60 gives a 420 m stem; the cap sits at and just
            // above it.
            float stemHeight = R * 7f;

            // First wave: a fast dust ring racing outward along the ground.
            AddJob(0.05f, 1.6f, 0.10f, k =>
            {
                // The ring radius grows from 0.5 R to 2.5 R over the 1.6 s, so each step's 10
                // puffs start farther out.
                EmitFlat(_dust, ground + Vector3.up * 1.5f, 10, R * 0.8f, R * 1.6f, R * 2.5f, R * 4.0f,
                         3.0f, 5.5f, R * (0.5f + k * 2.0f));  // high radius = expanding ring
            });

            // Light smoke swelling above the ground.
            AddJob(0.6f, 0.5f, 0.05f, k =>
            {
                // Ten steps over 0.5 s at Q = 1, each a ring of 14 puffs 2.5 R up.
                EmitFlat(_lightSmoke, ground + Vector3.up * (R * 2.5f), 14, R * 0.6f, R * 1.1f, R * 3f, R * 4.5f, 2.5f, 4f, R * 0.8f);
            });

            // Stem: fire core climbing with an ease-out, for the classic tall narrow shape.
            AddJob(0.20f, 4.5f, 0.07f, k =>
            {
                // Ease-out: k = 0.5 gives t = 0.75, so the fire reaches three quarters of the stem
                // height halfway through and slows near the top.
                float t = 1f - (1f - k) * (1f - k);          // ease out
                float rise = stemHeight * t;
                Vector3 sp = ground + Vector3.up * rise;
                Emit(_fire, sp, Quaternion.Euler(-90, 0, 0), 2, R * 0.6f, R * 1.1f, R * 0.2f, R * 0.5f,
                     0.8f, 1.6f, R * 0.4f);
                // Heavy smoke pouring up behind it, playing through the whole stem.
                Emit(_smoke, ground + Vector3.up * (rise * UnityEngine.Random.Range(0.1f, 0.9f)), Quaternion.Euler(-90, 0, 0),
                     1, R * 0.7f, R * 1.2f, R * 0.1f, R * 0.25f, 14f, 22f, R * 0.35f);
            });

            // Cap plume spreading at the top.
            AddJob(2.4f, 5.0f, 0.09f, k =>
            {
                // The cap climbs from the stem top to 1.15 times its height while its smoke ring
                // widens from 0.8 R to 2.2 R; fire is added only during the first 60% of the job.
                Vector3 top = ground + Vector3.up * (stemHeight * (1f + 0.15f * k));
                EmitFlat(_smoke, top, 2, R * 1.4f, R * 2.4f, R * 0.4f, R * 0.9f, 22f, 32f, R * (0.8f + 1.4f * k));
                if (k < 0.6f) Emit(_fire, top, up, 1, R * 0.9f, R * 1.4f, R * 0.1f, R * 0.3f, 1f, 2f, R * 0.8f);
            });

            // Afterglow smoke that refuses to let go.
            AddJob(5.0f, 25f, 0.6f, k =>
            {
                // Every 0.6 s for 25 s, about 42 puffs at Q = 1, from 3 m above the ground.
                Emit(_smoke, ground + Vector3.up * 3f, Quaternion.Euler(-90, 0, 0), 1, R * 0.6f, R * 1.1f,
                     R * 0.25f, R * 0.5f, 16f, 24f, R * 0.4f);
            });
        }

        // ==================================================================== small impact effects (no ground dust, no flash)

        /// <summary>A handful of bright metallic sparks pitched back along <paramref name="normal"/> (away from the surface),
        /// spraying mostly straight off rather than in a flat fountain. When <paramref name="shielded"/> they are a blue-white
        /// shower from a mech shield taking the hit; otherwise a small smoke puff follows where it landed.</summary>
        /// <returns>False only when the effects could not be built; true otherwise, including when the hit was too far
        /// away to show.</returns>
        public static bool Sparks(Vector3 pos, Vector3 normal, bool shielded, int count)
        {
            if (!EnsureBuilt()) return false;
            if (Far(pos)) return true;
            // A zero normal falls back to straight up.
            Vector3 dir = normal.sqrMagnitude > 1e-4f ? normal.normalized : Vector3.up;
            // Burst up to this many sparks pitched back along the normal away from the surface, with the
            // source lifted a hair off the wall so the spray reads as thrown back along the normal.
            Emit(shielded ? _shieldSparks : _sparks, pos + dir * 0.1f, Quaternion.LookRotation(dir),
                 Mathf.Max(2, count), 0.08f, 0.22f, 6f, 16f, 0.25f, 0.6f, 0.20f);
            // Plain hits add one smoke puff at the contact point; shield hits do not.
            if (!shielded) Emit(_lightSmoke, pos, Quaternion.LookRotation(dir), 1, 0.6f, 1.2f, 0.5f, 1.5f, 0.8f, 1.6f, 0.2f);
            return true;
        }

        // ==================================================================== echoes (clearly visible, still bounded)

        /// <summary>Low expanding ground-dust ring around an energy/artillery impact. Cheap enough to allow a handful per second.</summary>
        public static void DustRing(Vector3 pos, float radius)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // Radius clamped to 2–120. R = 20 gives min(80, 40) = 40 dust puffs on a 4 m ring 1 m
            // up, then three debris volleys of 12 at tilts up to 55 degrees.
            float R = Mathf.Clamp(radius, 2f, 120f);
            EmitFlat(_dust, pos + Vector3.up * 1f, Mathf.Min(80, 20 + Mathf.RoundToInt(R)), R * 0.25f, R * 0.5f, R * 0.9f, R * 1.6f, 2.5f, 4.5f, R * 0.2f);
            for (int k = 0; k < 3; k++)
                Emit(_debris, pos, Tilted(55f), Mathf.Min(30, 6 + Mathf.RoundToInt(R * 0.3f)), 0.3f, Mathf.Max(0.6f, R * 0.04f), R * 0.4f, R * 0.9f, 1.5f, 3.0f, R * 0.25f);
        }

        // ==================================================================== Falling terrain

        /// <summary>Small streams of dirt and dust falling off a sagging slope.</summary>
        public static void DirtFall(Vector3 pos, float spread)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            Quaternion down = Quaternion.Euler(90f, 0f, 0f);   // sprites sheet toward the ground
            // spread is the shape radius, so the streams start anywhere across it.
            Emit(_debris, pos, down, 3, 0.2f, 0.8f, 0.5f, 3f, 1.5f, 3.0f, spread);
            Emit(_dust, pos, down, 1, 2f, 4f, 0.5f, 2f, 2f, 3.5f, spread);
        }


        /// <summary>Low dark smoke that hangs low and wide at ground level.</summary>
        public static void BlackSmoke(Vector3 pos, float scale)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            // One puff 3–6 × scale across that lives 6–10 s.
            Emit(_smoke, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 3f * scale, 6f * scale, 2f, 5f, 6f, 10f, 1f * scale);
        }

        /// <summary>A single licking flame layer with occasional embers, for fire patches.</summary>
        public static void Flames(Vector3 pos, float scale)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            // At least one fire particle before quality; scale 0.3 rounds 0.9 up to 1.
            Emit(_fire, pos, up, Mathf.Max(1, Mathf.RoundToInt(3 * scale)), 0.9f * scale, 2.2f * scale, 1.5f, 4f, 0.5f, 1.1f, 1.2f * scale);
            // About half the calls add smoke 2 × scale above the flame, and about a fifth add four
            // embers.
            if (UnityEngine.Random.value < 0.5f) Emit(_smoke, pos + Vector3.up * 2f * scale, up, 1, 2.5f * scale, 5f * scale, 2f, 4f, 5f, 9f, 1.2f * scale);
            if (UnityEngine.Random.value < 0.2f) Emit(_sparks, pos, up, 4, 0.05f, 0.12f, 3f, 8f, 0.6f, 1.4f, 1.0f * scale);
        }

        /// <summary>A thin drifting smoke wake that clings where a vehicle passed (fades fast).</summary>
        public static void Contrail(Vector3 pos)
        {
            if (!EnsureBuilt()) return;
            // Goes straight to EmitRaw: no distance check and no quality scaling, so each call is
            // exactly one puff.
            EmitRaw(_lightSmoke, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 4f, 6f, 0f, 0.3f, 14f, 20f, 0.2f);
        }

        // ==================================================================== bodies of water

        /// <summary>A splash where something hit the surface, a small spout cone plus a mist puff.</summary>
        public static void WaterSplash(Vector3 surface, float size, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            if (Far(surface)) return;
            // Lava gets its own hotter splash instead of spray.
            if (kind == LiquidKind.Lava) { LavaSplash(surface, size); return; }
            float s = Mathf.Clamp(size, 0.2f, 6f);
            // Example size 4: 96 spout droplets, but speeds only double (square root of 4) to 8–20
            // m/s.
            float dropScale = Mathf.Sqrt(s);                     // height/speed grow slower than count/footprint
            // Tint first, because the shared spray and mist systems keep the colour of whichever
            // liquid last used them.
            TintWater(kind);
            Vector3 top = surface + Vector3.up * 0.15f;
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            // A wide 38° spout and a narrow 8° core; EmitCone puts the angle back to 25° after
            // each.
            EmitCone(_spray, 38f, top, up, Mathf.RoundToInt(24 * s), 0.35f * s, 0.9f * s,
                     4f * dropScale, 10f * dropScale, 0.8f, 1.7f, 1.4f * s);      // the spout
            EmitCone(_spray, 8f, top, up, Mathf.RoundToInt(8 * s), 0.5f * s, 1.2f * s,
                     8f * dropScale, 13f * dropScale, 1.2f, 2.2f, 0.6f * s);      // the upward core
            EmitFlat(_mist, top + Vector3.up * 0.4f, Mathf.RoundToInt(14 * s), 1.2f * s, 2.6f * s, 2.5f * s, 5f * s,
                     1.6f, 3.0f, 1.2f * s);                                       // the low hanging mist
        }

        /// <summary>Expanding ring of spray and mist around an impact on the surface, used for underwater bursts reaching the top.</summary>
        public static void WaterRing(Vector3 surface, float radius, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            if (Far(surface)) return;
            // Radius scaled by 0.12 for lava, so a 10 m ring becomes a 1.2 m lava splash.
            if (kind == LiquidKind.Lava) { LavaSplash(surface, radius * 0.12f); return; }
            float R = Mathf.Clamp(radius, 1f, 80f);
            TintWater(kind);
            Vector3 at = surface + Vector3.up * 0.3f;
            // R = 20 gives 40 mist puffs here and min(40, 26) = 26 spray drops below.
            EmitFlat(_mist, at, Mathf.Min(60, 10 + Mathf.RoundToInt(R * 1.5f)), R * 0.2f, R * 0.4f, R * 0.5f, R * 1.0f, 1.8f, 3.2f, R * 0.15f);
            EmitCone(_spray, 50f, at, Quaternion.Euler(-90, 0, 0), Mathf.Min(40, 6 + Mathf.RoundToInt(R)), 0.3f,
                     Mathf.Max(0.5f, R * 0.08f), 2f, 5f, 0.6f, 1.1f, R * 0.25f);
        }

        /// <summary>A vertical column of spray and mist rising from a point over water.</summary>
        public static void WaterColumn(Vector3 surface, float radius, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            if (Far(surface)) return;
            if (kind == LiquidKind.Lava) { LavaSplash(surface, radius * 0.35f); return; }
            float R = Mathf.Clamp(radius, 1f, 60f);
            // Launch speed grows 1.8 m/s per metre of radius from 8 and caps at 32; R = 10 gives
            // 26.
            float speed = Mathf.Min(8f + R * 1.8f, 32f);
            // Apex height v² / (2g) for a drop thrown straight up with the spray system's 1.1
            // gravity modifier under standard gravity (2 × 1.1 × 9.81 ≈ 21.6). Speed 26 gives
            // about 31 m; from R ≈ 13.3 the speed caps and top is about 47 m.
            float top = speed * speed / 21.6f;
            TintWater(kind);
            Vector3 base0 = surface + Vector3.up * 0.3f;
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            // The near-vertical 7° core carries full speed and lives 0.12–0.2 × speed seconds: for
            // speed 26, 3.1–5.2 s against about 2.4 s to reach the top, so drops rise and fall
            // back.
            EmitCone(_spray, 7f, base0, up, Mathf.Min(80, 16 + Mathf.RoundToInt(R * 3f)), R * 0.25f,
                     Mathf.Min(12f, R * 0.6f), speed * 0.55f, speed, speed * 0.12f, speed * 0.2f, R * 0.25f);     // the rising core
            EmitCone(_spray, 40f, base0, up, Mathf.Min(60, 12 + Mathf.RoundToInt(R * 2f)), R * 0.15f,
                     Mathf.Min(8f, R * 0.4f), speed * 0.3f, speed * 0.6f, speed * 0.08f, speed * 0.13f, R * 0.4f);   // thinner trailing strands
            EmitFlat(_mist, base0 + Vector3.up * 0.5f, Mathf.Min(60, 14 + Mathf.RoundToInt(R * 2f)), R * 0.35f,
                     R * 0.7f, R * 0.9f, R * 1.8f, 2.0f, 3.6f, R * 0.3f);                                            // mist around the base
            // Mist appears after speed × 0.05 s (1.3 s for speed 26), at 30–90% of top, for 1.6 s.
            AddJob(speed * 0.05f, 1.6f, 0.12f, k =>
            {
                // Retint at each step: another liquid may have recoloured the shared systems since
                // the column began.
                TintWater(kind);
                Vector3 at = base0 + Vector3.up * (top * (0.3f + 0.6f * UnityEngine.Random.value));
                Emit(_mist, at, Quaternion.Euler(90f, 0f, 0f), 1, R * 0.5f, R * 1.0f, 0.2f, 1.0f, 2.5f, 4.5f, R * 0.4f);
            });
        }

        /// <summary>Droplets hitting the side of a waterfall.</summary>
        public static void WaterCascade(Vector3 pos, float spread, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            if (Far(pos)) return;
            Quaternion down = Quaternion.Euler(90f, 0f, 0f);
            // Lava drips become three falling sparks instead of spray.
            if (kind == LiquidKind.Lava) { Emit(_sparks, pos, down, 3, 0.2f, 0.5f, 0.5f, 2f, 0.8f, 1.6f, spread); return; }
            TintWater(kind);
            Emit(_spray, pos, down, 3, 0.25f, 0.7f, 0.3f, 2f, 0.6f, 1.3f, spread);
            // About a third of the calls add a mist puff.
            if (UnityEngine.Random.value < 0.35f) Emit(_mist, pos, down, 1, 0.8f, 1.8f, 0.2f, 0.8f, 1.0f, 2.0f, spread);
        }

        /// <summary>A small spout of spray from a propulsion wake at the surface.</summary>
        public static void WaterWake(Vector3 surface, float scale, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            // Lava gets no wake at all.
            if (Far(surface) || kind == LiquidKind.Lava) return;
            float s = Mathf.Clamp(scale, 0.2f, 3f);
            TintWater(kind);
            Vector3 at = surface + Vector3.up * 0.2f;
            EmitCone(_spray, 45f, at, Quaternion.Euler(-90, 0, 0), Mathf.RoundToInt(5 * s), 0.3f * s, 0.8f * s, 2f, 4.5f, 0.5f, 0.9f, 0.8f * s);
            EmitFlat(_mist, at, Mathf.RoundToInt(3 * s), 0.8f * s, 1.6f * s, 1f, 2.5f, 1.2f, 2.2f, 0.8f * s);
        }

        /// <summary>Steam where lava meets water, or spray curling off fast water.</summary>
        public static void Steam(Vector3 surface, float scale, LiquidKind kind)
        {
            if (!EnsureBuilt()) return;
            if (Far(surface)) return;
            float s = Mathf.Clamp(scale, 0.2f, 5f);
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            // Over lava: one smoke puff and one low flame, no water tint.
            if (kind == LiquidKind.Lava)
            {
                Emit(_smoke, surface + Vector3.up * 1.0f, up, 1, 2.0f * s, 4.0f * s, 1f, 3f, 4f, 7f, 1.0f * s);
                Emit(_fire, surface + Vector3.up * 0.4f, up, 1, 0.8f * s, 1.6f * s, 0.5f, 2f, 0.3f, 0.6f, 1.0f * s);
                return;
            }
            TintWater(kind);
            EmitCone(_mist, 20f, surface + Vector3.up * 0.6f, up, 2, 2.2f * s, 4.5f * s, 1.5f * s, 4f * s, 2.5f, 5f, 1.2f * s);
            EmitCone(_spray, 30f, surface + Vector3.up * 0.1f, up, Mathf.RoundToInt(4 * s), 0.2f * s, 0.6f * s,
                     3f, 8f, 0.5f, 1.2f, 1.0f * s);
        }

        /// <summary>Bigger, hotter bloom where something impacted molten lava.</summary>
        private static void LavaSplash(Vector3 surface, float size)
        {
            // No build or distance check here; each caller has done both before handing off.
            // Counts grow with s, spark speeds with its square root.
            float s = Mathf.Clamp(size, 0.2f, 6f);
            Quaternion up = Quaternion.Euler(-90, 0, 0);
            Emit(_sparks, surface, up, Mathf.RoundToInt(18 * s), 0.25f * s, 0.6f * s, 3f * Mathf.Sqrt(s), 8f * Mathf.Sqrt(s), 0.8f, 1.6f, 1.0f * s);
            Emit(_fire, surface + Vector3.up * 0.5f, up, Mathf.RoundToInt(4 * s), 0.8f * s, 1.6f * s, 0.5f, 2f, 0.4f, 0.8f, 1.0f * s);
            Emit(_smoke, surface + Vector3.up * 1.0f, up, 1, 2.0f * s, 4.0f * s, 1f, 3f, 4f, 7f, 1.0f * s);
        }

        /// <summary>Fluid lab: recolour the water sprites for this surface's liquid.</summary>
        private static void TintWater(LiquidKind kind)
        {
            // Only Acid takes the green pairs; every other kind gets the water pairs.
            bool acid = kind == LiquidKind.Acid;
            SetColors(_spray, acid ? AcidSpray0 : Spray0, acid ? AcidSpray1 : Spray1);
            SetColors(_mist, acid ? AcidMist0 : Mist0, acid ? AcidMist1 : Mist1);
        }

        /// <summary>Recolour a one-shot system, recording the base so the fog-fade can blend back toward it.</summary>
        private static void SetColors(ParticleSystem ps, Color a, Color b)
        {
            if (ps == null) return;
            try {
                var main = ps.main; main.startColor = new ParticleSystem.MinMaxGradient(a, b);
                // Recording the pair makes EmitRaw's haze fade blend from this tint and return to
                // it afterwards.
                _baseCol[ps.GetInstanceID()] = new[] { a, b };
            } catch { }
        }

        /// <summary>Emit with the local emitter angled to <paramref name="angle"/>.</summary>
        private static void EmitCone(ParticleSystem ps, float angle, Vector3 pos, Quaternion rot, int count,
                                     float sizeMin, float sizeMax, float speedMin, float speedMax,
                                     float lifeMin, float lifeMax, float shapeRadius)
        {
            if (ps == null) return;
            try
            {
                // The shape module belongs to the shared system, so the angle holds only for this
                // burst and is put back to 25° for the next emitter.
                var sh = ps.shape; sh.angle = angle;
                Emit(ps, pos, rot, count, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, shapeRadius);
                sh.angle = 25f;
            }
            catch { }
        }

        // ==================================================================== energy shield ripples

        /// <summary>
        /// Expanding ripple over a shield's surface near <paramref name="hitPoint"/>: a water-droplet
        /// pattern on a sphere cap squashed onto an ellipsoid of per-axis <paramref name="radii"/>
        /// centred at <paramref name="centre"/> so it rides the same inflated sphere the shield uses,
        /// spreading <paramref name="strength"/>-scaled.
        /// </summary>
        public static void ShieldRipple(Vector3 centre, Vector3 radii, Vector3 hitPoint, float strength, Color color)
        {
            if (!EnsureBuilt()) return;
            if (Far(hitPoint)) return;

            // Dividing by the radii maps the hit onto the unit sphere the cap mesh is built on;
            // the Frame's scale maps it back onto the ellipsoid.
            Vector3 dir = new Vector3(
                (hitPoint.x - centre.x) / radii.x,
                (hitPoint.y - centre.y) / radii.y,
                (hitPoint.z - centre.z) / radii.z);
            // A hit at the centre has no direction, so up is used.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.up;
            dir = dir.normalized;

            Ripple r = GetRipple();
            if (r == null) return;
            r.Frame.transform.position   = centre;
            r.Frame.transform.rotation   = Quaternion.identity;
            r.Frame.transform.localScale = radii;
            // Points the cap's +Z (where ring 0 sits) at the hit; near-vertical hits swap the up
            // hint to forward so LookRotation is not given parallel vectors.
            r.Cap.transform.localRotation = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.forward);

            // Example strength 0.5: Life 0.775 s and MaxAngle 44.5°. Above 1, Life, MaxAngle and
            // the colour weight all stay at their full values and only the spark count grows, up
            // to 21.
            strength    = Mathf.Clamp(strength, 0.15f, 1.5f);   // headroom up to two full rings per layer
            r.Age       = 0f;
            r.Life      = Mathf.Lerp(0.45f, 1.1f, Mathf.Clamp01(strength));
            r.MaxAngle  = Mathf.Lerp(14f, CapMaxAngleDeg, Mathf.Clamp01(strength)) * Mathf.Deg2Rad;   // softer hits stay near-spot; big ones reach the plane
            r.Strength  = strength;
            r.Col       = color;
            r.Active    = true;
            r.Frame.SetActive(true);
            // Painting now keeps a reused mesh from showing its previous ripple's colours on the
            // first frame.
            UpdateRippleColors(r);

            // One small spray at the impact, thrown along the outward normal.
            Vector3 sp = centre + new Vector3(dir.x * radii.x, dir.y * radii.y, dir.z * radii.z);
            // Sparks fly along the radial direction from the centre through that point.
            Vector3 nrm = (sp - centre).normalized;
            Emit(_shieldSparks, sp, Quaternion.LookRotation(nrm), Mathf.RoundToInt(6f + 10f * strength),
                 0.08f, 0.25f, 5f, 14f, 0.2f, 0.5f, 0.3f);
        }

        /// <summary>A few stacked ripples from random points across the surface: shield-break beat.</summary>
        public static void ShieldBreak(Vector3 centre, Vector3 radii, Color color)
        {
            // Six ripples at strength 1.4 in one call, so a break can take up to six pool slots at
            // once.
            for (int i = 0; i < 6; i++)
            {
                // Points low on the shield are mirrored upward, keeping the hits off the bottom.
                Vector3 u = UnityEngine.Random.onUnitSphere; if (u.y < -0.3f) u.y = -u.y;
                // No build or distance check here; each ShieldRipple call does both for its own
                // point.
                Vector3 p = centre + new Vector3(u.x * radii.x, u.y * radii.y, u.z * radii.z);
                ShieldRipple(centre, radii, p, 1.4f, color);
            }
        }

        /// <summary>
        /// Reuse an inactive ripple first; at the cap, take over the one furthest through its life;
        /// otherwise build a new one. A taken-over ripple restarts at the new hit.
        /// </summary>
        private static Ripple GetRipple()
        {
            for (int i = 0; i < _ripples.Count; i++) if (!_ripples[i].Active) return _ripples[i];
            if (_ripples.Count >= MaxShieldRipples)
            {
                if (_ripples.Count == 0) return null;
                // Reuse the oldest still-animating ripple rather than skipping the hit entirely.
                Ripple oldest = _ripples[0];
                // Compared by Age / Life, so a long ripple early in its life is kept over a short
                // one near its end.
                for (int i = 1; i < _ripples.Count; i++)
                    if (_ripples[i].Age / _ripples[i].Life > oldest.Age / oldest.Life) oldest = _ripples[i];
                return oldest;
            }

            var r = new Ripple();
            r.Frame = new GameObject("ShieldRippleFrame");
            // Survives scene loads like the particle root.
            UnityEngine.Object.DontDestroyOnLoad(r.Frame);
            r.Cap = new GameObject("ShieldRipple");
            r.Cap.transform.SetParent(r.Frame.transform, false);
            r.Mesh   = BuildCapMesh();
            // Colour buffer sized to the shared vertex count and filled by UpdateRippleColors.
            r.Colors = new Color[_capDirs.Length];
            var mf   = r.Cap.AddComponent<MeshFilter>();   mf.sharedMesh = r.Mesh;
            var mr   = r.Cap.AddComponent<MeshRenderer>(); mr.sharedMaterial = _rippleMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows    = false;
            // Starts hidden; ShieldRipple activates it.
            r.Frame.SetActive(false);
            _ripples.Add(r);
            return r;
        }

        private static void TickRipples(float dt)
        {
            for (int i = 0; i < _ripples.Count; i++)
            {
                Ripple r = _ripples[i];
                if (!r.Active) continue;
                r.Age += dt;
                // A destroyed Frame also ends the ripple, so it is not repainted.
                if (r.Age >= r.Life || r.Frame == null)
                {
                    r.Active = false;
                    if (r.Frame != null) r.Frame.SetActive(false);
                    continue;
                }
                UpdateRippleColors(r);
            }
        }

        /// <summary>
        /// Paints the cap: bright ring against the age-expanding angle <c>B = MaxAngle * (1-(1-t)^2)</c>
        /// (ease-out) over a slow azimuthal ripple, fading out with age.
        /// </summary>
        private static void UpdateRippleColors(Ripple r)
        {
            // t runs from 0 to 1 over the ripple's life.
            float t = r.Age / r.Life;
            // Example MaxAngle 0.777 rad (44.5°) at t = 0.5: B = 0.777 × 0.75 ≈ 0.58 rad.
            float B = r.MaxAngle * (1f - (1f - t) * (1f - t));
            // Trough lags the crest.
            float T = B * 0.55f, curlW = r.MaxAngle * 0.12f + 0.02f;
            // fadeOut is 0.25 at t = 0.5; extras falls from 1 to 0 over the first 0.12 s and
            // drives the impact flash.
            float fadeOut = (1f - t) * (1f - t);
            float extras = Mathf.Clamp01(1f - r.Age / 0.12f);
            float now = Time.time;
            for (int i = 0; i < r.Colors.Length; i++)
            {
                float ang = _capAngle[i];
                // Vertices beyond 1.1 × MaxAngle are fully transparent, so a weak hit shows only
                // the cap near the spot.
                if (ang > r.MaxAngle * 1.1f) { r.Colors[i] = new Color(0, 0, 0, 0); continue; }
                // Crest plus a trailing trough: the wave has shape, not just an edge.
                float x = (ang - B) / curlW, y = (ang - T) / (curlW * 0.8f);
                // A Gaussian crest of width curlW at B plus a half-height trough at T; with curlW
                // 0.113 rad, a vertex 0.113 rad from B gets e^-1 ≈ 0.37 from the crest.
                float shape = Mathf.Exp(-x * x) + 0.5f * Mathf.Exp(-y * y);
                // Azimuth lobes and a slow shimmer so the ring breathes as it passes.
                float lobes = 0.65f + 0.35f * Mathf.Abs(Mathf.Cos(_capPhi[i] * 6f + ang * 30f) * Mathf.Cos(ang * 45f - now * 4f));
                // A faint interior glow behind the crest, fading out from the centre.
                float interior = ang < B ? 0.12f * (1f - ang / Mathf.Max(1e-3f, B)) : 0f;
                // A brief bright flash at the impact point in the first instant.
                float front = extras * Mathf.Exp(-(ang * ang) / (0.02f + r.MaxAngle * 0.03f));
                // Alpha is the wave times fade and strength (capped at 1), scaled by 0.8, plus the
                // flash, clamped to 0–1.
                float w = Mathf.Clamp01((shape * lobes + interior) * fadeOut * Mathf.Min(1f, r.Strength) * 0.80f + front);
                // The flash also whitens the colour, up to 80% near the hit.
                Color c   = Color.Lerp(r.Col, Color.white, front * 0.8f);
                r.Colors[i] = new Color(c.r, c.g, c.b, w);
            }
            // The whole buffer goes back to the mesh each paint; alpha alone carries the
            // visibility.
            r.Mesh.colors = r.Colors;
        }

        /// <summary>
        /// Shared UV-sphere cap (12x28), region ang in [0, 75 deg] from +Z. Directions, angles and azimuths
        /// are computed once and shared; each ripple gets its own mesh so colours can differ per ripple.
        /// </summary>
        private static Mesh BuildCapMesh()
        {
            int n = (CapRings + 1) * CapSegs;
            // The shared tables are built on the first call and reused by every later mesh.
            if (_capDirs == null)
            {
                _capDirs = new Vector3[n]; _capAngle = new float[n]; _capPhi = new float[n];
                float maxAng = CapMaxAngleDeg * Mathf.Deg2Rad;
                for (int ring = 0; ring <= CapRings; ring++)
                {
                    // Rings are evenly spaced by angle from 0 to 75°; at ring 0 the angle is 0, so
                    // its 28 vertices coincide at the pole.
                    float ang = maxAng * ring / CapRings;
                    for (int s = 0; s < CapSegs; s++)
                    {
                        float phi = (s / (float)CapSegs) * Mathf.PI * 2f;
                        int i = ring * CapSegs + s;
                        // Unit direction at angle ang from +Z with azimuth phi around it.
                        _capDirs[i]  = new Vector3(Mathf.Sin(ang) * Mathf.Cos(phi), Mathf.Sin(ang) * Mathf.Sin(phi), Mathf.Cos(ang));
                        _capAngle[i] = ang;
                        _capPhi[i]   = phi;
                    }
                }
            }
            var tris = new List<int>();
            for (int ring = 0; ring < CapRings; ring++)
                for (int s = 0; s < CapSegs; s++)
                {
                    // One quad between rings: a and b on the inner ring, c and d beneath them on
                    // the next; the modulo wraps the last segment to segment 0. 12 × 28 quads give
                    // 672 triangles.
                    int a = ring * CapSegs + s, b = ring * CapSegs + (s + 1) % CapSegs, c = a + CapSegs, d = b + CapSegs;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh();
            mesh.name = "ShieldRippleCap";
            mesh.vertices = _capDirs;                  // unit sphere, scaled by the frame to the shield's radii
            mesh.colors   = new Color[n];              // overwritten per tick by UpdateRippleColors
            mesh.triangles = tris.ToArray();
            // Bounds of the unit cap; the Frame's scale carries them to the shield size.
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        // ==================================================================== EMP blackout

        private class EmpLight { public Light L; public float Intensity; public bool Enabled; public float Seed; }
        /// <summary>
        /// Lights dimmed by the current pulse, each with the intensity and enabled state it had
        /// when the pulse began.
        /// </summary>
        private static readonly List<EmpLight> _emp = new List<EmpLight>();
        /// <summary>
        /// _empTimer counts down the pulse's remaining seconds; _empAge counts up from its start
        /// and drives the flicker.
        /// </summary>
        private static float _empTimer, _empAge;

        // ==================================================================== jobs
        private class Job
        {
            public float Delay;          // seconds until first step
            /// <summary>
            /// Seconds of stepping after the delay; each step gets Age / Duration.
            /// </summary>
            public float Duration;
            public float Interval;       // time between steps
            /// <summary>
            /// Timer counts down to the next step; Age counts time spent stepping.
            /// </summary>
            public float Timer, Age;
            public Action<float> Step;   // arg = normalised age 0..1
        }
        /// <summary>
        /// Capped at 60 by AddJob.
        /// </summary>
        private static readonly List<Job> _jobs = new List<Job>();

        /// <summary>
        /// The interval shrinks with quality and never falls below 0.02 s. Example 0.12 s: Q 1.5
        /// gives 0.08 s; Q 0.25 is floored at 0.5 and gives 0.24 s. Duration is at least 0.01 s.
        /// </summary>
        private static void AddJob(float delay, float duration, float interval, Action<float> step)
        {
            var j = new Job { Delay = delay, Duration = Mathf.Max(0.01f, duration),
                              Interval = Mathf.Max(0.02f, interval / Mathf.Max(0.5f, Q)), Timer = 0f, Step = step };
            _jobs.Add(j);
            // Removing index 0 drops the oldest queued job, whatever its state.
            if (_jobs.Count > 60) _jobs.RemoveAt(0);
        }

        /// <summary>
        /// Walked backward so RemoveAt(i) does not skip the job after the one removed.
        /// </summary>
        private static void TickJobs(float dt)
        {
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                var j = _jobs[i];
                // The tick that spends the last of the delay does not step; stepping begins next
                // tick, or at once when the delay was 0.
                if (j.Delay > 0f) { j.Delay -= dt; continue; }
                j.Age += dt; j.Timer -= dt;
                if (j.Timer <= 0f)
                {
                    // Adding the interval instead of resetting keeps the average rate when frames
                    // run longer than the interval, while at most one step runs per tick.
                    j.Timer += j.Interval;
                    // A step that throws removes its own job; the others keep running.
                    try { j.Step(Mathf.Clamp01(j.Age / j.Duration)); } catch { _jobs.RemoveAt(i); continue; }
                }
                // Removed once Age reaches Duration, after that tick's step if one was due; the
                // clamp keeps k at 1 or below.
                if (j.Age >= j.Duration) _jobs.RemoveAt(i);
            }
        }

        // Emitting an effect too far from the player's head to be seen is pure cost: particles
        // simulate for nothing and the draw is thrown away. Skip those here.
        private static bool Far(Vector3 p)
        {
            // Squared comparison avoids a square root: 900 m becomes 810000.
            return _haveHead && (p - _head).sqrMagnitude > MaxEffectDistance * MaxEffectDistance; }

        /// <summary>
        /// Pitch -90 ± maxTilt with random yaw: the forward axis leans up to maxTilt degrees off
        /// straight up in a random compass direction.
        /// </summary>
        private static Quaternion Tilted(float maxTilt)
            => Quaternion.Euler(-90f + UnityEngine.Random.Range(-maxTilt, maxTilt), UnityEngine.Random.Range(0f, 360f), 0f);

        /// <summary>Emit with quality scaling applied to the count.</summary>
        private static void Emit(ParticleSystem ps, Vector3 pos, Quaternion rot, int count,
                                 float sizeMin, float sizeMax, float speedMin, float speedMax,
                                 float lifeMin, float lifeMax, float shapeRadius)
        {
            // Fractional counts are rounded by chance so the average matches count × Q. Example
            // count 5, Q 0.7: n = 3.5 gives 3, or 4 half the time.
            float n = count * Q;
            int whole = Mathf.FloorToInt(n);
            if (UnityEngine.Random.value < (n - whole)) whole++;
            // A positive count never drops to zero: count 1 at Q 0.25 still emits one.
            if (count > 0 && whole == 0) whole = 1;
            EmitRaw(ps, pos, rot, whole, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, shapeRadius);
        }

        /// <summary>
        /// Emit across a ring on the ground rather than symmetrically around a point: the sprites that
        /// actually show are the ones floating through the middle of the sphere, so a spherical burst
        /// wastes most of a big count on invisible corner particles.
        /// </summary>
        private static void EmitFlat(ParticleSystem ps, Vector3 pos, int count,
                                     float sizeMin, float sizeMax, float speedMin, float speedMax,
                                     float lifeMin, float lifeMax, float ringRadius)
            => EmitFlat(ps, pos, count, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, ringRadius, Quaternion.Euler(90, 0, 0));

        /// <summary>
        /// Switches the shared shape to a circle for this burst only and back to a cone; every
        /// system passed here is built as a cone.
        /// </summary>
        private static void EmitFlat(ParticleSystem ps, Vector3 pos, int count, float sizeMin, float sizeMax,
                                     float speedMin, float speedMax, float lifeMin, float lifeMax,
                                     float ringRadius, Quaternion planeRot)
        {
            if (ps == null) return;
            try
            {
                var sh = ps.shape;
                sh.shapeType = ParticleSystemShapeType.Circle;
                Emit(ps, pos, planeRot, count, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, ringRadius);
                sh.shapeType = ParticleSystemShapeType.Cone;
            }
            catch { }
        }

        private static void EmitRaw(ParticleSystem ps, Vector3 pos, Quaternion rot, int n,
                                    float sizeMin, float sizeMax, float speedMin, float speedMax,
                                    float lifeMin, float lifeMax, float shapeRadius)
        {
            // Nothing to do for a missing system or a zero count.
            if (ps == null || n <= 0) return;
            try
            {
                var main = ps.main;
                // Max collapses an upside-down range to its minimum instead of passing it through.
                main.startSize     = new ParticleSystem.MinMaxCurve(sizeMin, Mathf.Max(sizeMin, sizeMax));
                main.startSpeed    = new ParticleSystem.MinMaxCurve(speedMin, Mathf.Max(speedMin, speedMax));
                main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, Mathf.Max(lifeMin, lifeMax));
                var sh = ps.shape; sh.radius = Mathf.Max(0.01f, shapeRadius);
                // Moving the shared transform leaves earlier particles where they were, because
                // Make puts every system in world simulation space.
                var t = ps.transform; t.position = pos; t.rotation = rot;
                // Atmospheric fade: blend toward the haze by distance from the player's head, then emit on that tint.
                Color[] ba = null; float fade = 0f;
                // Every system built by Make has a recorded colour pair, looked up by instance ID.
                if (FogFade.Enabled && _baseCol.TryGetValue(ps.GetInstanceID(), out ba))
                {
                    // Distance comes from a freshly queried head; no head means no fade.
                    if (ExplosionVFX.TryGetPlayerHead(out Vector3 head)) fade = FogFade.Amount(Vector3.Distance(head, pos));
                    if (fade > 0.02f)
                    {
                        Color h = FogFade.HazeColor();
                        // Only RGB moves toward the haze; each end keeps its base alpha.
                        Color col0 = Color.Lerp(ba[0], new Color(h.r, h.g, h.b, ba[0].a), fade);
                        Color col1 = Color.Lerp(ba[1], new Color(h.r, h.g, h.b, ba[1].a), fade);
                        main.startColor = new ParticleSystem.MinMaxGradient(col0, col1);
                    }
                }
                ps.Emit(n);
                // Put back right after emitting so the next burst fades from the base colours, not
                // from this tinted pair.
                if (fade > 0.02f && ba != null) main.startColor = new ParticleSystem.MinMaxGradient(ba[0], ba[1]); // restore base
            }
            catch { }
        }

        private static void ClearPs(ParticleSystem ps)
        {
            if (ps == null) return;
            try { ps.Clear(); } catch { }
        }

        /// <summary>
        /// Lets the build happen at a chosen moment instead of on the first effect.
        /// </summary>
        public static void Prewarm() => EnsureBuilt();

        private static bool EnsureBuilt()
        {
            if (_built) return true;
            if (_failed) return false;
            try
            {
                // Persistent root so the systems and their live particles outlast a scene load.
                _root = new GameObject("TripodBattleFX");
                UnityEngine.Object.DontDestroyOnLoad(_root);

                // Procedural textures: a soft round puff, a lumpier pillow, a jagged chunk and a
                // small plain dot (lumpiness 0).
                Texture2D soft    = SoftTex(64, 0.20f, 3);
                Texture2D pillow  = SoftTex(64, 0.60f, 17);
                Texture2D chunk   = ChunkTex(32, 7);
                Texture2D dot     = SoftTex(16, 0f, 1);

                // White flash: starts hard white, blooms over a short window, fades quick.
                _flash = Make("Flash", soft, 3009, ParticleSystemShapeType.Sphere,
                              new Color(1.00f, 0.97f, 0.85f), new Color(1.00f, 0.90f, 0.65f),
                              0f, 40, Curve(0f, 0.6f, 0.2f, 1.0f, 1f, 0f));

                // Fire: a ball that swells early and collapses.
                _fire = Make("Fire", pillow, 3008, ParticleSystemShapeType.Sphere,
                             new Color(1.0f, 0.82f, 0.38f), new Color(1.0f, 0.38f, 0.06f),
                             -0.12f, 900, Curve(0f, 0.35f, 0.30f, 1.0f, 1f, 0f));

                // Black smoke: dark and blocky-ish, drifts up and washes out.
                _smoke = Make("Smoke", pillow, 3006, ParticleSystemShapeType.Cone,
                              new Color(0.05f, 0.045f, 0.04f), new Color(0.14f, 0.13f, 0.12f),
                              -0.02f, 900, Curve(0f, 0.35f, 0.6f, 1.25f, 1f, 0f));

                // Light smoke on the mushroom cap: darker centre, pale edges.
                _lightSmoke = Make("LightSmoke", pillow, 3006, ParticleSystemShapeType.Cone,
                                   new Color(0.45f, 0.45f, 0.44f), new Color(0.70f, 0.70f, 0.68f),
                                   -0.01f, 1200, Curve(0f, 0.40f, 0.5f, 1.2f, 1f, 0f));

                // Dark lumpy debris clods that arc up and fall under gravity.
                _debris = Make("Debris", chunk, 3007, ParticleSystemShapeType.Cone,
                               new Color(0.07f, 0.06f, 0.05f), new Color(0.20f, 0.16f, 0.12f),
                               1.0f, 700, Curve(0f, 1f, 0.9f, 1f, 1f, 0f));

                // Lingering dust: brown, soft, slow, hangs a while.
                _dust = Make("Dust", pillow, 3006, ParticleSystemShapeType.Cone,
                             new Color(0.28f, 0.23f, 0.18f), new Color(0.42f, 0.36f, 0.29f),
                             -0.01f, 900, Curve(0f, 0.4f, 0.4f, 1.15f, 1f, 0f));

                // Orange sparks: small, bright, fall to ground.
                _sparks = Make("Sparks", dot, 3009, ParticleSystemShapeType.Cone,
                               new Color(1.0f, 0.55f, 0.12f), new Color(1.0f, 0.90f, 0.50f),
                               0.6f, 900, Curve(0f, 1f, 0.7f, 0.8f, 1f, 0f));

                // Blue-white copy of the spark system with half its gravity, used for shield and
                // lightning hits.
                _shieldSparks = Make("ShieldSparks", dot, 3009, ParticleSystemShapeType.Cone,
                                     new Color(0.45f, 0.9f, 1.0f), new Color(0.9f, 1.0f, 1.0f),
                                     0.3f, 900, Curve(0f, 1f, 0.7f, 0.8f, 1f, 0f));

                // Decoy flares: bright, drift back, then sink away.
                _flare = Make("Flares", soft, 3009, ParticleSystemShapeType.Cone,
                              new Color(1.0f, 0.85f, 0.60f), new Color(1.0f, 0.60f, 0.25f),
                              0.25f, 120, Curve(0f, 1f, 0.8f, 0.9f, 1f, 0f));

                // Dark storm cloud: huge, hangs high, very slow-fading dark grey-black puffs.
                _cloud = Make("StormCloud", pillow, 3005, ParticleSystemShapeType.Cone,
                              new Color(0.035f, 0.035f, 0.04f), new Color(0.08f, 0.08f, 0.09f),
                              0f, 400, Curve(0f, 0.30f, 0.3f, 1.0f, 1f, 0f));

                // Glow for strikes and bursts: a bright core that fades out quickly.
                _glow = Make("Glow", soft, 3008, ParticleSystemShapeType.Sphere,
                             new Color(0.70f, 0.85f, 1.0f), new Color(1.0f, 1.0f, 1.0f),
                             0f, 40, Curve(0f, 1f, 0.3f, 0.8f, 1f, 0f));

                // ---- Water: near-white, faintly blue, with a transparent edge, so splashes read as water
                // rather than grey smoke.
                Texture2D sheet = SoftTex(32, 0.45f, 23);
                // Spray falls with gravity 1.1, which WaterColumn's apex height depends on; its
                // size curve ends at 0.6 instead of 0.
                _spray = Make("Spray", sheet, 3007, ParticleSystemShapeType.Cone,
                              Spray0, Spray1, 1.1f, 1600, Curve(0f, 0.55f, 0.35f, 1.0f, 1f, 0.6f));
                _mist  = Make("Mist",  pillow, 3006, ParticleSystemShapeType.Cone,
                              Mist0, Mist1, -0.02f, 1000, Curve(0f, 0.4f, 0.5f, 1.15f, 1f, 0f));

                // Overlay the hand-drawn smoke and fire sprite sheets onto the matching systems. They are
                // flipbooks of separate clouds, not one image, so the whole atlas goes on the material.
                try
                {
                    // Both sheets must load for either to be used; the scorch sheet is handled on
                    // its own below.
                    Texture2D smokeSheet = AssetLoader.LoadTextureAnywhere("fx_smoke.png");
                    Texture2D fireSheet  = AssetLoader.LoadTextureAnywhere("fx_fire.png");
                    if (smokeSheet != null && fireSheet != null)
                    {
                        // Each system fades in over its own fraction of life, from 5% for dust to
                        // 10% for cloud.
                        UseTex(_smoke, smokeSheet, 0.06f);
                        UseTex(_lightSmoke, smokeSheet, 0.08f);
                        UseTex(_dust, smokeSheet, 0.05f);
                        UseTex(_cloud, smokeSheet, 0.10f);
                        UseTex(_mist, smokeSheet, 0.06f);

                        // Fire gets the sheet without UseTex's alpha fade; the gradient below sets
                        // its colour and alpha.
                        UseTex(_fire, fireSheet, 0f);
                        // The sheet carries its own colour, so the gradient is neutral: white core, mid fade, dark
                        // tips.
                        SetColors(_fire, new Color(1.0f, 0.97f, 0.92f), new Color(1.0f, 0.88f, 0.75f));
                        // Alpha stays full until 55% of life and then falls to 0, while the colour
                        // darkens toward the end.
                        var cu = _fire.colorOverLifetime;
                        cu.enabled = true;
                        var grad = new Gradient();
                        grad.SetKeys(new[]
                        {
                            new GradientColorKey(new Color(1.0f, 1.0f, 1.0f), 0f),
                            new GradientColorKey(new Color(1.0f, 0.75f, 0.50f), 0.35f),   // still bright in the middle
                            new GradientColorKey(new Color(0.60f, 0.30f, 0.20f), 0.70f),  // only goes dark near the end
                            new GradientColorKey(new Color(0.15f, 0.12f, 0.11f), 1f),
                        }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
                        cu.color = new ParticleSystem.MinMaxGradient(grad);

                        // Realistic now reports true and Explosion switches to fewer, larger fire
                        // particles.
                        _sheets = true;
                    }

                    // Flat scorch patch left where something hit the ground. Lies flat on the ground plane and
                    // fades out slowly; per-particle start rotation varies its orientation.
                    Texture2D scorchSheet = AssetLoader.LoadTextureAnywhere("fx_scorch.png");
                    if (scorchSheet != null)
                    {
                        // Queue 2990 is drawn before every other effect system (3005–3010), so
                        // smoke and fire render over the scorch.
                        _scorch = Make("Scorch", scorchSheet, 2990, ParticleSystemShapeType.Sphere,
                                       new Color(0.9f, 0.9f, 0.9f), new Color(1.0f, 1.0f, 1.0f),
                                       0f, 120, Curve(0f, 1f, 0.5f, 1f, 1f, 1f));
                        var scr = _scorch.GetComponent<ParticleSystemRenderer>();
                        // Horizontal billboards lie flat on the ground instead of facing the
                        // camera.
                        if (scr != null) scr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                        // 0 to 6.283 radians is a full turn.
                        var scm = _scorch.main; scm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
                        // Fade in quickly, hold until 85%, then fade out (slow dissolve at end)
                        FadeOverLife(_scorch, 0.02f, 0.85f);
                    }
                }
                catch (Exception fe) { MelonLogger.Warning("[BattleFX] Flipbooks not used: " + fe.Message); }

                // Shared ripple material, created here (inside EnsureBuilt's try) so a failure
                // is caught rather than leaking into ShieldRipple().
                _rippleMat = AssetLoader.CreateSafeMaterial(null, Color.white, "ShieldRipple_Mat");
                // 3010 is the highest queue here, so ripples are drawn after every particle
                // system.
                if (_rippleMat != null) { _rippleMat.renderQueue = 3010; _rippleMat.hideFlags = HideFlags.HideAndDontSave; }

                _built = true;
                MelonLogger.Msg("[BattleFX] Battle effects ready.");
                return true;
            }
            catch (Exception e)
            {
                // Latching the failure stops a rebuild attempt on every later call.
                _failed = true;
                MelonLogger.Error("[BattleFX] Setup failed, new battle effects are off: " + e);
                return false;
            }
        }

        /// <summary>
        /// Replace the generated soft blob with the loaded sprite sheet, randomise the rotation of each puff and,
        /// for everything but the fire, fade the particle in and out over its life. Each caller says how long the
        /// fade-in takes.
        /// </summary>
        private static void UseTex(ParticleSystem ps, Texture2D tex, float fadeIn)
        {
            if (ps == null) return;
            // Clamp stops bilinear filtering from sampling across the opposite edge of the sheet.
            tex.wrapMode = TextureWrapMode.Clamp;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // The texture goes onto the system's shared material; with no renderer or material the
            // system keeps its generated texture.
            if (r != null && r.sharedMaterial != null) r.sharedMaterial.mainTexture = tex;
            var main = ps.main; main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);   // puffs do not share an orientation
            // Each puff also spins slowly, between -0.35 and 0.35 rad/s.
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

            // Leave the fireball's alpha alone; it gets its own gradient.
            if (ps == _fire) return;
            // Alpha ramps in over fadeIn of life, holds until 70% and fades to 0 at the end.
            FadeOverLife(ps, fadeIn, 0.7f);
        }

        /// <summary>
        /// Colour keys stay white, so only alpha changes and the start colours keep the tint.
        /// fadeIn 0 starts opaque; Max(0.001) keeps the fade-in key off the start key.
        /// </summary>
        private static void FadeOverLife(ParticleSystem ps, float fadeIn, float holdUntil)
        {
            var c = ps.colorOverLifetime;
            c.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(fadeIn > 0f ? 0f : 1f, 0f), new GradientAlphaKey(1f, Mathf.Max(0.001f, fadeIn)),
                              new GradientAlphaKey(1f, holdUntil), new GradientAlphaKey(0f, 1f) });
            c.color = new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// Three-key size-over-life multiplier; the flash's (0, 0.6), (0.2, 1), (1, 0) swells fast
        /// and then shrinks to nothing.
        /// </summary>
        private static AnimationCurve Curve(float t0, float v0, float t1, float v1, float t2, float v2)
        {
            var c = new AnimationCurve();
            c.AddKey(t0, v0); c.AddKey(t1, v1); c.AddKey(t2, v2);
            return c;
        }

        /// <summary>Create a looping, manually-emitted particle child under the shared root.</summary>
        private static ParticleSystem Make(string name, Texture2D tex, int queue, ParticleSystemShapeType shapeType,
                                           Color c0, Color c1, float gravity, int maxParticles, AnimationCurve sizeCurve)
        {
            var go = new GameObject("BattleFX_" + name);
            go.transform.SetParent(_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            // Looping with playOnAwake off and an emission rate of 0: once played, the system
            // keeps simulating and only manual Emit calls spawn particles.
            main.loop            = true;
            main.playOnAwake     = false;
            main.duration        = 5f;
            main.startLifetime   = new ParticleSystem.MinMaxCurve(1.0f, 2.0f);
            main.startSpeed      = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSize       = new ParticleSystem.MinMaxCurve(1f, 2f);
            // Alpha forced to 1 so transparency comes only from the texture and the over-life
            // gradients.
            c0.a = 1f; c1.a = 1f;
            main.startColor      = new ParticleSystem.MinMaxGradient(c0, c1);
            _baseCol[ps.GetInstanceID()] = new[] { c0, c1 };
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            // The particle cap grows with quality above 1 but never shrinks, and is at least 16.
            main.maxParticles    = Mathf.Max(16, Mathf.RoundToInt(maxParticles * Mathf.Max(1f, Q)));
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f); // we emit manually

            var shape = ps.shape;
            shape.shapeType = shapeType;
            shape.radius    = 0.5f;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var render = go.GetComponent<ParticleSystemRenderer>();
            if (render != null)
            {
                // Each system gets its own material, so its render queue and texture can be set
                // apart from the others.
                var em = AssetLoader.CreateSafeMaterial(tex, Color.white, "BattleFX_" + name + "_Mat");
                if (em != null)
                {
                    em.renderQueue = queue;
                    em.hideFlags = HideFlags.HideAndDontSave;
                    render.sharedMaterial = em;
                }
                render.renderMode = ParticleSystemRenderMode.Billboard;
                render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                render.receiveShadows    = false;
            }

            // Started here so later manual emissions simulate.
            ps.Play();
            return ps;
        }

        // ==================================================================== textures

        private static Texture2D SoftTex(int size, float lumpiness, int seed)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            // The seed shifts the noise window, so each seed gives a different puff.
            float ox = seed * 2.31f, oz = seed * 4.07f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Two octaves of Perlin noise weighted 0.6 and 0.4.
                    float n = Mathf.PerlinNoise(ox + x * 0.12f, oz + y * 0.12f) * 0.6f + Mathf.PerlinNoise(ox + x * 0.30f, oz + y * 0.30f) * 0.4f;
                    // Lumpiness pushes the edge in or out with the noise. With 0 the blob is
                    // round: fully opaque inside r ≈ 0.23 and clear at r = 1. Example r = 0.5:
                    // 0.65, smoothstepped to about 0.72.
                    float falloff = Mathf.Clamp01((1f - r * (1f + lumpiness * (n - 0.5f) * 1.6f)) * 1.3f);
                    falloff = falloff * falloff * (3f - 2f * falloff); // smoothstep, keeps a hard-ish middle
                    // Lumpier textures darken where the noise is low, up to 40% at full lumpiness;
                    // lumpiness 0 stays white.
                    float gray = 1f - lumpiness * 0.4f * (1f - n);     // lighter gray where the noise is lifted
                    byte g = (byte)Mathf.RoundToInt(falloff * gray * 255f);
                    byte a = (byte)Mathf.RoundToInt(falloff * 255f);
                    px[y * size + x] = new Color32(g, g, g, a);
                }
            }
            return Finish(tex, px);
        }

        /// <summary>Irregular chunk: a big-lobed polygon filled/faded by angle, so each corner sticks out differently.</summary>
        private static Texture2D ChunkTex(int size, int seed)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            float a1 = seed * 0.91f, a2 = seed * 1.73f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = Mathf.Atan2(dy, dx);
                    // Base radius 0.6 plus two sine lobes, 3 and 5 per turn, so the edge wanders
                    // between 0.28 and 0.92.
                    float bound = 0.6f + 0.20f * Mathf.Sin(ang * 3f + a1) + 0.12f * Mathf.Sin(ang * 5f + a2);
                    // size × 0.25 sharpens the edge: at 32 px alpha goes from 1 to 0 over 0.125 in
                    // radius, about 2 px.
                    float falloff = Mathf.Clamp01((bound - r) * size * 0.25f);
                    // Shading runs along the diagonal, from 1 at the bottom-left half to 0.6
                    // toward the top-right corner.
                    float gray = 1f - 0.4f * Mathf.Clamp01((dx + dy) * 0.5f + 0.5f);
                    byte g = (byte)Mathf.RoundToInt(falloff * gray * 255f);
                    byte alpha = (byte)Mathf.RoundToInt(falloff * 255f);
                    px[y * size + x] = new Color32(g, g, g, alpha);
                }
            }
            return Finish(tex, px);
        }

        private static Texture2D Finish(Texture2D tex, Color32[] px)
        {
            tex.SetPixels32(px);
            // Uploads the pixels without generating mipmaps.
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // ===================================================================== storm cloud

        /// <summary>One dark storm cloud drifting over the level around the given ground point. Purely
        /// cosmetic: it spawns nothing, hits nothing and costs a few puffs per second for its short life.</summary>
        public static void StormCloud(Vector3 groundPos, float seconds)
        {
            // A disabled cloud or a failed build queues nothing.
            if (!StormCloudEnabled || !EnsureBuilt()) return;
            // Puffs appear at a fixed height above the ground point, scattered around it.
            float h = 240f;
            // One step every 0.12 s at Q = 1 for at least 2 s. No distance check, and EmitRaw
            // skips quality, so each step is one puff.
            AddJob(0f, Mathf.Max(2f, seconds), 0.12f, _ =>
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Puffs land 20–170 m out from the ground point at 215–265 m up.
                float far = UnityEngine.Random.Range(20f, 170f);
                Vector3 pos = groundPos + new Vector3(Mathf.Cos(a) * far, h + UnityEngine.Random.Range(-25f, 25f), Mathf.Sin(a) * far);
                // Drifts around the centre, with a little height wobble.
                Vector3 drift = new Vector3(-Mathf.Sin(a), UnityEngine.Random.Range(-0.05f, 0.05f), Mathf.Cos(a));
                // The drift is the tangent at the puff's angle, so puffs move sideways around the
                // centre; each is 50–95 m across and lives 25–40 s.
                EmitRaw(_cloud, pos, Quaternion.LookRotation(drift), 1, 50f, 95f, 3f, 7f, 25f, 40f, 5f);
            });
        }

        // ====================================================================== EMP

        /// <summary>Black out nearby lights for a moment: every non-directional light that is not ours flickers briefly
        /// and then goes dark for the rest of the pulse. Light only, no level state is modified and nothing is destroyed;
        /// lights are restored to their original state when the pulse ends (or the level resets).</summary>
        public static void BeginEMP(float seconds)
        {
            if (!EmpEnabled || !EnsureBuilt()) return;
            // The previous pulse is restored first; otherwise its darkened intensities would be
            // saved as the originals.
            RestoreEmp();
            try
            {
                var lights = UnityEngine.Object.FindObjectsOfType<Light>();
                for (int i = 0; i < lights.Length; i++)
                {
                    var l = lights[i];
                    // Directional and already-disabled lights are left alone.
                    if (l == null || l.type == LightType.Directional || !l.enabled) continue;
                    // Skip lights belonging to our own objects.
                    if (IsOurs(l.transform)) continue;
                    // Close in only: "nearby", so a strike across the map never hunts lamps nobody can see land.
                    if (_haveHead && (l.transform.position - _head).sqrMagnitude > 300f * 300f) continue;
                    // The seed offsets each light's noise so their flickers do not line up.
                    _emp.Add(new EmpLight { L = l, Intensity = l.intensity, Enabled = l.enabled, Seed = UnityEngine.Random.Range(0f, 100f) });
                }
                // The timer is set even when no light qualified; TickEmp then returns early on the
                // empty list.
                _empTimer = seconds; _empAge = 0f;
                if (_emp.Count > 0) MelonLogger.Msg("[BattleFX] EMP: " + _emp.Count + " lights affected.");
            }
            catch (Exception e) { MelonLogger.Warning("[BattleFX] EMP failed: " + e.Message); }
        }

        /// <summary>
        /// Matches substrings of the root object's name, some case-insensitively and some
        /// case-sensitively; any light under a matching root is skipped.
        /// </summary>
        private static bool IsOurs(Transform t)
        {
            string n = t.root.name;
            return n.IndexOf("Tripod", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Mil", StringComparison.Ordinal) >= 0
                || n.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Bolt", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("FX", StringComparison.Ordinal) >= 0;
        }

        private static void TickEmp(float dt)
        {
            if (_emp.Count == 0) return;
            _empAge += dt; _empTimer -= dt;
            // Pulse over: lights restored and the list cleared.
            if (_empTimer <= 0f) { RestoreEmp(); return; }
            for (int i = 0; i < _emp.Count; i++)
            {
                var e = _emp[i];
                // Destroyed lights are skipped.
                if (e.L == null) continue;
                float on;
                // A flicker for the first 1.8 s, then off until the timer runs out.
                if (_empAge < 1.8f)
                {
                    // Random-looking dropouts early on, then fully dead for the rest of the pulse.
                    // PerlinNoise with a per-light seed desyncs the lamps' flicker.
                    float n = Mathf.PerlinNoise(e.Seed, _empAge * 14f);
                    // Noise above 0.55 gives full light, 0.4–0.55 gives 30%, and lower is off.
                    on = n > 0.55f ? 1f : (n > 0.4f ? 0.3f : 0f);
                } else on = 0f;
                // Only intensity changes during the pulse; the enabled state is restored as well
                // at the end.
                e.L.intensity = e.Intensity * on;
            }
        }

        /// <summary>
        /// Writes back each saved intensity and enabled state, skipping destroyed lights, then
        /// empties the list and zeroes the timer.
        /// </summary>
        private static void RestoreEmp()
        {
            for (int i = 0; i < _emp.Count; i++)
            {
                var e = _emp[i]; if (e.L == null) continue;
                try { e.L.intensity = e.Intensity; e.L.enabled = e.Enabled; } catch { }
            }
            _emp.Clear(); _empTimer = 0f;
        }
    }
}
