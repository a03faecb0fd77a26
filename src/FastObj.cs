/*
 * Reads a Wavefront OBJ text file line by line into flat float and int arrays ready for building a
 * mesh. Position, texture-coordinate and normal lines fill raw lists. Each face line resolves its
 * corners against those lists and merges repeated (position, texcoord, normal) triples into one
 * output vertex. It then fan-triangulates the face into both the overall triangle list and the
 * list of the material most recently set by usemtl. Parse keeps all parser state local to one call
 * and returns a RawObj holding the buffers, the Empty flag or the exception text, plus log lines
 * for the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Tripod_invasion
{
    // A small .obj reader that keeps raw float/int buffers instead of per-vertex structs.
    // OBJ is right-handed, Unity is left-handed: with flipHandedness the X axis is negated and the
    // triangle winding is reversed.
    internal sealed class RawObj
    {
        /// <summary>
        /// V holds 3 floats per vertex, UV 2 and N 3, all indexed by the same vertex number;
        /// corners without a texcoord or normal get zeros, so the three arrays stay aligned.
        /// </summary>
        public float[] V, UV, N;           // converted: positions, uvs, normals
        public int VertexCount;
        public int[] Tris;                 // all triangles, in source order
        public List<string> MatNames = new List<string>(); // usemtl names, in order of first use
        /// <summary>
        /// Each triangle added to Tris is also added to exactly one of these lists, namely the one
        /// for the material active when its face was read.
        /// </summary>
        public List<int[]> SubTris = new List<int[]>();    // triangles per material; same order as MatNames
        public string MtlLib;              // last mtllib file name, if any
        public bool HasUVs, HasNormals;
        /// <summary>
        /// Set when no vertex or no triangle came out of the file; V, UV, N and Tris then stay
        /// null.
        /// </summary>
        public bool Empty;
        /// <summary>
        /// Holds the full exception text when reading or parsing throws, in which case the buffers
        /// may be null.
        /// </summary>
        public string Error;
        public readonly List<string> Logs = new List<string>();
        // Parser state: usemtl may come after the first face, so triangles accumulate per material.
        public int CurrentSub = -1;        // -1: no material seen yet
    }

    internal static class FastObj
    {
        /// <summary>
        /// Reports failure through r.Error instead of throwing. flipHandedness negates X of
        /// positions and normals and reverses winding; flipV mirrors the V texture coordinate.
        /// </summary>
        public static RawObj Parse(string path, bool flipHandedness, bool flipV)
        {
            var r = new RawObj();
            try
            {
                var srcV = new FloatList();  // x y z raw
                var srcVt = new FloatList();
                var srcVn = new FloatList();
                var outV = new FloatList();  // x y z converted, indexed by logical vertex
                var outUV = new FloatList();
                var outN = new FloatList();
                var tris = new IntList();
                var subs = new List<IntList>(); // per material, indexed like MatNames
                // Maps a corner's resolved (position, texcoord, normal) indices to its output
                // vertex number, where -1 marks an absent texcoord or normal.
                var remap = new Dictionary<(int v, int vt, int vn), int>();
                var ws = new[] { ' ', '\t' };
                // Applied only to the X of positions and normals, since texture coordinates carry
                // no handedness.
                float s = flipHandedness ? -1f : 1f;

                foreach (string line in File.ReadLines(path))
                {
                    string t = line.Trim();
                    // A line under two characters cannot hold a keyword plus a value.
                    if (t.Length < 2 || t[0] == '#') continue;
                    string[] tok = t.Split(ws, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length == 0) continue;
                    string kind = tok[0];

                    // A v, vt or vn line with too few or unparsable numbers is skipped and adds no
                    // entry.
                    if (kind == "v" && tok.Length >= 4 && TryFloat(tok[1], out float vx) && TryFloat(tok[2], out float vy) && TryFloat(tok[3], out float vz))
                    { srcV.Add(vx * s); srcV.Add(vy); srcV.Add(vz); }
                    else if (kind == "vt" && tok.Length >= 3 && TryFloat(tok[1], out float tu) && TryFloat(tok[2], out float tv))
                    { srcVt.Add(tu); srcVt.Add(tv); }
                    else if (kind == "vn" && tok.Length >= 4 && TryFloat(tok[1], out float nx) && TryFloat(tok[2], out float ny) && TryFloat(tok[3], out float nz))
                    { srcVn.Add(nx * s); srcVn.Add(ny); srcVn.Add(nz); }
                    else if (kind == "f")
                        Face(tok, srcV, srcVt, srcVn, outV, outUV, outN, tris, subs, r, remap, flipHandedness);
                    else if (kind == "mtllib" && t.Length > 7) r.MtlLib = t.Substring(7).Trim();
                    else if (kind == "usemtl") UseMaterial(r, subs, t.Length > 7 ? t.Substring(7).Trim() : "");
                    // Other line kinds ('o', 'g', 'p', 's', 'l', ...) are ignored.
                }

                r.VertexCount = outV.Count / 3;
                // Returning here leaves the buffers null and marks the result Empty.
                if (r.VertexCount == 0 || tris.Count == 0) { r.Empty = true; return r; }
                r.V = Trim(outV); r.UV = Trim(outUV); r.N = Trim(outN); r.Tris = tris.ToArray();
                for (int i = 0; i < subs.Count; i++) r.SubTris.Add(subs[i].ToArray());
                r.HasUVs = srcVt.Count > 0; r.HasNormals = srcVn.Count > 0;

                string name = Path.GetFileNameWithoutExtension(path);
                if (flipV)
                {
                    // Odd indices are the V components, so 0.25 becomes 0.75.
                    for (int i = 1; i < r.UV.Length; i += 2) r.UV[i] = 1f - r.UV[i];
                    r.Logs.Add($"[AssetLoader] {name}: texture flipped vertically (.flipv file).");
                }
                r.Logs.Add($"[AssetLoader] {Path.GetFileName(path)}: {(r.HasUVs ? "has" : "NO")} texture coordinates, {Math.Max(1, r.MatNames.Count)} material(s)"
                           + (r.MatNames.Count > 1 ? " [" + string.Join(", ", r.MatNames.ToArray()) + "]" : "")
                           + (r.MtlLib != null ? ", material file " + r.MtlLib : ""));
                return r;
            }
            catch (Exception ex) { r.Error = ex.ToString(); return r; }
        }

        private sealed class FloatList
        {
            /// <summary>
            /// Starts at 1024 elements and doubles when full; Count, not A.Length, marks the valid
            /// data.
            /// </summary>
            public float[] A = new float[1024];
            public int Count;
            public void Add(float x) { if (Count == A.Length) Array.Resize(ref A, A.Length * 2); A[Count++] = x; }
        }

        private sealed class IntList
        {
            public int[] A = new int[1024];
            public int Count;
            public void Add(int x) { if (Count == A.Length) Array.Resize(ref A, A.Length * 2); A[Count++] = x; }
            public int[] ToArray() { var a = new int[Count]; Array.Copy(A, a, Count); return a; }
        }

        /// <summary>
        /// Copies only the first Count values, dropping the unused growth capacity.
        /// </summary>
        private static float[] Trim(FloatList l) { var a = new float[l.Count]; Array.Copy(l.A, a, l.Count); return a; }

        private static bool TryFloat(string s, out float value)
        {
            // Invariant culture makes "1.5" parse the same under any system locale; exponent forms
            // are accepted.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Converts a 1-based or negative (relative) OBJ index to 0-based, or -1 if unparsable:
        /// with count 5, "3" gives 2 and "-1" gives 4. A relative index reaching before the start,
        /// such as "-7", yields a negative number that callers treat as missing.
        /// </summary>
        private static int ResolveIndex(string token, int count)
        {
            int v;
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return -1;
            if (v > 0) return v - 1;
            if (v < 0) return count + v;
            return -1; // 0 is not a valid OBJ index.
        }

        private static void UseMaterial(RawObj r, List<IntList> subs, string name)
        {
            // A name seen before switches back to its existing list, so faces under the same
            // material collect together even when other materials come between them.
            int idx = r.MatNames.IndexOf(name);
            if (idx < 0) { r.MatNames.Add(name); subs.Add(new IntList()); idx = r.MatNames.Count - 1; }
            r.CurrentSub = idx;
        }

        // Faces fan-triangulate. Duplicate (v, vt, vn) triples collapse so shared corners index one vertex.
        private static void Face(string[] tokens, FloatList rawV, FloatList rawVt, FloatList rawVn,
                                 FloatList outV, FloatList outUV, FloatList outN,
                                 IntList tris, List<IntList> subs, RawObj r,
                                 Dictionary<(int, int, int), int> remap, bool flip)
        {
            // Token 0 is the "f" keyword, so the rest are corners; fewer than three make no
            // triangle.
            int count = tokens.Length - 1;
            if (count < 3) return;
            // Counts taken here mean relative indices refer to the entries read so far in the
            // file.
            int rawVerts = rawV.Count / 3, rawTexs = rawVt.Count / 2, rawNorms = rawVn.Count / 3;
            var idx = new int[count];
            for (int c = 0; c < count; c++)
            {
                string[] parts = tokens[c + 1].Split('/');
                int vi = ResolveIndex(parts[0], rawVerts);
                // Handles corner forms "v", "v/vt", "v//vn" and "v/vt/vn"; an empty or missing
                // slot gives -1.
                int ti = parts.Length > 1 && parts[1].Length > 0 ? ResolveIndex(parts[1], rawTexs) : -1;
                int ni = parts.Length > 2 && parts[2].Length > 0 ? ResolveIndex(parts[2], rawNorms) : -1;
                if (vi < 0 || vi >= rawVerts) return; // a bad position index skips the whole face
                // An out-of-range texcoord or normal index degrades to absent (zeros) instead of
                // rejecting the face.
                if (ti >= rawTexs) ti = -1;
                if (ni >= rawNorms) ni = -1;
                var key = (vi, ti, ni);
                // Corners "1/2/3" in two faces share one output vertex, while "1/4/3" creates a
                // separate one because its texcoord differs.
                if (!remap.TryGetValue(key, out int logical))
                {
                    logical = outV.Count / 3;
                    remap[key] = logical;
                    // A usable vertex (rawV bounds-checked) always yields a pushable triple, so the three
                    // lists stay index-aligned.
                    outV.Add(rawV.A[vi * 3]); outV.Add(rawV.A[vi * 3 + 1]); outV.Add(rawV.A[vi * 3 + 2]);
                    if (ti >= 0) { outUV.Add(rawVt.A[ti * 2]); outUV.Add(rawVt.A[ti * 2 + 1]); }
                    else { outUV.Add(0); outUV.Add(0); }
                    if (ni >= 0) { outN.Add(rawVn.A[ni * 3]); outN.Add(rawVn.A[ni * 3 + 1]); outN.Add(rawVn.A[ni * 3 + 2]); }
                    else { outN.Add(0); outN.Add(0); outN.Add(0); }
                }
                idx[c] = logical;
            }
            // Faces seen before any usemtl go into an unnamed material entry created here on
            // demand, which then also appears in MatNames.
            if (r.CurrentSub < 0) UseMaterial(r, subs, "");
            IntList target = subs[r.CurrentSub];
            // A quad with corners 0,1,2,3 yields (0,1,2) and (0,2,3); with flip it yields (0,2,1)
            // and (0,3,2), reversing winding.
            for (int i = 1; i < count - 1; i++)
            {
                int a = idx[0], b = flip ? idx[i + 1] : idx[i], c = flip ? idx[i] : idx[i + 1];
                tris.Add(a); tris.Add(b); tris.Add(c);
                target.Add(a); target.Add(b); target.Add(c);
            }
        }
    }
}
