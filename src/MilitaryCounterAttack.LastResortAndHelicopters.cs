/*
 * Handles the military's last-resort bomb and its helicopter escort. DropMoab releases a bomb
 * projectile behind an aircraft and gives it a hidden parachute. LastResortBlast plays the
 * detonation effects and, unless the strike is cosmetic, damages tripods by their horizontal
 * distance from the blast. SpawnHelicopters sets the shared _heliStation and _heliAnchor and lays
 * out formation slots, and SpawnHeli builds each helicopter into _helis, either from split body
 * and rotor meshes or from one aircraft mesh with generated rotors. UpdateHelicopters then walks
 * the anchor in, advances each helicopter's phase and hands it to StepHeli, and the static
 * builders also give outside callers standalone models.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    public partial class MilitaryCounterAttack : MonoBehaviour
    {
        /// <summary>
        /// The bomb starts half a body length behind the aircraft's centre and one unit below it,
        /// moving at 70% of the aircraft's speed along its heading. If SpawnProjectile returns
        /// null, nothing else happens: there is no chute, radio call or log. A failure while
        /// building the chute is only logged, and the bomb still flies without one.
        /// </summary>
        [HideFromIl2Cpp]
        void DropMoab(MilAircraft a, Vector3 groundTarget)
        {
            var pos = a.Pos - a.Dir * (a.Length * 0.5f) + Vector3.down;
            var vel = a.Dir * (a.Speed * 0.7f);
            var p = SpawnProjectile(ProjectileKind.Moab, pos, vel, 90f, 0f, LastResortRadius,
                new Vector3(1.05f, 1.05f, 9.2f), _matBomb, 0f, 0f, Color.white);
            if (p == null) return;
            p.Target = groundTarget;
            // Small parachute above the bomb
            try
            {
                // The chute material is created once and reused by later drops. Removing the
                // sphere's collider leaves the canopy purely visual, and the 15 x 4.5 x 15 scale
                // flattens it.
                if (_matChute == null) _matChute = MakeSolidMat(new Color(0.32f, 0.33f, 0.24f), "Mil_Chute");
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                var col = go.GetComponent<Collider>(); if (col != null) Destroy(col);
                go.name = "MOAB_Chute";
                go.transform.SetParent(transform, false);
                go.transform.localScale = new Vector3(15f, 4.5f, 15f);
                var mr = go.GetComponent<MeshRenderer>();
                if (mr != null) { mr.sharedMaterial = _matChute; mr.shadowCastingMode = ShadowCastingMode.Off; }
                // The line renderer's eight world-space points are not set here, and it shares the
                // canopy material.
                var linesGo = new GameObject("MOAB_ChuteLines");
                linesGo.transform.SetParent(go.transform, false);
                var lr = linesGo.AddComponent<LineRenderer>();
                lr.useWorldSpace = true; lr.positionCount = 8; lr.startWidth = 0.08f; lr.endWidth = 0.08f;
                lr.sharedMaterial = _matChute;
                // The chute starts inactive, and after this only the projectile holds references
                // to it.
                go.SetActive(false);
                p.Chute = go; p.Lines = lr;
            }
            catch (Exception ex) { MelonLogger.Warning("[Airstrike] No chute: " + ex.Message); }
            Radio.Say("radio_last_resort_drop", 30f);
            MelonLogger.Msg("[Airstrike] THE LAST RESORT is away.");
        }

        /// <summary>
        /// Effects always play. The ground height given to the micro-nuke effect comes from the
        /// locked tripod, or is NaN when no tripod is locked.
        /// </summary>
        void LastResortBlast(Vector3 point)
        {
            MelonLogger.Msg("[Airstrike] THE LAST RESORT detonated.");
            float groundY = _lockedTripod != null ? _lockedTripod.GroundY : float.NaN;
            ExplosionVFX.SpawnMicroNuke(point, LastResortScale, groundY);
            BattleFX.DustRing(point, LastResortRadius * 0.6f);
            ExplosionVFX.ShakeFromDistance(point, 4000f, 1f, 3f);
            ExplosionVFX.PulseControllers(1f, 2f);

            // Every Tripod inside the radius is destroyed outright; the ones just outside
            // stumble and take heavy damage.
            if (Cosmetic || Main.ActiveTripods == null) return;
            // The loop runs over a copy of ActiveTripods, so any change TakeDamage makes to that
            // list cannot disturb it. Null and already dead tripods are skipped.
            var all = Main.ActiveTripods.ToArray();
            int eliminated = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null || t.IsDead) continue;
                Vector3 gp = t.GroundPosition;
                // d2 is the plain distance in the x-z plane, not a squared value, so height does
                // not matter. With a radius of 100, a tripod 90 away takes ten times its maximum
                // health plus 100000 and counts as eliminated. One 150 away (inside 160) stumbles
                // and loses 35% of its maximum health, and one 170 away is untouched.
                float d2 = new Vector2(gp.x - point.x, gp.z - point.z).magnitude;
                if (d2 <= LastResortRadius)
                { t.DamageFloorFraction = 0f; t.TakeDamage(t.MaxHealth * 10f + 100000f, true); eliminated++; }
                else if (d2 <= LastResortRadius * 1.6f)
                { t.TriggerHeavyStumble(); t.TakeDamage(t.MaxHealth * 0.35f, true); }
            }
            MelonLogger.Msg("[Airstrike] The Last Resort destroyed " + eliminated + " Tripod(s).");
        }

        // -------- Helicopters --------
        void SpawnHelicopters()
        {
            // _lockedTripod is dereferenced without a check, so it must be set before this call.
            // The station sits HeliAltitudeAboveHood above the tripod's aim point, HeliStandoff
            // out along _basePlayerDir. The anchor starts HeliApproachDistance further out on the
            // same line.
            if (AH60Count + UH60Count <= 0) return;
            Vector3 gp = _lockedTripod.GroundPosition;
            float baseY = _lockedTripod.GetAimPoint().y + HeliAltitudeAboveHood;
            _heliStation = new Vector3(gp.x, baseY, gp.z) + _basePlayerDir * HeliStandoff;
            _heliAnchor = _heliStation + _basePlayerDir * HeliApproachDistance;
            _heliOnStation = false;

            // Slots use this frame as SpawnHeli applies them: x along right, y up and z along fwd.
            // baseAngle is the direction of the station from the tripod in the x-z plane, and
            // orbit angles are offsets from it.
            Vector3 fwd = -_basePlayerDir;                       // flying toward the neighbourhood
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            float baseAngle = Mathf.Atan2(_basePlayerDir.z, _basePlayerDir.x);

            // Apaches flying ahead in pairs
            for (int i = 0; i < AH60Count; i++)
            {
                // Apaches alternate left and right, and each later pair sits 22 wider and 30
                // further back. For four Apaches the slots are (-26,0,18), (26,0,18), (-48,0,-12)
                // and (48,0,-12), at base angle -0.30, +0.30, -0.48 and +0.48 radians.
                float side = (i % 2 == 0) ? -1f : 1f;
                int k = i / 2;
                Vector3 slot = new Vector3(side * (26f + 22f * k), 0f, 18f - 30f * k);
                float ang = baseAngle + side * (0.30f + 0.18f * k);
                SpawnHeli(AircraftKind.AH60, slot, ang, fwd, right);
            }
            // Blackhawk(s) trail the formation
            for (int i = 0; i < UH60Count; i++)
            {
                Vector3 slot;
                // The first Blackhawk trails centred, 22 behind and 6 up. Later ones alternate
                // left then right in rows 38 wider and 24 further back. For four Blackhawks the
                // slots are (0,6,-22), (-38,6,-46), (38,6,-46) and (-76,6,-70), at base, -0.55,
                // +0.55 and -0.75 radians.
                if (i == 0) slot = new Vector3(0f, 6f, -22f);
                else
                {
                    float side = ((i % 2) == 1) ? -1f : 1f;
                    int k = (i + 1) / 2;
                    slot = new Vector3(side * 38f * k, 6f, -22f - 24f * k);
                }
                float ang = baseAngle + (i == 0 ? 0f : (((i % 2) == 1) ? -1f : 1f) * (0.55f + 0.20f * ((i - 1) / 2)));
                SpawnHeli(AircraftKind.UH60, slot, ang, fwd, right);
            }
            MelonLogger.Msg("[Military] Helicopters inbound: " + AH60Count + " AH-60, " + UH60Count + " UH-60.");
        }

        /// <summary>
        /// A helicopter is added to _helis only after all its parts exist. Without a split
        /// definition, the mesh is fetched first, so a missing model returns before any object is
        /// created. If a split build fails, the single-mesh path runs instead. If the mesh is still
        /// missing, the new object is destroyed and nothing is registered.
        /// </summary>
        [HideFromIl2Cpp]
        void SpawnHeli(AircraftKind kind, Vector3 slot, float orbitAngle, Vector3 fwd, Vector3 right)
        {
            bool split = SplitHeliDef(kind) != null;
            Mesh mesh = split ? null : AssetLoader.GetAircraftMesh(kind, HeliLength);
            if (!split && mesh == null) return;
            var h = new MilHeli();
            h.Kind = kind;
            h.Slot = slot;
            h.Length = HeliLength;
            h.Pos = _heliAnchor + right * slot.x + Vector3.up * slot.y + fwd * slot.z;
            h.Vel = fwd * HeliCruiseSpeed;
            h.Yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            h.OrbitAngle = orbitAngle;
            // Orbit speed gets a random size from 0.020 to 0.045 and a random sign. Blackhawks
            // orbit 25 wider, radii vary by up to 15 either way, and altitude varies from 4 below
            // to 8 above the slot height.
            h.OrbitSpeed = UnityEngine.Random.Range(0.020f, 0.045f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            h.OrbitRadius = HeliStandoff + (kind == AircraftKind.UH60 ? 25f : 0f) + UnityEngine.Random.Range(-15f, 15f);
            h.Altitude = _heliStation.y + slot.y + UnityEngine.Random.Range(-4f, 8f);
            // Delay the first shot
            h.FireTimer = UnityEngine.Random.Range(1.5f, 3.5f);
            h.BurstTimer = UnityEngine.Random.Range(0.5f, 2f);
            h.BobPhase = UnityEngine.Random.Range(0f, 6.28f);

            var go = new GameObject("Mil_" + kind.ToString());
            go.transform.SetParent(transform, false);
            go.transform.position = h.Pos;
            h.Go = go;
            h.T = go.transform;

            // When the split build succeeds, it supplies the model, renderers, Bottom and
            // EngineLocal, and this block is skipped.
            if (!(split && BuildSplitHeli(h, go.transform)))
            {
            if (mesh == null) mesh = AssetLoader.GetAircraftMesh(kind, HeliLength);
            if (mesh == null) { Destroy(go); return; }
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            // The per-kind yaw offset goes on the model child, not the root. Bottom is the
            // distance from the origin down to the mesh's lowest point, and EngineLocal sits at
            // 35% of its top height.
            model.transform.localRotation = Quaternion.Euler(0f, kind == AircraftKind.UH60 ? UH60YawOffset : AH60YawOffset, 0f);
            var mf = model.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(kind), kind.ToString(), false);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            h.Renderers.Add(mr);
            h.Bottom = -mesh.bounds.min.y;
            h.EngineLocal = new Vector3(0f, mesh.bounds.max.y * 0.35f, 0f);
            if (HeliRotorOverlay) BuildRotors(h, mesh, model.transform);
            }
            // Both paths get the looping rotor sound with a pitch varied by up to 6% per
            // helicopter, and it plays only if the clip loaded. Only Blackhawks get a minigun
            // source. It is prepared here but not started, and UpdateHelicopters stops it when the
            // helicopters leave.
            h.RotorSrc = MakeAircraftAudio(go, "RotorAudio");
            if (h.RotorSrc != null)
            {
                var rc = AssetLoader.GetClip("rotor");
                h.RotorSrc.clip = rc; h.RotorSrc.loop = true;
                h.RotorSrc.minDistance = 45f; h.RotorSrc.maxDistance = 1400f;
                h.RotorSrc.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                if (rc != null) h.RotorSrc.Play();
            }
            if (kind == AircraftKind.UH60)
            {
                h.GunSrc = MakeAircraftAudio(go, "MinigunAudio");
                if (h.GunSrc != null)
                {
                    h.GunSrc.clip = AssetLoader.GetClip("minigun");
                    h.GunSrc.loop = true;
                    h.GunSrc.minDistance = 30f;
                }
            }
            _helis.Add(h);
        }

        /// <summary>
        /// Returns null when the feature is off, when the kind is neither UH60 nor AH60, or when
        /// the Body or Rotor OBJ is missing; TailRotor.obj is optional. Every result, null
        /// included, is cached in _heliDefs, so the files are checked and the log written once per
        /// kind. AH60 reads files with the AH64 prefix. The built-in hubs, radii and RPMs are set
        /// first, and ReadHeliLayout may override them.
        /// </summary>
        [HideFromIl2Cpp]
        static HeliPartDef SplitHeliDef(AircraftKind kind)
        {
            if (!UseSplitHelis || (kind != AircraftKind.UH60 && kind != AircraftKind.AH60)) return null;
            HeliPartDef d;
            if (_heliDefs.TryGetValue(kind, out d)) return d;
            d = null;
            string prefix = kind == AircraftKind.UH60 ? "UH60" : "AH64";
            if (AssetLoader.HasFile(prefix + "Body.obj") && AssetLoader.HasFile(prefix + "Rotor.obj"))
            {
                d = new HeliPartDef();
                d.Prefix = prefix;
                if (kind == AircraftKind.UH60)
                { d.RotorHub = new Vector3(0.0168f, 1.6165f, 3.1763f); d.RotorRadius = 8.196f;
                  d.TailHub = new Vector3(0.3074f, 1.8065f, -7.4753f); d.TailAxis = new Vector3(-0.9926f, -0.1217f, 0.0031f);
                  d.RotorRpm = 258f; d.TailRpm = 1190f; }
                else
                { d.RotorHub = new Vector3(-0.0035f, 0.9165f, 2.6124f); d.RotorRadius = 7.303f;
                  d.TailHub = new Vector3(-0.4972f, 0.0118f, -6.5855f); d.TailAxis = new Vector3(-0.9995f, -0.0153f, -0.0289f);
                  d.RotorRpm = 289f; d.TailRpm = 1403f; }
                ReadHeliLayout(d);
            }
            _heliDefs[kind] = d;
            MelonLogger.Msg("[Military] " + prefix + " model " + (d != null ? "found: its own rotors spin." : "not found: the old helicopter model is used."));
            return d;
        }

        /// <summary>
        /// This is a text search, not a full JSON parse. It finds the first occurrence of the
        /// quoted prefix and takes the text up to the next '}' (or to the end). Each key is looked
        /// up only in that block and given the current value, so an entry's keys must come before
        /// any closing brace. An exception is logged and keeps any values already assigned.
        /// </summary>
        [HideFromIl2Cpp]
        static void ReadHeliLayout(HeliPartDef d)
        {
            try
            {
                string path = AssetLoader.FindAnywhere("Helis_layout.json");
                if (path == null) return;
                string txt = File.ReadAllText(path);
                int p = txt.IndexOf('"' + d.Prefix + '"', System.StringComparison.Ordinal);
                if (p < 0) return;
                int e = txt.IndexOf('}', p);
                string blk = e > p ? txt.Substring(p, e - p) : txt.Substring(p);
                d.RotorHub = JVec(blk, "rotorHub", d.RotorHub);
                d.TailHub = JVec(blk, "tailHub", d.TailHub);
                d.TailAxis = JVec(blk, "tailAxis", d.TailAxis);
                d.RotorRadius = JNum(blk, "rotorRadius", d.RotorRadius);
                d.RotorRpm = JNum(blk, "rotorRpm", d.RotorRpm);
                d.TailRpm = JNum(blk, "tailRpm", d.TailRpm);
            }
            catch (Exception ex) { MelonLogger.Warning("[Military] Helis_layout.json: " + ex.Message); }
        }

        /// <summary>
        /// Nothing is created when there is no definition or the body fails to load, so a false
        /// result leaves parent untouched. The main and tail rotor meshes are each optional.
        /// </summary>
        [HideFromIl2Cpp]
        static bool BuildSplitHeli(MilHeli h, Transform parent)
        {
            HeliPartDef d = SplitHeliDef(h.Kind);
            if (d == null) return false;
            Mesh bodyMesh = AssetLoader.LoadObjScaled(d.Prefix + "Body.obj", 1f);
            if (bodyMesh == null) return false;
            var model = new GameObject("Model");
            model.transform.SetParent(parent, false);
            Transform bodyT = HeliPart(h, bodyMesh, d.Prefix + "Body", model.transform, Vector3.zero);
            Mesh rotorMesh = AssetLoader.LoadObjScaled(d.Prefix + "Rotor.obj", 1f);
            if (rotorMesh != null)
                h.Rotor = HeliPart(h, rotorMesh, "MainRotor", model.transform, d.RotorHub);
            Mesh tailMesh = AssetLoader.LoadObjScaled(d.Prefix + "TailRotor.obj", 1f);
            if (tailMesh != null)
            {
                // The tail hub sits out on the cone, so the rotor gets a mount aligned with
                // the hub's axis.
                var mount = new GameObject("TailMount");
                mount.transform.SetParent(model.transform, false);
                mount.transform.localPosition = d.TailHub;
                // Rotating Vector3.left onto the layout axis lines up the mount's local -x with
                // it. An axis of near-zero length keeps the identity rotation.
                Vector3 axis = d.TailAxis.sqrMagnitude > 0.01f ? d.TailAxis.normalized : Vector3.left;
                mount.transform.localRotation = Quaternion.FromToRotation(Vector3.left, axis);
                h.TailRotor = HeliPart(h, tailMesh, "TailRotor", mount.transform, Vector3.zero);
            }
            Bounds bb = bodyMesh.bounds;
            h.Split = true;
            // The body's z extent, but at least 10, replaces the Length that SpawnHeli set. The
            // engine point sits 0.7 below and 1.6 behind the rotor hub.
            h.Length = Mathf.Max(10f, bb.size.z);
            h.Bottom = -bb.min.y;
            h.EngineLocal = new Vector3(0f, d.RotorHub.y - 0.7f, d.RotorHub.z - 1.6f);
            // RPM times 6 gives degrees per second (360 / 60). The UH-60 defaults give 1548 for
            // the main rotor and 7140 for the tail, which is then capped at TailRotorMaxDegPerSec.
            // A random start angle keeps the rotors from lining up.
            h.RotorDegPerSec = d.RotorRpm * 6f;
            h.TailDegPerSec = Mathf.Min(d.TailRpm * 6f, TailRotorMaxDegPerSec);
            h.RotorAngle = UnityEngine.Random.Range(0f, 360f);
            return true;
        }

        /// <summary>
        /// Each part's renderer is recorded in h.Renderers alongside the rest of the helicopter.
        /// </summary>
        [HideFromIl2Cpp]
        static Transform HeliPart(MilHeli h, Mesh mesh, string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(h.Kind), h.Kind.ToString(), false);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            h.Renderers.Add(mr);
            return go.transform;
        }

        /// <summary>
        /// A throwaway MilHeli only collects the rotor transforms here. Nothing joins _helis, and
        /// the root is left unparented for the caller. On failure the root is destroyed and null is
        /// returned with both rotors null.
        /// </summary>
        [HideFromIl2Cpp]
        public static GameObject BuildSplitModel(AircraftKind kind, out Transform rotor, out Transform tailRotor)
        {
            rotor = null; tailRotor = null;
            var h = new MilHeli(); h.Kind = kind;
            var go = new GameObject("Split_" + kind.ToString());
            if (!BuildSplitHeli(h, go.transform)) { Destroy(go); return null; }
            rotor = h.Rotor;
            tailRotor = h.TailRotor;
            return go;
        }

        /// <summary>
        /// EnsureAssets runs before the mesh lookup, and a missing mesh returns null with nothing
        /// created. Overlay rotors are built whatever HeliRotorOverlay says, and the temporary
        /// MilHeli is discarded after it hands back the rotor transforms.
        /// </summary>
        [HideFromIl2Cpp]
        public static GameObject BuildHeliModel(AircraftKind kind, out Transform rotor, out Transform tailRotor, out Mesh mesh)
        {
            rotor = null; tailRotor = null;
            EnsureAssets();
            mesh = AssetLoader.GetAircraftMesh(kind, HeliLength);
            if (mesh == null) return null;
            var go = new GameObject("Support_" + kind.ToString());
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.transform.localRotation = Quaternion.Euler(0f, kind == AircraftKind.UH60 ? UH60YawOffset : AH60YawOffset, 0f);
            var mf = model.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterials = AssetLoader.GetMaterialsFor(mesh, AircraftColor(kind), kind.ToString(), false);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var h = new MilHeli(); h.Kind = kind; h.Length = HeliLength;
            BuildRotors(h, mesh, model.transform);
            rotor = h.Rotor;
            tailRotor = h.TailRotor;
            return go;
        }

        /// <summary>
        /// The disc mesh and its material are static, created on first use and shared by every
        /// helicopter. Queue 3006 draws the blur after Unity's standard transparent queue of 3000.
        /// Rotor sizes come from the mesh's z extent: a 20-long mesh gets a main radius of 8.4
        /// (42%) and a tail radius of 1.7 (8.5%).
        /// </summary>
        [HideFromIl2Cpp]
        static void BuildRotors(MilHeli h, Mesh mesh, Transform modelT)
        {
            Bounds b = mesh.bounds;
            if (_rotorDiscMesh == null) _rotorDiscMesh = BuildRotorDisc();
            if (_matRotorDisc == null)
            {
                _matRotorDisc = AssetLoader.CreateSafeMaterial(null, new Color(0.12f, 0.12f, 0.12f), "Mil_RotorDisc");
                if (_matRotorDisc != null) _matRotorDisc.renderQueue = 3006;
            }

            float rotorRadius = b.size.z * 0.42f;

            // Main rotor at the hub: four box blades 90 degrees apart, plus a blur disc.
            var rotorGo = new GameObject("MainRotor");
            rotorGo.transform.SetParent(modelT, false);
            Vector3 hub = FindRotorHub(mesh);
            hub.y += (h.Kind == AircraftKind.UH60) ? UH60RotorHeight : AH60RotorHeight;
            rotorGo.transform.localPosition = hub;
            h.Rotor = rotorGo.transform;
            for (int i = 0; i < 4; i++)
            {
                var arm = new GameObject("BladeArm");
                arm.transform.SetParent(rotorGo.transform, false);
                // Each arm turns a further 90 degrees about y and holds one blade pushed half a
                // radius out along its z. The blades use the bomb material.
                arm.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                var blade = new GameObject("Blade");
                blade.transform.SetParent(arm.transform, false);
                blade.transform.localPosition = new Vector3(0f, 0f, rotorRadius * 0.5f);
                blade.transform.localScale = new Vector3(0.55f, 0.07f, rotorRadius);
                var bmf = blade.AddComponent<MeshFilter>(); bmf.sharedMesh = _boxMesh;
                var bmr = blade.AddComponent<MeshRenderer>();
                bmr.sharedMaterial = _matBomb;
                bmr.shadowCastingMode = ShadowCastingMode.Off;
            }

            var disc = new GameObject("RotorBlur");
            disc.transform.SetParent(rotorGo.transform, false);
            disc.transform.localScale = new Vector3(rotorRadius, 1f, rotorRadius);
            var dmf = disc.AddComponent<MeshFilter>(); dmf.sharedMesh = _rotorDiscMesh;
            var dmr = disc.AddComponent<MeshRenderer>();
            dmr.sharedMaterial = _matRotorDisc; dmr.shadowCastingMode = ShadowCastingMode.Off;

            // Tail rotor: found from the mesh on the UH-60, placed near the rear end on the AH-64.
            float tailRotorRadius = b.size.z * 0.085f;
            var trGo = new GameObject("TailRotor");
            trGo.transform.SetParent(modelT, false);
            // The AH-64 tail sits 0.5 left of centre, 30% of the height above the centre, and 0.9
            // tail radii in from min z.
            trGo.transform.localPosition = h.Kind == AircraftKind.UH60
                ? FindTailRotorSpot(mesh, UH60YawOffset, tailRotorRadius)
                : new Vector3(
                              b.center.x - 0.5f,
                              b.center.y + b.size.y * 0.3f,
                              b.min.z + tailRotorRadius * 0.9f);
            h.TailRotor = trGo.transform;
            // The flat disc is turned 90 degrees about z so it faces along the mount's x. The two
            // blades are crossed by rotating them 0 and 90 degrees about x, and each is one tail
            // diameter long.
            var trDisc = new GameObject("TailBlur");
            trDisc.transform.SetParent(trGo.transform, false);
            trDisc.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);      // vertical disc
            trDisc.transform.localScale = new Vector3(tailRotorRadius, 1f, tailRotorRadius);
            var trMf = trDisc.AddComponent<MeshFilter>(); trMf.sharedMesh = _rotorDiscMesh;
            var trMr = trDisc.AddComponent<MeshRenderer>();
            trMr.sharedMaterial = _matRotorDisc; trMr.shadowCastingMode = ShadowCastingMode.Off;
            // two crossed tail blades.
            for (int i = 0; i < 2; i++)
            {
                var blade = new GameObject("TailBlade");
                blade.transform.SetParent(trGo.transform, false);
                blade.transform.localRotation = Quaternion.Euler(i * 90f, 0f, 0f);
                blade.transform.localScale = new Vector3(0.06f, tailRotorRadius * 2f, 0.25f);
                var bmf = blade.AddComponent<MeshFilter>(); bmf.sharedMesh = _boxMesh;
                var bmr = blade.AddComponent<MeshRenderer>();
                bmr.sharedMaterial = _matBomb; bmr.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        // Places the tail rotor beside the highest vertex near the tail end of the mesh.
        static Vector3 FindTailRotorSpot(Mesh mesh, float yawOffset, float rotorRadius)
        {
            // A cosine of zero or more, meaning an offset within 90 degrees of zero, puts the boom
            // at min z, and then inward and outward are both +1. The first guess sits 30% of the
            // height above centre and 1.1 radii in from that end. It is kept if no vertex lies
            // within 12% of the length of the end, or if reading the vertices throws.
            Bounds mb = mesh.bounds;
            bool boomAtMinZ = Mathf.Cos(yawOffset * Mathf.Deg2Rad) >= 0f;
            float boom = boomAtMinZ ? mb.min.z : mb.max.z;
            float inward = boomAtMinZ ? 1f : -1f;
            float outward = boomAtMinZ ? 1f : -1f;
            Vector3 spot = new Vector3(mb.center.x, mb.center.y + mb.size.y * 0.3f, boom + inward * rotorRadius * 1.1f);
            try
            {
                var verts = mesh.vertices;
                float zWin = mb.size.z * 0.12f;
                float topY = float.MinValue; float sideX = mb.center.x; float pitchZ = spot.z;
                // The first pass finds the highest vertex in the end window, which fixes the
                // height, the side x and the z of the rotor.
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 v = verts[i];
                    if (Mathf.Abs(v.z - boom) > zWin) continue;
                    if (v.y > topY) { topY = v.y; sideX = v.x; pitchZ = v.z; }
                }
                if (topY > float.MinValue)
                {
                    // The second pass finds how far the body reaches outward from that x. It looks
                    // at vertices within half the window in z and no more than 1.5 radii below the
                    // top, and clamps the result between 0.15 and 1.2. Example: top at x 0.3, y
                    // 2.0, radius 1, and widest vertex 0.6 outward give a spot at x 1.15, y 1.1.
                    float xInner = 0.15f;
                    for (int i = 0; i < verts.Length; i++)
                    {
                        Vector3 v = verts[i];
                        if (Mathf.Abs(v.z - pitchZ) > zWin * 0.5f) continue;
                        if (v.y < topY - rotorRadius * 1.5f) continue;
                        float inOut = (v.x - sideX) * outward;
                        if (inOut > xInner) xInner = inOut;
                    }
                    xInner = Mathf.Min(xInner, 1.2f);
                    spot = new Vector3(sideX + outward * (xInner + 0.25f), topY - rotorRadius * 0.9f, pitchZ);
                }
            }
            catch { }
            return spot;
        }

        // Highest vertex near the middle of the mesh, raised slightly; falls back to the top of the bounds.
        static Vector3 FindRotorHub(Mesh mesh)
        {
            // The search covers z within 15% of the length from the centre and x within 8% of the
            // width, at least 0.3. The hub keeps the centre x but takes the highest vertex's y and
            // z. The 0.1 lift applies only when a vertex was found.
            Bounds lb = mesh.bounds;
            Vector3 hub = new Vector3(lb.center.x, lb.max.y, lb.center.z);
            try
            {
                var verts = mesh.vertices;
                float zWin = lb.size.z * 0.15f;
                float xWin = Mathf.Max(0.3f, lb.size.x * 0.08f);
                float topY = float.MinValue;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 v = verts[i];
                    if (Mathf.Abs(v.z - lb.center.z) > zWin) continue;
                    if (Mathf.Abs(v.x - lb.center.x) > xWin) continue;
                    if (v.y > topY) { topY = v.y; hub = new Vector3(lb.center.x, v.y, v.z); }
                }
                if (topY > float.MinValue) hub.y += 0.1f;
            }
            catch { }
            return hub;
        }

        // Flat disc of radius 1 at y=0, scaled to the rotor radius per use. Alpha rises from the
        // centre to the rim so the disc reads as motion-blurred blades rather than a solid circle.
        static Mesh BuildRotorDisc()
        {
            // The disc has 57 vertices: the centre, an inner ring of 28 at radius 0.75, and an
            // outer ring of 28 at radius 1. Each segment gets one fan triangle and two triangles
            // across the rings, giving 28 × 3 × 3 = 252 indices. The modulo wraps the last segment
            // back to the first vertex of each ring.
            var v = new Vector3[57];
            var c = new Color[57];
            v[0] = Vector3.zero;                                  c[0] = new Color(1f, 1f, 1f, 0.05f);
            for (int i = 0; i < 28; i++)
            {
                float t = i / 28f * 6.2832f;
                v[1 + i] = new Vector3(Mathf.Cos(t) * 0.75f, 0f, Mathf.Sin(t) * 0.75f); c[1 + i] = new Color(1f, 1f, 1f, 0.16f);
                v[29 + i] = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)); c[29 + i] = new Color(1f, 1f, 1f, 0.26f);
            }
            var tris = new int[28 * 3 * 3];
            { int ti = 0; for (int i = 0; i < 28; i++) { int ir = 1 + i, in_ = 1 + (i + 1) % 28, or_ = ir + 28, on_ = in_ + 28;
                tris[ti++] = 0; tris[ti++] = in_; tris[ti++] = ir;
                tris[ti++] = ir; tris[ti++] = in_; tris[ti++] = or_;
                tris[ti++] = or_; tris[ti++] = in_; tris[ti++] = on_; } }
            var mesh = new Mesh();
            mesh.name = "RotorDisc";
            mesh.vertices = v; mesh.colors = c; mesh.triangles = tris; mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// While the formation is inbound, only the shared anchor moves, and each helicopter's own
        /// motion is left to StepHeli.
        /// </summary>
        void UpdateHelicopters(float dt)
        {
            if (_helis.Count == 0) return;
            if (!_heliOnStation)
            {
                // Formation flies in from behind and stops on station
                Vector3 toStation = _heliStation - _heliAnchor;
                float d = toStation.magnitude;
                // Speed is the cruise speed capped by 0.35 × distance + 4, and a step never
                // overshoots the station. With a cruise speed of 40, the anchor flies 40 per
                // second at 200 away and 21.5 at 50 away. Under 35 away the flag is set, and the
                // anchor stays there because this block stops running.
                float speed = Mathf.Min(HeliCruiseSpeed, d * 0.35f + 4f);
                if (d > 0.5f) _heliAnchor += toStation / d * Mathf.Min(d, speed * dt);
                if (d < 35f)
                {
                    _heliOnStation = true;
                    MelonLogger.Msg("[Military] Helicopters engaging.");
                }
            }

            // Helicopters leave once the target is dead. Otherwise they leave one second before
            // B2Time in Civilian mode, or at _heliLeaveAt in other modes.
            bool targetGone = _targetDead || (_mode == BattleMode.Civilian
                ? _t >= B2Time - 1f
                : _t >= _heliLeaveAt);

            // The loop runs backwards so RemoveAt does not skip the next entry, and entries whose
            // object is gone are dropped.
            for (int i = _helis.Count - 1; i >= 0; i--)
            {
                var h = _helis[i];
                if (h == null || h.Go == null) { _helis.RemoveAt(i); continue; }
                // When leaving, any phase below 2 becomes 2 and the minigun is silenced. Otherwise
                // phase 0 becomes 1 once the shared on-station flag is set. After a switch,
                // PhaseAge restarts at zero and then takes this frame's dt.
                if (targetGone && h.Phase < 2)
                {
                    h.Phase = 2; h.PhaseAge = 0f;
                    if (h.GunSrc != null) h.GunSrc.Stop();
                }
                else if (h.Phase == 0 && _heliOnStation) { h.Phase = 1; h.PhaseAge = 0f; }

                h.PhaseAge += dt;
                // Phase 2 ends after 22 seconds and phase 4 after HeliWreckSeconds. The entry is
                // removed at once, so StepHeli never sees it again.
                if ((h.Phase == 2 && h.PhaseAge > 22f) || (h.Phase == 4 && h.PhaseAge > HeliWreckSeconds))
                {
                    Destroy(h.Go);
                    _helis.RemoveAt(i);
                    continue;
                }
                StepHeli(h, dt);
            }
        }
    }
}
