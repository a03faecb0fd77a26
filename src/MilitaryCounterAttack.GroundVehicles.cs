/*
 * Puts tanks and rocket trucks on dry ground around the tripod, drives them toward the locked
 * tripod each frame, aims and fires them, and turns them into burning wrecks when they are killed.
 * SpawnVehicle first moves the spawn point with FindDrySpot and InWater, then builds either an
 * articulated Abrams (parts from AbramsPart, layout from ReadAbramsLayout) or a single-mesh
 * vehicle, and adds the result to _vehicles. UpdateVehicles walks that list each frame and sends
 * each live entry to UpdateVehicle, which hands Abrams tanks on to UpdateAbrams. Both update paths
 * follow the terrain, stop at their stop distance or before water, ease off recoil, and fire on
 * timers. The Abrams availability flags and layout values are static, so every Abrams shares them,
 * and PrewarmModels builds the models once on the main thread before a fight.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    // "The United States launches a military counterattack" (tanks and trucks).
    public partial class MilitaryCounterAttack : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Dead is set first, so UpdateVehicle skips this vehicle from then on and the wreck keeps
        /// the pose set here. BasePos is the ground point without the recoil offset, and it anchors
        /// every effect below. The BrokeOff check makes a convoy break only once. The soldier
        /// notification sits in an empty try/catch so a failure there cannot stop the rest of the
        /// death sequence.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void KillVehicle(MilVehicle v)
        {
            v.Dead = true;
            Vector3 pos = v.BasePos;
            if (v.ConvoyId > 0 && !v.BrokeOff) BreakConvoy(v.ConvoyId, "a vehicle was hit");
            try { Soldiers.OnExplosion(pos, 9f); } catch { }
            ExplosionVFX.SpawnAt(pos + Vector3.up * 2f, v.IsTank ? 10f : 8f, float.NaN);
            if (AssetLoader.HasFile("vehicle_explode.wav"))
                PlayClip(v.Src, AssetLoader.ClipOr("vehicle_explode", "explosion"), 1f, UnityEngine.Random.Range(0.9f, 1.05f));
            MovieFX.StartFire(pos, UnityEngine.Random.Range(45f, 70f), 1.4f);
            // blackened, still standing where it died
            if (v.Renderer != null || v.Renderers.Count > 0)
            {
                // A property block recolours each renderer without touching the shared materials
                // that other vehicles built from the same mesh also use. Both colour names are set
                // so the darkening shows whichever of the two the shader reads.
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor(Shader.PropertyToID("_Color"), new Color(0.07f, 0.06f, 0.055f));
                mpb.SetColor(Shader.PropertyToID("_BaseColor"), new Color(0.07f, 0.06f, 0.055f));
                if (v.Renderer != null) v.Renderer.SetPropertyBlock(mpb);
                for (int i = 0; i < v.Renderers.Count; i++)
                    if (v.Renderers[i] != null) v.Renderers[i].SetPropertyBlock(mpb);
            }
            // Only the Abrams has a separate turret: it is lifted 0.35 m, shifted up to 0.3 m
            // sideways and twisted at random. The gun drops to 9°, and a positive X angle points
            // the barrel down because UpdateAbrams raises the gun with -GunPitch.
            if (v.IsAbrams && v.Turret != null)
            {
                v.Turret.localPosition += new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.35f, UnityEngine.Random.Range(-0.3f, 0.3f));
                v.Turret.localRotation *= Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(-12f, 12f));
                if (v.Gun != null) v.Gun.localRotation = Quaternion.Euler(9f, 0f, 0f);
            }
            // This tilt is applied once and never eased back, because UpdateVehicle returns early
            // for a dead vehicle.
            v.T.rotation *= Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-8f, 8f));
            MelonLogger.Msg("[Military] A " + (v.IsTank ? "tank" : "truck") + " was destroyed by the heat ray.");
        }

        // terrain heights — on a FluidLab lake floor (getFluidHeight < floor+0.25) the dry spot
        // is further inland (the route moves one way or the angle slides)
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private bool InWater(Vector3 flat)
        {
            // Without liquids nothing is wet. Otherwise the fluid surface is sampled at the
            // terrain height, and a spot counts as water only if the surface is more than 0.25 m
            // above the ground. For example, ground 10.0 with surface 10.2 is dry, and surface
            // 10.3 is wet.
            if (!FluidLabBridge.HasLiquids) return false;
            Vector3 n;
            float ground = GroundAt(flat, out n);
            float surf;
            return FluidLabBridge.SurfaceAt(new Vector3(flat.x, ground, flat.z), 0.5f, out surf)
                && surf > ground + 0.25f;
        }

        /// <summary>
        /// Distance scales form the outer loop, so all 11 angle offsets are tried at the requested
        /// distance before the distance changes. The offsets alternate sides and widen from 8° to
        /// 46°. For example, angle 30 at 400 m tries 30, 38, 22 … 76, −16 at 400 m, then the same
        /// angles at 340 m, 460 m and 280 m, which is up to 44 candidates. The first dry candidate
        /// is written back through the refs.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private bool FindDrySpot(Vector3 tripodGround, ref float angleDeg, ref float distance, float stopDist)
        {
            if (!FluidLabBridge.HasLiquids) return true;
            float[] angles = { 0f, 8f, -8f, 16f, -16f, 24f, -24f, 34f, -34f, 46f, -46f };
            float[] scales = { 1f, 0.85f, 1.15f, 0.7f };
            for (int s = 0; s < scales.Length; s++)
                for (int i = 0; i < angles.Length; i++)
                {
                    float a = angleDeg + angles[i], d = distance * scales[s];
                    Vector3 dir = Quaternion.Euler(0f, a, 0f) * _basePlayerDir;
                    // the lane must be dry from the far shell position down to the stop line every 15 m
                    if (InWater(tripodGround + dir * d)) continue;
                    bool clear = true;
                    // The lane is sampled inward from the spawn point in 15 m steps while the step
                    // stays at or beyond stopDist. With d = 400 and stopDist = 120, it checks 385,
                    // 370 … 130 and stops because 115 is below 120.
                    for (float st = d - 15f; st >= stopDist && clear; st -= 15f)
                        if (InWater(tripodGround + dir * st)) clear = false;
                    if (clear) { angleDeg = a; distance = d; return true; }
                }
            return false;      // nothing usable — the unit stays away (it must not sail)
        }

        private void SpawnVehicle(bool tank, Vector3 tripodGround, float angleDeg, float distance)
        {
            // The dry-spot search runs before the Abrams branch, so both kinds of tank use the
            // adjusted angle and distance. If SpawnAbrams returns false, the code falls through to
            // the single-mesh tank.
            if (!FindDrySpot(tripodGround, ref angleDeg, ref distance, tank ? TankStopDistance : TruckStopDistance))
            {
                MelonLogger.Msg("[Military] No dry ground for a " + (tank ? "tank" : "truck") + " on that side (FluidLab water); it stays away.");
                return;
            }
            if (tank && UseAbrams && AbramsAvailable() && SpawnAbrams(tripodGround, angleDeg, distance)) return;
            var mesh = tank ? AssetLoader.GetTankMesh() : AssetLoader.GetTruckMesh();
            if (mesh == null) { MelonLogger.Warning("[Military] No " + (tank ? "tank" : "truck") + " mesh available; skipping that vehicle."); return; }

            // The same rotation of _basePlayerDir is used as in FindDrySpot, so the vehicle lands
            // on the point that was checked for water.
            Vector3 dir = UnityEngine.Quaternion.Euler(0f, angleDeg, 0f) * _basePlayerDir;
            Vector3 ground = tripodGround + dir * distance;
            Vector3 normal;
            float height = GroundAt(ground, out normal);
            var go = new GameObject(tank ? "MilTank" : "MilTruck");
            // The vehicle is parented to this component without keeping its world pose, and the
            // world position is then set directly to the terrain height under the spot.
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(ground.x, height, ground.z);
            go.transform.localScale = Vector3.one * VehicleScale;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // one material per submesh slot (the body + the lit headlight/tail lamp parts) so the
            // lamps glow at night the same as the helicopter models
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, Color.white, tank ? "tank" : "truck", true);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // closer than the helicopters (closest sits over the head) and bigger drums:
            // rolling up makes a noticeably louder sound than a distant flyover
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 40f;
            src.maxDistance = 1500f;
            src.dopplerLevel = 0f;

            // Random first FireTimer and SalvoTimer values spread the first shots of vehicles that
            // spawn together. BasePos holds the unrecoiled ground position that the update code
            // moves.
            var v = new MilVehicle { Go = go, T = go.transform, IsTank = tank, Speed = tank ? TankSpeed : TruckSpeed,
                StopDist = tank ? TankStopDistance : TruckStopDistance, FireTimer = UnityEngine.Random.Range(2f, 4.5f),
                SalvoTimer = UnityEngine.Random.Range(4f, 7f), Src = src, BasePos = go.transform.position, Renderer = mr };
            // Yaw uses Atan2(x, z), so 0° faces +Z. A tripod due east (+X) gives Atan2(1, 0) =
            // 90°. VehicleYawOffset is added here and again in UpdateVehicle, so the mesh faces
            // the same way before and after the first update.
            Vector3 toTripod = tripodGround - ground;
            v.Yaw = Mathf.Atan2(toTripod.x, toTripod.z) * Mathf.Rad2Deg;
            go.transform.rotation = UnityEngine.Quaternion.FromToRotation(Vector3.up, normal)
                * UnityEngine.Quaternion.Euler(0f, v.Yaw + VehicleYawOffset, 0f);
            _vehicles.Add(v);
        }

        // ---- articulated M1 Abrams model (AbramsHull/Tracks/Turret/Gun.obj) ----

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static bool AbramsAvailable()
        {
            // The result is cached in static fields, so the file checks and the layout read happen
            // at most once per process. Only hull, turret and gun are required; tracks and wheels
            // are optional. The layout is read only when the model can actually be used.
            if (_abramsChecked) return _abramsOk;
            _abramsChecked = true;
            _abramsOk = AssetLoader.HasFile("AbramsHull.obj") && AssetLoader.HasFile("AbramsTurret.obj")
                && AssetLoader.HasFile("AbramsGun.obj");
            if (_abramsOk) ReadAbramsLayout();
            MelonLogger.Msg("[Military] M1 Abrams model " + (_abramsOk ? "found: the tanks are Abrams (" + _abWheels.Count + " wheels)." : "not found: the old tank model is used."));
            return _abramsOk;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static void ReadAbramsLayout()
        {
            // A missing layout file leaves every default and the wheel list untouched. Each key
            // keeps its current value if it is absent. If float.Parse throws, the values already
            // read stay, later keys keep their defaults, and a partly filled wheel list is kept;
            // the message is logged.
            try
            {
                string path = AssetLoader.FindAnywhere("Abrams_layout.json");
                if (path == null) return;
                string txt = System.IO.File.ReadAllText(path);
                _abTurretPivot = JVec(txt, "turretPivot", _abTurretPivot);
                _abGunPivot = JVec(txt, "gunPivot", _abGunPivot);
                _abMuzzle = JVec(txt, "muzzle", _abMuzzle);
                _abGunMin = JNum(txt, "gunMinDeg", _abGunMin);
                _abGunMax = JNum(txt, "gunMaxDeg", _abGunMax);
                _abTrackScroll = JNum(txt, "trackScrollPerMetre", _abTrackScroll);
                _abWheels.Clear();
                // The pattern expects the keys in the order mesh, pos, radius inside one brace
                // pair, for example {"mesh": "RoadWheel3L", "pos": [1.2, 0.4, -2.0], "radius":
                // 0.45}. Entries with fewer than three position values are skipped.
                var ws = Regex.Matches(txt, "\\{\\s*\"mesh\"\\s*:\\s*\"(\\w+)\"\\s*,\\s*\"pos\"\\s*:\\s*\\[([^\\]]+)\\]\\s*,\\s*\"radius\"\\s*:\\s*(-?[\\d.eE+-]+)\\s*\\}");
                for (int i = 0; i < ws.Count; i++)
                {
                    string[] p = ws[i].Groups[2].Value.Split(',');
                    if (p.Length < 3) continue;
                    _abWheels.Add(new AbramsWheelDef { Mesh = ws[i].Groups[1].Value,
                        Pos = new Vector3(F(p[0]), F(p[1]), F(p[2])), Radius = F(ws[i].Groups[3].Value) });
                }
            }
            catch (Exception e) { MelonLogger.Warning("[Military] Abrams_layout.json: " + e.Message); }
        }

        /// <summary>
        /// Parsing uses the invariant culture so "0.45" reads the same on systems whose decimal
        /// separator is a comma. Bad text throws, and ReadAbramsLayout catches it.
        /// </summary>
        private static float F(string s) { return float.Parse(s.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture); }

        private static Vector3 JVec(string txt, string key, Vector3 fallback)
        {
            // Only the first match of the key counts, and only its first three components are
            // used. Fewer than three components returns the fallback.
            var m = Regex.Match(txt, "\"" + key + "\"\\s*:\\s*\\[([^\\]]+)\\]");
            if (!m.Success) return fallback;
            string[] p = m.Groups[1].Value.Split(',');
            return p.Length >= 3 ? new Vector3(F(p[0]), F(p[1]), F(p[2])) : fallback;
        }

        private static float JNum(string txt, string key, float fallback)
        {
            // The number pattern takes an optional minus sign followed by digits, dots, signs and
            // exponent letters.
            var m = Regex.Match(txt, "\"" + key + "\"\\s*:\\s*(-?[\\d.eE+-]+)");
            return m.Success ? F(m.Groups[1].Value) : fallback;
        }

        // main thread, from the launcher warm-up: every model and its shared material created once —
        // the intercept counterattack triggering mid fight must not stall on first-use creation
        public static void PrewarmModels()
        {
            // Each Abrams part and each split helicopter is built once under a throwaway holder,
            // so first-use loading happens here rather than in the middle of a fight. The scratch
            // MilVehicle only collects renderers. The finally block destroys the holder and
            // everything built under it even if a build throws.
            AssetLoader.PrefetchObjFolder("Abrams");
            AssetLoader.PrefetchObjFolder("Helis");
            var holder = new GameObject("TripodWarmup");
            try
            {
                if (UseAbrams && AbramsAvailable())
                {
                    var v = new MilVehicle();
                    AbramsPart(v, "AbramsHull.obj", holder.transform, Vector3.zero);
                    if (AssetLoader.HasFile("AbramsTracks.obj"))
                        AbramsPart(v, "AbramsTracks.obj", holder.transform, Vector3.zero);
                    AbramsPart(v, "AbramsTurret.obj", holder.transform, _abTurretPivot);
                    AbramsPart(v, "AbramsGun.obj", holder.transform, _abGunPivot);
                    for (int i = 0; i < _abWheels.Count; i++)
                        if (AssetLoader.HasFile(_abWheels[i].Mesh + ".obj"))
                            AbramsPart(v, _abWheels[i].Mesh + ".obj", holder.transform, _abWheels[i].Pos);
                }
                AssetLoader.PumpWarmup(false);
                // split-blade helis are only ever the intercept — warm them too so choosing the
                // sharp mode never pauses the game to read and build the models
                var kinds = new AircraftKind[] { AircraftKind.UH60, AircraftKind.AH60 };
                for (int i = 0; i < kinds.Length; i++)
                    if (SplitHeliDef(kinds[i]) != null) { BuildSplitHeli(new MilHeli { Kind = kinds[i] }, holder.transform); AssetLoader.PumpWarmup(false); }
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        // can the counterattack paint split-blade helis? Used when picking helicopter models
        public static bool SplitHelisAvailable()
        {
            // True only when both helicopter kinds have a definition.
            return SplitHeliDef(AircraftKind.UH60) != null && SplitHeliDef(AircraftKind.AH60) != null;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static Transform AbramsPart(MilVehicle v, string file, Transform parent, Vector3 localPos)
        {
            // A missing mesh returns null and leaves the caller to decide whether that is fatal.
            // Every part's renderer joins v.Renderers, which KillVehicle darkens. Map textures are
            // not applied, so the parts take the flat tan colour passed in.
            var mesh = AssetLoader.LoadObjScaled(file, 1f);   // already metres, Z-up → Unity
            if (mesh == null) return null;
            var go = new GameObject(System.IO.Path.GetFileNameWithoutExtension(file));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, new Color(0.55f, 0.48f, 0.36f), "Abrams", false);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            v.Renderers.Add(mr);
            return go.transform;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private bool SpawnAbrams(Vector3 tripodGround, float angleDeg, float distance)
        {
            // go is declared outside the try so the catch can destroy a half-built tank. Hull and
            // turret are required; tracks, gun and wheels may each be missing. A false return
            // makes SpawnVehicle build the single-mesh tank instead.
            GameObject go = null;
            try
            {
                Vector3 dir = UnityEngine.Quaternion.Euler(0f, angleDeg, 0f) * _basePlayerDir;
                Vector3 ground = tripodGround + dir * distance;
                Vector3 normal;
                float height = GroundAt(ground, out normal);
                go = new GameObject("MilAbrams");
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(ground.x, height, ground.z);
                var v = new MilVehicle { Go = go, T = go.transform, IsTank = true, IsAbrams = true };
                if (AbramsPart(v, "AbramsHull.obj", go.transform, Vector3.zero) == null) { UnityEngine.Object.Destroy(go); return false; }
                Transform tracks = AssetLoader.HasFile("AbramsTracks.obj") ? AbramsPart(v, "AbramsTracks.obj", go.transform, Vector3.zero) : null;
                if (tracks != null)
                {
                    var mrT = tracks.GetComponent<MeshRenderer>();
                    // Reading .material gives this renderer its own material instance, so
                    // scrolling the texture offset moves only this tank's tracks.
                    if (mrT != null) v.TrackMat = mrT.material;   // the hull's texture sliding sideways = tracks running
                }
                v.Turret = AbramsPart(v, "AbramsTurret.obj", go.transform, _abTurretPivot);
                if (v.Turret == null) { UnityEngine.Object.Destroy(go); return false; }
                // The gun is parented to the turret, so it follows the turret's yaw and only needs
                // its own pitch.
                v.Gun = AbramsPart(v, "AbramsGun.obj", v.Turret, _abGunPivot);
                v.GunPivot = _abGunPivot;
                v.MuzzleLocal = _abMuzzle;
                var wheels = new List<Transform>(); var rads = new List<float>(); var left = new List<bool>();
                for (int i = 0; i < _abWheels.Count; i++)
                {
                    var wdef = _abWheels[i];
                    var w = AssetLoader.HasFile(wdef.Mesh + ".obj") ? AbramsPart(v, wdef.Mesh + ".obj", go.transform, wdef.Pos) : null;
                    if (w == null) continue;
                    // A wheel is treated as left when its mesh name ends in "L". The radius is
                    // floored at 0.05 m because UpdateAbrams divides by it to get the roll angle.
                    wheels.Add(w); rads.Add(Mathf.Max(0.05f, wdef.Radius));
                    left.Add(wdef.Mesh.EndsWith("L", StringComparison.Ordinal));
                }
                v.Wheels = wheels.ToArray(); v.WheelRadius = rads.ToArray(); v.WheelLeft = left.ToArray();
                v.WheelAngle = new float[v.Wheels.Length];
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 40f;
                src.maxDistance = 1500f;
                src.dopplerLevel = 0f;
                v.Speed = TankSpeed; v.StopDist = TankStopDistance;
                v.FireTimer = UnityEngine.Random.Range(2f, 4.5f);
                v.Src = src; v.BasePos = go.transform.position;
                Vector3 toT = tripodGround - ground;
                v.Yaw = Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg;
                // The stance offset takes its sign from the spawn side, so a tank on the
                // negative-angle side turns the other way from one on the positive side once it
                // has stopped.
                v.StanceYaw = (angleDeg < 0f ? -1f : 1f) * AbramsStanceAngle; // staging point off the lane:
                // the tripod's own speed carries it through the engagement, so the two end up
                // near-abreast (a few hundred metres) — the Abrams' own gun is what makes the kill
                go.transform.rotation = UnityEngine.Quaternion.FromToRotation(Vector3.up, normal)
                    * UnityEngine.Quaternion.Euler(0f, v.Yaw, 0f);
                _vehicles.Add(v);
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Military] Abrams failed, using the old tank: " + e.Message);
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        // hull drives and pitches, the turret slews and the gun rises on its own axes, tracks and
        // wheels roll with the road speed, the whole model pitches on the terrain as before
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateAbrams(MilVehicle v, float dt)
        {
            // With no locked tripod, the target is the tank's own position, so dist is 0 and the
            // tank stops unless it is following a route. RouteGoal can replace the direction and
            // distance; the stop distance only applies when the tank is not on a route.
            Vector3 pos = v.BasePos;
            Vector3 target = _lockedTripod != null ? _lockedTripod.GroundPosition : pos;
            Vector3 toT = new Vector3(target.x - pos.x, 0f, target.z - pos.z);
            float dist = toT.magnitude;

            TickBurst(v, dt);
            Vector3 moveDir = toT; float moveDist = dist;
            bool onRoute = v.Route != null && RouteGoal(v, pos, ref moveDir, ref moveDist);
            if (!onRoute && !v.Stopped && dist <= v.StopDist) v.Stopped = true;
            float yawBefore = v.Yaw;
            if (onRoute && moveDist > 1f)
                v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, Mathf.Atan2(moveDir.x, moveDir.z) * Mathf.Rad2Deg, 40f * dt);
            else if (dist > 1f)
            {
                float heading = Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg;
                // While driving, the tank turns at 40°/s straight at the tripod. Once stopped, it
                // turns at 14°/s to the heading plus StanceYaw. For example, a heading of 90° with
                // a StanceYaw of 30° settles at 120°.
                float head = v.Stopped ? heading + v.StanceYaw : heading;      // stop point abreast + offset
                v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, head, (v.Stopped ? 14f : 40f) * dt);
            }
            float srv = 0f;
            // The water probe looks 8 m ahead along the current yaw. Nothing in this method clears
            // Stopped once it is set. srv stays 0 when the tank does not move, and that also stops
            // the tracks from scrolling.
            if (!v.Stopped && !_targetDead)
            {
                Vector3 fwd = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
                if (InWater(pos + fwd * 8f)) v.Stopped = true;   // a lake in front — stop, try another angle
                else
                {
                    srv = v.Speed * dt;
                    pos += fwd * srv;
                }
            }

            Vector3 normal;
            pos.y = GroundAt(pos, out normal);
            v.BasePos = pos;

            // running gear: skid-steer speeds per side (track pair rolls at the ground speed, a
            // turn just runs the two sides at different rates), tracks scroll their texture
            float yawRate = Mathf.DeltaAngle(yawBefore, v.Yaw) * Mathf.Deg2Rad * 1.45f; // track centre ≈ 1.45 m from yaw axis
            float leftSp = srv + yawRate, rightSp = srv - yawRate;
            if (v.Wheels != null)
                for (int i = 0; i < v.Wheels.Length; i++)
                {
                    if (v.Wheels[i] == null) continue;
                    float sp = v.WheelLeft[i] ? leftSp : rightSp;
                    v.WheelAngle[i] = Mathf.Repeat(v.WheelAngle[i] + sp / v.WheelRadius[i] * Mathf.Rad2Deg, 360f);
                    v.Wheels[i].localRotation = Quaternion.Euler(v.WheelAngle[i], 0f, 0f);
                }
            // Track texture scrolls only with forward travel. The Repeat calls keep wheel angles
            // in 0–360 and the offset in 0–1.
            if (v.TrackMat != null && srv > 1e-5f)
            {
                v.TrackScroll = Mathf.Repeat(v.TrackScroll + _abTrackScroll * srv, 1f);
                v.TrackMat.mainTextureOffset = new Vector2(0f, v.TrackScroll);
            }

            // Recoil falls linearly from 1 to 0 over 0.7 s, and squaring it makes the kick ease
            // out. At 0.35 s, RecoilT is 0.5 and r2 is 0.25, so the hull sits 0.0625 m back and is
            // pitched by −0.4°. The slerp factor 1 − e^(−6dt) is about 0.095 at 60 fps and smooths
            // the motion independently of frame rate.
            v.RecoilT = Mathf.Max(0f, v.RecoilT - dt / 0.7f);
            float r2 = v.RecoilT * v.RecoilT;
            Vector3 fwd2 = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
            v.T.position = pos - fwd2 * (0.25f * r2);
            Quaternion targetRot = UnityEngine.Quaternion.FromToRotation(Vector3.up, normal)
                * UnityEngine.Quaternion.Euler(-1.6f * r2, v.Yaw, 0f);
            v.T.rotation = Quaternion.Slerp(v.T.rotation, targetRot, 1f - Mathf.Exp(-6f * dt));

            // aim: turret → the tripod's leading point, gun pitch → its height at the engagement
            // range (elevation stops hold low shots at close range and raise them for a far tripod)
            bool on = false;
            if (_lockedTripod != null && !_targetDead && v.Turret != null)
            {
                // Time of flight is the distance from the gun pivot divided by the shell speed,
                // with the speed floored at 1. The aim is moved along the tripod's heading by
                // speed × time and raised by ½gt² to allow for drop. At 600 m and 300 m/s that is
                // 2 s, so a 5 m/s tripod is led by 10 m and the aim is raised 19.62 m.
                Vector3 aimPt = _lockedTripod.GetAimPoint();
                float tof = Vector3.Distance(v.Turret.TransformPoint(v.GunPivot), aimPt) / Mathf.Max(1f, ShellSpeed);
                aimPt += _lockedTripod.Forward * (_lockedTripod.CurrentSpeed * tof);
                aimPt.y += 0.5f * Gravity * tof * tof;
                Vector3 loc = v.T.InverseTransformPoint(aimPt) - v.Turret.localPosition;
                float desiredYaw = Mathf.Atan2(loc.x, loc.z) * Mathf.Rad2Deg;
                // NaN in the per-vehicle turret speed and gun limits means the class default or
                // layout value is used instead.
                v.TurretYaw = Mathf.MoveTowardsAngle(v.TurretYaw, desiredYaw,
                    (float.IsNaN(v.TurretSpeed) ? AbramsTurretSpeed : v.TurretSpeed) * dt);
                v.Turret.localRotation = Quaternion.Euler(0f, v.TurretYaw, 0f);
                Vector3 gl = v.Turret.InverseTransformPoint(aimPt) - v.GunPivot;
                float desiredPitch = Mathf.Clamp(Mathf.Atan2(gl.y, new Vector2(gl.x, gl.z).magnitude) * Mathf.Rad2Deg,
                    float.IsNaN(v.GunMin) ? _abGunMin : v.GunMin, float.IsNaN(v.GunMax) ? _abGunMax : v.GunMax);
                v.GunPitch = Mathf.MoveTowards(v.GunPitch, desiredPitch, AbramsGunSpeed * dt);
                // The gun counts as on target only within 2.5° of yaw and 1.5° of pitch.
                on = Mathf.Abs(Mathf.DeltaAngle(v.TurretYaw, desiredYaw)) < 2.5f && Mathf.Abs(v.GunPitch - desiredPitch) < 1.5f;
            }
            if (v.Gun != null)
            {
                // Negative X rotation raises the barrel. Under recoil the gun slides up to 0.38 m
                // back along its own axis.
                Quaternion gq = UnityEngine.Quaternion.Euler(-v.GunPitch, 0f, 0f);
                v.Gun.localRotation = gq;
                // the muzzle kicks back under recoil (the pivot shifts along the barrel axis)
                v.Gun.localPosition = v.GunPivot - gq * Vector3.forward * (0.38f * r2);
            }

            // The timer runs only in range. When it reaches zero while the gun is off target, it
            // stays at or below zero, so the shot goes on the first frame the gun lines up. The
            // reload is scaled by a random 0.9–1.15.
            if (_targetDead || dist > FireRange) return;
            v.FireTimer -= dt;
            if (v.FireTimer <= 0f && on)
            {
                v.FireTimer = TankReload * UnityEngine.Random.Range(0.9f, 1.15f);
                FireMain(v);
            }
        }

        private void UpdateVehicles(float dt)
        {
            // The list is walked backwards so RemoveAt does not skip the next entry. The Go null
            // check uses Unity's overloaded null, so destroyed objects are removed too.
            for (int i = _vehicles.Count - 1; i >= 0; i--)
            {
                var v = _vehicles[i];
                if (v == null || v.Go == null) { _vehicles.RemoveAt(i); continue; }
                UpdateVehicle(v, dt);
            }
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateVehicle(MilVehicle v, float dt)
        {
            // Dead and dropping vehicles are left where they are.
            if (v.Dead || v.Dropping) return;
            if (v.IsAbrams) { UpdateAbrams(v, dt); return; }
            Vector3 pos = v.BasePos;
            Vector3 target = _lockedTripod != null ? _lockedTripod.GroundPosition : pos;
            Vector3 toT = new Vector3(target.x - pos.x, 0f, target.z - pos.z);
            float dist = toT.magnitude;

            Vector3 moveDir = toT; float moveDist = dist;
            bool onRoute = v.Route != null && RouteGoal(v, pos, ref moveDir, ref moveDist);
            if (!onRoute && !v.Stopped && dist <= v.StopDist) v.Stopped = true;
            // Vehicles other than the Abrams turn at 60°/s and always face the tripod directly,
            // with no stance offset.
            if (onRoute && moveDist > 1f)
                v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, Mathf.Atan2(moveDir.x, moveDir.z) * Mathf.Rad2Deg, 60f * dt);
            else if (dist > 1f)
            {
                float heading = Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg;
                v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, heading, 60f * dt);
            }
            if (!v.Stopped && !_targetDead)
            {
                Vector3 fwd = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
                if (InWater(pos + fwd * 8f)) v.Stopped = true;  // a lake in front — stop and fire, next one tries another angle
                else pos += fwd * (v.Speed * dt);
            }

            // ride the terrain: height + tilt to the slope normal (recoil/jolt offsets below so
            // the vehicle rolls off its marker instead of standing exactly on it)
            Vector3 normal;
            pos.y = GroundAt(pos, out normal);
            v.BasePos = pos;
            v.RecoilT = Mathf.Max(0f, v.RecoilT - dt / 0.7f);
            float r2 = v.RecoilT * v.RecoilT;
            Vector3 fwd2 = new Vector3(Mathf.Sin(v.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(v.Yaw * Mathf.Deg2Rad));
            // The recoil jolt is scaled by VehicleScale and is larger than on the Abrams: up to
            // 0.9 back and 3° of pitch.
            v.T.position = pos - fwd2 * (0.9f * r2 * VehicleScale);
            Quaternion targetRot = UnityEngine.Quaternion.FromToRotation(Vector3.up, normal)
                * UnityEngine.Quaternion.Euler(-3f * r2, v.Yaw + VehicleYawOffset, 0f);
            v.T.rotation = Quaternion.Slerp(v.T.rotation, targetRot, 1f - Mathf.Exp(-6f * dt));

            if (_targetDead || dist > FireRange) return;
            // Tanks fire whenever the reload runs out, with no alignment check, and FireTank does
            // its own leading.
            if (v.IsTank)
            {
                v.FireTimer -= dt;
                if (v.FireTimer <= 0f) { v.FireTimer = TankReload * UnityEngine.Random.Range(0.9f, 1.15f); FireTank(v); }
            }
            else
            {
                // SalvoTimer first counts down the initial 4–7 s wait. When it reaches zero,
                // TruckSalvoSize rockets are loaded with the timer at 0, so the first rocket goes
                // on the next frame and each further rocket follows 0.35 s later. After the last
                // rocket the timer waits TruckSalvoPause before the next salvo is loaded.
                if (v.SalvoLeft > 0)
                {
                    v.SalvoTimer -= dt;
                    if (v.SalvoTimer <= 0f) { v.SalvoLeft--; v.SalvoTimer = v.SalvoLeft > 0 ? 0.35f : TruckSalvoPause; FireRocket(v); }
                }
                else
                {
                    v.SalvoTimer -= dt;
                    if (v.SalvoTimer <= 0f) { v.SalvoLeft = TruckSalvoSize; v.SalvoTimer = 0f; }
                }
            }
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void FireTank(MilVehicle v)
        {
            // leave from the gun tip (animated on the Abrams) and lead the tripod at the shell's own speed
            Vector3 muzzle = v.IsAbrams && v.Gun != null
                ? v.Gun.TransformPoint(v.MuzzleLocal)
                : v.T.position + v.T.up * 4.2f + v.T.forward * 7f;
            // Without an Abrams gun, the muzzle sits 4.2 up and 7 forward along the hull axes.
            // Those axes are unit vectors, so the offset is not scaled by VehicleScale.
            Vector3 aim = LeadPoint(muzzle, ShellSpeed, true, 3.5f);
            Vector3 dir = (aim - muzzle).normalized;
            var p = SpawnProjectile(ProjectileKind.TankShell, muzzle, dir * ShellSpeed, 7f, ShellDamage, ShellRadius,
                                    new Vector3(0.8f, 0.8f, 5f), _matShell, 0.9f, 0.5f, new Color(1f, 0.7f, 0.3f));
            // Flash, recoil and sound happen only when SpawnProjectile actually returned a shell.
            // The flash uses the terrain height under the firing hull.
            if (p != null)
            {
                Vector3 n; float g = GroundAt(v.BasePos, out n);   // muzzle flash on the hull that fired
                BattleFX.MuzzleBlast(muzzle, v.IsAbrams && v.Gun != null ? v.Gun.forward : v.T.forward, 1.6f, true, g);
                v.RecoilT = 1f;                                     // jolt + the M1 gun's own animated kick
                PlaySound(v.Src, "tankfire", 1f, UnityEngine.Random.Range(0.92f, 1.05f));
            }
        }
    }
}
