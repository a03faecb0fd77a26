using MelonLoader;
using UnityEngine;

namespace Tripod_invasion;

internal class ScorchMark
{
    public GameObject Go;
    public float Born;
    public float Radius;
}

internal static class TripodPlayerBridge
{
    private static bool _resolved;
    private static bool _broken;
    private static int _failures;
    private static System.Reflection.PropertyInfo _rigProp;   // BoneLib.Player.RigManager

    /// <summary>
    /// Deal damage to the local player through reflection on BoneLib.Player.RigManager's
    /// health object: a public TakeDamage(float) method if there is one, else a direct write
    /// to curr_Health. Turns itself off after a failed lookup or repeated errors.
    /// </summary>
    public static bool TryDamage(float amount)
    {
        // Returns false without side effects for non-positive amounts. Once _broken is set, every
        // later call is a cheap false for the rest of the session.
        if (_broken || amount <= 0f) return false;
        try
        {
            // Resolve runs only once. A failed lookup is not retried, so a null _rigProp below
            // disables damage permanently.
            if (!_resolved) Resolve();
            if (_rigProp == null) { _broken = true; return false; }

            object rig = _rigProp.GetValue(null, null);   // BoneLib.Player.RigManager
            // Unlike the checks below, this does not set _broken, so damage resumes once a rig
            // exists again.
            if (rig == null) return false;                // no local player right now - nothing to hit

            // Tries the lowercase name first, then the capitalized one.
            object health = GetMember(rig, "health") ?? GetMember(rig, "Health");
            if (health == null)
            {
                // The shape didn't match (different game version). Say so once and turn the
                // heat ray into a silent no-op rather than throwing every frame.
                MelonLogger.Warning("[TripodController] Could not find the player's health object; heat ray will not hurt the player.");
                _broken = true;
                return false;
            }

            // 1) A real method the game already exposes.
            foreach (var m in health.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Matched case-insensitively, and only an overload taking exactly one float is
                // used. The first such method found wins.
                if (string.Equals(m.Name, "TAKEDAMAGE", System.StringComparison.OrdinalIgnoreCase))
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(float))
                    {
                        m.Invoke(health, new object[] { amount });
                        return true;
                    }
                }
            }
            // 2) Direct field/property write as a fallback.
            var type = health.GetType();
            var curr = type.GetProperty("curr_Health", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // The property is preferred over a field of the same name. Health is clamped at zero,
            // e.g. 10 health minus 25 damage writes 0, not -15.
            if (curr != null && curr.CanWrite && curr.PropertyType == typeof(float))
            {
                var v = (float)curr.GetValue(health, null);
                curr.SetValue(health, Mathf.Max(0f, v - amount), null);
                return true;
            }
            var currF = type.GetField("curr_Health", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (currF != null && currF.FieldType == typeof(float))
            {
                var v = (float)currF.GetValue(health);
                currF.SetValue(health, Mathf.Max(0f, v - amount));
                return true;
            }
            MelonLogger.Warning("[TripodController] No usable damage method on the player's health object; heat ray will not hurt the player.");
            _broken = true;
            return false;
        }
        catch (System.Exception e)
        {
            // _failures is never reset, so four exceptions spread over the whole session disable
            // damage, not only four in a row.
            _failures++;
            if (_failures >= 4)
            {
                _broken = true;
                MelonLogger.Warning("[TripodController] Player damage disabled after repeated errors: " + e.Message);
            }
            return false;
        }
    }

    /// <summary>Find the static RigManager property of BoneLib.Player in the loaded
    /// assemblies; it yields the local player's rig.</summary>
    private static void Resolve()
    {
        // Set before searching so a miss is not searched again on every hit.
        _resolved = true;
        var asms = System.AppDomain.CurrentDomain.GetAssemblies();

        for (int a = 0; a < asms.Length; a++)
        {
            System.Type t = null;
            // GetType can throw for some loaded assemblies; those are skipped.
            try { t = asms[a].GetType("BoneLib.Player"); } catch { /* ignore */ }
            if (t == null) continue;
            _rigProp = t.GetProperty("RigManager", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // The first assembly that exposes the property wins.
            if (_rigProp != null) { return; }
        }

        MelonLogger.Warning("[TripodController] BoneLib.Player.RigManager not found; heat ray will not hurt the player.");
    }

    /// <summary>Read a public instance member by name (properties, then fields).</summary>
    private static object GetMember(object o, string name)
    {
        var tt = o.GetType();
        var p = tt.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (p != null) return p.GetValue(o, null);
        var f = tt.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        return f != null ? f.GetValue(o) : null;
    }
}
