/*
 * Runs a scripted scene on the ferry map as a timed phase machine. Tick polls for the map until
 * Setup can cache its markers, crossing lamps, gates, ramps and train, and record their resting
 * poses. StartScene resets that map state and spawns the crowd and up to three waiting tripods.
 * From then on each Tick runs Step, which eases the gates and ramp, flashes the lamps, moves the
 * voices and switches on _phase; Go moves to the next phase and resets its timer. Step computes
 * the ferry pose each frame and FixedTick hands it to DeckRide.Move while the ferry is moving. All
 * state is static and shared, so OnSceneLoaded must run on every load before the next search.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BoneLib;

namespace Tripod_invasion
{
    // Scripted ferry scene on the ferry map. The crowd gathers by the pier while a burning train passes the level crossing.
    // A tripod comes over the hill, looks around and sounds its horn, and the crowd panics onto the ferry. The ferry leaves,
    // and a pod rises out of the river and capsizes it mid-crossing. Swimmers head for the shore and the town burns.
    // Three tripods then close in from behind the player, and the scene hands over to a full hunt.
    public static class FerryScene
    {
        // Map
        private static Transform _root, _ferry, _rampPier, _rampFar, _train, _swimFloor;
        /// <summary>
        /// World rotations captured in Setup; ApplyRamp blends the pier pair and re-expresses the
        /// result relative to how far the ferry has turned since home.
        /// </summary>
        private static Quaternion _rampPierUp, _rampPierDown, _rampFarUp;
        /// <summary>
        /// Positions recorded in Setup; ResetMap returns the ferry and train to them, and the train
        /// is placed as an offset from _trainHome along _railDir.
        /// </summary>
        private static Vector3 _ferryHome, _trainHome;
        private static Quaternion _ferryHomeRot;
        private static Rigidbody _ferryBody;
        private static GameObject _water;
        /// <summary>
        /// Marker transforms keyed by name with the "MK_" prefix removed, so "MK_CrowdArea" is
        /// stored as "CrowdArea"; M reads positions from here.
        /// </summary>
        private static readonly Dictionary<string, Transform> _mk = new Dictionary<string, Transform>();
        /// <summary>
        /// Parallel to _lampSide: entry i is a lamp object and _lampSide[i] is its side, 0 or 1,
        /// which SetLamps uses to alternate the flashing.
        /// </summary>
        private static readonly List<GameObject> _lampOn = new List<GameObject>();
        private static readonly List<int> _lampSide = new List<int>();
        private static readonly List<Light> _crossLights = new List<Light>();
        private static readonly List<Transform> _gates = new List<Transform>();
        /// <summary>
        /// Filled in the same loop as _gates, so index i of each list belongs to the same gate.
        /// </summary>
        private static readonly List<Quaternion> _gateUp = new List<Quaternion>(), _gateDown = new List<Quaternion>();
        private static readonly List<Renderer> _trainCars = new List<Renderer>();
        /// <summary>
        /// _searchT counts down to the next search attempt; _sinceLoad adds up time since load for
        /// the 90 s give-up limit.
        /// </summary>
        private static float _searchT, _sinceLoad;
        private static bool _searched;

        // Scene state
        private static Phase _phase;
        /// <summary>
        /// _t is total scene time and drives the bob and rocking sines; _phaseT is time in the
        /// current phase and is zeroed by Go.
        /// </summary>
        private static float _t, _phaseT, _flashT;
        /// <summary>
        /// _trainDist is metres travelled along the rail, with -1 meaning the train has not started
        /// yet; _railLen is the TrainStart to TrainEnd distance.
        /// </summary>
        private static float _trainDist, _railLen;
        private static Vector3 _railDir, _pierDir, _sideDir;
        /// <summary>
        /// The ferry pose Step computes each frame; FixedTick pushes it onto the deck body only
        /// while _ferryMoving is true.
        /// </summary>
        private static Vector3 _ferryPos, _ferryTarget;
        private static Quaternion _ferryRot;
        /// <summary>
        /// _ferryYaw is degrees about world up relative to the home heading, _roll is degrees about
        /// the ferry's long axis, and _sink is metres taken off the bob height.
        /// </summary>
        private static float _ferrySpeedNow, _ferryYaw, _roll, _sink;
        private static bool _ferryMoving, _playerAboard;
        private static AudioSource _bell, _trainSnd, _hornSnd, _amb, _panicSnd;
        private static bool _horn2, _hill2Walk, _looked, _flipping, _horned;
        private static float _lookT, _rippleT, _huntT, _lightsT;
        /// <summary>
        /// Where the first river pod is spawned; the Rising phase centres its ripples here.
        /// </summary>
        private static Vector3 _risePoint;

        /// <summary>
        /// Set true only at the end of a Setup that found both required markers.
        /// </summary>
        public static bool OnFerryMap { get; private set; }
        /// <summary>
        /// True from StartScene until Stop or BeginHunt.
        /// </summary>
        public static bool Running { get; private set; }
        public static void OnSceneLoaded()
        {
            // Stop comes first because its ResetMap and despawns still need the old references
            // that the next lines null out.
            Stop();
            OnFerryMap = false; _swimFloor = null; _train = null; _rampFar = null; _rampPier = null; _ferry = null; _root = null; _ferryBody = null;
            _water = null; _waterSearched = false; _waterMat = null; _rigBodies = null; _flLogged = false;
            _mk.Clear(); _lampOn.Clear(); _lampSide.Clear(); _crossLights.Clear(); _gates.Clear(); _gateUp.Clear(); _gateDown.Clear(); _trainCars.Clear();
            // The first map search runs one second after the load.
            _searchT = 1f; _sinceLoad = 0f; _searched = false;
        }
        /// <summary>
        /// Polls for the map every 1.5 s and gives up for good once 90 s have passed since the
        /// load, found or not.
        /// </summary>
        private static void Search(float dt)
        {
            if (_searched) return;
            _sinceLoad += dt; _searchT -= dt;
            if (_searchT > 0f) return;
            _searchT = 1.5f;
            // With the timer at 1 s, attempts land at about 1 s, 2.5 s, 4 s and so on; the first
            // attempt after 90 s sets _searched and stops polling.
            if (_sinceLoad > 90f) { _searched = true; return; }
            try
            {
                GameObject map = GameObject.Find("FerryMap");
                if (map == null) return;
                Transform root = map.transform;
                Transform ferry = root.Find("FerryBoat_Root");
                if (ferry == null) return;
                // Set before Setup, so a Setup that bails out on missing markers is not retried
                // and OnFerryMap stays false.
                _searched = true;
                Setup(root, ferry);
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[FerryScene] Map setup failed: " + ex.Message); _searched = true; }
        }
        private static void Setup(Transform root, Transform ferry)
        {
            _root = root; _ferry = ferry;
            // Walks every transform under the map root, including inactive ones, and sorts them by
            // name prefix; a later duplicate marker name overwrites an earlier one.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (n.StartsWith("MK_")) { _mk[n.Substring(3)] = t; }
                else if (n.StartsWith("CrossingLampOn_"))
                {
                    _lampOn.Add(t.gameObject);
                    // A lamp whose name ends in "_0" is side 0; any other suffix counts as side 1.
                    _lampSide.Add(n.EndsWith("_0") ? 0 : 1);
                    t.gameObject.SetActive(false);
                }
                else if (n.StartsWith("CrossingGate_")) _gates.Add(t);
                else if (n.StartsWith("Light_crossing"))
                {
                    Light lt = t.GetComponent<Light>();
                    // Crossing lights start switched off and are switched on only by SetLamps
                    // while flashing.
                    if (lt != null) { lt.enabled = false; _crossLights.Add(lt); }
                }
                else if (n == "SwimFloor") _swimFloor = t;
                else if (n == "FerryTrain_Root") _train = t;
            }
            // Only these two markers are required; any other missing marker makes M return the
            // world origin.
            if (!_mk.ContainsKey("FerryBoardPoint") || !_mk.ContainsKey("CrowdArea"))
            { MelonLoader.MelonLogger.Warning("[FerryScene] Ferry map markers missing."); return; }
            ferry.gameObject.SetActive(true);
            // The home pose is taken before anything moves the ferry, so ResetMap and the yaw and
            // roll maths have a fixed reference.
            _ferryHome = ferry.position; _ferryHomeRot = ferry.rotation;
            _ferryBody = ferry.GetComponent<Rigidbody>();
            if (_ferryBody == null) _ferryBody = DeckRide.MakeDeckBody(ferry.gameObject);
            // Registered only when a body exists; without one the ferry is still posed each Step
            // but FixedTick never moves it.
            if (_ferryBody != null) DeckRide.Register(_ferryBody, "the ferry");
            Vector3 ms = M("FerryBoardPoint"), ce = M("CrowdArea");
            // _pierDir is the horizontal unit direction from the crowd area toward the boarding
            // point; _sideDir is the horizontal perpendicular used to spread people sideways.
            _pierDir = Flat(ms - ce).normalized;
            _sideDir = Vector3.Cross(Vector3.up, _pierDir).normalized;
            // The ramp nearer the boarding point is the one that lowers onto the pier.
            Transform bow = null, stern = null;
            foreach (Transform t in ferry.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "FerryRamp_Bow") bow = t;
                else if (t.name == "FerryRamp_Stern") stern = t;
            }
            if (bow != null && stern != null)
            {
                bool sternNear = Vector3.Distance(stern.position, ms) < Vector3.Distance(bow.position, ms);
                _rampPier = sternNear ? stern : bow; _rampFar = sternNear ? bow : stern;
                _rampPierUp = _rampPier.rotation; _rampFarUp = _rampFar.rotation;
                // The lowered pose points the ramp 12 degrees above horizontal, outward from the
                // ferry centre.
                _rampPierDown = LoweredRotation(_rampPier, Flat(_rampPier.position - ferry.position).normalized, 12f);
                // A ramp value of 1 blends fully to the lowered pose, so the ferry starts with its
                // pier ramp down; Panic later drives it toward 0, which raises it.
                _rampPierK = _rampPierTarget = 1f; ApplyRamp();
            }
            // Gates: the lowered pose lays the arm flat, pointing toward the line through the player spawn.
            Vector3 pc = M("PlayerSpawn"), crestA = M("TripodHill_1");
            for (int i = 0; i < _gates.Count; i++)
            {
                Transform g = _gates[i];
                _gateUp.Add(g.rotation);
                Vector3 gp = g.position;
                Vector3 spawnToCrest = Flat(crestA - pc).normalized;
                // Projects the gate onto the line from the player spawn toward the first hill
                // crest, so across points horizontally from the gate to its nearest point on that
                // line.
                Vector3 playerSide = pc + spawnToCrest * Vector3.Dot(gp - pc, spawnToCrest);
                Vector3 across = Flat(playerSide - gp).normalized;
                _gateDown.Add(GateDownRotation(g, across));
            }
            if (_train != null)
            {
                _trainHome = _train.position;
                // Every renderer under the train, including inactive ones, becomes a place
                // BurnTrain can put flames.
                foreach (Renderer r in _train.GetComponentsInChildren<Renderer>(true)) _trainCars.Add(r);
                Vector3 rs = M("TrainStart"), re = M("TrainEnd");
                // The rail length sets how long the Train phase lasts; the train moves along this
                // direction from wherever it started, not from the TrainStart marker.
                _railDir = Flat(re - rs).normalized; _railLen = Vector3.Distance(rs, re);
            }
            // With FluidLab loaded the swim floor is replaced by a FluidLab water volume.
            if (_swimFloor != null)
            {
                BoxCollider bc = _swimFloor.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    // The volume is centred at y = -6 and is 12 m tall, so its top sits at y = 0,
                    // the same surface height SwimFallback uses.
                    Vector3 wp = _swimFloor.position; wp.y = -6f;
                    _water = FluidLabBridge.AddWaterVolume("FerryRiver_FluidLab", wp, new Vector3(bc.size.x, 12f, bc.size.z));
                    // The swim floor is switched off only when the water volume was created, so
                    // without it the floor stays as the river.
                    if (_water != null) _swimFloor.gameObject.SetActive(false);
                }
            }
            OnFerryMap = true;
            MelonLoader.MelonLogger.Msg("[FerryScene] Ferry Landing map found: ferry docked" + (_water != null ? ", FluidLab water in the river." : " (no FluidLab: tread-water floor in the river)."));
        }
        // The gate mesh's long axis from the mesh bounds, laid flat along 'across'.
        private static Quaternion GateDownRotation(Transform t, Vector3 across)
        {
            // Defaults to world up; when the mesh bounds centre lies more than 0.1 m from the
            // pivot, the pivot-to-centre direction in world space is taken as the arm's long axis.
            Vector3 axis = Vector3.up;
            try
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                if (mf == null) mf = t.GetComponentInChildren<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Vector3 c = mf.sharedMesh.bounds.center;
                    if (c.sqrMagnitude > 0.01f) axis = mf.transform.TransformDirection(c).normalized;
                }
            }
            catch { }
            Vector3 target = Flat(axis);
            // Falls back to across when the axis is almost vertical (flattened length under 0.02)
            // or its flat form points mostly away from across (dot below -0.2).
            if (target.sqrMagnitude < 0.0004f || Vector3.Dot(target.normalized, across) < -0.2f) target = across;
            // FromToRotation gives a world-space turn from the arm axis onto the flat target,
            // applied on top of the gate's current rotation.
            return Quaternion.FromToRotation(axis, target.normalized) * t.rotation;
        }
        // Open pose for the pier ramp: axis rotated pitchDeg toward 'dir'.
        private static Quaternion LoweredRotation(Transform t, Vector3 dir, float pitchDeg)
        {
            Vector3 axis = Vector3.up;
            try
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Vector3 c = mf.sharedMesh.bounds.center;
                    // Unlike GateDownRotation, only the ramp's own MeshFilter is read, and the
                    // axis stays world up if it has none.
                    if (c.sqrMagnitude > 0.01f) axis = t.TransformDirection(c).normalized;
                }
            }
            catch { }
            float pr = pitchDeg * Mathf.Deg2Rad;
            // For 12 degrees the target is about 0.978 along dir plus 0.208 up, a direction tilted
            // 12 degrees above horizontal.
            Vector3 target = (dir * Mathf.Cos(pr) + Vector3.up * Mathf.Sin(pr)).normalized;
            return Quaternion.FromToRotation(axis, target) * t.rotation;
        }

        // ===== Start / stop =====
        public static void StartScene()
        {
            // Without a found map there is nothing to drive, so the player gets a notice and
            // nothing else changes.
            if (!OnFerryMap || _ferry == null) { UberpodCage.Notify("FERRY SCENE MOVIE", "Map invalid. Load the Ferry Landing map (Tripod Invasion Maps) first."); return; }
            Main.StopAndCleanAll();
            ResetMap();
            Running = true; _phase = Phase.Walk1; _t = 0f; _phaseT = 0f;
            _horned = false; _playerAboard = false;
            // Saves the spawn cap only once, with -1 meaning nothing saved, so repeated starts
            // don't overwrite the first value; Stop restores it.
            if (_oldMaxAlive < 0) _oldMaxAlive = Soldiers.MaxAlive;
            // With the default tuning the cap becomes at least 60 + 34 + 20 = 114.
            Soldiers.MaxAlive = Mathf.Max(Soldiers.MaxAlive, CrowdSize + Swimmers + 20);
            SpawnCrowd();
            _riders.Clear(); _deckSpot.Clear();
            _horn2 = false; _hill2Walk = false; _looked = false; _flipping = false; _lookT = 0f;
            // The three hill tripods are placed before the crowd needs them and then hold position
            // until Walk2 and Departing send them to their crests.
            _hill1 = SpawnWaiting("TripodHill_1", 110f);
            _hill2 = SpawnWaiting("TripodHill_2", 120f);
            _hill3w = SpawnWaiting("TripodHill_3", 120f);
            StopVoices();
            // Clearing the clip array makes ScreamClip reload the scream files on first use.
            _screams = null; _burst = 0; _screamT = 0f;
            StartAmbience();
            // Hides the player until UpdateConcealment, every 0.25 s while running, finds a pod
            // close enough to spot them.
            PlayerTargets.ForceHidden = true;
            UberpodCage.Notify("FERRY SCENE", "Everyone's heading down to the ferry. Get to the boat.");
            MelonLoader.MelonLogger.Msg("[FerryScene] Started.");
        }
        public static void Restart()
        {
            // Off the map StartScene just shows its invalid-map notice.
            if (!OnFerryMap) { StartScene(); return; }
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (rig != null && _mk.ContainsKey("PlayerSpawn"))
                    rig.Teleport(M("PlayerSpawn") + Vector3.up * 0.2f, true);
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[FerryScene] Teleport failed: " + ex.Message); }
            StartScene();
        }
        public static void Stop()
        {
            // Returns early only when the scene is not running and no cap is saved; after
            // BeginHunt, Running is false but the cap is still saved, so this cleanup still runs.
            if (!Running && _oldMaxAlive < 0) return;
            Running = false;
            PlayerTargets.ForceHidden = false;
            for (int i = 0; i < _crowd.Count; i++) if (!Soldiers.IsGone(_crowd[i])) Soldiers.Despawn(_crowd[i]);
            for (int i = 0; i < _swim.Count; i++) if (!Soldiers.IsGone(_swim[i])) Soldiers.Despawn(_swim[i]);
            _crowd.Clear(); _swim.Clear();
            if (_oldMaxAlive >= 0) { Soldiers.MaxAlive = _oldMaxAlive; _oldMaxAlive = -1; }
            // The pod references are dropped here, not despawned.
            _hill3w = null; _back3 = null; _back2 = null; _back1 = null; _water2 = null; _water1 = null; _hill3 = null; _hill2 = null; _hill1 = null;
            StopBell(); StopTrainSound();
            for (int i = 0; i < _riders.Count; i++) if (!Soldiers.IsGone(_riders[i])) Soldiers.Despawn(_riders[i]);
            _riders.Clear(); _deckSpot.Clear(); MovieFX.LightsHeld.Clear();
            if (_amb != null) { try { UnityEngine.Object.Destroy(_amb.gameObject); } catch { } _amb = null; }
            StopVoices();
            // Map reset errors are swallowed so Stop always finishes.
            try { ResetMap(); } catch { }
        }
        private static void ResetMap()
        {
            if (_ferry == null) return;
            // Returns the ferry's computed state to home so FixedTick and the next scene start
            // from rest.
            _ferryPos = _ferryHome; _ferryRot = _ferryHomeRot; _ferrySpeedNow = 0f; _ferryYaw = 0f; _roll = 0f; _sink = 0f; _ferryMoving = false;
            _ferry.SetPositionAndRotation(_ferryHome, _ferryHomeRot);
            if (_ferryBody != null) { _ferryBody.position = _ferryHome; _ferryBody.rotation = _ferryHomeRot; }
            // The pier ramp goes back down, the gates back up and the lamps off, matching the
            // state StartScene expects.
            _rampPierK = _rampPierTarget = 1f; ApplyRamp();
            if (_rampFar != null) _rampFar.rotation = _rampFarUp;
            _gateK = _gateTarget = 0f; ApplyGates();
            SetLamps(false, false);
            // -1 tells the Train phase to start the train and its sound on its first frame.
            _trainDist = -1f;
            if (_train != null) _train.position = _trainHome;
        }

        // ===== Tick =====
        public static void Tick(float dt)
        {
            if (!_searched) Search(dt);
            // Water scrolling runs whenever the map is loaded, even with the scene stopped.
            if (OnFerryMap) { try { TickWater(dt); } catch { } }
            if (!Running) return;
            // An exception is logged and Step runs again next frame from the same phase.
            try { Step(dt); }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[FerryScene] " + ex.Message); }
        }
        public static void FixedTick(float dt)
        {
            // The swim fallback adds forces to rigidbodies, so it runs on the fixed step, also
            // while the scene is stopped.
            if (OnFerryMap) { try { SwimFallback(dt); } catch { } }
            if (!Running || _ferryBody == null || !_ferryMoving) return;
            // The body is moved only while the ferry is travelling; while docked it is left where
            // ResetMap put it.
            DeckRide.Move(_ferryBody, _ferryPos, _ferryRot);
        }
        private static void Step(float dt)
        {
            _t += dt; _phaseT += dt;
            Vector3 board = M("FerryBoardPoint");
            // Full gate travel takes 3 s going down (target above the current value) and 7 s going
            // up.
            _gateK = Mathf.MoveTowards(_gateK, _gateTarget, dt / (_gateTarget > _gateK ? 3.0f : 7.0f));
            ApplyGates();
            // The pier ramp takes 5 s for full travel either way.
            _rampPierK = Mathf.MoveTowards(_rampPierK, _rampPierTarget, dt / 5f); ApplyRamp();
            // Crossing lamps flash while the gates are down or moving.
            if (_gateTarget > 0f || _gateK > 0f)
            {
                _flashT -= dt;
                if (_flashT <= 0f) { _flashT = 0.5f; _lampState = !_lampState; SetLamps(true, _lampState); }
            }
            else SetLamps(false, false);
            try { TickVoices(dt); } catch { }
            switch (_phase)
            {
                case Phase.Walk1:
                    // After 9 s of walking the gates start down and the bell starts.
                    if (_phaseT > 9f) { _gateTarget = 1f; StartBell(); Go(Phase.GatesDown); }
                    break;
                case Phase.GatesDown:
                    // Runs only in the first 0.2 s of the phase, a few frames, which is enough to
                    // hand out new goals.
                    if (_phaseT < 0.2f) HoldCrowdAtTracks();
                    // The train waits until the gates are fully down and at least 4 s have passed.
                    if (_gateK >= 0.999f && _phaseT > 4f) Go(Phase.Train);
                    break;
                case Phase.Train:
                    // Without a train the phase is skipped and the gates go straight back up.
                    if (_train == null) { _gateTarget = 0f; Go(Phase.GatesUp); break; }
                    if (_trainDist < 0f) { _trainDist = 0f; StartTrainSound(); }
                    // At the default 34 m/s, a 600 m rail gives the horn at 160 m and the train
                    // ends its run at 860 m, about 25 s.
                    _trainDist += TrainSpeed * dt;
                    _train.position = _trainHome + _railDir * _trainDist;
                    // The horn plays once, 140 m before the midpoint of the rail.
                    if (!_horn2 && _trainDist > _railLen * 0.5f - 140f)
                    {
                        // The train's own horn before the crossing.
                        _horn2 = true;
                        if (_hornSnd != null) { try { _hornSnd.Play(); } catch { } }
                    }
                    BurnTrain(dt);
                    // The train runs 260 m past the rail length before it is sent home and the
                    // gates lift.
                    if (_trainDist > _railLen + 260f)
                    {
                        _train.position = _trainHome; StopTrainSound();
                        _gateTarget = 0f; Go(Phase.GatesUp);
                    }
                    break;
                case Phase.GatesUp:
                    // Waits until the gates are fully up, about 7 s, before the crowd moves to
                    // queue.
                    if (_gateK <= 0.001f)
                    {
                        StopBell();
                        for (int i = 0; i < _crowd.Count; i++)
                            if (Soldiers.IsFree(_crowd[i])) Soldiers.SetGoal(_crowd[i], QueueSpot(i), UnityEngine.Random.Range(0.4f, 0.55f));
                        Go(Phase.Walk2);
                    }
                    break;
                case Phase.Walk2:
                    if (_phaseT > 6f)
                    {
                        if (_hill1 == null) _hill1 = SpawnWaiting("TripodHill_1", 110f);
                        WalkToCrest(_hill1, "TripodHill_1");
                        Go(Phase.Horn);
                    }
                    break;
                case Phase.Horn:
                    // If the hill tripod is missing or dead, the look and horn are skipped and the
                    // panic starts at once.
                    if (_hill1 == null || _hill1.IsDead) { StartPanic(); break; }
                    // The look begins when the tripod reports its scripted walk done, or after 90
                    // s in this phase.
                    if (!_looked && (_hill1.ArrivedAtScript || _phaseT > 90f))
                    {
                        _lookT += dt;
                        Vector3 hp = _hill1.GroundPosition;
                        Vector3 forward = Flat(M("CrowdArea") - hp).normalized;
                        Vector3 side = Vector3.Cross(Vector3.up, forward);
                        // The sweep weight follows one full sine cycle over 7 s, reaching 0.9 of
                        // the side vector either way, so the look swings left and right once.
                        float sweep = Mathf.Sin(_lookT / 7f * Mathf.PI * 2f) * 0.9f;
                        // The look point is 200 m out in the swept direction and 5 m up.
                        _hill1.ScriptLook = hp + (forward + side * sweep).normalized * 200f + Vector3.up * 5f;
                        if (_lookT > 7f) { _looked = true; _hill1.ScriptLook = M("CrowdArea"); }
                    }
                    if (_looked && !_horned)
                    {
                        // The horn starts a 3 s countdown during which the tripod's lights stay
                        // held.
                        _hill1.HornNow(); _horned = true; _lightsT = 3f;
                    }
                    if (_horned)
                    {
                        _lightsT -= dt;
                        if (_lightsT <= 0f)
                        {
                            MovieFX.LightsHeld.Remove(_hill1); _hill1.ScriptLook = null;
                            // Lerp at 0.35 from the crowd area gives a point 35% of the way from
                            // the crowd toward the tripod, so it walks most of the way in.
                            Vector3 a = Vector3.Lerp(M("CrowdArea"), _hill1.GroundPosition, 0.35f);
                            a.y = GroundHeight(a); _hill1.ScriptWalkTo(a);
                            // StartPanic sees _horned already true and doesn't horn again; it then
                            // switches the phase, so this runs once.
                            StartPanic();
                        }
                    }
                    break;
                case Phase.Panic:
                    BoardCrowd(board);
                    // After 22 s of boarding the pier ramp starts to rise.
                    if (_phaseT > 22f) { _rampPierTarget = 0f; Go(Phase.Departing); }
                    break;
                case Phase.Departing:
                    BoardCrowd(board);
                    // 5.5 s is more than the 5 s ramp travel, so the ramp is fully up when the
                    // ferry leaves.
                    if (_phaseT > 5.5f)
                    {
                        // The player counts as aboard only if DeckRide reports the ferry body as
                        // the current deck.
                        _playerAboard = _ferryBody != null && DeckRide.CurrentDeck == _ferryBody;
                        UberpodCage.Notify("FERRY", _playerAboard ? "You made it aboard. The ferry is leaving early." : "The ferry left without you.");
                        _ferryTarget = M("FerryCapsize"); _ferryMoving = true;
                        // Anyone already standing on the deck is made to ride, even if BoardCrowd
                        // never gave them a spot.
                        BoardEveryoneOnDeck();
                        if (_hill2 != null) { WalkToCrest(_hill2, "TripodHill_2"); MovieFX.LightsHeld.Remove(_hill2); }
                        if (_hill3w != null) { WalkToCrest(_hill3w, "TripodHill_3"); MovieFX.LightsHeld.Remove(_hill3w); }
                        // _hill3 is the reference BurnTown and BeginHunt use, so the third hill
                        // tripod joins them only from here.
                        _hill3 = _hill3w;
                        for (int i = 0; i < _crowd.Count; i++)
                            if (Soldiers.IsFree(_crowd[i])) Soldiers.SetGoal(_crowd[i], RandomPlaza(), 1.2f);
                        PlayOneShotAt("shiphorn", _ferryPos, 1.0f);
                        Go(Phase.Crossing);
                    }
                    break;
                case Phase.Crossing:
                {
                    // rem is the horizontal distance left to the capsize marker, measured before
                    // this frame's move.
                    float rem = SteerFerry(dt); Bob(dt);
                    // Once within 140 m, the first river pod is spawned once.
                    if (rem < 140f && _water1 == null)
                    {
                        Vector3 nz = Vector3.Cross(Vector3.up, Flat(_ferryRot * Vector3.forward)).normalized;
                        // The rise point is 25 m ahead of the ferry toward its target and 30 m to
                        // one side of its heading, at the water line.
                        _risePoint = _ferryPos + Flat(_ferryTarget - _ferryPos).normalized * 25f + nz * 30f;
                        _risePoint.y = 0f;
                        _water1 = SpawnPod(_risePoint, PodKind.Uberpod);
                        if (_water1 != null)
                        {
                            // The pod is set to rise head first over 34 s, facing the ferry, with
                            // its lights held.
                            _water1.HeadFirstRise = true; _water1.HeadFirstSeconds = 34f; _water1.FaceTowards(_ferryPos);
                            MovieFX.LightsHeld.Add(_water1);
                        }
                        Go(Phase.Rising);
                    }
                    break;
                }
                case Phase.Rising:
                {
                    // The ferry creeps at a quarter of its speed while the pod rises and stops
                    // once the flip begins; SteerFerry still eases it down at 0.35 m/s².
                    SteerFerry(dt, _flipping ? 0f : 0.25f);
                    Ripples(dt, _risePoint, 1f);
                    if (_water1 != null && !_water1.IsDead) _water1.RiseFace = _ferryPos;
                    if (!_flipping)
                    {
                        Vector3 head;
                        // Without the player's head the reference height is 4 m above the ferry.
                        float headY = ExplosionVFX.TryGetPlayerHead(out head) ? head.y : _ferryPos.y + 4f;
                        // With no living pod the aim height is 999, so the flip test passes
                        // anyway.
                        float aimY = _water1 != null && !_water1.IsDead ? _water1.GetAimPoint().y : 999f;
                        // The rocking amplitude grows linearly to 6 degrees over the first 12 s of
                        // the phase.
                        float amp = Mathf.Min(1f, _phaseT / 12f) * 6f;
                        _roll = Mathf.Sin(_t * 0.9f) * amp;
                        // The flip starts when the pod's aim point is 2 m above the player's head,
                        // after 60 s, or when the pod is gone.
                        if (aimY > headY + 2f || _phaseT > 60f || _water1 == null || _water1.IsDead)
                        { _flipping = true; _burst = 8; _screamT = 0.2f; }
                    }
                    else
                    {
                        // Roll heads for 172 degrees at 32 degrees a second, about 5.4 s from
                        // level, while the hull sinks 3.2 m at 0.7 m/s.
                        _roll = Mathf.MoveTowards(_roll, 172f, dt * 32f);
                        _sink = Mathf.MoveTowards(_sink, 3.2f, dt * 0.7f);
                    }
                    Bob(dt);
                    // Swimmers appear once the roll passes 70 degrees, only if none exist yet.
                    if (_roll > 70f && _swim.Count == 0) SpawnSwimmers();
                    // && binds tighter than ||, so this is: pod gone or done emerging, roll past
                    // 168 and flipping; or simply 120 s in the phase.
                    if ((_water1 == null || _water1.IsDead || !_water1.IsEmerging) && _roll > 168f && _flipping || _phaseT > 120f)
                    {
                        if (_swim.Count == 0) SpawnSwimmers();
                        if (_water1 != null) { MovieFX.LightsHeld.Remove(_water1); _water1.HornNow(); }
                        // Zero makes the first swimmer hunt happen on the next Aftermath frame.
                        _huntT = 0f;
                        UberpodCage.Notify("FERRY", "Swim for the shore!");
                        Go(Phase.Aftermath);
                    }
                    break;
                }
                case Phase.Aftermath:
                {
                    // The wreck keeps settling toward 4.5 m at 5 cm a second.
                    _sink = Mathf.MoveTowards(_sink, 4.5f, dt * 0.05f);
                    Bob(dt);
                    _huntT -= dt;
                    // Every 6 s each river pod is sent toward the densest group of swimmers.
                    if (_huntT <= 0f) { _huntT = 6f; HuntSwimmers(_water1); HuntSwimmers(_water2); }
                    // The second river pod arrives 15 s into the aftermath, once.
                    if (_phaseT > 15f && _water2 == null)
                    {
                        _water2 = SpawnPod(M("TripodWater_2"), PodKind.Uberpod);
                        if (_water2 != null) { _water2.HeadFirstRise = true; _water2.HeadFirstSeconds = 22f; _water2.FaceTowards(_ferryPos); }
                    }
                    BurnTown(dt);
                    Vector3 h;
                    // Grouped as: head found, higher than 1.2 m, over 60 m from the wreck and 25 s
                    // in the phase; or 180 s in the phase regardless.
                    if (ExplosionVFX.TryGetPlayerHead(out h) && h.y > 1.2f && Flat(h - _ferryPos).magnitude > 60f && _phaseT > 25f || _phaseT > 180f)
                    { StartFinale(); }
                    break;
                }
                case Phase.Finale:
                {
                    _huntT -= dt;
                    if (_huntT <= 0f) { _huntT = 6f; HuntSwimmers(_water1); HuntSwimmers(_water2); }
                    BurnTown(dt);
                    bool arrived = true;
                    TripodController[] backs = new TripodController[] { _back1, _back2, _back3 };
                    for (int i = 0; i < 3; i++)
                        if (backs[i] != null && !backs[i].IsDead && !backs[i].ArrivedAtScript) arrived = false;
                    // Waits at most 75 s for the three pods before the hunt starts.
                    if (arrived || _phaseT > 75f) BeginHunt();
                    break;
                }
            }
            if (_ferryMoving)
            {
                // The roll axis is the ferry's home forward turned by the current yaw and
                // flattened, so roll turns the hull about its own long axis.
                Vector3 tiltAx = Flat(Quaternion.AngleAxis(_ferryYaw, Vector3.up) * (_ferryHomeRot * Vector3.forward)).normalized;
                // Built as roll about that axis, then yaw about up, then the home rotation; at
                // zero yaw and roll the ferry keeps its home rotation.
                _ferryRot = Quaternion.AngleAxis(_roll, tiltAx) * Quaternion.AngleAxis(_ferryYaw, Vector3.up) * _ferryHomeRot;
            }
            // Checked because BeginHunt can clear Running during this same Step.
            if (Running) UpdateConcealment(dt);
        }
        private static void Go(Phase p) { _phase = p; _phaseT = 0f; }
        // Gently steers +Z toward the target (smooth turn), slows down over the last 60 m.
        private static float SteerFerry(float dt, float speedScale = 1f)
        {
            Vector3 to = Flat(_ferryTarget - _ferryPos);
            float dist = to.magnitude;
            // Within 60 m the wanted speed falls linearly to 0.6 m/s; at 30 m that gives Lerp(0.6,
            // 5.5, 0.5) = 3.05 m/s, then scaled by speedScale.
            float want = (dist > 60f ? FerrySpeed : Mathf.Lerp(0.6f, FerrySpeed, dist / 60f)) * speedScale;
            // Speed changes by at most 0.35 m/s each second, so starts and stops are gradual.
            _ferrySpeedNow = Mathf.MoveTowards(_ferrySpeedNow, want, dt * 0.35f);
            if (dist > 0.5f)
            {
                Vector3 dir = to / dist;
                float wantYaw = Vector3.SignedAngle(Flat(_ferryHomeRot * Vector3.forward), dir, Vector3.up);
                // Folds the angle into plus or minus 90 degrees, so a target at 150 degrees gives
                // -30 and the hull travels end-first instead of turning round.
                if (wantYaw > 90f) wantYaw -= 180f; else if (wantYaw < -90f) wantYaw += 180f;
                // Yaw turns 2.5 degrees a second toward the wanted angle.
                _ferryYaw = Mathf.MoveTowardsAngle(_ferryYaw, wantYaw, dt * 2.5f);
                // The position always moves straight at the target; yaw only sets how the hull is
                // oriented.
                _ferryPos += dir * _ferrySpeedNow * dt;
            }
            return dist;
        }
        // A ripple ring and a splash around a point, every 0.7 s.
        private static void Ripples(float dt, Vector3 p, float strength)
        {
            _rippleT -= dt;
            if (_rippleT > 0f) return;
            _rippleT = 0.7f;
            try
            {
                // A ring 6 to 14 m across, scaled by strength, plus a splash within 10 m of the
                // point, both at water level y = 0.
                BattleFX.WaterRing(new Vector3(p.x, 0f, p.z), UnityEngine.Random.Range(6f, 14f) * strength, LiquidKind.Water);
                Vector2 off = UnityEngine.Random.insideUnitCircle * 10f;
                BattleFX.WaterSplash(new Vector3(p.x + off.x, 0f, p.z + off.y), 2.5f * strength, LiquidKind.Water);
            }
            catch { }
        }
        private static void HoldCrowdAtTracks()
        {
            // Builds the track line from TrainStart along the flat rail direction.
            Vector3 a = M("TrainStart"), b = Flat(M("TrainEnd") - a).normalized;
            for (int i = 0; i < _crowd.Count; i++)
            {
                Soldier s = _crowd[i];
                if (!Soldiers.IsFree(s)) continue;
                Vector3 p = Soldiers.PosOf(s);
                Vector3 p2 = a + b * Vector3.Dot(p - a, b);
                Vector3 away = Flat(p - p2);
                // Anyone closer than 9 m to the track line is sent out to 9 to 14 m, staying on
                // their own side.
                if (away.magnitude < 9f) Soldiers.SetGoal(s, p2 + away.normalized * UnityEngine.Random.Range(9f, 14f), 0.4f);
            }
        }
        /// <summary>
        /// Finds the densest cluster: for each living swimmer it counts living swimmers within 30
        /// m, itself included, and walks the pod to the first swimmer with the highest count.
        /// </summary>
        private static void HuntSwimmers(TripodController t)
        {
            if (t == null || t.IsDead || t.IsEmerging) return;
            Vector3 best = Vector3.zero; int bestN = 0;
            for (int i = 0; i < _swim.Count; i++)
            {
                if (Soldiers.IsGone(_swim[i])) continue;
                Vector3 p = Soldiers.PosOf(_swim[i]);
                int n = 0;
                for (int j = 0; j < _swim.Count; j++)
                    if (!Soldiers.IsGone(_swim[j]) && (Soldiers.PosOf(_swim[j]) - p).sqrMagnitude < 30f * 30f) n++;
                if (n > bestN) { bestN = n; best = p; }
            }
            // With no swimmers left the pod's scripted walk is cleared.
            if (bestN > 0) t.ScriptWalkTo(best); else t.ScriptWalkTo(null);
        }
        // The town behind the pier gets hit by the hill tripods on a timer.
        private static void BurnTown(float dt)
        {
            _attackT -= dt;
            if (_attackT > 0f) return;
            // A new strike every 6 to 11 s.
            _attackT = UnityEngine.Random.Range(6f, 11f);
            // The target is 20 to 160 m inland of the crowd area and up to 90 m to either side.
            Vector3 target = M("CrowdArea") - _pierDir * UnityEngine.Random.Range(20f, 160f) + _sideDir * UnityEngine.Random.Range(-90f, 90f);
            TripodController[] tr = new TripodController[] { _hill1, _hill2, _hill3 };
            TripodController t = tr[UnityEngine.Random.Range(0, 3)];
            // One of the three hill pods is picked at random; if that slot is empty, dead or
            // emerging, this cycle has no strike.
            if (t != null && !t.IsDead && !t.IsEmerging) t.RequestAttackPoint(target, 900f, true);
        }
        // Three tripods land behind the player, on the side away from the ferry, and walk in.
        private static void StartFinale()
        {
            Vector3 head;
            // Without the player's head, the swim shore marker stands in as the reference point.
            if (!ExplosionVFX.TryGetPlayerHead(out head)) head = M("SwimShore");
            Vector3 away = Flat(head - _ferryPos);
            // If the player is within 1 m of the ferry horizontally, the pier direction is used
            // instead.
            if (away.sqrMagnitude < 1f) away = _pierDir;
            away.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, away);
            // Side offsets 0, -70 and 75 spread the three pods across the hill behind the player.
            _back1 = SpawnBehind(head, away, side, 0f);
            _back2 = SpawnBehind(head, away, side, -70f);
            _back3 = SpawnBehind(head, away, side, 75f);
            UberpodCage.Notify("FERRY", "Something is coming over the hill behind you...");
            Go(Phase.Finale);
        }
        private static TripodController SpawnBehind(Vector3 head, Vector3 away, Vector3 side, float sideOff)
        {
            // Lands 190 m beyond the player on the far side from the ferry, on the ground.
            Vector3 land = head + away * 190f + side * sideOff; land.y = GroundHeight(land);
            TripodController t = SpawnPod(land, PodKind.Tripod);
            if (t != null)
            {
                t.FaceTowards(head); t.StandNow();
                // Then walks to 70 m from the player, with its side offset scaled by 0.6, so -70
                // becomes -42.
                Vector3 hunt = head + away * 70f + side * sideOff * 0.6f; hunt.y = GroundHeight(hunt);
                t.ScriptWalkTo(hunt);
            }
            return t;
        }
        private static bool TryGround(Vector3 p, out float y)
        {
            y = p.y;
            // Casts from y = 800 down 1600 m on all layers, ignoring triggers; on a miss y keeps
            // the point's own height and false is returned.
            if (Physics.Raycast(new Vector3(p.x, 800f, p.z), Vector3.down, out RaycastHit hit, 1600f, ~0, QueryTriggerInteraction.Ignore))
            { y = hit.point.y; return true; }
            return false;
        }
        // Ground height under a point, or the point's own height if the ray hits nothing.
        private static float GroundHeight(Vector3 p)
        {
            // Same idea with a ray from y = 600 down 1200 m, returning only the height.
            if (Physics.Raycast(new Vector3(p.x, 600f, p.z), Vector3.down, out RaycastHit hit, 1200f, ~0, QueryTriggerInteraction.Ignore)) return hit.point.y;
            return p.y;
        }
        private static void BeginHunt()
        {
            // All eight pod slots are released from their scripted walks and held lights, so
            // normal behaviour takes over.
            TripodController[] pods = new TripodController[] { _hill1, _hill2, _hill3, _water1, _water2, _back1, _back2, _back3 };
            for (int i = 0; i < pods.Length; i++)
                if (pods[i] != null && !pods[i].IsDead) { pods[i].ScriptWalkTo(null); MovieFX.LightsHeld.Remove(pods[i]); }
            // Crowd, swimmers, riders and the raised spawn cap are left as they are; Stop is what
            // later despawns them and restores the cap.
            Running = false;
            PlayerTargets.ForceHidden = false;
            if (_amb != null) { try { UnityEngine.Object.Destroy(_amb.gameObject); } catch { } _amb = null; }
            StopVoices();
            UberpodCage.Notify("THE HUNT", "They're hunting you now. Run. Hide. Stay out of sight.");
            Main.BeginHuntAfterFerry();
            MelonLoader.MelonLogger.Msg("[FerryScene] Scripted scene over: full hunt.");
        }

        // ===== Water around the crossing (texture scroll, plus a swimming fallback when FluidLab doesn't have the player) =====
        // The map's water material flows by scrolling its texture offsets.
        private static bool _waterSearched, _flLogged, _fallbackLogged;
        private static float _waterScroll, _underT;
        private static Material _waterMat;
        private static object _flMod;
        private static System.Reflection.FieldInfo _flHead;
        private static System.Reflection.PropertyInfo _flSub;
        private static Rigidbody[] _rigBodies;
        private static Rigidbody _rbPelvis, _rbL, _rbR;
        private static void TickWater(float dt)
        {
            if (!_waterSearched)
            {
                _waterSearched = true;
                // Looks once per load for the first renderer under the map whose shared material
                // name starts with "Map_Water".
                if (_root != null)
                    foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true))
                        if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Map_Water")) { _waterMat = r.sharedMaterial; break; }
            }
            if (_waterMat == null) return;
            _waterScroll += dt;
            // The offset grows 0.011 and 0.017 units a second, so after 100 s it is (1.1, 1.7).
            Vector2 off = new Vector2(_waterScroll * 0.011f, _waterScroll * 0.017f);
            // Both texture property names are set when present; the shared material changes for
            // every renderer using it.
            if (_waterMat.HasProperty("_BaseMap")) _waterMat.SetTextureOffset("_BaseMap", off);
            if (_waterMat.HasProperty("_MainTex")) _waterMat.SetTextureOffset("_MainTex", off);
        }
        // 1 in FluidLab's submerged liquid, 0 not, -1 unknown.
        private static int FluidLabHasPlayer()
        {
            try
            {
                if (_flMod == null)
                {
                    // Finds the mod by its registered name and caches it; while it isn't found,
                    // _flMod stays null and the list is scanned again on each call.
                    foreach (MelonLoader.MelonMod m in MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons)
                        if (m.Info != null && m.Info.Name == "Fluid Lab") { _flMod = m; break; }
                    if (_flMod == null) return -1;
                    // The private head field is read by reflection; if it is absent every call
                    // returns -1.
                    _flHead = _flMod.GetType().GetField("_headVoxelBody", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                }
                if (_flHead == null) return -1;
                object vb = _flHead.GetValue(_flMod);
                // No head body means the player isn't in the mod's liquid.
                if (vb == null) return 0;
                if (_flSub == null) _flSub = vb.GetType().GetProperty("SubmergedLiquid");
                if (_flSub == null) return -1;
                return _flSub.GetValue(vb) != null ? 1 : 0;
            }
            catch { return -1; }
        }
        // When the player's head is in the river over the swim floor and FluidLab doesn't have them: lift the rig's bodies
        // toward the surface and damp them, and turn hand strokes under water into a push on the pelvis.
        private static void SwimFallback(float fdt)
        {
            // Helps only when the head is within 1.4 m of the surface at y = 0 and not on the
            // upright deck (within 7 m of the ferry with roll under 60 degrees), over the swim
            // floor's footprint.
            Vector3 head;
            if (!ExplosionVFX.TryGetPlayerHead(out head)) return;
            float wy = 0f; // still river water
            bool under = head.y <= wy + 1.4f && !(Flat(head - _ferryPos).magnitude < 7f && _roll < 60f);
            if (!under) { _underT = 0f; return; }
            if (_swimFloor == null) return;
            BoxCollider bc = _swimFloor.GetComponent<BoxCollider>();
            if (bc == null) return;
            Vector3 wp = _swimFloor.position;
            // Leaving the floor's footprint, half the box size either side of its position, also
            // resets the in-water timer.
            if (Mathf.Abs(head.x - wp.x) > bc.size.x * 0.5f || Mathf.Abs(head.z - wp.z) > bc.size.z * 0.5f) { _underT = 0f; return; }
            int fl = FluidLabHasPlayer();
            _underT += fdt;
            // Logs once, after more than 1 s in the water, which swimming is in charge.
            if (!_flLogged && _underT > 1f)
            {
                _flLogged = true;
                MelonLoader.MelonLogger.Msg("[FerryScene] You're in the river. FluidLab " + (fl == 1 ? "has you (its swimming)." : fl == 0 ? "doesn't see you in its water: the mod's own swimming takes over." : "can't be read: the mod's own swimming takes over."));
            }
            // The fallback does nothing while the mod reports the player in its liquid; unknown
            // (-1) or absent (0) both fall through.
            if (fl == 1) return;
            // FluidLab didn't take the player: the mod keeps you afloat instead.
            if (_rigBodies == null || _rigBodies.Length == 0 || _rigBodies[0] == null)
            {
                var pr = BoneLib.Player.PhysicsRig;
                if (pr == null) return;
                var all = pr.GetComponentsInChildren<Rigidbody>();
                _rigBodies = new Rigidbody[all.Length];
                for (int i = 0; i < all.Length; i++) _rigBodies[i] = all[i];
                try { _rbL = pr.leftHand.rb; _rbR = pr.rightHand.rb; _rbPelvis = pr.torso.rbPelvis; } catch { }
            }
            Vector3 avgV = Vector3.zero;
            Vector3 pv = _rbPelvis != null ? _rbPelvis.velocity : Vector3.zero;
            // Hands below the surface add their velocity relative to the pelvis, giving the stroke
            // direction.
            if (_rbL != null && _rbL.worldCenterOfMass.y < wy) avgV += _rbL.velocity - pv;
            if (_rbR != null && _rbR.worldCenterOfMass.y < wy) avgV += _rbR.velocity - pv;
            for (int i = 0; i < _rigBodies.Length; i++)
            {
                Rigidbody rb = _rigBodies[i];
                if (rb == null || rb.isKinematic) continue;
                float depth = wy - rb.worldCenterOfMass.y;
                if (depth <= -0.2f) continue;
                // The weight is 0 when a body's centre is 0.2 m above the surface and 1 at 0.4 m
                // below; at 0.1 m below it is 0.5.
                float w = Mathf.Clamp01((depth + 0.2f) / 0.6f);
                // Lifts up to 1.12 g, so a fully submerged body rises gently against gravity; at
                // weight 0.5 the lift is about 5.5 m/s².
                rb.AddForce(Vector3.up * 9.81f * 1.12f * w, ForceMode.Acceleration);
                // Damping at weight 0.5 and a 0.02 s step keeps 98.4% of the velocity per step.
                rb.velocity *= 1f - Mathf.Clamp01(1.6f * w * fdt);
            }
            // The pelvis is pushed opposite the strokes at 2.2 times their speed, capped at 9
            // m/s², so hands moving back at 2 m/s give 4.4 m/s² forward.
            if (_rbPelvis != null && avgV.sqrMagnitude > 0.01f) _rbPelvis.AddForce(Vector3.ClampMagnitude(-avgV * 2.2f, 9f), ForceMode.Acceleration);
            if (!_fallbackLogged)
            {
                _fallbackLogged = true;
            }
        }
        // Anyone from the crowd standing on the deck when the ferry leaves rides along with it.
        private static void BoardEveryoneOnDeck()
        {
            if (_ferry == null) return;
            for (int i = 0; i < _crowd.Count; i++)
            {
                Soldier s = _crowd[i];
                if (Soldiers.IsGone(s) || Soldiers.IsRiding(s)) continue;
                Vector3 lp = _ferry.InverseTransformPoint(Soldiers.PosOf(s));
                // The deck is a box in ferry space, 6.5 m either side of the centre line and 32 m
                // along it, with the person above y = 0.3.
                if (Mathf.Abs(lp.x) < 6.5f && Mathf.Abs(lp.z) < 32f && Soldiers.PosOf(s).y > 0.3f)
                { Soldiers.Ride(s, _ferry); if (!_riders.Contains(s)) _riders.Add(s); }
            }
        }
        private static TripodController SpawnWaiting(string marker, float back)
        {
            if (!_mk.ContainsKey(marker)) return null;
            Vector3 crest = M(marker);
            Vector3 target = M("CrowdArea"), dir = Flat(crest - target).normalized;
            Vector3 p = crest + dir * back;
            // Step in toward the crest until the ray finds ground.
            float y;
            // Starts back metres beyond the crest away from the crowd and steps 10 m in toward the
            // crest until a ray hits, so back 110 tries 110, 100 and so on down to 30.
            for (float k = back; k >= 30f; k -= 10f)
            {
                p = crest + dir * k;
                if (TryGround(p, out y)) { p.y = y; break; }
                p.y = float.NaN;
            }
            // If no ray hit at any step, the pod stands on the ground at the crest itself.
            if (float.IsNaN(p.y)) { p = crest; p.y = GroundHeight(p); }
            TripodController t = SpawnPod(p, PodKind.Tripod);
            if (t == null) return null;
            t.FaceTowards(crest);
            // The pod's own spawn point is its scripted walk target, and its lights are held until
            // the scene releases them.
            t.StandNow(); t.ScriptWalkTo(p);
            MovieFX.LightsHeld.Add(t);
            return t;
        }
        private static void WalkToCrest(TripodController t, string marker)
        {
            if (t == null || !_mk.ContainsKey(marker)) return;
            Vector3 crest = M(marker);
            Vector3 dir = Flat(crest - M("CrowdArea")).normalized;
            // The crest walk stops 25 m short of the crest on the crowd's side.
            Vector3 p = crest - dir * 25f; p.y = GroundHeight(p);
            t.ScriptWalkTo(p);
        }
        // ===== Train sound (train_pass.wav loops on the train; trainhorn.wav is the train's own horn) =====
        private static void StartTrainSound()
        {
            // Stopping first destroys any earlier sources so a restart never stacks them.
            StopTrainSound();
            if (_train == null) return;
            try
            {
                if (AssetLoader.HasFile("train_pass.wav"))
                {
                    AudioClip cl = AssetLoader.LoadWavFile("train_pass.wav");
                    GameObject go = new GameObject("FerryScene_TrainSound");
                    // Both sources are parented to the train so the sound travels with it.
                    go.transform.SetParent(_train, false);
                    _trainSnd = go.AddComponent<AudioSource>();
                    _trainSnd.clip = cl; _trainSnd.loop = true; _trainSnd.spatialBlend = 1f;
                    _trainSnd.rolloffMode = AudioRolloffMode.Logarithmic; _trainSnd.minDistance = 20f; _trainSnd.maxDistance = 900f;
                    _trainSnd.dopplerLevel = 1f; _trainSnd.spread = 60f; _trainSnd.volume = 1f; _trainSnd.Play();
                }
                if (AssetLoader.HasFile("trainhorn.wav"))
                {
                    AudioClip cl = AssetLoader.LoadWavFile("trainhorn.wav");
                    GameObject go = new GameObject("FerryScene_TrainHorn");
                    go.transform.SetParent(_train, false);
                    _hornSnd = go.AddComponent<AudioSource>();
                    _hornSnd.clip = cl; _hornSnd.spatialBlend = 1f;
                    _hornSnd.minDistance = 60f; _hornSnd.maxDistance = 2500f;
                    // The horn plays once as soon as it is created, and Step plays it again near
                    // the crossing.
                    _hornSnd.dopplerLevel = 1f; _hornSnd.volume = 1f; _hornSnd.Play();
                }
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[FerryScene] Train sound: " + ex.Message); }
        }
        private static void StopTrainSound()
        {
            try { if (_trainSnd != null) UnityEngine.Object.Destroy(_trainSnd.gameObject); } catch { }
            try { if (_hornSnd != null) UnityEngine.Object.Destroy(_hornSnd.gameObject); } catch { }
            _hornSnd = null; _trainSnd = null;
        }
        private static void StartBell()
        {
            try
            {
                // Only one bell exists at a time; a second StartBell is ignored while it plays.
                if (_bell != null || !AssetLoader.HasFile("crossingbell.wav")) return;
                AudioClip cl = AssetLoader.LoadWavFile("crossingbell.wav");
                if (cl == null) return;
                // Sits on the first crossing lamp, or at the TrainStart marker when there are no
                // lamps.
                Vector3 at = _lampOn.Count > 0 && _lampOn[0] != null ? _lampOn[0].transform.position : M("TrainStart");
                GameObject go = new GameObject("FerryScene_CrossingBell") { transform = { position = at } };
                _bell = go.AddComponent<AudioSource>();
                _bell.clip = cl; _bell.loop = true; _bell.spatialBlend = 1f; _bell.minDistance = 15f; _bell.maxDistance = 400f; _bell.volume = 0.9f; _bell.Play();
            }
            catch { }
        }
        private static void StopBell()
        {
            if (_bell == null) return;
            try { UnityEngine.Object.Destroy(_bell.gameObject); } catch { }
            _bell = null;
        }
        private static void StartPanic()
        {
            // Covers the case where the hill tripod never reached the horn step in Horn.
            if (!_horned && _hill1 != null) { _hill1.HornNow(); _horned = true; MovieFX.LightsHeld.Remove(_hill1); }
            for (int i = 0; i < _crowd.Count; i++)
                if (Soldiers.IsFree(_crowd[i]))
                    Soldiers.SetGoal(_crowd[i], M("FerryBoardPoint") + _sideDir * UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(1.15f, 1.45f));
            UberpodCage.Notify("FERRY", "RUN FOR THE BOAT!");
            StartPanicSound();
            // Queues a burst of 5 screams, the first after 0.3 s.
            _burst = 5; _screamT = 0.3f;
            Go(Phase.Panic);
        }
        // People who reach the boarding point get a spot on the deck, and ride the ferry once they're on it.
        private static void BoardCrowd(Vector3 board)
        {
            for (int i = 0; i < _crowd.Count; i++)
            {
                Soldier s = _crowd[i];
                if (!Soldiers.IsFree(s) || Soldiers.IsRiding(s)) continue;
                Vector3 p = Soldiers.PosOf(s);
                Vector3 dp;
                // Two stages: a person within 5 m of the boarding point gets a random deck spot;
                // on later frames, once within 1.8 m of that spot, they ride the ferry.
                if (!_deckSpot.TryGetValue(s, out dp))
                {
                    if (Flat(p - board).magnitude < 5f)
                    {
                        // The spot is 4.2 m either side of the centre line and 20 m along it,
                        // converted to world space at the person's own height.
                        Vector3 local = new Vector3(UnityEngine.Random.Range(-4.2f, 4.2f), 0f, UnityEngine.Random.Range(-20f, 20f));
                        dp = _ferry.TransformPoint(local); dp.y = p.y;
                        _deckSpot[s] = dp;
                        Soldiers.SetGoal(s, dp, 0.9f);
                    }
                }
                else if (Flat(p - dp).magnitude < 1.8f)
                {
                    Soldiers.Ride(s, _ferry); _riders.Add(s);
                }
            }
        }
        private static void Bob(float dt)
        {
            // A 0.12 m swell with a period of about 9 s (2π / 0.7), minus the sink; only the
            // height changes.
            float swell = 0.12f * Mathf.Sin(_t * 0.7f) - _sink;
            _ferryPos.y = _ferryHome.y + swell;
        }

        // ===== Crowd and swimmers =====
        private static readonly List<Soldier> _crowd = new List<Soldier>();
        private static readonly List<Soldier> _swim = new List<Soldier>();
        /// <summary>
        /// People handed to Soldiers.Ride; SpawnSwimmers turns each of them into a swimmer and
        /// empties the list.
        /// </summary>
        private static readonly List<Soldier> _riders = new List<Soldier>();
        /// <summary>
        /// Each boarding person's deck spot, kept so the second stage of BoardCrowd can check
        /// arrival.
        /// </summary>
        private static readonly Dictionary<Soldier, Vector3> _deckSpot = new Dictionary<Soldier, Vector3>();
        private static int _oldMaxAlive = -1;
        /// <summary>
        /// Ten clothing colours, picked at random for each crowd member and swimmer.
        /// </summary>
        private static readonly Color[] Clothes = new Color[]
        {
            new Color(0.25f, 0.28f, 0.38f), new Color(0.45f, 0.33f, 0.24f), new Color(0.55f, 0.55f, 0.55f),
            new Color(0.6f, 0.18f, 0.15f), new Color(0.2f, 0.22f, 0.2f), new Color(0.65f, 0.58f, 0.45f),
            new Color(0.3f, 0.38f, 0.28f), new Color(0.75f, 0.72f, 0.68f), new Color(0.18f, 0.2f, 0.3f),
            new Color(0.5f, 0.4f, 0.5f)
        };
        private static void SpawnCrowd()
        {
            Vector3 c = M("CrowdArea");
            for (int i = 0; i < CrowdSize; i++)
            {
                // Spawns across 90 m sideways, from 14 m toward the pier to 18 m inland, each with
                // a goal within 3 m at speed 0.3 so they mill about.
                Vector3 p = c + _sideDir * UnityEngine.Random.Range(-45f, 45f) - _pierDir * UnityEngine.Random.Range(-14f, 18f);
                Vector3 goal = p + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                Soldier s = Soldiers.SpawnCivilian(p, goal, 0.3f, Clothes[UnityEngine.Random.Range(0, Clothes.Length)]);
                if (s != null) _crowd.Add(s);
            }
        }
        // Queue back along the pier behind the ramp.
        private static Vector3 QueueSpot(int i)
        {
            Vector3 board = M("FerryBoardPoint"), c = M("CrowdArea");
            float u = UnityEngine.Random.Range(0f, 1f);
            // Squaring u bunches people toward the crowd area, so u = 0.5 lands a quarter of the
            // way; when u ≤ 0.3 the sideways spread widens from 4.5 m to 18 m.
            return Vector3.Lerp(c, board - _pierDir * 6f, u * u) + _sideDir * UnityEngine.Random.Range(-4.5f, 4.5f) * (u > 0.3f ? 1f : 4f);
        }
        private static Vector3 RandomPlaza()
        {
            // Up to 90 m to either side and up to 40 m inland of the crowd area.
            return M("CrowdArea") + _sideDir * UnityEngine.Random.Range(-90f, 90f) - _pierDir * UnityEngine.Random.Range(0f, 40f);
        }
        private static void SpawnSwimmers()
        {
            Vector3 toShore = M("SwimShore");
            int made = 0;
            for (int i = 0; i < _riders.Count; i++)   // everyone riding the deck ends up in the water
            {
                Soldier s = _riders[i];
                if (Soldiers.IsGone(s)) continue;
                Vector3 goal = toShore + new Vector3(UnityEngine.Random.Range(-25f, 25f), 0f, UnityEngine.Random.Range(-25f, 25f));
                // Each rider is placed in the water within 4 m of where they stood and given a
                // goal within 25 m of the swim shore.
                Soldiers.ToSwimmer(s, Soldiers.PosOf(s) + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f)), goal);
                _swim.Add(s); made++;
            }
            _riders.Clear();
            // New swimmers fill up to the Swimmers total, so 20 riders give 14 new ones; with 34
            // or more riders no new ones spawn.
            for (int i = made; i < Swimmers; i++)
            {
                // New swimmers appear within 32 m of the ferry.
                Vector2 r = UnityEngine.Random.insideUnitCircle * 32f;
                Vector3 p = _ferryPos + new Vector3(r.x, 0f, r.y);
                Vector3 goal = toShore + new Vector3(UnityEngine.Random.Range(-25f, 25f), 0f, UnityEngine.Random.Range(-25f, 25f));
                Soldier s = Soldiers.SpawnSwimmer(p, goal, Clothes[UnityEngine.Random.Range(0, Clothes.Length)]);
                if (s != null) _swim.Add(s);
            }
            try { BattleFX.WaterColumn(new Vector3(_ferryPos.x, 0f, _ferryPos.z), 14f, LiquidKind.Water); } catch { }
        }

        // ===== Pods =====
        private static TripodController _hill1, _hill2, _hill3, _water1, _water2, _back1, _back2, _back3;
        private static TripodController _hill3w;
        private static TripodController SpawnOverHill(string marker, PodKind kind)
        {
            if (!_mk.ContainsKey(marker)) return null;
            Vector3 crest = M(marker);
            Vector3 dir = Flat(crest - M("CrowdArea")).normalized;
            TripodController t = SpawnPod(crest + dir * 50f, kind);
            if (t != null) t.ScriptWalkTo(crest - dir * 25f);
            return t;
        }
        private static TripodController SpawnPod(Vector3 p, PodKind kind)
        {
            // Quest mode forces every pod to the plain tripod kind.
            if (Main.QuestMode) kind = PodKind.Tripod;
            TripodController c = TripodBuilder.CreateTripod(p, Main.TripodHealth, Main.ShieldEnabled, kind);
            if (c == null) return null;
            // Added to the active list, which UpdateConcealment and the rest of the game read.
            Main.ActiveTripods.Add(c);
            try { MovieFX.DecorateTripod(c); } catch { }
            try { NetSync.OnTripodSpawned(c); } catch { }
            return c;
        }

        // ===== Concealment: invisible until you're close to a pod =====
        private static void UpdateConcealment(float dt)
        {
            // Recomputed every 0.25 s rather than every frame.
            _concealT -= dt;
            if (_concealT > 0f) return;
            _concealT = 0.25f;
            bool spotted = false;
            Vector3 head;
            if (ExplosionVFX.TryGetPlayerHead(out head))
            {
                List<TripodController> tr = Main.ActiveTripods;
                for (int i = 0; i < tr.Count; i++)
                {
                    TripodController t = tr[i];
                    if (t == null || t.IsDead) continue;
                    // Any living active pod within SpottedRange horizontally, 18 m by default,
                    // counts as spotting the player; without a head position the player stays
                    // hidden.
                    if (Flat(t.GroundPosition - head).magnitude < SpottedRange) { spotted = true; break; }
                }
            }
            PlayerTargets.ForceHidden = !spotted;
        }

        // ===== Burning train: flames bursting over the cars =====
        private static float _fireT;
        private static float _concealT, _attackT;
        private static void BurnTrain(float dt)
        {
            _fireT -= dt;
            if (_fireT > 0f || _trainCars.Count == 0) return;
            // A flame about every 0.06 s, on a random car at a random spot across its bounds, 0.5
            // m below the top.
            _fireT = 0.06f;
            Renderer car = _trainCars[UnityEngine.Random.Range(0, _trainCars.Count)];
            if (car == null) return;
            Bounds b = car.bounds;
            BattleFX.Flames(new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x), b.max.y - 0.5f, UnityEngine.Random.Range(b.min.z, b.max.z)), 1.3f);
        }

        // ===== Level-crossing controller =====
        private static bool _lampState;
        private static float _gateK, _gateTarget, _rampPierK, _rampPierTarget;
        private static void SetLamps(bool on, bool phase)
        {
            for (int i = 0; i < _lampOn.Count; i++)
                if (_lampOn[i] != null) _lampOn[i].SetActive(on && _lampSide[i] == 0 == phase);
            for (int i = 0; i < _crossLights.Count; i++)
                if (_crossLights[i] != null) _crossLights[i].enabled = on && i % 2 == 0 == phase;
        }
        private static void ApplyGates()
        {
            // Smoothstep easing, so k = 0.25 gives 0.0625 × 2.5 = 0.156 and k = 0.5 gives 0.5.
            float e = _gateK * _gateK * (3f - 2f * _gateK);
            for (int i = 0; i < _gates.Count; i++)
                if (_gates[i] != null) _gates[i].rotation = Quaternion.Slerp(_gateUp[i], _gateDown[i], e);
        }
        private static void ApplyRamp()
        {
            if (_rampPier == null || _ferry == null) return;
            float e = _rampPierK * _rampPierK * (3f - 2f * _rampPierK);
            // The stored poses are world rotations from the docked ferry, so this turns them by
            // however far the ferry has rotated since home.
            Quaternion toLocal = _ferry.rotation * Quaternion.Inverse(_ferryHomeRot);
            _rampPier.rotation = toLocal * Quaternion.Slerp(_rampPierUp, _rampPierDown, e);
        }

        // ===== Panic sound (one looping file under the crowd's whole centre of gravity) =====
        // ===== Voices: crowd bed under the panic stretch, scream bursts from random people =====
        private static float _screamT;
        private static int _burst, _lastScream = -1;
        private static AudioClip[] _screams;
        private static int _voices;
        private static void StartPanicSound()
        {
            try
            {
                if (_panicSnd != null || !AssetLoader.HasFile("crowd_panic.wav")) return;
                AudioClip cl = AssetLoader.LoadWavFile("crowd_panic.wav");
                if (cl == null) return;
                _panicSnd = new GameObject("FerryScene_PanicCrowd") { transform = { position = CrowdCentre() } }.AddComponent<AudioSource>();
                _panicSnd.clip = cl; _panicSnd.loop = true; _panicSnd.spatialBlend = 1f;
                _panicSnd.rolloffMode = AudioRolloffMode.Logarithmic; _panicSnd.minDistance = 30f; _panicSnd.maxDistance = 800f;
                _panicSnd.spread = 140f; _panicSnd.dopplerLevel = 0f; _panicSnd.volume = 0f;
                // Starts at a random point in the first 90% of the clip at zero volume; TickVoices
                // fades it up.
                _panicSnd.time = UnityEngine.Random.Range(0f, cl.length * 0.9f);
                _panicSnd.Play();
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[FerryScene] Panic sound: " + ex.Message); }
        }
        private static void StopVoices()
        {
            try { if (_panicSnd != null) UnityEngine.Object.Destroy(_panicSnd.gameObject); } catch { }
            // Clearing _burst drops any queued screams.
            _panicSnd = null; _burst = 0;
        }
        // The place to put the voices: the living crowd's centre of gravity, the swimmers once they're in the water.
        private static Vector3 CrowdCentre()
        {
            Vector3 sum = Vector3.zero; int n = 0;
            // From Rising on, once swimmers exist, voices follow the swimmers; before that, the
            // crowd.
            List<Soldier> l = _phase >= Phase.Rising && _swim.Count > 0 ? _swim : _crowd;
            for (int i = 0; i < l.Count; i++)
            {
                Soldier s = l[i];
                if (s == null || s.Go == null || s.State == SoldierState.Dead || s.State == SoldierState.Caged) continue;
                sum += s.Pos; n++;
            }
            // The living count is kept for TickVoices to set the panic volume.
            _voices = n;
            // With nobody alive the voices sit at the crowd area before Rising and at the ferry
            // after.
            if (n <= 0) return _phase < Phase.Rising ? M("CrowdArea") : _ferryPos;
            return sum / n;
        }
        private static void TickVoices(float dt)
        {
            Vector3 c = CrowdCentre();
            // The ambience drifts toward the crowd centre and fades from 0.8 to 0 over about 2.7 s
            // once the panic starts.
            if (_amb != null) { _amb.transform.position = Vector3.Lerp(_amb.transform.position, c, Mathf.Min(1f, dt * 0.5f)); _amb.volume = Mathf.MoveTowards(_amb.volume, _phase >= Phase.Panic ? 0f : 0.8f, dt * 0.3f); }
            if (_panicSnd != null)
            {
                _panicSnd.transform.position = Vector3.Lerp(_panicSnd.transform.position, c, Mathf.Min(1f, dt * 0.8f));
                // 18 or more living voices give full volume, 9 give half; the crossing scales it
                // by 0.4, the flip forces 1, the finale scales it by 0.35.
                float want = Mathf.Clamp01(_voices / 18f);
                if (_phase == Phase.Crossing) want *= 0.4f;
                if (_phase == Phase.Rising && _flipping) want = 1f;
                if (_phase == Phase.Finale) want *= 0.35f;
                // Volume rises at 0.6 a second and falls at 0.15, so screams swell fast and die
                // away slowly.
                _panicSnd.volume = Mathf.MoveTowards(_panicSnd.volume, want, dt * (want > _panicSnd.volume ? 0.6f : 0.15f));
            }
            // No screams before the panic unless a burst is queued.
            if (_phase < Phase.Panic && _burst <= 0) return;
            _screamT -= dt;
            if (_screamT > 0f) return;
            // Queued burst screams come 0.15 to 0.55 s apart; otherwise the gap depends on the
            // phase.
            if (_burst > 0) { _burst--; _screamT = UnityEngine.Random.Range(0.15f, 0.55f); }
            else
                switch (_phase)
                {
                    case Phase.Panic: case Phase.Departing: _screamT = UnityEngine.Random.Range(0.9f, 2.6f); break;
                    case Phase.Crossing: _screamT = UnityEngine.Random.Range(6f, 12f); break;
                    case Phase.Rising: _screamT = _flipping ? UnityEngine.Random.Range(0.4f, 1.3f) : UnityEngine.Random.Range(2f, 5f); break;
                    case Phase.Aftermath: _screamT = UnityEngine.Random.Range(1.5f, 4f); break;
                    default: _screamT = UnityEngine.Random.Range(5f, 10f); break;
                }
            List<Soldier> from = _phase >= Phase.Rising && _swim.Count > 0 ? _swim : _crowd;
            Soldier s = RandomVoice(from);
            if (s != null) ScreamFrom(s.T, s.Pos, UnityEngine.Random.Range(0.55f, 1f));
        }
        private static Soldier RandomVoice(List<Soldier> l)
        {
            // Up to 8 random picks; returns null if the list is empty or every pick was null, dead
            // or caged.
            for (int t = 0; t < 8 && l.Count > 0; t++)
            {
                Soldier s = l[UnityEngine.Random.Range(0, l.Count)];
                if (s == null || s.Go == null || s.State == SoldierState.Dead || s.State == SoldierState.Caged) continue;
                return s;
            }
            return null;
        }
        private static AudioClip ScreamClip()
        {
            if (_screams == null)
            {
                List<AudioClip> got = new List<AudioClip>();
                // Loads whichever of scream_1 to scream_12 exist, once, until the cache is
                // cleared.
                for (int i = 1; i <= 12; i++)
                {
                    string f = "scream_" + i + ".wav";
                    if (!AssetLoader.HasFile(f)) continue;
                    AudioClip cl = AssetLoader.LoadWavFile(f);
                    if (cl != null) got.Add(cl);
                }
                _screams = got.ToArray();
            }
            if (_screams.Length == 0) return null;
            int k = UnityEngine.Random.Range(0, _screams.Length);
            // Avoids repeating the last clip when more than one exists, by taking the next index.
            if (k == _lastScream && _screams.Length > 1) k = (k + 1) % _screams.Length;
            _lastScream = k;
            AudioClip c = _screams[k];
            // A destroyed clip compares equal to null, so the cache is dropped and reloaded on the
            // next call.
            if (c == null) { _screams = null; return null; }
            return c;
        }
        // A 3D scream one-shot on a person (follows them while they walk) or at a world position.
        public static void ScreamFrom(Transform person, Vector3 at, float vol)
        {
            try
            {
                AudioClip cl = ScreamClip();
                if (cl == null) return;
                GameObject go = new GameObject("FerryScene_Scream");
                // Parented 1.6 m above the person so it moves with them; with no person it is
                // placed 1.6 m above the given point.
                if (person != null) { go.transform.SetParent(person, false); go.transform.localPosition = new Vector3(0f, 1.6f, 0f); }
                else go.transform.position = at + Vector3.up * 1.6f;
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = cl; a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 7f; a.maxDistance = 260f; a.dopplerLevel = 0f; a.volume = vol;
                a.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
                a.Play();
                // Destroyed when the clip ends at its pitch plus 0.3 s, so a 2 s clip at pitch
                // 0.95 lasts about 2.4 s.
                UnityEngine.Object.Destroy(go, cl.length / a.pitch + 0.3f);
            }
            catch { }
        }

        // ===== Sound =====
        private static void StartAmbience()
        {
            try
            {
                _amb = new GameObject("FerryScene_Ambience") { transform = { position = M("CrowdArea") } }.AddComponent<AudioSource>();
                bool own = AssetLoader.HasFile("ferry_crowd.wav");
                // Prefers the mod's own crowd file as full 3D at 0.8 volume; otherwise a general
                // ambience clip, mostly 2D, at 0.35.
                _amb.clip = own ? AssetLoader.LoadWavFile("ferry_crowd.wav") : AssetLoader.GetClip("ambience");
                _amb.loop = true; _amb.spatialBlend = own ? 1f : 0.3f; _amb.minDistance = 40f; _amb.maxDistance = 600f;
                _amb.volume = own ? 0.8f : 0.35f;
                _amb.Play();
            }
            catch { }
        }
        private static void PlayOneShotAt(string name, Vector3 pos, float vol)
        {
            try
            {
                if (!AssetLoader.HasFile(name + ".wav")) return;
                AudioClip cl = AssetLoader.LoadWavFile(name + ".wav");
                if (cl == null) return;
                GameObject go = new GameObject("FerrySfx_" + name) { transform = { position = pos } };
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = cl; a.spatialBlend = 1f; a.minDistance = 80f; a.maxDistance = 2500f; a.volume = vol; a.Play();
                // The object is removed half a second after the clip ends.
                UnityEngine.Object.Destroy(go, cl.length + 0.5f);
            }
            catch { }
        }
        private static Vector3 M(string name)
        {
            Transform t;
            // A missing or destroyed marker gives the world origin, so things placed by it land
            // there without an error.
            return _mk.TryGetValue(name, out t) && t != null ? t.position : Vector3.zero;
        }
        /// <summary>
        /// Drops the height so distances and directions are measured on the horizontal plane only.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ===== Tuning =====
        public static int CrowdSize = 60;
        /// <summary>
        /// Total swimmers after the capsize, counting riders turned into swimmers.
        /// </summary>
        public static int Swimmers = 34;
        public static float TrainSpeed = 34f;       // m/s
        public static float FerrySpeed = 5.5f;      // ferry cruising speed, m/s
        public static float WaterRiseSpeed = 0.45f;
        /// <summary>
        /// Horizontal metres at which a living pod counts as spotting the player.
        /// </summary>
        public static float SpottedRange = 18f;
        /// <summary>
        /// Declaration order matters: CrowdCentre and TickVoices compare phases with &lt; and
        /// &gt;=.
        /// </summary>
        private enum Phase { Walk1, GatesDown, Train, GatesUp, Walk2, Horn, Panic, Departing, Crossing, Rising, Aftermath, Finale }
    }
}
