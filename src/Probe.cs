/*
 * Runs one probe at a time as a static state machine driven by Tick, which is called every frame
 * with the frame time. After a scene load, Tick first retries the marker scan. While idle it lets
 * TryStart choose the nearest eligible Tripod, and Plan lays control points into _ctrl, either
 * along a basement marker path or up an open shaft. Once the pod has walked to _stand, Build
 * creates the tube, head, light and whir, and Draw rebuilds the tube each frame from the hood to
 * the tip distance _tipS. Look adds up seen time until Found alarms the pod, and End releases the
 * pod, destroys the model and can start a cooldown. OnSceneLoaded must be called on each load so
 * stale markers and timers are cleared.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// A walking-stick camera at the end of a flexible neck. The Tripod pokes it
    /// into the place you are hiding: down a basement's marker path, or up the
    /// nearest shaft with open sky over it. The tip slides along the way and then
    /// sweeps with a searchlight, and if it keeps the player in view long enough
    /// the Tripod is alarmed.
    /// </summary>
    internal static class Probe
    {
        /// <summary>
        /// When false, Tick still scans markers but ends any running probe without a cooldown and
        /// starts no new one.
        /// </summary>
        public static bool Enabled = true;

        // How often the pod looks and whether it bothers.
        public static float CheckEvery = 4f;
        /// <summary>
        /// Compared against Random.value once per check that gets this far, so 0.45 starts a probe
        /// on roughly 45% of those checks.
        /// </summary>
        public static float Chance = 0.45f;
        /// <summary>
        /// Base seconds of cooldown after End(true); End scales it by a random 0.8 to 1.3, so 45
        /// gives between 36 and 58.5 seconds.
        /// </summary>
        public static float Cooldown = 45f;
        /// <summary>
        /// Largest flat distance from the player's head at which TryStart considers a Tripod; a
        /// Tripod whose Alert is Patrolling must also be within 75.
        /// </summary>
        public static float Range = 120f;

        // The search cone, and how long you can sit inside it before it is caught.
        public static float SightDeg = 26f;
        /// <summary>
        /// Also sets the searchlight's range, which is this plus 6.
        /// </summary>
        public static float SightRange = 15f;
        /// <summary>
        /// Seconds of accumulated sight needed; Look drains the total at only 0.6 of real time, so
        /// short glimpses add up.
        /// </summary>
        public static float FindSeconds = 1.1f;

        /// <summary>
        /// Stages run in declared order; None means idle, and only TryStart leaves it, via
        /// Approach.
        /// </summary>
        private enum Stage { None, Approach, Extend, Search, Retract }

        private static Stage _stage = Stage.None;
        /// <summary>
        /// The Tripod being scripted; End sets it back to null whenever the stage returns to None.
        /// </summary>
        private static TripodController _pod;

        // The path, in order. Everything from _insideFrom on is inside.
        private static readonly List<Vector3> _ctrl = new List<Vector3>();
        /// <summary>
        /// Segments in _ctrl that start at this index or later are drawn straight, and _sInside is
        /// the arc length at _ctrl[_insideFrom]; both plans set it to 3.
        /// </summary>
        private static int _insideFrom;

        /// <summary>
        /// _tipS is the tip's arc length from the root, _stageT the seconds in the current stage,
        /// _seenT the accumulated sight, _cool and _checkT countdowns, and _searchFor the length of
        /// Search. _checkT starts at 8, so the first check waits eight seconds.
        /// </summary>
        private static float _tipS, _stageT, _seenT, _cool, _checkT = 8f, _searchFor;

        // Where the pod stands, where the probe comes out, and the probe's own length.
        private static Vector3 _stand, _opening;
        /// <summary>
        /// Draw recomputes _sInside and _total every frame because the root end moves with the
        /// hood.
        /// </summary>
        private static float _sInside, _total;

        // Sampled along the spline, so the tip is at distance-from-open-end rather
        // than an abstract spline parameter.
        private static readonly List<Vector3> _curve = new List<Vector3>();
        /// <summary>
        /// _curveS[i] is the arc length up to _curve[i]; the two lists grow together and the
        /// lengths never decrease, which At relies on.
        /// </summary>
        private static readonly List<float> _curveS = new List<float>();

        // Where the markers are: "MK_Basement_<label>" and "MK_Probe_<label>_<n>",
        // found by name.
        private static readonly Dictionary<string, Transform> _rooms = new Dictionary<string, Transform>();
        /// <summary>
        /// Sorted by the numeric suffix, so iteration gives path order whatever order the hierarchy
        /// lists the markers in.
        /// </summary>
        private static readonly Dictionary<string, SortedDictionary<int, Transform>> _paths = new Dictionary<string, SortedDictionary<int, Transform>>();

        private static GameObject _go;
        private static Mesh _mesh;
        private static Transform _head;
        private static Light _light;
        private static AudioSource _whir;
        /// <summary>
        /// Smoothed head direction; End does not reset it, so only the first probe snaps straight
        /// to its aim.
        /// </summary>
        private static Vector3 _lookDir;
        private static bool _found;

        /// <summary>
        /// 110 rings of 8 vertices give 880 vertices; every ring is rewritten each frame.
        /// </summary>
        private const int Rings = 110, Sides = 8;
        private static Vector3[] _v, _n;
        private static Vector2[] _uv;

        // The marker scan, retried for a while after each load.
        private static bool _scanned;
        /// <summary>
        /// _scanT counts down to the next attempt and _sinceLoad counts up; Scan gives up 60
        /// seconds after a load.
        /// </summary>
        private static float _scanT, _sinceLoad;

        // The same dark as everything the mechanism is made of.
        private static Material _bodyMat, _lensMat;

        /// <summary>
        /// True from the moment TryStart commits to Approach until End runs.
        /// </summary>
        public static bool Active { get { return _stage != Stage.None; } }

        /// <summary>
        /// Ends the probe without starting a cooldown.
        /// </summary>
        public static void Stop() { End(false); }

        /// <summary>
        /// Drops any running probe and all markers from the old scene; the first scan comes after 2
        /// seconds, the first check after 8, and no cooldown remains.
        /// </summary>
        public static void OnSceneLoaded()
        {
            End(false);
            _rooms.Clear();
            _paths.Clear();
            _scanned = false;
            _scanT = 2f;
            _sinceLoad = 0f;
            _cool = 0f;
            _checkT = 8f;
        }

        public static void Tick(float dt)
        {
            if (!_scanned)
                Scan(dt);

            // FerryScene.Running suspends probing; a probe cut off this way gets no cooldown.
            if (!Enabled || FerryScene.Running)
            {
                if (_stage != Stage.None) End(false);
                return;
            }

            if (_stage == Stage.None)
            {
                TryStart(dt);
                return;
            }

            // The pod is gone, or the invasion is over.
            if (_pod == null || _pod.IsDead || !Main.InvasionActive)
            {
                End(false);
                return;
            }

            // Go resets this to zero, so each stage measures its own time.
            _stageT += dt;

            Vector3 head;
            // Without a head position Look is skipped entirely, so _seenT neither grows nor decays
            // that frame.
            bool hasHead = ExplosionVFX.TryGetPlayerHead(out head);

            switch (_stage)
            {
                case Stage.Approach:
                    // Set again every frame, so the pod keeps facing the opening while it walks.
                    _pod.ScriptLook = _opening;
                    // Approach ends as soon as any of these holds: the pod reports arrival, it is
                    // within 32 m of _stand on the flat, or 40 seconds have passed. A pod still 50
                    // m away at 10 s keeps walking; at 41 s the probe is built wherever the pod
                    // is.
                    if (!_pod.ArrivedAtScript && Flat(_pod.GroundPosition - _stand).magnitude >= 32f && _stageT <= 40f)
                        break;
                    // The model exists only from here on; during Approach _go is null and Draw is
                    // skipped.
                    Build();
                    Go(Stage.Extend);
                    MelonLogger.Msg("[Probe] A Tripod is sending its probe in.");
                    break;

                case Stage.Extend:
                {
                    // Quick through the bit that is only pipe, slow once it is in a
                    // space - that is where it is actually looking.
                    float rate = _tipS < _sInside ? 7f : 1.3f;
                    // With _sInside at 20 and _total at 26, the pipe takes about 2.9 s and the
                    // inside about 4.6 s.
                    _tipS = Mathf.Min(_total, _tipS + rate * dt);
                    if (hasHead) Look(head, dt);
                    // _total is recomputed by Draw each frame as the hood moves, so the tip is
                    // compared with a small tolerance rather than for equality.
                    if (_tipS >= _total - 0.01f)
                    {
                        // Search lasts a random 14 to 21 seconds unless the player is found first.
                        _searchFor = UnityEngine.Random.Range(14f, 21f);
                        Go(Stage.Search);
                    }
                    break;
                }

                case Stage.Search:
                    if (hasHead) Look(head, dt);
                    // A find during Extend also lands here on the first Search frame and goes
                    // straight to Retract.
                    if (_found || _stageT > _searchFor)
                        Go(Stage.Retract);
                    break;

                case Stage.Retract:
                {
                    // Slower through the space when it has found someone, fast through the pipe.
                    float rate = _tipS > _sInside ? _found ? 4f : 1.8f : 10f;
                    // Inside the space the tip retracts at 4 when someone was found and 1.8
                    // otherwise; in the pipe it moves at 10. It stops at 0.5, the shortest tip
                    // Draw ever draws.
                    _tipS -= rate * dt;
                    if (_tipS <= 0.5f)
                    {
                        // The return skips Draw, because End has just destroyed the model.
                        End(true);
                        return;
                    }
                    break;
                }
            }

            // If Draw throws, the probe ends with a cooldown instead of retrying a broken model
            // every frame.
            if (_go != null)
            {
                try { Draw(); }
                catch (Exception ex) { MelonLogger.Warning("[Probe] " + ex.Message); End(true); }
            }
        }

        /// <summary>
        /// Every stage change goes through here so that _stageT restarts.
        /// </summary>
        private static void Go(Stage s) { _stage = s; _stageT = 0f; }

        /// <summary>Now and then, pick the nearest free Tripod and plan a probe
        /// towards the player.</summary>
        private static void TryStart(float dt)
        {
            // Both countdowns run on every idle frame, and a check happens only once both reach
            // zero. _checkT then resets to CheckEvery even if a later condition bails out.
            _cool -= dt;
            _checkT -= dt;
            if (_checkT > 0f || _cool > 0f) return;
            _checkT = CheckEvery;
            if (!Main.InvasionActive) return;

            Vector3 head;
            // Without a head there is nothing to aim at. The following upward ray from 0.3 m above
            // the head requires a ceiling within 30 m, so a player under open sky is never probed.
            if (!ExplosionVFX.TryGetPlayerHead(out head)) return;

            // Underground or inside, where there is something to poke into.
            if (!Physics.Raycast(head + Vector3.up * 0.3f, Vector3.up, 30f, ~0, QueryTriggerInteraction.Ignore))
                return;

            // Starts with best at Range, so only Tripods closer than Range can be chosen.
            TripodController pod = null;
            float best = Range;
            foreach (TripodController p in Main.ActiveTripods)
            {
                // Dead, emerging, puppet and already-scripted Tripods are skipped, as are those
                // without a hood pivot. If any Tripod that passes these filters sees the player,
                // the whole check is abandoned.
                if (p == null || p.IsDead || p.IsEmerging || p.IsPuppet || p.ScriptedDest.HasValue) continue;
                if (p.Parts == null || p.Parts.HoodPivot == null) continue;
                // A Tripod that can already see the player needs no probe.
                if (p.SeesPlayer) return;
                {
                    // Measured on the flat, so a player deep below a Tripod still counts as near.
                    float d = Flat(p.GroundPosition - head).magnitude;
                    if (d < best) { best = d; pod = p; }
                }
            }
            if (pod == null) return;
            // An alerted Tripod may come from as far as Range, but a calm one only from within 75
            // m.
            if (pod.Alert == TripodAlert.Patrolling && best > 75f) return;
            if (UnityEngine.Random.value > Chance) return;

            // Plan fills _ctrl, _opening and _stand. If it fails, no state changes apart from the
            // check timer that has already been reset.
            if (!Plan(head, pod)) return;

            // Probe state is set only after a successful plan, so a failed attempt leaves the
            // previous values untouched.
            _pod = pod;
            _found = false;
            _seenT = 0f;
            _tipS = 0f;
            _pod.ScriptWalkTo(_stand);
            _pod.ScriptLook = _opening;
            Go(Stage.Approach);
        }

        /// <summary>
        /// The track for the whole journey, decided once: down a real marker path
        /// and into a real basement room when the map has them, otherwise straight up
        /// your shaft.
        /// </summary>
        private static bool Plan(Vector3 head, TripodController pod)
        {
            // Tries basement rooms first and falls back to a shaft search; _ctrl ends up with at
            // least five points on success.
            _ctrl.Clear();

            // 1. A basement of its own this map actually has, nearby on the same floor.
            foreach (KeyValuePair<string, Transform> kv in _rooms)
            {
                if (kv.Value == null) continue;
                Vector3 r = kv.Value.position;
                // A room counts only if it lies within 7 m of the head on the flat and within 3 m
                // vertically, and its path has at least two markers that still exist.
                if (Flat(r - head).magnitude > 7f || Mathf.Abs(r.y - head.y) > 3f) continue;
                SortedDictionary<int, Transform> path;
                if (!_paths.TryGetValue(kv.Key, out path) || path.Count < 2) continue;

                var pts = new List<Vector3>();
                foreach (KeyValuePair<int, Transform> p in path)
                    if (p.Value != null) pts.Add(p.Value.position);
                if (pts.Count < 2) continue;

                // Points from the second marker towards the first, flattened; if those two are
                // stacked vertically, it falls back to the direction from the room to the first
                // marker.
                Vector3 inward = Flat(pts[0] - pts[1]);
                if (inward.sqrMagnitude < 0.01f) inward = Flat(pts[0] - r);
                inward.Normalize();

                // _ctrl[3] is pts[1], and _insideFrom is 3, so _sInside measures the arc length
                // exactly at this opening.
                _opening = pts[1]; // where the player's own room feeds it
                // Draw writes the hood's root position here each frame.
                _ctrl.Add(Vector3.zero);                          // overwritten per frame
                // An arch point 9 m beyond the first marker and 13 m up, so the curve comes down
                // onto the frame from above.
                _ctrl.Add(pts[0] + inward * 9f + Vector3.up * 13f); // straight over the frame
                _ctrl.AddRange(pts);
                _insideFrom = 3;
                // Ground level a little way off the frame, so it walks up to it.
                _stand = GroundAt(pts[0] + inward * 24f);
                return true;
            }

            // 2. Up your own shaft: the nearest point around you with nothing over it.
            float bestD = 999f, reach = 0f;
            Vector3 bestDir = Vector3.zero;
            // Euler with the pitch negated tilts the direction upwards for positive values, so
            // three rays rise and one dips 12 degrees.
            float[] pitches = { 0f, 18f, 36f, -12f };
            for (int u = 0; u < pitches.Length; u++)
            {
                for (int t = 0; t < 24; t++)
                {
                    float yaw = t * 15f + UnityEngine.Random.Range(-4f, 4f);
                    Vector3 dir = Quaternion.Euler(-pitches[u], yaw, 0f) * Vector3.forward;

                    RaycastHit wh;
                    // The walk stops 0.4 m short of any hit within 28 m, so the points stay off
                    // the wall.
                    float cap = Physics.Raycast(head, dir, out wh, 28f, ~0, QueryTriggerInteraction.Ignore)
                        ? wh.distance - 0.4f : 28f;

                    // The nearest clear point along it.
                    for (float d = 1.5f; d <= cap && d < bestD; d += 1f)
                    {
                        if (Physics.Raycast(head + dir * d, Vector3.up, 40f, ~0, QueryTriggerInteraction.Ignore)) continue;

                        bestD = d;
                        bestDir = dir;
                        // The top point sits up to 2.5 m beyond the clear spot, but never beyond
                        // the cap.
                        reach = Mathf.Min(cap, d + 2.5f);
                        break;
                    }
                }
            }
            // A bestD of 999 means no clear point was found; anything beyond 26 m is too far to
            // probe.
            if (bestD > 26f || bestD < 1.5f) return false;

            // With bestD at 6 and cap at 10, reach is 8.5, the opening lies 5.2 m out, and the
            // inner end lies clamp(4.5, 1.8, 4.5) = 4.5 m out, between the opening and the player.
            Vector3 top = head + bestDir * reach;
            Vector3 opening = head + bestDir * (bestD - 0.8f);
            Vector3 stand = head + bestDir * Mathf.Clamp(bestD - 1.5f, 1.8f, 4.5f);
            Vector3 flat = Flat(bestDir);
            // The horizontal direction of the shaft from the player; the arch and stand point lie
            // further along it.
            Vector3 into = flat.sqrMagnitude > 0.01f ? flat.normalized : Flat(head - pod.GroundPosition).normalized;

            _opening = opening;
            _ctrl.Add(Vector3.zero);
            // The curve runs from an arch 9 m out and 13 m up to a point just past the top, then
            // straight down through the opening to the inner end.
            _ctrl.Add(top + into * 9f + Vector3.up * 13f);
            _ctrl.Add(top + into * 1.5f + Vector3.up * 1f);
            _ctrl.Add(opening);
            _ctrl.Add(stand);
            _insideFrom = 3;
            // The pod stands 24 m beyond the top, on the ground.
            _stand = GroundAt(top + into * 24f);
            return true;
        }

        private static void Look(Vector3 head, float dt)
        {
            if (_head == null) return;

            Vector3 eye = _head.position;
            Vector3 to = head - eye;
            float d = to.magnitude;

            bool seeing = false;
            // The player counts as seen only if the tip is within 0.5 m of the opening or past it,
            // the player is within SightRange, and the player is inside SightDeg of where the head
            // faces.
            if (_tipS > _sInside - 0.5f && d < SightRange
                && Vector3.Angle(_head.forward, to) < SightDeg)
            {
                RaycastHit wh;
                float dGeo = d - 0.5f;
                // The ray stops 0.5 m short, so nothing in the last half metre blocks it; at 0.5 m
                // or closer the player counts as seen without a ray.
                seeing = dGeo <= 0f || !Physics.Raycast(eye, to / d, out wh, dGeo, ~0, QueryTriggerInteraction.Ignore);
            }

            // With FindSeconds at 1.1, being seen for 0.8 s and then lost for 0.5 s leaves 0.5, so
            // another 0.6 s of sight is enough.
            _seenT = seeing ? _seenT + dt : Mathf.Max(0f, _seenT - dt * 0.6f);
            // _found makes this fire at most once per probe.
            if (!_found && _seenT >= FindSeconds) Found(head);
        }

        private static void Found(Vector3 head)
        {
            _found = true;
            MelonLogger.Msg("[Probe] The probe found the player.");
            OneShot("probe_found.wav", _head != null ? _head.position : head, 1f);
            // Says its own thing, so the alarm that follows reads as the probe's doing.
            UberpodCage.Notify("IT SEES YOU", "The probe found you. Get out!");

            // Let the pod off its script and turn it on the player.
            try
            {
                // The script is released before Alarm so the attack is not overridden. Exceptions
                // are swallowed, and _found still sends the probe into a fast Retract.
                _pod.ScriptWalkTo(null);
                _pod.ScriptLook = null;
                _pod.Alarm(head);
                _pod.RequestAttackPoint(head, 900f, true);
            }
            catch { /* no */ }
        }

        private static void End(bool cool)
        {
            // After a find, Found has already released the pod and turned it on the player, so End
            // leaves it alone.
            if (_pod != null && !_found)
            {
                try { _pod.ScriptWalkTo(null); _pod.ScriptLook = null; } catch { }
            }
            _pod = null;
            _stage = Stage.None;
            _ctrl.Clear();

            // Destroying _go also removes the head, light and whir attached under it. The mesh is
            // a separate object and is destroyed explicitly; the shared materials are kept.
            if (_go != null) { try { UnityEngine.Object.Destroy(_go); } catch { } }
            if (_mesh != null) { try { UnityEngine.Object.Destroy(_mesh); } catch { } }
            _go = null; _mesh = null; _head = null; _light = null; _whir = null;

            // The cooldown is only set here; TryStart counts it down.
            if (cool) _cool = Cooldown * UnityEngine.Random.Range(0.8f, 1.3f);
        }

        // =====================================================================
        // Model
        // =====================================================================

        private static void Build()
        {
            _go = new GameObject("TripodProbe");
            MeshFilter filter = _go.AddComponent<MeshFilter>();
            MeshRenderer rend = _go.AddComponent<MeshRenderer>();

            _mesh = new Mesh();
            _mesh.name = "TripodProbeTube";
            // Marked dynamic because Draw rewrites every vertex each frame.
            _mesh.MarkDynamic();

            _v = new Vector3[Rings * Sides];
            _n = new Vector3[Rings * Sides];
            _uv = new Vector2[Rings * Sides];

            // Each pair of neighbouring rings makes 8 quads of two triangles, (110 − 1) × 8 × 6 =
            // 5232 indices. The modulo joins the last side to the first, and both tube ends are
            // left open.
            var tris = new int[(Rings - 1) * Sides * 6];
            int t = 0;
            for (int i = 0; i < Rings - 1; i++)
                for (int j = 0; j < Sides; j++)
                {
                    int a = i * Sides + j, b = i * Sides + (j + 1) % Sides, c = a + Sides, d = b + Sides;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }
            // The buffers are still all zero here; the Draw call at the end of Build fills them.
            _mesh.vertices = _v;
            _mesh.normals = _n;
            _mesh.uv = _uv;
            _mesh.triangles = tris;
            filter.sharedMesh = _mesh;

            // Borrows the hood's own material when it can, so the probe matches the Tripod.
            Material body = BodyMaterial();
            rend.sharedMaterial = body;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The head, its cowl, and the lens it points with - built on a pivot so
            // it can be pointed at the player.
            var hobj = new GameObject("TripodProbe_Head");
            hobj.transform.SetParent(_go.transform, false);
            _head = hobj.transform;

            // The head is a stretched sphere, a thin cylinder turned to face +Z as the cowl rim,
            // and three lens spheres near z = 0.42.
            Part(PrimitiveType.Sphere, _head, new Vector3(0f, 0f, -0.05f), new Vector3(0.62f, 0.62f, 1f), body);
            Part(PrimitiveType.Cylinder, _head, new Vector3(0f, 0f, 0.38f), new Vector3(0.66f, 0.06f, 0.66f), body, Quaternion.Euler(90f, 0f, 0f));

            Material lens = LensMaterial();
            Vector3[] glass = new[]
            {
                new Vector3(-0.15f, -0.08f, 0.42f),
                new Vector3(0.15f, -0.08f, 0.42f),
                new Vector3(0f, 0.15f, 0.42f),
            };
            for (int i = 0; i < glass.Length; i++)
                Part(PrimitiveType.Sphere, _head, glass[i], new Vector3(0.2f, 0.2f, 0.12f), lens);

            // The searchlight: a tight cone along +Z, the way the thing is looking.
            var lobj = new GameObject("TripodProbe_Light");
            lobj.transform.SetParent(_head, false);
            lobj.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            _light = lobj.AddComponent<Light>();
            _light.type = LightType.Spot;
            // A range of 21 and a full cone of 26 × 2 + 6 = 58 degrees, so the lit area reaches
            // slightly past the sight cone.
            _light.range = SightRange + 6f;
            _light.spotAngle = SightDeg * 2f + 6f;
            _light.intensity = 3.2f;
            _light.color = new Color(0.82f, 0.93f, 1f);
            _light.shadows = LightShadows.Hard;

            try
            {
                // The whir is optional; if the file is missing or loading fails, _whir stays null
                // and Draw skips the sound.
                if (AssetLoader.HasFile("probe_move.wav"))
                {
                    _whir = hobj.AddComponent<AudioSource>();
                    _whir.clip = AssetLoader.LoadWavFile("probe_move.wav");
                    _whir.loop = true;
                    _whir.spatialBlend = 1f;
                    _whir.minDistance = 3f;
                    _whir.maxDistance = 90f;
                    _whir.volume = 0.8f;
                    _whir.dopplerLevel = 0f;
                    _whir.Play();
                }
            }
            catch { }

            // Filling the mesh at once also sets _total and _sInside before Extend first uses
            // them.
            Draw();
        }

        /// <summary>
        /// Removes the primitive's collider, so the head parts cannot block raycasts such as the
        /// sight check in Look.
        /// </summary>
        private static void Part(PrimitiveType type, Transform parent, Vector3 at, Vector3 scale, Material m, Quaternion? rot = null)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            var col = o.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = at;
            o.transform.localScale = scale;
            if (rot.HasValue) o.transform.localRotation = rot.Value;
            var r = o.GetComponent<MeshRenderer>();
            if (r != null)
            {
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Returns the hood's shared material when available; otherwise it creates one dark
        /// fallback once, flagged so unused-asset unloading keeps it.
        /// </summary>
        private static Material BodyMaterial()
        {
            try
            {
                if (_pod != null && _pod.Parts != null && _pod.Parts.MainHood != null)
                {
                    Renderer r = _pod.Parts.MainHood.GetComponentInChildren<Renderer>();
                    if (r != null && r.sharedMaterial != null) return r.sharedMaterial;
                }
            }
            catch { /* fall through */ }
            if (_bodyMat == null)
            {
                _bodyMat = AssetLoader.CreateSolidMaterial(null, new Color(0.17f, 0.16f, 0.15f), "TripodProbe_Body");
                _bodyMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return _bodyMat;
        }

        /// <summary>
        /// Created once and reused; emission is turned on only when the shader has that property.
        /// </summary>
        private static Material LensMaterial()
        {
            if (_lensMat != null) return _lensMat;
            _lensMat = AssetLoader.CreateSolidMaterial(null, new Color(0.8f, 0.95f, 1f), "TripodProbe_Lens");
            try
            {
                if (_lensMat.HasProperty("_EmissionColor"))
                {
                    _lensMat.EnableKeyword("_EMISSION");
                    _lensMat.SetColor("_EmissionColor", new Color(1.6f, 2f, 2.4f));
                }
            }
            catch { /* some shaders do not */ }
            _lensMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _lensMat;
        }

        /// <summary>
        /// The mesh for this frame: the spine from the Tripod's head to the tip, with
        /// the flex and the wriggle applied, and the head placed at the end of it.
        /// </summary>
        private static void Draw()
        {
            Transform hood = _pod.Parts.HoodPivot;
            // The root end moves with the hood.
            Vector3 root = _pod.GetAimPoint() - hood.up * (_pod.Parts.HoodBounds.extents.y * 0.6f);
            _ctrl[0] = root;

            // Sample the spline down to one point every few centimetres, with the
            // distance along it at each point.
            _curve.Clear();
            _curveS.Clear();
            float total = 0f;
            _sInside = 0f;
            // Curved segments get 14 Catmull-Rom samples and straight ones a single endpoint. Only
            // the first segment includes its start, so shared points are not duplicated, and end
            // segments reuse their own endpoint as the missing neighbour. A path of four markers
            // gives six control points and 15 + 14 + 14 + 1 + 1 = 45 samples.
            for (int i = 0; i < _ctrl.Count - 1; i++)
            {
                Vector3 p0 = _ctrl[Mathf.Max(0, i - 1)], p1 = _ctrl[i], p2 = _ctrl[i + 1], p3 = _ctrl[Mathf.Min(_ctrl.Count - 1, i + 2)];

                // Inside, the route is taken straight from point to point so it
                // follows the markers; outside, it is a smooth Catmull-Rom curve.
                bool inside = i + 1 > _insideFrom;
                int subs = inside ? 1 : 14;
                for (int s = i == 0 ? 0 : 1; s <= subs; s++)
                {
                    float t = (float)s / subs;
                    Vector3 at = inside ? Vector3.Lerp(p1, p2, t) : CatmullRom(p0, p1, p2, p3, t);
                    if (_curve.Count > 0) total += Vector3.Distance(_curve[_curve.Count - 1], at);
                    _curve.Add(at);
                    _curveS.Add(total);
                }
                // The arc length at _ctrl[_insideFrom], the opening, is recorded here.
                if (i + 1 == _insideFrom) _sInside = total;
            }
            _total = total;

            // The lower clamp keeps the tube at least 0.5 m long even when _tipS is zero.
            float tip = Mathf.Clamp(_tipS, 0.5f, _total);

            // Frames along the way: the centre on the curve, and a parallel-transport
            // up so the rings do not twist. The snaking goes along that up vector,
            // so the whole probe wriggles as one.
            Vector3 prev = Vector3.zero, up = Vector3.zero;
            float tt = Time.time;
            for (int r = 0; r < Rings; r++)
            {
                // The rings are spread evenly over the current length, so the whole tube always
                // spans root to tip, packed closer when it is short.
                float s = tip * r / (Rings - 1);
                Vector3 p = At(s);
                // A central difference over 0.8 m, clamped to the drawn length; a zero result
                // falls back to the previous tangent, or down for the first ring.
                Vector3 tng = At(Mathf.Min(tip, s + 0.4f)) - At(Mathf.Max(0f, s - 0.4f));
                if (tng.sqrMagnitude < 1e-6f) tng = prev.sqrMagnitude > 0 ? prev : Vector3.down;
                tng.Normalize();

                if (r == 0)
                {
                    // The first up vector is perpendicular to both the tangent and world up, using
                    // world right when the tangent is vertical.
                    up = Vector3.Cross(tng, Vector3.up);
                    if (up.sqrMagnitude < 1e-4f) up = Vector3.Cross(tng, Vector3.right);
                    up.Normalize();
                }
                else
                {
                    // Rotates the previous up by the turn between tangents, then removes any part
                    // along the tangent, so the rings do not twist.
                    up = Quaternion.FromToRotation(prev, tng) * up;
                    up = (up - tng * Vector3.Dot(up, tng)).normalized;
                }
                prev = tng;
                Vector3 side = Vector3.Cross(tng, up);

                // Only the stretch outside sways; the part inside stays on its path.
                float flexing = s < _sInside - 2f ? 1f : 0f;
                float sway = flexing > 0f
                    ? Mathf.Sin(s * 0.45f - tt * 2.6f) * 0.5f * Mathf.Clamp01(s / 6f) * Mathf.Clamp01((_sInside - 2f - s) / 6f)
                    : 0f;
                p += up * sway;

                // Tapers from 0.42 at the root to 0.2 at the tip, and the positive half of the
                // cosine adds ridges up to 13% wider every 0.5 m.
                float radius = Mathf.Lerp(0.42f, 0.2f, s / Mathf.Max(1f, tip)) * (1f + 0.13f * Mathf.Max(0f, Mathf.Cos(s / 0.5f * Mathf.PI * 2f)));

                for (int k = 0; k < Sides; k++)
                {
                    float a = (float)k / Sides * Mathf.PI * 2f;
                    Vector3 dir = up * Mathf.Cos(a) + side * Mathf.Sin(a);
                    int idx = r * Sides + k;
                    _v[idx] = p + dir * radius;
                    _n[idx] = dir;
                    // The texture repeats along the tube every 2 m of arc length.
                    _uv[idx] = new Vector2((float)k / Sides, s * 0.5f);
                }

                // The last ring lies at the tip, so the head follows it.
                if (r == Rings - 1) PlaceHead(p, tng);
            }

            _mesh.vertices = _v;
            _mesh.normals = _n;
            _mesh.uv = _uv;
            // The vertices move every frame, so the bounds must be recomputed or the tube may be
            // culled wrongly.
            _mesh.RecalculateBounds();

            if (_whir != null)
            {
                bool slide = _stage == Stage.Extend || _stage == Stage.Retract;
                // The volume eases at 1 per second towards 0.85 while sliding and 0.45 while
                // holding still, when the pitch wobbles between 0.7 and 0.9.
                _whir.volume = Mathf.MoveTowards(_whir.volume, slide ? 0.85f : 0.45f, Time.deltaTime);
                _whir.pitch = slide ? 1f : 0.8f + 0.1f * Mathf.Sin(tt * 1.3f);
            }
        }

        private static void PlaceHead(Vector3 p, Vector3 tng)
        {
            if (_head == null) return;
            // The head sits 0.35 m beyond the tip along the tangent.
            _head.position = p + tng * 0.35f;

            Vector3 aim = tng;
            // During Search, or Extend once the tip is inside, the head faces the player after 0.2
            // s of sight and otherwise sweeps. In all other cases it points along the tube.
            if (_stage == Stage.Search || (_stage == Stage.Extend && _tipS > _sInside))
            {
                Vector3 hp;
                if (_seenT > 0.2f && ExplosionVFX.TryGetPlayerHead(out hp))
                    aim = (hp - _head.position).normalized;
                else
                {
                    // Looking about, side to side and up and down.
                    float t = _stage == Stage.Search ? _stageT : 0f;
                    // Yaw swings ±62 degrees over about 15 s, and pitch moves between −22 and 6
                    // degrees over about 20 s. During Extend t stays 0, so the head holds one
                    // fixed offset.
                    float yaw = Mathf.Sin(t * 0.42f) * 62f;
                    float pitch = -8f + Mathf.Sin(t * 0.31f + 1f) * 14f;
                    Vector3 fwd = Flat(tng).sqrMagnitude > 0.01f ? Flat(tng).normalized : Vector3.forward;
                    aim = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.Cross(Vector3.up, fwd)) * fwd;
                }
            }

            if (_lookDir.sqrMagnitude < 0.5f) _lookDir = aim;
            // Turns at a rate of 2.2 per second, so the head swings rather than snapping to the
            // player.
            _lookDir = Vector3.Slerp(_lookDir, aim, Mathf.Min(1f, Time.deltaTime * 2.2f)).normalized;
            _head.rotation = Quaternion.LookRotation(_lookDir, Vector3.up);
        }

        /// <summary>
        /// Each call walks from the start to the first sample whose arc length reaches s and
        /// interpolates inside that step; past the end it returns the last sample.
        /// </summary>
        private static Vector3 At(float s)
        {
            if (_curve.Count == 0) return Vector3.zero;
            if (s <= 0f) return _curve[0];
            for (int i = 1; i < _curve.Count; i++)
            {
                if (_curveS[i] < s) continue;
                float a = _curveS[i] - _curveS[i - 1];
                return Vector3.Lerp(_curve[i - 1], _curve[i], a > 1e-5f ? (s - _curveS[i - 1]) / a : 0f);
            }
            return _curve[_curve.Count - 1];
        }

        /// <summary>
        /// A uniform Catmull-Rom segment: it passes through p1 at t = 0 and through p2 at t = 1.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        // =====================================================================
        // Plumbing
        // =====================================================================

        private static void Scan(float dt)
        {
            // The first attempt comes 2 s after a load and later ones every 3 s. Scanning stops
            // once a map root is found, once it fails, or 60 seconds after the load.
            _sinceLoad += dt;
            _scanT -= dt;
            if (_scanT > 0f) return;
            _scanT = 3f;
            if (_sinceLoad > 60f) { _scanned = true; return; }

            try
            {
                foreach (string name in new[] { "BayonneMap", "FerryMap" })
                {
                    GameObject map = GameObject.Find(name);
                    if (map == null) continue;

                    // Set as soon as one map root exists; the other name is still checked in the
                    // same pass.
                    _scanned = true;
                    foreach (Transform t in map.GetComponentsInChildren<Transform>(true))
                    {
                        string n = t.name;
                        if (n.StartsWith("MK_Basement_"))
                        {
                            // The label is everything after the 12-character prefix.
                            _rooms[n.Substring(12)] = t;
                            continue;
                        }
                        if (!n.StartsWith("MK_Probe_")) continue;

                        // After the 9-character prefix, the label runs to the last underscore and
                        // the number follows it, so "MK_Probe_A_B_2" gives label "A_B" and index
                        // 2. An empty label or a non-numeric suffix is skipped.
                        string rest = n.Substring(9);
                        int us = rest.LastIndexOf('_');
                        int idx;
                        if (us <= 0 || !Int32.TryParse(rest.Substring(us + 1), out idx)) continue;
                        string path = rest.Substring(0, us);

                        SortedDictionary<int, Transform> series;
                        if (!_paths.TryGetValue(path, out series)) { series = new SortedDictionary<int, Transform>(); _paths[path] = series; }
                        // A repeated index replaces the earlier marker.
                        series[idx] = t;
                    }
                    if (_rooms.Count > 0) MelonLogger.Msg("[Probe] " + _rooms.Count + " basements on this map.");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Probe] Marker scan failed: " + ex.Message);
                _scanned = true;
            }
        }

        private static void OneShot(string file, Vector3 at, float vol)
        {
            try
            {
                if (!AssetLoader.HasFile(file)) return;
                AudioClip clip = AssetLoader.LoadWavFile(file);
                if (clip == null) return;
                // A throwaway object at the given point, destroyed 0.3 s after the clip ends.
                var o = new GameObject("TripodProbe_Sfx") { transform = { position = at } };
                var src = o.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.minDistance = 4f;
                src.maxDistance = 120f;
                src.volume = vol;
                src.Play();
                UnityEngine.Object.Destroy(o, clip.length + 0.3f);
            }
            catch { /* no audio */ }
        }

        private static Vector3 GroundAt(Vector3 p)
        {
            RaycastHit wh;
            // Casts from 300 m above down through 700 m; if nothing is hit, the point comes back
            // unchanged.
            if (Physics.Raycast(p + Vector3.up * 300f, Vector3.down, out wh, 700f, ~0, QueryTriggerInteraction.Ignore))
                return wh.point;
            return p;
        }

        /// <summary>
        /// Drops the height, for distances and directions on the flat.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
