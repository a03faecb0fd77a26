/*
 * Spawns, moves, kills and cages vertex-animated human figures around the walkers, all kept in one
 * static list that Tick walks every frame. The spawn methods build each figure with Make, set its
 * starting state with SetState and give it a goal. Tick then calls Step, which runs a per-state
 * machine (run, flee, fire, parachute, swim, grabbed, caged, dead), advances the clip and writes
 * the pose to the transform. The event methods turn heat-ray hits, footfalls and explosions into
 * deaths, and TickGrabs moves free figures into Uberpod cages. Ensure must succeed before anything
 * is made, and ClearAll tears down every figure, tracer and the shared root.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Tripod_invasion
{
    /// Human infantry and civilians around the walkers, drawn from the
    /// vertex-animated "Soldier" set. Its clips:
    ///   run          the advance
    ///   fire         weapon level; each loop of it fires a burst
    ///   death_back   killed by impact
    ///   death_burn   killed by the heat ray: the body chars black
    ///   grabbed      caught by an Uberpod, also used for the chute and swimming
    internal static class Soldiers
    {
        // ------------------------------------------------------------ assets
        private static VAnimSet _set;
        /// <summary>
        /// Clips are cached by Ensure; all five must resolve or the set is discarded.
        /// </summary>
        private static VClip _run, _fire, _deathBack, _deathBurn, _grabbed;
        private static GameObject _root;
        private static Material _lineMat;
        private static Material _chuteMat;
        private static Material _tendrilMat;
        /// <summary>
        /// Null when the wav file is absent, and then bursts are silent.
        /// </summary>
        private static AudioClip _rifle;                        // rifle burst
        /// <summary>
        /// Shared fully transparent material that hides gear slots on every civilian; made on first
        /// Dress.
        /// </summary>
        private static Material _noGear;
        /// <summary>
        /// Keeps the slot-by-slot dress report to a single log line per session.
        /// </summary>
        private static bool _dressLogged;

        public static int AliveCount
        {
            // Counts every figure not yet dead, so grabbed, caged, swimming and riding figures all
            // take up room under MaxAlive.
            get { int n = 0; for (int i = 0; i < _all.Count; i++) if (_all[i].State != SoldierState.Dead) n++; return n; }
        }
        public static int Count { get { return _all.Count; } }
        /// <summary>
        /// True when the "Soldier" animation set can be loaded; checked before Prewarm does the
        /// load.
        /// </summary>
        public static bool Available { get { return VertexAnim.Available("Soldier"); } }

        /// <summary>
        /// Loads the set ahead of the first spawn so the first squad does not pay the loading cost.
        /// </summary>
        public static void Prewarm()
        {
            if (!Available) return;
            Ensure();
        }

        private static bool Ensure()
        {
            // Once loaded, the set is reused; a failed load leaves _set null, so the next call
            // tries again.
            if (_set != null) return true;
            _set = VertexAnim.Load("Soldier");
            if (_set == null) return false;
            _run = _set.Get("run");
            _fire = _set.Get("fire");
            _deathBack = _set.Get("death_back");
            _deathBurn = _set.Get("death_burn");
            _grabbed = _set.Get("grabbed");
            if (_run == null || _fire == null || _deathBack == null || _deathBurn == null || _grabbed == null)
            {
                // Any missing clip discards the whole set, so later code can use every clip
                // without null checks.
                _set = null;
                return false;
            }
            _rifle = AssetLoader.HasFile("rifle_burst.wav") ? AssetLoader.LoadWavFile("rifle_burst.wav") : null;
            return true;
        }

        /// <summary>
        /// Created on demand, so it is rebuilt after ClearAll destroys it; every figure, tracer and
        /// grab line hangs under it.
        /// </summary>
        private static GameObject Root()
        {
            if (_root == null) _root = new GameObject("TripodSoldiers");
            return _root;
        }

        // -------------------------------------------------------------- spawn
        public static int MaxAlive = 48;
        /// <summary>
        /// Bodies beyond this count are removed by PruneBodies.
        /// </summary>
        public static int MaxBodies = 32;

        /// A squad placed around a point, each man sent to a spot on a line
        /// out from the walker on the squad's side of it.
        public static int SpawnSquad(Vector3 from, TripodController target, int count, float lineDistance, bool movie = false)
        {
            // Returns how many figures were actually placed, which can be fewer than count.
            if (!Enabled || !Ensure() || target == null) return 0;
            Vector3 tp = target.GroundPosition;
            Vector3 fwd = new Vector3(from.x - tp.x, 0, from.z - tp.z);
            // When the squad starts within 1 m of the walker horizontally there is no usable
            // direction, so the squad is set behind it.
            if (fwd.sqrMagnitude < 1f) fwd = Vector3.back;
            fwd.Normalize();
            // Perpendicular to fwd in the ground plane; the squad fans out along this.
            Vector3 side = new Vector3(fwd.z, 0, -fwd.x);
            // The line the squad heads for, lineDistance out from the walker on the squad's side.
            Vector3 patrol = tp + fwd * lineDistance;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // The cap is checked per man, so a squad can be cut short part way.
                if (AliveCount >= MaxAlive) break;
                // Men start about 3.2 m apart, with jitter, and up to 6 m back from the start
                // point. With count 4 the slots run from (0-2)*3.2 = -6.4 m to (3-2)*3.2 = 3.2 m
                // along side.
                Vector3 p = from + side * ((i - count * 0.5f) * 3.2f + UnityEngine.Random.Range(-1f, 1f)) - fwd * UnityEngine.Random.Range(0f, 6f);
                // A spot with no ground under it, or under water, is skipped without trying again,
                // so the squad just has one man fewer.
                if (!Ground(ref p) || InWater(p)) continue;
                // Goals are spread wider than the start slots, 7 m apart: with count 4 they run
                // from -14 m to 7 m along side, each within ±6 m of the line.
                Vector3 goal = patrol + side * ((i - count * 0.5f) * 7f + UnityEngine.Random.Range(-2.5f, 2.5f)) + fwd * UnityEngine.Random.Range(-6f, 6f);
                Soldier s = Make(p);
                if (s == null) break;
                s.Goal = goal;
                s.Anchor = patrol;
                s.Movie = movie;
                // Faces the goal at once; Atan2(x, z) gives a Unity yaw in which 0° is +z.
                s.Yaw = Mathf.Atan2(goal.x - p.x, goal.z - p.z) * Mathf.Rad2Deg;
                SetState(s, SoldierState.Run);
                // A random clip phase keeps the squad from running in step.
                s.ClipT = UnityEngine.Random.Range(0f, 1f);
                made++;
            }
            return made;
        }

        /// A civilian walking to a goal at the given pace, in a flat colour.
        public static Soldier SpawnCivilian(Vector3 at, Vector3 goal, float pace, Color tint)
        {
            if (!Enabled || !Ensure()) return null;
            Vector3 p = at;
            // The ground probe's result is ignored, so a civilian spawns at the given height when
            // no ground is found.
            Ground(ref p);
            Soldier s = Make(p);
            if (s == null) return null;
            s.Civilian = true;
            s.Movie = true;
            s.Goal = goal;
            s.Yaw = Mathf.Atan2(goal.x - p.x, goal.z - p.z) * Mathf.Rad2Deg;
            // SetState sets ClipRate to 1, so the pace has to be applied after it.
            SetState(s, SoldierState.Run);
            // The pace also scales the walking speed in Step, since speed is RunSpeed times
            // ClipRate.
            s.ClipRate = pace;
            s.ClipT = UnityEngine.Random.Range(0f, 1f);
            Dress(s, tint);
            return s;
        }

        /// A civilian swimming at the water line toward a goal.
        public static Soldier SpawnSwimmer(Vector3 at, Vector3 goal, Color tint)
        {
            if (!Enabled || !Ensure()) return null;
            // Placed at the fixed swim height rather than on the ground.
            Soldier s = Make(new Vector3(at.x, SwimY, at.z));
            if (s == null) return null;
            s.Civilian = true;
            s.Movie = true;
            s.Goal = goal;
            // Starts facing any way; the swim step turns him toward the goal at 60° a second.
            s.Yaw = UnityEngine.Random.Range(0f, 360f);
            SetState(s, SoldierState.Swim);
            s.ClipT = UnityEngine.Random.Range(0f, 1f);
            Dress(s, tint);
            return s;
        }

        public static bool IsRiding(Soldier s)
        {
            // A riding figure is carried by Step and left out of the state machine.
            return s != null && s.RideOn != null;
        }

        public static void SetGoal(Soldier s, Vector3 goal, float pace)
        {
            // Riders keep their place on the deck, so goal changes are refused while riding.
            if (s == null || s.RideOn != null) return;
            s.Goal = goal;
            // The pace is applied only while running, so firing, fleeing or swimming keep their
            // own clip rate.
            if (s.State == SoldierState.Run) s.ClipRate = pace;
        }

        /// Carries the soldier along with a moving deck.
        public static void Ride(Soldier s, Transform deck)
        {
            if (s == null || deck == null) return;
            s.RideOn = deck;
            // Stores his spot and heading relative to the deck, so Step can rebuild his world pose
            // from the deck's transform each frame.
            s.RideLocal = deck.InverseTransformPoint(s.Pos);
            s.RideYaw = s.Yaw - deck.eulerAngles.y;
            // Slows the clip almost to a standstill while he is carried.
            s.ClipRate = 0.08f;
        }

        /// A ridden soldier thrown clear: he stops being carried and swims.
        public static void ToSwimmer(Soldier s, Vector3 at, Vector3 goal)
        {
            // IsGone also covers a figure already removed from the list, so a stale reference does
            // nothing.
            if (IsGone(s)) return;
            s.RideOn = null;
            // Drops him to the swim height at the given spot whatever height he rode at.
            s.Pos = new Vector3(at.x, SwimY, at.z);
            s.Goal = goal;
            SetState(s, SoldierState.Swim);
        }

        public static bool IsGone(Soldier s)
        {
            // Contains is a linear scan of all figures.
            return s == null || s.Go == null || !_all.Contains(s);
        }

        public static bool IsFree(Soldier s)
        {
            // Only running and swimming figures count as free; firing, fleeing, grabbed and dead
            // ones do not.
            return !IsGone(s) && (s.State == SoldierState.Run || s.State == SoldierState.Swim);
        }

        public static Vector3 PosOf(Soldier s)
        {
            // A null figure reads as the world origin, not as an error.
            return s == null ? Vector3.zero : s.Pos;
        }

        public static void Despawn(Soldier s)
        {
            // Does nothing for a figure that is no longer listed.
            int i = _all.IndexOf(s);
            if (i >= 0) Remove(i);
        }

        /// Civilian dress: body and uniform slots get one flat colour, while
        /// vest, equipment, helmet, gear and weapon slots get a fully
        /// transparent material so they do not show.
        private static void Dress(Soldier s, Color c)
        {
            try
            {
                // The set's own material array; it is read, never changed, and a new array is
                // built for the renderer.
                Material[] cur = _set.Mats;
                Material[] flat = new Material[cur.Length];

                // Shared by every civilian.
                if (_noGear == null)
                {
                    _noGear = AssetLoader.CreateSafeMaterial(null, Color.black, "Civilian_NoGear");
                    if (_noGear != null)
                    {
                        _noGear.color = new Color(0, 0, 0, 0);
                        if (_noGear.HasProperty("_Color")) _noGear.SetColor("_Color", new Color(0, 0, 0, 0));
                        // Queue 3000 is the start of Unity's transparent queue, so the hidden
                        // slots draw after the opaque ones.
                        _noGear.renderQueue = 3000;
                        // DontUnloadUnusedAsset keeps these shared materials alive when Unity
                        // unloads unused assets.
                        _noGear.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                }

                // One material per flat colour, shared, not per soldier.
                int key = Mathf.RoundToInt(c.r * 15f) * 256 + Mathf.RoundToInt(c.g * 15f) * 16 + Mathf.RoundToInt(c.b * 15f);
                Material clothes;
                // Also rebuilds an entry whose material has since been destroyed.
                if (!_clothes.TryGetValue(key, out clothes) || clothes == null)
                {
                    clothes = AssetLoader.CreateSolidMaterial(null, c, "Civilian_Clothes_" + key);
                    if (clothes != null) clothes.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _clothes[key] = clothes;
                }

                for (int i = 0; i < cur.Length; i++)
                {
                    // A null slot gets an empty name and so keeps its original null entry.
                    string n = cur[i] != null ? cur[i].name : "";
                    // Gear is tested before body, so a slot name that matches both is hidden.
                    if (n.Contains("Vest") || n.Contains("Equipment") || n.Contains("Helmet")
                        || n.Contains("Gear") || n.Contains("Gun") || n.Contains("Rifle") || n.Contains("Weapon"))
                    {
                        // If the transparent material could not be made, the original slot
                        // material stays.
                        flat[i] = _noGear ?? cur[i];
                        continue;
                    }
                    if (n.Contains("Body") || n.Contains("Uniform"))
                    {
                        flat[i] = clothes ?? cur[i];
                        continue;
                    }
                    flat[i] = cur[i];
                }
                // Assigned per renderer; the materials in the array are shared between civilians
                // of the same colour.
                s.Mr.sharedMaterials = flat;
                if (!_dressLogged)
                {
                    _dressLogged = true;
                    string bits = "";
                    for (int i = 0; i < cur.Length; i++)
                        bits += (cur[i] != null ? cur[i].name : "null")
                                + (flat[i] == _noGear ? "(hidden) " : flat[i] == clothes ? "(clothes) " : " ");
                    MelonLoader.MelonLogger.Msg("[Soldiers] Civilians dressed: " + bits);
                }
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("[Soldiers] Civilian clothes failed: " + e.Message);
                // Falls back to tinting the original materials by property block.
                Tint(s, c);
            }
        }

        private static void Tint(Soldier s, Color c)
        {
            try
            {
                // One property block per figure, reused by later tints and by Char.
                if (s.Mpb == null) s.Mpb = new MaterialPropertyBlock();
                // Sets both _Color and _BaseColor, so shaders that use either name get the tint.
                s.Mpb.SetColor(Shader.PropertyToID("_Color"), c);
                s.Mpb.SetColor(Shader.PropertyToID("_BaseColor"), c);
                s.Mr.SetPropertyBlock(s.Mpb);
            }
            catch { }
        }

        /// A trooper coming down under a chute, drifting by `drift` per
        /// second. On landing he joins the ordinary run-and-fire cycle.
        public static Soldier SpawnParatrooper(Vector3 at, Vector3 drift, TripodController target)
        {
            if (!Enabled || !Ensure()) return null;
            if (AliveCount >= MaxAlive) return null;
            Soldier s = Make(at);
            if (s == null) return null;
            // Set before the figure lands. If he is killed in the air he keeps this speed, and the
            // dead branch of Step carries on his fall from it.
            s.FallSpeed = 5.5f;
            // For a paratrooper, Goal holds the drift velocity in x and z, not a target point;
            // Step reads it that way until landing.
            s.Goal = drift;
            SetState(s, SoldierState.Parachute);
            try
            {
                if (_chuteMat == null)
                {
                    _chuteMat = AssetLoader.CreateSolidMaterial(null, new Color(0.33f, 0.35f, 0.25f), "Para_Chute");
                    if (_chuteMat != null) _chuteMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                GameObject ch = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider cc = ch.GetComponent<Collider>();
                // The sphere's collider is removed so the canopy takes no part in physics queries
                // such as the ground probe; disabled first, as Destroy waits for the frame's end.
                if (cc != null) { cc.enabled = false; UnityEngine.Object.Destroy(cc); }
                ch.name = "ParaChute";
                // Parented to the figure, so the canopy moves with him and is cleaned up when he
                // is destroyed.
                ch.transform.SetParent(s.T, false);
                ch.transform.localPosition = new Vector3(0, 6.2f, 0);
                // A flattened 6 m by 2.2 m dome, 6.2 m above his feet.
                ch.transform.localScale = new Vector3(6.0f, 2.2f, 6.0f);
                var mrr = ch.GetComponent<MeshRenderer>();
                if (mrr != null)
                {
                    mrr.sharedMaterial = _chuteMat;
                    mrr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                s.Chute = ch;
            }
            catch { }
            return s;
        }

        private static Soldier Make(Vector3 p)
        {
            try
            {
                GameObject go = new GameObject("Soldier");
                // Hung under the shared root; worldPositionStays false is harmless here, since the
                // world position is set right after.
                go.transform.SetParent(Root().transform, false);
                go.transform.position = p;
                Soldier s = new Soldier();
                s.Go = go;
                s.T = go.transform;
                s.Pos = p;
                s.Mf = go.AddComponent<MeshFilter>();
                s.Mr = go.AddComponent<MeshRenderer>();
                // The whole material array of the set, so every slot draws.
                s.Mr.sharedMaterials = _set.Mats;
                s.Mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Shows the first run frame until Tick swaps in the current frame.
                s.Mf.sharedMesh = _run.Frames[0];
                // A small random value; Step's swim bob uses it as a phase offset.
                s.ThinkT = UnityEngine.Random.Range(0f, 0.3f);
                // Only figures made here enter the list, so any figure that exists has its
                // renderer and filter.
                _all.Add(s);
                return s;
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("[Soldiers] " + e.Message);
                // Returns null so the spawn method can stop or report nothing made.
                return null;
            }
        }

        private static void SetState(Soldier s, SoldierState st)
        {
            s.State = st;
            // Every state change restarts StateT, which drives timeouts, fire duration, the lift
            // arc and body sinking.
            s.StateT = 0;
            switch (st)
            {
                case SoldierState.Run:
                    s.Clip = _run;
                    s.ClipRate = 1f;
                    break;
                case SoldierState.Flee:
                    s.Clip = _run;
                    // Fleeing uses the run clip 15% faster, and since speed scales with ClipRate
                    // he also moves 15% faster.
                    s.ClipRate = 1.15f;
                    break;
                case SoldierState.Fire:
                    s.Clip = _fire;
                    s.ClipRate = 1f;
                    // Restarts the clip so the first wrap, and so the next burst, comes a full
                    // loop later.
                    s.ClipT = 0;
                    // How long he fires before moving off; checked against StateT in Step.
                    s.FireFor = UnityEngine.Random.Range(5f, 11f);
                    break;
                case SoldierState.Grabbed:
                case SoldierState.Caged:
                    s.Clip = _grabbed;
                    s.ClipRate = UnityEngine.Random.Range(0.85f, 1.2f);
                    break;
                case SoldierState.Parachute:
                    // The chute, swimming and the grab all reuse the grabbed clip at different
                    // rates.
                    s.Clip = _grabbed;
                    s.ClipRate = 0.25f;
                    break;
                case SoldierState.Swim:
                    s.Clip = _grabbed;
                    s.ClipRate = UnityEngine.Random.Range(0.45f, 0.7f);
                    break;
                case SoldierState.Dead:
                    // Kill and Fall set up the dead state themselves, so nothing is done here.
                    break;
            }
        }

        // ------------------------------------------------------------- events
        /// The heat ray caught them. Direct hits chars; near misses knock down.
        public static void OnHeatRayAt(Vector3 point)
        {
            for (int i = 0; i < _all.Count; i++)
            {
                Soldier s = _all[i];
                // Figures already held by an Uberpod are immune; parachutists are not skipped
                // here.
                if (s.State == SoldierState.Dead || s.State == SoldierState.Caged || s.State == SoldierState.Grabbed) continue;
                Vector3 d = s.Pos - point;
                // Only horizontal distance counts, so height above the hit point does not matter.
                float flat = new Vector2(d.x, d.z).sqrMagnitude;
                // Within BurnRadius (3.5 m) a figure is always burnt. Between 3.5 and 8 m each
                // figure has a 35% chance to be knocked down, rolled afresh on every call.
                if (flat < BurnRadius * BurnRadius) Kill(s, true, point);
                else if (flat < BlastRadius * BlastRadius && UnityEngine.Random.value < 0.35f) Kill(s, false, point);
            }
            PruneBodies();
        }

        /// A Tripod's foot came down right on someone.
        public static void OnFootfall(Vector3 pos)
        {
            for (int i = 0; i < _all.Count; i++)
            {
                Soldier s = _all[i];
                // Parachutists are also skipped, since a foot cannot come down on someone still in
                // the air.
                if (s.State == SoldierState.Dead || s.State == SoldierState.Caged || s.State == SoldierState.Grabbed || s.State == SoldierState.Parachute) continue;
                Vector3 d = s.Pos - pos;
                if (new Vector2(d.x, d.z).sqrMagnitude < StompRadius * StompRadius) Kill(s, false, pos);
            }
            PruneBodies();
        }

        public static void OnExplosion(Vector3 pos, float radius)
        {
            for (int i = 0; i < _all.Count; i++)
            {
                Soldier s = _all[i];
                if (s.State == SoldierState.Dead || s.State == SoldierState.Caged || s.State == SoldierState.Grabbed) continue;
                // Unlike the ray and the footfall, this uses full 3D distance, so height above the
                // blast counts.
                if ((s.Pos - pos).sqrMagnitude < radius * radius) Kill(s, false, pos);
            }
            PruneBodies();
        }

        private static void Kill(Soldier s, bool burn, Vector3 from)
        {
            // Killing twice does nothing, so the overlapping event loops cannot restart a death
            // clip.
            if (s.State == SoldierState.Dead) return;
            Vector3 toward = new Vector3(from.x - s.Pos.x, 0, from.z - s.Pos.z);
            // An impact turns the body to face its source, so the back-fall clip falls away from
            // it. A burn keeps his heading, and so does a source less than 0.1 m away.
            if (toward.sqrMagnitude > 0.01f && !burn) s.Yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            s.State = SoldierState.Dead;
            s.StateT = 0;
            s.ClipT = 0;
            s.ClipRate = 1f;
            // The clip is set here rather than in SetState, since it depends on the cause of
            // death.
            s.Clip = burn ? _deathBurn : _deathBack;
            s.Burnt = burn;
            if (s.Chute != null) { UnityEngine.Object.Destroy(s.Chute); s.Chute = null; }
            // Removes the canopy and any grab line, since the dead state draws neither.
            if (s.Grab != null) { UnityEngine.Object.Destroy(s.Grab.gameObject); s.Grab = null; }
            if (burn)
            {
                try
                {
                    BattleFX.Sparks(s.Pos + Vector3.up * 1.2f, Vector3.up, false, 6);
                    MovieFX.StartFire(s.Pos + Vector3.up * 0.3f, UnityEngine.Random.Range(6f, 12f), 0.35f);
                }
                catch { }
            }
            // Every death can push the body count over MaxBodies, so the event methods trim after
            // their loops.
        }

        private static void PruneBodies()
        {
            int dead = 0;
            // Walks from the end, so the newest-listed bodies are kept and the surplus is removed
            // from the front of the list, where the earliest-made figures sit. Removing while
            // walking backward leaves the indices still to be visited intact.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                if (_all[i].State != SoldierState.Dead) continue;
                dead++;
                if (dead > MaxBodies) Remove(i);
            }
        }

        // --------------------------------------------------------- formations
        /// The position of the running or firing soldier within range of a
        /// point that has the most running or firing soldiers within 12 m.
        public static bool TryClusterNear(Vector3 from, float range, out Vector3 centre)
        {
            // The result is always some soldier's own position, not an average.
            centre = Vector3.zero;
            int best = 0;
            for (int i = 0; i < _all.Count; i++)
            {
                var s = _all[i];
                // A candidate must be running or firing and lie within range of from.
                if (s.State != SoldierState.Run && s.State != SoldierState.Fire) continue;
                if ((s.Pos - from).sqrMagnitude > range * range) continue;
                int n = 0;
                for (int j = 0; j < _all.Count; j++)
                {
                    var o = _all[j];
                    if (o.State != SoldierState.Run && o.State != SoldierState.Fire) continue;
                    // Each candidate counts itself, so a lone soldier scores 1 and still yields a
                    // centre. Cost grows with the square of the figure count.
                    if ((o.Pos - s.Pos).sqrMagnitude < 12f * 12f) n++;
                }
                // Strictly greater, so ties keep the earlier candidate.
                if (n > best) { best = n; centre = s.Pos; }
            }
            return best > 0;
        }

        /// Every running or firing trooper breaks and runs away from the
        /// walker nearest him.
        public static void AllFlee()
        {
            for (int i = 0; i < _all.Count; i++)
            {
                var s = _all[i];
                if (s.State != SoldierState.Run && s.State != SoldierState.Fire) continue;
                // Civilians keep walking.
                if (s.Civilian) continue;
                // Flee ignores the goal: Step aims him 40 m away from the nearest walker every
                // frame and removes him after 35 s.
                SetState(s, SoldierState.Flee);
            }
        }

        // ------------------------------------------------------------- update
        public static void Tick(float dt)
        {
            // Nothing is done when there are no figures and no tracers; the grab timer does not
            // run either.
            if (_all.Count == 0 && _tracers.Count == 0) return;
            TickTracers(dt);
            TickGrabs(dt);
            // Walks backward, since Remove and RemoveAt shift the entries that come after.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                Soldier s = _all[i];
                if (s.Go == null)
                {
                    // A figure whose object was destroyed elsewhere is dropped from the list
                    // without Remove, so no cage count is given back.
                    _all.RemoveAt(i);
                    continue;
                }
                try
                {
                    // Step runs before the clip advances, so it sees last frame's clip time.
                    if (!Step(s, dt))
                    {
                        Remove(i);
                        continue;
                    }
                    s.ClipT += dt * s.ClipRate;
                    Mesh m = s.Clip.At(s.ClipT);
                    // Swapping the mesh only on change skips needless assignments while a frame
                    // holds.
                    if (s.Mf.sharedMesh != m) s.Mf.sharedMesh = m;
                    s.T.position = s.Pos;
                    s.T.rotation = Quaternion.Euler(0, s.Yaw, 0);
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Warning("[Soldiers] " + e.Message);
                    // A figure that throws is removed rather than left to throw every frame.
                    Remove(i);
                }
            }
        }

        /// Advances one soldier; false when he should be removed.
        private static bool Step(Soldier s, float dt)
        {
            s.StateT += dt;
            if (s.RideOn != null)
            {
                // Riders follow the deck's transform and skip every state rule, including timeouts
                // and nearest-walker lookups.
                s.Pos = s.RideOn.TransformPoint(s.RideLocal);
                s.Yaw = s.RideOn.eulerAngles.y + s.RideYaw;
                return true;
            }
            // Looked up every frame for every figure, whatever its state.
            TripodController near = Nearest(s.Pos);
            switch (s.State)
            {
                case SoldierState.Run:
                case SoldierState.Flee:
                {
                    Vector3 goal = s.Goal;
                    if (s.State == SoldierState.Flee && near != null)
                    {
                        Vector3 away = new Vector3(s.Pos.x - near.GroundPosition.x, 0, s.Pos.z - near.GroundPosition.z).normalized;
                        // The goal is renewed every frame, so he keeps running straight away from
                        // whichever walker is now nearest.
                        goal = s.Pos + away * 40f;
                        // Fleeing figures are removed 35 s after they start to flee.
                        if (s.StateT > 35f) return false;
                    }
                    Vector3 to = new Vector3(goal.x - s.Pos.x, 0, goal.z - s.Pos.z);
                    float dist = to.magnitude;
                    if (dist < 1.5f && s.State == SoldierState.Run && s.Civilian)
                    {
                        // A civilian who arrives picks a new spot within 2.5 m and slows to at
                        // most 0.35, so he mills about instead of stopping.
                        s.Goal = s.Pos + new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), 0, UnityEngine.Random.Range(-2.5f, 2.5f));
                        s.ClipRate = Mathf.Min(s.ClipRate, 0.35f);
                    }
                    else if (dist < 1.5f && s.State == SoldierState.Run)
                    {
                        // A soldier who arrives opens fire if any walker is alive, and otherwise
                        // wanders to a spot within 15 m.
                        if (near != null) SetState(s, SoldierState.Fire);
                        else s.Goal = s.Pos + new Vector3(UnityEngine.Random.Range(-15f, 15f), 0, UnityEngine.Random.Range(-15f, 15f));
                    }
                    else
                    {
                        float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                        // Turns at up to 360° a second, so a reversal takes half a second.
                        s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, want, 360f * dt);
                        float speed = RunSpeed * s.ClipRate;
                        // He moves along his current heading, not straight at the goal, and never
                        // further than the remaining distance, so he cannot overshoot.
                        Vector3 step = Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward * Mathf.Min(dist, speed * dt);
                        Vector3 next = s.Pos + step;
                        s.GroundT -= dt;
                        // The ground is probed only every 0.25 s; between probes he keeps his
                        // height.
                        if (s.GroundT <= 0f)
                        {
                            s.GroundT = 0.25f;
                            Vector3 g = next;
                            if (Ground(ref g))
                            {
                                if (InWater(g))
                                {
                                    // Water ahead sends the goal back ten steps behind him, and
                                    // this frame's step is not taken.
                                    s.Goal = s.Pos - step * 10f;
                                    break;
                                }
                                next.y = g.y;
                            }
                        }
                        else next.y = s.Pos.y;
                        s.Pos = next;
                    }
                    break;
                }
                case SoldierState.Fire:
                {
                    if (near == null)
                    {
                        s.Goal = s.Pos + new Vector3(UnityEngine.Random.Range(-20f, 20f), 0, UnityEngine.Random.Range(-20f, 20f));
                        SetState(s, SoldierState.Run);
                        break;
                    }
                    Vector3 aim = near.GetAimPoint();
                    Vector3 to = new Vector3(aim.x - s.Pos.x, 0, aim.z - s.Pos.z);
                    s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 220f * dt);
                    float len = s.Clip.Length;
                    // The clip position one frame earlier, so a wrap shows as the current position
                    // being smaller. Example: length 1, previous 0.98, now 0.01, so a burst.
                    float prev = (s.ClipT - dt * s.ClipRate) % len;
                    // A burst each time the fire clip wraps, and one on the first frame.
                    if (s.ClipT % len < prev || s.StateT < dt * 1.5f) Burst(s, near, aim);
                    if (s.StateT > s.FireFor)
                    {
                        Vector3 tp = near.GroundPosition;
                        Vector3 out1 = new Vector3(s.Pos.x - tp.x, 0, s.Pos.z - tp.z).normalized;
                        Vector3 side = new Vector3(out1.z, 0, -out1.x);
                        // He falls back to somewhere 70 to 220 m from the walker. Example: at 50 m
                        // the roll of -18 to 14 gives 32 to 64 m, which clamps to 70 m.
                        float r = Mathf.Clamp(new Vector2(s.Pos.x - tp.x, s.Pos.z - tp.z).magnitude + UnityEngine.Random.Range(-18f, 14f), 70f, 220f);
                        s.Goal = tp + out1 * r + side * UnityEngine.Random.Range(-16f, 16f);
                        // Only movie figures may break and flee, with a 25% chance; others go back
                        // to running.
                        SetState(s, s.Movie && UnityEngine.Random.value < 0.25f ? SoldierState.Flee : SoldierState.Run);
                    }
                    break;
                }
                case SoldierState.Parachute:
                {
                    // Drifts by the velocity stored in Goal while falling at FallSpeed.
                    s.Pos += new Vector3(s.Goal.x, -s.FallSpeed, s.Goal.z) * dt;
                    // A slow sway of the heading while he hangs under the canopy.
                    s.Yaw += Mathf.Sin(s.StateT * 0.7f) * 12f * dt;
                    // The ground probe starts 2 m above him, so a surface he has just sunk below
                    // is still found.
                    Vector3 g = s.Pos + Vector3.up * 2f;
                    if (Ground(ref g) && s.Pos.y <= g.y + 0.05f)
                    {
                        s.Pos.y = g.y;
                        if (s.Chute != null) { UnityEngine.Object.Destroy(s.Chute); s.Chute = null; }
                        // Landing in water removes him.
                        if (InWater(s.Pos)) return false;
                        if (near != null)
                        {
                            Vector3 tp = near.GroundPosition;
                            Vector3 out1 = new Vector3(s.Pos.x - tp.x, 0, s.Pos.z - tp.z).normalized;
                            // On landing he runs out to between 110 and 170 m from the nearest
                            // walker, with up to 15 m of sideways spread.
                            s.Goal = tp + out1 * UnityEngine.Random.Range(110f, 170f) + new Vector3(out1.z, 0, -out1.x) * UnityEngine.Random.Range(-15f, 15f);
                        }
                        else
                        {
                            s.Goal = s.Pos + new Vector3(UnityEngine.Random.Range(-15f, 15f), 0, UnityEngine.Random.Range(-15f, 15f));
                        }
                        SetState(s, SoldierState.Run);
                    }
                    // Removed after 120 s in this state, which also covers a fall that never finds
                    // ground.
                    if (s.StateT > 120f) return false;
                    break;
                }
                case SoldierState.Swim:
                {
                    Vector3 to = new Vector3(s.Goal.x - s.Pos.x, 0, s.Goal.z - s.Pos.z);
                    float dist = to.magnitude;
                    if (dist > 1f)
                    {
                        // Turns at 60° a second, so swimmers curve toward the goal.
                        s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 60f * dt);
                        // He stops within 1 m of the goal and then just treads water.
                        s.Pos += Quaternion.Euler(0, s.Yaw, 0) * Vector3.forward * Mathf.Min(dist, SwimSpeed * dt);
                    }
                    // Bobs 0.1 m about SwimY. The ThinkT phase offset, up to 0.3 times 20, keeps
                    // swimmers out of step.
                    s.Pos.y = SwimY + 0.1f * Mathf.Sin(s.StateT * 1.6f + s.ThinkT * 20f);
                    // Swimmers are removed after 600 s.
                    if (s.StateT > 600f) return false;
                    break;
                }
                case SoldierState.Grabbed:
                    return StepGrabbed(s, dt);
                case SoldierState.Caged:
                {
                    // If the captor is gone or dead, or no cage points come back, he drops to the
                    // ground as a body.
                    if (s.Captor == null || s.Captor.IsDead || !s.Captor.CagePoints(s.Cage, out Vector3 centre, out _, out _, out Quaternion rot))
                    {
                        s.Captor = null;
                        Fall(s);
                    }
                    else
                    {
                        // LiftFrom now holds his offset within the cage, turned by the cage's
                        // rotation so he moves with it.
                        s.Pos = centre + rot * s.LiftFrom;
                        s.Yaw += Mathf.Sin(s.StateT * 1.3f) * 25f * dt;
                    }
                    break;
                }
                case SoldierState.Dead:
                {
                    // Only figures that still have a fall speed drop here: Fall starts them at 0.1
                    // and an airborne paratrooper keeps 5.5. Gravity adds 9.81 m/s every second.
                    if (s.FallSpeed > 0f)
                    {
                        s.FallSpeed += 9.81f * dt;
                        s.Pos += Vector3.down * s.FallSpeed * dt;
                        Vector3 g = s.Pos + Vector3.up * 2f;
                        if (Ground(ref g) && s.Pos.y <= g.y)
                        {
                            s.Pos.y = g.y;
                            s.FallSpeed = 0f;
                        }
                    }
                    if (s.Burnt && s.Char < 1f)
                    {
                        // Goes from unburnt to fully black over 1.1 s.
                        s.Char = Mathf.Min(1f, s.Char + dt / 1.1f);
                        Char(s, s.Char);
                    }
                    // Bodies sink out of sight once they have lain long enough.
                    if (s.StateT > BodySeconds)
                    {
                        // After BodySeconds (60 s) the body sinks 0.25 m a second and is removed 6
                        // s later, 1.5 m down.
                        s.Pos += Vector3.down * 0.25f * dt;
                        if (s.StateT > BodySeconds + 6f) return false;
                    }
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// A dead state with no cause: it uses the back-fall clip and starts the drop that Step's
        /// dead branch handles. The cage count is not given back here.
        /// </summary>
        private static void Fall(Soldier s)
        {
            s.State = SoldierState.Dead;
            s.StateT = 0;
            s.ClipT = 0;
            s.Clip = _deathBack;
            s.FallSpeed = 0.1f;
            if (s.Grab != null) { UnityEngine.Object.Destroy(s.Grab.gameObject); s.Grab = null; }
        }

        private static void Char(Soldier s, float k)
        {
            if (s.Mpb == null) s.Mpb = new MaterialPropertyBlock();
            // k is 0 for the normal colour and 1 for a near-black char, blended between them.
            Color c = Color.Lerp(Color.white, new Color(0.06f, 0.05f, 0.045f, 1f), k);
            s.Mpb.SetColor(Shader.PropertyToID("_Color"), c);
            s.Mpb.SetColor(Shader.PropertyToID("_BaseColor"), c);
            s.Mr.SetPropertyBlock(s.Mpb);
        }

        // --------------------------------------------------------------- fire
        private static void Burst(Soldier s, TripodController t, Vector3 aim)
        {
            // The muzzle offset is taken in the figure's local space, so it follows his heading.
            Vector3 muzzle = s.T.TransformPoint(MuzzleLocal);
            float range = Vector3.Distance(muzzle, aim);
            // Bursts at targets more than 400 m away are skipped entirely, with no tracer, damage
            // or sound.
            if (range > 400f) return;
            // Spread grows with range from 2 m to 9 m; at 200 m shots land anywhere within 5.5 m
            // of the aim point.
            Vector3 spot = aim + UnityEngine.Random.insideUnitSphere * Mathf.Lerp(2f, 9f, range / 400f);
            Vector3 hit = spot;
            Vector3 normal = Vector3.up;
            // The shield segment test is only made while the shield is up; on a hit it replaces
            // the end point and normal.
            bool shield = t.ShieldActive && t.ShieldSegmentHit(muzzle, spot, out hit, out normal);
            if (!shield)
            {
                hit = spot;
                normal = (muzzle - spot).normalized;
            }
            Tracer(muzzle, hit);
            try
            {
                if (UnityEngine.Random.value < 0.35f) BattleFX.Sparks(hit, normal, shield, 3);
                // Damage is applied on every burst that is in range, shield hit or not.
                t.TakeDamage(RifleDamage, false);
                // Only about one shielded burst in twelve reports a shield impact.
                if (shield && UnityEngine.Random.value < 0.08f) t.OnShieldImpact(hit, 0.08f);
            }
            catch { }
            if (_rifle != null)
            {
                AudioSource src = s.Go.GetComponent<AudioSource>();
                if (src == null)
                {
                    // Each figure gets its own 3D source the first time he fires, reused for later
                    // bursts.
                    src = s.Go.AddComponent<AudioSource>();
                    src.spatialBlend = 1f;
                    src.rolloffMode = AudioRolloffMode.Logarithmic;
                    src.minDistance = 6f;
                    src.maxDistance = 700f;
                    src.dopplerLevel = 0f;
                    src.playOnAwake = false;
                }
                // Pitch varies by up to 8% either way so repeated bursts do not sound identical.
                src.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                src.PlayOneShot(_rifle, 0.55f);
            }
        }

        /// A short streak somewhere along the shot, from a pool of lines.
        private static void Tracer(Vector3 a, Vector3 b)
        {
            try
            {
                if (_lineMat == null)
                {
                    _lineMat = AssetLoader.CreateSafeMaterial(null, Color.white, "Soldier_Tracer");
                    _lineMat.renderQueue = 3012;
                    _lineMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                LineRenderer lr = null;
                for (int i = 0; i < _tracers.Count; i++)
                {
                    // Takes the first expired line in the pool and gives it a fresh 0.07 s life.
                    if (_tracerLife[i] <= 0f && _tracers[i] != null)
                    {
                        lr = _tracers[i];
                        _tracerLife[i] = 0.07f;
                        break;
                    }
                }
                if (lr == null)
                {
                    // The pool holds at most 40 lines; when all are in use the streak is dropped.
                    if (_tracers.Count >= 40) return;
                    GameObject go = new GameObject("Tracer");
                    go.transform.SetParent(Root().transform, false);
                    lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.positionCount = 2;
                    lr.sharedMaterial = _lineMat;
                    lr.startWidth = 0.05f;
                    lr.endWidth = 0.02f;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _tracers.Add(lr);
                    _tracerLife.Add(0.07f);
                }
                Vector3 d = b - a;
                // The streak starts 10% to 60% of the way along the shot.
                float start = UnityEngine.Random.Range(0.1f, 0.6f);
                Vector3 p0 = a + d * start;
                // The streak spans 9 m of the shot, clamped to 4% to 30% of its length and never
                // past the end. Over 100 m it covers 9% (9 m); over 20 m it is clamped to 30% (6
                // m).
                Vector3 p1 = a + d * Mathf.Min(1f, start + Mathf.Clamp(9f / Mathf.Max(1f, d.magnitude), 0.04f, 0.3f));
                lr.SetPosition(0, p0);
                lr.SetPosition(1, p1);
                // These widths override the ones set at creation, so reused and new lines look
                // alike.
                lr.startWidth = 0.012f;
                lr.endWidth = 0.035f;
                // The tail end is fully transparent orange and the head an opaque pale yellow, so
                // the streak fades out behind.
                Color tail = new Color(1f, 0.45f, 0.12f, 0f);
                Color head = new Color(1f, 0.95f, 0.8f, 1f);
                Vector3 eye;
                if (FogFade.Enabled && ExplosionVFX.TryGetPlayerHead(out eye))
                {
                    // Fog is measured from the viewer's head to the head of the streak.
                    float fog = FogFade.Amount(Vector3.Distance(eye, p1));
                    if (fog > 0.02f)
                    {
                        Color haze = FogFade.HazeColor();
                        // Both ends fade toward the haze colour at zero alpha as fog thickens.
                        head = Color.Lerp(head, new Color(haze.r, haze.g, haze.b, 0f), fog);
                        tail = Color.Lerp(tail, new Color(haze.r, haze.g, haze.b, 0f), fog);
                    }
                }
                lr.startColor = tail;
                lr.endColor = head;
                lr.enabled = true;
            }
            catch { }
        }

        private static void TickTracers(float dt)
        {
            for (int i = 0; i < _tracers.Count; i++)
            {
                // Lines already expired are left alone, so each is disabled only once.
                if (_tracerLife[i] <= 0f) continue;
                _tracerLife[i] -= dt;
                if (_tracerLife[i] <= 0f && _tracers[i] != null) _tracers[i].enabled = false;
            }
        }

        // -------------------------------------------------------------- grabs
        /// Every so often each caged Uberpod with room left takes the nearest
        /// free person within reach.
        private static void TickGrabs(float dt)
        {
            _grabT -= dt;
            if (_grabT > 0f) return;
            // The next check comes 0.7 to 1.3 intervals later; with the default 6 s that is 4.2 to
            // 7.8 s.
            _grabT = GrabInterval * UnityEngine.Random.Range(0.7f, 1.3f);
            List<TripodController> tripods = Main.ActiveTripods;
            if (tripods == null) return;
            for (int t = 0; t < tripods.Count; t++)
            {
                TripodController tc = tripods[t];
                if (tc == null || tc.IsDead || !tc.IsUberpod || !tc.HasCages) continue;
                int held;
                // A walker with no entry yet counts as holding no one.
                _caged.TryGetValue(tc, out held);
                // Each cage holds up to three people, so capacity is three times the cage count.
                if (held >= tc.CageCount * 3) continue;
                Soldier pick = null;
                float best = GrabRange * GrabRange;
                Vector3 tp = tc.GroundPosition;
                for (int i = 0; i < _all.Count; i++)
                {
                    Soldier s = _all[i];
                    // Any running, firing, fleeing or swimming figure not riding a deck can be
                    // taken, civilians included.
                    if (s.State != SoldierState.Run && s.State != SoldierState.Fire && s.State != SoldierState.Flee && s.State != SoldierState.Swim) continue;
                    if (s.RideOn != null) continue;
                    float dx = s.Pos.x - tp.x;
                    float dz = s.Pos.z - tp.z;
                    float d2 = dx * dx + dz * dz;
                    // Only horizontal distance counts; the nearest within GrabRange (70 m) wins,
                    // and each Uberpod takes at most one person per check.
                    if (d2 < best) { best = d2; pick = s; }
                }
                if (pick == null) continue;
                pick.Captor = tc;
                // Cages fill in turn: with two cages the picks go to cage 0, 1, 0, 1 and so on.
                pick.Cage = held % tc.CageCount;
                // His ground spot, the start of the lift arc in StepGrabbed.
                pick.LiftFrom = pick.Pos;
                // The count goes up now, and Remove gives it back only if he is removed while
                // grabbed or caged.
                _caged[tc] = held + 1;
                SetState(pick, SoldierState.Grabbed);
                try
                {
                    GameObject go = new GameObject("GrabLine");
                    go.transform.SetParent(Root().transform, false);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.positionCount = 2;
                    if (_tendrilMat == null)
                    {
                        _tendrilMat = AssetLoader.CreateSolidMaterial(null, new Color(0.12f, 0.11f, 0.1f), "Uberpod_Tendril");
                        if (_tendrilMat != null) _tendrilMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    lr.sharedMaterial = _tendrilMat;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.startWidth = 0.35f;
                    lr.endWidth = 0.15f;
                    // The line's end points are set each frame by StepGrabbed.
                    pick.Grab = lr;
                }
                catch { }
                if (pick.Civilian && FerryScene.Running) FerryScene.ScreamFrom(pick.T, pick.Pos, 1f);
                MelonLoader.MelonLogger.Msg("[Soldiers] An Uberpod grabbed a soldier.");
            }
        }

        /// Lifted in an arc from where he stood into his cage, then caged.
        private static bool StepGrabbed(Soldier s, float dt)
        {
            if (s.Captor == null || s.Captor.IsDead || !s.Captor.CagePoints(s.Cage, out Vector3 centre, out _, out Vector3 size, out _))
            {
                Fall(s);
                return true;
            }
            // The lift takes 3.2 s; smoothstep eases the start and the end.
            float k = Mathf.Clamp01(s.StateT / 3.2f);
            float ease = k * k * (3f - 2f * k);
            Vector3 hull = s.Captor.GetAimPoint();
            // The arc peaks 12 m above the midpoint between his spot and the cage.
            Vector3 apex = Vector3.Lerp(s.LiftFrom, centre, 0.5f) + Vector3.up * 12f;
            Vector3 up = Vector3.Lerp(s.LiftFrom, apex, ease);
            Vector3 down = Vector3.Lerp(apex, centre, ease);
            // Nested lerps through the apex trace a curved path from his spot to the cage centre.
            // He also hangs 1.3 m lower at the start, and that offset shrinks to nothing on
            // arrival.
            s.Pos = Vector3.Lerp(up, down, ease) + Vector3.down * 1.3f * (1f - ease);
            s.Yaw += 40f * dt;
            if (s.Grab != null)
            {
                // The tendril runs from 2 m below the walker's aim point to 1.2 m above the
                // figure.
                s.Grab.SetPosition(0, hull + Vector3.down * 2f);
                s.Grab.SetPosition(1, s.Pos + Vector3.up * 1.2f);
            }
            if (k >= 1f)
            {
                if (s.Grab != null) { UnityEngine.Object.Destroy(s.Grab.gameObject); s.Grab = null; }
                // From here LiftFrom is his spot inside the cage.
                s.LiftFrom = new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f) * size.x, 0, UnityEngine.Random.Range(-0.45f, 0.45f) * size.z);
                SetState(s, SoldierState.Caged);
            }
            return true;
        }

        // ------------------------------------------------------------ helpers
        private static TripodController Nearest(Vector3 p)
        {
            List<TripodController> tripods = Main.ActiveTripods;
            TripodController best = null;
            float bd = float.MaxValue;
            if (tripods == null) return null;
            for (int i = 0; i < tripods.Count; i++)
            {
                TripodController t = tripods[i];
                if (t == null || t.IsDead) continue;
                // Squared 3D distance to each walker's ground position; dead or destroyed walkers
                // are skipped, and null comes back when there are none.
                float d = (t.GroundPosition - p).sqrMagnitude;
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        /// Snaps p to the walkable surface closest to its height.
        public static bool Ground(ref Vector3 p)
        {
            try
            {
                // The ray starts 40 m above p and runs 120 m down, so surfaces from 40 m above to
                // 80 m below are found, up to 64 hits.
                int hits = Physics.RaycastNonAlloc(p + Vector3.up * 40f, Vector3.down, _groundBuf, 120f, -1, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                bool found = false;
                float y = p.y;
                for (int i = 0; i < hits; i++)
                {
                    RaycastHit h = _groundBuf[i];
                    // Surfaces steeper than 60° (normal y below 0.5) do not count as walkable.
                    if (h.normal.y < 0.5f) continue;
                    // Moving physics bodies are ignored; kinematic ones, such as decks, still
                    // count.
                    if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;
                    // Of the surfaces found, the one nearest p's height wins, so a figure on a
                    // bridge stays on the bridge, not the ground below.
                    float d = Mathf.Abs(h.point.y - p.y);
                    if (d < best)
                    {
                        best = d;
                        y = h.point.y;
                        found = true;
                    }
                }
                if (found) p.y = y;
                return found;
            }
            catch
            {
                return false;
            }
        }

        private static bool InWater(Vector3 p)
        {
            if (!FluidLabBridge.HasLiquids) return false;
            float surface;
            // Counts as water only when the surface is more than 0.4 m above the point, so shallow
            // water is walkable.
            return FluidLabBridge.SurfaceAt(p, 0.5f, out surface) && surface > p.y + 0.4f;
        }

        private static void Remove(int i)
        {
            Soldier s = _all[i];
            // Gives the captor back a cage place, never dropping below zero.
            if (s.Captor != null && (s.State == SoldierState.Caged || s.State == SoldierState.Grabbed))
            {
                int held;
                if (_caged.TryGetValue(s.Captor, out held)) _caged[s.Captor] = Mathf.Max(0, held - 1);
            }
            if (s.Grab != null) UnityEngine.Object.Destroy(s.Grab.gameObject);
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
            _all.RemoveAt(i);
        }

        public static void ClearAll()
        {
            // Remove returns cage places first; the count table is then cleared anyway.
            for (int i = _all.Count - 1; i >= 0; i--) Remove(i);
            _all.Clear();
            _caged.Clear();
            for (int i = 0; i < _tracers.Count; i++)
                if (_tracers[i] != null) UnityEngine.Object.Destroy(_tracers[i].gameObject);
            _tracers.Clear();
            _tracerLife.Clear();
            // Destroying the root also destroys anything still hanging under it, such as grab
            // lines.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        // ------------------------------------------------------------- tuning
        public static bool Enabled = true;
        public static float RunSpeed = 3.6f;
        public static float BodySeconds = 60f;
        public static float BurnRadius = 3.5f;
        public static float BlastRadius = 8f;
        public static float StompRadius = 7f;
        public static float GrabInterval = 6f;
        public static float GrabRange = 70f;
        public static float RifleDamage = 0.6f;
        /// <summary>
        /// Muzzle offset in the figure's local space: slightly right, at chest height and 1.1 m
        /// forward.
        /// </summary>
        public static Vector3 MuzzleLocal = new Vector3(0.13f, 1.45f, 1.1f);

        private static readonly List<Soldier> _all = new List<Soldier>();
        /// <summary>
        /// The first grab check comes 3 s after the first frame with any figures or tracers.
        /// </summary>
        private static float _grabT = 3f;
        /// <summary>
        /// Number of people each Uberpod holds or is lifting, checked against three per cage.
        /// </summary>
        private static readonly Dictionary<TripodController, int> _caged = new Dictionary<TripodController, int>();
        private static readonly List<LineRenderer> _tracers = new List<LineRenderer>();
        /// <summary>
        /// Remaining life of each tracer, kept parallel to _tracers by index.
        /// </summary>
        private static readonly List<float> _tracerLife = new List<float>();
        public static float SwimY = -1.3f;
        public static float SwimSpeed = 0.55f;
        private static readonly Dictionary<int, Material> _clothes = new Dictionary<int, Material>();
        /// <summary>
        /// Reused buffer for the ground probe, so Ground allocates nothing per call.
        /// </summary>
        private static readonly Il2CppStructArray<RaycastHit> _groundBuf = new Il2CppStructArray<RaycastHit>(64L);
    }
}
