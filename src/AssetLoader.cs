/*
 * Finds optional asset files under the mod's user-data folder through a cached, case-insensitive
 * directory index, parses Wavefront OBJ models into Unity meshes, reads material files and PNG/JPG
 * textures, and decodes WAV sounds; anything absent is replaced by meshes built from primitives,
 * value-noise textures or synthesized clips. Every loader checks a string-keyed cache first, so
 * repeated calls return the same persisted object until ClearCache destroys it. Between
 * BeginWarmup and EndWarmup, OBJ parses and PNG decodes may run on pool threads: ParseObjFile
 * claims a finished parse job by path, and PumpWarmup uploads decoded pixels on the main thread.
 * Materials are built per mesh instance ID from the source info recorded at load time, so only
 * meshes from these OBJ loaders get their material file read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tripod_invasion
{
    /// <summary>
    /// Loads custom assets (OBJ meshes, PNG/JPG textures, WAV sounds) dropped into UserData/TripodInvasion,
    /// and generates simple procedural replacements when a file is missing so content can be added one
    /// file at a time without the mod breaking.
    /// </summary>
    public static class AssetLoader
    {
        /// <summary>
        /// Combined with MelonEnvironment.UserDataDirectory in FolderPath. It is the root of every
        /// search here, and the README is written into it, so renaming it moves where users must
        /// drop their files.
        /// </summary>
        public const string FolderName = "TripodInvasion";
        /// <summary>
        /// Read when an OBJ is parsed: positions and normals are mirrored on X, triangle winding is
        /// reversed in ParseFace, and HoodFramePoint mirrors its input the same way. Meshes already
        /// cached keep the setting they were parsed with, and background parses capture the value
        /// at the moment they are queued.
        /// </summary>
        public static bool FlipHandedness = true;
        /// <summary>When true, loaded WAV sounds are normalised to a common peak level.</summary>
        public static bool NormalizeLoadedAudio = false;
        /// <summary>
        /// The order is the search priority: FindFile tries each extension in turn and stops at the
        /// first hit, so with both F22.png and F22.jpg in the folder the PNG is the one loaded.
        /// </summary>
        private static readonly string[] TextureExtensions = { ".png", ".jpg", ".jpeg" };

        /// <summary>
        /// Keys carry a prefix per loader ("obj:", "objx:", "air:", "proc:") plus the name and
        /// size, so one file loaded at two sizes yields two separate meshes. Entries live until
        /// ClearCache destroys and removes them.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _meshCache = new();
        /// <summary>
        /// Holds "tex:" entries by base name, "texpath:" entries by full lower-cased path and
        /// "proctex:" entries for generated noise skins; the same Texture2D object can sit under
        /// both a tex: and a texpath: key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textureCache = new();
        private static readonly Dictionary<string, AudioClip> _clipCache = new();
        /// <summary>
        /// Remembers every "not found" description already logged, so a loader called every frame
        /// for a missing file prints its message once; ClearCache empties it so the messages
        /// reappear after a reload.
        /// </summary>
        private static readonly HashSet<string> _missingLogged = new();

        /// <summary>
        /// Used only to write the README and by LogStatus; the loaders accept any file name they
        /// are given.
        /// </summary>
        private static readonly string[] ExpectedMeshes =
        {
            "TripodHood.obj", "F22.obj", "A10.obj", "B2.obj", "AH60.obj", "UH60.obj", "B52.obj", "Tank.obj", "Truck.obj"
        };
        /// <summary>
        /// Base names without extension; the README shows them with ".png", but any extension in
        /// TextureExtensions is accepted by the texture loaders.
        /// </summary>
        private static readonly string[] ExpectedTextures =
        {
            "TripodHood", "F22", "A10", "B2", "AH60", "UH60", "B52", "Tank", "Truck"
        };
        /// <summary>
        /// Informational like the other lists: LoadWavFile and GetClip take any name, and a name
        /// with no synthesizer case falls back to the hiss sound.
        /// </summary>
        private static readonly string[] ExpectedAudio =
        {
            "horn.wav", "heatray.wav", "footstep.wav", "creak.wav", "hiss.wav", "thunder.wav",
            "f22flyover.wav", "a10flyover.wav", "a10brrrt.wav", "b2flyover.wav", "rotor.wav",
            "minigun.wav", "b52flyover.wav", "siren.wav", "nuke.wav"
        };

        public static string FolderPath
        {
            // Recomputed on each access; the resulting path is also what keys the directory index
            // for the main folder.
            get { return Path.Combine(MelonEnvironment.UserDataDirectory, FolderName); }
        }

        /// <summary>Creates the asset folder and a readme listing every file name the mod looks for.</summary>
        public static void EnsureFolderExists()
        {
            // Any IO failure, such as a denied permission, is logged and swallowed so the mod
            // keeps running on procedural fallbacks.
            try
            {
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                    MelonLogger.Msg("[AssetLoader] Created asset folder: " + FolderPath);
                }
                string readme = Path.Combine(FolderPath, "README.txt");
                // The README is written only when absent, so user edits survive, and deleting it
                // makes the next call write a fresh copy.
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
            // Built from the Expected arrays, so the README always lists the same names that
            // LogStatus reports.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TRIPOD INVASION - custom asset folder");
            sb.AppendLine("=====================================");
            sb.AppendLine("Every file below is OPTIONAL. If a file is missing the mod builds a procedural");
            sb.AppendLine("replacement, so you can add assets one at a time.");
            sb.AppendLine();
            sb.AppendLine("MODELS (.obj, Wavefront):");
            foreach (string m in ExpectedMeshes) sb.AppendLine("  " + m);
            sb.AppendLine();
            sb.AppendLine("TEXTURES (.png / .jpg / .jpeg, same base name as the model):");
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

        /// <summary>Logs which assets were found. Handy for checking the models are being seen.</summary>
        public static void LogStatus()
        {
            MelonLogger.Msg("[AssetLoader] ---- asset status (" + FolderPath + ") ----");
            foreach (string m in ExpectedMeshes) LogOne("mesh   ", m);
            // For textures the first extension that exists is reported; FindFile runs twice here,
            // both answered by the cached index. When none exist, the name with ".png" is passed
            // on and LogOne reports it as a fallback.
            foreach (string t in ExpectedTextures) LogOne("texture", FindFile(t, TextureExtensions) != null ? Path.GetFileName(FindFile(t, TextureExtensions)) : t + ".png");
            foreach (string a in ExpectedAudio) LogOne("audio  ", a);
        }

        private static void LogOne(string kind, string fileName)
        {
            // Looks only at the top level of the asset folder, so a sound kept in a subfolder is
            // listed as a fallback here even though LoadWavFile, which also searches the whole
            // tree, would load it.
            bool found = FindFileExact(fileName) != null;
            MelonLogger.Msg("[AssetLoader]   " + kind + "  " + fileName.PadRight(18) + (found ? "FOUND" : "procedural fallback"));
        }

        public static void ClearCache()
        {
            // Destroys every cached mesh, texture and clip before emptying the dictionaries,
            // because Persist marked them so Unity does not unload them on its own. Anything still
            // holding one of these objects sees a destroyed object afterwards, and the next
            // request reloads from disk or rebuilds. The material sets built for cached meshes are
            // destroyed and dropped with them.
            foreach (KeyValuePair<int, Material[]> kv in _meshMaterials)
            {
                if (kv.Value == null) continue;
                foreach (Material m in kv.Value) if (m != null) UnityEngine.Object.Destroy(m);
            }
            _meshMaterials.Clear();
            _meshMaterialInfo.Clear();
            foreach (KeyValuePair<string, Mesh> kv in _meshCache)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            foreach (KeyValuePair<string, Texture2D> kv in _textureCache)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            foreach (KeyValuePair<string, AudioClip> kv in _clipCache)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            _meshCache.Clear();
            _textureCache.Clear();
            _clipCache.Clear();
            _missingLogged.Clear();
        }

        /// <summary>
        /// A cached listing of files under a folder. The tree is enumerated once per folder (refreshed a
        /// few seconds apart so files dropped in mid-session are still found) and lookups are dictionary hits.
        /// </summary>
        private sealed class DirIndex
        {
            public string[] Files;                        // every file under the folder (empty if absent)
            public Dictionary<string, string> First;      // file name -> path (first match wins)
            /// <summary>
            /// Environment.TickCount64 at the moment the listing was taken; compared with
            /// DirIndexRefreshMs to decide whether a miss may trigger a rescan.
            /// </summary>
            public long Built;
        }
        /// <summary>
        /// Ten seconds. A lookup miss rescans a folder at most once per window: with an index built
        /// at t=0 and a file dropped in at t=3s, a miss at t=4s still uses the old listing and a
        /// miss at t=11s rescans and finds it.
        /// </summary>
        private const long DirIndexRefreshMs = 10000;
        /// <summary>
        /// Keys are "R|" or "T|" plus the root, so the recursive and top-level listings of the same
        /// folder are cached apart; the comparer ignores case, so differently cased spellings of
        /// one root share an entry.
        /// </summary>
        private static readonly Dictionary<string, DirIndex> _dirIndex = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Held for the whole check-and-rebuild in GetDirIndex, so concurrent callers never see a
        /// half-filled dictionary and one rebuild is not interleaved with another.
        /// </summary>
        private static readonly object _dirLock = new();

        /// <summary>
        /// Mode contract: 0 returns any existing index without rescanning, 1 rescans only when the
        /// index is at least DirIndexRefreshMs old, 2 always rescans. Every mode builds the index
        /// when none exists yet, and a missing folder yields an empty listing instead of an
        /// exception.
        /// </summary>
        private static DirIndex GetDirIndex(string root, bool recursive, int mode)
        {
            string key = (recursive ? "R|" : "T|") + root;
            lock (_dirLock)
            {
                DirIndex index;
                long now = Environment.TickCount64;
                if (_dirIndex.TryGetValue(key, out index))
                {
                    if (mode == 0) return index;                                  // lookup miss: no rescan
                    if (mode == 1 && now - index.Built < DirIndexRefreshMs) return index; // open: reuse for a while
                    // mode 2 (file missing): rescan once so files added since are found
                }
                // Directory.GetFiles can throw, for example when a subfolder cannot be read; every
                // caller of this method sits inside a try block that logs or swallows the failure.
                string[] files = Directory.Exists(root)
                    ? Directory.GetFiles(root, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    : new string[0];
                // Case-insensitive, and only the first path listed for a name is kept, so with two
                // files called "F22.png" in different subfolders the one Directory.GetFiles
                // returns first is the one every name lookup finds.
                Dictionary<string, string> first = new(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    string n = Path.GetFileName(files[i]);
                    if (!first.ContainsKey(n)) first[n] = files[i];
                }
                // A fresh DirIndex object replaces the old one instead of editing it, so a caller
                // still holding the old object keeps a consistent listing.
                index = new DirIndex { Files = files, First = first, Built = now };
                _dirIndex[key] = index;
                return index;
            }
        }

        /// <summary>Searches one folder tree (or just its top level) by exact file name, case-insensitively,
        /// going through the cached index.</summary>
        private static string IndexedFind(string root, string fileName, bool recursive)
        {
            // Cheapest path first: a cached hit that still exists is returned at once; a hit whose
            // file has since been deleted forces one rescan; a miss asks for a rescan only if the
            // listing is older than the refresh window. Repeated misses therefore cost at most one
            // directory walk per ten seconds.
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fileName)) return null;
            DirIndex index = GetDirIndex(root, recursive, 0);
            string hit;
            if (index.First.TryGetValue(fileName, out hit))
            {
                // The listing can be out of date, so the hit is confirmed on disk before it is
                // returned.
                if (File.Exists(hit)) return hit;
                index = GetDirIndex(root, recursive, 2); // it was deleted since: rescan once
            }
            else
            {
                index = GetDirIndex(root, recursive, 1); // may be a newly added file
            }
            // After a rescan the name may point to a different copy elsewhere in the tree, or to
            // nothing, in which case null is returned.
            return index.First.TryGetValue(fileName, out hit) ? hit : null;
        }

        /// <summary>Looks for an exact file name (e.g. "F22.obj") directly in the ROOT asset folder.</summary>
        private static string FindFileExact(string fileName)
        {
            // Searches only the top level of the asset folder, never its subfolders; failures are
            // logged as warnings and become null.
            try { return IndexedFind(FolderPath, fileName, false); }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] File lookup failed: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Tries base name plus each extension in the order given and returns the first file that
        /// exists, or null when none does.
        /// </summary>
        private static string FindFile(string baseName, string[] extensions)
        {
            foreach (string ext in extensions)
            {
                string p = FindFileExact(baseName + ext);
                if (p != null) return p;
            }
            return null;
        }

        private static void LogMissingOnce(string what)
        {
            // HashSet.Add returns false for a description already seen, which is what limits each
            // message to one print.
            if (_missingLogged.Add(what))
            {
                MelonLogger.Msg("[AssetLoader] " + what + " not found, using procedural fallback.");
            }
        }

        /// <summary>Keeps a generated asset alive across scene loads (cached meshes, textures and sounds
        /// are shared, never-destroyed assets).</summary>
        internal static void Persist(UnityEngine.Object o)
        {
            // HideAndDontSave keeps the object out of the hierarchy and out of saves, and stops
            // Resources.UnloadUnusedAssets from freeing it, so it survives scene changes and must
            // be destroyed explicitly, as ClearCache does.
            if (o != null) o.hideFlags = HideFlags.HideAndDontSave;
        }

        // ------------------------------------------------------------------
        // Public mesh API
        // ------------------------------------------------------------------

        public const float HoodTargetSize = 38f;

        /// <summary>The hood model's placement (scale + the model point that became the ground pivot),
        /// recorded so other parts can be loaded in the same frame.</summary>
        private static bool _hoodFrameSet;
        /// <summary>
        /// Recorded in model coordinates after the parse-time X mirror but before scaling: the
        /// centre of the X and Z bounds at the lowest Y of the hood model.
        /// </summary>
        private static Vector3 _hoodFrameOrigin;
        /// <summary>
        /// Left untouched when no hood model is found, so this initial value is what HoodFrameScale
        /// returns in that case.
        /// </summary>
        private static float _hoodFrameScale = 1.5372f;

        public static Mesh LoadCustomHoodObj()
        {
            // Loads with groundPivot set, which is the only combination that records the hood
            // frame in LoadCustomVehicleObj.
            return LoadCustomVehicleObj("TripodHood.obj", HoodTargetSize, true);
        }

        /// <summary>Loads an OBJ by exact file name from the main folder, normalised to a target size
        /// with its base sitting on the floor. Returns null if missing (caller should use a fallback).</summary>
        public static Mesh LoadCustomVehicleObj(string objFileName, float targetMaxDimension, bool groundPivot = false)
        {
            // The key combines the lower-cased name, the size to two decimals and the pivot flag,
            // so sizes closer than 0.005 share one mesh. Example: Tank.obj at 9 with ground pivot
            // gives "obj:tank.obj:9.00:True".
            string key = "obj:" + objFileName.ToLowerInvariant() + ":" + targetMaxDimension.ToString("F2", CultureInfo.InvariantCulture) + ":" + groundPivot.ToString();
            Mesh cached;
            // The != null test uses Unity's null semantics, so a cached mesh that was destroyed
            // elsewhere is treated as absent and reloaded.
            if (_meshCache.TryGetValue(key, out cached) && cached != null) return cached;

            // Vehicle models are looked for only at the top level of the asset folder.
            string path = FindFileExact(objFileName);
            if (path == null)
            {
                LogMissingOnce(objFileName);
                return null;
            }
            ParsedObj data = ParseObjFile(path);
            // A failed or empty parse is not cached, so the next call parses the file again.
            if (data == null) return null;

            // Record the hood's ground pivot + scale BEFORE normalisation (in the model's original
            // space) so parts loaded in the hood's frame can be placed relative to it exactly.
            bool isHood = string.Equals(objFileName, "TripodHood.obj", StringComparison.OrdinalIgnoreCase);
            // The frame is taken from the same bounds NormalizeVertices uses: scale is target over
            // the longest side, origin is the X/Z centre at minimum Y. Example, bounds after
            // mirroring X -20..0, Y 0..10, Z -12..12: longest side 24, scale 38/24 ≈ 1.583, origin
            // (-10, 0, 0).
            if (isHood && groundPivot)
            {
                Vector3 mn, mx;
                GetBounds(data.Vertices, out mn, out mx);
                Vector3 s = mx - mn;
                float longest = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                _hoodFrameScale = targetMaxDimension / Mathf.Max(0.00001f, longest);
                _hoodFrameOrigin = new Vector3((mn.x + mx.x) * 0.5f, mn.y, (mn.z + mx.z) * 0.5f);
                _hoodFrameSet = true;
            }

            // Mutates data.Vertices in place, which is why the hood frame has to be read from the
            // bounds before this call.
            NormalizeVertices(data.Vertices, targetMaxDimension, groundPivot, false);
            // The hood is built as a single sub-mesh.
            Mesh mesh = BuildMesh(data, Path.GetFileNameWithoutExtension(objFileName), !isHood);
            // BuildMesh catches its own exceptions and returns null; nothing is cached then.
            if (mesh == null) return null;
            // Must follow BuildMesh, which rewrites data.MatNames to one name per sub-mesh
            // actually created; GetMaterialsFor later pairs sub-mesh slot s with name s from this
            // record.
            RegisterMaterialInfo(mesh, path, data);
            _meshCache[key] = mesh;
            MelonLogger.Msg("[AssetLoader] Loaded " + objFileName + " (" + data.Vertices.Count + " verts, " + (data.Triangles.Count / 3) + " tris)");
            return mesh;
        }

        /// <summary>True once the hood model has been loaded and its ground-pivot frame is known; loads
        /// the hood first if needed.</summary>
        public static bool EnsureHoodFrame()
        {
            // A missing hood leaves the flag false; each call then repeats the lookup and logs the
            // missing file only once.
            if (!_hoodFrameSet) LoadCustomHoodObj();
            return _hoodFrameSet;
        }

        /// <summary>The scale applied to the hood model, shared by parts loaded in the hood's frame.</summary>
        public static float HoodFrameScale
        {
            // The first read can trigger a full hood load and parse.
            get { EnsureHoodFrame(); return _hoodFrameScale; }
        }

        /// <summary>Maps an original (unscaled, not yet mirrored) model point into the hood's ground-pivot
        /// frame. Returns a root-local position.</summary>
        public static Vector3 HoodFramePoint(Vector3 objPoint)
        {
            EnsureHoodFrame();
            // Example with the frame above and FlipHandedness on: model point (10, 5, 0) mirrors
            // to (-10, 5, 0), minus the origin (-10, 0, 0) gives (0, 5, 0), times 1.583 gives
            // roughly (0, 7.92, 0).
            return (new Vector3(FlipHandedness ? -objPoint.x : objPoint.x, objPoint.y, objPoint.z) - _hoodFrameOrigin) * _hoodFrameScale;
        }

        /// <summary>Loads an .obj in the SAME coordinate and scale frame as the hood model (ground-pivot
        /// centred, scaled by the hood's frame scale). Returns null if the file is missing or the hood frame
        /// is unknown (caller falls back to procedural).</summary>
        public static Mesh LoadObjInHoodSpace(string objFileName)
        {
            if (!EnsureHoodFrame()) return null;
            // Parts are shifted by the hood's origin and scaled by its factor but not re-centred,
            // so parts exported together with the hood keep their placement relative to it.
            return LoadObjTransformed(objFileName, _hoodFrameOrigin, _hoodFrameScale, "hood");
        }

        /// <summary>Loads an .obj scaled by a raw factor. Returns null if the file is missing.</summary>
        public static Mesh LoadObjScaled(string objFileName, float scale)
        {
            // With a zero origin the model keeps its own pivot and is only scaled, plus the X
            // mirror applied during parsing.
            return LoadObjTransformed(objFileName, Vector3.zero, scale, "scaled");
        }

        /// <summary>Core OBJ loader: parse, subtract <paramref name="origin"/>, scale by
        /// <paramref name="scale"/>, build, cache. Cache key includes the transform so distinct
        /// placements never collide.</summary>
        private static Mesh LoadObjTransformed(string objFileName, Vector3 origin, float scale, string tag)
        {
            // The key holds the tag, the lower-cased name and the scale to four decimals; under
            // the "hood" tag the origin always comes from the hood frame.
            string key = "objx:" + tag + ":" + objFileName.ToLowerInvariant() + ":" + scale.ToString("F4", CultureInfo.InvariantCulture);
            Mesh cached;
            if (_meshCache.TryGetValue(key, out cached) && cached != null) return cached;

            // Unlike the vehicle and aircraft loaders, this searches the whole folder tree, so
            // parts may be kept in subfolders.
            string path = FindFileAnywhere(objFileName);
            if (path == null) { LogMissingOnce(objFileName); return null; }
            ParsedObj data = ParseObjFile(path);
            if (data == null) return null;
            // Applied in place as (v - origin) * scale, with no rotation, re-centring or ground
            // pivot. Example: origin (1, 0, 0), scale 2, vertex (3, 1, 0) becomes (4, 2, 0).
            for (int i = 0; i < data.Vertices.Count; i++) data.Vertices[i] = (data.Vertices[i] - origin) * scale;
            Mesh mesh = BuildMesh(data, Path.GetFileNameWithoutExtension(objFileName));
            if (mesh == null) return null;
            RegisterMaterialInfo(mesh, path, data);
            _meshCache[key] = mesh;
            MelonLogger.Msg("[AssetLoader] Loaded " + objFileName + " (" + data.Vertices.Count + " verts)");
            return mesh;
        }

        /// <summary>True if a file with this exact name exists anywhere under the asset folder.</summary>
        public static bool HasFile(string fileName)
        {
            // Goes through the cached recursive index, so a file dropped in mid-session can stay
            // unseen until a miss is allowed to rescan, up to ten seconds later.
            return FindFileAnywhere(fileName) != null;
        }

        /// <summary>Public wrapper: find a file anywhere under the asset folder.</summary>
        public static string FindAnywhere(string fileName)
        {
            return FindFileAnywhere(fileName);
        }

        /// <summary>Loads an aircraft .obj sized so its length is <paramref name="targetLength"/> metres.</summary>
        public static Mesh LoadAircraftObj(string objFileName, float targetLength)
        {
            // Keyed by lower-cased name and target length to two decimals, separate from the
            // "obj:" keys, so the same file loaded as a vehicle and as an aircraft gives two
            // meshes.
            string key = "air:" + objFileName.ToLowerInvariant() + ":" + targetLength.ToString("F2", CultureInfo.InvariantCulture);
            Mesh cached;
            if (_meshCache.TryGetValue(key, out cached) && cached != null) return cached;

            string path = FindFileExact(objFileName);
            if (path == null)
            {
                LogMissingOnce(objFileName);
                return null;
            }
            ParsedObj data = ParseObjFile(path);
            if (data == null) return null;
            // Turn the model so its nose points along +Z. An "<ModelName>.orient" file containing the
            // yaw in degrees overrides the automatic detection.
            OrientAircraftNoseToPositiveZ(data.Vertices, objFileName);
            // scaleByZLength makes the Z extent, which the yaw step has just turned into the
            // fuselage axis, equal targetLength, and centres the model on its bounds in all three
            // axes. Example: Z extent 20 and target 19 give scale 0.95, so a 14-wide wingspan
            // becomes 13.3.
            NormalizeVertices(data.Vertices, targetLength, false, true);
            Mesh mesh = BuildMesh(data, Path.GetFileNameWithoutExtension(objFileName));
            if (mesh == null) return null;
            RegisterMaterialInfo(mesh, path, data);
            _meshCache[key] = mesh;
            MelonLogger.Msg("[AssetLoader] Loaded aircraft " + objFileName + " (" + data.Vertices.Count + " verts)");
            return mesh;
        }

        private static bool TryFloat(string s, out float value)
        {
            // Invariant culture means "1.5" parses the same whatever the machine's locale, and
            // "1,5" is rejected.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Vertices, UVs and Normals are parallel lists with one entry per distinct
        /// position/uv/normal corner. Triangles holds every face as one list and SubTris holds the
        /// same triangles split by material; ParseFace fills both together, so BuildMesh can use
        /// either.
        /// </summary>
        private sealed class ParsedObj
        {
            public List<Vector3> Vertices = new List<Vector3>();
            public List<Vector2> UVs = new List<Vector2>();
            public List<Vector3> Normals = new List<Vector3>();
            public List<int> Triangles = new List<int>();
            // One triangle list per material name, in order of first use.
            public List<string> MatNames = new List<string>();
            /// <summary>
            /// Indices match MatNames: SubTris[i] holds the triangles drawn with MatNames[i].
            /// </summary>
            public List<List<int>> SubTris = new List<List<int>>();
            /// <summary>
            /// Stays -1 until the first usemtl or the first face, which then opens an unnamed slot.
            /// </summary>
            public int CurrentSub = -1;
            public bool HasUVs;
            public bool HasNormals;
            public string MtlLib;

            /// <summary>
            /// Returning to a name already used reuses its slot, so a file switching a, b, a gets
            /// two slots with the second run of a appended to slot 0.
            /// </summary>
            public void UseMaterial(string name)
            {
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

        /// <summary>Remembers where a model came from so its materials can be read afterwards.</summary>
        private sealed class ObjMaterialInfo
        {
            public string ObjPath;
            public string MtlLib;
            public string BaseName;
            public List<string> MatNames;
        }

        /// <summary>
        /// Both dictionaries are keyed by mesh instance ID. The first is filled when a mesh is
        /// loaded from an OBJ; the second memoises the material arrays built by GetMaterialsFor.
        /// </summary>
        private static readonly Dictionary<int, ObjMaterialInfo> _meshMaterialInfo = new Dictionary<int, ObjMaterialInfo>();
        private static readonly Dictionary<int, Material[]> _meshMaterials = new Dictionary<int, Material[]>();

        private static ParsedObj ParseObjFile(string path)
        {
            // If the background warm-up already parsed this file, use its result.
            Task<RawObj> job = null;
            lock (_objJobs)
            {
                // The job is removed when claimed, so each background result is used once; a later
                // load of the same path parses directly.
                if (_objJobs.TryGetValue(path, out job)) _objJobs.Remove(path);
            }
            if (job != null)
            {
                RawObj raw = null;
                // Blocks the calling thread for up to 180 seconds on a parse that is still
                // running. A timeout, an exception from the task, or an error reported in the
                // result all fall through to the direct parse below; a timed-out task keeps
                // running but its result is never read.
                try { if (job.Wait(TimeSpan.FromSeconds(180))) raw = job.Result; } catch { raw = null; }
                if (raw != null && raw.Error == null) return FromRaw(raw, path);
                // else fall through to the direct parse below
            }
            try
            {
                List<Vector3> rawV = new List<Vector3>();
                List<Vector2> rawVt = new List<Vector2>();
                List<Vector3> rawVn = new List<Vector3>();
                ParsedObj result = new ParsedObj();
                // Keyed by the (position, uv, normal) index triple because a Unity mesh carries
                // one uv and one normal per vertex; corners equal in all three share a vertex,
                // others are split. Example: a cube with 8 positions and 6 face normals becomes 24
                // vertices.
                Dictionary<(int, int, int), int> remap = new Dictionary<(int, int, int), int>();
                char[] sep = new char[] { ' ', '\t' };

                // With FlipHandedness, positions and normals are mirrored on X; ParseFace re-winds the
                // triangles to match so faces keep pointing outward.
                float mirror = FlipHandedness ? -1f : 1f;
                // File.ReadLines streams the file line by line rather than reading it whole into
                // memory.
                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    // Lines shorter than two characters and "#" comment lines carry nothing usable
                    // here and are skipped.
                    if (line.Length < 2 || line[0] == '#') continue;
                    string[] tokens = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 0) continue;
                    // Keywords without a case, such as o, g, s, l and vp, are ignored, so object
                    // groups and smoothing groups have no effect on the mesh.
                    switch (tokens[0])
                    {
                        case "v":
                        {
                            float x, y, z;
                            // A v line needs three parsable numbers; otherwise nothing is added to
                            // rawV for it.
                            if (tokens.Length >= 4 && TryFloat(tokens[1], out x) && TryFloat(tokens[2], out y) && TryFloat(tokens[3], out z))
                                rawV.Add(new Vector3(x * mirror, y, z));
                            break;
                        }
                        case "vt":
                        {
                            float u, v;
                            // Only u and v are kept; an optional third texture coordinate is
                            // ignored.
                            if (tokens.Length >= 3 && TryFloat(tokens[1], out u) && TryFloat(tokens[2], out v))
                                rawVt.Add(new Vector2(u, v));
                            break;
                        }
                        case "vn":
                        {
                            float x, y, z;
                            if (tokens.Length >= 4 && TryFloat(tokens[1], out x) && TryFloat(tokens[2], out y) && TryFloat(tokens[3], out z))
                                rawVn.Add(new Vector3(x * mirror, y, z));
                            break;
                        }
                        case "f":
                            // Faces are resolved as they are read, so negative (relative) indices
                            // count back from the vertices seen before this line, as OBJ defines
                            // them.
                            ParseFace(tokens, rawV, rawVt, rawVn, result, remap);
                            break;
                        case "mtllib":
                            // Substring(7) skips "mtllib" and one separator and keeps the whole
                            // remainder, so a file name containing spaces survives intact.
                            if (line.Length > 7) result.MtlLib = line.Substring(7).Trim();
                            break;
                        case "usemtl":
                            // A bare "usemtl" with no name selects the unnamed slot, the same one
                            // faces written before any usemtl use.
                            result.UseMaterial(line.Length > 7 ? line.Substring(7).Trim() : "");
                            break;
                    }
                }
                // Checked on the output lists, so a file with vertices but no valid faces is
                // rejected as well.
                if (result.Vertices.Count == 0 || result.Triangles.Count == 0)
                {
                    MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) + " contained no usable geometry.");
                    return null;
                }
                // Based on whether the file has any vt lines at all; corners that referenced no uv
                // received (0, 0).
                result.HasUVs = rawVt.Count > 0;
                result.HasNormals = rawVn.Count > 0;
                // .flipv next to the model = its texture V axis is inverted for this one model, so flip it
                // here, per model, without touching the shared texture.
                string baseName = Path.GetFileNameWithoutExtension(path);
                // The .flipv marker is looked for only at the top level of the folder. It maps v
                // to 1 - v, so 0.2 becomes 0.8, on this model's UVs alone.
                if (FindFileExact(baseName + ".flipv") != null)
                {
                    for (int i = 0; i < result.UVs.Count; i++) result.UVs[i] = new Vector2(result.UVs[i].x, 1f - result.UVs[i].y);
                    MelonLogger.Msg("[AssetLoader] " + baseName + ": texture flipped vertically (.flipv file).");
                }
                // The material count is shown as at least 1 because faces without usemtl still
                // form one unnamed material.
                MelonLogger.Msg("[AssetLoader] " + Path.GetFileName(path) + ": " + (result.HasUVs ? "has" : "NO") + " texture coordinates, " + (Mathf.Max(1, result.MatNames.Count)) + " material(s)" + (result.MatNames.Count > 1 ? " [" + string.Join(", ", result.MatNames.ToArray()) + "]" : "") + (result.MtlLib != null ? ", material file " + result.MtlLib : ""));
                if (!result.HasUVs)
                {
                    MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) + " has no texture coordinates (UVs), so no texture can line up on it. Re-export it with UVs.");
                }
                return result;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] Failed to parse " + Path.GetFileName(path) + ": " + e);
                return null;
            }
        }

        /// <summary>Triangulates a face (fan) and remaps vertex references. When FlipHandedness mirrors the
        /// positions, the corner order of each triangle is reversed so the faces keep facing outward.</summary>
        private static void ParseFace(string[] tokens, List<Vector3> rawV, List<Vector2> rawVt, List<Vector3> rawVn, ParsedObj result, Dictionary<(int, int, int), int> remap)
        {
            int count = tokens.Length - 1;
            // tokens[0] is "f", so fewer than three corners cannot form a triangle and the face is
            // dropped.
            if (count < 3) return;
            int[] faceIndices = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Accepts v, v/vt, v//vn and v/vt/vn; an empty or missing field becomes -1,
                // meaning none.
                string[] parts = tokens[i + 1].Split('/');
                int vi = ResolveIndex(parts[0], rawV.Count);
                int ti = parts.Length > 1 && parts[1].Length > 0 ? ResolveIndex(parts[1], rawVt.Count) : -1;
                int ni = parts.Length > 2 && parts[2].Length > 0 ? ResolveIndex(parts[2], rawVn.Count) : -1;
                // A single corner with a bad position index drops the whole face, but vertices
                // already added for earlier corners of that face stay in the lists.
                if (vi < 0 || vi >= rawV.Count) return;
                // A bad uv or normal index only loses that attribute. ResolveIndex can also return
                // a negative number for an overly relative index, which the ti >= 0 and ni >= 0
                // tests treat as none.
                if (ti >= rawVt.Count) ti = -1;
                if (ni >= rawVn.Count) ni = -1;

                // Looked up in remap, which ParseObjFile creates once per file, so corners are
                // shared across faces of every material.
                var key = (vi, ti, ni);
                int mapped;
                if (!remap.TryGetValue(key, out mapped))
                {
                    mapped = result.Vertices.Count;
                    remap[key] = mapped;
                    result.Vertices.Add(rawV[vi]);
                    result.UVs.Add(ti >= 0 ? rawVt[ti] : Vector2.zero);
                    result.Normals.Add(ni >= 0 ? rawVn[ni] : Vector3.zero);
                }
                faceIndices[i] = mapped;
            }
            // A face written before any usemtl goes into an unnamed material slot.
            if (result.CurrentSub < 0) result.UseMaterial("");
            List<int> tris = result.SubTris[result.CurrentSub];
            // Fan triangulation around the first corner. A quad 0,1,2,3 becomes (0,1,2),(0,2,3)
            // without the mirror, and (0,2,1),(0,3,2) with it, the swapped order compensating for
            // the X flip of the positions.
            for (int i = 1; i < count - 1; i++)
            {
                int a = faceIndices[0];
                int b = FlipHandedness ? faceIndices[i + 1] : faceIndices[i];
                int c = FlipHandedness ? faceIndices[i] : faceIndices[i + 1];
                result.Triangles.Add(a);
                result.Triangles.Add(b);
                result.Triangles.Add(c);
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
        }

        private static int ResolveIndex(string token, int count)
        {
            int value;
            // Example with 10 vertices read so far: "3" gives 2, "-1" gives 9 (the latest vertex);
            // "0" and unparsable text give -1.
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return -1;
            if (value > 0) return value - 1;
            if (value < 0) return count + value;
            return -1;
        }

        /// <summary>
        /// Builds the mesh from the parsed data. When the model uses several materials and sub-meshes
        /// are allowed, the mesh gets one SUB-MESH per material that has faces; otherwise all faces go
        /// into one triangle list. Zero-length normals make the mesh recalculate its normals.
        /// </summary>
        private static Mesh BuildMesh(ParsedObj obj, string name, bool allowSubMeshes = true)
        {
            try
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                // 16-bit indices can address only 65536 vertices, so larger meshes switch to
                // 32-bit indices.
                mesh.indexFormat = obj.Vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = new Il2CppStructArray<Vector3>(obj.Vertices.ToArray());
                int usedSubs = 0;
                // Only slots that actually received triangles count; names opened by usemtl with
                // no faces after them are dropped.
                for (int s = 0; s < obj.SubTris.Count; s++) if (obj.SubTris[s].Count > 0) usedSubs++;
                // When sub-meshes are used, obj.Triangles is ignored and each non-empty SubTris
                // list becomes one sub-mesh.
                if (usedSubs > 1 && allowSubMeshes)
                {
                    List<string> matKept = new List<string>();
                    mesh.subMeshCount = usedSubs;
                    int mi = 0;
                    for (int s = 0; s < obj.SubTris.Count; s++)
                    {
                        if (obj.SubTris[s].Count == 0) continue;
                        // Sub-mesh numbers are compacted past empty slots and the names kept in
                        // step. Example: slots a (12 indices), b (0), c (6) give two sub-meshes
                        // and MatNames [a, c].
                        mesh.SetTriangles(new Il2CppStructArray<int>(obj.SubTris[s].ToArray()), mi++);
                        matKept.Add(obj.MatNames[s]);
                    }
                    obj.MatNames = matKept;
                }
                else
                {
                    mesh.triangles = new Il2CppStructArray<int>(obj.Triangles.ToArray());
                    // Single triangle list: keep only the last material that had faces.
                    string keep = null;
                    // Of the slots with faces, the last one's name survives. Example: a and c used
                    // gives MatNames [c]; if only the unnamed slot was used the list ends up
                    // empty.
                    for (int i = 0; i < obj.SubTris.Count; i++) if (obj.SubTris[i].Count > 0) keep = obj.MatNames[i];
                    obj.MatNames = new List<string>();
                    if (!string.IsNullOrEmpty(keep)) obj.MatNames.Add(keep);
                }
                // Without vt lines no UVs are assigned, so any texture cannot line up on the mesh.
                if (obj.HasUVs) mesh.uv = new Il2CppStructArray<Vector2>(obj.UVs.ToArray());
                bool useOwnNormals = obj.HasNormals;
                if (useOwnNormals)
                {
                    // A corner without a normal got a zero vector, so one vector shorter than 0.01
                    // makes the whole mesh recalculate its normals instead of mixing supplied and
                    // computed ones.
                    for (int i = 0; i < obj.Normals.Count; i++)
                    {
                        if (obj.Normals[i].sqrMagnitude < 0.0001f) { useOwnNormals = false; break; }
                    }
                }
                if (useOwnNormals) mesh.normals = new Il2CppStructArray<Vector3>(obj.Normals.ToArray());
                else mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Persisted so the shared mesh survives scene loads; it is destroyed only by
                // ClearCache.
                Persist(mesh);
                return mesh;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] Mesh build failed for " + name + ": " + e);
                return null;
            }
        }

        /// <summary>
        /// Scales uniformly so the chosen extent equals target and recentres X and Z; Y is centred,
        /// or lifted so the lowest point sits at 0 when groundPivot is set. Example: bounds X
        /// -1..3, Y 2..6, Z 0..8, target 4, ground pivot: longest 8, scale 0.5, centre (1, 4, 4),
        /// floor 2, so (3, 6, 8) becomes (1, 2, 2).
        /// </summary>
        private static void NormalizeVertices(List<Vector3> verts, float target, bool groundPivot, bool scaleByZLength)
        {
            Vector3 min, max;
            GetBounds(verts, out min, out max);
            Vector3 size = max - min;
            float longest = scaleByZLength ? size.z : Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // A flat or single-point model would divide by zero; treating its extent as 1 makes
            // the scale equal to target instead.
            if (longest < 0.00001f) longest = 1f;
            float scale = target / longest;
            Vector3 center = (min + max) * 0.5f;
            float floor = groundPivot ? min.y : center.y;
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                verts[i] = new Vector3((v.x - center.x) * scale, (v.y - floor) * scale, (v.z - center.z) * scale);
            }
        }

        private static void GetBounds(List<Vector3> verts, out Vector3 min, out Vector3 max)
        {
            // Starts inverted so the first vertex sets both bounds; an empty list leaves min at
            // MaxValue and max at MinValue.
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

        // ------------------------------------------------------------------
        // Aircraft orientation
        // ------------------------------------------------------------------

        /// <summary>Yaws an aircraft model so its nose points along +Z. A "&lt;ModelName&gt;.orient" file
        /// holding a yaw in degrees replaces the automatic detection.</summary>
        private static void OrientAircraftNoseToPositiveZ(List<Vector3> verts, string objFileName)
        {
            // The override file is looked for only at the top level, named after the model, for
            // example F22.orient for F22.obj.
            string orientPath = FindFileExact(Path.GetFileNameWithoutExtension(objFileName) + ".orient");
            if (orientPath != null)
            {
                try
                {
                    float yaw;
                    // The whole trimmed file must be one invariant-culture number; anything else,
                    // or a read error, falls through to automatic detection.
                    if (TryFloat(File.ReadAllText(orientPath).Trim(), out yaw))
                    {
                        // A manual yaw replaces both automatic steps, including the 180-degree end
                        // check.
                        RotateYaw(verts, yaw);
                        MelonLogger.Msg("[AssetLoader] " + objFileName + ": manual orientation override " + yaw + " deg");
                        return;
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("[AssetLoader] Bad .orient file: " + e.Message);
                }
            }
            Vector3 min, max;
            GetBounds(verts, out min, out max);
            Vector3 size = max - min;
            // Any model whose lower-cased name contains "b2" counts as a flying wing; this only
            // changes the tie-break in FuselageIsAlongX.
            bool flyingWing = objFileName.ToLowerInvariant().Contains("b2");
            // A 90-degree yaw about Y turns +X into -Z and +Z into +X, putting the fuselage on Z;
            // the bounds are then taken again for the end check.
            if (FuselageIsAlongX(verts, size, min, max, flyingWing))
            {
                RotateYaw(verts, 90f);
                GetBounds(verts, out min, out max);
                size = max - min;
            }
            // Compare the width of the two ends: if the +Z end is the wider one, turn the model round.
            float slab = Mathf.Max(size.z * 0.15f, 0.0001f);
            float frontWidth = SlabWidthX(verts, max.z - slab, max.z);
            float rearWidth = SlabWidthX(verts, min.z, min.z + slab);
            if (frontWidth > rearWidth) RotateYaw(verts, 180f);
        }

        /// <summary>How far the vertex distribution along one axis is from mirror-symmetric (0 = symmetric).</summary>
        private static float MirrorMismatch(List<Vector3> verts, bool useX, float lo, float hi)
        {
            // Counts vertices in 32 equal bins across the axis and sums the differences between
            // each bin and its mirror bin. Divided by the vertex count the result lies between 0
            // and 1: a perfectly mirrored spread gives 0, all vertices in one bin without partners
            // give 1.
            int[] bins = new int[32];
            float span = Mathf.Max(hi - lo, 0.0001f);
            for (int i = 0; i < verts.Count; i++)
            {
                float c = useX ? verts[i].x : verts[i].z;
                int bin = Mathf.Clamp((int)((c - lo) / span * 32f), 0, 31);
                bins[bin]++;
            }
            float mismatch = 0f;
            for (int i = 0; i < 16; i++) mismatch += Mathf.Abs(bins[i] - bins[31 - i]);
            return mismatch / Mathf.Max(1, verts.Count);
        }

        /// <summary>The wing span is mirror-symmetric, the fuselage axis is not; when the two are too close
        /// to call, the longer axis is taken as the fuselage (except for flying wings).</summary>
        private static bool FuselageIsAlongX(List<Vector3> verts, Vector3 size, Vector3 min, Vector3 max, bool isFlyingWing)
        {
            float xMismatch = MirrorMismatch(verts, true, min.x, max.x);
            float zMismatch = MirrorMismatch(verts, false, min.z, max.z);
            // When the two axes differ by less than 0.03, symmetry cannot decide and the longer of
            // X and Z is taken as the fuselage; a flying wing keeps the Z axis in that case.
            if (Mathf.Abs(xMismatch - zMismatch) < 0.03f) return !isFlyingWing && size.x > size.z;
            return xMismatch > zMismatch;
        }

        private static float SlabWidthX(List<Vector3> verts, float zMin, float zMax)
        {
            // Returns 0 when the slab holds no vertices or only one distinct X, so an empty end
            // never counts as the wider one.
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                if (v.z < zMin || v.z > zMax) continue;
                if (v.x < lo) lo = v.x;
                if (v.x > hi) hi = v.x;
            }
            return hi > lo ? hi - lo : 0f;
        }

        private static void RotateYaw(List<Vector3> verts, float degrees)
        {
            // Rotates about the model origin, not its centre; NormalizeVertices recentres
            // afterwards, so the offset does not matter.
            Quaternion q = Quaternion.Euler(0f, degrees, 0f);
            for (int i = 0; i < verts.Count; i++) verts[i] = q * verts[i];
        }

        // ------------------------------------------------------------------
        // Textures
        // ------------------------------------------------------------------

        public static Texture2D LoadCustomVehicleTexture(string baseFileName)
        {
            string key = "tex:" + baseFileName.ToLowerInvariant();
            Texture2D cached;
            if (_textureCache.TryGetValue(key, out cached) && cached != null) return cached;

            // Searched at the top level only, with PNG tried before JPG before JPEG.
            string path = FindFile(baseFileName, TextureExtensions);
            if (path == null)
            {
                LogMissingOnce(baseFileName + ".png/.jpg");
                return null;
            }
            Texture2D tex = LoadTextureFile(path);
            // A failed load is not cached, so later calls search and try again.
            if (tex != null) _textureCache[key] = tex;
            return tex;
        }

        /// <summary>Loads any PNG/JPG by exact file name anywhere under the asset folder (used for
        /// textures referenced from material files, whatever they are called).</summary>
        public static Texture2D LoadTextureAnywhere(string fileName)
        {
            // No cache entry of its own; LoadTextureFile caches by full path, so repeat calls for
            // the same file still get one texture.
            string path = FindFileAnywhere(fileName);
            if (path == null) { LogMissingOnce(fileName); return null; }
            return LoadTextureFile(path);
        }

        private static Texture2D LoadTextureFile(string path)
        {
            // Keyed by full lower-cased path, so two files with the same name in different
            // subfolders stay distinct.
            string key = "texpath:" + path.ToLowerInvariant();
            Texture2D cached;
            if (_textureCache.TryGetValue(key, out cached) && cached != null) return cached;

            string baseFileName = Path.GetFileNameWithoutExtension(path);
            // During warm-up, PNG textures are created immediately (so materials can be built at once)
            // and their pixels arrive a moment later from a background decode.
            Texture2D pending = BeginBackgroundTexture(path, key, baseFileName);
            // During warm-up this returns a correctly sized texture whose pixels arrive later
            // through PumpWarmup; it is already cached, so later requests get the same object.
            if (pending != null) return pending;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image, and
                // the mip chain flag lets it build mip levels.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // A failed decode destroys the texture and returns null without caching, so the
                // file is tried again next time.
                if (!ImageConversion.LoadImage(tex, data))
                {
                    MelonLogger.Warning("[AssetLoader] Could not decode " + Path.GetFileName(path));
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                // The shrink may return a different texture, so the settings below are applied to
                // whichever one is returned.
                if (Main.QuestMode) tex = ShrinkForQuest(tex, path);

                tex.name = baseFileName;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                Persist(tex);
                _textureCache[key] = tex;
                MelonLogger.Msg("[AssetLoader] Loaded texture " + Path.GetFileName(path) + " (" + tex.width + "x" + tex.height + ")");
                return tex;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] Texture load failed for " + baseFileName + ": " + e);
                return null;
            }
        }

        /// <summary>
        /// Quest (Android) textures are capped: 1024px for files whose path mentions the tripod, 512px for
        /// everything else. Larger textures are scaled down to the cap; smaller ones are kept but their
        /// CPU-side pixels are released.
        /// </summary>
        private static Texture2D ShrinkForQuest(Texture2D tex, string path)
        {
            try
            {
                // Tested on the whole lower-cased path, so any file inside a folder whose name
                // contains "tripod" gets the larger cap too.
                int cap = path.ToLowerInvariant().Contains("tripod") ? 1024 : 512;
                int w = tex.width;
                int h = tex.height;
                if (w <= cap && h <= cap)
                {
                    // Apply(true, true) uploads with mips and marks the texture non-readable,
                    // releasing its CPU copy; pixel reads on it fail afterwards.
                    tex.Apply(true, true);
                    return tex;
                }
                // Example: 2048x1024 with a 512 cap gives scale 0.25 and 512x256; each side is
                // kept at least 4 pixels.
                float scale = (float)cap / Math.Max(w, h);
                int nw = Math.Max(4, (int)(w * scale));
                int nh = Math.Max(4, (int)(h * scale));
                RenderTexture rt = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                // ReadPixels reads from the active render target, so rt is made active after the
                // blit and the previous target is restored once the copy is done.
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D smaller = new Texture2D(nw, nh, TextureFormat.RGBA32, true);
                smaller.ReadPixels(new Rect(0, 0, nw, nh), 0, 0);
                smaller.Apply(true, true);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // The full-size original is destroyed here; the caller receives only the smaller
                // copy.
                UnityEngine.Object.Destroy(tex);
                return smaller;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[AssetLoader] Quest texture shrink failed, using full size: " + e.Message);
                return tex;
            }
        }

        // Set while the background warm-up is running (see BeginWarmup below).
        public static bool WarmingUp { get { return _warmup; } }
        /// <summary>
        /// Set only by BeginWarmup and EndWarmup; background tasks never read it, because
        /// everything they need is captured when they are queued.
        /// </summary>
        private static bool _warmup;
        // Limits how many background texture decodes run at once.
        private static SemaphoreSlim _decodeGate;

        // ------------------------------------------------------------------
        // Parsing off the main thread (warm-up + prefetch)
        // ------------------------------------------------------------------

        // Background OBJ parses by file path; ParseObjFile picks up a finished job instead of parsing again.
        private static readonly Dictionary<string, Task<RawObj>> _objJobs = new Dictionary<string, Task<RawObj>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Has no lock: entries are added where the placeholder Texture2D is created and removed in
        /// PumpWarmup, and both are Unity object work done on the main thread.
        /// </summary>
        private static readonly List<PendingTex> _pendingTex = new List<PendingTex>();

        public static void BeginWarmup()
        {
            _warmup = true;
            // One core is left for the game, capped at six workers. Example: 8 processors give 6,
            // 2 give 1, and a single processor still gives 1.
            int n = Math.Max(1, Math.Min(6, Environment.ProcessorCount - 1));
            // The gates are created only once; a later BeginWarmup keeps the existing ones and
            // their limits.
            if (_decodeGate == null) _decodeGate = new SemaphoreSlim(n, n);
            if (_parseGate == null) _parseGate = new SemaphoreSlim(n, n);
        }

        private static SemaphoreSlim _parseGate;

        /// <summary>Starts a background parse of <paramref name="path"/> unless a parse is already queued.</summary>
        public static void PrefetchObjPath(string path)
        {
            // Outside warm-up nothing is queued, and a null path from a failed lookup is ignored.
            if (string.IsNullOrEmpty(path) || !_warmup) return;
            // Only checks for an existing job; the insert after Task.Run repeats the check under
            // the lock, so at most one task is stored per path.
            lock (_objJobs) { if (_objJobs.ContainsKey(path)) return; }
            // The flip-V marker and handedness are read here on the calling thread, so the
            // background parse touches neither the directory index nor the static flag.
            bool flipV = FindFileExact(Path.GetFileNameWithoutExtension(path) + ".flipv") != null;
            bool flip = FlipHandedness;
            SemaphoreSlim gate = _parseGate;
            // Each task waits on the shared gate, so at most the gate's count of parses run at
            // once; the gate is released in finally even when the parse throws.
            var task = Task.Run(async () => { await gate.WaitAsync().ConfigureAwait(false); try { return FastObj.Parse(path, flip, flipV); } finally { gate.Release(); } });
            lock (_objJobs) { if (!_objJobs.ContainsKey(path)) _objJobs[path] = task; }
        }

        /// <summary>Kicks a background parse for <paramref name="fileName"/>.</summary>
        public static void PrefetchObj(string fileName, bool topFolderOnly = false)
        {
            // A failed lookup gives null, which PrefetchObjPath ignores.
            string path = topFolderOnly ? FindFileExact(fileName) : FindFileAnywhere(fileName);
            PrefetchObjPath(path);
        }

        /// <summary>Queues background parses for every OBJ under an asset subfolder (e.g. "Soldiers").
        /// Cheap: file listing + queueing only.</summary>
        public static void PrefetchObjFolder(string subFolder)
        {
            try
            {
                string dir = Path.Combine(FolderPath, subFolder);
                if (!Directory.Exists(dir)) return;
                // Mode 0 uses whatever listing is cached without a rescan, so files added after it
                // was built are not prefetched.
                foreach (string p in GetDirIndex(dir, true, 0).Files)
                {
                    if (!p.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)) continue;
                    // The job is stored under the path the loaders will resolve for this name,
                    // because ParseObjFile looks jobs up by that path; when two subfolders hold
                    // the same name, the other copy's job is keyed by the first copy's path.
                    PrefetchObjPath(FindFileAnywhere(Path.GetFileName(p)) ?? p);
                }
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] Prefetch " + subFolder + ": " + e.Message); }
        }

        // Main-thread repack of a finished background parse (flat arrays -> ParsedObj).
        private static ParsedObj FromRaw(RawObj r, string path)
        {
            // An empty background result gets the same warning as the direct parse and yields
            // null.
            if (r.Empty) { MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) + " contained no usable geometry."); return null; }
            // The background parse cannot log from its thread; its notes are printed here.
            for (int i = 0; i < r.Logs.Count; i++) MelonLogger.Msg(r.Logs[i]);
            if (!r.HasUVs)
                MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(path) + " has no texture coordinates (UVs), so no texture can line up on it. Re-export it with UVs.");
            ParsedObj obj = new ParsedObj();
            int n = r.VertexCount;
            // The background result is flat: three floats per vertex in V and N, two in UV, so
            // vertex 2 sits at V[6..8] and UV[4..5].
            obj.Vertices = new List<Vector3>(n); obj.UVs = new List<Vector2>(n); obj.Normals = new List<Vector3>(n);
            for (int v = 0; v < n; v++)
            {
                Vector3 p = default; p.x = r.V[v * 3]; p.y = r.V[v * 3 + 1]; p.z = r.V[v * 3 + 2]; obj.Vertices.Add(p);
                Vector2 u = default; u.x = r.UV[v * 2]; u.y = r.UV[v * 2 + 1]; obj.UVs.Add(u);
                Vector3 nn = default; nn.x = r.N[v * 3]; nn.y = r.N[v * 3 + 1]; nn.z = r.N[v * 3 + 2]; obj.Normals.Add(nn);
            }
            // Copied into fresh lists so later in-place steps, such as normalisation and BuildMesh
            // rewriting MatNames, leave the task's result untouched.
            obj.Triangles = new List<int>(r.Tris);
            obj.MatNames = new List<string>(r.MatNames);
            obj.SubTris = new List<List<int>>(r.SubTris.Count);
            for (int i = 0; i < r.SubTris.Count; i++) obj.SubTris.Add(new List<int>(r.SubTris[i]));
            obj.CurrentSub = r.CurrentSub;
            obj.MtlLib = r.MtlLib;
            obj.HasUVs = r.HasUVs;
            obj.HasNormals = r.HasNormals;
            return obj;
        }

        private sealed class PendingTex
        {
            public Texture2D Tex;
            public string Path;
            public int W, H;
            public Task<byte[]> Job;
        }

        /// <summary>
        /// During warm-up, creates a PNG texture of the right size at once and decodes its pixels on a
        /// background thread; <see cref="PumpWarmup"/> uploads them when the decode is done.
        /// </summary>
        private static Texture2D BeginBackgroundTexture(string path, string key, string baseFileName)
        {
            // Only PNGs during warm-up, and not when Main.QuestMode is set, take this path;
            // returning null sends the caller to the synchronous loader.
            if (!_warmup || Main.QuestMode || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                int w, h;
                if (!PngDecoder.ReadHeader(path, out w, out h)) return null;
                // Created at the size read from the PNG header with a mip chain, so it can be
                // assigned to materials straight away; its pixels are undefined until
                // FinishTexture uploads them.
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                tex.name = baseFileName;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                Persist(tex);
                // Cached before decoding starts, so further requests for the same path get this
                // same placeholder.
                _textureCache[key] = tex;
                SemaphoreSlim gate = _decodeGate;
                string p = path; int fw = w, fh = h;
                var job = Task.Run(async () =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    // A failed decode becomes a null result rather than a faulted task;
                    // FinishTexture then falls back to Unity's loader.
                    try { return PngDecoder.DecodeWithMips(File.ReadAllBytes(p), fw, fh); }
                    catch { return null; }
                    finally { gate.Release(); }
                });
                _pendingTex.Add(new PendingTex { Tex = tex, Path = path, W = w, H = h, Job = job });
                return tex;
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] Background texture " + Path.GetFileName(path) + ": " + e.Message); return null; }
        }

        /// <summary>Finishes background textures whose decode is done (or all of them if
        /// <paramref name="all"/>). Main thread only: the GPU upload is what cannot be threaded.</summary>
        public static void PumpWarmup(bool all = false)
        {
            // Iterates backwards so RemoveAt does not skip entries. With all false it makes one
            // pass and returns; with all true it repeats until the list is empty, waiting up to 50
            // ms on the oldest entry whenever a pass finished nothing.
            while (_pendingTex.Count > 0)
            {
                bool any = false;
                for (int i = _pendingTex.Count - 1; i >= 0; i--)
                {
                    PendingTex pt = _pendingTex[i];
                    if (pt.Job.IsCompleted)
                    {
                        _pendingTex.RemoveAt(i);
                        FinishTexture(pt);
                        any = true;
                    }
                }
                if (!all) return;
                if (!any && _pendingTex.Count > 0)
                {
                    // Waiting on a faulted task throws; the exception is swallowed because the
                    // next pass sees the task as completed and FinishTexture handles it.
                    try { _pendingTex[0].Job.Wait(50); } catch { }
                }
            }
        }

        private static void FinishTexture(PendingTex pt)
        {
            byte[] data = null;
            // Result rethrows a task failure, which is turned into null so the fallback path runs.
            try { data = pt.Job.Result; } catch { data = null; }
            pt.Job = null;
            bool ok = false;
            // Unity's null test catches a placeholder destroyed while it was decoding, for example
            // by ClearCache, and skips the upload.
            if (pt.Tex == null) return; // destroyed while decoding
            // Uploaded raw only when the byte count equals the decoder's full mip chain for this
            // size and the texture has the same number of mip levels; any mismatch would misplace
            // the data, so it falls back instead.
            if (data != null && data.Length == PngDecoder.ChainBytes(pt.W, pt.H) && pt.Tex.mipmapCount == PngDecoder.MipCount(pt.W, pt.H))
            {
                // Pinned so the garbage collector cannot move the array while Unity reads from its
                // address.
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    // The decode already holds the whole mip chain, so no GenerateMips pass is needed.
                    pt.Tex.LoadRawTextureData(pin.AddrOfPinnedObject(), data.Length);
                    // No mip regeneration, because the chain is already in the data, and the
                    // texture stays readable.
                    pt.Tex.Apply(false, false);
                    ok = true;
                }
                catch (Exception e) { MelonLogger.Warning("[AssetLoader] " + Path.GetFileName(pt.Path) + ": " + e.Message + " (using Unity's loader)"); }
                finally { pin.Free(); }
            }
            if (!ok)
            {
                // Re-reads and decodes the file synchronously; LoadImage resizes the texture and
                // builds its mip levels itself.
                try { ok = ImageConversion.LoadImage(pt.Tex, File.ReadAllBytes(pt.Path)); }
                catch (Exception e) { MelonLogger.Warning("[AssetLoader] Texture load failed for " + Path.GetFileName(pt.Path) + ": " + e.Message); }
            }
            if (ok)
            {
                MelonLogger.Msg("[AssetLoader] Loaded texture " + Path.GetFileName(pt.Path) + " (" + pt.Tex.width + "x" + pt.Tex.height + ")");
            }
            else MelonLogger.Warning("[AssetLoader] Could not decode " + Path.GetFileName(pt.Path));
        }

        /// <summary>Finishes every pending texture, drops unused background parses and ends the warm-up.</summary>
        public static void EndWarmup()
        {
            // Blocks until every pending texture has been uploaded or failed.
            try { PumpWarmup(true); }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] Warm-up textures: " + e.Message); }
            // Unclaimed parse jobs are dropped; their tasks still run to the end but nothing reads
            // the results, and later loads parse directly.
            lock (_objJobs) { _objJobs.Clear(); }
            // From here on LoadTextureFile decodes synchronously and PrefetchObjPath queues
            // nothing.
            _warmup = false;
        }

        // ------------------------------------------------------------------
        // Materials
        // ------------------------------------------------------------------

        // Remembers where a model came from and which material each sub-mesh uses, so the material file
        // can be read when the materials are built.
        private static void RegisterMaterialInfo(Mesh mesh, string objPath, ParsedObj obj)
        {
            // Copies MatNames so later changes to the parsed data cannot alter the record; a
            // second load producing the same instance ID overwrites the entry.
            ObjMaterialInfo info = new ObjMaterialInfo();
            info.ObjPath = objPath;
            info.MtlLib = obj.MtlLib;
            info.BaseName = Path.GetFileNameWithoutExtension(objPath);
            info.MatNames = new List<string>(obj.MatNames);
            _meshMaterialInfo[mesh.GetInstanceID()] = info;
        }

        /// <summary>Calls <paramref name="f"/> with every cached custom model that has a generated
        /// material set (one per distinct mesh - aliases pointing at the same mesh are visited once).</summary>
        public static void ForEachCachedModel(Action<Mesh, Material[]> f)
        {
            // Ensures each mesh object is reported once even if it sits under several cache keys.
            var seen = new HashSet<int>();
            // Snapshot first so the callback may touch the cache.
            var meshes = new List<Mesh>();
            // Iterating a copy lets the callback load or build assets without changing _meshCache
            // while it is enumerated.
            foreach (KeyValuePair<string, Mesh> kv in _meshCache) if (kv.Value != null) meshes.Add(kv.Value);
            for (int i = 0; i < meshes.Count; i++)
            {
                int iid = meshes[i].GetInstanceID();
                Material[] ms;
                // Skips meshes that have no built material set yet, or whose set contains a
                // destroyed material.
                if (!seen.Add(iid) || !_meshMaterials.TryGetValue(iid, out ms) || ms == null || ms.Length == 0) continue;
                bool ok = true;
                for (int k = 0; k < ms.Length; k++) if (ms[k] == null) { ok = false; break; }
                if (ok) f(meshes[i], ms);
            }
        }

        public static Material[] GetMaterialsFor(Mesh mesh, Color fallbackTint, string fallbackTextureBase, bool useProcedural = false)
        {
            // A null mesh yields an empty array rather than null.
            if (mesh == null) return new Material[0];
            int iid = mesh.GetInstanceID();
            Material[] memo;
            // The memo is reused only while every material in it is alive; otherwise the whole set
            // for this mesh is rebuilt.
            if (_meshMaterials.TryGetValue(iid, out memo) && memo != null)
            {
                bool allAlive = true;
                for (int j = 0; j < memo.Length; j++) if (memo[j] == null) { allAlive = false; break; }
                if (allAlive) return memo;
                _meshMaterials.Remove(iid); // a generated material was destroyed: rebuild this model's set
            }
            ObjMaterialInfo info;
            _meshMaterialInfo.TryGetValue(iid, out info);
            // One material per sub-mesh, at least one.
            int slots = Mathf.Max(1, mesh.subMeshCount);

            // Read the material file: texture and tint per slot.
            Dictionary<string, MtlEntry> entries = null;
            string entriesDir = null;
            if (info != null)
            {
                string mtlPath = null;
                // The mtllib value is cut down to a file name, with backslashes normalised first
                // so Windows paths work, then searched anywhere in the tree. Example:
                // "textures\jet.mtl" is looked up as "jet.mtl"; failing that, the model's base
                // name with ".mtl" is tried.
                if (!string.IsNullOrEmpty(info.MtlLib)) mtlPath = FindFileAnywhere(Path.GetFileName(info.MtlLib.Replace('\\', '/')));
                if (mtlPath == null) mtlPath = FindFileAnywhere(info.BaseName + ".mtl");
                if (mtlPath != null)
                {
                    entries = ParseMtl(mtlPath);
                    // The material file's folder becomes the preferred place to search for its
                    // textures.
                    entriesDir = Path.GetDirectoryName(mtlPath);
                }
                else if (info.MatNames.Count > 1)
                {
                    MelonLogger.Warning("[AssetLoader] " + info.BaseName + ".obj uses " + info.MatNames.Count + " materials but its .mtl file is not in the folder (" + (info.MtlLib ?? info.BaseName + ".mtl") + "). Copy it and its texture images in, or the parts will share one texture.");
                }
            }

            Material[] mats = new Material[slots];
            for (int s = 0; s < slots; s++)
            {
                // Slot s uses name s because BuildMesh compacted MatNames to match the sub-meshes;
                // procedural meshes have no record and get no name.
                string mname = (info != null && s < info.MatNames.Count) ? info.MatNames[s] : null;
                Texture2D tex = null;
                Color tint = fallbackTint;
                bool entryTint = false;
                MtlEntry entry;
                // The dictionary uses the default case-sensitive comparer, so the usemtl name must
                // match the newmtl name exactly.
                if (entries != null && mname != null) entries.TryGetValue(mname, out entry); else entry = null;
                if (entry != null)
                {
                    // A texture named by map_Kd takes priority over every search by material name.
                    if (!string.IsNullOrEmpty(entry.MapKd)) tex = LoadTextureNamed(entry.MapKd, info.BaseName, entriesDir);
                    if (entry.HasKd) { tint = entry.Kd; entryTint = true; }
                }
                // No texture named in the material file: look for a base-colour image, then an image named
                // after the material; untextured parts show their tint.
                if (tex == null && !string.IsNullOrEmpty(mname))
                {
                    // Second choice: a base-colour image found by name matching, looked for near
                    // the material file first.
                    string basecol = FindBaseColorFor(mname, entriesDir);
                    if (basecol != null) tex = LoadTextureFile(basecol);
                }
                if (tex == null && !string.IsNullOrEmpty(mname))
                {
                    // Third choice: an image named exactly like the material, at the top level of
                    // the folder.
                    string byName = FindFile(mname, TextureExtensions);
                    if (byName != null) tex = LoadTextureFile(byName);
                }
                // The model-wide fallback texture is applied only to single-slot meshes or when no
                // material file was read, so in a multi-material model with a material file, a
                // part without an image shows its tint. useProcedural decides whether a missing
                // file produces a noise skin or no texture.
                if (tex == null && (slots == 1 || entries == null))
                {
                    tex = useProcedural ? GetTextureOrFallback(fallbackTextureBase) : LoadCustomVehicleTexture(fallbackTextureBase);
                }
                // Textured parts get white so the image shows unmodified; untextured parts use the
                // material file's Kd, else the caller's tint.
                Color matTint = tex != null ? Color.white : (entryTint ? tint : fallbackTint);
                // Only opacity strictly between 0.02 and 0.98 builds glass; 0.5 gives glass at
                // alpha 0.5, while 0.01 or 0.99 stay solid.
                if (entry != null && entry.Dissolve < 0.98f && entry.Dissolve > 0.02f)
                    mats[s] = CreateGlassMaterial(tex, matTint, entry.Dissolve, fallbackTextureBase + "_" + (mname ?? s.ToString()));
                else
                    mats[s] = CreateSolidMaterial(tex, matTint, fallbackTextureBase + "_" + (mname ?? s.ToString()));
                Persist(mats[s]);
            }
            // Stored by instance ID, so every renderer sharing this mesh receives the same
            // material array.
            _meshMaterials[iid] = mats;
            return mats;
        }

        /// <summary>
        /// Defaults describe an opaque white material with no image, used for anything the file
        /// leaves out.
        /// </summary>
        private sealed class MtlEntry { public string MapKd; public bool HasKd; public Color Kd = Color.white; public float Dissolve = 1f; }

        private static Dictionary<string, MtlEntry> ParseMtl(string path)
        {
            // A repeated newmtl name replaces the earlier entry; a read error returns whatever was
            // parsed before it.
            Dictionary<string, MtlEntry> map = new Dictionary<string, MtlEntry>();
            try
            {
                MtlEntry cur = null;
                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // The material name is everything after the keyword, trimmed, so names
                    // containing spaces are kept whole.
                    if (line.StartsWith("newmtl", StringComparison.OrdinalIgnoreCase))
                    {
                        cur = new MtlEntry();
                        map[line.Substring(6).Trim()] = cur;
                    }
                    else if (cur != null && line.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase))
                    {
                        // options come before the file name and may start with "-" ("-s 1 1 1"); keep the file name
                        cur.MapKd = StripMapOptions(line.Substring(6).Trim());
                    }
                    else if (cur != null && line.StartsWith("Kd ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Needs three parsable components; a Kd line with only one value leaves
                        // the default white and HasKd false.
                        string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        float r, g, b;
                        if (p.Length >= 4 && TryFloat(p[1], out r) && TryFloat(p[2], out g) && TryFloat(p[3], out b))
                        {
                            cur.Kd = new Color(r, g, b, 1f);
                            cur.HasKd = true;
                        }
                    }
                    else if (cur != null && (line.StartsWith("d ", StringComparison.Ordinal) || line.StartsWith("Tr ", StringComparison.Ordinal)))
                    {
                        // "d" is opacity (1 = solid), "Tr" is its exact opposite.
                        string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        float dv;
                        // Tr is inverted so both keywords store opacity: "Tr 0.3" becomes 0.7. The
                        // value is clamped to 0..1, and with both lines present the later one
                        // wins.
                        if (p.Length >= 2 && TryFloat(p[1], out dv))
                            cur.Dissolve = Mathf.Clamp01(p[0] == "Tr" ? 1f - dv : dv);
                    }
                }
                MelonLogger.Msg("[AssetLoader] Read " + Path.GetFileName(path) + " (" + map.Count + " materials)");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[AssetLoader] Could not read " + Path.GetFileName(path) + ": " + e.Message);
            }
            return map;
        }

        /// <summary>A map_Kd line may carry options before the file name ("map_Kd -s 1 1 1 name.png");
        /// the image is whatever follows the last option.</summary>
        private static string StripMapOptions(string s)
        {
            // Skips each leading option together with its arguments: -s, -o and -t take three, -mm
            // takes two, any other dash option takes one. Example: "-s 1 1 1 -bm 0.5 wing tex.png"
            // skips six tokens and returns "wing tex.png".
            string[] parts = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            while (i < parts.Length && parts[i].StartsWith("-"))
            {
                string o = parts[i].ToLowerInvariant();
                int take = (o == "-s" || o == "-o" || o == "-t") ? 3 : (o == "-mm" ? 2 : 1);
                i += 1 + take;
            }
            // If the options consume every token, the last token is returned as the file name.
            if (i >= parts.Length) return parts.Length > 0 ? parts[parts.Length - 1] : s;
            return string.Join(" ", parts, i, parts.Length - i);
        }

        /// <summary>Finds and loads a texture named in a material file - the name as written first, then
        /// the same base name with any supported image extension. Nearby first, then anywhere else under
        /// the asset folder.</summary>
        private static Texture2D LoadTextureNamed(string mapPath, string modelName, string preferDir)
        {
            // Any folder part of the path written in the material file is ignored; the image is
            // found by name through the index.
            string fileName = Path.GetFileName(mapPath.Replace('\\', '/'));
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string path = null;
            // The material file's folder is searched first and the asset root second, each with
            // all its subfolders.
            string[] roots = string.IsNullOrEmpty(preferDir) ? new string[] { FolderPath } : new string[] { preferDir, FolderPath };
            for (int r = 0; r < roots.Length && path == null; r++)
            {
                // The exact name is tried only with a loadable extension; then the base name with
                // each supported extension, so "hull.tga" leads to hull.png, hull.jpg and
                // hull.jpeg being tried.
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") path = FindFileUnder(roots[r], fileName);
                for (int t = 0; t < TextureExtensions.Length && path == null; t++)
                    path = FindFileUnder(roots[r], baseName + TextureExtensions[t]);
            }
            if (path == null)
            {
                // Logged once per image name and model pair, because the description includes
                // both.
                LogMissingOnce(fileName + " (needed by " + modelName + "; Unity can only load .png/.jpg, so convert other formats)");
                return null;
            }
            return LoadTextureFile(path);
        }

        /// <summary>
        /// Order is priority within each tier: an image containing "basecolor" is preferred over
        /// one containing "diffuse", and so on.
        /// </summary>
        private static readonly string[] BaseColorWords = { "basecolor", "base_color", "diffuse", "albedo", "color", "col" };

        /// <summary>The diffuse/base-colour image for one material, found BY NAME. An image counts as base
        /// colour if its name contains one of <see cref="BaseColorWords"/> or ends in "_c"/"_d". Three passes:
        /// an image in a folder named exactly like the material, then an image whose name contains the
        /// material name, then an image in a folder whose name overlaps the material name.</summary>
        private static string FindBaseColorFor(string matName, string preferDir)
        {
            try
            {
                string mm = matName.ToLowerInvariant();
                string[] roots = string.IsNullOrEmpty(preferDir) ? new string[] { FolderPath } : new string[] { preferDir, FolderPath };
                for (int r = 0; r < roots.Length; r++)
                {
                    string root = roots[r];
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    string[] all = GetDirIndex(root, true, 0).Files;
                    // The tier loop is outermost, so a closer folder or name match beats a better
                    // word. Example for material "hull": "hull/rust_albedo.png" (tier 0, folder
                    // equals name) wins over "hull_basecolor.png" (tier 1). Images ending "_c" or
                    // "_d" qualify on the first word pass of each tier.
                    for (int tier = 0; tier < 3; tier++)
                    {
                        for (int j = 0; j < BaseColorWords.Length; j++)
                        for (int i = 0; i < all.Length; i++)
                        {
                            string p = all[i];
                            string ext = Path.GetExtension(p).ToLowerInvariant();
                            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                            string fileName = Path.GetFileName(p).ToLowerInvariant();
                            string stem = Path.GetFileNameWithoutExtension(fileName);
                            if (fileName.Contains(BaseColorWords[j]) || stem.EndsWith("_c") || stem.EndsWith("_d"))
                            {
                                string folder = Path.GetFileName(Path.GetDirectoryName(p) ?? "").ToLowerInvariant();
                                bool ok;
                                if (tier == 0) ok = folder == mm;
                                else if (tier == 1) ok = fileName.Contains(mm);
                                else ok = folder.Length > 2 && (mm.Contains(folder) || folder.Contains(mm));
                                if (ok) return p;
                            }
                        }
                    }
                }
            }
            catch { }
            // Any failure during the search, including an unreadable folder, ends up here as no
            // match.
            return null;
        }

        /// <summary>Find a file by exact name anywhere under the asset folder (any depth).</summary>
        private static string FindFileAnywhere(string fileName)
        {
            // Recursive search from the asset root, going through the same cached index as every
            // other lookup.
            return FindFileUnder(FolderPath, fileName);
        }

        /// <summary>Finds a file by exact name anywhere under <paramref name="root"/>, through the cached
        /// per-folder index. First match wins.</summary>
        private static string FindFileUnder(string root, string fileName)
        {
            // Case-insensitive so "Target.obj" or "target.OBJ" still matches.
            try
            {
                if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fileName)) return null;
                // Both the recursive listing and the case-insensitive name map come from the
                // shared index, so this costs a dictionary lookup unless a rescan is due.
                return IndexedFind(root, fileName, true);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[AssetLoader] File search failed: " + e.Message);
            }
            return null;
        }

        /// <summary>Texture by base name for a vehicle; when missing a tiling noise skin is generated.</summary>
        public static Texture2D GetTextureOrFallback(string baseFileName)
        {
            // A real image always wins; the noise skin is used only when no file with a supported
            // extension exists.
            Texture2D tex = LoadCustomVehicleTexture(baseFileName);
            if (tex != null) return tex;
            string key = "proctex:" + baseFileName.ToLowerInvariant();
            Texture2D cached;
            if (_textureCache.TryGetValue(key, out cached) && cached != null) return cached;

            Texture2D made;
            // Fixed colours, seeds and contrast per family, so the same base name always yields
            // the same skin.
            switch (baseFileName.ToLowerInvariant())
            {
                case "tripodhood":
                    made = MakeNoiseTexture(128, new Color(0.17f, 0.18f, 0.20f), new Color(0.32f, 0.20f, 0.14f), 7, 0.55f);
                    break;
                case "tank":
                case "truck":
                    made = MakeNoiseTexture(128, new Color(0.24f, 0.28f, 0.18f), new Color(0.38f, 0.36f, 0.22f), 11, 0.45f);
                    break;
                default:
                    made = MakeNoiseTexture(128, new Color(0.38f, 0.40f, 0.43f), new Color(0.26f, 0.28f, 0.31f), 5, 0.30f);
                    break;
            }
            made.name = "proc_" + baseFileName;
            Persist(made);
            _textureCache[key] = made;
            return made;
        }

        private static Texture2D MakeNoiseTexture(int size, Color a, Color b, int seed, float contrast)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            Color32[] colors = new Color32[size * size];
            System.Random rnd = new System.Random(seed);

            // Smooth blobby value noise: a low-res grid of random heights, bilinear interpolated.
            int grid = 9;
            // A 9x9 grid gives 8 interpolation cells per axis, so a 128-pixel texture spans 16
            // pixels per cell.
            float[,] heights = new float[grid, grid];
            // Only the first 8x8 heights are random; the last row and column are then copied from
            // the first, so the right edge matches the left and the bottom matches the top, which
            // is what lets the texture tile.
            for (int gy = 0; gy < grid - 1; gy++)
                for (int gx = 0; gx < grid - 1; gx++)
                    heights[gx, gy] = (float)rnd.NextDouble();
            // Wrap edges so the texture tiles seamlessly.
            for (int i = 0; i < grid; i++)
            {
                heights[grid - 1, i] = heights[0, i];
                heights[i, grid - 1] = heights[i, 0];
            }

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // fx runs from 0 to just under 8, so x0 stays at most 7 and x0 + 1 at most 8,
                    // always inside the grid.
                    float fx = ((float)x / size) * (grid - 1);
                    float fy = ((float)y / size) * (grid - 1);
                    int x0 = (int)fx;
                    int y0 = (int)fy;
                    float tx = Smooth(fx - x0);
                    float ty = Smooth(fy - y0);
                    float h = Mathf.Lerp(Mathf.Lerp(heights[x0, y0], heights[x0 + 1, y0], tx),
                                        Mathf.Lerp(heights[x0, y0 + 1], heights[x0 + 1, y0 + 1], tx), ty);
                    // A little pixel-level grit on top of the blobs.
                    float grit = (float)rnd.NextDouble() * 0.12f;
                    // Centres the height at 0.5 and scales its deviation by contrast, then adds
                    // grit between -0.06 and +0.06. Example: height 0.8 with contrast 0.55 gives
                    // 0.5 + 0.3 × 1.1 = 0.83, landing between 0.77 and 0.89.
                    float t = Mathf.Clamp01(0.5f + (h - 0.5f) * contrast * 2f + grit - 0.06f);
                    Color c = Color.Lerp(a, b, t);
                    colors[y * size + x] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
                }
            }
            tex.SetPixels32(colors);
            // Apply(true) also builds the mip levels requested when the texture was created.
            tex.Apply(true);
            // Repeat wrap + bilinear so the tiling skin has no seams.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        private static float Smooth(float t)
        {
            // Smoothstep: maps 0, 0.5 and 1 to themselves with zero slope at both ends, so values
            // ease across grid cell borders instead of creasing.
            return t * t * (3f - 2f * t);
        }

        // ------------------------------------------------------------------
        // Shader + materials
        // ------------------------------------------------------------------

        private static Shader _cachedShader;
        /// <summary>
        /// Tried in order, and the first shader found is used for every safe and glass material.
        /// </summary>
        private static readonly string[] ShaderChain =
        {
            "Sprites/Default", "Unlit/Texture", "Unlit/Color", "Hidden/InternalErrorShader"
        };

        public static Shader GetSafeShader()
        {
            // Only a successful find is cached; when none is found, every call searches again.
            if (_cachedShader != null) return _cachedShader;
            foreach (string name in ShaderChain)
            {
                Shader s = Shader.Find(name);
                if (s != null)
                {
                    _cachedShader = s;
                    return s;
                }
            }
            MelonLogger.Warning("[AssetLoader] No safe shader found; materials may render pink.");
            return null;
        }

        /// <summary>Builds a material that is guaranteed visible (tinted if no texture is supplied),
        /// culling back faces where the shader allows it.</summary>
        public static Material CreateSafeMaterial(Texture2D texture, Color tint, string name = "TripodMat")
        {
            Shader shader = GetSafeShader();
            if (shader == null) return null;
            Material mat = new Material(shader);
            mat.name = name;
            // Alpha is forced to 1 so a solid material never turns translucent;
            // CreateGlassMaterial sets alpha again afterwards.
            tint.a = 1f;
            mat.color = tint;
            if (texture != null) mat.mainTexture = texture;
            // Set only when the shader exposes the property, so shaders without it are left as
            // they are.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)CullMode.Back);
            return mat;
        }

        private static Shader _solidShader;

        /// <summary>Shaders for the SOLID parts, in priority order.</summary>
        private static readonly string[] SolidShaderChain =
        {
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Lit"
        };

        /// <summary>
        /// The search runs once per session, and a failed search is remembered too, so later calls
        /// return null at once and fall back to the safe material.
        /// </summary>
        private static bool _solidSearched;
        private static Shader GetSolidShader()
        {
            if (_solidSearched) return _solidShader;
            _solidSearched = true;
            try
            {
                // Shader.Find first, then the loaded-shaders list for variants it misses.
                for (int i = 0; i < SolidShaderChain.Length && _solidShader == null; i++)
                    _solidShader = Shader.Find(SolidShaderChain[i]);
                if (_solidShader == null)
                {
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Shader> all = Resources.FindObjectsOfTypeAll<Shader>();
                    for (int c = 0; c < SolidShaderChain.Length && _solidShader == null; c++)
                        for (int i = 0; i < all.Length; i++)
                            if (all[i] != null && all[i].name == SolidShaderChain[c]) { _solidShader = all[i]; break; }
                }
            }
            catch (Exception e) { MelonLogger.Warning("[AssetLoader] Solid shader search failed: " + e.Message); }
            if (_solidShader != null) MelonLogger.Msg("[AssetLoader] Military models use the solid shader " + _solidShader.name + ".");
            else MelonLogger.Warning("[AssetLoader] No solid shader found; military models keep the old (see-through) material.");
            return _solidShader;
        }

        /// <summary>Opaque, depth-writing, two-sided material in the geometry queue. Falls back to the
        /// safe material if no solid shader resolves.</summary>
        public static Material CreateSolidMaterial(Texture2D texture, Color tint, string name)
        {
            Shader shader = GetSolidShader();
            if (shader == null) return CreateSafeMaterial(texture, tint, name);
            try
            {
                Material mat = new Material(shader);
                mat.name = name;
                tint.a = 1f;
                // Both the URP property names and the legacy ones are set, each only if present,
                // so whichever the found shader uses gets the tint and the texture.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                if (texture != null)
                {
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
                }
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f); // 0 = opaque
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f); // 0 = Off (two-sided)
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1f);
                mat.renderQueue = 2000;
                return mat;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[AssetLoader] Solid material failed, using the old one: " + e.Message);
                return CreateSafeMaterial(texture, tint, name);
            }
        }

        public static Material CreateGlassMaterial(Texture2D texture, Color tint, float opacity, string name)
        {
            Material mat = CreateSafeMaterial(texture, tint, name);
            if (mat == null) return null;
            // Opacity is clamped and carried in the colour's alpha. Example: opacity 0.4 gives
            // alpha 0.4 on a material in queue 3001.
            tint.a = Mathf.Clamp01(opacity);
            mat.color = tint;
            mat.renderQueue = 3001; // transparent queue, drawn last
            return mat;
        }

        public static Material CreateTexturedMaterial(string textureBaseName, Color tint)
        {
            // GetTextureOrFallback never returns null, so these materials always carry a texture.
            return CreateSolidMaterial(GetTextureOrFallback(textureBaseName), tint, textureBaseName + "_Mat");
        }

        // ------------------------------------------------------------------
        // WAV audio
        // ------------------------------------------------------------------

        public static AudioClip LoadWavFile(string fileName)
        {
            string key = "wav:" + fileName.ToLowerInvariant();
            AudioClip cached;
            if (_clipCache.TryGetValue(key, out cached) && cached != null) return cached;

            // The top level is checked first, then the whole tree, so a top-level file wins over a
            // same-named file in a subfolder.
            string path = FindFileExact(fileName);
            if (path == null) path = FindFileAnywhere(fileName);
            if (path == null)
            {
                LogMissingOnce(fileName);
                return null;
            }
            try
            {
                float[] samples;
                int channels, rate;
                if (!DecodeWav(File.ReadAllBytes(path), out samples, out channels, out rate))
                {
                    MelonLogger.Warning("[AssetLoader] Unsupported WAV format: " + fileName);
                    return null;
                }
                if (NormalizeLoadedAudio) NormalizePeak(samples, 0.97f);
                // DecodeWav trims to whole frames, so the division is exact: 1000 stereo samples
                // give 500 frames.
                int frames = samples.Length / channels;
                // Created non-streaming, so all samples are held in memory for SetData.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(fileName), frames, channels, rate, false);
                clip.SetData(new Il2CppStructArray<float>(samples), 0);
                Persist(clip);
                _clipCache[key] = clip;
                MelonLogger.Msg("[AssetLoader] Loaded audio " + fileName + " (" + ((float)frames / rate).ToString("F1", CultureInfo.InvariantCulture) + "s, " + channels + "ch, " + rate + "Hz)");
                return clip;
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AssetLoader] WAV load failed for " + fileName + ": " + e);
                return null;
            }
        }

        private static bool DecodeWav(byte[] d, out float[] samples, out int channels, out int rate)
        {
            samples = null;
            channels = 0;
            rate = 0;
            // 44 bytes is the size of the smallest standard RIFF/WAVE header.
            if (d.Length < 44) return false;
            if (d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F') return false;
            if (d[8] != 'W' || d[9] != 'A' || d[10] != 'V' || d[11] != 'E') return false;
            int fmt = 0, bits = 0, dataOffset = -1, dataSize = 0;
            int pos = 12;
            // Walks chunks by their size fields; RIFF pads odd-sized chunks to an even length,
            // hence the added (size & 1). Unknown chunks such as LIST are skipped this way.
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                // A size above the int range reads as negative and ends the walk.
                if (size < 0) break;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE stores the real format code in the first two bytes of
                    // its sub-format GUID, which sits 24 bytes into the fmt body.
                    if (fmt == 0xFFFE && size >= 26) fmt = BitConverter.ToUInt16(d, body + 24);
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // Clamped to the bytes actually present, so a truncated file decodes whatever
                    // data it has.
                    dataSize = Math.Min(size, d.Length - body);
                    break;
                }
                pos = body + size + (size & 1);
            }
            // Requires a data chunk, 1 to 8 channels and a rate of at least 8000 Hz; anything else
            // is reported as unsupported.
            if (dataOffset < 0 || channels < 1 || channels > 8 || rate < 8000) return false;
            bool isPcm = fmt == 1;
            bool isFloat = fmt == 3;
            if (!isPcm && !isFloat) return false;
            int sample = bits / 8;
            if (sample < 1 || sample > 4) return false;
            if (isFloat && bits != 32) return false;
            // Example: 16-bit stereo with 10 data bytes gives 5 samples, trimmed to 4 so every
            // frame is complete.
            int count = dataSize / sample;
            count -= count % channels;
            samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int off = dataOffset + i * sample;
                float v;
                // Scales each format to roughly -1..1: 8-bit is unsigned around 128 (byte 0 gives
                // -1, 255 gives about 0.992), 16-bit divides by 32768, 32-bit integer by 2^31.
                if (isFloat) v = BitConverter.ToSingle(d, off);
                else if (bits == 8) v = (d[off] - 128) / 128f;
                else if (bits == 16) v = BitConverter.ToInt16(d, off) / 32768f;
                else if (bits == 24)
                {
                    // Three little-endian bytes, sign-extended from bit 23. Example: bytes 00 00
                    // 80 give 0x800000, which becomes -8388608 and then -1.
                    int value = d[off] | (d[off + 1] << 8) | (d[off + 2] << 16);
                    if ((value & 0x800000) != 0) value |= unchecked((int)0xFF000000);
                    v = value / 8388608f;
                }
                else v = BitConverter.ToInt32(d, off) / 2147483648f;
                samples[i] = v;
            }
            return true;
        }

        private static void NormalizePeak(float[] buf, float peak)
        {
            // Scales so the loudest sample reaches peak. Example: a loudest sample of 0.5 with
            // peak 0.97 gives gain 1.94; a buffer whose peak is below 0.0001 is left unchanged.
            float max = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float a = Mathf.Abs(buf[i]);
                if (a > max) max = a;
            }
            if (max < 0.0001f) return;
            float gain = peak / max;
            for (int i = 0; i < buf.Length; i++) buf[i] *= gain;
        }

        /// <summary>Custom clip if provided, otherwise the clip for <paramref name="fallback"/>.</summary>
        public static AudioClip ClipOr(string preferred, string fallback)
        {
            // Any exception while loading the preferred file is swallowed; the fallback goes
            // through GetClip, which still prefers a custom WAV of the fallback's name.
            try { if (HasFile(preferred + ".wav")) { AudioClip c = LoadWavFile(preferred + ".wav"); if (c != null) return c; } } catch { }
            return GetClip(fallback);
        }

        /// <summary>Returns a clip: the custom WAV if present, otherwise a procedural one.</summary>
        public static AudioClip GetClip(string name)
        {
            // Accepts the name with or without ".wav".
            string fileName = name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? name : name + ".wav";
            AudioClip custom = LoadWavFile(fileName);
            if (custom != null) return custom;
            // The custom file is checked before the synthesized cache on every call, so a WAV
            // added mid-session replaces the procedural clip once the index sees it.
            string key = "synth:" + fileName.ToLowerInvariant();
            AudioClip cached;
            if (_clipCache.TryGetValue(key, out cached) && cached != null) return cached;
            // The lower-cased name without extension selects the synthesizer.
            AudioClip clip = SynthesizeClip(Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant());
            _clipCache[key] = clip;
            return clip;
        }

        private const int ProceduralRate = 22050;

        private static AudioClip SynthesizeClip(string name)
        {
            float[] samples;
            // Names without a case of their own get the hiss sound.
            switch (name)
            {
                case "horn":        samples = SynthHorn(); break;
                case "heatray":     samples = SynthHeatRay(); break;
                case "footstep":    samples = SynthFootstep(); break;
                case "creak":       samples = SynthCreak(); break;
                case "hiss":        samples = SynthHiss(); break;
                case "thunder":     samples = SynthThunder(); break;
                // Arguments in order: length, pass time, spread, base tone, tone swing, noise
                // high-pass and low-pass cutoffs, rumble frequency, tone and noise amplitudes,
                // seed.
                case "f22flyover":  samples = SynthJetPass(7f, 3.2f, 1.1f, 950f, 520f, 450f, 6000f, 90f, 0.16f, 0.9f, 21); break;
                case "a10flyover":  samples = SynthJetPass(7.5f, 3.5f, 1.3f, 1500f, 260f, 250f, 3200f, 70f, 0.2f, 0.8f, 22); break;
                case "a10brrrt":    samples = SynthGau8(); break;
                case "ambience":    samples = SynthAmbience(); break;
                case "b2flyover":   samples = SynthJetPass(10f, 4.8f, 2.2f, 120f, 30f, 60f, 700f, 42f, 0.3f, 1f, 23); break;
                case "rotor":       samples = SynthRotor(); break;
                case "minigun":     samples = SynthMinigun(); break;
                case "b52flyover":  samples = SynthJetPass(12f, 6f, 2.6f, 90f, 25f, 50f, 600f, 38f, 0.3f, 1f, 24); break;
                case "siren":       samples = SynthSiren(); break;
                default:            samples = SynthHiss(); break;
            }
            // Peak 0.92, then an 8 ms fade, which is 176 samples at each end at 22050 Hz.
            NormalizePeak(samples, 0.92f);
            FadeEdges(samples, 0.008f);
            // Every synthesized clip is mono at ProceduralRate.
            AudioClip clip = AudioClip.Create("proc_" + name, samples.Length, 1, ProceduralRate, false);
            clip.SetData(new Il2CppStructArray<float>(samples), 0);
            Persist(clip);
            return clip;
        }

        private static float[] NewBuffer(float seconds)
        {
            // Never empty: 4.6 seconds gives 101430 samples, and a zero length still gives one.
            return new float[Mathf.Max(1, (int)(seconds * ProceduralRate))];
        }

        private static float Noise(System.Random r)
        {
            // Uniform in -1..1; each synthesizer seeds its own Random, so its noise is identical
            // on every run.
            return (float)(r.NextDouble() * 2.0 - 1.0);
        }

        // One-pole low-pass (in-place) and high-pass using the same buffer.
        private static void LowPass(float[] b, float cutoffHz)
        {
            // One-pole filter with a = dt / (rc + dt). Example at 180 Hz: rc ≈ 0.000884 s, dt ≈
            // 0.0000454 s, a ≈ 0.049, so each sample moves about 5 percent toward the input.
            float rc = 1f / (2f * Mathf.PI * cutoffHz);
            float dt = 1f / ProceduralRate;
            float a = dt / (rc + dt);
            float prev = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                prev = prev + a * (b[i] - prev);
                b[i] = prev;
            }
        }

        private static void HighPass(float[] b, float cutoffHz)
        {
            float rc = 1f / (2f * Mathf.PI * cutoffHz);
            float dt = 1f / ProceduralRate;
            float a = dt / (rc + dt);
            float prev = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                prev = prev + a * (b[i] - prev);
                // Subtracting the running low-pass from the input leaves the high-frequency part,
                // in place.
                b[i] -= prev;
            }
        }

        /// <summary>Linear fade on both ends so clips start and stop without a click.</summary>
        private static void FadeEdges(float[] b, float seconds)
        {
            // The fade is capped at half the buffer, so the two ramps never overlap on very short
            // clips.
            int n = Mathf.Min(b.Length / 2, (int)(seconds * ProceduralRate));
            for (int i = 0; i < n; i++)
            {
                float g = (float)i / n;
                b[i] *= g;
                b[b.Length - 1 - i] *= g;
            }
        }

        // --- the per-model sounds -------------------------------------------------

        private static float[] SynthHorn()
        {
            float seconds = 4.6f;
            float[] b = NewBuffer(seconds);
            float p1 = 0f, p2 = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // A 0.6 percent vibrato at 5.2 Hz, and a pitch drop of up to 3.5 percent over the
                // last 1.8 seconds.
                float wobble = 1f + 0.006f * Mathf.Sin(2f * Mathf.PI * 5.2f * t);
                float pitchDip = 1f - 0.035f * Mathf.Clamp01((t - 2.8f) / 1.8f);
                float f = 58f * wobble * pitchDip;
                // Phase is accumulated per sample instead of computing sin(2πft), so the changing
                // frequency never causes jumps in the waveform.
                p1 += 2f * Mathf.PI * f / ProceduralRate;
                p2 += 2f * Mathf.PI * f * 1.498f / ProceduralRate;
                float raw = Mathf.Sin(p1) + 0.7f * Mathf.Sin(2f * p1) + 0.5f * Mathf.Sin(3f * p1 + 0.5f) + 0.35f * Mathf.Sin(4f * p1) + 0.2f * Mathf.Sin(6f * p1) + 0.25f * Mathf.Sin(p2);
                // Tanh soft-clips the summed harmonics into -1..1.
                raw = (float)Math.Tanh(raw * 1.4f);
                // A smooth 0.5-second rise and a linear fade over the last 1.8 seconds.
                float env = Smooth(Mathf.Clamp01(t / 0.5f)) * Mathf.Clamp01((seconds - t) / 1.8f);
                b[i] = raw * env * 0.8f;
            }
            return b;
        }

        private static float[] SynthHeatRay()
        {
            float seconds = 2f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(31);
            float crackle = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                float hum = 0.5f * Mathf.Sin(2f * Mathf.PI * 140f * t + 3f * Mathf.Sin(2f * Mathf.PI * 7f * t)) + 0.25f * Mathf.Sin(2f * Mathf.PI * 280f * t);
                // A crackle fires with probability 0.0018 per sample, about 40 times a second, and
                // decays by 1.5 percent per sample.
                if (r.NextDouble() < 0.0018) crackle = 0.9f;
                crackle *= 0.985f;
                b[i] = hum + Noise(r) * (0.1f + crackle);
            }
            HighPass(b, 60f);
            return b;
        }

        private static float[] SynthFootstep()
        {
            float seconds = 1.4f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(41);
            float phase = 0f;
            float[] noise = new float[b.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(r);
            LowPass(noise, 180f);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // The thump's pitch falls from 83 Hz toward 28 Hz within the first few tenths of a
                // second.
                float f = 28f + 55f * (float)Math.Exp(-t * 14f);
                phase += 2f * Mathf.PI * f / ProceduralRate;
                float thump = Mathf.Sin(phase) * (float)Math.Exp(-t * 5f);
                float snap = noise[i] * 6f * (float)Math.Exp(-t * 9f) * 0.7f;
                float rumble = (Mathf.Sin(2f * Mathf.PI * 410f * t) + 0.6f * Mathf.Sin(2f * Mathf.PI * 713f * t)) * (float)Math.Exp(-t * 18f) * 0.25f;
                b[i] = thump + snap + rumble;
            }
            return b;
        }

        private static float[] SynthCreak()
        {
            float seconds = 1.8f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(51);
            float phase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                float f = 70f + 40f * Mathf.Sin(2f * Mathf.PI * 0.9f * t) + 20f * Mathf.Sin(2f * Mathf.PI * 2.3f * t);
                phase += 2f * Mathf.PI * f / ProceduralRate;
                float saw = 2f * ((phase / (2f * Mathf.PI)) % 1f) - 1f;
                float mod = 1f + 0.6f * Mathf.Sin(2f * Mathf.PI * 11f * t);
                // A squared sine, zero at both ends, so the creak swells and dies with no edge.
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * t / seconds), 2f);
                b[i] = (saw * 0.7f + Noise(r) * 0.3f) * mod * env;
            }
            LowPass(b, 900f);
            return b;
        }

        private static float[] SynthHiss()
        {
            float seconds = 1.5f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(61);
            for (int i = 0; i < b.Length; i++) b[i] = Noise(r);
            HighPass(b, 1800f);
            LowPass(b, 9000f);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // An 80 ms smooth attack, then exponential decay at 2.2 per second.
                b[i] *= Smooth(Mathf.Clamp01(t / 0.08f)) * (float)Math.Exp(-Mathf.Max(0f, t - 0.08f) * 2.2f);
            }
            return b;
        }

        private static float[] SynthThunder()
        {
            float seconds = 4f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(71);
            float[] deep = new float[b.Length];
            for (int i = 0; i < deep.Length; i++) deep[i] = Noise(r);
            LowPass(deep, 120f);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // The initial crack, then a decaying rumble with two later swells.
                float crack = Noise(r) * (float)Math.Exp(-t * 30f);
                // Low-passed noise under a decaying envelope plus two swells centred at 0.5 and
                // 1.3 seconds.
                float rolls = deep[i] * 12f * ((float)Math.Exp(-t * 0.8f) + 0.6f * (float)Math.Exp(-Math.Abs(t - 0.5f) * 3f) + 0.4f * (float)Math.Exp(-Math.Abs(t - 1.3f) * 3f));
                b[i] = crack + rolls * 0.5f;
            }
            return b;
        }

        /// <summary>A jet pass: broadband engine roar whose tone falls as the jet passes overhead (at
        /// <paramref name="center"/> seconds) and recedes, over a low engine rumble.</summary>
        private static float[] SynthJetPass(float len, float center, float sigma, float toneBase, float toneDoppler,
                                            float noiseHp, float noiseLp, float rumbleHz, float toneAmp, float noiseAmp, int seed)
        {
            float[] b = NewBuffer(len);
            System.Random r = new System.Random(seed);
            float[] noise = new float[b.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(r);
            HighPass(noise, noiseHp);
            LowPass(noise, noiseLp);
            float p1 = 0f, p2 = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                float u = (t - center) / sigma;
                // Gaussian loudness around the pass time. Example for f22flyover: centre 3.2 and
                // spread 1.1 give e^-1 ≈ 0.37 at t = 4.3 s.
                float env = Mathf.Exp(-u * u);
                // Doppler-ish tone: high while approaching, falling away once it has passed overhead.
                float f = toneBase + toneDoppler * (float)Math.Tanh((center - t) * 1.2f);
                p1 += 2f * Mathf.PI * f / ProceduralRate;
                p2 += 2f * Mathf.PI * rumbleHz / ProceduralRate;
                float rumble = Mathf.Sin(p2) + 0.5f * Mathf.Sin(p2 * 1.46f);
                b[i] = env * (noise[i] * noiseAmp * 4f + Mathf.Sin(p1) * toneAmp + rumble * 0.5f);
            }
            return b;
        }

        /// <summary>A low droning background hum with a slow swell.</summary>
        private static float[] SynthAmbience()
        {
            float seconds = 6f;
            float[] b = NewBuffer(seconds);
            for (int i = 0; i < b.Length; i++)
            {
                float t = (float)i / b.Length * seconds;
                // Slowly swelling low drone.
                float swell = 0.78f + 0.22f * Mathf.Sin(2f * Mathf.PI * 0.5f * t);
                // Three sines at fixed frequencies under a swell that moves between 0.56 and 1.0
                // twice a... once every two seconds.
                float drone = Mathf.Sin(2f * Mathf.PI * 39f * t) * 0.55f + Mathf.Sin(2f * Mathf.PI * 58.5f * t) * 0.35f + Mathf.Sin(2f * Mathf.PI * 83f * t + 1f) * 0.18f;
                b[i] = drone * swell;
            }
            return b;
        }

        /// <summary>A rotor thump: periodic blade passes over a thin high turbine tone.</summary>
        private static float[] SynthRotor()
        {
            float seconds = 4f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(91);
            float[] noise = new float[b.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = Noise(r);
            LowPass(noise, 380f);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // Blade-pass impulse 17 times a second.
                float phase = (t * 17f) % 1f;
                // Within each blade period the impulse starts at 1 and decays, giving 17 thumps a
                // second.
                float impulse = Mathf.Exp(-phase * 9f);
                float thunder = Mathf.Sin(2f * Mathf.PI * 34f * t) * 0.35f * impulse;
                float tail = Mathf.Sin(2f * Mathf.PI * 78f * t) * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 4f * t)) * 0.08f;
                float tone = Mathf.Sin(2f * Mathf.PI * 1180f * t) * 0.025f;
                b[i] = noise[i] * (0.25f + 1.6f * impulse) + thunder + tail + tone;
            }
            return b;
        }

        /// <summary>A siren sweeping slowly between about 260 and 860 Hz on a 4-second cycle, with a
        /// slight vibrato and a few harmonics.</summary>
        private static float[] SynthSiren()
        {
            float seconds = 8f;
            float[] b = NewBuffer(seconds);
            float ph = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // Sweeps 560 ± 300 Hz, 260 to 860 Hz, every 4 seconds; the -π/2 offset starts it
                // at the low end, with a 4 Hz-deep vibrato at 5.5 Hz on top.
                float f = 560f + 300f * Mathf.Sin(2f * Mathf.PI * t / 4f - Mathf.PI / 2f) + 4f * Mathf.Sin(2f * Mathf.PI * 5.5f * t);
                ph += 2f * Mathf.PI * f / ProceduralRate;
                b[i] = Mathf.Sin(ph) * 0.6f + Mathf.Sin(ph * 2f) * 0.25f + Mathf.Sin(ph * 3f) * 0.1f;
            }
            return b;
        }

        /// <summary>Minigun fire: a noise burst with a 100 Hz thump every 20 ms.</summary>
        private static float[] SynthMinigun()
        {
            float seconds = 2f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(97);
            // 441 samples per round at 22050 Hz.
            int samplesPerNote = (int)(ProceduralRate * 0.02f);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                // One decaying chuff per round fired.
                float chuff = (float)Math.Exp(-(i % samplesPerNote) / (samplesPerNote * 0.18f));
                b[i] = Noise(r) * (0.15f + chuff) + Mathf.Sin(2f * Mathf.PI * 100f * t) * 0.3f * chuff;
            }
            HighPass(b, 180f);
            return b;
        }

        /// <summary>The A-10's GAU-8 cannon: a deep BRRRT of ~65 rounds per second, each a noise crack
        /// with a 60 Hz boom, low-passed.</summary>
        private static float[] SynthGau8()
        {
            float seconds = 1.8f;
            float[] b = NewBuffer(seconds);
            System.Random r = new System.Random(81);
            // 3900 per minute is 65 rounds a second, so each round gets (int)(22050 / 65) = 339
            // samples.
            float roundsPerSecond = 3900f / 60f;
            int per = (int)(ProceduralRate / roundsPerSecond);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)ProceduralRate;
                int k = i % per;
                // Restarts every round: the noise crack decays with a 6 ms time constant and the
                // 60 Hz boom with 12 ms, then the burst fades in over 120 ms and out over the last
                // 200 ms.
                float breech = (float)Math.Exp(-k / (ProceduralRate * 0.006));
                float boom = Mathf.Sin(2f * Mathf.PI * 60f * k / ProceduralRate) * (float)Math.Exp(-k / (ProceduralRate * 0.012)) * 0.8f;
                float env = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((seconds - t) / 0.2f);
                b[i] = (Noise(r) * breech + boom) * env;
            }
            LowPass(b, 4500f);
            return b;
        }

        // ------------------------------------------------------------------
        // Model fetch (custom OBJ preferred, procedural fallback)
        // ------------------------------------------------------------------

        public static Mesh GetHoodMesh()
        {
            Mesh custom = LoadCustomHoodObj();
            if (custom != null) return custom;
            // Procedural meshes are cached under fixed keys, so every caller shares one fallback.
            return GetOrBuildProcedural("proc:hood", () => BuildFallbackHood());
        }

        public static Mesh GetTankMesh()
        {
            // Sized so the longest side is 9 units with the base on the floor; the procedural tank
            // uses the same size and pivot.
            Mesh custom = LoadCustomVehicleObj("Tank.obj", 9f, true);
            if (custom != null) return custom;
            return GetOrBuildProcedural("proc:tank", () => BuildFallbackTank());
        }

        public static Mesh GetTruckMesh()
        {
            Mesh custom = LoadCustomVehicleObj("Truck.obj", 8f, true);
            if (custom != null) return custom;
            return GetOrBuildProcedural("proc:truck", () => BuildFallbackTruck());
        }

        /// <summary>Aircraft model for a kind, sized to <paramref name="targetLength"/> metres.</summary>
        public static Mesh GetAircraftMesh(AircraftKind kind, float targetLength)
        {
            // The file name is the enum member's name plus ".obj", so custom aircraft files must
            // be named exactly like those members.
            string objName = kind.ToString() + ".obj";
            Mesh custom = LoadAircraftObj(objName, targetLength);
            if (custom != null) return custom;
            // The procedural key includes the length to one decimal, so each requested size gets
            // its own fallback mesh.
            return GetOrBuildProcedural("proc:" + kind.ToString() + ":" + targetLength.ToString("F1", CultureInfo.InvariantCulture), () => BuildFallbackAircraft(kind, targetLength));
        }

        private static Mesh GetOrBuildProcedural(string key, Func<Mesh> build)
        {
            Mesh cached;
            if (_meshCache.TryGetValue(key, out cached) && cached != null) return cached;
            Mesh m = build();
            if (m != null)
            {
                // ToMesh does not persist its result, so it is done here before caching.
                Persist(m);
                _meshCache[key] = m;
            }
            return m;
        }

        /// <summary>Procedural hood: a dome with a tapered front block on a small base.</summary>
        private static Mesh BuildFallbackHood()
        {
            // ToMesh rescales to HoodTargetSize with a ground pivot, so these dimensions only set
            // proportions.
            MeshBuilder b = new MeshBuilder();
            b.AddEllipsoid(new Vector3(0f, 11f, 0f), new Vector3(19f, 11f, 15f), 24, 14);
            b.AddTaperedBox(new Vector3(0f, 12.5f, -13f), new Vector3(15f, 3.4f, 7f), new Vector2(1f, 1f), new Vector2(0.7f, 0.5f));
            // Base block under the dome.
            b.AddTaperedBox(new Vector3(0f, 2.2f, 0f), new Vector3(10f, 4.4f, 10f), new Vector2(1f, 1f), new Vector2(0.8f, 0.8f));
            return b.ToMesh("proc_TripodHood", HoodTargetSize, true, false);
        }

        private static Mesh BuildFallbackTank()
        {
            MeshBuilder b = new MeshBuilder();
            b.AddTaperedBox(new Vector3(0f, 1f, 0f), new Vector3(3.6f, 1.4f, 7.4f), Vector2.one, new Vector2(0.85f, 0.6f));
            b.AddBox(new Vector3(-1.9f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 7.8f));
            b.AddBox(new Vector3(1.9f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 7.8f));
            b.AddTaperedBox(new Vector3(0f, 2.15f, -0.3f), new Vector3(2.6f, 0.9f, 3.2f), Vector2.one, new Vector2(0.8f, 0.8f));
            // Axis 2 lays the barrel along Z, pointing forward.
            b.AddCylinder(new Vector3(0f, 2.25f, 3.4f), 0.14f, 4.6f, 2, 8);
            return b.ToMesh("proc_Tank", 9f, true, false);
        }

        private static Mesh BuildFallbackTruck()
        {
            MeshBuilder b = new MeshBuilder();
            b.AddBox(new Vector3(0f, 0.9f, 0f), new Vector3(2.6f, 0.6f, 7f));
            b.AddTaperedBox(new Vector3(0f, 1.9f, 2.4f), new Vector3(2.5f, 1.6f, 2f), Vector2.one, new Vector2(0.95f, 0.8f));
            b.AddBox(new Vector3(0f, 1.6f, -1.1f), new Vector3(2.5f, 1f, 4.2f));
            float[] wheelZs = { 2.4f, -0.4f, -2.4f };
            foreach (float wz in wheelZs)
            {
                // Axis 0 lays the wheel axles along X.
                b.AddCylinder(new Vector3(-1.25f, 0.55f, wz), 0.55f, 0.45f, 0, 12);
                b.AddCylinder(new Vector3(1.25f, 0.55f, wz), 0.55f, 0.45f, 0, 12);
            }
            b.AddCylinder(new Vector3(0f, 2.5f, -1.2f), 0.07f, 1.4f, 2, 8);
            return b.ToMesh("proc_Truck", 8f, true, false);
        }

        /// <summary>
        /// Primitive aircraft silhouettes built from boxes, prisms, cylinders and ellipsoids along
        /// +Z nose / +X right wing / +Y up, matching the parsed custom models, and sized by
        /// <paramref name="length"/> (fuselage length).
        /// </summary>
        private static Mesh BuildFallbackAircraft(AircraftKind kind, float length)
        {
            // ToMesh is called with scaleByZLength, so the fuselage's Z extent equals the
            // requested length whatever the raw units.
            MeshBuilder b = new MeshBuilder();
            if (kind == AircraftKind.F22)
            {
                // Tapered fuselage, canopy, swept wings, twin fins and a tailplane.
                b.AddTaperedBox(Vector3.zero, new Vector3(1.6f, 1.0f, 18f), Vector2.one, new Vector2(0.12f, 0.40f));
                b.AddTaperedBox(new Vector3(0f, 0.65f, 4.5f), new Vector3(0.9f, 0.45f, 3.0f), Vector2.one, new Vector2(0.30f, 0.50f));
                // Outlines are given as (x, z) in the horizontal plane and extruded between the
                // two heights, making thin wings.
                b.AddPrism(new Vector2[]
                {
                    new Vector2(0.8f, 3.0f), new Vector2(8.5f, -3.5f), new Vector2(8.5f, -5.0f), new Vector2(0.8f, -6.0f)
                }, -0.06f, 0.06f);
                b.AddPrism(new Vector2[]
                {
                    new Vector2(-0.8f, 3.0f), new Vector2(-0.8f, -6.0f), new Vector2(-8.5f, -5.0f), new Vector2(-8.5f, -3.5f)
                }, -0.06f, 0.06f);
                b.AddBox(new Vector3(-1.0f, 1.2f, -7.5f), new Vector3(0.10f, 2.2f, 2.6f));
                b.AddBox(new Vector3(1.0f, 1.2f, -7.5f), new Vector3(0.10f, 2.2f, 2.6f));
                b.AddBox(new Vector3(0f, 0.0f, -8.0f), new Vector3(6.8f, 0.10f, 2.2f));
            }
            else if (kind == AircraftKind.A10)
            {
                // Warthog: long straight wing, two rear engine pods, twin vertical fins.
                b.AddTaperedBox(Vector3.zero, new Vector3(1.8f, 1.6f, 16f), Vector2.one, new Vector2(0.25f, 0.5f));
                b.AddBox(new Vector3(0f, 0.2f, 0.5f), new Vector3(24f, 0.2f, 3.6f));
                b.AddCylinder(new Vector3(-2.2f, 1.2f, -5.5f), 0.6f, 4f, 2, 10);
                b.AddCylinder(new Vector3(2.2f, 1.2f, -5.5f), 0.6f, 4f, 2, 10);
                b.AddBox(new Vector3(-2.8f, 1.8f, -7.2f), new Vector3(0.12f, 3f, 2.4f));
                b.AddBox(new Vector3(2.8f, 1.8f, -7.2f), new Vector3(0.12f, 3f, 2.4f));
                b.AddBox(new Vector3(0f, 1.5f, -7.2f), new Vector3(7.5f, 0.12f, 1.8f));
                b.AddCylinder(new Vector3(0f, -0.3f, 7.6f), 0.25f, 3f, 2, 8); // GAU-8 needle
            }
            else if (kind == AircraftKind.B52)
            {
                // Stratofortress: long fuselage, swept wings with paired engine pods, tall fin and tailplane.
                b.AddTaperedBox(Vector3.zero, new Vector3(2.8f, 3.2f, 48f), new Vector2(0.4f, 0.5f), new Vector2(0.55f, 0.6f));
                b.AddPrism(new Vector2[]
                {
                    new Vector2(1.3f, 6.0f), new Vector2(28f, -8.0f), new Vector2(28f, -11.0f), new Vector2(1.3f, -4.0f)
                }, -0.25f, 0.25f);
                b.AddPrism(new Vector2[]
                {
                    new Vector2(-1.3f, 6.0f), new Vector2(-1.3f, -4.0f), new Vector2(-28f, -11.0f), new Vector2(-28f, -8.0f)
                }, -0.25f, 0.25f);
                // Paired engine pods at two stations on each wing.
                float[] podXs = { 8f, 15f };
                for (int i = 0; i < podXs.Length; i++)
                {
                    // Places each pod one unit behind the wing's leading edge, which runs from
                    // (1.3, 6) to (28, -8), a slope of about -0.524. Example: at x = 8 that gives
                    // 6 - 0.524 × 6.7 - 1 ≈ 1.49.
                    float zp = 6f - 0.524f * (podXs[i] - 1.3f) - 1f;
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                    {
                        b.AddCylinder(new Vector3(sgn * (podXs[i] - 0.7f), -1.3f, zp), 0.65f, 4.5f, 2, 10);
                        b.AddCylinder(new Vector3(sgn * (podXs[i] + 0.7f), -1.3f, zp), 0.65f, 4.5f, 2, 10);
                    }
                }
                b.AddBox(new Vector3(0f, 5.0f, -21f), new Vector3(0.4f, 9f, 6f));
                b.AddBox(new Vector3(0f, 1.2f, -21.5f), new Vector3(16f, 0.3f, 4f));
            }
            else if (kind == AircraftKind.FA18)
            {
                // Hornet: tapered fuselage, canopy, swept wings, twin fins and a tailplane.
                b.AddTaperedBox(Vector3.zero, new Vector3(1.8f, 1.2f, 17.5f), Vector2.one, new Vector2(0.15f, 0.4f));
                b.AddTaperedBox(new Vector3(0f, 0.7f, 4.8f), new Vector3(0.9f, 0.5f, 3.2f), Vector2.one, new Vector2(0.3f, 0.5f));
                b.AddPrism(new Vector2[]
                {
                    new Vector2(0.9f, 2.5f), new Vector2(6.8f, -1.5f), new Vector2(6.8f, -3.2f), new Vector2(0.9f, -3.6f)
                }, -0.07f, 0.07f);
                b.AddPrism(new Vector2[]
                {
                    new Vector2(-0.9f, 2.5f), new Vector2(-0.9f, -3.6f), new Vector2(-6.8f, -3.2f), new Vector2(-6.8f, -1.5f)
                }, -0.07f, 0.07f);
                b.AddBox(new Vector3(-1.4f, 1.3f, -6.2f), new Vector3(0.1f, 2.4f, 2.6f));
                b.AddBox(new Vector3(1.4f, 1.3f, -6.2f), new Vector3(0.1f, 2.4f, 2.6f));
                b.AddBox(new Vector3(0f, 0f, -7.6f), new Vector3(7f, 0.1f, 2f));
            }
            else if (kind == AircraftKind.MQ9)
            {
                // Reaper: slim pod hull, long straight wing, angled tail surfaces and a rear prop disc.
                b.AddTaperedBox(Vector3.zero, new Vector3(1.0f, 1.0f, 11f), new Vector2(0.4f, 0.4f), new Vector2(0.7f, 0.8f));
                b.AddBox(new Vector3(0f, 0.2f, 0.5f), new Vector3(20f, 0.12f, 1.1f));
                b.AddPrism(new Vector2[]
                {
                    new Vector2(0f, -4.0f), new Vector2(2.4f, -5.2f), new Vector2(2.4f, -5.8f), new Vector2(0f, -5.4f)
                }, 0.4f, 0.5f);
                b.AddPrism(new Vector2[]
                {
                    new Vector2(0f, -4.0f), new Vector2(0f, -5.4f), new Vector2(-2.4f, -5.8f), new Vector2(-2.4f, -5.2f)
                }, 0.4f, 0.5f);
                b.AddCylinder(new Vector3(0f, 0f, -5.7f), 1.2f, 0.08f, 2, 12);
            }
            else if (kind == AircraftKind.C130)
            {
                // Hercules: bulky fuselage, high wing with four engine nacelles and prop discs, tall fin.
                b.AddTaperedBox(Vector3.zero, new Vector3(4.2f, 4.4f, 29f), new Vector2(0.55f, 0.45f), new Vector2(0.6f, 0.65f));
                b.AddBox(new Vector3(0f, 2.3f, 1.5f), new Vector3(40f, 0.45f, 4.2f));
                // Four nacelles, each with a prop disc in front.
                float[] engineXs = { 5.5f, 11f };
                for (int i = 0; i < engineXs.Length; i++)
                {
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                    {
                        b.AddCylinder(new Vector3(sgn * engineXs[i], 1.8f, 3.6f), 0.7f, 4.6f, 2, 10);
                        b.AddCylinder(new Vector3(sgn * engineXs[i], 1.8f, 6f), 2f, 0.06f, 2, 12);
                    }
                }
                // Fin + tailplane.
                b.AddBox(new Vector3(0f, 6.2f, -12.5f), new Vector3(0.4f, 8f, 5f));
                b.AddBox(new Vector3(0f, 2.6f, -12.8f), new Vector3(15f, 0.3f, 3.6f));
            }
            else if (kind == AircraftKind.AH60 || kind == AircraftKind.UH60)
            {
                // Rounded body, tail boom, fin, tail stabiliser and rotor mast. AH60 adds stub wings.
                b.AddEllipsoid(new Vector3(0f, 0f, 1.5f), new Vector3(1.3f, 1.35f, 4.4f), 16, 10);
                b.AddTaperedBox(new Vector3(0f, 0.45f, -5.5f), new Vector3(0.75f, 0.8f, 7.5f), new Vector2(0.45f, 0.55f), Vector2.one);
                b.AddBox(new Vector3(0f, 1.4f, -9.4f), new Vector3(0.14f, 2.4f, 1.4f));
                b.AddBox(new Vector3(0f, 0.5f, -8.6f), new Vector3(3.2f, 0.1f, 0.9f));
                b.AddCylinder(new Vector3(0f, 1.5f, 1.2f), 0.35f, 0.8f, 1, 8);
                if (kind == AircraftKind.AH60)
                {
                    b.AddBox(new Vector3(0f, -0.3f, 0.8f), new Vector3(5.6f, 0.14f, 0.9f));
                }
            }
            else
            {
                // Any kind without a branch of its own gets this ten-point wing outline with a
                // small raised centre.
                b.AddPrism(new Vector2[]
                {
                    new Vector2(0f, 9f), new Vector2(21f, -4f), new Vector2(15f, -6f),
                    new Vector2(8f, -3.5f), new Vector2(5f, -6.5f), new Vector2(0f, -4.5f),
                    new Vector2(-5f, -6.5f), new Vector2(-8f, -3.5f), new Vector2(-15f, -6f), new Vector2(-21f, -4f)
                }, -0.45f, 0.45f);
                b.AddTaperedBox(new Vector3(0f, 0.55f, 1.0f), new Vector3(3.2f, 0.7f, 6f), Vector2.one, new Vector2(0.4f, 0.6f));
            }
            return b.ToMesh("proc_" + kind.ToString(), length, false, true);
        }

        /// <summary>
        /// Every face gets its own vertices, with 0..1 UVs per quad, and normals are computed in
        /// ToMesh, so edges between faces stay hard.
        /// </summary>
        private sealed class MeshBuilder
        {
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            /// <summary>Appends a triangle, swapping two corners when its winding normal points against
            /// <paramref name="outward"/>.</summary>
            private void AddTri(int a, int b, int c, Vector3 outward)
            {
                // Whatever order the caller listed the corners in, the check makes each triangle's
                // winding agree with the outward hint, so all triangles of a shape end up wound
                // the same way.
                Vector3 n = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                if (Vector3.Dot(n, outward) < 0f)
                {
                    int tmp = b;
                    b = c;
                    c = tmp;
                }
                _t.Add(a);
                _t.Add(b);
                _t.Add(c);
            }

            private void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 outward)
            {
                // Four fresh vertices per quad, never shared with neighbouring quads.
                int i = _v.Count;
                _v.Add(p0);
                _uv.Add(new Vector2(0f, 0f));
                _v.Add(p1);
                _uv.Add(new Vector2(1f, 0f));
                _v.Add(p2);
                _uv.Add(new Vector2(1f, 1f));
                _v.Add(p3);
                _uv.Add(new Vector2(0f, 1f));
                AddTri(i, i + 1, i + 2, outward);
                AddTri(i, i + 2, i + 3, outward);
            }

            public void AddBox(Vector3 center, Vector3 size)
            {
                AddTaperedBox(center, size, Vector2.one, Vector2.one);
            }

            /// <summary>Box whose cross-section is scaled differently at its rear (-Z) and front (+Z)
            /// faces, so aircraft fuselages have a flatter tail and a tapered nose instead of a brick.</summary>
            public void AddTaperedBox(Vector3 center, Vector3 size, Vector2 rearScale, Vector2 frontScale)
            {
                // Corner index bits choose the sign per axis; rearScale applies to the -Z face and
                // frontScale to the +Z face. Example: size (2, 2, 4) with frontScale (0.5, 1) puts
                // the front corners at x = ±0.5 while the rear stays at ±1.
                Vector3 h = size * 0.5f;
                Vector3[] corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    float sx = (i & 1) == 0 ? -1f : 1f;
                    float sy = (i & 2) == 0 ? -1f : 1f;
                    float sz = (i & 4) == 0 ? -1f : 1f;
                    Vector2 s = sz < 0f ? rearScale : frontScale;
                    corners[i] = center + new Vector3(sx * h.x * s.x, sy * h.y * s.y, sz * h.z);
                }
                // Corner index bits: bit 0 = +x, bit 1 = +y, bit 2 = +z.
                int[,] quads = { { 0, 2, 3, 1 }, { 4, 5, 7, 6 }, { 0, 4, 6, 2 }, { 1, 3, 7, 5 }, { 0, 1, 5, 4 }, { 2, 6, 7, 3 } };
                for (int q = 0; q < 6; q++)
                {
                    Vector3 p0 = corners[quads[q, 0]];
                    Vector3 p1 = corners[quads[q, 1]];
                    Vector3 p2 = corners[quads[q, 2]];
                    Vector3 p3 = corners[quads[q, 3]];
                    // The face centre minus the box centre points out of the box even when the
                    // sides taper.
                    Vector3 outward = (p0 + p1 + p2 + p3) * 0.25f - center;
                    AddQuad(p0, p1, p2, p3, outward);
                }
            }

            public void AddCylinder(Vector3 center, float radius, float length, int axis, int segments)
            {
                Vector3 main = axis == 1 ? Vector3.up : (axis == 0 ? Vector3.right : Vector3.forward);
                // Two perpendicular axes to form the circle.
                Vector3 t1 = main;
                // Builds two unit axes perpendicular to the main axis to span the circle; the
                // second cross product makes them orthogonal.
                Vector3 t2 = axis == 1 ? Vector3.right : Vector3.up;
                Vector3 perp = Vector3.Cross(t1, t2).normalized;
                t2 = Vector3.Cross(perp, t1).normalized;
                Vector3 lo = center - t1 * (length * 0.5f);
                Vector3 hi = center + t1 * (length * 0.5f);
                for (int s = 0; s < segments; s++)
                {
                    float a0 = 2f * Mathf.PI * s / segments;
                    float a1 = 2f * Mathf.PI * (s + 1) / segments;
                    Vector3 d0 = t2 * Mathf.Cos(a0) + perp * Mathf.Sin(a0);
                    Vector3 d1 = t2 * Mathf.Cos(a1) + perp * Mathf.Sin(a1);
                    // The side quad's outward hint is the direction halfway between the segment's
                    // two edge directions.
                    AddQuad(lo + d0 * radius, lo + d1 * radius, hi + d1 * radius, hi + d0 * radius, (d0 + d1) * 0.5f);
                    // End caps: one triangle per segment at each end.
                    int c = _v.Count;
                    _v.Add(lo);
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(lo + d0 * radius);
                    _uv.Add(new Vector2(0f, 0f));
                    _v.Add(lo + d1 * radius);
                    _uv.Add(new Vector2(1f, 0f));
                    // Each cap triangle has its own centre vertex, with -t1 and t1 as the outward
                    // hints for the two ends.
                    AddTri(c, c + 1, c + 2, -t1);
                    c = _v.Count;
                    _v.Add(hi);
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(hi + d0 * radius);
                    _uv.Add(new Vector2(0f, 0f));
                    _v.Add(hi + d1 * radius);
                    _uv.Add(new Vector2(1f, 0f));
                    AddTri(c, c + 1, c + 2, t1);
                }
            }

            public void AddEllipsoid(Vector3 center, Vector3 radii, int slices, int stacks)
            {
                // Builds (stacks + 1) × (slices + 1) vertices; the first and last columns coincide
                // so U can run from 0 to 1, and the pole rows collapse to single points.
                int baseIndex = _v.Count;
                for (int st = 0; st <= stacks; st++)
                {
                    float v = (float)st / stacks;
                    float phi = Mathf.PI * v;
                    for (int sl = 0; sl <= slices; sl++)
                    {
                        float u = (float)sl / slices;
                        float theta = 2f * Mathf.PI * u;
                        Vector3 dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        _v.Add(center + new Vector3(dir.x * radii.x, dir.y * radii.y, dir.z * radii.z));
                        _uv.Add(new Vector2(u, v));
                    }
                }
                int ring = slices + 1;
                for (int st = 0; st < stacks; st++)
                {
                    for (int sl = 0; sl < slices; sl++)
                    {
                        int a = baseIndex + st * ring + sl;
                        int b = a + 1;
                        int c = a + ring;
                        int d = c + 1;
                        // The hint is the direction from the centre to the vertex, which points
                        // outward on an ellipsoid.
                        AddTri(a, c, b, _v[a] - center);
                        AddTri(b, c, d, _v[b] - center);
                    }
                }
            }

            /// <summary>Extrudes a simple (non-self-intersecting) XZ outline between two heights.</summary>
            public void AddPrism(Vector2[] outline, float yBottom, float yTop)
            {
                int n = outline.Length;
                Vector2 centroid = Vector2.zero;
                for (int i = 0; i < n; i++) centroid += outline[i];
                centroid /= n;
                // Signed area decides the outward side.
                float area = 0f;
                // Twice the signed shoelace area; its sign shows which way the outline runs, and
                // so which side of each edge is outside.
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = outline[i];
                    Vector2 q = outline[(i + 1) % n];
                    area += p.x * q.y - q.x * p.y;
                }
                float outwardSign = area >= 0f ? 1f : -1f;
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = outline[i];
                    Vector2 q = outline[(i + 1) % n];
                    Vector3 b0 = new Vector3(p.x, yBottom, p.y);
                    Vector3 b1 = new Vector3(q.x, yBottom, q.y);
                    Vector3 t0 = new Vector3(p.x, yTop, p.y);
                    Vector3 t1 = new Vector3(q.x, yTop, q.y);
                    Vector2 e = q - p;
                    // The edge direction rotated a quarter turn in the horizontal plane, flipped
                    // by the area sign so it points outward.
                    Vector3 outwardN = new Vector3(e.y, 0f, -e.x) * outwardSign;
                    AddQuad(b0, b1, t1, t0, outwardN);
                    // Top and bottom caps: a fan triangle from the centroid to this edge.
                    int c = _v.Count;
                    // Caps are fans from the average of the outline points: each edge adds one
                    // triangle to the top and one to the bottom.
                    _v.Add(new Vector3(centroid.x, yTop, centroid.y));
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(t0);
                    _uv.Add(new Vector2(0f, 0f));
                    _v.Add(t1);
                    _uv.Add(new Vector2(1f, 0f));
                    AddTri(c, c + 1, c + 2, Vector3.up);
                    c = _v.Count;
                    _v.Add(new Vector3(centroid.x, yBottom, centroid.y));
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    _v.Add(b0);
                    _uv.Add(new Vector2(0f, 0f));
                    _v.Add(b1);
                    _uv.Add(new Vector2(1f, 0f));
                    AddTri(c, c + 1, c + 2, Vector3.down);
                }
            }

            public Mesh ToMesh(string name, float target, bool groundPivot, bool scaleByZLength)
            {
                // Normalises a copy, so the builder's own lists stay unscaled.
                List<Vector3> verts = new List<Vector3>(_v);
                NormalizeVertices(verts, target, groundPivot, scaleByZLength);
                Mesh mesh = new Mesh();
                mesh.name = name;
                mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
                mesh.uv = new Il2CppStructArray<Vector2>(_uv.ToArray());
                mesh.triangles = new Il2CppStructArray<int>(_t.ToArray());
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
