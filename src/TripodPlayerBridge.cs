/*
 * Deals damage to the local player by finding BoneLib's static Player.RigManager property through
 * reflection, then reading the rig's health object and changing it. Resolve runs only once, on the
 * first TryDamage call, and caches the property. TryDamage then tries three things in order: a
 * public TakeDamage method that takes one float, a writable curr_Health float property, and a
 * curr_Health float field. Any missing piece sets a shared _broken flag that makes every later
 * call return false at once. Thrown exceptions are counted, and the fourth one also sets that
 * flag.
 */
using System;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    // Resolves BoneLib.Player.RigManager at runtime through reflection.
    internal static class TripodPlayerBridge
    {
        /// <summary>
        /// Set before the search starts, so Resolve runs only once even when it finds nothing.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Once true, TryDamage returns false straight away, and nothing shown here clears it
        /// again.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Counts exceptions over all calls and is never reset.
        /// </summary>
        private static int _failures;

        private static PropertyInfo _rigProp;

        // Applies damage to the local player through BoneLib's RigManager.health object.
        public static bool TryDamage(float amount)
        {
            // Zero or negative amounts are turned away before any reflection work is done.
            if (_broken || amount <= 0f)
            {
                return false;
            }
            try
            {
                if (!_resolved)
                {
                    Resolve();
                }
                // Resolve found no property, so damage is turned off for good.
                if (_rigProp == null)
                {
                    _broken = true;
                    return false;
                }

                object rig = _rigProp.GetValue(null, null);
                // A null rig does not set _broken, so a later call tries again.
                if (rig == null)
                {
                    return false;
                }

                // Looks for the lowercase name first, then the capitalized one.
                object health = GetMember(rig, "health");
                if (health == null)
                {
                    health = GetMember(rig, "Health");
                }
                if (health == null)
                {
                    MelonLogger.Warning("[TripodController] Could not find the player's health object; heat ray will not hurt the player.");
                    _broken = true;
                    return false;
                }

                Type t = health.GetType();

                // preferred: a real damage method with a float parameter
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // The name match ignores case. Only an overload with exactly one float
                    // parameter is used, and the first such overload found wins.
                    if (!string.Equals(m.Name, "TAKEDAMAGE", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(float))
                    {
                        m.Invoke(health, new object[] { amount });
                        return true;
                    }
                }

                // fallback: subtract from curr_Health
                PropertyInfo hp = t.GetProperty("curr_Health", BindingFlags.Public | BindingFlags.Instance);
                if (hp != null && hp.CanWrite && hp.PropertyType == typeof(float))
                {
                    float cur = (float)hp.GetValue(health, null);
                    // The result is clamped at zero: with cur 10 and amount 25, health becomes 0,
                    // not -15.
                    hp.SetValue(health, Mathf.Max(0f, cur - amount), null);
                    return true;
                }

                FieldInfo hf = t.GetField("curr_Health", BindingFlags.Public | BindingFlags.Instance);
                if (hf != null && hf.FieldType == typeof(float))
                {
                    float cur = (float)hf.GetValue(health);
                    hf.SetValue(health, Mathf.Max(0f, cur - amount));
                    return true;
                }

                MelonLogger.Warning("[TripodController] No usable damage method on the player's health object; heat ray will not hurt the player.");
                _broken = true;
                return false;
            }
            catch (Exception e)
            {
                _failures++;
                // The first three exceptions only return false. The fourth one also disables
                // damage.
                if (_failures >= 4)
                {
                    _broken = true;
                    MelonLogger.Warning("[TripodController] Player damage disabled after repeated errors: " + e.Message);
                }
                return false;
            }
        }

        private static void Resolve()
        {
            _resolved = true;
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                Type boneplayer = null;
                // GetType can throw on some assemblies. The error is swallowed and the search
                // moves on.
                try { boneplayer = asms[i].GetType("BoneLib.Player"); } catch { }
                if (boneplayer == null)
                {
                    continue;
                }
                // An assembly that has BoneLib.Player but no such property does not stop the
                // search.
                _rigProp = boneplayer.GetProperty("RigManager", BindingFlags.Public | BindingFlags.Static);
                if (_rigProp != null)
                {
                    return;
                }
            }
            MelonLogger.Warning("[TripodController] BoneLib.Player.RigManager not found; heat ray will not hurt the player.");
        }

        /// <summary>
        /// Prefers a public instance property over a field of the same name. Returns null if there
        /// is neither, or if the value itself is null.
        /// </summary>
        private static object GetMember(object o, string name)
        {
            Type t = o.GetType();
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null)
            {
                return p.GetValue(o, null);
            }
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return f != null ? f.GetValue(o) : null;
        }
    }
}
