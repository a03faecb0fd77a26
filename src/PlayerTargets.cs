/*
 * Each call fills a list from the caller with the head positions of players that can be targeted.
 * The local head comes from ExplosionVFX. In a server, remote heads come from a cached list of
 * transforms. Get rebuilds that cache at most once per second by searching the scene for rig
 * objects of a type that is looked up only once. Caged players are counted in HiddenCount instead
 * of being added. All state is static and shared, so the cache only refreshes while Get keeps
 * being called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    // Finds where the player is: your own headset, and - on servers - every other player's head by
    // asking the game for its rig managers. Type and member lookups go through reflection, because the rig type
    // differs between game builds (Il2CppSLZ.Marrow.RigManager / Il2CppSLZ.Rig.RigManager / SLZ.Rig.RigManager).
    public static class PlayerTargets
    {
        // while set, nobody is targeted, but the local player still counts as hidden
        public static bool ForceHidden;
        /// <summary>
        /// Number of players skipped on the last Get call. It is reset on every call, and
        /// ForceHidden sets it to 1.
        /// </summary>
        public static int HiddenCount { get; private set; }

        /// <summary>
        /// Clears heads first, so a caller can reuse one list. Returns heads.Count. When hideCaged
        /// is false, caged players are included.
        /// </summary>
        public static int Get(List<Vector3> heads, bool hideCaged = true)
        {
            heads.Clear();
            HiddenCount = 0;

            // hold the fire, but count the local player as still being there
            if (ForceHidden)
            {
                // Returns before any refresh, so the remote cache is not updated while hidden.
                HiddenCount = 1;
                return 0;
            }

            // your own headset
            bool haveMine = ExplosionVFX.TryGetPlayerHead(out Vector3 mine);
            if (haveMine)
            {
                // The local player is checked with IsHeld, while remote players are checked by
                // position with InAnyCage.
                if (hideCaged && UberpodCage.IsHeld)
                {
                    HiddenCount++;   // trapped - not a valid target
                }
                else
                {
                    heads.Add(mine);
                }
            }

            if (!NetSync.InServer)
            {
                return heads.Count;
            }

            // _nextRefresh starts at 0, so the first call in a server refreshes right away, and
            // later calls refresh once a second of unscaled time has passed.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1.0f;
                Refresh();
            }

            for (int i = 0; i < _remoteHeads.Count; i++)
            {
                Transform t = _remoteHeads[i];
                Vector3 p;
                // A destroyed Unity object compares equal to null, and reading it may throw. Both
                // cases skip the entry.
                try
                {
                    if (t == null)
                    {
                        continue;
                    }
                    p = t.position;
                }
                catch { continue; }

                // the local rig shows up in that list too - don't fire at yourself twice
                if (haveMine && (p - mine).sqrMagnitude < 4f)
                {
                    continue;
                }

                if (hideCaged && UberpodCage.InAnyCage(p))
                {
                    HiddenCount++;   // trapped - not a valid target
                    continue;
                }
                heads.Add(p);
            }
            return heads.Count;
        }

        private static void Refresh()
        {
            // Cleared first, so a missing type or an exception leaves the list empty and only the
            // local player can be targeted.
            _remoteHeads.Clear();
            try
            {
                if (!_typeSearched)
                {
                    // A null result is kept, so a failed lookup is never tried again.
                    _typeSearched = true;
                    _rigType = FindRigType();
                }
                if (_rigType == null)
                {
                    return;
                }

                // Il2CppType.From turns the managed type into the engine-side type that the scene
                // search needs.
                Il2CppReferenceArray<UnityEngine.Object> rigs = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(_rigType));
                if (rigs == null)
                {
                    return;
                }

                for (int i = 0; i < rigs.Length; i++)
                {
                    UnityEngine.Object rm = rigs[i];
                    if (rm == null)
                    {
                        continue;
                    }
                    Transform head = HeadOf(rm);
                    if (head != null)
                    {
                        _remoteHeads.Add(head);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are silent unless Verbose is set.
                if (TripodController.Verbose)
                {
                    MelonLogger.Warning("[PlayerTargets] " + e.Message);
                }
            }
        }

        private static Type FindRigType()
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

            // the type BoneLib itself returns for Player.RigManager is the one this build really uses
            for (int i = 0; i < asms.Length; i++)
            {
                Type boneplayer = null;
                try { boneplayer = asms[i].GetType("BoneLib.Player"); } catch { }
                if (boneplayer == null)
                {
                    continue;
                }
                PropertyInfo prop = boneplayer.GetProperty("RigManager", BindingFlags.Public | BindingFlags.Static);
                if (prop != null)
                {
                    return prop.PropertyType;
                }
            }

            // The loop over assemblies is on the outside, so the first assembly that holds any of
            // these names wins, not the first name in the list.
            string[] candidates =
            {
                "Il2CppSLZ.Marrow.RigManager",
                "Il2CppSLZ.Rig.RigManager",
                "SLZ.Rig.RigManager"
            };
            for (int i = 0; i < asms.Length; i++)
            {
                for (int c = 0; c < candidates.Length; c++)
                {
                    Type t = null;
                    try { t = asms[i].GetType(candidates[c]); } catch { }
                    if (t != null)
                    {
                        return t;
                    }
                }
            }

            MelonLogger.Warning("[PlayerTargets] RigManager type not found; Tripods will only see the host.");
            return null;
        }

        // head transform of a rig manager: physicsRig.m_head, or a child literally named "Head"
        private static Transform HeadOf(UnityEngine.Object o)
        {
            Transform head = null;
            try
            {
                // Wraps the native pointer in the managed proxy type through its pointer
                // constructor, so reflection can read physicsRig.
                object cast = Activator.CreateInstance(_rigType, new object[] { o.Pointer });
                object physicsRig = GetMember(cast, "physicsRig");
                if (physicsRig != null)
                {
                    head = GetMember(physicsRig, "m_head") as Transform;
                }
            }
            catch
            {
                // il2cpp cast failed - find it by name instead
            }
            if (head == null)
            {
                // Fallback for when the cast or the member chain gives no head: search the
                // object's children by name.
                Component c = o.TryCast<Component>();
                if (c != null)
                {
                    head = FindChild(c.transform, "Head", 0);
                }
            }
            return head;
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order. The starting transform
        /// itself is never checked, and recursion stops once depth passes 8.
        /// </summary>
        private static Transform FindChild(Transform t, string name, int depth)
        {
            if (t == null || depth > 8)
            {
                return null;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == name)
                {
                    return c;
                }
                Transform f = FindChild(c, name, depth + 1);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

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

        /// <summary>
        /// Next unscaled time at which Get may rebuild the remote head list.
        /// </summary>
        private static float _nextRefresh;
        private static Type _rigType;
        private static bool _typeSearched;
        private static readonly List<Transform> _remoteHeads = new List<Transform>();
    }
}
