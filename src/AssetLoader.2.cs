/*
 * Loads optional player-supplied OBJ models, PNG/JPG textures and WAV sounds from a folder under
 * MelonLoader's UserData directory, and builds procedural meshes, noise textures and synthesized
 * clips whenever a file is absent or cannot be used. The public getters (GetHoodMesh, GetTankMesh,
 * GetAircraftMesh, GetClip, GetTextureOrFallback) try the file first and fall through to a
 * procedural builder through `??` or a null check. A model goes through ParseObjFile, then
 * orientation for aircraft, NormalizeVertices and BuildMesh; RegisterMaterialInfo then records
 * where it came from, so GetMaterialsFor can later match each sub-mesh to .mtl entries and images.
 * Every result is kept in static dictionaries keyed by prefixed strings or mesh instance IDs,
 * flagged HideAndDontSave, and destroyed only by ClearCache.
 */
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    /// <summary>
    /// Loads custom 3D models, textures and audio at runtime from
    /// UserData/TripodInvasion/ . Every supported file is OPTIONAL: if it is
    /// missing or fails to load, the original procedural asset is used instead,
    /// so players can add assets one at a time without breaking anything.
    ///
    /// Supported custom files (all optional):
    ///   Models (.obj, Wavefront):
    ///     TripodHood.obj, F22.obj, A10.obj, B2.obj, AH60.obj, UH60.obj, B52.obj, Tank.obj, Truck.obj
    ///   Textures (.png / .jpg, must share the model's base name):
    ///     TripodHood.png, F22.png, A10.png, B2.png, AH60.png, UH60.png, B52.png, Tank.png, Truck.png
    ///   Audio (.wav, 8/16/24-bit PCM or 32-bit float, mono or stereo):
    ///     horn.wav, heatray.wav, footstep.wav, creak.wav, hiss.wav, thunder.wav,
    ///     f22flyover.wav, a10flyover.wav, a10brrrt.wav, b2flyover.wav,
    ///     rotor.wav, minigun.wav, b52flyover.wav, siren.wav, nuke.wav
    /// </summary>
    public static class AssetLoader
    {
        // ------------------------------------------------------------------
        // Configuration
        // ------------------------------------------------------------------

        /// <summary>The user asset folder name inside UserData.</summary>
        public const string FolderName = "TripodInvasion";

        /// <summary>How big the boss glowing head looks after scaling (meters).</summary>
        public const float HoodTargetSize = 38f;

        /// <summary>Sample rate of the procedural sounds.</summary>
        private const int ProceduralRate = 22050;

        /// <summary>
        /// Recomputed on every access. FindFileExact looks only at the top level of this folder,
        /// while FindFileUnder and FindFileAnywhere also search its subfolders, so a model must sit
        /// at the top level but its .mtl and images may be nested.
        /// </summary>
        public static string FolderPath =>
            Path.Combine(MelonEnvironment.UserDataDirectory, FolderName);

        /// <summary>Create the asset folder (with a README) if it does not exist,
        /// so players can see exactly where to drop files.</summary>
        public static void EnsureFolderExists()
        {
            // Any IO failure, such as missing permissions, is logged and swallowed, so startup
            // carries on and the later lookups simply find nothing and use the procedural assets.
            try
            {
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                    MelonLogger.Msg("[AssetLoader] Created asset folder: " + FolderPath);
                }
                // The README is written only when absent: an existing one, edited or not, is left
                // alone, and deleting it makes the next call write a fresh copy.
                string readme = Path.Combine(FolderPath, "README.txt");
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme, BuildReadmeText());
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] Could not create asset folder: " + e);
            }
        }

        private static string BuildReadmeText()
        {
            // The three lists come from ExpectedMeshes, ExpectedTextures and ExpectedAudio, the
            // same arrays LogStatus walks, so the README and the status log always name the same
            // files.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("TRIPOD INVASION - custom asset folder");
            sb.AppendLine("=====================================");
            sb.AppendLine("Every file below is OPTIONAL. If a file is missing the mod builds a procedural");
            sb.AppendLine("replacement, so you can add assets one at a time.");
            sb.AppendLine();
            sb.AppendLine("MODELS (.obj, Wavefront):");
            foreach (string m in ExpectedMeshes) sb.AppendLine("  " + m);
            sb.AppendLine();
            sb.AppendLine("TEXTURES (.png / .jpg / .jpeg, same base name as the model):");
            // ExpectedTextures holds base names without an extension, so the README prints the
            // .png form even though .jpg and .jpeg are accepted too.
            foreach (string t in ExpectedTextures) sb.AppendLine("  " + t + ".png");
            sb.AppendLine();
            sb.AppendLine("AUDIO (.wav, 8/16/24-bit PCM or 32-bit float, mono or stereo):");
            foreach (string a in ExpectedAudio) sb.AppendLine("  " + a);
            sb.AppendLine();
            sb.AppendLine("AIRCRAFT ORIENTATION OVERRIDE:");
            sb.AppendLine("  The mod auto-detects which way an aircraft model points. If a jet still flies");
            sb.AppendLine("  sideways or backwards, create a text file next to it, e.g. F22.orient, containing");
            sb.AppendLine("  a single number: the extra yaw in degrees (try 90, 180 or 270).");
            sb.AppendLine("  Delete the file to go back to auto-detect.");
            return sb.ToString();
        }

        /// <summary>
        /// Only reports whether each expected file exists and loads nothing, so a file that is
        /// present but fails to parse or decode still shows FOUND.
        /// </summary>
        public static void LogStatus()
        {
            MelonLogger.Msg("[AssetLoader] ---- asset status (" + FolderPath + ") ----");
            foreach (string m in ExpectedMeshes) LogOne("mesh   ", m);
            // FindFile tries .png, .jpg, then .jpeg and takes the first that exists. It is called
            // twice here, once to test and once for the name, and when none exists the .png name
            // is printed, which LogOne then reports as the procedural fallback.
            foreach (string t in ExpectedTextures)
                LogOne("texture", FindFile(t, TextureExtensions) != null ? Path.GetFileName(FindFile(t, TextureExtensions)) : t + ".png");
            foreach (string a in ExpectedAudio) LogOne("audio  ", a);
        }

        private static void LogOne(string kind, string fileName)
        {
            // FindFileExact compares names case-insensitively but looks only at the top level of
            // the asset folder, so a file in a subfolder is reported as missing.
            bool found = FindFileExact(fileName) != null;
            MelonLogger.Msg("[AssetLoader]   " + kind + "  " + fileName.PadRight(18) +
                            (found ? "FOUND" : "procedural fallback"));
        }

        /// <summary>Call when the mod shuts down or assets are re-imported.</summary>
        public static void ClearCache()
        {
            // Only objects held in these caches and the per-mesh material sets are destroyed.
            // Clearing _missingLogged lets missing-file messages appear again after a re-import.
            foreach (KeyValuePair<int, Material[]> kv in _meshMaterials)
                if (kv.Value != null)
                    foreach (Material m in kv.Value)
                        if (m != null) UnityEngine.Object.Destroy(m);
            // Both material dictionaries are keyed by mesh instance ID, so they are emptied
            // together with the meshes they describe.
            _meshMaterials.Clear();
            _meshMaterialInfo.Clear();
            foreach (KeyValuePair<string, Mesh> kv in _meshCache)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            foreach (KeyValuePair<string, Texture2D> kv in _textureCache)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            foreach (KeyValuePair<string, AudioClip> kv in _clipCache)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            // The caches include procedural meshes ("proc:" keys), procedural textures
            // ("proctex:") and synthesized clips ("synth:"), so the next getter call rebuilds
            // those as well. The shader found by GetSafeShader is not reset here.
            _meshCache.Clear();
            _textureCache.Clear();
            _clipCache.Clear();
            _missingLogged.Clear();
        }

        // ------------------------------------------------------------------
        // File discovery
        // ------------------------------------------------------------------

        private static string[] TextureExtensions = new[] { ".png", ".jpg", ".jpeg" };

        /// <summary>
        /// Keys carry a prefix per source: "obj:" and "air:" for loaded models, with the target
        /// size (and for "obj:" the ground-pivot flag) appended, and "proc:" for procedural meshes.
        /// Tank.obj at 9 m, for example, is stored under "obj:tank.obj:9.00:True".
        /// </summary>
        private static readonly Dictionary<string, Mesh> _meshCache = new();
        /// <summary>
        /// Keys are "tex:" plus a base name, "texpath:" plus a full lowercase path, or "proctex:"
        /// plus a base name. A texture found through LoadCustomVehicleTexture is stored under both
        /// its "tex:" key and its "texpath:" key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textureCache = new();
        /// <summary>
        /// "wav:" keys hold clips decoded from files and "synth:" keys hold procedural clips. Both
        /// use the lowercase file name with .wav.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clipCache = new();
        /// <summary>
        /// Holds each message text passed to LogMissingOnce, so a given missing file is reported
        /// once until ClearCache empties this set.
        /// </summary>
        private static readonly HashSet<string> _missingLogged = new();

        /// <summary>
        /// Used by BuildReadmeText and LogStatus. The loaders themselves are called with their own
        /// file names.
        /// </summary>
        private static string[] ExpectedMeshes = new[]
        {
            "TripodHood.obj", "F22.obj", "A10.obj", "B2.obj",
            "AH60.obj", "UH60.obj", "B52.obj", "Tank.obj", "Truck.obj"
        };

        /// <summary>
        /// Base names only, because FindFile appends each entry of TextureExtensions in turn.
        /// </summary>
        private static string[] ExpectedTextures = new[]
        {
            "TripodHood", "F22", "A10", "B2", "AH60", "UH60", "B52", "Tank", "Truck"
        };

        /// <summary>
        /// GetClip strips .wav and picks a synthesized sound by the remaining lowercase name when
        /// one of these files is missing.
        /// </summary>
        private static string[] ExpectedAudio = new[]
        {
            "horn.wav", "heatray.wav", "footstep.wav", "creak.wav", "hiss.wav", "thunder.wav",
            "f22flyover.wav", "a10flyover.wav", "a10brrrt.wav", "b2flyover.wav",
            "rotor.wav", "minigun.wav", "b52flyover.wav", "siren.wav", "nuke.wav"
        };

        /// <summary>File name words that mark a base-colour image.</summary>
        private static readonly string[] BaseColorWords =
        {
            "basecolor", "base_color", "diffuse", "albedo", "color", "col"
        };

        // ------------------------------------------------------------------
        // Orientation / handedness control
        // ------------------------------------------------------------------

        /// <summary>
        /// true  = (default) right-handed OBJ, negate X on import and flip triangles;
        /// false = left-handed OBJ, no negation.
        /// If a mirrored or inside-out model comes out wrong, flip this value and
        /// reimport: it changes every custom mesh at once.
        /// </summary>
        public static bool FlipHandedness = true;

        /// <summary>
        /// False keeps custom WAV levels as recorded. True scales each newly decoded clip so its
        /// loudest sample is 0.97. Clips already cached keep the level they were loaded with.
        /// </summary>
        public static bool NormalizeLoadedAudio = false;

        // ------------------------------------------------------------------
        // OBJ parsing / mesh building
        // ------------------------------------------------------------------

        private class ParsedObj
        {
            /// <summary>
            /// Vertices, UVs and Normals are parallel lists indexed by the de-duplicated corner id
            /// that ParseFace assigns. UVs and Normals hold zero for a corner whose face token gave
            /// no usable vt or vn index.
            /// </summary>
            public List<Vector3> Vertices = new();     // one per final mesh vertex
            public List<Vector2> UVs = new();          // one per final mesh vertex
            public List<Vector3> Normals = new();      // one per final mesh vertex
            public List<int> Triangles = new();        // all triangles, flat
            public List<string> MatNames = new();      // material of each sub-mesh
            public List<List<int>> SubTris = new();    // triangle indices per sub-mesh
            /// <summary>
            /// Stays -1 until the first usemtl line. ParseFace registers an unnamed "" material
            /// when faces come before any usemtl.
            /// </summary>
            public int CurrentSub = -1;
            /// <summary>
            /// Set after the whole file is read, from whether any vt or vn lines exist at all, not
            /// from whether the faces reference them.
            /// </summary>
            public bool HasUVs;
            public bool HasNormals;
            public string MtlLib;                      // mtllib file name, if any

            public void UseMaterial(string name)
            {
                // A repeated usemtl reuses the existing index, so scattered groups with the same
                // material merge. For the sequence A, B, A, MatNames is [A, B] and the third
                // block's triangles are appended to SubTris[0].
                int idx = MatNames.IndexOf(name);
                if (idx < 0)
                {
                    MatNames.Add(name);
                    SubTris.Add(new List<int>());
                    idx = MatNames.Count - 1;
                }
                CurrentSub = idx;
            }
        }

        /// <summary>
        /// Stored per mesh instance ID by RegisterMaterialInfo. MatNames is in sub-mesh order as
        /// rewritten by BuildMesh, so entry i names sub-mesh i.
        /// </summary>
        private class ObjMaterialInfo
        {
            public string ObjPath;
            public string MtlLib;
            public string BaseName;
            public List<string> MatNames;
        }

        /// <summary>
        /// Kd defaults to white. HasKd tells an explicit Kd line apart from that default, and
        /// GetMaterialsFor uses the colour as a tint only when HasKd is set.
        /// </summary>
        private class MtlEntry
        {
            public string MapKd;
            public bool HasKd;
            public Color Kd = Color.white;
        }

        /// <summary>
        /// The hood is scaled so its longest axis is HoodTargetSize (38 m), with its lowest point
        /// moved to y = 0.
        /// </summary>
        public static Mesh LoadCustomHoodObj() =>
            LoadCustomVehicleObj("TripodHood.obj", HoodTargetSize, true);

        public static Mesh LoadCustomVehicleObj(string objFileName, float targetMaxDimension, bool groundPivot = false)
        {
            // The size is formatted with two decimals under the invariant culture and
            // bool.ToString gives "True" or "False". The same file asked for at two sizes
            // therefore yields two separately scaled meshes, while 9.001 and 9.004 share one
            // entry.
            string cacheKey = "obj:" + objFileName.ToLowerInvariant() + ":" + targetMaxDimension.ToString("F2", CultureInfo.InvariantCulture) + ":" + groundPivot;
            // The `cached != null` test uses Unity's overloaded equality, so an entry whose mesh
            // was destroyed is treated as missing and the file is loaded again.
            if (_meshCache.TryGetValue(cacheKey, out Mesh cached) && cached != null) return cached;

            string path = FindFileExact(objFileName);
            // A missing file is not cached: every call lists the folder again, so a file dropped
            // in while the game runs is picked up on the next call.
            if (path == null) { LogMissingOnce(objFileName); return null; }

            ParsedObj obj = ParseObjFile(path);
            // A parse failure returns null without caching, so a broken file is re-read and
            // re-logged on every call.
            if (obj == null) return null;

            // Scaling happens before BuildMesh, so the bounds the mesh computes already describe
            // the final size.
            NormalizeVertices(obj.Vertices, targetMaxDimension, groundPivot, scaleByZLength: false);
            // TripodHood.obj always becomes a single sub-mesh whatever usemtl lines it has. Every
            // other model keeps one sub-mesh per material that has faces.
            bool splitMaterials = !string.Equals(objFileName, "TripodHood.obj", StringComparison.OrdinalIgnoreCase);
            Mesh mesh = BuildMesh(obj, Path.GetFileNameWithoutExtension(objFileName), splitMaterials);
            if (mesh == null) return null;

            // Must follow BuildMesh, which rewrites obj.MatNames to match the sub-mesh order;
            // RegisterMaterialInfo copies that rewritten list.
            RegisterMaterialInfo(mesh, path, obj);
            _meshCache[cacheKey] = mesh;
            MelonLogger.Msg("[AssetLoader] Loaded " + objFileName + " (" + obj.Vertices.Count + " verts, " + (obj.Triangles.Count / 3) + " tris)");
            return mesh;
        }

        /// <summary>
        /// Material arrays built by GetMaterialsFor, keyed by mesh instance ID, and destroyed by
        /// ClearCache.
        /// </summary>
        private static readonly Dictionary<int, Material[]> _meshMaterials = new();
        private static readonly Dictionary<int, ObjMaterialInfo> _meshMaterialInfo = new();

        public static Mesh LoadAircraftObj(string objFileName, float targetLength)
        {
            // No ground-pivot flag is part of the key, because aircraft are always centred on all
            // three axes.
            string cacheKey = "air:" + objFileName.ToLowerInvariant() + ":" + targetLength.ToString("F2", CultureInfo.InvariantCulture);
            if (_meshCache.TryGetValue(cacheKey, out Mesh cached) && cached != null) return cached;

            string path = FindFileExact(objFileName);
            if (path == null) { LogMissingOnce(objFileName); return null; }

            ParsedObj obj = ParseObjFile(path);
            if (obj == null) return null;

            // Orientation must come first: NormalizeVertices with scaleByZLength measures only the
            // Z extent, so a fuselage still lying along X would be scaled by its width instead of
            // its length.
            OrientAircraftNoseToPositiveZ(obj.Vertices, objFileName);
            // The model is centred on all axes and its Z extent becomes targetLength. A model 40
            // units long with a target of 20 is scaled by 0.5.
            NormalizeVertices(obj.Vertices, targetLength, groundPivot: false, scaleByZLength: true);
            Mesh mesh = BuildMesh(obj, Path.GetFileNameWithoutExtension(objFileName));
            if (mesh == null) return null;

            RegisterMaterialInfo(mesh, path, obj);
            _meshCache[cacheKey] = mesh;
            MelonLogger.Msg("[AssetLoader] Loaded aircraft " + objFileName + " (" + obj.Vertices.Count + " verts)");
            return mesh;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on locales that use a decimal comma.
        /// NumberStyles.Float also accepts a sign and an exponent such as "1e-3".
        /// </summary>
        private static bool TryFloat(string s, out float value) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static ParsedObj ParseObjFile(string path)
        {
            try
            {
                var rawV = new List<Vector3>();
                var rawVt = new List<Vector2>();
                var rawVn = new List<Vector3>();
                ParsedObj result = new ParsedObj();
                // De-duplicate (v/vt/vn) combinations so shared vertices stay shared.
                var remap = new Dictionary<(int, int, int), int>();
                char[] split = new[] { ' ', '\t' };
                // FlipHandedness is read once per parse, here and in ParseFace. Changing it
                // affects only models parsed afterwards, so cached meshes keep the old handedness
                // until ClearCache runs and they are reloaded.
                float flip = FlipHandedness ? -1f : 1f;

                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    // A line shorter than two characters cannot hold a statement, and # lines are
                    // comments.
                    if (line.Length < 2 || line[0] == '#') continue;
                    var tok = line.Split(split, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length == 0) continue;

                    switch (tok[0])
                    {
                        case "v":
                            // A malformed v line is skipped. Tokens after the first three numbers,
                            // such as a w value or vertex colours, are ignored.
                            if (tok.Length < 4 || !TryFloat(tok[1], out float x) || !TryFloat(tok[2], out float y) || !TryFloat(tok[3], out float z)) continue;
                            // Negating X mirrors the right-handed OBJ coordinates into Unity's
                            // left-handed space. Because a mirror also reverses how triangles
                            // face, ParseFace swaps the winding under the same flag.
                            rawV.Add(new Vector3(x * flip, y, z));
                            break;
                        case "vt":
                            if (tok.Length < 3 || !TryFloat(tok[1], out float u) || !TryFloat(tok[2], out float v)) continue;
                            rawVt.Add(new Vector2(u, v));
                            break;
                        case "vn":
                            if (tok.Length < 4 || !TryFloat(tok[1], out float nx) || !TryFloat(tok[2], out float ny) || !TryFloat(tok[3], out float nz)) continue;
                            // Normals are mirrored on the same axis, so they stay consistent with
                            // the mirrored positions.
                            rawVn.Add(new Vector3(nx * flip, ny, nz));
                            break;
                        case "f":
                            // Faces are resolved as soon as they are read, against the v, vt and
                            // vn lines seen so far. A negative index therefore counts back from
                            // that point, and a positive index beyond the vertices read so far
                            // drops the face.
                            ParseFace(tok, rawV, rawVt, rawVn, result, remap);
                            break;
                        case "mtllib":
                            if (line.Length <= 7) continue;
                            // "mtllib " is seven characters. The rest of the line is kept whole,
                            // so a name with spaces survives, and a later mtllib line replaces an
                            // earlier one.
                            result.MtlLib = line.Substring(7).Trim();
                            break;
                        case "usemtl":
                            // A bare "usemtl" line selects a material with the empty name.
                            result.UseMaterial(line.Length > 7 ? line.Substring(7).Trim() : "");
                            break;
                    }
                }

                // A file with, for example, only v lines and no f lines ends here with a warning
                // and null.
                if (result.Vertices.Count == 0 || result.Triangles.Count == 0)
                {
                    MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) + " contained no usable geometry.");
                    return null;
                }

                result.HasUVs = rawVt.Count > 0;
                result.HasNormals = rawVn.Count > 0;

                // Some exports put the texture coordinates on a vertically flipped
                // texture layout. This opt-in marker file fixes those exports
                // without touching assets that render correctly.
                string modelBase = Path.GetFileNameWithoutExtension(path);
                // The marker is looked up at the top level of the asset folder under the OBJ's
                // base name, for example F22.flipv. Only its existence matters, not its content.
                if (FindFileExact(modelBase + ".flipv") != null)
                {
                    for (int u = 0; u < result.UVs.Count; u++)
                    {
                        Vector2 uv = result.UVs[u];
                        // Each v coordinate becomes 1 − v, so 0.25 becomes 0.75, while u is kept.
                        result.UVs[u] = new Vector2(uv.x, 1f - uv.y);
                    }
                    MelonLogger.Msg("[AssetLoader] " + modelBase + ": texture flipped vertically (.flipv file).");
                }

                // At least one material is reported, because a file without usemtl still renders
                // with a single material.
                MelonLogger.Msg("[AssetLoader] " + Path.GetFileName(path) + ": " +
                    (result.HasUVs ? "has" : "NO") + " texture coordinates, " +
                    Mathf.Max(1, result.MatNames.Count) + " material(s)" +
                    (result.MatNames.Count > 1 ? " [" + string.Join(", ", result.MatNames.ToArray()) + "]" : "") +
                    (result.MtlLib != null ? ", material file " + result.MtlLib : ""));
                if (!result.HasUVs)
                    MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) +
                        " has no texture coordinates (UVs), so no texture can line up on it. Re-export it with UVs.");
                return result;
            }
            catch (Exception e)
            {
                // Any exception, including an unreadable file, is logged and gives null, which the
                // callers treat as "use the procedural asset".
                MelonLogger.Error("[AssetLoader] Failed to parse " + Path.GetFileName(path) + ": " + e);
                return null;
            }
        }

        private static void ParseFace(string[] tokens, List<Vector3> rawV, List<Vector2> rawVt,
                                      List<Vector3> rawVn, ParsedObj result, Dictionary<(int, int, int), int> remap)
        {
            // tokens[0] is "f", so count is the number of corners. A face with fewer than three
            // corners is ignored.
            int count = tokens.Length - 1;
            if (count < 3) return;
            var face = new int[count];

            for (int i = 0; i < count; i++)
            {
                // Corners may be written as v, v/vt, v//vn or v/vt/vn. For "5//3" the parts are
                // ["5", "", "3"], so ti stays -1 and ni comes from "3".
                var parts = tokens[i + 1].Split('/');
                int vi = ResolveIndex(parts[0], rawV.Count);
                int ti = parts.Length > 1 && parts[1].Length > 0 ? ResolveIndex(parts[1], rawVt.Count) : -1;
                int ni = parts.Length > 2 && parts[2].Length > 0 ? ResolveIndex(parts[2], rawVn.Count) : -1;
                // A position index that is unusable makes the whole face return without adding
                // triangles.
                if (vi < 0 || vi >= rawV.Count) return;
                // UV and normal indices past the end are treated as absent. A negative result from
                // ResolveIndex is also treated as absent, because the lists below only read
                // indices of 0 or more.
                if (ti >= rawVt.Count) ti = -1;
                if (ni >= rawVn.Count) ni = -1;

                // The key is the full (position, uv, normal) triple. Faces that repeat a triple
                // share one vertex, while a corner on a UV seam with the same position but a
                // different vt gets its own vertex.
                var key = (vi, ti, ni);
                if (!remap.TryGetValue(key, out int id))
                {
                    id = result.Vertices.Count;
                    remap[key] = id;
                    result.Vertices.Add(rawV[vi]);
                    result.UVs.Add(ti >= 0 ? rawVt[ti] : Vector2.zero);
                    // A corner without a normal stores zero. BuildMesh detects that and
                    // recalculates normals for the whole mesh.
                    result.Normals.Add(ni >= 0 ? rawVn[ni] : Vector3.zero);
                }
                face[i] = id;
            }

            // Faces that appear before any usemtl go into an unnamed "" material.
            if (result.CurrentSub < 0) result.UseMaterial("");
            List<int> current = result.SubTris[result.CurrentSub];
            // Fan triangulation makes n − 2 triangles that all share corner 0, which is correct
            // for convex polygons. For the quad [0,1,2,3] with FlipHandedness set it emits (0,2,1)
            // and (0,3,2); without it, (0,1,2) and (0,2,3).
            for (int i = 1; i < count - 1; i++)
            {
                // Fan triangulation; winding flips with handedness.
                int a = face[0];
                int b = FlipHandedness ? face[i + 1] : face[i];
                int c = FlipHandedness ? face[i] : face[i + 1];
                // Each triangle goes both into the flat list, used when BuildMesh makes one
                // sub-mesh, and into the current material's list, used when it splits.
                result.Triangles.Add(a);
                result.Triangles.Add(b);
                result.Triangles.Add(c);
                current.Add(a);
                current.Add(b);
                current.Add(c);
            }
        }

        /// <summary>Resolves a 1-based (or negative = from end) OBJ index to 0-based.</summary>
        private static int ResolveIndex(string token, int count)
        {
            // With count 10: "3" gives 2, "-1" gives 9, and "0" or a non-number gives -1. "-12"
            // gives -2, which the caller rejects as a negative index.
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)) return -1;
            if (idx > 0) return idx - 1;
            if (idx < 0) return count + idx;
            return -1;
        }

        /// <summary>
        /// Turns parsed OBJ data into a mesh. With more than one used material and
        /// allowSubMeshes set, each material gets its own sub-mesh; otherwise all
        /// triangles go into one and only the last used material name is kept.
        /// </summary>
        private static Mesh BuildMesh(ParsedObj obj, string name, bool allowSubMeshes = true)
        {
            try
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                // 16-bit indices reach only 65535, so meshes with more than 65000 vertices switch
                // to 32-bit indices.
                mesh.indexFormat = obj.Vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = obj.Vertices.ToArray();

                // Only materials that received faces count, so a usemtl with no faces after it
                // gets no sub-mesh.
                int usedSubs = 0;
                for (int s = 0; s < obj.SubTris.Count; s++)
                    if (obj.SubTris[s].Count > 0) usedSubs++;

                if (usedSubs > 1 && allowSubMeshes)
                {
                    var usedNames = new List<string>();
                    // subMeshCount is set before SetTriangles, so sub-mesh indices 0 to usedSubs −
                    // 1 exist when they are filled.
                    mesh.subMeshCount = usedSubs;
                    int sub = 0;
                    for (int s = 0; s < obj.SubTris.Count; s++)
                    {
                        if (obj.SubTris[s].Count == 0) continue;
                        mesh.SetTriangles(obj.SubTris[s].ToArray(), sub++);
                        usedNames.Add(obj.MatNames[s]);
                    }
                    // After this rewrite MatNames[i] names sub-mesh i with empty materials
                    // removed, which is the order GetMaterialsFor relies on through
                    // RegisterMaterialInfo.
                    obj.MatNames = usedNames;
                }
                else
                {
                    // The flat list holds the same triangles as all sub-lists together, in file
                    // order.
                    mesh.triangles = obj.Triangles.ToArray();
                    string lastName = null;
                    for (int s = 0; s < obj.SubTris.Count; s++)
                        if (obj.SubTris[s].Count > 0) lastName = obj.MatNames[s];
                    obj.MatNames = new List<string>();
                    if (!string.IsNullOrEmpty(lastName)) obj.MatNames.Add(lastName);
                }

                // Without vt lines in the file the mesh gets no UV channel at all.
                if (obj.HasUVs) mesh.uv = obj.UVs.ToArray();

                bool useNormals = obj.HasNormals;
                if (useNormals)
                {
                    for (int n = 0; n < obj.Normals.Count; n++)
                        if (obj.Normals[n].sqrMagnitude < 0.0001f) { useNormals = false; break; }
                }
                if (useNormals) mesh.normals = obj.Normals.ToArray();
                else mesh.RecalculateNormals();

                // Bounds are recalculated after the final vertices are set, for culling.
                mesh.RecalculateBounds();
                // Persist keeps the mesh alive across scene loads. It lives until ClearCache
                // destroys it.
                Persist(mesh);
                return mesh;
            }
            catch (Exception e)
            {
                // Any exception while filling the mesh is logged and gives null, so the caller
                // falls back to the procedural mesh.
                MelonLogger.Error("[AssetLoader] Mesh build failed for " + name + ": " + e);
                return null;
            }
        }

        /// <summary>
        /// Turns an aircraft model so its nose points along +Z. Uses a .orient
        /// override if present, else a mirror-symmetry check for the fuselage axis
        /// and a tip-width check for which end is the nose.
        /// </summary>
        private static void OrientAircraftNoseToPositiveZ(List<Vector3> verts, string objFileName)
        {
            // The override is looked up at the top level of the asset folder under the model's
            // base name, for example F22.orient.
            string orientPath = FindFileExact(Path.GetFileNameWithoutExtension(objFileName) + ".orient");
            if (orientPath != null)
            {
                try
                {
                    // The file's text must parse as one number. "90" turns the model 90° about Y
                    // and skips auto-detection entirely, while text that does not parse falls
                    // through to auto-detection without a message, and a read error is logged and
                    // also falls through.
                    if (TryFloat(File.ReadAllText(orientPath).Trim(), out float extraYaw))
                    {
                        RotateYawDegrees(verts, extraYaw);
                        MelonLogger.Msg("[AssetLoader] " + objFileName + ": manual orientation override " + extraYaw + " deg");
                        return;
                    }
                }
                catch (Exception e) { MelonLogger.Warning("[AssetLoader] Bad .orient file: " + e.Message); }
            }

            // Bounds of the model as loaded, before any turn.
            GetBounds(verts, out Vector3 min, out Vector3 max);
            Vector3 size = max - min;

            // Jets like the B-2 can have a longer wing than the fuselage, so a naive
            // "longest X/Z axis" check rotates them sideways. The fuselage axis is
            // found from the model's left-right symmetry instead.
            bool isFlyingWing = objFileName.ToLowerInvariant().Contains("b2");
            // isFlyingWing matters only when the two mismatch values are too close to call. The
            // lowercase name must contain "b2", which "b52.obj" does not.
            bool fuselageAlongX = FuselageIsAlongX(verts, size, min, max, isFlyingWing);

            if (fuselageAlongX)
            {
                // A 90° yaw turns +X into −Z and +Z into +X, so a fuselage along X now lies along
                // Z. The bounds are taken again because the end-width test below uses the new
                // extent.
                RotateYawDegrees(verts, 90f);
                GetBounds(verts, out min, out max);
                size = max - min;
            }

            // A plain min/max bounding box cannot tell nose from tail. Check how
            // wide the mesh is near each end instead: the tail end, with its wings
            // and stabilisers, is wider than the pointed nose, so the wider end is
            // turned to -Z.
            float edgeBand = Mathf.Max(size.z * 0.15f, 0.0001f);
            // Each band covers 15% of the length at one end, with a minimum of 0.0001 so a flat
            // model still has a band. With a Z extent of 20 the band is 3, testing [max.z − 3,
            // max.z] against [min.z, min.z + 3].
            float wideZ = SlabWidthX(verts, max.z - edgeBand, max.z);
            float thinZ = SlabWidthX(verts, min.z, min.z + edgeBand);

            // If the band at +Z is 14 wide and the band at −Z is 2 wide, the +Z end is taken as
            // the tail and a 180° turn puts the nose at +Z. Equal widths leave the model unturned.
            if (wideZ > thinZ)
                RotateYawDegrees(verts, 180f);
        }

        /// <summary>
        /// How far the vertex spread along one axis differs from its mirror image:
        /// vertices are counted in 32 bins along that axis and each bin of the first
        /// half is compared with its mirror bin. An aircraft is left-right symmetric,
        /// so the number is noticeably bigger lengthways than sideways, which tells
        /// the two apart even when the wing is longer than the body.
        /// </summary>
        private static float MirrorMismatch(List<Vector3> verts, bool useX, float lo, float hi)
        {
            const int Bins = 32;
            int[] counts = new int[Bins];
            // The minimum width avoids dividing by zero on a model that is flat along this axis,
            // where every vertex then lands in bin 0.
            float width = Mathf.Max(hi - lo, 0.0001f);
            for (int i = 0; i < verts.Count; i++)
            {
                float v = useX ? verts[i].x : verts[i].z;
                // A vertex exactly at hi computes bin 32 and is clamped into bin 31.
                int b = Mathf.Clamp((int)((v - lo) / width * Bins), 0, Bins - 1);
                counts[b]++;
            }
            float diff = 0f;
            // Bin i is compared with bin 31 − i for i from 0 to 15. A mirror-symmetric spread
            // gives 0, while all vertices in bin 0 give a difference equal to the vertex count.
            for (int i = 0; i < Bins / 2; i++)
                diff += Mathf.Abs(counts[i] - counts[Bins - 1 - i]);
            // Dividing by the vertex count turns the sum into a fraction between 0 and 1, so
            // models with different vertex counts can use the same threshold.
            return diff / Mathf.Max(1, verts.Count);
        }

        /// <summary>Which way the fuselage runs, up to a 180 degree flip the caller fixes.</summary>
        private static bool FuselageIsAlongX(List<Vector3> verts, Vector3 size, Vector3 min, Vector3 max, bool isFlyingWing)
        {
            // The axis running along the body is the less symmetric one, so a larger mismatch on X
            // means the fuselage lies along X.
            float mismatchX = MirrorMismatch(verts, true, min.x, max.x);
            float mismatchZ = MirrorMismatch(verts, false, min.z, max.z);
            // Too close to call: keep the old size comparison rather than guess.
            if (Mathf.Abs(mismatchX - mismatchZ) < 0.03f) return !isFlyingWing && size.x > size.z;
            // With mismatchX 0.40 and mismatchZ 0.05 the result is true and the caller turns the
            // model by 90°. With 0.10 and 0.12 the gap is under 0.03, so the size comparison above
            // decides.
            return mismatchX > mismatchZ;
        }

        /// <summary>
        /// Width in X of the vertices lying between zMin and zMax, or zero when
        /// that band holds no vertices.
        /// </summary>
        private static float SlabWidthX(List<Vector3> verts, float zMin, float zMax)
        {
            // lo and hi start at the opposite extremes. An empty band leaves hi below lo and a
            // single vertex makes them equal, and both return 0.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                if (v.z < zMin || v.z > zMax) continue;
                if (v.x < lo) lo = v.x;
                if (v.x > hi) hi = v.x;
            }
            return hi <= lo ? 0f : hi - lo;
        }

        private static void RotateYawDegrees(List<Vector3> verts, float degrees)
        {
            // The turn is about the Y axis through the origin. The model need not be centred
            // first, because NormalizeVertices recentres it afterwards.
            Quaternion q = Quaternion.Euler(0f, degrees, 0f);
            for (int i = 0; i < verts.Count; i++) verts[i] = q * verts[i];
        }

        // ------------------------------------------------------------------
        // Textures
        // ------------------------------------------------------------------

        public static Texture2D LoadCustomVehicleTexture(string baseFileName)
        {
            // Keyed by the lowercase base name, so "F22" and "f22" share one entry.
            string cacheKey = "tex:" + baseFileName.ToLowerInvariant();
            if (_textureCache.TryGetValue(cacheKey, out Texture2D cached) && cached != null) return cached;
            // Searches only the top level of the asset folder and takes the first match among
            // .png, .jpg and .jpeg, in that order.
            string path = FindFile(baseFileName, TextureExtensions);
            if (path == null) { LogMissingOnce(baseFileName + ".png/.jpg"); return null; }
            Texture2D tex = LoadTextureFile(path);
            // Failures are not cached, so the next call searches the folder again.
            if (tex != null) _textureCache[cacheKey] = tex;
            return tex;
        }

        private static Texture2D LoadTextureFile(string path)
        {
            // Keyed by full path, so the same image reached by base name, by a map_Kd line or by
            // the base-colour search becomes one shared Texture2D.
            string cacheKey = "texpath:" + path.ToLowerInvariant();
            if (_textureCache.TryGetValue(cacheKey, out Texture2D cached) && cached != null) return cached;

            string fileName = Path.GetFileNameWithoutExtension(path);
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2×2 size is a placeholder: LoadImage resizes the texture to the image, and
                // the mipmap flag asks for a mip chain.
                Texture2D tex = new(2, 2, TextureFormat.RGBA32, true);
                // LoadImage returns false for data it cannot decode. The placeholder is then
                // destroyed so it does not linger.
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    MelonLogger.Warning("[AssetLoader] Could not decode " + Path.GetFileName(path));
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                // Quest struggles with huge textures, so they are downscaled on device.
                if (Main.QuestMode) tex = ShrinkForQuest(tex, path);

                tex.name = fileName;
                // Repeat tiles UVs outside 0–1. Trilinear filtering with anisotropy 4 blends
                // between the mip levels.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                Persist(tex);
                _textureCache[cacheKey] = tex;
                MelonLogger.Msg("[AssetLoader] Loaded texture " + Path.GetFileName(path) + " (" + tex.width + "x" + tex.height + ")");
                return tex;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] Texture load failed for " + fileName + ": " + e);
                return null;
            }
        }

        /// <summary>Shrinks large textures for Quest: at most 1024 px for tripod
        /// textures and 512 px for everything else.</summary>
        private static Texture2D ShrinkForQuest(Texture2D tex, string path)
        {
            try
            {
                // "tripod" is matched anywhere in the lowercase path, folder names included.
                int maxDim = path.ToLowerInvariant().Contains("tripod") ? 1024 : 512;
                int w = tex.width, h = tex.height;
                // Even when no shrinking is needed, Apply(true, true) rebuilds the mipmaps and
                // makes the texture non-readable, dropping its CPU copy, so its pixels cannot be
                // read back afterwards.
                if (w <= maxDim && h <= maxDim) { tex.Apply(true, true); return tex; }

                // The longer side is scaled to the limit and the aspect ratio is kept, with at
                // least 4 px per side. A 2048×1024 image with a limit of 512 gives a scale of 0.25
                // and a 512×256 result.
                float scale = maxDim / (float)Math.Max(w, h);
                int nw = Math.Max(4, (int)(w * scale));
                int nh = Math.Max(4, (int)(h * scale));

                // Blit scales the image on the GPU into a pooled render texture, and ReadPixels
                // copies from whichever render texture is active. The previous active target is
                // restored and the temporary one released, so other rendering is left as it was.
                RenderTexture rt = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D small = new(nw, nh, TextureFormat.RGBA32, true);
                small.ReadPixels(new Rect(0, 0, nw, nh), 0, 0);
                small.Apply(true, true);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // The full-size original is destroyed once copied, and the caller keeps only the
                // small texture.
                UnityEngine.Object.Destroy(tex);
                return small;
            }
            catch (Exception e)
            {
                // On failure the original full-size texture is returned so the model stays
                // textured.
                MelonLogger.Warning("[AssetLoader] Quest texture shrink failed, using full size: " + e.Message);
                return tex;
            }
        }

        private static void RegisterMaterialInfo(Mesh mesh, string objPath, ParsedObj obj)
        {
            // Keyed by instance ID, and a later registration for the same mesh replaces the entry.
            // MatNames is copied into a new list.
            _meshMaterialInfo[mesh.GetInstanceID()] = new ObjMaterialInfo
            {
                ObjPath = objPath,
                MtlLib = obj.MtlLib,
                BaseName = Path.GetFileNameWithoutExtension(objPath),
                MatNames = new List<string>(obj.MatNames)
            };
        }

        /// <summary>
        /// Returns one material per OBJ sub-mesh. If the model's .mtl file or the
        /// referenced textures are missing, falls back to a single texture matching
        /// the model's base name, or a procedural one.
        /// </summary>
        public static Material[] GetMaterialsFor(Mesh mesh, Color fallbackTint, string fallbackTextureBase, bool useProcedural)
        {
            // A null mesh gets an empty array instead of an exception.
            if (mesh == null) return Array.Empty<Material>();
            int meshId = mesh.GetInstanceID();

            // A cached set is reused unless one of its materials has been destroyed, checked with
            // Unity's null. In that case the whole set is rebuilt.
            if (_meshMaterials.TryGetValue(meshId, out Material[] cached) && cached != null)
            {
                bool ok = true;
                for (int i = 0; i < cached.Length; i++)
                    if (cached[i] == null) { ok = false; break; }
                if (ok) return cached;
                _meshMaterials.Remove(meshId);
            }

            // Procedural meshes and meshes not loaded here have no info, so every sub-mesh goes
            // straight to the fallback texture below.
            _meshMaterialInfo.TryGetValue(meshId, out ObjMaterialInfo info);
            // At least one material is built even when the mesh reports no sub-meshes.
            int subCount = Mathf.Max(1, mesh.subMeshCount);
            Dictionary<string, MtlEntry> mtl = null;
            string dir = null;
            if (info != null)
            {
                string mtlPath = null;
                if (!string.IsNullOrEmpty(info.MtlLib))
                    mtlPath = FindFileAnywhere(Path.GetFileName(info.MtlLib.Replace('\\', '/')));
                if (mtlPath == null)
                    mtlPath = FindFileAnywhere(info.BaseName + ".mtl");
                if (mtlPath != null)
                {
                    mtl = ParseMtl(mtlPath);
                    // The .mtl's own folder is searched first for its images.
                    dir = Path.GetDirectoryName(mtlPath);
                }
                else if (info.MatNames.Count > 1)
                    MelonLogger.Warning("[AssetLoader] " + info.BaseName + ".obj uses " + info.MatNames.Count +
                        " materials but its .mtl file is not in the folder (" + (info.MtlLib ?? info.BaseName + ".mtl") +
                        "). Copy it and its texture images in, or the parts will share one texture.");
            }

            Material[] result = new Material[subCount];
            for (int s = 0; s < subCount; s++)
            {
                // Sub-mesh indices beyond the recorded names get no material name and go straight
                // to the fallback.
                string matName = info != null && s < info.MatNames.Count ? info.MatNames[s] : null;
                Texture2D tex = null;
                Color tint = fallbackTint;
                bool tintAllowed = false;

                MtlEntry e = null;
                // The lookup is an exact, case-sensitive match, so the usemtl name must be spelled
                // exactly as its newmtl.
                if (mtl != null && matName != null) mtl.TryGetValue(matName, out e);
                if (e != null)
                {
                    if (!string.IsNullOrEmpty(e.MapKd))
                        tex = LoadTextureNamed(e.MapKd, info.BaseName, dir);
                    // The Kd colour is used only when no texture is found (see the tint choice
                    // below).
                    if (e.HasKd) { tint = e.Kd; tintAllowed = true; }
                }

                Color texTint;
                // Second source: a base-colour image found by the material's name.
                if (tex == null && !string.IsNullOrEmpty(matName))
                {
                    string baseColor = FindBaseColorFor(matName, dir);
                    if (baseColor != null) tex = LoadTextureFile(baseColor);
                }
                // Third source: an image named exactly after the material, at the top level of the
                // asset folder.
                if (tex == null && !string.IsNullOrEmpty(matName))
                {
                    string direct = FindFile(matName, TextureExtensions);
                    if (direct != null) tex = LoadTextureFile(direct);
                }
                // Last resort: the model-wide texture, otherwise leave the sub-mesh untextured.
                if (tex == null)
                {
                    // Use the model's own single texture only for single-material
                    // models or when there is no .mtl file to go by.
                    if (subCount == 1 || mtl == null)
                        tex = useProcedural ? GetTextureOrFallback(fallbackTextureBase) : LoadCustomVehicleTexture(fallbackTextureBase);
                }

                // A textured sub-mesh gets a white tint so the image's own colours show unchanged.
                // An untextured one uses Kd when the .mtl gave it, else fallbackTint.
                texTint = tex != null ? Color.white : (tintAllowed ? tint : fallbackTint);
                // If no shader can be found, CreateSafeMaterial returns null and this entry stays
                // null. The next call then sees the null and rebuilds the whole set.
                result[s] = CreateSafeMaterial(tex, texTint, fallbackTextureBase + "_" + (matName ?? s.ToString()));
                Persist(result[s]);
            }
            // The set is cached per mesh, so a later call with a different fallbackTint or texture
            // base still returns the first set until it is destroyed.
            _meshMaterials[meshId] = result;
            return result;
        }

        private static Dictionary<string, MtlEntry> ParseMtl(string path)
        {
            // Keys are exact material names. A second newmtl with the same name replaces the first
            // entry.
            var result = new Dictionary<string, MtlEntry>();
            try
            {
                MtlEntry cur = null;
                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    // Statements before the first newmtl are ignored, because cur is still null.
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line.StartsWith("newmtl", StringComparison.OrdinalIgnoreCase))
                    {
                        cur = new MtlEntry();
                        // "newmtl" is six characters. The rest, trimmed, becomes the key.
                        result[line.Substring(6).Trim()] = cur;
                    }
                    else if (cur != null && line.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase))
                    {
                        // Option flags before the file name are removed by StripMapOptions.
                        cur.MapKd = StripMapOptions(line.Substring(6).Trim());
                    }
                    else if (cur != null && line.StartsWith("Kd ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Matching "Kd " with its trailing space keeps other keywords that start
                        // with Kd from being read as a colour. Three numbers are required and
                        // alpha is fixed at 1.
                        var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length >= 4 && TryFloat(p[1], out float r) && TryFloat(p[2], out float g) && TryFloat(p[3], out float b))
                        {
                            cur.Kd = new Color(r, g, b, 1f);
                            cur.HasKd = true;
                        }
                    }
                }
                MelonLogger.Msg("[AssetLoader] Read " + Path.GetFileName(path) + " (" + result.Count + " materials)");
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] Could not read " + Path.GetFileName(path) + ": " + e.Message); }
            // If reading fails partway, the entries parsed so far are still returned.
            return result;
        }

        private static string StripMapOptions(string s)
        {
            // For "-s 1 1 1 tex.png" the -s flag skips three values and "tex.png" remains. -o and
            // -t also take three values and -mm takes two, while any other flag, such as -bm or
            // -clamp, is assumed to take one.
            var parts = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            while (i < parts.Length && parts[i].StartsWith("-"))
            {
                string opt = parts[i].ToLowerInvariant();
                int args = opt == "-s" || opt == "-o" || opt == "-t" ? 3 : (opt == "-mm" ? 2 : 1);
                i += 1 + args;
            }
            // If the flags used up every token, the last token is taken as the file name. An empty
            // string is returned as given.
            if (i >= parts.Length) return parts.Length == 0 ? s : parts[parts.Length - 1];
            // The remaining tokens are rejoined with single spaces, so a file name containing
            // spaces survives, though runs of spaces collapse to one.
            return string.Join(" ", parts, i, parts.Length - i);
        }

        private static Texture2D LoadTextureNamed(string mapPath, string modelName, string preferDir)
        {
            // Any directory in the .mtl path is dropped, so "textures\\Wing_D.tga" becomes
            // "Wing_D.tga".
            string file = Path.GetFileName(mapPath.Replace('\\', '/'));
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string baseName = Path.GetFileNameWithoutExtension(file);
            string found = null;

            // The .mtl's folder is searched first, then the whole asset folder. Both searches are
            // recursive.
            string[] roots = string.IsNullOrEmpty(preferDir)
                ? new[] { FolderPath } : new[] { preferDir, FolderPath };
            for (int r = 0; r < roots.Length && found == null; r++)
            {
                // The exact name is tried only when Unity can load its extension. Then the base
                // name is tried with .png, .jpg and .jpeg, so a Wing_D.tga reference finds a
                // Wing_D.png placed next to it.
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") found = FindFileUnder(roots[r], file);
                for (int k = 0; k < TextureExtensions.Length && found == null; k++)
                    found = FindFileUnder(roots[r], baseName + TextureExtensions[k]);
            }

            if (found == null)
            {
                // Logged once per distinct message, with a hint that only .png and .jpg can be
                // loaded.
                LogMissingOnce(file + " (needed by " + modelName + "; Unity can only load .png/.jpg, so convert other formats)");
                return null;
            }
            return LoadTextureFile(found);
        }

        /// <summary>
        /// Without a usable .mtl file, still texture 3ds Max's Multi/Sub-Object
        /// sub-materials by finding a base-colour image named after that
        /// sub-material (e.g. wall_yellow_Base_Color.png for "Yellow").
        /// Looks in the model's folder first, then the asset folder.
        /// </summary>
        private static string FindBaseColorFor(string matName, string preferDir)
        {
            try
            {
                // All comparisons below are made in lowercase.
                string mNorm = matName.ToLowerInvariant();
                string[] roots = string.IsNullOrEmpty(preferDir) ? new[] { FolderPath } : new[] { preferDir, FolderPath };
                foreach (string root in roots)
                {
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    // The whole tree under each root is listed on every call. When preferDir lies
                    // inside FolderPath, its files are examined twice.
                    string[] all = Directory.GetFiles(root, "*", SearchOption.AllDirectories);

                    // Pass 0: the image sits in a folder named after the sub-material.
                    // Pass 1: the image's file name contains the sub-material name.
                    // Pass 2: the folder name and the sub-material name contain one another.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        // The nesting order decides precedence: an earlier pass always wins, then
                        // an earlier word, then the first file listed.
                        foreach (string w in BaseColorWords)
                        {
                            foreach (string f in all)
                            {
                                string ext = Path.GetExtension(f).ToLowerInvariant();
                                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                                string fnl = Path.GetFileName(f).ToLowerInvariant();
                                string nb = Path.GetFileNameWithoutExtension(fnl);
                                // A file qualifies when its name contains the current word, or
                                // when its base name ends in _c or _d whatever the word, for
                                // example "hull_d.png".
                                if (!fnl.Contains(w) && !nb.EndsWith("_c") && !nb.EndsWith("_d")) continue;
                                // Only the image's immediate parent folder name is compared.
                                string dirn = Path.GetFileName(Path.GetDirectoryName(f) ?? "").ToLowerInvariant();
                                bool mentions;
                                // For material "Yellow": pass 0 matches
                                // ".../yellow/wall_base_color.png", pass 1 matches
                                // "wall_yellow_base_color.png" in any folder, and pass 2 would let
                                // folder "yellow" match material "yellow_metal". Folder names of
                                // one or two characters never match in pass 2.
                                if (pass == 0) mentions = dirn == mNorm;
                                else if (pass == 1) mentions = fnl.Contains(mNorm);
                                else mentions = dirn.Length > 2 && (mNorm.Contains(dirn) || dirn.Contains(mNorm));
                                if (mentions) return f;
                            }
                        }
                    }
                }
            }
            catch { }
            // Any error during the search is swallowed and the caller falls back to the next
            // source.
            return null;
        }

        /// <summary>
        /// Searches the asset folder and all its subfolders.
        /// </summary>
        private static string FindFileAnywhere(string fileName) => FindFileUnder(FolderPath, fileName);

        private static string FindFileUnder(string root, string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || string.IsNullOrEmpty(fileName)) return null;
                // Comparison is case-insensitive and the first match in enumeration order wins, so
                // when two subfolders hold the same name, which one is used depends on that order.
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase)) return file;
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] File search failed: " + e.Message); }
            return null;
        }

        private static void NormalizeVertices(List<Vector3> verts, float target, bool groundPivot, bool scaleByZLength)
        {
            GetBounds(verts, out Vector3 min, out Vector3 max);
            Vector3 size = max - min;

            // Aircraft scale by Z length alone; everything else scales by its longest axis.
            float dim = scaleByZLength ? size.z : Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // A model with no extent would divide by zero. With 1 instead, every vertex collapses
            // to the origin.
            if (dim < 0.00001f) dim = 1f;

            // A model 10 long on its longest axis with a target of 9 gets scale 0.9.
            float scale = target / dim;

            Vector3 center = (min + max) * 0.5f;
            // With groundPivot the lowest point moves to y = 0, so the model stands on its origin.
            // Otherwise it is centred vertically as well.
            float yPivot = groundPivot ? min.y : center.y;

            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                // With x in −2..2, y in 0..3, z in −5..5, target 9 and a ground pivot, the scale
                // is 0.9 and the centre is (0, 1.5, 0), so vertex (2, 3, 5) becomes (1.8, 2.7,
                // 4.5).
                verts[i] = new Vector3((v.x - center.x) * scale, (v.y - yPivot) * scale, (v.z - center.z) * scale);
            }
        }

        private static void GetBounds(List<Vector3> verts, out Vector3 min, out Vector3 max)
        {
            // Starting at the opposite extremes lets the first vertex set both bounds.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                if (v.x < min.x) min.x = v.x;
                if (v.y < min.y) min.y = v.y;
                if (v.z < min.z) min.z = v.z;
                if (v.x > max.x) max.x = v.x;
                if (v.y > max.y) max.y = v.y;
                if (v.z > max.z) max.z = v.z;
            }
        }

        private static string FindFileExact(string fileName)
        {
            try
            {
                // A missing folder returns null without creating it; EnsureFolderExists does the
                // creating.
                if (!Directory.Exists(FolderPath)) return null;
                // Only the top level is listed, unlike FindFileUnder.
                foreach (string file in Directory.GetFiles(FolderPath))
                    if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase)) return file;
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] File lookup failed: " + e.Message); }
            return null;
        }

        private static string FindFile(string baseName, string[] extensions)
        {
            // Extensions are tried in array order, so with both F22.png and F22.jpg present, the
            // .png is used.
            for (int i = 0; i < extensions.Length; i++)
            {
                string p = FindFileExact(baseName + extensions[i]);
                if (p != null) return p;
            }
            return null;
        }

        private static void LogMissingOnce(string what)
        {
            // HashSet.Add returns false when the text is already present, which suppresses the
            // repeat.
            if (_missingLogged.Add(what)) MelonLogger.Msg("[AssetLoader] " + what + " not found, using procedural fallback.");
        }

        /// <summary>Keeps a runtime-created asset alive across scene loads.</summary>
        private static void Persist(UnityEngine.Object o)
        {
            // HideAndDontSave hides the object from the hierarchy and keeps it from being saved or
            // unloaded by scene changes and Resources.UnloadUnusedAssets, so it lasts until
            // destroyed explicitly.
            if (o != null) o.hideFlags = HideFlags.HideAndDontSave;
        }

        private static void NormalizePeak(float[] buf, float peak)
        {
            // The first loop finds the largest absolute sample.
            float max = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float a = Mathf.Abs(buf[i]);
                if (a > max) max = a;
            }
            // A near-silent buffer is left untouched instead of amplifying its noise or dividing
            // by almost zero.
            if (max < 0.0001f) return;
            // A loudest sample of 0.5 with a target of 0.92 gives k = 1.84, applied to every
            // sample.
            float k = peak / max;
            for (int i = 0; i < buf.Length; i++) buf[i] *= k;
        }

        // ------------------------------------------------------------------
        // WAV loading
        // ------------------------------------------------------------------

        public static AudioClip LoadWavFile(string fileName)
        {
            // The key is the lowercase file name, so "Horn.wav" and "horn.wav" share one clip.
            string cacheKey = "wav:" + fileName.ToLowerInvariant();
            if (_clipCache.TryGetValue(cacheKey, out AudioClip cached) && cached != null) return cached;

            string path = FindFileExact(fileName);
            if (path == null) { LogMissingOnce(fileName); return null; }

            try
            {
                // The whole file is read into memory and decoded in one go.
                if (!DecodeWav(File.ReadAllBytes(path), out float[] samples, out int channels, out int rate))
                {
                    MelonLogger.Warning("[AssetLoader] Unsupported WAV format: " + fileName);
                    return null;
                }
                if (NormalizeLoadedAudio) NormalizePeak(samples, 0.97f);

                // DecodeWav trims the sample count to a multiple of the channel count, so this
                // division is exact.
                int frames = samples.Length / channels;
                // With stream set to false the whole decoded clip is held in memory.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(fileName), frames, channels, rate, false);
                // SetData takes the interleaved samples just as DecodeWav produced them.
                clip.SetData(samples, 0);
                Persist(clip);
                _clipCache[cacheKey] = clip;
                // The logged length is frames divided by rate, so 44100 frames at 22050 Hz prints
                // "2.0s".
                MelonLogger.Msg("[AssetLoader] Loaded audio " + fileName + " (" +
                    (frames / (float)rate).ToString("F1", CultureInfo.InvariantCulture) + "s, " +
                    channels + "ch, " + rate + "Hz)");
                return clip;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] WAV load failed for " + fileName + ": " + e);
                return null;
            }
        }

        /// <summary>Decodes a RIFF/WAVE file with 8/16/24/32-bit PCM or 32-bit float
        /// samples into interleaved floats.</summary>
        private static bool DecodeWav(byte[] d, out float[] samples, out int channels, out int rate)
        {
            samples = null;
            channels = 0;
            rate = 0;
            // 44 bytes is the size of the smallest usual header, the RIFF header plus a basic fmt
            // chunk and a data chunk header.
            if (d.Length < 44) return false;
            // The checks are for the "RIFF" and "WAVE" tags. The RIFF size in bytes 4–7 is not
            // checked.
            if (d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F') return false;
            if (d[8] != 'W' || d[9] != 'A' || d[10] != 'V' || d[11] != 'E') return false;

            int format = 0;
            int bits = 0;
            int dataStart = -1;
            int dataLength = 0;
            // Chunks start right after the 12-byte RIFF/WAVE header.
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(d, pos, 4);
                // Each chunk is a four-character id followed by a 32-bit size, little-endian as
                // WAV specifies.
                int chunkSize = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                // A negative size, from a value above 2 GB read as signed or from corrupt data,
                // ends the walk.
                if (chunkSize < 0) break;
                if (chunkId == "fmt ")
                {
                    // Fmt body offsets: format tag at 0, channels at 2, sample rate at 4 and bits
                    // per sample at 14. Bytes 8–13 hold the byte rate and block align, which are
                    // not used.
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the real format sits in the sub-format GUID.
                    if (format == 0xFFFE && chunkSize >= 26)
                        format = BitConverter.ToUInt16(d, body + 24);
                }
                else if (chunkId == "data")
                {
                    // The walk stops at the data chunk, so a fmt chunk placed after it is never
                    // read and the file is rejected because the format is still 0.
                    dataStart = body;
                    // A truncated file keeps only the bytes actually present.
                    dataLength = Math.Min(chunkSize, d.Length - body);
                    break;
                }
                // RIFF pads odd-sized chunks to even length, so a 17-byte chunk is followed by the
                // next chunk 18 bytes after its body starts.
                pos = body + chunkSize + (chunkSize & 1);
            }

            // Accepted are 1 to 8 channels, at least 8000 Hz, and PCM (format 1) or IEEE float
            // (format 3).
            if (dataStart < 0 || channels < 1 || channels > 8 || rate < 8000) return false;
            bool isPcm = format == 1;
            bool isFloat = format == 3;
            if (!isPcm && !isFloat) return false;
            // 16-bit gives 2 bytes per sample and 24-bit gives 3.
            int bytesPerSample = bits / 8;
            if (bytesPerSample < 1 || bytesPerSample > 4) return false;
            if (isFloat && bits != 32) return false;

            // For 1001 whole samples in stereo, count becomes 1000 so that every frame is
            // complete.
            int count = dataLength / bytesPerSample;
            count -= count % channels;
            samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int p = dataStart + i * bytesPerSample;
                float value;
                // 8-bit PCM is unsigned around 128, so 0 maps to −1 and 255 to about 0.992. 16-bit
                // is signed and divided by 32768, giving a range of −1 up to just under 1.
                if (isFloat)
                    value = BitConverter.ToSingle(d, p);
                else if (bits == 8)
                    value = (d[p] - 128) / 128f;
                else if (bits == 16)
                    value = BitConverter.ToInt16(d, p) / 32768f;
                else if (bits == 24)
                {
                    // The three little-endian bytes are assembled into the low 24 bits of an int.
                    int s = d[p] | (d[p + 1] << 8) | (d[p + 2] << 16);
                    // If bit 23 is set the value is negative, so the upper byte is filled with
                    // ones. Bytes FF FF FF thus give −1, and −1/8388608 is the smallest negative
                    // step.
                    if ((s & 0x800000) != 0) s |= unchecked((int)0xFF000000);
                    value = s / 8388608f;
                }
                else
                    value = BitConverter.ToInt32(d, p) / 2147483648f;
                samples[i] = value;
            }
            return true;
        }

        public static AudioClip GetClip(string name)
        {
            // "horn" and "horn.wav" both become "horn.wav".
            string fileName = name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? name : name + ".wav";
            // The file is tried first on every call, so a missing file makes each call list the
            // folder again, while LogMissingOnce keeps the log to one line.
            var wav = LoadWavFile(fileName);
            if (wav != null) return wav;
            string synthKey = "synth:" + fileName.ToLowerInvariant();
            // The synthesized clip is built once and reused from then on.
            if (_clipCache.TryGetValue(synthKey, out AudioClip c) && c != null) return c;
            // The lowercase base name selects the synthesizer, so "Horn.wav" gets the horn.
            AudioClip built = SynthesizeClip(Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant());
            _clipCache[synthKey] = built;
            return built;
        }

        /// <summary>Builds a procedural stand-in for a missing sound file.</summary>
        private static AudioClip SynthesizeClip(string name)
        {
            float[] buf;
            // Any name without its own case gets the generic hiss.
            switch (name)
            {
                case "horn": buf = SynthHorn(); break;
                case "heatray": buf = SynthHeatRay(); break;
                case "footstep": buf = SynthFootstep(); break;
                case "creak": buf = SynthCreak(); break;
                case "hiss": buf = SynthHiss(); break;
                case "thunder": buf = SynthThunder(); break;
                // Arguments run: length, time of closest approach, swell width, base tone, Doppler
                // swing, noise band, rumble Hz, tone level, noise level and seed. For the F22 the
                // tone starts near 1470 Hz, is 950 Hz at 3.2 s and ends near 430 Hz.
                case "f22flyover": buf = SynthJetPass(7f, 3.2f, 1.1f, 950f, 520f, 450f, 6000f, 90f, 0.16f, 0.9f, 21); break;
                case "a10flyover": buf = SynthJetPass(7.5f, 3.5f, 1.3f, 1500f, 260f, 250f, 3200f, 70f, 0.20f, 0.8f, 22); break;
                case "a10brrrt": buf = SynthGau8(); break;
                case "ambience": buf = SynthAmbience(); break;
                // The B-2 and B-52 use low tones with small swings and a wide, slow swell, while
                // the jets above use high, sweeping tones.
                case "b2flyover": buf = SynthJetPass(10f, 4.8f, 2.2f, 120f, 30f, 60f, 700f, 42f, 0.30f, 1.0f, 23); break;
                case "rotor": buf = SynthRotor(); break;
                case "minigun": buf = SynthMinigun(); break;
                case "b52flyover": buf = SynthJetPass(12f, 6f, 2.6f, 90f, 25f, 50f, 600f, 38f, 0.30f, 1.0f, 24); break;
                case "siren": buf = SynthSiren(); break;
                default: buf = SynthHiss(); break;
            }
            // Every procedural sound peaks at 0.92, whatever its formula's raw level. The 8 ms
            // fades, 176 samples at 22050 Hz, make each clip start and end at zero.
            NormalizePeak(buf, 0.92f);
            FadeEdges(buf, 0.008f);
            // Procedural clips are mono at ProceduralRate, and their length in samples equals the
            // buffer length.
            AudioClip clip = AudioClip.Create("proc_" + name, buf.Length, 1, ProceduralRate, false);
            clip.SetData(buf, 0);
            Persist(clip);
            return clip;
        }

        /// <summary>
        /// At least one sample is allocated, so a zero or negative length still gives a valid
        /// buffer.
        /// </summary>
        private static float[] NewBuffer(float seconds) => new float[Mathf.Max(1, (int)(seconds * ProceduralRate))];
        /// <summary>
        /// Uniform values in [−1, 1). Each synthesizer seeds its own Random, so a given sound is
        /// identical on every run.
        /// </summary>
        private static float Noise(System.Random r) => (float)(r.NextDouble() * 2.0 - 1.0);

        /// <summary>One-pole low-pass filter (cheap and good enough for SFX).</summary>
        private static void LowPass(float[] b, float cutoffHz)
        {
            // Coefficient a = dt / (RC + dt). At 180 Hz, RC ≈ 0.000884 s and dt ≈ 0.0000454 s, so
            // a ≈ 0.049 and each output moves about 5% of the way toward its input.
            float rc = 1f / (2f * Mathf.PI * cutoffHz);
            float dt = 1f / ProceduralRate;
            float a = dt / (rc + dt);
            float prev = 0f;
            for (int i = 0; i < b.Length; i++) { prev += a * (b[i] - prev); b[i] = prev; }
        }

        private static void HighPass(float[] b, float cutoffHz)
        {
            float rc = 1f / (2f * Mathf.PI * cutoffHz);
            float dt = 1f / ProceduralRate;
            float a = dt / (rc + dt);
            float low = 0f;
            // The high-pass output is the input minus a running low-pass of it, which removes
            // content below the cutoff.
            for (int i = 0; i < b.Length; i++) { low += a * (b[i] - low); b[i] -= low; }
        }

        private static void FadeEdges(float[] b, float seconds)
        {
            // At most half the buffer ramps at each end, so on very short buffers the fade-in and
            // fade-out do not overlap.
            int n = Mathf.Min(b.Length / 2, (int)(seconds * ProceduralRate));
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                b[i] *= t;
                b[b.Length - 1 - i] *= t;
            }
        }

        /// <summary>The deep horn: a harmonically rich tone with gentle vibrato and a slight downward slide.</summary>
        private static float[] SynthHorn()
        {
            float seconds = 4.6f;
            float[] buf = NewBuffer(seconds);
            float phase = 0f, phase2 = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // Vibrato of ±0.6% at 5.2 Hz.
                float vibrato = 1f + 0.006f * Mathf.Sin(2f * Mathf.PI * 5.2f * t);
                // From 2.8 s to 4.6 s the pitch slides down by 3.5%, from 58 Hz to about 56 Hz.
                float slide = 1f - 0.035f * Mathf.Clamp01((t - 2.8f) / 1.8f);
                float f = 58f * vibrato * slide;
                // The phase is accumulated sample by sample because the frequency changes.
                // Computing sin(2πft) directly would jump whenever f moved.
                phase += 2f * Mathf.PI * f / ProceduralRate;
                phase2 += 2f * Mathf.PI * (f * 1.498f) / ProceduralRate; // a fifth above
                float s = Mathf.Sin(phase)
                        + 0.70f * Mathf.Sin(2f * phase)
                        + 0.50f * Mathf.Sin(3f * phase + 0.5f)
                        + 0.35f * Mathf.Sin(4f * phase)
                        + 0.20f * Mathf.Sin(6f * phase)
                        + 0.25f * Mathf.Sin(phase2);
                // Tanh soft-clips the summed harmonics, keeping the value within ±1 and adding a
                // growl.
                s = (float)Math.Tanh(s * 1.4f);
                // A 0.5 s smoothstep attack, then a linear fade over the final 1.8 s.
                float env = Smooth(Mathf.Clamp01(t / 0.5f)) * Mathf.Clamp01((seconds - t) / 1.8f);
                buf[i] = s * env * 0.8f;
            }
            return buf;
        }

        /// <summary>Two-second looping heat-ray charge/fire drone.</summary>
        private static float[] SynthHeatRay()
        {
            float[] buf = NewBuffer(2f);
            var rnd = new System.Random(31);
            float crackle = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // A 140 Hz tone whose phase is swung by a 7 Hz sine with depth 3, which gives the
                // warble.
                float wobble = 0.5f * Mathf.Sin(2f * Mathf.PI * 140f * t + 3f * Mathf.Sin(2f * Mathf.PI * 7f * t));
                float tone = wobble + 0.25f * Mathf.Sin(2f * Mathf.PI * 280f * t);
                // A chance of 0.0018 per sample gives about 40 crackle bursts per second. Each
                // burst then decays by 1.5% per sample.
                if (rnd.NextDouble() < 0.0018) crackle = 0.9f;
                crackle *= 0.985f;
                buf[i] = tone + Noise(rnd) * (0.1f + crackle);
            }
            // The high-pass at 60 Hz removes the low-frequency content of the noise.
            HighPass(buf, 60f);
            return buf;
        }

        /// <summary>Heavy metallic footstep thud with servo click.</summary>
        private static float[] SynthFootstep()
        {
            float[] buf = NewBuffer(1.4f);
            var rnd = new System.Random(41);
            float phase = 0f;
            float[] noise = new float[buf.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(rnd);
            // The noise is filtered to 180 Hz once, up front, so the loop below only reads it.
            LowPass(noise, 180f);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // The pitch drops from 83 Hz toward 28 Hz with a time constant of about 70 ms,
                // which gives the thud its downward sweep.
                phase += 2f * Mathf.PI * (28f + 55f * Mathf.Exp(-t * 14f)) / ProceduralRate; // pitch drop
                float thud = Mathf.Sin(phase) * Mathf.Exp(-t * 5f);
                // The filtered noise decays faster than the tone, so the rumble fades before the
                // thud does.
                float rumble = noise[i] * 6f * Mathf.Exp(-t * 9f) * 0.7f;
                float servo = (Mathf.Sin(2f * Mathf.PI * 410f * t) + 0.6f * Mathf.Sin(2f * Mathf.PI * 713f * t)) * Mathf.Exp(-t * 18f) * 0.25f;
                buf[i] = thud + rumble + servo;
            }
            return buf;
        }

        /// <summary>1.8-second low machinery creak with wobbling pitch.</summary>
        private static float[] SynthCreak()
        {
            float seconds = 1.8f;
            float[] buf = NewBuffer(seconds);
            var rnd = new System.Random(51);
            float phase = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                float wobble = 70f + 40f * Mathf.Sin(2f * Mathf.PI * 0.9f * t) + 20f * Mathf.Sin(2f * Mathf.PI * 2.3f * t);
                phase += 2f * Mathf.PI * wobble / ProceduralRate;
                // The phase fraction mapped to −1..1 gives a sawtooth wave.
                float tone = 2f * (phase / (2f * Mathf.PI) % 1f) - 1f; // saw
                float am = 1f + 0.6f * Mathf.Sin(2f * Mathf.PI * 11f * t);
                // A sine-squared envelope rises from zero and returns to zero at exactly 1.8 s.
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * t / seconds), 2);
                buf[i] = (tone * 0.7f + Noise(rnd) * 0.3f) * am * env;
            }
            LowPass(buf, 900f);
            return buf;
        }

        /// <summary>Generic 1.5-second filtered noise burst.</summary>
        private static float[] SynthHiss()
        {
            float[] buf = NewBuffer(1.5f);
            var rnd = new System.Random(61);
            for (int i = 0; i < buf.Length; i++) buf[i] = Noise(rnd);
            // Noise band-limited to roughly 1800–9000 Hz.
            HighPass(buf, 1800f);
            LowPass(buf, 9000f);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // An 80 ms smoothstep attack, then an exponential decay at a rate of 2.2 per
                // second.
                buf[i] *= Smooth(Mathf.Clamp01(t / 0.08f)) * (float)Math.Exp(-Mathf.Max(0f, t - 0.08f) * 2.2f);
            }
            return buf;
        }

        /// <summary>Low rolling thunder: a sharp crack followed by three rolling swells.</summary>
        private static float[] SynthThunder()
        {
            float[] buf = NewBuffer(4f);
            var rnd = new System.Random(71);
            float[] noise = new float[buf.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(rnd);
            // Heavy filtering to 120 Hz leaves only deep rumble for the roll.
            LowPass(noise, 120f);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // A raw-noise crack decaying at rate 30, a time constant of about 33 ms.
                float crack = Noise(rnd) * Mathf.Exp(-t * 30f);
                // The roll combines a slow decay from the start with swells centred at 0.5 s and
                // 1.3 s.
                float roll = noise[i] * 12f * (Mathf.Exp(-t * 0.8f) + 0.6f * (float)Math.Exp(-Mathf.Abs(t - 0.5f) * 3f) + 0.4f * (float)Math.Exp(-Mathf.Abs(t - 1.3f) * 3f));
                buf[i] = crack + roll * 0.5f;
            }
            return buf;
        }

        /// <summary>Jet flyby: a Gaussian swell around closest approach, a Doppler tone sliding
        /// from above pitch to below pitch, engine rumble and filtered turbulence.</summary>
        private static float[] SynthJetPass(float len, float center, float sigma,
            float toneBase, float toneDoppler, float noiseHp, float noiseLp, float rumbleHz,
            float toneAmp, float noiseAmp, int seed)
        {
            float[] buf = NewBuffer(len);
            // A fixed seed per aircraft gives each flyby its own repeatable noise.
            var rnd = new System.Random(seed);
            float[] noise = new float[buf.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(rnd);
            HighPass(noise, noiseHp);
            LowPass(noise, noiseLp);
            float phase = 0f, phase2 = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // A Gaussian envelope: at one sigma from the centre, e.g. 1.1 s for the F22, the
                // level is e^−1 ≈ 0.37.
                float u = (t - center) / sigma;
                float env = (float)Math.Exp(-u * u);
                // Tanh slides the tone from toneBase + toneDoppler before the centre to toneBase −
                // toneDoppler after it, at 1.2 per second of distance from the centre.
                float f = toneBase + toneDoppler * (float)Math.Tanh((center - t) * 1.2f);
                phase += 2f * Mathf.PI * f / ProceduralRate;
                phase2 += 2f * Mathf.PI * rumbleHz / ProceduralRate;
                // The noise is amplified fourfold before mixing. Two rumble sines at rumbleHz and
                // 1.46× that rate sit under the Doppler tone.
                buf[i] = env * (noise[i] * noiseAmp * 4f + Mathf.Sin(phase) * toneAmp + Mathf.Sin(phase2) * 0.5f + Mathf.Sin(phase2 * 1.46f) * 0.25f);
            }
            return buf;
        }

        /// <summary>Low drone: three sines under a slow swell.</summary>
        private static float[] SynthAmbience()
        {
            float len = 6f;
            float[] buf = NewBuffer(len);
            for (int i = 0; i < buf.Length; i++)
            {
                // Time equals i / ProceduralRate, written as a fraction of the buffer times its
                // length.
                float t = (i / (float)buf.Length) * len;
                // The swell moves between 0.56 and 1.0 on a 2-second period.
                float swell = 0.78f + 0.22f * Mathf.Sin(2f * Mathf.PI * 0.5f * t);
                float s = Mathf.Sin(2f * Mathf.PI * 39f * t) * 0.55f
                        + Mathf.Sin(2f * Mathf.PI * 58.5f * t) * 0.35f
                        + Mathf.Sin(2f * Mathf.PI * 83f * t + 1f) * 0.18f;
                buf[i] = s * swell;
            }
            return buf;
        }

        /// <summary>Heli rotor thump: pulsed chop + low rumble + a faint high whine under the noise.</summary>
        private static float[] SynthRotor()
        {
            float[] buf = NewBuffer(4f);
            var rnd = new System.Random(91);
            float[] noise = new float[buf.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(rnd);
            LowPass(noise, 380f);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // t·17 mod 1 restarts 17 times a second, and each restart gives a sharp thump that
                // decays quickly. Half-way between blade passes the pulse is e^−4.5 ≈ 0.011.
                float pulse = (float)Math.Exp(-(t * 17f % 1f) * 9f);
                float chop = Mathf.Sin(2f * Mathf.PI * 34f * t) * 0.35f * pulse;
                float rumble = Mathf.Sin(2f * Mathf.PI * 78f * t) * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 4f * t)) * 0.08f;
                // A faint 1180 Hz whine under the noise.
                float siren = Mathf.Sin(2f * Mathf.PI * 1180f * t) * 0.025f;
                buf[i] = noise[i] * (0.25f + pulse * 1.6f) + chop + rumble + siren;
            }
            return buf;
        }

        /// <summary>Air-raid siren: a tone slowly rising and falling around 560 Hz.</summary>
        private static float[] SynthSiren()
        {
            float seconds = 8f;
            float[] buf = NewBuffer(seconds);
            float phase = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // The pitch sweeps 560 ± 300 Hz over 4 s. The −π/2 phase starts it at 260 Hz, and
                // it peaks at 860 Hz at 2 s, with a ±4 Hz wobble at 5.5 Hz; 8 s holds two full
                // cycles.
                float f = 560f + 300f * Mathf.Sin(2f * Mathf.PI * t / 4f - Mathf.PI / 2f) + 4f * Mathf.Sin(2f * Mathf.PI * 5.5f * t);
                phase += 2f * Mathf.PI * f / ProceduralRate;
                buf[i] = (Mathf.Sin(phase) * 0.6f + Mathf.Sin(2f * phase) * 0.25f + Mathf.Sin(3f * phase) * 0.1f);
            }
            return buf;
        }

        /// <summary>Minigun buzz: noise bursts at 50 rounds per second over a low tone.</summary>
        private static float[] SynthMinigun()
        {
            float[] buf = NewBuffer(2f);
            var rnd = new System.Random(97);
            int pulse = 441; // a 50 Hz pulse rate (rounds per second)
            for (int i = 0; i < buf.Length; i++)
            {
                int n = i % pulse;
                // Each burst decays with a time constant of 441 × 0.18 ≈ 79 samples, about 3.6 ms.
                float env = (float)Math.Exp(-n / (pulse * 0.18f));
                buf[i] = Noise(rnd) * (0.15f + env) + Mathf.Sin(2f * Mathf.PI * 100f * i / ProceduralRate) * 0.3f * env;
            }
            HighPass(buf, 180f);
            return buf;
        }

        /// <summary>A-10 cannon burst: rapid noise rounds, each with a short whine,
        /// faded in and out.</summary>
        private static float[] SynthGau8()
        {
            float seconds = 1.8f;
            float[] buf = NewBuffer(seconds);
            var rnd = new System.Random(81);
            int pulse = 339; // ~65 rounds per second
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                int n = i % pulse;
                // Each round's noise decays over 132.3 samples, about 6 ms. The whine uses the
                // in-round sample count n, so it restarts with every round, at about 65 rounds a
                // second.
                float round = (float)Math.Exp(-n / 132.3f);
                float whine = Mathf.Sin(2f * Mathf.PI * 60f * n / ProceduralRate) * (float)Math.Exp(-n / 264.6f) * 0.8f;
                // A 0.12 s ramp in and a 0.2 s ramp out.
                float gate = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((seconds - t) / 0.2f);
                buf[i] = (Noise(rnd) * round + whine) * gate;
            }
            LowPass(buf, 4500f);
            return buf;
        }

        // ------------------------------------------------------------------
        // Mesh helpers (fallbacks and procedural meshes; also built-in assets)
        // ------------------------------------------------------------------

        /// <summary>
        /// Hood mesh: custom TripodHood.obj if present, otherwise the procedural
        /// dome. Normalised: +Z forward, base on the ground, longest axis ~38 m.
        /// </summary>
        public static Mesh GetHoodMesh() =>
            LoadCustomHoodObj() ?? GetOrBuildProcedural("proc:hood", () => BuildFallbackHood());

        /// <summary>
        /// The tank is scaled to 9 m on its longest axis, standing on y = 0. The same sizing
        /// applies to a custom Tank.obj and to the procedural tank.
        /// </summary>
        public static Mesh GetTankMesh() =>
            LoadCustomVehicleObj("Tank.obj", 9f, true) ?? GetOrBuildProcedural("proc:tank", () => BuildFallbackTank());

        public static Mesh GetTruckMesh() =>
            LoadCustomVehicleObj("Truck.obj", 8f, true) ?? GetOrBuildProcedural("proc:truck", () => BuildFallbackTruck());

        /// <summary>
        /// The enum's ToString gives the member name, so AircraftKind.F22 loads "F22.obj". The
        /// procedural fallback is cached per length to one decimal.
        /// </summary>
        public static Mesh GetAircraftMesh(AircraftKind kind, float targetLength) =>
            LoadAircraftObj(kind + ".obj", targetLength)
            ?? GetOrBuildProcedural("proc:" + kind + ":" + targetLength.ToString("F1", CultureInfo.InvariantCulture),
                   () => BuildFallbackAircraft(kind, targetLength));

        private static Mesh GetOrBuildProcedural(string key, Func<Mesh> build)
        {
            // A destroyed cached mesh compares equal to null, so it is rebuilt.
            if (_meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            Mesh mesh = build();
            if (mesh != null)
            {
                // ToMesh does not call Persist, so it happens here before caching.
                Persist(mesh);
                _meshCache[key] = mesh;
            }
            return mesh;
        }

        private static Mesh BuildFallbackHood()
        {
            // The builder's units only set proportions, because ToMesh rescales the result to the
            // target size.
            MeshBuilder mb = new MeshBuilder();
            // Dome.
            mb.AddEllipsoid(new Vector3(0f, 11f, 0f), new Vector3(19f, 11f, 15f), 24, 14);
            // Glowing face plate jutting out over the front.
            mb.AddTaperedBox(new Vector3(0f, 12.5f, -13f), new Vector3(15f, 3.4f, 7f), new Vector2(1f, 1f), new Vector2(0.7f, 0.5f));
            // Tapered base.
            mb.AddTaperedBox(new Vector3(0f, 2.2f, 0f), new Vector3(10f, 4.4f, 10f), Vector2.one, new Vector2(0.8f, 0.8f));
            // Scaled so its longest axis is 38 m and standing on its base, the same sizing as a
            // custom hood.
            return mb.ToMesh("proc_TripodHood", HoodTargetSize, true, false);
        }

        private static Mesh BuildFallbackTank()
        {
            MeshBuilder mb = new MeshBuilder();
            // The hull's front end is scaled to 85% width and 60% height, so it tapers toward +Z.
            mb.AddTaperedBox(new Vector3(0f, 1f, 0f), new Vector3(3.6f, 1.4f, 7.4f), Vector2.one, new Vector2(0.85f, 0.6f));
            // Tracks.
            mb.AddBox(new Vector3(-1.9f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 7.8f));
            mb.AddBox(new Vector3(1.9f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 7.8f));
            // Turret and barrel.
            mb.AddTaperedBox(new Vector3(0f, 2.15f, -0.3f), new Vector3(2.6f, 0.9f, 3.2f), Vector2.one, new Vector2(0.8f, 0.8f));
            // Axis 2 runs the barrel along Z. With length 4.6 centred at z = 3.4, it spans z = 1.1
            // to 5.7, forward of the turret.
            mb.AddCylinder(new Vector3(0f, 2.25f, 3.4f), 0.14f, 4.6f, 2, 8);
            return mb.ToMesh("proc_Tank", 9f, true, false);
        }

        private static Mesh BuildFallbackTruck()
        {
            MeshBuilder mb = new MeshBuilder();
            mb.AddBox(new Vector3(0f, 0.9f, 0f), new Vector3(2.6f, 0.6f, 7f));
            mb.AddTaperedBox(new Vector3(0f, 1.9f, 2.4f), new Vector3(2.5f, 1.6f, 2f), Vector2.one, new Vector2(0.95f, 0.8f));
            mb.AddBox(new Vector3(0f, 1.6f, -1.1f), new Vector3(2.5f, 1f, 4.2f));
            float[] wz = { 2.4f, -0.4f, -2.4f };
            for (int i = 0; i < wz.Length; i++)
            {
                // Axis 0 runs each wheel along X, as an axle would.
                mb.AddCylinder(new Vector3(-1.25f, 0.55f, wz[i]), 0.55f, 0.45f, 0, 12);
                mb.AddCylinder(new Vector3(1.25f, 0.55f, wz[i]), 0.55f, 0.45f, 0, 12);
            }
            mb.AddCylinder(new Vector3(0f, 2.5f, -1.2f), 0.07f, 1.4f, 2, 8); // cargo pole
            return mb.ToMesh("proc_Truck", 8f, true, false);
        }

        private static Mesh BuildFallbackAircraft(AircraftKind kind, float length)
        {
            MeshBuilder mb = new MeshBuilder();
            switch (kind)
            {
                // Procedural aircraft are built nose toward +Z and never pass through
                // OrientAircraftNoseToPositiveZ.
                case AircraftKind.F22:
                    mb.AddTaperedBox(Vector3.zero, new Vector3(1.6f, 1f, 18f), Vector2.one, new Vector2(0.12f, 0.4f));
                    mb.AddTaperedBox(new Vector3(0f, 0.65f, 4.5f), new Vector3(0.9f, 0.45f, 3f), Vector2.one, new Vector2(0.3f, 0.5f));
                    // The left and right wing outlines list their points in opposite orders.
                    // AddPrism works out each one's winding, so both get outward-facing sides.
                    mb.AddPrism(new[] { new Vector2(0.8f, 3f), new Vector2(8.5f, -3.5f), new Vector2(8.5f, -5f), new Vector2(0.8f, -6f) }, -0.06f, 0.06f);
                    mb.AddPrism(new[] { new Vector2(-0.8f, 3f), new Vector2(-0.8f, -6f), new Vector2(-8.5f, -5f), new Vector2(-8.5f, -3.5f) }, -0.06f, 0.06f);
                    mb.AddBox(new Vector3(-1f, 1.2f, -7.5f), new Vector3(0.1f, 2.2f, 2.6f));
                    mb.AddBox(new Vector3(1f, 1.2f, -7.5f), new Vector3(0.1f, 2.2f, 2.6f));
                    mb.AddBox(new Vector3(0f, 0f, -8f), new Vector3(6.8f, 0.1f, 2.2f));
                    break;
                case AircraftKind.A10:
                    mb.AddTaperedBox(Vector3.zero, new Vector3(1.8f, 1.6f, 16f), Vector2.one, new Vector2(0.25f, 0.5f));
                    mb.AddBox(new Vector3(0f, 0.2f, 0.5f), new Vector3(24f, 0.2f, 3.6f)); // high wings
                    mb.AddCylinder(new Vector3(-2.2f, 1.2f, -5.5f), 0.6f, 4f, 2, 10);   // twin engines
                    mb.AddCylinder(new Vector3(2.2f, 1.2f, -5.5f), 0.6f, 4f, 2, 10);
                    mb.AddBox(new Vector3(-2.8f, 1.8f, -7.2f), new Vector3(0.12f, 3f, 2.4f));
                    mb.AddBox(new Vector3(2.8f, 1.8f, -7.2f), new Vector3(0.12f, 3f, 2.4f));
                    mb.AddBox(new Vector3(0f, 1.5f, -7.2f), new Vector3(7.5f, 0.12f, 1.8f));
                    mb.AddCylinder(new Vector3(0f, -0.3f, 7.6f), 0.25f, 3f, 2, 8);        // GAU-8
                    break;
                case AircraftKind.B52:
                    mb.AddTaperedBox(Vector3.zero, new Vector3(2.8f, 3.2f, 48f), new Vector2(0.4f, 0.5f), new Vector2(0.55f, 0.6f));
                    mb.AddPrism(new[] { new Vector2(1.3f, 6f), new Vector2(28f, -8f), new Vector2(28f, -11f), new Vector2(1.3f, -4f) }, -0.25f, 0.25f);
                    mb.AddPrism(new[] { new Vector2(-1.3f, 6f), new Vector2(-1.3f, -4f), new Vector2(-28f, -11f), new Vector2(-28f, -8f) }, -0.25f, 0.25f);
                    float[] sweepZ = { 8f, 15f };
                    for (int s = 0; s < sweepZ.Length; s++)
                    {
                        // This places engines 1 m behind the wing's leading edge, which runs from
                        // (1.3, 6) to (28, −8) with a slope of about −0.524. At x = 8, z = 6 −
                        // 0.524 × 6.7 − 1 ≈ 1.49.
                        float z = 6f - 0.524f * (sweepZ[s] - 1.3f) - 1f;
                        for (int e = -1; e <= 1; e += 2)
                        {
                            // Each station gets a pair of pods 0.7 m either side of it, mirrored
                            // to both wings by e = ±1, giving eight pods in total.
                            mb.AddCylinder(new Vector3(e * (sweepZ[s] - 0.7f), -1.3f, z), 0.65f, 4.5f, 2, 10);
                            mb.AddCylinder(new Vector3(e * (sweepZ[s] + 0.7f), -1.3f, z), 0.65f, 4.5f, 2, 10);
                        }
                    }
                    mb.AddBox(new Vector3(0f, 5f, -21f), new Vector3(0.4f, 9f, 6f));
                    mb.AddBox(new Vector3(0f, 1.2f, -21.5f), new Vector3(16f, 0.3f, 4f));
                    break;
                case AircraftKind.AH60:
                case AircraftKind.UH60:
                    mb.AddEllipsoid(new Vector3(0f, 0f, 1.5f), new Vector3(1.3f, 1.35f, 4.4f), 16, 10);
                    mb.AddTaperedBox(new Vector3(0f, 0.45f, -5.5f), new Vector3(0.75f, 0.8f, 7.5f), new Vector2(0.45f, 0.55f), Vector2.one);
                    mb.AddBox(new Vector3(0f, 1.4f, -9.4f), new Vector3(0.14f, 2.4f, 1.4f));
                    mb.AddBox(new Vector3(0f, 0.5f, -8.6f), new Vector3(3.2f, 0.1f, 0.9f));
                    mb.AddCylinder(new Vector3(0f, 1.5f, 1.2f), 0.35f, 0.8f, 1, 8);
                    // Only the AH60 gets the stub wings; the UH60 shares the rest of the body.
                    if (kind == AircraftKind.AH60) mb.AddBox(new Vector3(0f, -0.3f, 0.8f), new Vector3(5.6f, 0.14f, 0.9f)); // stub wings
                    break;
                // Any kind not listed above, B2 included, gets the flying-wing shape.
                default:
                    // Flying wing fallback (B-2).
                    mb.AddPrism(new[]
                    {
                        new Vector2(0f, 9f), new Vector2(21f, -4f), new Vector2(15f, -6f), new Vector2(8f, -3.5f),
                        new Vector2(5f, -6.5f), new Vector2(0f, -4.5f), new Vector2(-5f, -6.5f), new Vector2(-8f, -3.5f),
                        new Vector2(-15f, -6f), new Vector2(-21f, -4f)
                    }, -0.45f, 0.45f);
                    mb.AddTaperedBox(new Vector3(0f, 0.55f, 1f), new Vector3(3.2f, 0.7f, 6f), Vector2.one, new Vector2(0.4f, 0.6f));
                    break;
            }
            // Aircraft are centred vertically rather than ground-pivoted, and their Z length is
            // set to the requested length.
            return mb.ToMesh("proc_" + kind, length, false, true);
        }

        /// <summary>
        /// Collects vertices, UVs and triangles from simple primitives, then rescales and converts
        /// them in ToMesh.
        /// </summary>
        private class MeshBuilder
        {
            private readonly List<Vector3> _v = new();
            private readonly List<Vector2> _uv = new();
            private readonly List<int> _t = new();

            /// <summary>Adds a triangle, flipping winding so it faces toward `outward`.</summary>
            private void AddTri(int a, int b, int c, Vector3 outward)
            {
                // Unity treats the side that cross(b − a, c − a) points to as the triangle's
                // front. Swapping b and c when that points away from `outward` makes every face
                // visible from outside.
                if (Vector3.Dot(Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]), outward) < 0f)
                {
                    int tmp = b; b = c; c = tmp;
                }
                _t.Add(a); _t.Add(b); _t.Add(c);
            }

            private void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 outward)
            {
                // Each quad gets its own four vertices, so RecalculateNormals gives flat,
                // hard-edged shading per face.
                int b = _v.Count;
                _v.Add(p0); _uv.Add(new Vector2(0f, 0f));
                _v.Add(p1); _uv.Add(new Vector2(1f, 0f));
                _v.Add(p2); _uv.Add(new Vector2(1f, 1f));
                _v.Add(p3); _uv.Add(new Vector2(0f, 1f));
                AddTri(b, b + 1, b + 2, outward);
                AddTri(b, b + 2, b + 3, outward);
            }

            public void AddBox(Vector3 center, Vector3 size)
            {
                AddTaperedBox(center, size, Vector2.one, Vector2.one);
            }

            /// <summary>Box whose front (+Z) and rear (-Z) faces are scaled in X/Y.</summary>
            public void AddTaperedBox(Vector3 center, Vector3 size, Vector2 rearScale, Vector2 frontScale)
            {
                Vector3 h = size * 0.5f;
                var v = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // Bits 1, 2 and 4 of the corner index choose the +X, +Y and +Z side. Corner 5
                    // (binary 101), for example, is at +X, −Y, +Z.
                    float sx = (i & 1) == 0 ? -1f : 1f;
                    float sy = (i & 2) == 0 ? -1f : 1f;
                    float sz = (i & 4) == 0 ? -1f : 1f;
                    // The rear and front faces scale X and Y separately, which is how AddBox (both
                    // scales one) and the tapered hulls share this code.
                    Vector2 sc = sz < 0f ? rearScale : frontScale;
                    v[i] = center + new Vector3(sx * h.x * sc.x, sy * h.y * sc.y, sz * h.z);
                }
                // Corner index bits: 1 = +x, 2 = +y, 4 = +z.
                int[,] faces =
                {
                    { 0, 2, 3, 1 }, // rear (-z)
                    { 4, 5, 7, 6 }, // front (+z)
                    { 0, 4, 6, 2 }, // left (-x)
                    { 1, 3, 7, 5 }, // right (+x)
                    { 0, 1, 5, 4 }, // bottom (-y)
                    { 2, 6, 7, 3 }  // top (+y)
                };
                for (int f = 0; f < 6; f++)
                {
                    Vector3 a = v[faces[f, 0]], b = v[faces[f, 1]], c = v[faces[f, 2]], d = v[faces[f, 3]];
                    // The vector from the box centre to a face's centre points outward even on a
                    // tapered box.
                    Vector3 n = (a + b + c + d) * 0.25f - center;
                    AddQuad(a, b, c, d, n);
                }
            }

            public void AddCylinder(Vector3 center, float radius, float length, int axis, int segments)
            {
                // Axis 0, 1 and 2 run the cylinder along X, Y and Z.
                Vector3 a = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
                Vector3 b = axis == 1 ? Vector3.right : Vector3.up;
                Vector3 c = Vector3.Cross(a, b).normalized;
                // b is made exactly perpendicular to a, so b and c span the circular
                // cross-section.
                b = Vector3.Cross(c, a).normalized;
                // e and f are the two end centres, half the length either side of center.
                Vector3 e = center - a * (length * 0.5f);
                Vector3 f = center + a * (length * 0.5f);
                for (int i = 0; i < segments; i++)
                {
                    float t0 = 2f * Mathf.PI * i / segments;
                    float t1 = 2f * Mathf.PI * (i + 1) / segments;
                    Vector3 d0 = b * Mathf.Cos(t0) + c * Mathf.Sin(t0);
                    Vector3 d1 = b * Mathf.Cos(t1) + c * Mathf.Sin(t1);
                    AddQuad(e + d0 * radius, e + d1 * radius, f + d1 * radius, f + d0 * radius, (d0 + d1) * 0.5f);
                    // End caps.
                    int b0 = _v.Count;
                    _v.Add(e); _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(e + d0 * radius); _uv.Add(new Vector2(0f, 0f));
                    _v.Add(e + d1 * radius); _uv.Add(new Vector2(1f, 0f));
                    AddTri(b0, b0 + 1, b0 + 2, -a);
                    int b1 = _v.Count;
                    _v.Add(f); _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(f + d0 * radius); _uv.Add(new Vector2(0f, 0f));
                    _v.Add(f + d1 * radius); _uv.Add(new Vector2(1f, 0f));
                    AddTri(b1, b1 + 1, b1 + 2, a);
                }
            }

            public void AddEllipsoid(Vector3 center, Vector3 radii, int slices, int stacks)
            {
                // Builds a grid of (stacks + 1) × (slices + 1) vertices. For 24 slices and 14
                // stacks that is 375 vertices and 672 triangles.
                int start = _v.Count;
                for (int i = 0; i <= stacks; i++)
                {
                    float v = (float)i / stacks;
                    float phi = Mathf.PI * v; // 0 at top, PI at bottom
                    for (int j = 0; j <= slices; j++)
                    {
                        float u = (float)j / slices;
                        float theta = 2f * Mathf.PI * u;
                        // phi runs from the top pole to the bottom one and theta goes around the Y
                        // axis.
                        Vector3 dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        _v.Add(center + new Vector3(dir.x * radii.x, dir.y * radii.y, dir.z * radii.z));
                        _uv.Add(new Vector2(u, v));
                    }
                }
                // Each row repeats its first vertex at the end, giving the seam its own u = 1 copy
                // so the texture wraps without stretching back across.
                int row = slices + 1;
                for (int i = 0; i < stacks; i++)
                {
                    for (int j = 0; j < slices; j++)
                    {
                        int a = start + i * row + j;
                        int b = a + 1;
                        int c = a + row;
                        int d = c + 1;
                        // The direction from the centre to the first corner serves as the outward
                        // hint for each triangle.
                        AddTri(a, c, b, _v[a] - center);
                        AddTri(b, c, d, _v[b] - center);
                    }
                }
            }

            /// <summary>Extrudes a convex outline (x,z) from yBottom to yTop with caps.</summary>
            public void AddPrism(Vector2[] outline, float yBottom, float yTop)
            {
                int n = outline.Length;
                // The centroid is the average of the outline points. Fanning the caps from it is
                // correct only for convex outlines.
                Vector2 centroid = Vector2.zero;
                for (int i = 0; i < n; i++) centroid += outline[i];
                centroid /= n;
                // Winding sign of the outline so side normals face outward.
                float area = 0f;
                // The shoelace sum is positive for a counter-clockwise outline in (x, z) and
                // negative for a clockwise one.
                for (int i = 0; i < n; i++)
                {
                    Vector2 a = outline[i], b = outline[(i + 1) % n];
                    area += a.x * b.y - b.x * a.y;
                }
                float dir = area >= 0f ? 1f : -1f;
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = outline[i];
                    Vector2 q = outline[(i + 1) % n];
                    Vector3 b0 = new Vector3(p.x, yBottom, p.y);
                    Vector3 b1 = new Vector3(q.x, yBottom, q.y);
                    Vector3 t0 = new Vector3(p.x, yTop, p.y);
                    Vector3 t1 = new Vector3(q.x, yTop, q.y);
                    Vector2 e = q - p;
                    // (e.y, 0, −e.x) is outward for a counter-clockwise outline: for the edge
                    // (0,0)→(1,0) of a unit square it is (0, 0, −1), away from the interior at
                    // positive z. dir flips it for clockwise outlines.
                    Vector3 n2 = new Vector3(e.y, 0f, -e.x) * dir;
                    AddQuad(b0, b1, t1, t0, n2);
                    // Top and bottom fan triangles.
                    int k = _v.Count;
                    // The top and bottom caps are fanned from the centroid, one triangle per edge,
                    // facing up and down.
                    _v.Add(new Vector3(centroid.x, yTop, centroid.y)); _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(t0); _uv.Add(new Vector2(0f, 0f));
                    _v.Add(t1); _uv.Add(new Vector2(1f, 0f));
                    AddTri(k, k + 1, k + 2, Vector3.up);
                    int m = _v.Count;
                    _v.Add(new Vector3(centroid.x, yBottom, centroid.y)); _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(b0); _uv.Add(new Vector2(0f, 0f));
                    _v.Add(b1); _uv.Add(new Vector2(1f, 0f));
                    AddTri(m, m + 1, m + 2, Vector3.down);
                }
            }

            public Mesh ToMesh(string name, float target, bool groundPivot, bool scaleByZLength)
            {
                // The vertices are copied before scaling, so the builder's own lists stay
                // unchanged.
                List<Vector3> verts = new(_v);
                NormalizeVertices(verts, target, groundPivot, scaleByZLength);
                Mesh mesh = new Mesh();
                mesh.name = name;
                mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = verts.ToArray();
                mesh.uv = _uv.ToArray();
                mesh.triangles = _t.ToArray();
                // The builder stores no normals, so they are computed from the flat-shaded quads.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        // ------------------------------------------------------------------
        // Materials
        // ------------------------------------------------------------------

        private static readonly string[] ShaderChain =
        {
            "Sprites/Default", "Unlit/Texture", "Unlit/Color", "Hidden/InternalErrorShader"
        };

        /// <summary>
        /// The first shader found is kept for the process lifetime.
        /// </summary>
        private static Shader _cachedShader;

        public static Shader GetSafeShader()
        {
            if (_cachedShader != null) return _cachedShader;
            // Shaders are tried in order, each checked with Shader.Find, and the first one
            // available is used.
            for (int i = 0; i < ShaderChain.Length; i++)
            {
                Shader s = Shader.Find(ShaderChain[i]);
                if (s != null) { _cachedShader = s; return s; }
            }
            // A failed search is not cached, so every later call searches and warns again.
            MelonLogger.Warning("[AssetLoader] No safe shader found; materials may render pink.");
            return null;
        }

        public static Material CreateSafeMaterial(Texture2D texture, Color tint, string name = "TripodMat")
        {
            Shader s = GetSafeShader();
            // Without any shader no material is made, and callers get null.
            if (s == null) return null;
            Material m = new Material(s);
            m.name = name;
            tint.a = 1f; // never inherit transparency from an importer colour
            m.color = tint;
            if (texture != null) m.mainTexture = texture;
            // Back-face culling, matching the model's own winding.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)CullMode.Back);
            return m;
        }

        /// <summary>Convenience: material from a custom or procedural texture by base name.</summary>
        public static Material CreateTexturedMaterial(string textureBaseName, Color tint) =>
            CreateSafeMaterial(GetTextureOrFallback(textureBaseName), tint, textureBaseName + "_Mat");

        // ------------------------------------------------------------------
        // Procedural texture fallbacks (no custom texture files needed)
        // ------------------------------------------------------------------

        /// <summary>
        /// Custom texture by base name if present, otherwise a generated
        /// procedural texture matching the model name:
        ///   tripodhood    dark gunmetal dome
        ///   tank/truck    olive camo
        ///   everything else grey metal
        /// </summary>
        public static Texture2D GetTextureOrFallback(string baseFileName)
        {
            // A custom image at the top level of the asset folder wins.
            Texture2D custom = LoadCustomVehicleTexture(baseFileName);
            if (custom != null) return custom;
            string cacheKey = "proctex:" + baseFileName.ToLowerInvariant();
            if (_textureCache.TryGetValue(cacheKey, out Texture2D cached) && cached != null) return cached;
            Texture2D tex;
            // The lowercase name picks a colour scheme, and any other name gets grey metal.
            switch (baseFileName.ToLowerInvariant())
            {
                case "tripodhood":
                    tex = MakeNoiseTexture(128, new Color(0.17f, 0.18f, 0.20f), new Color(0.32f, 0.20f, 0.14f), seed: 7, contrast: 0.55f);
                    break;
                case "tank":
                case "truck":
                    tex = MakeNoiseTexture(128, new Color(0.24f, 0.28f, 0.18f), new Color(0.38f, 0.36f, 0.22f), seed: 11, contrast: 0.45f);
                    break;
                default:
                    tex = MakeNoiseTexture(128, new Color(0.38f, 0.40f, 0.43f), new Color(0.26f, 0.28f, 0.31f), seed: 5, contrast: 0.30f);
                    break;
            }
            tex.name = "proc_" + baseFileName;
            Persist(tex);
            _textureCache[cacheKey] = tex;
            return tex;
        }

        private static Texture2D MakeNoiseTexture(int size, Color a, Color b, int seed, float contrast)
        {
            // A 128-pixel square with mipmaps, generated once per scheme and cached under
            // "proctex:".
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            Color32[] c32 = new Color32[size * size];
            var rnd = new System.Random(seed);
            // Low-frequency value noise field.
            float[,] field = new float[9, 9];
            // An 8×8 grid of random values. Copying its first row and column into index 8 makes
            // the texture tile without seams.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    field[x, y] = (float)rnd.NextDouble();
            for (int i = 0; i <= 8; i++) { field[8, i] = field[0, i]; field[i, 8] = field[i, 0]; } // tile seamlessly
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel coordinates map onto the 8-cell grid, so ix stays within 0..7 and ix +
                    // 1 within 0..8.
                    float fx = x / (float)size * 8f;
                    float fy = y / (float)size * 8f;
                    int ix = (int)fx, iy = (int)fy;
                    float tx = Smooth(fx - ix);
                    float ty = Smooth(fy - iy);
                    float n = Mathf.Lerp(Mathf.Lerp(field[ix, iy], field[ix + 1, iy], tx),
                                         Mathf.Lerp(field[ix, iy + 1], field[ix + 1, iy + 1], tx), ty);
                    float pixel = (float)rnd.NextDouble() * 0.12f;
                    // contrast widens the noise around 0.5 and each pixel adds jitter in ±0.06.
                    // With contrast 0.3 and n = 1, k is 0.8 ± 0.06.
                    float k = Mathf.Clamp01(0.5f + (n - 0.5f) * contrast * 2f + pixel - 0.06f);
                    Color col = Color.Lerp(a, b, k);
                    // Colours are truncated to bytes with full opacity.
                    c32[y * size + x] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f), (byte)(col.b * 255f), 255);
                }
            }
            tex.SetPixels32(c32);
            // Uploads the pixels and builds the mip chain.
            tex.Apply(updateMipmaps: true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Smoothstep: 0 and 1 stay fixed, 0.5 stays 0.5, and 0.25 gives 0.15625, easing both ends.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);
    }
}
