/*
 * Loads and plays baked vertex animation. A set is one file, "<name>.vanim", anywhere under the
 * asset folder: the mesh topology once (uvs and the triangles of each material slot), then the
 * clips, each a run of frames holding every vertex position. Load turns every frame into its own
 * Mesh sharing the uvs and triangles, so playing a clip is only swapping the MeshFilter's mesh:
 * VClip.At picks the frame for a time, looping or holding the last frame. Materials come from
 * "<slot>.png" when present, otherwise from the slot's stored colour, and keep the slot name so
 * callers can find slots by name. A missing file makes Available false and callers fall back.
 *
 * File layout (little-endian; a string is an int32 byte count then UTF-8 bytes):
 *   "VANM", int32 version (1), int32 vertexCount
 *   vertexCount x (float u, float v)
 *   int32 slotCount, then per slot: string material, float r, g, b, int32 indexCount, indexCount x int32
 *   int32 clipCount, then per clip: string name, float fps, byte loop (1 = loops), int32 frameCount,
 *     frameCount x vertexCount x (float x, y, z)   positions in metres, Unity axes, feet at the origin
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>One clip: a mesh per frame played at a fixed rate.</summary>
    public class VClip
    {
        public readonly Mesh[] Frames;
        private readonly float _fps;
        private readonly bool _loop;

        internal VClip(Mesh[] frames, float fps, bool loop)
        {
            Frames = frames;
            _fps = fps > 0f ? fps : 30f;
            _loop = loop;
        }

        /// <summary>Seconds the clip lasts (frame count over rate); never zero.</summary>
        public float Length => Mathf.Max(0.0001f, Frames.Length / _fps);

        /// <summary>
        /// The frame shown at time t: wrapped when the clip loops, otherwise held on the last
        /// frame (a death stays down). Negative times show the first frame.
        /// </summary>
        public Mesh At(float t)
        {
            int n = Frames.Length;
            int i = t <= 0f ? 0 : (int)(t * _fps);
            i = _loop ? i % n : Mathf.Min(i, n - 1);
            return Frames[i];
        }
    }

    /// <summary>A loaded set: its material slots and its clips by name.</summary>
    public class VAnimSet
    {
        /// <summary>One material per mesh slot, in slot order; shared by every user, never changed.</summary>
        public readonly Material[] Mats;
        private readonly Dictionary<string, VClip> _clips;

        internal VAnimSet(Material[] mats, Dictionary<string, VClip> clips) { Mats = mats; _clips = clips; }

        /// <summary>The clip with this name (any case), or null.</summary>
        public VClip Get(string name)
        {
            VClip c;
            return name != null && _clips.TryGetValue(name, out c) ? c : null;
        }
    }

    public static class VertexAnim
    {
        /// <summary>Loaded sets by name, so a second Load reuses the meshes.</summary>
        private static readonly Dictionary<string, VAnimSet> _sets = new Dictionary<string, VAnimSet>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when "<name>.vanim" is somewhere under the asset folder.</summary>
        public static bool Available(string name)
        {
            try { return AssetLoader.HasFile(name + ".vanim"); }
            catch { return false; }
        }

        /// <summary>Loads the set (cached); null when the file is missing or unreadable.</summary>
        public static VAnimSet Load(string name)
        {
            VAnimSet set;
            if (_sets.TryGetValue(name, out set) && set != null) return set;
            string path = AssetLoader.FindAnywhere(name + ".vanim");
            if (path == null) return null;
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                    set = Read(r, name);
                _sets[name] = set;
                return set;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[VertexAnim] Could not load " + name + ".vanim: " + e.Message);
                return null;
            }
        }

        private static VAnimSet Read(BinaryReader r, string name)
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "VANM") throw new InvalidDataException("not a VANM file");
            int version = r.ReadInt32();
            if (version != 1) throw new InvalidDataException("version " + version + " not supported");
            int vc = Count(r, 1 << 20, "vertex");
            var uv = new Vector2[vc];
            for (int i = 0; i < vc; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

            int slots = Count(r, 64, "slot");
            var tris = new int[slots][];
            var mats = new Material[slots];
            for (int s = 0; s < slots; s++)
            {
                string mat = Str(r);
                var tint = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f);
                int ic = Count(r, 1 << 22, "index");
                int[] t = new int[ic];
                for (int i = 0; i < ic; i++)
                {
                    t[i] = r.ReadInt32();
                    if (t[i] < 0 || t[i] >= vc) throw new InvalidDataException("index out of range");
                }
                tris[s] = t;
                Texture2D tex = AssetLoader.HasFile(mat + ".png") ? AssetLoader.LoadTextureAnywhere(mat + ".png") : null;
                Material m = AssetLoader.CreateSolidMaterial(tex, tint, mat);
                if (m != null) m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mats[s] = m;
            }

            int clips = Count(r, 256, "clip");
            var byName = new Dictionary<string, VClip>(StringComparer.OrdinalIgnoreCase);
            int frames = 0;
            for (int c = 0; c < clips; c++)
            {
                string clipName = Str(r);
                float fps = r.ReadSingle();
                bool loop = r.ReadByte() != 0;
                int fc = Count(r, 4096, "frame");
                if (fc == 0) throw new InvalidDataException("clip " + clipName + " has no frames");
                var meshes = new Mesh[fc];
                for (int f = 0; f < fc; f++)
                {
                    var v = new Vector3[vc];
                    for (int i = 0; i < vc; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var mesh = new Mesh { name = name + "_" + clipName + "_" + f };
                    if (vc > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = v;
                    mesh.uv = uv;
                    mesh.subMeshCount = slots;
                    for (int s = 0; s < slots; s++) mesh.SetTriangles(tris[s], s);
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    meshes[f] = mesh;
                }
                frames += fc;
                byName[clipName] = new VClip(meshes, fps, loop);
            }
            MelonLogger.Msg("[VertexAnim] Loaded " + name + ".vanim: " + clips + " clips, " + frames + " frames, " + vc + " verts.");
            return new VAnimSet(mats, byName);
        }

        /// <summary>An int32 count checked against a sane ceiling, so a bad file cannot ask for gigabytes.</summary>
        private static int Count(BinaryReader r, int max, string what)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("bad " + what + " count " + n);
            return n;
        }

        private static string Str(BinaryReader r)
        {
            int n = Count(r, 1024, "string length");
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }
    }
}
