/*
 * Returns the world position of a marker object under a known scene root, at most once per scene;
 * OnSceneLoaded clears the one-shot flag so each new scene can give a point again.
 */
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion;

/// <summary>Level hooks: a map can carry a marked spot where the first Tripod comes up.
///  One-shot per scene, found by root object name.</summary>
internal static class MapHooks
{
    /// <summary>
    /// Set only when a marker is found, so a scene without one searches again on every call.
    /// </summary>
    private static bool _used;

    public static void OnSceneLoaded() { _used = false; }

    /// <summary>Position of the map's "MK_FirstTripod" marker the first time per scene; false after.</summary>
    public static bool TryFirstTripodPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (_used) return false;
        try
        {
            for (int i = 0; i < MapRoots.Length; i++)
            {
                GameObject root = GameObject.Find(MapRoots[i]);
                if (root == null) continue;
                // Passing true includes inactive children; the first match wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == "MK_FirstTripod")
                    {
                        point = t.position;
                        _used = true;
                        MelonLogger.Msg($"[MapHooks] {MapRoots[i]}: the first Tripod comes up at the map's marked spot.");
                        return true;
                    }
            }
        }
        catch (System.Exception ex) { MelonLogger.Warning("[MapHooks] " + ex.Message); }
        return false;
    }

    private static readonly string[] MapRoots = { "BayonneMap" };
}
