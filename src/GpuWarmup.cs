/*
 * Forces each cached model and material pairing to be drawn once soon after loading, by hanging
 * microscopic copies just in front of the camera for a few frames. Schedule arms a four-second
 * unscaled-time countdown; Tick then finds a camera, Build fills one root object with a child per
 * distinct mesh and material set from AssetLoader's cache and from models passed to Add, and after
 * three more Ticks the root is destroyed. The warm-up runs at most once.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Tripod_invasion;

/// <summary>
/// Draws EVERY cached model once, tiny and just in front of the camera, shortly after loading - so
/// the FIRST time each kind appears in the game doesn't pay the cost of uploading it to the
/// graphics card mid-fight, the cost behind a stutter the first time each kind appears.
///
/// One object is made, drawn for a few frames, then destroyed.
/// </summary>
static class GpuWarmup
{
    public static bool Enabled = true;
    static readonly List<KeyValuePair<Mesh, Material[]>> _extra = new List<KeyValuePair<Mesh, Material[]>>();
    static bool _pending, _done;
    static float _wait;
    static GameObject _root;
    static int _frames;
    static Mesh _quad;

    /// <summary>A model that isn't in <see cref="AssetLoader"/>'s cache.</summary>
    public static void Add(Mesh mesh, params Material[] mats)
    {
        // Entries without materials are ignored; a null mesh is kept and drawn as a quad later.
        if (mats != null && mats.Length > 0)
            _extra.Add(new KeyValuePair<Mesh, Material[]>(mesh, mats));
    }

    /// <summary>
    /// Called once the loads are done. The warm-up runs a few seconds LATER, not that frame.
    /// </summary>
    public static void Schedule()
    {
        if (_done || !Enabled) return;
        _pending = true;
        _wait = 4f;
    }

    public static void Tick(float dt)
    {
        // While the root exists, each Tick counts a frame and the third one destroys it, so the
        // copies are drawn on about three frames.
        if (_root != null)
        {
            if (++_frames >= 3) { try { UnityEngine.Object.Destroy(_root); } catch { } _root = null; }
            return;
        }
        if (!_pending) return;
        // Unscaled time, so a paused or slowed game still reaches the warm-up.
        _wait -= Time.unscaledDeltaTime;
        if (_wait > 0f) return;
        Camera cam = FindCamera();
        if (cam == null) { _wait = 1f; return; }     // no camera yet - try again shortly
        _pending = false;
        // Marked done before building, so a Build that throws is logged and not retried.
        _done = true;
        try { Build(cam); }
        catch (Exception e) { MelonLogger.Warning("[Perf] GPU warm-up skipped: " + e.Message); }
    }

    static Camera FindCamera()
    {
        try
        {
            Camera main = Camera.main;
            // Falls back to the first enabled camera when the main one is missing or disabled.
            if (main != null && main.enabled) return main;
            var all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].enabled) return all[i];
        }
        catch { }
        return null;
    }

    static void Build(Camera cam)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Transform t = cam.transform;
        _root = new GameObject("TripodGpuWarmup");
        _root.transform.position = t.position + t.forward * (cam.nearClipPlane + 0.4f); // just past the near plane; each model is scaled tiny
        _root.transform.rotation = t.rotation;
        _frames = 0;
        int models = 0, mats = 0;
        HashSet<int> seen = new HashSet<int>();
        AssetLoader.ForEachCachedModel((mesh, m) =>
        {
            if (AddChild(mesh, m, seen)) { models++; mats += m.Length; }
        });
        for (int i = 0; i < _extra.Count; i++)
            if (AddChild(_extra[i].Key, _extra[i].Value, seen)) { models++; mats += _extra[i].Value.Length; }
        MelonLogger.Msg("[Perf] GPU warm-up: drew " + models + " models (" + mats
                        + " materials) once, out of sight, so their first appearance in a fight doesn't stutter. ("
                        + sw.ElapsedMilliseconds + " ms)");
    }

    static bool AddChild(Mesh mesh, Material[] mats, HashSet<int> seen)
    {
        if (mats == null || mats.Length == 0) return false;
        if (mesh == null) mesh = Quad();
        if (mesh == null) return false;
        // The key mixes the mesh id with each non-null material id in order, with int arithmetic
        // wrapping on overflow; the same mesh with the same materials is added only once.
        int key = mesh.GetInstanceID() * 31;
        for (int i = 0; i < mats.Length; i++) if (mats[i] != null) key = key * 17 + mats[i].GetInstanceID();
        if (!seen.Add(key)) return false;
        try
        {
            GameObject go = new GameObject("w");
            go.transform.SetParent(_root.transform, false);
            // s is the bounds diagonal, at least 0.01; scaling by 0.0003 / s makes every model
            // about 0.3 mm across, e.g. a 3 m model gets scale 0.0001.
            float s = Mathf.Max(0.01f, mesh.bounds.size.magnitude);
            go.transform.localScale = Vector3.one * (0.0003f / s);
            // Offsetting by the scaled bounds centre puts each model's middle on the root.
            go.transform.localPosition = -mesh.bounds.center * (0.0003f / s);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            Material[] m = mats;
            if (mesh.subMeshCount < mats.Length)                 // more materials than parts: keep one per part
            {
                // At least one slot is kept even for a mesh reporting no submeshes, filled with
                // the first material.
                m = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < m.Length; i++) m[i] = mats[i];
            }
            mr.sharedMaterials = m;
            return true;
        }
        catch { return false; }
    }

    static Mesh Quad()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh();
        _quad.vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f) };
        _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        _quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        _quad.RecalculateBounds();
        // Created once and reused; the hide flags keep it out of the hierarchy, out of scene saves
        // and out of unused-asset unloads.
        _quad.hideFlags = HideFlags.HideAndDontSave;
        return _quad;
    }
}
