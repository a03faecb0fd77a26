/*
 * Builds a set of world-space particle emitters on first use and routes the battle effects through
 * them. Calls such as Explosion, Sparks or MuzzleBlast move one shared emitter, rewrite its start
 * ranges and emit a burst whose size scales with quality. Longer effects such as nuke stages,
 * smoke trails and storm clouds are queued as timed jobs, and each job step receives progress from
 * 0 to 1. Shield hits reuse a pool of cap meshes coloured per vertex, and an EMP dims nearby
 * lights, then puts them back. Tick must run every frame: it refreshes the player head position
 * used for distance culling, then advances jobs, ripples and the EMP.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    public static class BattleFX
    {
        /// <summary>
        /// Only StormCloud reads this; while it is false that call returns at once, but a storm
        /// already queued as a job keeps running.
        /// </summary>
        public static bool StormCloudEnabled = true;
        /// <summary>
        /// Only BeginEMP reads this; while it is false no new EMP starts, but one already in
        /// progress still runs to its timer and restores its lights.
        /// </summary>
        public static bool EmpEnabled = true;
        /// <summary>
        /// Upper bound on pooled ripple objects. GetRipple adds a new ripple only while the pool is
        /// below this count and otherwise recycles the most advanced one. At zero or below with an
        /// empty pool, ShieldRipple draws nothing.
        /// </summary>
        public static int MaxShieldRipples = 14;
        /// <summary>
        /// Culling radius in world units around the player head, compared squared in Far: at 900,
        /// effects beyond 810000 squared units are skipped. No culling happens while the head
        /// position is unknown.
        /// </summary>
        public static float MaxEffectDistance = 900f;

        /// <summary>
        /// Cap mesh resolution is 13 rings of 28 vertices, 364 in all. The rings span polar angles
        /// from 0 to 1.1 times CapMaxAngleDeg (82.5 degrees), so the widest ripple still has room
        /// to fade.
        /// </summary>
        private const int CapRings = 12;
        private const int CapSegs = 28;
        private const float CapMaxAngleDeg = 75f;

        /// <summary>
        /// _built and _failed latch the result of EnsureBuilt. After a failed setup nothing
        /// retries, and every call that checks EnsureBuilt does nothing from then on.
        /// </summary>
        private static bool _built;
        private static bool _failed;
        /// <summary>
        /// Parent of all emitter objects; it is kept across scene loads so the emitters survive.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// One emitter per look. Each call moves its transform and rewrites its start ranges, which
        /// is harmless because particles simulate in world space and keep the values they were born
        /// with.
        /// </summary>
        private static ParticleSystem _flash;
        private static ParticleSystem _fire;
        private static ParticleSystem _smoke;
        private static ParticleSystem _lightSmoke;
        private static ParticleSystem _debris;
        private static ParticleSystem _dust;
        private static ParticleSystem _sparks;
        private static ParticleSystem _shieldSparks;
        private static ParticleSystem _flare;
        private static ParticleSystem _cloud;
        private static ParticleSystem _glow;
        /// <summary>
        /// Refreshed in every Tick; while _haveHead is false, both Far culling and the EMP distance
        /// limit are off.
        /// </summary>
        private static Vector3 _head;
        private static bool _haveHead;
        private static Material _rippleMat;
        /// <summary>
        /// Per-vertex tables filled once by the first BuildCapMesh and shared by every ripple: unit
        /// direction about +Z, polar angle theta and azimuth phi, indexed by ring * CapSegs + seg.
        /// </summary>
        private static Vector3[] _capDirs;
        private static float[] _capAngle;
        private static float[] _capPhi;
        /// <summary>
        /// _empTimer counts down the remaining EMP time; _empAge counts up from its start and
        /// decides between flicker and darkness.
        /// </summary>
        private static float _empTimer;
        private static float _empAge;

        /// <summary>
        /// Pending and running timed jobs, capped at 60 by AddJob.
        /// </summary>
        private static readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Ripple pool; entries are never removed, only switched between active and inactive.
        /// </summary>
        private static readonly List<Ripple> _ripples = new List<Ripple>();
        /// <summary>
        /// Lights captured by the current EMP along with their original values; RestoreEmp empties
        /// it.
        /// </summary>
        private static readonly List<EmpLight> _emp = new List<EmpLight>();

        /// <summary>
        /// Quality multiplier limited to 0.25 to 1.5, so a QualityScale of 2 yields 1.5. It scales
        /// burst counts in Emit, job step rates in AddJob and the particle budget in Make.
        /// </summary>
        private static float Q
        {
            get { return Mathf.Clamp(ExplosionVFX.QualityScale, 0.25f, 1.5f); }
        }

        /// <summary>
        /// Per-frame entry point. The head lookup comes first so that Far checks made inside job
        /// steps use this frame's position. If setup failed, nothing is advanced.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!EnsureBuilt()) return;
            _haveHead = ExplosionVFX.TryGetPlayerHead(out _head);
            TickJobs(dt);
            TickRipples(dt);
            TickEmp(dt);
        }

        /// <summary>
        /// Drops queued jobs without running them, hides every pooled ripple, restores lights taken
        /// by the EMP and wipes the live particles of all emitters. The emitters and the ripple
        /// pool stay for reuse.
        /// </summary>
        public static void ClearAll()
        {
            _jobs.Clear();
            for (int i = 0; i < _ripples.Count; i++)
            {
                _ripples[i].Active = false;
                if (_ripples[i].Frame != null) _ripples[i].Frame.SetActive(false);
            }
            RestoreEmp();
            ClearPs(_flash);
            ClearPs(_fire);
            ClearPs(_smoke);
            ClearPs(_lightSmoke);
            ClearPs(_debris);
            ClearPs(_dust);
            ClearPs(_sparks);
            ClearPs(_shieldSparks);
            ClearPs(_flare);
            ClearPs(_cloud);
            ClearPs(_glow);
        }

        /// <summary>
        /// Radius is clamped to 1 to 60, and all sizes, speeds and spreads scale with it. Nukes
        /// skip distance culling. groundY may be NaN for no known ground; then no dust ring is made
        /// and a nuke column starts at pos.y. A normal blast also queues a 2.2 s rising smoke
        /// trail, while a nuke hands off to Nuke for the staged cloud.
        /// </summary>
        public static void Explosion(Vector3 pos, float radius, bool nuke, float groundY)
        {
            if (!EnsureBuilt()) return;
            if (!nuke && Far(pos)) return;

            float R = Mathf.Clamp(radius, 1f, 60f);
            // Euler(-90,0,0) turns the emitter's forward axis to world up, so cone emitters fire
            // upward.
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            // Ground dust appears only within 1.5 radii above the ground: with R 10, a blast 12
            // units up counts and one 16 units up does not.
            bool nearGround = !float.IsNaN(groundY) && pos.y - groundY < R * 1.5f;

            Emit(_flash, pos, up, 1, R * (nuke ? 5f : 2.6f), R * (nuke ? 6f : 3.2f), 0f, 0f, 0.14f, nuke ? 0.35f : 0.2f, 0.2f);
            // Fire count grows with radius but is capped: R 20 gives min(40, 26) = 26, and a nuke
            // of R 60 gives min(60, 58) = 58, before quality scaling in Emit.
            int fireCount = Mathf.Min(nuke ? 60 : 40, 10 + Mathf.RoundToInt(R * 0.8f));
            Emit(_fire, pos, up, fireCount, R * 0.45f, R * 1.05f, R * 0.5f, R * 1.4f, 0.6f, nuke ? 2.6f : 1.4f, R * 0.25f);
            Emit(_sparks, pos, up, Mathf.Min(60, 14 + Mathf.RoundToInt(R)), 0.15f, 0.4f, R * 2f, R * 4.5f, 0.4f, 1.1f, R * 0.2f);
            // Three bursts, each with its own random tilt of up to 50 degrees from vertical,
            // spread the debris into a rough fan rather than one cone.
            for (int i = 0; i < 3; i++)
            {
                Emit(_debris, pos, Tilted(50f), Mathf.Min(20, 4 + Mathf.RoundToInt(R * 0.4f)), 0.3f, Mathf.Max(0.5f, R * 0.12f), R * 1.4f, R * 3f, 1.5f, 3.5f, R * 0.2f);
            }
            if (nearGround)
            {
                Vector3 ground = new Vector3(pos.x, groundY + 0.6f, pos.z);
                EmitFlat(_dust, ground, Mathf.Min(nuke ? 70 : 40, 16 + Mathf.RoundToInt(R)), R * 0.35f, R * 0.8f, R * 1.6f, R * 2.8f, 1.6f, 3.2f, R * 0.3f);
            }
            if (!nuke)
            {
                // Puffs climb with progress k, from 0.4 R above the blast at k 0 to 1.4 R at k 1,
                // one every 0.14 s at full quality.
                AddJob(0.15f, 2.2f, 0.14f, k =>
                    Emit(_smoke, pos + Vector3.up * (R * 0.4f + k * R), up, 1, R * 0.7f, R * 1.3f, R * 0.25f, R * 0.5f, 5f, 9f, R * 0.25f));
                return;
            }
            Nuke(pos, R, nearGround ? groundY : pos.y);
        }

        /// <summary>
        /// Queues five overlapping jobs timed from detonation: the base surge from 0.05 s, a
        /// condensation ring at 0.6 s, the stem from 0.2 s, the cap from 2.4 s and lingering smoke
        /// from 5 s to 30 s. groundY is the column base, which the caller has already set to pos.y
        /// when the ground is far.
        /// </summary>
        private static void Nuke(Vector3 pos, float R, float groundY)
        {
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            Vector3 ground = new Vector3(pos.x, groundY, pos.z);
            // Cap height; at R 20 the stem tops out at 140 units.
            float stemHeight = R * 7f;

            // Base surge rolling outward along the ground.
            AddJob(0.05f, 1.6f, 0.1f, k =>
                EmitFlat(_dust, ground + Vector3.up * 1.5f, 10, R * 0.8f, R * 1.6f, R * 2.5f, R * 4f, 3f, 5.5f, R * (0.5f + k * 2f)));

            // Condensation ring.
            AddJob(0.6f, 0.5f, 0.05f, k =>
                EmitFlat(_lightSmoke, ground + Vector3.up * (R * 2.5f), 14, R * 0.6f, R * 1.1f, R * 3f, R * 4.5f, 2.5f, 4f, R * 0.8f));

            // Rising stem.
            AddJob(0.2f, 4.5f, 0.07f, k =>
            {
                // Ease-out rise that is fast at first, then slowing: k 0.5 gives 0.75 of
                // stemHeight (105 units at R 20), and k 1 gives the full height.
                float height = stemHeight * (1f - (1f - k) * (1f - k));
                Vector3 top = ground + Vector3.up * height;
                Emit(_fire, top, up, 2, R * 0.6f, R * 1.1f, R * 0.2f, R * 0.5f, 0.8f, 1.6f, R * 0.4f);
                // Smoke is left at a random point along the part of the stem already risen, so the
                // column fills in behind the rising fire.
                Emit(_smoke, ground + Vector3.up * (height * Random.Range(0.1f, 0.9f)), up, 1, R * 0.7f, R * 1.2f, R * 0.1f, R * 0.25f, 14f, 22f, R * 0.35f);
            });

            // Mushroom cap.
            AddJob(2.4f, 5f, 0.09f, k =>
            {
                // The cap starts at the stem top and lifts a further 15 percent of stemHeight
                // while its ring radius widens from 0.8 R to 2.2 R.
                Vector3 cap = ground + Vector3.up * (stemHeight * (1f + 0.15f * k));
                EmitFlat(_smoke, cap, 2, R * 1.4f, R * 2.4f, R * 0.4f, R * 0.9f, 22f, 32f, R * (0.8f + 1.4f * k));
                // Fire shows inside the cap only during its first 60 percent, so the cap ends
                // dark.
                if (k < 0.6f)
                {
                    Emit(_fire, cap, up, 1, R * 0.9f, R * 1.4f, R * 0.1f, R * 0.3f, 1f, 2f, R * 0.8f);
                }
            });

            // Lingering smoke at the base.
            AddJob(5f, 25f, 0.6f, k =>
                Emit(_smoke, ground + Vector3.up * 3f, up, 1, R * 0.6f, R * 1.1f, R * 0.25f, R * 0.5f, 16f, 24f, R * 0.4f));
        }

        /// <summary>
        /// Returns false only when the emitters could not be built; a culled hit and a drawn one
        /// both return true. A zero or tiny normal is replaced by world up. At least two sparks are
        /// requested, and shielded hits use the cyan emitter and skip the smoke puff.
        /// </summary>
        public static bool Sparks(Vector3 pos, Vector3 normal, bool shielded, int count)
        {
            if (!EnsureBuilt()) return false;
            if (Far(pos)) return true;

            Vector3 dir = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            // The 0.1 offset along the normal keeps sparks from starting inside the surface.
            Emit(shielded ? _shieldSparks : _sparks, pos + dir * 0.1f, Quaternion.LookRotation(dir), Mathf.Max(2, count), 0.08f, 0.22f, 6f, 16f, 0.25f, 0.6f, 0.2f);
            if (!shielded)
            {
                Emit(_lightSmoke, pos, Quaternion.LookRotation(dir), 1, 0.6f, 1.2f, 0.5f, 1.5f, 0.8f, 1.6f, 0.2f);
            }
            return true;
        }

        /// <summary>
        /// Radius is clamped to 2 to 120. At r 50 the ground-level ring gets min(80, 70) = 70 dust
        /// particles, and each of three tilted bursts gets min(30, 21) = 21 debris.
        /// </summary>
        public static void DustRing(Vector3 pos, float radius)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            float r = Mathf.Clamp(radius, 2f, 120f);
            EmitFlat(_dust, pos + Vector3.up * 1f, Mathf.Min(80, 20 + Mathf.RoundToInt(r)), r * 0.25f, r * 0.5f, r * 0.9f, r * 1.6f, 2.5f, 4.5f, r * 0.2f);
            for (int i = 0; i < 3; i++)
            {
                Emit(_debris, pos, Tilted(55f), Mathf.Min(30, 6 + Mathf.RoundToInt(r * 0.3f)), 0.3f, Mathf.Max(0.6f, r * 0.04f), r * 0.4f, r * 0.9f, 1.5f, 3f, r * 0.25f);
            }
        }

        /// <summary>
        /// Both emitters point straight down, so dirt falls from pos, spread over a disc of the
        /// given radius.
        /// </summary>
        public static void DirtFall(Vector3 pos, float spread)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Quaternion down = Quaternion.Euler(90f, 0f, 0f);
            Emit(_debris, pos, down, 3, 0.2f, 0.8f, 0.5f, 3f, 1.5f, 3f, spread);
            Emit(_dust, pos, down, 1, 2f, 4f, 0.5f, 2f, 2f, 3.5f, spread);
        }

        /// <summary>
        /// scale changes only size and spawn spread; speed and lifetime stay fixed.
        /// </summary>
        public static void BlackSmoke(Vector3 pos, float scale)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Emit(_smoke, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 3f * scale, 6f * scale, 2f, 5f, 6f, 10f, 1f * scale);
        }

        /// <summary>
        /// Skips Far culling and calls EmitRaw directly, so exactly one puff is emitted whatever
        /// the quality.
        /// </summary>
        public static void Contrail(Vector3 pos)
        {
            if (!EnsureBuilt()) return;
            EmitRaw(_lightSmoke, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 4f, 6f, 0f, 0.3f, 14f, 20f, 0.2f);
        }

        /// <summary>
        /// dir sets the blast axis and falls back to world forward when near zero. Ground dust goes
        /// at groundY only when requested and groundY is not NaN. The fire count rounds 4 times
        /// scale, so a scale below 0.125 asks for no fire and Emit skips it.
        /// </summary>
        public static void MuzzleBlast(Vector3 pos, Vector3 dir, float scale, bool withGroundDust, float groundY)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Quaternion rot = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward);
            Emit(_flash, pos, rot, 1, 2.2f * scale, 3f * scale, 0f, 0f, 0.06f, 0.1f, 0.1f);
            Emit(_fire, pos, rot, Mathf.RoundToInt(4f * scale), 0.8f * scale, 1.6f * scale, 6f * scale, 14f * scale, 0.15f, 0.3f, 0.3f * scale);
            Emit(_lightSmoke, pos, rot, Mathf.RoundToInt(5f * scale), 1.5f * scale, 3f * scale, 3f * scale, 9f * scale, 1.5f, 3f, 0.4f * scale);
            if (withGroundDust && !float.IsNaN(groundY))
            {
                EmitFlat(_dust, new Vector3(pos.x, groundY + 0.4f, pos.z), Mathf.RoundToInt(12f * scale), 1.5f * scale, 3f * scale, 8f * scale, 14f * scale, 1f, 2f, 2f * scale);
            }
        }

        /// <summary>
        /// Each call adds one grey puff and one flame lasting only 0.06 to 0.12 s.
        /// </summary>
        public static void MissileSmoke(Vector3 pos, float scale)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Emit(_lightSmoke, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 0.9f * scale, 1.6f * scale, 0.2f, 0.8f, 3.5f, 6f, 0.1f);
            Emit(_fire, pos, Quaternion.Euler(-90f, 0f, 0f), 1, 0.35f * scale, 0.6f * scale, 0f, 0.2f, 0.06f, 0.12f, 0.05f);
        }

        /// <summary>
        /// Debris and dust both leave along the surface normal, or along world up when the normal
        /// is near zero.
        /// </summary>
        public static void DirtSpout(Vector3 pos, Vector3 normal)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Quaternion rot = Quaternion.LookRotation(normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up);
            Emit(_debris, pos, rot, 4, 0.15f, 0.45f, 8f, 18f, 0.8f, 1.6f, 0.3f);
            Emit(_dust, pos, rot, 2, 1.2f, 2.5f, 3f, 7f, 1.2f, 2.2f, 0.3f);
        }

        /// <summary>
        /// Emits a ring of vapour around pos in the plane facing away from the motion. At speeds of
        /// 1 or less, world back is used as the axis.
        /// </summary>
        public static void VaporCone(Vector3 pos, Vector3 velocity)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Vector3 back = velocity.sqrMagnitude > 1f ? -velocity.normalized : Vector3.back;
            EmitFlat(_lightSmoke, pos, 18, 1.5f, 3f, 4f, 8f, 0.5f, 0.9f, 3f, Quaternion.LookRotation(back));
        }

        public static void Flares(Vector3 pos, Vector3 velocity)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            // Flares shoot backwards against the velocity with a 0.6 downward bias; a zero
            // velocity leaves only the downward part.
            Vector3 dir = (-velocity.normalized + Vector3.down * 0.6f).normalized;
            Emit(_flare, pos, Quaternion.LookRotation(dir), 4, 0.8f, 1.4f, 10f, 25f, 2.5f, 4f, 1f);
            Emit(_lightSmoke, pos, Quaternion.LookRotation(dir), 3, 1.2f, 2.2f, 8f, 20f, 3f, 5f, 1f);
        }

        /// <summary>
        /// last selects the heavier final strike: more sparks, debris and smoke, a bigger glow, and
        /// a 14 s smoke column job starting after 0.5 s.
        /// </summary>
        public static void LightningGround(Vector3 pos, bool last)
        {
            if (!EnsureBuilt() || Far(pos)) return;
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            Emit(_shieldSparks, pos + Vector3.up * 0.3f, up, last ? 40 : 22, 0.12f, 0.35f, 8f, 22f, 0.3f, 0.9f, 1f);
            Emit(_glow, pos + Vector3.up * 0.5f, up, 1, last ? 9f : 5f, last ? 12f : 7f, 0f, 0f, 0.6f, 1f, 0.1f);
            Emit(_debris, pos, Tilted(40f), last ? 14 : 6, 0.2f, 0.7f, 8f, 18f, 1f, 2f, 1f);
            Emit(_smoke, pos, up, last ? 6 : 2, 3f, 6f, 1f, 3f, 5f, 9f, 1.5f);
            if (last)
            {
                AddJob(0.5f, 14f, 0.35f, k =>
                    Emit(_smoke, pos + Vector3.up * 0.5f, up, 1, 2.5f, 5f, 1.5f, 3f, 6f, 10f, 2f));
            }
        }

        /// <summary>
        /// Queues one job lasting at least 2 s. Every 0.12 s at full quality it places a large dark
        /// puff on a ring 20 to 170 units from groundPos, at 215 to 265 units up. EmitRaw ignores
        /// quality, so only the job rate scales.
        /// </summary>
        public static void StormCloud(Vector3 groundPos, float seconds)
        {
            if (!StormCloudEnabled || !EnsureBuilt()) return;
            float height = 240f;
            AddJob(0f, Mathf.Max(2f, seconds), 0.12f, k =>
            {
                // Random angle from 0 to about two pi radians.
                float angle = Random.Range(0f, 6.2832f);
                float dist = Random.Range(20f, 170f);
                Vector3 at = groundPos + new Vector3(Mathf.Cos(angle) * dist, height + Random.Range(-25f, 25f), Mathf.Sin(angle) * dist);
                // Drift is the tangent of the ring at that angle, so the puffs swirl around the
                // centre rather than spreading out.
                Vector3 drift = new Vector3(-Mathf.Sin(angle), Random.Range(-0.05f, 0.05f), Mathf.Cos(angle));
                EmitRaw(_cloud, at, Quaternion.LookRotation(drift), 1, 50f, 95f, 3f, 7f, 25f, 40f, 5f);
            });
        }

        /// <summary>
        /// Restoring first returns lights from an earlier EMP to their saved values, so the new
        /// snapshot never records a dimmed intensity as the original. The EMP leaves alone
        /// directional lights, disabled lights, lights whose root name IsOurs matches and, when the
        /// head is known, lights beyond 300 units (90000 squared). On an exception the lights
        /// captured so far stay listed, and TickEmp restores them on the next tick.
        /// </summary>
        public static void BeginEMP(float seconds)
        {
            if (!EmpEnabled || !EnsureBuilt()) return;
            RestoreEmp();
            try
            {
                var lights = UnityEngine.Object.FindObjectsOfType<Light>();
                for (int i = 0; i < lights.Length; i++)
                {
                    Light light = lights[i];
                    if (light == null || light.type == LightType.Directional || !light.enabled || IsOurs(light.transform)) continue;
                    if (_haveHead && (light.transform.position - _head).sqrMagnitude > 90000f) continue;

                    EmpLight entry = new EmpLight();
                    entry.L = light;
                    entry.Intensity = light.intensity;
                    entry.Enabled = light.enabled;
                    // A random noise row per light keeps the lights flickering out of step.
                    entry.Seed = Random.Range(0f, 100f);
                    _emp.Add(entry);
                }
                _empTimer = seconds;
                _empAge = 0f;
                if (_emp.Count > 0)
                {
                    MelonLogger.Msg("[BattleFX] EMP: " + _emp.Count + " lights affected.");
                }
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("[BattleFX] EMP failed: " + e.Message);
            }
        }

        /// <summary>
        /// Matches substrings of the root object's name: Tripod, Storm and Bolt ignoring case, and
        /// Mil and FX with case. Any light under such a root, including this class's own
        /// TripodBattleFX root, is excluded from the EMP.
        /// </summary>
        private static bool IsOurs(Transform t)
        {
            string name = t.root.name;
            return name.IndexOf("Tripod", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Mil", System.StringComparison.Ordinal) >= 0
                || name.IndexOf("Storm", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Bolt", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("FX", System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// During the first 1.8 s each light samples Perlin noise along its own row at 14 units per
        /// second and snaps to full, 30 percent or zero intensity. After that it stays dark until
        /// the timer runs out and the lights are restored. Only intensity changes here, never
        /// enabled.
        /// </summary>
        private static void TickEmp(float dt)
        {
            if (_emp.Count == 0) return;
            _empAge += dt;
            _empTimer -= dt;
            if (_empTimer <= 0f)
            {
                RestoreEmp();
                return;
            }
            for (int i = 0; i < _emp.Count; i++)
            {
                EmpLight entry = _emp[i];
                if (entry.L == null) continue;
                float factor;
                if (_empAge < 1.8f)
                {
                    // Flicker first, then dark.
                    float noise = Mathf.PerlinNoise(entry.Seed, _empAge * 14f);
                    // Noise above 0.55 gives full light, 0.4 to 0.55 gives 0.3 and anything lower
                    // gives none.
                    factor = noise > 0.55f ? 1f : noise > 0.4f ? 0.3f : 0f;
                }
                else
                {
                    factor = 0f;
                }
                entry.L.intensity = entry.Intensity * factor;
            }
        }

        /// <summary>
        /// Puts back the saved intensity and enabled state, skipping lights destroyed in the
        /// meantime. It then empties the list and zeroes the timer so TickEmp stops.
        /// </summary>
        private static void RestoreEmp()
        {
            for (int i = 0; i < _emp.Count; i++)
            {
                EmpLight entry = _emp[i];
                if (entry.L == null) continue;
                try
                {
                    entry.L.intensity = entry.Intensity;
                    entry.L.enabled = entry.Enabled;
                }
                catch { }
            }
            _emp.Clear();
            _empTimer = 0f;
        }

        /// <summary>
        /// Dividing by the radii maps the hit into the shield's unit-sphere space: with centre at
        /// the origin, radii (10,5,10) and hit (0,5,0), the direction is (0,1,0). The +Z cap mesh
        /// is turned to that direction inside a frame scaled by the radii, so it follows the
        /// ellipsoid. Strength, clamped to 1 here, sets a life of 0.45 to 1.1 s and a spread of 14
        /// to 75 degrees; 0.5 gives 0.775 s and 44.5 degrees.
        /// </summary>
        public static void ShieldRipple(Vector3 centre, Vector3 radii, Vector3 hitPoint, float strength, Color color)
        {
            if (!EnsureBuilt() || Far(hitPoint)) return;

            Vector3 local = new Vector3((hitPoint.x - centre.x) / radii.x, (hitPoint.y - centre.y) / radii.y, (hitPoint.z - centre.z) / radii.z);
            // A hit at the centre gives no direction, so up is used.
            if (local.sqrMagnitude < 1e-06f) local = Vector3.up;
            Vector3 dir = local.normalized;

            Ripple ripple = GetRipple();
            if (ripple == null) return;

            ripple.Frame.transform.position = centre;
            // Identity rotation: the ellipsoid's axes are taken as aligned with the world axes.
            ripple.Frame.transform.rotation = Quaternion.identity;
            ripple.Frame.transform.localScale = radii;
            // The up hint switches to forward when dir is nearly vertical, because LookRotation
            // needs an up that is not parallel to the view direction.
            ripple.Cap.transform.localRotation = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.forward);

            strength = Mathf.Clamp(strength, 0.15f, 1.5f);
            ripple.Age = 0f;
            ripple.Life = Mathf.Lerp(0.45f, 1.1f, Mathf.Clamp01(strength));
            ripple.MaxAngle = Mathf.Lerp(14f, CapMaxAngleDeg, Mathf.Clamp01(strength)) * Mathf.Deg2Rad;
            ripple.Strength = strength;
            ripple.Col = color;
            ripple.Active = true;
            ripple.Frame.SetActive(true);
            // Writing the colours now replaces any left on a recycled mesh before it is first
            // drawn.
            UpdateRippleColors(ripple);

            // Point on the ellipsoid along dir; sparks leave along the line from the centre
            // through it, and strength 1.4 asks for 20 before scaling.
            Vector3 surface = centre + new Vector3(dir.x * radii.x, dir.y * radii.y, dir.z * radii.z);
            Vector3 outward = (surface - centre).normalized;
            Emit(_shieldSparks, surface, Quaternion.LookRotation(outward), Mathf.RoundToInt(6f + 10f * strength), 0.08f, 0.25f, 5f, 14f, 0.2f, 0.5f, 0.3f);
        }

        /// <summary>
        /// Makes six full-strength ripples at random points. Points below -0.3 in unit space are
        /// mirrored upward, so they land above a band just under the equator. Each ripple takes a
        /// pool slot, so with a small MaxShieldRipples the later ones recycle the earlier ones.
        /// </summary>
        public static void ShieldBreak(Vector3 centre, Vector3 radii, Color color)
        {
            for (int i = 0; i < 6; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                if (dir.y < -0.3f) dir.y = -dir.y;
                Vector3 hit = centre + new Vector3(dir.x * radii.x, dir.y * radii.y, dir.z * radii.z);
                ShieldRipple(centre, radii, hit, 1.4f, color);
            }
        }

        /// <summary>
        /// Returns the first inactive entry. If the pool is full, it returns the active ripple
        /// furthest through its life (Age/Life); otherwise it makes a new one. New frames persist
        /// across scene loads and start hidden until the caller shows them.
        /// </summary>
        private static Ripple GetRipple()
        {
            for (int i = 0; i < _ripples.Count; i++)
            {
                if (!_ripples[i].Active) return _ripples[i];
            }
            if (_ripples.Count >= MaxShieldRipples)
            {
                if (_ripples.Count == 0) return null;
                // Reuse the one closest to finishing.
                Ripple oldest = _ripples[0];
                for (int i = 1; i < _ripples.Count; i++)
                {
                    // Every pooled ripple has had its Life set to at least 0.45 s by ShieldRipple,
                    // so this ratio has a nonzero divisor.
                    if (_ripples[i].Age / _ripples[i].Life > oldest.Age / oldest.Life) oldest = _ripples[i];
                }
                return oldest;
            }

            Ripple ripple = new Ripple();
            ripple.Frame = new GameObject("ShieldRippleFrame");
            UnityEngine.Object.DontDestroyOnLoad(ripple.Frame);
            ripple.Cap = new GameObject("ShieldRipple");
            ripple.Cap.transform.SetParent(ripple.Frame.transform, false);
            // Each ripple has its own mesh because vertex colours differ between ripples; the
            // geometry comes from the shared direction tables.
            ripple.Mesh = BuildCapMesh();
            ripple.Colors = new Color[_capDirs.Length];
            ripple.Cap.AddComponent<MeshFilter>().sharedMesh = ripple.Mesh;
            MeshRenderer renderer = ripple.Cap.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _rippleMat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ripple.Frame.SetActive(false);
            _ripples.Add(ripple);
            return ripple;
        }

        /// <summary>
        /// Advances each active ripple and hides it once its life ends or its frame object has been
        /// destroyed.
        /// </summary>
        private static void TickRipples(float dt)
        {
            for (int i = 0; i < _ripples.Count; i++)
            {
                Ripple ripple = _ripples[i];
                if (!ripple.Active) continue;
                ripple.Age += dt;
                if (ripple.Age >= ripple.Life || ripple.Frame == null)
                {
                    ripple.Active = false;
                    if (ripple.Frame != null) ripple.Frame.SetActive(false);
                }
                else
                {
                    UpdateRippleColors(ripple);
                }
            }
        }

        /// <summary>
        /// Sets each vertex's alpha from its polar angle to the hit. A front ring eases out to
        /// MaxAngle, with an echo ring at 55 percent of it; both are Gaussian bands 0.12 MaxAngle
        /// plus 0.02 rad wide. A moving cosine pattern breaks up the rings, a faint fill sits
        /// inside the front and a white core flashes for 0.12 s. Rings fade with (1 - t) squared:
        /// at t 0.5 the front is at 0.75 MaxAngle and the fade is 0.25.
        /// </summary>
        private static void UpdateRippleColors(Ripple r)
        {
            float t = r.Age / r.Life;
            float front = r.MaxAngle * (1f - (1f - t) * (1f - t));
            float echo = front * 0.55f;
            float width = r.MaxAngle * 0.12f + 0.02f;
            float fade = (1f - t) * (1f - t);
            float flash = Mathf.Clamp01(1f - r.Age / 0.12f);
            float time = Time.time;

            for (int i = 0; i < r.Colors.Length; i++)
            {
                float angle = _capAngle[i];
                // Vertices beyond 1.1 MaxAngle stay fully transparent, so a small ripple shows
                // only part of the cap.
                if (angle > r.MaxAngle * 1.1f)
                {
                    r.Colors[i] = new Color(0f, 0f, 0f, 0f);
                    continue;
                }
                float x = (angle - front) / width;
                float y = (angle - echo) / (width * 0.8f);
                float rings = Mathf.Exp(-x * x) + 0.5f * Mathf.Exp(-y * y);
                float pattern = 0.65f + 0.35f * Mathf.Abs(Mathf.Cos(_capPhi[i] * 6f + angle * 30f) * Mathf.Cos(angle * 45f - time * 4f));
                float inner = angle < front ? 0.12f * (1f - angle / Mathf.Max(0.001f, front)) : 0f;
                float core = flash * Mathf.Exp(-(angle * angle) / (0.02f + r.MaxAngle * 0.03f));
                // Strength above 1 no longer brightens the rings. The core term is added after the
                // fade, so the early flash is not dimmed by it.
                float alpha = Mathf.Clamp01((rings * pattern + inner) * fade * Mathf.Min(1f, r.Strength) * 0.8f + core);
                Color tint = Color.Lerp(r.Col, Color.white, core * 0.8f);
                r.Colors[i] = new Color(tint.r, tint.g, tint.b, alpha);
            }
            r.Mesh.colors = r.Colors;
        }

        /// <summary>
        /// Fills the direction tables only on the first call. Each call builds a new mesh with
        /// those vertices and 12 x 28 quads of two triangles each, 672 triangles. The 28 vertices
        /// of ring 0 all sit at the pole, so the first row of quads forms a fan around it.
        /// </summary>
        private static Mesh BuildCapMesh()
        {
            if (_capDirs == null)
            {
                int count = (CapRings + 1) * CapSegs;
                _capDirs = new Vector3[count];
                _capAngle = new float[count];
                _capPhi = new float[count];
                float maxAngle = CapMaxAngleDeg * 1.1f * Mathf.Deg2Rad;
                for (int ring = 0; ring <= CapRings; ring++)
                {
                    // theta steps evenly from 0 to 82.5 degrees.
                    float theta = maxAngle * ring / CapRings;
                    for (int seg = 0; seg < CapSegs; seg++)
                    {
                        float phi = (float)seg / CapSegs * 6.2832f;
                        int index = ring * CapSegs + seg;
                        _capDirs[index] = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Sin(theta) * Mathf.Sin(phi), Mathf.Cos(theta));
                        _capAngle[index] = theta;
                        _capPhi[index] = phi;
                    }
                }
            }

            List<int> triangles = new List<int>();
            for (int ring = 0; ring < CapRings; ring++)
            {
                for (int seg = 0; seg < CapSegs; seg++)
                {
                    int a = ring * CapSegs + seg;
                    // The modulo wraps the last segment back to segment 0, closing each ring.
                    int b = ring * CapSegs + (seg + 1) % CapSegs;
                    int c = a + CapSegs;
                    int d = b + CapSegs;
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(b);
                    triangles.Add(b);
                    triangles.Add(c);
                    triangles.Add(d);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "ShieldRippleCap";
            mesh.vertices = _capDirs;
            mesh.colors = new Color[_capDirs.Length];
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        /// <summary>
        /// The step interval is divided by Q (at least 0.5) and floored at 0.02 s: for 0.14 s, Q
        /// 0.25 gives 0.28 and Q 1.5 gives about 0.093. Duration is floored at 0.01 s. Beyond 60
        /// jobs, the oldest queued one is dropped without running again.
        /// </summary>
        private static void AddJob(float delay, float duration, float interval, System.Action<float> step)
        {
            Job job = new Job();
            job.Delay = delay;
            job.Duration = Mathf.Max(0.01f, duration);
            job.Interval = Mathf.Max(0.02f, interval / Mathf.Max(0.5f, Q));
            job.Timer = 0f;
            job.Step = step;
            _jobs.Add(job);
            if (_jobs.Count > 60) _jobs.RemoveAt(0);
        }

        /// <summary>
        /// Walks backwards so RemoveAt leaves the unvisited indices valid. Delayed jobs only count
        /// down, and the tick on which the delay runs out does not age them. Timer starts at 0, so
        /// the first step runs on the next tick, then once per Interval. A step gets Age/Duration
        /// clamped to 0 to 1, and a step that throws removes its job.
        /// </summary>
        private static void TickJobs(float dt)
        {
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                Job job = _jobs[i];
                if (job.Delay > 0f)
                {
                    job.Delay -= dt;
                    continue;
                }
                job.Age += dt;
                job.Timer -= dt;
                if (job.Timer <= 0f)
                {
                    // Adding rather than resetting carries any overshoot, keeping the average step
                    // rate when frames are long.
                    job.Timer += job.Interval;
                    try
                    {
                        job.Step(Mathf.Clamp01(job.Age / job.Duration));
                    }
                    catch
                    {
                        _jobs.RemoveAt(i);
                        continue;
                    }
                }
                if (job.Age >= job.Duration) _jobs.RemoveAt(i);
            }
        }

        /// <summary>
        /// The squared comparison avoids a square root.
        /// </summary>
        private static bool Far(Vector3 p)
        {
            if (_haveHead) return (p - _head).sqrMagnitude > MaxEffectDistance * MaxEffectDistance;
            return false;
        }

        /// <summary>
        /// Points up with a random tilt of up to maxTilt degrees and a random heading.
        /// </summary>
        private static Quaternion Tilted(float maxTilt)
        {
            return Quaternion.Euler(-90f + Random.Range(-maxTilt, maxTilt), Random.Range(0f, 360f), 0f);
        }

        /// <summary>
        /// Scales count by Q and rounds at random so the average matches: count 5 at Q 0.5 gives 2
        /// or 3 with equal odds. Any positive count yields at least one particle, so count 1 at Q
        /// 0.25 still emits one.
        /// </summary>
        private static void Emit(ParticleSystem ps, Vector3 pos, Quaternion rot, int count, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifeMin, float lifeMax, float shapeRadius)
        {
            float scaled = count * Q;
            int n = Mathf.FloorToInt(scaled);
            if (Random.value < scaled - n) n++;
            if (count > 0 && n == 0) n = 1;
            EmitRaw(ps, pos, rot, n, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, shapeRadius);
        }

        /// <summary>
        /// The default plane rotation, Euler(90,0,0), tips the forward axis down so the emitting
        /// circle lies horizontal.
        /// </summary>
        private static void EmitFlat(ParticleSystem ps, Vector3 pos, int count, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifeMin, float lifeMax, float ringRadius)
        {
            EmitFlat(ps, pos, count, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, ringRadius, Quaternion.Euler(90f, 0f, 0f));
        }

        /// <summary>
        /// Switches to a circle shape for one burst so particles spread in a ring, then sets Cone
        /// again. Every caller passes the dust, light smoke or smoke emitter, each built as a Cone,
        /// so this returns it to its built shape.
        /// </summary>
        private static void EmitFlat(ParticleSystem ps, Vector3 pos, int count, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifeMin, float lifeMax, float ringRadius, Quaternion planeRot)
        {
            if (ps == null) return;
            try
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                Emit(ps, pos, planeRot, count, sizeMin, sizeMax, speedMin, speedMax, lifeMin, lifeMax, ringRadius);
                shape.shapeType = ParticleSystemShapeType.Cone;
            }
            catch { }
        }

        /// <summary>
        /// Writes the start size, speed and lifetime ranges and the shape radius, then moves the
        /// emitter and emits n particles. A maximum below its minimum collapses to the minimum, and
        /// the radius is floored at 0.01. Exceptions are swallowed so one failed burst does not
        /// abort the calling effect.
        /// </summary>
        private static void EmitRaw(ParticleSystem ps, Vector3 pos, Quaternion rot, int n, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifeMin, float lifeMax, float shapeRadius)
        {
            if (ps == null || n <= 0) return;
            try
            {
                ParticleSystem.MainModule main = ps.main;
                main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, Mathf.Max(sizeMin, sizeMax));
                main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, Mathf.Max(speedMin, speedMax));
                main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, Mathf.Max(lifeMin, lifeMax));
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.radius = Mathf.Max(0.01f, shapeRadius);
                Transform t = ps.transform;
                t.position = pos;
                t.rotation = rot;
                ps.Emit(n);
            }
            catch { }
        }

        private static void ClearPs(ParticleSystem ps)
        {
            if (ps == null) return;
            try
            {
                ps.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Lazily creates the root, four procedural textures, eleven emitters and the ripple
        /// material on the first call. A null ripple material is tolerated, and any exception sets
        /// the _failed latch and is logged.
        /// </summary>
        private static bool EnsureBuilt()
        {
            if (_built) return true;
            if (_failed) return false;
            try
            {
                _root = new GameObject("TripodBattleFX");
                UnityEngine.Object.DontDestroyOnLoad(_root);

                Texture2D soft = SoftTex(64, 0.2f, 3);
                Texture2D lumpy = SoftTex(64, 0.6f, 17);
                Texture2D chunk = ChunkTex(32, 7);
                Texture2D dot = SoftTex(16, 0f, 1);

                // Render queues order the transparent drawing: cloud at 3005 first, then smoke
                // types at 3006, debris at 3007, fire and glow at 3008, flashes, sparks and flares
                // at 3009, and ripples last at 3010.
                _flash = Make("Flash", soft, 3009, ParticleSystemShapeType.Sphere, new Color(1f, 0.97f, 0.85f), new Color(1f, 0.9f, 0.65f), 0f, 40, Curve(0f, 0.6f, 0.2f, 1f, 1f, 0f));
                _fire = Make("Fire", lumpy, 3008, ParticleSystemShapeType.Sphere, new Color(1f, 0.82f, 0.38f), new Color(1f, 0.38f, 0.06f), -0.12f, 900, Curve(0f, 0.35f, 0.3f, 1f, 1f, 0f));
                _smoke = Make("Smoke", lumpy, 3006, ParticleSystemShapeType.Cone, new Color(0.05f, 0.045f, 0.04f), new Color(0.14f, 0.13f, 0.12f), -0.02f, 900, Curve(0f, 0.35f, 0.6f, 1.25f, 1f, 0f));
                _lightSmoke = Make("LightSmoke", lumpy, 3006, ParticleSystemShapeType.Cone, new Color(0.45f, 0.45f, 0.44f), new Color(0.7f, 0.7f, 0.68f), -0.01f, 1200, Curve(0f, 0.4f, 0.5f, 1.2f, 1f, 0f));
                _debris = Make("Debris", chunk, 3007, ParticleSystemShapeType.Cone, new Color(0.07f, 0.06f, 0.05f), new Color(0.2f, 0.16f, 0.12f), 1f, 700, Curve(0f, 1f, 0.9f, 1f, 1f, 0f));
                _dust = Make("Dust", lumpy, 3006, ParticleSystemShapeType.Cone, new Color(0.28f, 0.23f, 0.18f), new Color(0.42f, 0.36f, 0.29f), -0.01f, 900, Curve(0f, 0.4f, 0.4f, 1.15f, 1f, 0f));
                _sparks = Make("Sparks", dot, 3009, ParticleSystemShapeType.Cone, new Color(1f, 0.55f, 0.12f), new Color(1f, 0.9f, 0.5f), 0.6f, 900, Curve(0f, 1f, 0.7f, 0.8f, 1f, 0f));
                _shieldSparks = Make("ShieldSparks", dot, 3009, ParticleSystemShapeType.Cone, new Color(0.45f, 0.9f, 1f), new Color(0.9f, 1f, 1f), 0.3f, 900, Curve(0f, 1f, 0.7f, 0.8f, 1f, 0f));
                _flare = Make("Flares", soft, 3009, ParticleSystemShapeType.Cone, new Color(1f, 0.85f, 0.6f), new Color(1f, 0.6f, 0.25f), 0.25f, 120, Curve(0f, 1f, 0.8f, 0.9f, 1f, 0f));
                _cloud = Make("StormCloud", lumpy, 3005, ParticleSystemShapeType.Cone, new Color(0.035f, 0.035f, 0.04f), new Color(0.08f, 0.08f, 0.09f), 0f, 400, Curve(0f, 0.3f, 0.3f, 1f, 1f, 0f));
                _glow = Make("Glow", soft, 3008, ParticleSystemShapeType.Sphere, new Color(0.7f, 0.85f, 1f), new Color(1f, 1f, 1f), 0f, 40, Curve(0f, 1f, 0.3f, 0.8f, 1f, 0f));

                _rippleMat = AssetLoader.CreateSafeMaterial(null, Color.white, "ShieldRipple_Mat");
                if (_rippleMat != null)
                {
                    _rippleMat.renderQueue = 3010;
                    _rippleMat.hideFlags = HideFlags.HideAndDontSave;
                }

                _built = true;
                MelonLogger.Msg("[BattleFX] Battle effects ready.");
                return true;
            }
            catch (System.Exception e)
            {
                _failed = true;
                MelonLogger.Error("[BattleFX] Setup failed, new battle effects are off: " + e);
                return false;
            }
        }

        /// <summary>
        /// Three-key curve used for size over lifetime, with times as fractions of the particle's
        /// lifetime.
        /// </summary>
        private static AnimationCurve Curve(float t0, float v0, float t1, float v1, float t2, float v2)
        {
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(t0, v0);
            curve.AddKey(t1, v1);
            curve.AddKey(t2, v2);
            return curve;
        }

        /// <summary>
        /// The emitter plays with a zero emission rate, so particles come only from explicit Emit
        /// calls, and looping keeps it alive. Start colour alphas are forced to 1. maxParticles
        /// scales with Q above 1 but never shrinks below the given value: Fire's 900 becomes 1350
        /// at Q 1.5 and stays 900 at Q 0.5.
        /// </summary>
        private static ParticleSystem Make(string name, Texture2D tex, int queue, ParticleSystemShapeType shapeType, Color c0, Color c1, float gravity, int maxParticles, AnimationCurve sizeCurve)
        {
            GameObject go = new GameObject("BattleFX_" + name);
            go.transform.SetParent(_root.transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 2f);
            c0.a = 1f;
            c1.a = 1f;
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            main.maxParticles = Mathf.Max(16, Mathf.RoundToInt(maxParticles * Mathf.Max(1f, Q)));
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = shapeType;
            shape.radius = 0.5f;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                Material mat = AssetLoader.CreateSafeMaterial(tex, Color.white, "BattleFX_" + name + "_Mat");
                if (mat != null)
                {
                    mat.renderQueue = queue;
                    mat.hideFlags = HideFlags.HideAndDontSave;
                    renderer.sharedMaterial = mat;
                }
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Soft radial disc whose alpha falls from 1 near the centre to 0 at the edge. The falloff
        /// is distorted by two octaves of Perlin noise scaled by lumpiness, then smoothstepped.
        /// With lumpiness 0 the noise drops out: at half radius the raw 0.65 smooths to about 0.72.
        /// Grey is alpha times a noise shade, and seed only offsets the noise.
        /// </summary>
        private static Texture2D SoftTex(int size, float lumpiness, int seed)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[size * size];
            float offX = seed * 2.31f;
            float offY = seed * 4.07f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    float noise = Mathf.PerlinNoise(offX + x * 0.12f, offY + y * 0.12f) * 0.6f + Mathf.PerlinNoise(offX + x * 0.3f, offY + y * 0.3f) * 0.4f;
                    float alpha = Mathf.Clamp01((1f - dist * (1f + lumpiness * (noise - 0.5f) * 1.6f)) * 1.3f);
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    float shade = 1f - lumpiness * 0.4f * (1f - noise);
                    byte grey = (byte)Mathf.RoundToInt(alpha * shade * 255f);
                    px[y * size + x] = new Color32(grey, grey, grey, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            return Finish(tex, px);
        }

        /// <summary>
        /// Irregular chunk outline: radius 0.6, wobbled by three- and five-lobed sines whose phases
        /// come from seed. Multiplying by size * 0.25 (8 at size 32) gives a hard edge that fades
        /// over about an eighth of the half-width. Shade darkens toward the +u +v corner.
        /// </summary>
        private static Texture2D ChunkTex(int size, int seed)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[size * size];
            float phaseA = seed * 0.91f;
            float phaseB = seed * 1.73f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    float angle = Mathf.Atan2(v, u);
                    float alpha = Mathf.Clamp01((0.6f + 0.2f * Mathf.Sin(angle * 3f + phaseA) + 0.12f * Mathf.Sin(angle * 5f + phaseB) - dist) * size * 0.25f);
                    float shade = 1f - 0.4f * Mathf.Clamp01((u + v) * 0.5f + 0.5f);
                    byte grey = (byte)Mathf.RoundToInt(alpha * shade * 255f);
                    px[y * size + x] = new Color32(grey, grey, grey, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            return Finish(tex, px);
        }

        /// <summary>
        /// Uploads the pixels without mipmaps; clamp wrapping keeps bilinear sampling from bleeding
        /// the opposite edge into the sprite's border.
        /// </summary>
        private static Texture2D Finish(Texture2D tex, Color32[] px)
        {
            tex.SetPixels32(px);
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        /// <summary>
        /// State of one repeating timed callback; Age counts only after Delay has run out.
        /// </summary>
        private class Job
        {
            public float Delay;
            public float Duration;
            public float Interval;
            public float Timer;
            public float Age;
            public System.Action<float> Step;
        }

        /// <summary>
        /// Frame carries the position and ellipsoid scale, and Cap carries the rotated mesh; Colors
        /// is refilled on each update.
        /// </summary>
        private class Ripple
        {
            public GameObject Frame;
            public GameObject Cap;
            public Mesh Mesh;
            public Color[] Colors;
            public float Age;
            public float Life;
            public float MaxAngle;
            public float Strength;
            public Color Col;
            public bool Active;
        }

        /// <summary>
        /// Saved values for restoring one light; Seed picks its noise row.
        /// </summary>
        private class EmpLight
        {
            public Light L;
            public float Intensity;
            public bool Enabled;
            public float Seed;
        }
    }
}
