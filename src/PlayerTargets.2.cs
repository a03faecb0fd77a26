using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using LabFusion.Network;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Tripod_invasion;

/// <summary>
/// Head positions of every PLAYER that can be hit (local + remotes) so a Tripod's weapons can
/// aim at the closest one in a server. Remote heads come from a rig scan (physicsRig.m_head
/// when reachable, else a child named "Head"), refreshed at most ~1/s so it adds no per-frame cost.
/// </summary>
public static class PlayerTargets
{
    /// <summary>
    /// Starts at 0, so the first call while in a server scans immediately.
    /// </summary>
    private static float _nextRefresh;
    private static System.Type _rigType;
    private static bool _typeSearched;

    /// <summary>Local + remote player heads into <paramref name="heads"/> (cleared first);
    /// returns how many. Outside a server the list is just the local head.</summary>
    public static int Get(List<Vector3> heads)
    {
        // Cleared even when nothing is found, so a 0 return means an empty list.
        heads.Clear();
        Vector3 local;
        bool haveLocal = ExplosionVFX.TryGetPlayerHead(out local);
        if (haveLocal) heads.Add(local);
        // Outside a server the rig scan is skipped and _remoteHeads keeps its last contents.
        if (!NetSync.InServer) return heads.Count;
        // Unscaled time keeps the once-per-second scan going while timeScale is slowed or 0.
        if (Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + 1f;
            Refresh();
        }
        // Between scans the cached transforms are reused, but their positions are read fresh on
        // every call.
        for (int i = 0; i < _remoteHeads.Count; i++)
        {
            Transform t = _remoteHeads[i];
            Vector3 p;
            try
            {
                // A destroyed Unity object compares equal to null.
                if (t == null) continue;
                p = t.position;
            }
            catch { continue; }   // destroyed on the Il2Cpp side
            // 4 is a squared distance: any head within 2 units of the local head is dropped,
            // because the scan also finds the local rig.
            if (haveLocal && (p - local).sqrMagnitude < 4f) continue;   // same head as our own rig
            heads.Add(p);
        }
        return heads.Count;
    }

    private static void Refresh()
    {
        // Cleared before scanning, so an exception mid-scan leaves a partial list until the next
        // refresh.
        _remoteHeads.Clear();
        try
        {
            // The type search happens once. A null result stops all later scans.
            if (!_typeSearched) { _typeSearched = true; _rigType = FindRigType(); }
            if (_rigType == null) return;
            var objs = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(_rigType));
            if (objs == null) return;
            for (int i = 0; i < objs.Length; i++)
            {
                var o = objs[i];
                if (o == null) continue;
                var head = HeadOf(o);
                if (head != null) _remoteHeads.Add(head);
            }
        }
        catch (Exception e)
        {
            if (TripodController.Verbose) MelonLogger.Warning("[PlayerTargets] " + e.Message);
        }
    }

    /// <summary>The rig type, read off BoneLib.Player.RigManager's declared type; hardcoded
    /// names are only a fallback for when BoneLib itself is missing.</summary>
    private static System.Type FindRigType()
    {
        var asms = AppDomain.CurrentDomain.GetAssemblies();
        for (int a = 0; a < asms.Length; a++)
        {
            System.Type bp = null;
            try { bp = asms[a].GetType("BoneLib.Player"); } catch { /* ignore */ }
            if (bp == null) continue;
            var p = bp.GetProperty("RigManager", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // Uses the property's declared type, so it tracks whatever rig type BoneLib was built
            // against.
            if (p != null) return p.PropertyType;
        }
        string[] names = { "Il2CppSLZ.Marrow.RigManager", "Il2CppSLZ.Rig.RigManager", "SLZ.Rig.RigManager" };
        for (int a = 0; a < asms.Length; a++)
            for (int i = 0; i < names.Length; i++)
            {
                System.Type t = null;
                try { t = asms[a].GetType(names[i]); } catch { /* ignore */ }
                if (t != null) return t;
            }
        MelonLogger.Warning("[PlayerTargets] RigManager type not found; Tripods will only see the host.");
        return null;
    }

    /// <summary>Best effort: physicsRig.m_head, falling back to any child named "Head".</summary>
    private static Transform HeadOf(UnityEngine.Object o)
    {
        Transform head = null;
        try
        {
            // Wraps the native object pointer in the managed _rigType through its pointer-taking
            // constructor, giving reflection access to its members.
            var rig = Activator.CreateInstance(_rigType, new object[] { o.Pointer });
            var pr = GetMember(rig, "physicsRig");
            if (pr != null) head = GetMember(pr, "m_head") as Transform;
        }
        catch { /* fall through to the child search */ }
        if (head == null)
        {
            var comp = o.TryCast<Component>();
            if (comp != null) head = FindChild(comp.transform, "Head", 0);
        }
        return head;
    }

    private static Transform FindChild(Transform t, string name, int depth)
    {
        // The depth cap of 8 bounds the recursion. The search is depth-first, and the first "Head"
        // found is returned.
        if (t == null || depth > 8) return null;
        for (int i = 0; i < t.childCount; i++)
        {
            var c = t.GetChild(i);
            if (c.name == name) return c;
            var f = FindChild(c, name, depth + 1);
            if (f != null) return f;
        }
        return null;
    }

    private static object GetMember(object o, string name)
    {
        var tt = o.GetType();
        var p = tt.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (p != null) return p.GetValue(o, null);
        var f = tt.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        return f != null ? f.GetValue(o) : null;
    }

    private static readonly List<Transform> _remoteHeads = new List<Transform>();
}
