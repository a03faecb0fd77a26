using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// A Harmony postfix on BONELAB's Gun.OnFire (or Gun.Fire) sends a shot along the muzzle
    /// ray: it hits the tripod's shield, or a tripod segment if one of them is in the way.
    /// </summary>
    public static class GunHook
    {
        public static float PlayerShotDamage = 20f;
        public static float MaxRange = 900f;
        public static bool Enabled = true;

        static bool _installed;
        static bool _patchedFire;
        static PropertyInfo _ammoProp;
        static readonly Dictionary<int, float> _lastShotTimes = new Dictionary<int, float>();
        static PropertyInfo _firePointProp;
        static FieldInfo _firePointField;

        public static void Install(HarmonyLib.Harmony harmony)
        {
            if (_installed || harmony == null) return;
            try
            {
                var gunType = FindGunType();
                if (gunType == null)
                {
                    MelonLogger.Warning(
                        "[GunHook] Could not find BONELAB's Gun class; guns will not hurt the Tripod.");
                    return;
                }
                var onFire = gunType.GetMethod("OnFire",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null);
                // Only when OnFire is missing does FirePrefix get installed and the cartridge
                // state gate the shot.
                _patchedFire = onFire == null;     // no OnFire: patch Fire and gate on the cartridge instead
                if (onFire == null)
                    onFire = gunType.GetMethod("Fire",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                        Type.EmptyTypes, null);
                const BindingFlags attrFlags =
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Names are tried in this order and the first property found wins.
                string[] cartNames = { "hasCartridge", "HasCartridge", "hasChamberedCartridge",
                                       "chamberedCartridge", "cartridgeState" };
                foreach (var n in cartNames)
                {
                    var p = gunType.GetProperty(n, attrFlags);
                    if (p != null) { _ammoProp = p; break; }
                }

                // This check comes after the cartridge lookup, but a missing method still leaves
                // the gun unpatched.
                if (onFire == null)
                {
                    MelonLogger.Warning("[GunHook] " + gunType.FullName + " has no Fire() method; guns will not hurt the Tripod.");
                    return;
                }

                // A property is preferred over a field with the same name.
                _firePointProp = gunType.GetProperty("firePointTransform", attrFlags);
                if (_firePointProp == null)
                    _firePointField = gunType.GetField("firePointTransform", attrFlags);

                var postfix = typeof(GunHook).GetMethod("FirePostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                var prefix = _patchedFire ? typeof(GunHook).GetMethod("FirePrefix",
                    BindingFlags.Static | BindingFlags.NonPublic) : null;
                harmony.Patch(onFire, prefix != null ? new HarmonyMethod(prefix) : null,
                              new HarmonyMethod(postfix));
                // Set only after a successful patch, so a failed install can run again on a later
                // call.
                _installed = true;
                MelonLogger.Msg("[GunHook] Hooked " + gunType.FullName + "." + onFire.Name +
                                ": your guns now hit the Tripod and its shield.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[GunHook] Install failed (guns will not hurt the Tripod): " + e.Message);
            }
        }

        static Type FindGunType()
        {
            Type fallback = null;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                Type[] types;
                // A partial load still yields the types that did load, with nulls among them. That
                // is why null is checked below. Any other failure skips the assembly.
                try { types = assemblies[a].GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null) continue;
                for (int i = 0; i < types.Length; i++)
                {
                    var t = types[i];
                    if (t == null || t.Name != "Gun") continue;
                    string ns = t.Namespace ?? "";
                    // The match is ordinal and case-sensitive.
                    if (ns.IndexOf("SLZ", StringComparison.Ordinal) < 0) continue;
                    // The type must be a Component, because the patches receive __instance as one.
                    if (!typeof(Component).IsAssignableFrom(t)) continue;
                    // a Gun in a Marrow or Weapons namespace wins; any other SLZ Gun is the fallback.
                    if (ns.IndexOf("Marrow", StringComparison.Ordinal) >= 0 ||
                        ns.IndexOf("Weapons", StringComparison.Ordinal) >= 0) return t;
                    if (fallback == null) fallback = t;
                }
            }
            return fallback;
        }

        /// <summary>Before Fire: remember whether this gun had a round loaded, keyed by its
        /// instance id.</summary>
        static void FirePrefix(Component __instance)
        {
            // The cast uses Unity's equality, which also treats a destroyed object as null.
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)null) return;
            // Exceptions are swallowed, and a previous entry for this id is left as it was.
            try { _hadRound[__instance.GetInstanceID()] = HasRound(__instance); }
            catch { }
        }

        /// <summary>Reads the cartridge property: a bool flag, or a state whose name says
        /// "Unspent" or "Spent". True when the round is there and not spent, or the model is
        /// unknown.</summary>
        static bool HasRound(Component gun)
        {
            if (_ammoProp == null) return true;                    // unknown model: assume yes
            object v = _ammoProp.GetValue(gun, null);
            if (v == null) return false;                           // bullet was absent
            if (v is bool) return (bool)v;
            string s = v.ToString();
            // "Unspent" must be tested before "Spent", since it contains "Spent". A state naming
            // neither counts as loaded.
            if (s.IndexOf("Unspent", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("Spent", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>After the gun fired: when Fire was patched, only a gun that had a round
        /// counts, and a bool cartridge flag that still reads loaded is limited to one shot per
        /// 0.02s.</summary>
        static void FirePostfix(Component __instance)
        {
            if (!Enabled || (UnityEngine.Object)__instance == (UnityEngine.Object)null) return;
            try
            {
                if (_patchedFire)
                {
                    bool had;
                    int k = __instance.GetInstanceID();
                    // If the gun has no record from the prefix, or it was empty before Fire, it
                    // was a dry fire and nothing is cast.
                    if (!_hadRound.TryGetValue(k, out had) || !had) return;
                    // _lastShotTimes is kept per gun, so this 0.02s window applies to each gun
                    // alone.
                    float last;
                    if (_ammoProp != null && _ammoProp.PropertyType == typeof(bool) &&
                        HasRound(__instance) && _lastShotTimes.TryGetValue(k, out last) && UnityEngine.Time.time - last < 0.02f) return;
                }
                _lastShotTimes[__instance.GetInstanceID()] = UnityEngine.Time.time;
                Transform ft = null;
                if (_firePointProp != null) ft = _firePointProp.GetValue(__instance, null) as Transform;
                else if (_firePointField != null) ft = _firePointField.GetValue(__instance) as Transform;
                // Without a fire point the ray starts at the gun's own transform along its forward
                // axis.
                if (ft == null) ft = __instance.transform;

                // only guns within 3.5 m of the player's head count
                Vector3 head;
                // If the head cannot be found, the distance check is skipped and the shot counts.
                if (ExplosionVFX.TryGetPlayerHead(out head))
                {
                    // Squared compare against 12.25 avoids a square root.
                    if ((ft.position - head).sqrMagnitude > 3.5f * 3.5f) return;
                }
                OnPlayerShot(ft.position, ft.forward);
            }
            catch { }
        }

        /// <summary>Casts one player shot along the given ray and applies any shield/segment
        /// hit on it.</summary>
        public static void OnPlayerShot(Vector3 origin, Vector3 dir)
        {
            if (Main.ActiveTripods == null || Main.ActiveTripods.Count == 0) return;
            // A near-zero direction cannot be normalized, so the shot is dropped.
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();

            // Step 1: the first world collider along the shot caps its range.
            float effRange = MaxRange;
            RaycastHit wall;
            // The cast starts 0.2 m ahead so colliders at the muzzle are skipped. The 0.2 is added
            // back so the range is measured from origin. For example, a wall 10 m from the offset
            // start gives an effRange of 10.2. All layers are tested and triggers are ignored.
            if (Physics.Raycast(origin + dir * 0.2f, dir, out wall, MaxRange,
                    ~0, QueryTriggerInteraction.Ignore))
                effRange = wall.distance + 0.2f;
            Vector3 end = origin + dir * effRange;

            // Step 2: the shield. The nearest tripod whose shield the shot segment crosses is hit
            // at that point.
            float bestDist = effRange;                        // no nearer than what deflected it
            TripodController shTri = null;
            Vector3 shPt = Vector3.zero, shNml = Vector3.up;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController tr = Main.ActiveTripods[i];
                if (tr == null || tr.IsDead) continue;
                Vector3 p, nml;
                if (!tr.ShieldSegmentHit(origin, end, out p, out nml)) continue;
                float d = Vector3.Distance(origin, p);
                if (d < bestDist) { bestDist = d; shTri = tr; shPt = p; shNml = nml; }
            }
            // A shield hit consumes the whole shot, so segments behind it take nothing.
            if (shTri != null)
            {
                shTri.TakeDamage(PlayerShotDamage, false);
                shTri.OnShieldImpact(shPt, 0.35f);
                ExplosionVFX.SpawnImpactSparks(shPt, shNml, true, 6);
                return;
            }

            // Step 3: no shield crossing, so hit the nearest tripod segment the ray reaches
            // before the wall.
            Ray ray = new Ray(origin, dir);
            TripodHitbox best = null;
            RaycastHit bestHit = new RaycastHit();
            for (int i = 0; i < TripodHitbox.All.Count; i++)
            {
                var h = TripodHitbox.All[i];
                if (h == null || h.Col == null || h.Controller == null || h.Controller.IsDead) continue;
                RaycastHit hit;
                // The limit shrinks with each hit found, so only a nearer segment can replace the
                // current best.
                if (!h.Col.Raycast(ray, out hit, bestDist)) continue;
                if (hit.distance >= bestDist) continue;
                bestDist = hit.distance; best = h; bestHit = hit;
            }
            if (best != null)
                best.ApplyHit(PlayerShotDamage, bestHit.point, bestHit.normal,
                               false, HitSource.Script);
        }

        static readonly Dictionary<int, bool> _hadRound = new Dictionary<int, bool>();
    }
}
