/*
 * Turns the player's gunfire into damage on active Tripods. Install finds the game's Gun component
 * by reflection and patches its OnFire method, or its Fire method when OnFire is absent. When Fire
 * is patched, a prefix stores for each gun whether a round was loaded, and the postfix counts only
 * shots that had one. The postfix reads the muzzle transform, drops guns more than 3.5 m from the
 * player's head, and passes origin and direction to OnPlayerShot. OnPlayerShot tries the cage
 * first, then the nearest shield hit, then the nearest hitbox, and the first of these to land a
 * hit ends the shot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using MelonLoader;
using HarmonyLib;

namespace Tripod_invasion
{
    /// <summary>
    /// Makes the player's own guns work against the Tripod and its shield. Shots are caught at
    /// the gun's OnFire hook (or Fire when OnFire is missing) and traced against the shields,
    /// the cage and the hitboxes. Harmony ships with MelonLoader, so there is no extra dependency.
    /// </summary>
    public static class GunHook
    {
        /// <summary>Damage granted to a player shot.</summary>
        public static float PlayerShotDamage = 20f;
        /// <summary>How far the player's shot is traced against the world and the hitboxes.</summary>
        public static float MaxRange = 900f;

        /// <summary>One global switch for the whole weapons-hurt-the-Tripod feature.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Set only after a patch succeeds, so an Install that returned early or threw can be
        /// called again.
        /// </summary>
        private static bool _installed;
        private static bool _patchedFire;   // true: Fire is patched, with a prefix remembering "had a round"
        /// <summary>
        /// First ammo-state property found on the gun type; while it is null, HasRound reports a
        /// round for every shot.
        /// </summary>
        private static PropertyInfo _ammoProp;
        /// <summary>
        /// Time of the last counted shot for each gun, keyed by instance ID; it is used to drop a
        /// second Fire from the same gun that comes within 0.02 s.
        /// </summary>
        private static readonly Dictionary<int, float> _lastShotTimes = new Dictionary<int, float>();
        /// <summary>
        /// The muzzle is read from this property, or else from the field of the same name; if both
        /// are null, the gun's own transform is used.
        /// </summary>
        private static PropertyInfo _firePointProp;
        private static FieldInfo _firePointField;

        /// <summary>
        /// Keyed by the gun's instance ID; FirePrefix writes it just before Fire runs and
        /// FirePostfix reads it right after.
        /// </summary>
        private static readonly Dictionary<int, bool> _hadRound = new Dictionary<int, bool>();

        /// <summary>
        /// Expects the mod's Harmony instance; a null instance, or any call after a successful
        /// install, does nothing.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            if (_installed || harmony == null) return;
            try
            {
                Type gun = FindGunType();
                if (gun == null) { MelonLogger.Warning("[GunHook] Could not find BONELAB's Gun class; guns will not hurt the Tripod."); return; }

                MethodInfo fire = gun.GetMethod("OnFire", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // _patchedFire is true exactly when no parameterless OnFire exists, and that
                // switches on the had-a-round gating and the prefix.
                _patchedFire = fire == null;
                if (fire == null)
                    fire = gun.GetMethod("Fire", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);

                // Some guns only expose ammo through a property; cache the first one found.
                string[] ammoPropNames = { "hasCartridge", "HasCartridge", "hasChamberedCartridge", "chamberedCartridge", "cartridgeState" };
                // The order of the names decides which property wins when a gun type has more than
                // one.
                for (int p = 0; p < ammoPropNames.Length; p++)
                {
                    PropertyInfo pi = gun.GetProperty(ammoPropNames[p], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (pi != null) { _ammoProp = pi; break; }
                }

                if (fire == null) { MelonLogger.Warning("[GunHook] " + gun.FullName + " has no Fire() method; guns will not hurt the Tripod."); return; }

                _firePointProp = gun.GetProperty("firePointTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_firePointProp == null)
                    _firePointField = gun.GetField("firePointTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Both patch methods are looked up by name, so renaming FirePostfix or FirePrefix
                // makes these lookups return null.
                MethodInfo postfix = typeof(GunHook).GetMethod("FirePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo prefix = _patchedFire ? typeof(GunHook).GetMethod("FirePrefix", BindingFlags.Static | BindingFlags.NonPublic) : null;
                // The prefix is attached only when Fire is patched; OnFire gets the postfix alone.
                harmony.Patch(fire,
                    prefix: prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix: new HarmonyMethod(postfix));

                _installed = true;
                MelonLogger.Msg("[GunHook] Hooked " + gun.FullName + "." + fire.Name + ": your guns now hit the Tripod and its shield.");
            }
            catch (Exception e) { MelonLogger.Warning("[GunHook] Install failed (guns will not hurt the Tripod): " + e.Message); }
        }

        // Finds SLZ's Gun component, preferring the one in a Marrow or Weapons namespace.
        private static Type FindGunType()
        {
            // Holds the first qualifying Gun whose namespace has neither preferred marker; it is
            // returned only if no preferred match turns up in any assembly.
            Type fallback = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // When some types fail to load, the exception still carries the loadable ones,
                // with nulls for the rest, hence the null checks below; any other failure skips
                // the assembly.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null) continue;

                for (int i = 0; i < types.Length; i++)
                {
                    Type t = types[i];
                    if (t == null || t.Name != "Gun") continue;
                    string ns = t.Namespace ?? "";
                    // A candidate must be named Gun, sit in a namespace containing the required
                    // marker, and derive from Component.
                    if (ns.IndexOf("SLZ", StringComparison.Ordinal) < 0 || !typeof(Component).IsAssignableFrom(t)) continue;
                    if (ns.IndexOf("Marrow", StringComparison.Ordinal) >= 0 || ns.IndexOf("Weapons", StringComparison.Ordinal) >= 0)
                        return t;
                    if (fallback == null) fallback = t;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Runs only before Fire, so the stored flag shows the chamber as it was before the shot
        /// changed it.
        /// </summary>
        private static void FirePrefix(Component __instance)
        {
            if (__instance == null) return;
            try { _hadRound[__instance.GetInstanceID()] = HasRound(__instance); }
            catch { }
        }

        /// <summary>
        /// In the string case, "Unspent" is tested before "Spent" because the first text contains
        /// the second: "Unspent" gives true and "Spent" gives false. Any other text counts as
        /// loaded.
        /// </summary>
        private static bool HasRound(Component gun)
        {
            if (_ammoProp == null) return true;
            object value = _ammoProp.GetValue(gun, null);
            if (value == null) return false;
            if (value is bool) return (bool)value;
            string state = value.ToString();
            if (state.IndexOf("Unspent", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (state.IndexOf("Spent", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Every error is swallowed here, so nothing thrown reaches the gun's own fire method.
        /// </summary>
        private static void FirePostfix(Component __instance)
        {
            if (!Enabled || __instance == null) return;
            try
            {
                if (_patchedFire)
                {
                    int id = __instance.GetInstanceID();
                    bool had;
                    // A missing or false entry means the prefix saw no round, so the shot is
                    // ignored.
                    if (!_hadRound.TryGetValue(id, out had) || !had) return;
                    // a bool ammo flag that is still set right after a shot means Fire ran twice in one go
                    float last;
                    if (_ammoProp != null && _ammoProp.PropertyType == typeof(bool) && HasRound(__instance)
                        && _lastShotTimes.TryGetValue(id, out last) && Time.time - last < 0.02f) return;
                }
                // Updated for every counted shot; this per-gun time is what the 0.02 s guard
                // compares against.
                _lastShotTimes[__instance.GetInstanceID()] = Time.time;

                Transform firePoint = null;
                if (_firePointProp != null)
                    firePoint = _firePointProp.GetValue(__instance, null) as Transform;
                else if (_firePointField != null)
                    firePoint = _firePointField.GetValue(__instance) as Transform;
                if (firePoint == null) firePoint = __instance.transform;

                // only guns the player is holding (within 3.5 m of the head)
                Vector3 head;
                // 12.25 is 3.5 squared, compared against the squared distance. When the head
                // cannot be found, the check is skipped and the shot still counts.
                if (ExplosionVFX.TryGetPlayerHead(out head) && (firePoint.position - head).sqrMagnitude > 12.25f) return;

                OnPlayerShot(firePoint.position, firePoint.forward);
            }
            catch { }
        }

        /// <summary>
        /// Takes a world-space origin and direction and rejects a zero-length direction before
        /// normalizing. Each stage that lands a hit returns, so one shot damages at most one
        /// target.
        /// </summary>
        public static void OnPlayerShot(Vector3 origin, Vector3 dir)
        {
            if (Main.ActiveTripods == null || Main.ActiveTripods.Count == 0) return;
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();

            // When the cage reports a hit, it consumes the whole shot.
            if (UberpodCage.TryShootCage(origin, dir, PlayerShotDamage)) return;

            float range = MaxRange;
            RaycastHit worldHit;
            // The world ray starts 0.2 m ahead and adds that back, so range is measured from
            // origin: a wall 49.8 m along the offset ray gives a range of 50. A mask of -1 tests
            // every layer, and triggers are ignored.
            if (Physics.Raycast(origin + dir * 0.2f, dir, out worldHit, MaxRange, -1, QueryTriggerInteraction.Ignore))
                range = worldHit.distance + 0.2f;
            Vector3 end = origin + dir * range;

            // best starts at the world-hit range, so shields or hitboxes behind a wall are never
            // chosen.
            float best = range;
            TripodController shieldTarget = null;
            Vector3 shieldPoint = Vector3.zero;
            Vector3 shieldNormal = Vector3.up;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                Vector3 point, normal;
                if (t == null || t.IsDead || !t.ShieldSegmentHit(origin, end, out point, out normal)) continue;
                float dist = Vector3.Distance(origin, point);
                if (dist < best)
                {
                    best = dist;
                    shieldTarget = t;
                    shieldPoint = point;
                    shieldNormal = normal;
                }
            }
            // A shield hit ends the shot, so hitboxes behind the shield are not tested.
            if (shieldTarget != null)
            {
                shieldTarget.TakeDamage(PlayerShotDamage, false);
                shieldTarget.OnShieldImpact(shieldPoint, 0.35f);
                ExplosionVFX.SpawnImpactSparks(shieldPoint, shieldNormal, true, 6);
                return;
            }

            Ray ray = new Ray(origin, dir);
            TripodHitbox hitbox = null;
            RaycastHit hitboxHit = default(RaycastHit);
            // Collider.Raycast tests only that one collider, limited to best, so the nearest
            // hitbox across all Tripods wins.
            for (int i = 0; i < TripodHitbox.All.Count; i++)
            {
                TripodHitbox hb = TripodHitbox.All[i];
                RaycastHit hit;
                if (hb == null || hb.Col == null || hb.Controller == null || hb.Controller.IsDead) continue;
                if (hb.Col.Raycast(ray, out hit, best) && hit.distance < best)
                {
                    best = hit.distance;
                    hitbox = hb;
                    hitboxHit = hit;
                }
            }
            if (hitbox != null)
                hitbox.ApplyHit(PlayerShotDamage, hitboxHit.point, hitboxHit.normal, false, HitSource.Script);
        }
    }
}
