/*
 * Uses reflection to link to an optional liquid add-on's assembly when it is loaded, then keeps a
 * private list of world-space boxes for its active liquid volumes, which the position queries
 * read. Tick drives this: it retries detection up to six times, ten seconds apart, and once
 * detection succeeds it rescans every RescanSeconds. A full object search runs only when the
 * search timer lapses or during the first 30 s after a load; between searches the cached
 * behaviours are just measured again. OnSceneLoaded must run on each scene change to drop the
 * previous scene's objects and reset the timers. The queries and Splash pick the volume with the
 * highest top that covers a point, and AddWaterVolume builds a new volume through the add-on's
 * factory or by hand.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    public static class FluidLabBridge
    {
        /// <summary>
        /// When false, HasLiquids is false, so every query returns nothing, and Tick stops scanning
        /// once detection is done.
        /// </summary>
        public static bool Enabled = true;

        public static float RescanSeconds = 3f;

        /// <summary>
        /// Seconds between full object searches once the first 30 s after a load have passed; scans
        /// in between only measure the cached behaviours again.
        /// </summary>
        public static float SearchSeconds = 15f;

        public static bool Present { get; private set; }

        /// <summary>
        /// Gate shared by SurfaceAt, LiquidAtXZ and Splash, so they answer false when the bridge is
        /// off, not linked, or the last scan kept no volumes.
        /// </summary>
        public static bool HasLiquids => Enabled && Present && Volumes.Count > 0;

        public static int VolumeCount => Volumes.Count;

        /// <summary>
        /// Rebuilt from scratch on every scan, so it reflects the most recent scan only.
        /// </summary>
        private static readonly List<Volume> Volumes = new List<Volume>();

        /// <summary>
        /// Set as soon as the assembly is found, even if its types then prove unusable, and from
        /// then on Detect is not called again.
        /// </summary>
        private static bool _detected;

        /// <summary>
        /// Set after four scan failures in a row; from then on Tick stops scanning, and
        /// OnSceneLoaded does not clear it.
        /// </summary>
        private static bool _broken;

        private static int _detectTries;

        private static float _detectTimer;

        private static Type _lvType;

        /// <summary>
        /// Runtime type handle passed to FindObjectsOfType and AddComponent; Present is true only
        /// when this was resolved.
        /// </summary>
        private static Il2CppSystem.Type _lvIl2CppType;

        /// <summary>
        /// TryCast closed over the volume type, used to get the managed wrapper whose properties
        /// the reflection lookups read.
        /// </summary>
        private static System.Reflection.MethodInfo _tryCast;

        private static System.Reflection.MethodInfo _splash;

        private static System.Reflection.PropertyInfo _pCenter;

        private static System.Reflection.PropertyInfo _pSize;

        private static System.Reflection.PropertyInfo _pDensity;

        private static System.Reflection.PropertyInfo _pSplashVfx;

        /// <summary>
        /// Reference densities; Detect replaces them with the add-on's constants when it can read
        /// them, and KindOf classifies a volume by the nearest one.
        /// </summary>
        private static float _densWater = 1000f;

        private static float _densLava = 3100f;

        private static float _densAcid = 1300f;

        /// <summary>
        /// Starts at 1.5 so the first scan comes 1.5 s after detection or a scene load.
        /// </summary>
        private static float _scanTimer = 1.5f;

        private static float _sinceLoad;

        private static float _searchTimer;

        /// <summary>
        /// Parallel to _foundManaged: index i in both lists refers to the same volume, and a null
        /// wrapper is stored to keep them aligned.
        /// </summary>
        private static readonly List<UnityEngine.Behaviour> _found = new List<UnityEngine.Behaviour>();

        private static readonly List<object> _foundManaged = new List<object>();

        private static int _scanErrors;

        /// <summary>
        /// How far below a volume's bottom a point may sit and still count as inside that volume's
        /// vertical span.
        /// </summary>
        public static float BelowFloorTolerance = 8f;

        /// <summary>
        /// Time at which the current one-second splash window began.
        /// </summary>
        private static float _splashWindow;

        private static int _splashCount;

        public static int MaxSplashesPerSecond = 6;

        /// <summary>
        /// Starts at -1 so the first scan after a load always differs from it and reaches the
        /// status log.
        /// </summary>
        private static int _lastLoggedCount = -1;

        public static void Tick(float dt)
        {
            if (!Present)
            {
                // Stops once the assembly has been found or after six attempts; AddWaterVolume's
                // own Detect calls also count toward the six.
                if (_detected || _detectTries >= 6)
                    return;
                _detectTimer -= dt;
                if (_detectTimer > 0f)
                    return;
                // Because the timer starts at zero, the first attempt happens on the first tick,
                // and later attempts follow ten seconds apart.
                _detectTimer = 10f;
                Detect();
                if (!Present)
                    return;
            }
            if (!Enabled || _broken)
                return;
            // These timers advance only while the bridge is enabled and not broken.
            _sinceLoad += dt;
            _searchTimer -= dt;
            _scanTimer -= dt;
            if (_scanTimer > 0f)
                return;
            _scanTimer = RescanSeconds;
            Scan();
        }

        public static void OnSceneLoaded()
        {
            // Cached behaviours belong to the old scene; zeroing the search timer and _sinceLoad
            // makes each scan in the next 30 s run a fresh search.
            Volumes.Clear();
            _found.Clear();
            _foundManaged.Clear();
            _sinceLoad = 0f;
            _searchTimer = 0f;
            _scanTimer = 1.5f;
            _lastLoggedCount = -1;
        }

        /// <summary>
        /// Returns the highest top among volumes whose footprint covers p and whose vertical span
        /// contains p.y, where the span is widened upward by above and downward by
        /// BelowFloorTolerance. Example: a volume from y 0 to 5, with above set to 1, accepts p.y
        /// from -8 to 6. When nothing qualifies, it returns false with surfaceY 0 and kind None.
        /// </summary>
        public static bool SurfaceAt(Vector3 p, float above, out float surfaceY, out LiquidKind kind)
        {
            surfaceY = 0f;
            kind = LiquidKind.None;
            if (!HasLiquids)
                return false;
            bool found = false;
            float best = float.NegativeInfinity;
            for (int i = 0; i < Volumes.Count; i++)
            {
                Volume v = Volumes[i];
                // This check and the next one do the vertical filtering, because Covers clamps the
                // height for oriented boxes and ignores it for the others.
                if (p.y > v.Top + above)
                    continue;
                if (p.y < v.Bottom - BelowFloorTolerance)
                    continue;
                if (!Covers(ref v, p))
                    continue;
                // Where volumes overlap, the higher surface wins, so a pool inside a lake reports
                // the pool's surface.
                if (v.Top > best)
                {
                    best = v.Top;
                    kind = v.Kind;
                    found = true;
                }
            }
            if (found)
                surfaceY = best;
            return found;
        }

        /// <summary>
        /// Same test as the overload above, with the liquid kind thrown away.
        /// </summary>
        public static bool SurfaceAt(Vector3 p, float above, out float surfaceY)
        {
            LiquidKind kind;
            return SurfaceAt(p, above, out surfaceY, out kind);
        }

        /// <summary>
        /// Ignores height entirely: each volume is probed at its own mid-height, so only its
        /// footprint decides, for rotated boxes as well.
        /// </summary>
        public static bool LiquidAtXZ(float x, float z, out float surfaceY, out LiquidKind kind)
        {
            surfaceY = 0f;
            kind = LiquidKind.None;
            if (!HasLiquids)
                return false;
            bool found = false;
            float best = float.NegativeInfinity;
            for (int i = 0; i < Volumes.Count; i++)
            {
                Volume v = Volumes[i];
                Vector3 probe = new Vector3(x, (v.Top + v.Bottom) * 0.5f, z);
                if (!Covers(ref v, probe))
                    continue;
                if (v.Top > best)
                {
                    best = v.Top;
                    kind = v.Kind;
                    found = true;
                }
            }
            if (found)
                surfaceY = best;
            return found;
        }

        /// <summary>
        /// Uses the world axis-aligned bounds, so a rotated box reports the size of the box that
        /// encloses it; returns 0 when the list holds no water volume.
        /// </summary>
        public static float LargestWaterSpan()
        {
            float largest = 0f;
            for (int i = 0; i < Volumes.Count; i++)
            {
                if (Volumes[i].Kind != LiquidKind.Water)
                    continue;
                Vector3 sz = Volumes[i].Box.size;
                largest = Mathf.Max(largest, Mathf.Max(sz.x, sz.z));
            }
            return largest;
        }

        /// <summary>
        /// With above set to 0, points over the top are rejected, and the strict comparison means a
        /// point exactly on the surface is not submerged.
        /// </summary>
        public static bool IsSubmerged(Vector3 p)
        {
            float sy;
            return SurfaceAt(p, 0f, out sy) && p.y < sy;
        }

        /// <summary>
        /// Returns false when NetSync.IsClient is true, when the add-on's Splash method is
        /// unavailable, or when no volume with a managed wrapper covers the point. Splashes allowed
        /// up to 2 m above the surface still count.
        /// </summary>
        public static bool Splash(Vector3 surfacePoint, float speed, float size)
        {
            if (!HasLiquids || _splash == null || NetSync.IsClient)
                return false;
            float now = Time.time;
            // Fixed windows: a window starts at the first call more than 1 s after the previous
            // window began. With the cap at 6, a seventh call inside the same window returns
            // false.
            if (now - _splashWindow > 1f)
            {
                _splashWindow = now;
                _splashCount = 0;
            }
            if (_splashCount >= MaxSplashesPerSecond)
                return false;
            object best = null;
            float bestTop = float.NegativeInfinity;
            for (int i = 0; i < Volumes.Count; i++)
            {
                Volume v = Volumes[i];
                // Only volumes with a managed wrapper can receive the reflected call.
                if (v.Managed == null)
                    continue;
                if (surfacePoint.y > v.Top + 2f)
                    continue;
                if (surfacePoint.y < v.Bottom - BelowFloorTolerance)
                    continue;
                if (!Covers(ref v, surfacePoint))
                    continue;
                if (v.Top > bestTop)
                {
                    bestTop = v.Top;
                    best = v.Managed;
                }
            }
            if (best == null)
                return false;
            try
            {
                // Counted before the invoke, so a call that throws also uses up a slot.
                _splashCount++;
                _splash.Invoke(best, new object[]
                {
                    surfacePoint,
                    Mathf.Clamp(speed, 0.5f, 30f),
                    Mathf.Clamp(size, 0.2f, 3f)
                });
                return true;
            }
            catch (Exception e)
            {
                // Turns off the add-on's splashes for the rest of the session, because Detect,
                // which sets _splash, does not run again once the assembly has been found.
                _splash = null;
                MelonLogger.Warning("[FluidLab] FluidLab's splash could not be played (our own splashes still work): " + Unwrap(e).Message);
                return false;
            }
        }

        /// <summary>
        /// Any kind other than lava or acid is counted as water.
        /// </summary>
        public static string Status()
        {
            if (!Present)
                return "FluidLab: not installed";
            int w = 0;
            int l = 0;
            int a = 0;
            for (int i = 0; i < Volumes.Count; i++)
            {
                if (Volumes[i].Kind == LiquidKind.Lava)
                    l++;
                else if (Volumes[i].Kind == LiquidKind.Acid)
                    a++;
                else
                    w++;
            }
            return "FluidLab: installed" + (Enabled ? "" : " (ignored: menu toggle off)") + ", liquids in this level: " + Volumes.Count + " (water " + w + ", lava " + l + ", acid " + a + ")";
        }

        /// <summary>
        /// Calls Detect first if the assembly has not been found yet; such a call counts toward the
        /// six detection tries. First it tries the add-on's static four-parameter CreateLiquid; if
        /// that is missing or throws, it builds the volume by hand. Returns null when the add-on is
        /// unusable or the component cannot be added.
        /// </summary>
        public static GameObject AddWaterVolume(string name, Vector3 center, Vector3 size)
        {
            try
            {
                if (!_detected)
                    Detect();
                if (!Present || _lvIl2CppType == null)
                    return null;
                try
                {
                    Type lcType = _lvType != null ? _lvType.Assembly.GetType("FluidLab.LiquidCreator") : null;
                    System.Reflection.MethodInfo createMethod = null;
                    if (lcType != null)
                    {
                        System.Reflection.MethodInfo[] ms = lcType.GetMethods(
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        for (int i = 0; i < ms.Length; i++)
                        {
                            if (ms[i].Name == "CreateLiquid" && ms[i].GetParameters().Length == 4)
                            {
                                createMethod = ms[i];
                                break;
                            }
                        }
                    }
                    if (createMethod != null)
                    {
                        System.Reflection.ParameterInfo[] prms = createMethod.GetParameters();
                        object[] args = new object[4];
                        // Counts Vector3 parameters in order: the first one gets center, and every
                        // later one gets size.
                        int si = 0;
                        for (int pi = 0; pi < 4; pi++)
                        {
                            Type t = prms[pi].ParameterType;
                            if (t == typeof(Vector3))
                            {
                                args[pi] = si == 0 ? center : size;
                                si++;
                            }
                            else if (t == typeof(Quaternion)) args[pi] = Quaternion.identity;
                            else if (t == typeof(float)) args[pi] = (_densWater > 0f ? _densWater : 1000f);
                            else if (t == typeof(Transform)) args[pi] = null;
                            else args[pi] = t.IsValueType ? Activator.CreateInstance(t) : null;
                        }
                        object made = createMethod.Invoke(null, args);
                        // Zeroing the search timer makes the next scan search again, so it finds
                        // the new volume.
                        _searchTimer = 0f;
                        MelonLogger.Msg("[FluidLab] FluidLab created the water for " + name + " (" + size.x.ToString("F0") + " x " + size.z.ToString("F0") + " m).");
                        UnityEngine.Component mc = made as UnityEngine.Component;
                        if (mc != null)
                        {
                            mc.gameObject.name = name;
                            return mc.gameObject;
                        }
                        GameObject mg = made as GameObject;
                        if (mg != null)
                        {
                            mg.name = name;
                            return mg;
                        }
                        // When the factory returns neither a component nor a GameObject, the
                        // caller gets an empty object at the origin.
                        return new GameObject(name + "_marker");
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("[FluidLab] CreateLiquid failed, falling back: " + Unwrap(e).Message);
                }
                GameObject go = new GameObject(name);
                go.transform.position = center;
                // Inactive while the collider and volume component are added and configured; in
                // Unity, Awake and OnEnable of components on an inactive object wait until it is
                // activated.
                go.SetActive(false);
                BoxCollider col = go.AddComponent<BoxCollider>();
                col.isTrigger = true;
                // The collider center stays at zero, so the trigger box is centered on the
                // object's position, which is center.
                col.size = size;
                UnityEngine.Component comp = go.AddComponent(_lvIl2CppType);
                if (comp == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                object managed = null;
                if (_tryCast != null)
                {
                    try { managed = _tryCast.Invoke(comp, null); } catch { managed = null; }
                }
                if (managed != null && _pDensity != null && _pDensity.CanWrite)
                {
                    try { _pDensity.SetValue(managed, _densWater); } catch { }
                }
                if (managed != null)
                {
                    try
                    {
                        Type mt = managed.GetType();
                        System.Reflection.FieldInfo fSize = mt.GetField("size");
                        System.Reflection.FieldInfo fCenter = mt.GetField("center");
                        System.Reflection.FieldInfo fDen = mt.GetField("density");
                        if (fSize != null) fSize.SetValue(managed, size);
                        // Set to zero because the object itself already sits at center.
                        if (fCenter != null) fCenter.SetValue(managed, Vector3.zero);
                        if (fDen != null && fDen.FieldType == typeof(float)) fDen.SetValue(managed, (_densWater > 0f ? _densWater : 1000f));
                    }
                    catch { }
                }
                go.SetActive(true);
                _searchTimer = 0f;
                MelonLogger.Msg("[FluidLab] Added FluidLab water to " + name + " (" + size.x.ToString("F0") + " x " + size.z.ToString("F0") + " m).");
                return go;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[FluidLab] Could not add water: " + Unwrap(e).Message);
                return null;
            }
        }

        private static void Detect()
        {
            // Counted before anything else, so attempts that fail still use up one of the six
            // tries.
            _detectTries++;
            try
            {
                System.Reflection.Assembly a = null;
                System.Reflection.Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < all.Length; i++)
                {
                    string n = null;
                    try { n = all[i].GetName().Name; } catch { }
                    if (n == "FluidLab")
                    {
                        a = all[i];
                        break;
                    }
                }
                if (a == null)
                    return;
                // Marked before the type checks, so a missing type or handle also stops further
                // attempts.
                _detected = true;
                _lvType = a.GetType("FluidLab.LiquidVolume");
                if (_lvType == null)
                {
                    MelonLogger.Warning("[FluidLab] FluidLab is installed but its LiquidVolume type was not found. Water support is off.");
                    return;
                }
                System.Reflection.BindingFlags pf = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
                // Any of these lookups may come back null; Build, KindOf and Splash each check for
                // null before use.
                _pCenter = _lvType.GetProperty("WorldCenter", pf);
                _pSize = _lvType.GetProperty("WorldSize", pf);
                _pDensity = _lvType.GetProperty("Density", pf);
                _pSplashVfx = _lvType.GetProperty("SplashVFXBarcode", pf);
                // Only binds when the method has exactly the parameters (Vector3, float, float).
                _splash = _lvType.GetMethod("Splash", pf, null, new System.Type[] { typeof(Vector3), typeof(float), typeof(float) }, null);
                Type dens = a.GetType("FluidLab.CommonDensities");
                // The defaults stay in place when the constants class or a member is missing.
                ReadStatic(dens, "Water", ref _densWater);
                ReadStatic(dens, "Lava", ref _densLava);
                ReadStatic(dens, "Acid", ref _densAcid);
                // Looks for the parameterless generic TryCast and closes it over the volume type;
                // when none is found, _tryCast stays null and volumes keep no wrapper.
                System.Reflection.MethodInfo[] bases = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < bases.Length; i++)
                {
                    if (bases[i].Name != "TryCast" || !bases[i].IsGenericMethodDefinition || bases[i].GetParameters().Length != 0)
                        continue;
                    try { _tryCast = bases[i].MakeGenericMethod(new System.Type[] { _lvType }); }
                    catch { _tryCast = null; }
                    break;
                }
                _lvIl2CppType = Il2CppInterop.Runtime.Il2CppType.From(_lvType, false);
                Present = _lvIl2CppType != null;
                if (Present)
                    MelonLogger.Msg("[FluidLab] FluidLab found: Tripods will wade through water, splash, boil it with the heat ray, and wrecks will sink.");
                else
                    MelonLogger.Warning("[FluidLab] FluidLab is installed but its liquids could not be looked up. Water support is off.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[FluidLab] Detection failed, water support is off: " + Unwrap(e).Message);
                // _detected may already be true by now, so a failure here is not retried.
                Present = false;
            }
        }

        private static void Scan()
        {
            // Cleared first, so a scan that throws leaves whatever it had collected before the
            // failure.
            Volumes.Clear();
            try
            {
                // During the first 30 s after a load every scan searches, which picks up volumes
                // that appear late; after that, a search runs every SearchSeconds.
                if (_searchTimer <= 0f || _sinceLoad < 30f)
                {
                    _searchTimer = SearchSeconds;
                    _found.Clear();
                    _foundManaged.Clear();
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> all = UnityEngine.Object.FindObjectsOfType(_lvIl2CppType);
                    if (all != null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            UnityEngine.Object o = all[i];
                            if (o == null)
                                continue;
                            UnityEngine.Behaviour b = o.TryCast<UnityEngine.Behaviour>();
                            if (b == null)
                                continue;
                            object man = null;
                            if (_tryCast != null)
                            {
                                try { man = _tryCast.Invoke(o, null); }
                                catch { man = null; }
                            }
                            _found.Add(b);
                            // Added even when it is null, so the two lists stay index-aligned.
                            _foundManaged.Add(man);
                        }
                    }
                }
                for (int i = 0; i < _found.Count; i++)
                {
                    UnityEngine.Behaviour b = _found[i];
                    // Destroyed behaviours compare equal to null under Unity's overloaded equality
                    // and are skipped, as are disabled ones.
                    if (b == null || !b.isActiveAndEnabled)
                        continue;
                    Volume v;
                    // Measured again on every scan, so moving or resized volumes are tracked
                    // between searches.
                    if (!Build(b, _foundManaged[i], out v))
                        continue;
                    Volumes.Add(v);
                }
                // Success resets the count, so only four failures in a row mark the bridge as
                // broken.
                _scanErrors = 0;
            }
            catch (Exception e)
            {
                _scanErrors++;
                if (_scanErrors >= 4)
                {
                    _broken = true;
                    MelonLogger.Warning("[FluidLab] Could not read FluidLab's liquids (water support is off this session): " + Unwrap(e).Message);
                }
            }
            if (Volumes.Count != _lastLoggedCount)
            {
                _lastLoggedCount = Volumes.Count;
                // Logged only when the count changes, and when it is zero only if Main.Verbose is
                // set.
                if (Volumes.Count > 0 || Main.Verbose)
                    MelonLogger.Msg("[FluidLab] " + Status());
            }
        }

        /// <summary>
        /// Measures a volume in order of preference: a BoxCollider, which also enables the exact
        /// rotated-box test in Covers; then any other collider's bounds; then the add-on's
        /// WorldCenter and WorldSize. Boxes under 0.3 m across, under 0.05 m tall, or over 50000 m
        /// on any axis are rejected.
        /// </summary>
        private static bool Build(UnityEngine.Behaviour b, object managed, out Volume v)
        {
            v = default(Volume);
            v.Managed = managed;
            BoxCollider box = null;
            Collider col = null;
            try { box = b.GetComponent<BoxCollider>(); }
            catch { }
            if (box == null)
            {
                try { col = b.GetComponent<Collider>(); }
                catch { }
            }
            if (box != null)
            {
                Transform tr = box.transform;
                v.Oriented = true;
                v.WorldToLocal = tr.worldToLocalMatrix;
                v.LocalCenter = box.center;
                Vector3 sz = box.size;
                // The size is made absolute so a negative size cannot flip the half-extent test in
                // Covers.
                v.LocalHalf = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z)) * 0.5f;
                v.Box = box.bounds;
            }
            else if (col != null)
            {
                v.Box = col.bounds;
            }
            else if (managed != null && _pCenter != null && _pSize != null)
            {
                try
                {
                    Vector3 c = (Vector3)_pCenter.GetValue(managed);
                    Vector3 sz = (Vector3)_pSize.GetValue(managed);
                    v.Box = new Bounds(c, new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z)));
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            Vector3 size = v.Box.size;
            if (size.x < 0.3f || size.z < 0.3f || size.y < 0.05f)
                return false;
            if (size.x > 50000f || size.y > 50000f || size.z > 50000f)
                return false;
            // Top and Bottom always come from the world axis-aligned bounds, even for rotated
            // boxes.
            v.Top = v.Box.max.y;
            v.Bottom = v.Box.min.y;
            v.Kind = KindOf(b, managed);
            return true;
        }

        /// <summary>
        /// Checks in priority order: the splash effect barcode text (lava, then acid, then water or
        /// splash), then the nearest reference density, then the object name. Falls back to water.
        /// </summary>
        private static LiquidKind KindOf(UnityEngine.Behaviour b, object managed)
        {
            try
            {
                if (managed != null && _pSplashVfx != null)
                {
                    string s = _pSplashVfx.GetValue(managed) as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (s.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0)
                            return LiquidKind.Lava;
                        if (s.IndexOf("Acid", StringComparison.OrdinalIgnoreCase) >= 0)
                            return LiquidKind.Acid;
                        if (s.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Splash", StringComparison.OrdinalIgnoreCase) >= 0)
                            return LiquidKind.Water;
                    }
                }
                // When the density property exists, the result is always decided here unless
                // reading it throws, so object names are then never checked. Example: a density of
                // 2000 is 1000 from water, 1100 from lava and 700 from acid, so it is acid; ties
                // go to water.
                if (managed != null && _pDensity != null)
                {
                    float d = Convert.ToSingle(_pDensity.GetValue(managed));
                    float dw = Mathf.Abs(d - _densWater);
                    float dl = Mathf.Abs(d - _densLava);
                    float da = Mathf.Abs(d - _densAcid);
                    if (dl < dw && dl < da) return LiquidKind.Lava;
                    if (da < dw && da < dl) return LiquidKind.Acid;
                    return LiquidKind.Water;
                }
            }
            catch { }
            try
            {
                string n = b.gameObject.name;
                if (n.IndexOf("lava", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("magma", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LiquidKind.Lava;
                if (n.IndexOf("acid", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LiquidKind.Acid;
            }
            catch { }
            return LiquidKind.Water;
        }

        /// <summary>
        /// Rejects cheaply against the world axis-aligned footprint first. Non-rotated volumes pass
        /// on their footprint alone, and callers handle height.
        /// </summary>
        private static bool Covers(ref Volume v, Vector3 p)
        {
            Bounds b = v.Box;
            if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z)
                return false;
            if (!v.Oriented)
                return true;
            // The height is clamped to just inside the span so this test only checks the
            // footprint; for a box turned 45 degrees, a point in a corner of the enclosing box
            // passes the first test but fails here.
            Vector3 probe = new Vector3(p.x, Mathf.Clamp(p.y, v.Bottom + 0.02f, v.Top - 0.02f), p.z);
            Vector3 local = v.WorldToLocal.MultiplyPoint3x4(probe) - v.LocalCenter;
            // Allows 2% slack on each half extent, plus 0.05 m on y.
            return Mathf.Abs(local.x) <= v.LocalHalf.x * 1.02f && Mathf.Abs(local.y) <= v.LocalHalf.y * 1.02f + 0.05f && Mathf.Abs(local.z) <= v.LocalHalf.z * 1.02f;
        }

        /// <summary>
        /// Tries a public static field first, then a property, and leaves value unchanged if the
        /// member is missing or cannot be converted to float.
        /// </summary>
        private static void ReadStatic(Type t, string name, ref float value)
        {
            if (t == null)
                return;
            try
            {
                System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (f != null)
                {
                    value = Convert.ToSingle(f.GetValue(null));
                    return;
                }
                System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (p != null)
                    value = Convert.ToSingle(p.GetValue(null));
            }
            catch { }
        }

        /// <summary>
        /// Removes the wrappers that reflection Invoke puts around exceptions, so log messages show
        /// the add-on's own exception.
        /// </summary>
        private static Exception Unwrap(Exception e)
        {
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e;
        }

        /// <summary>
        /// A snapshot of one volume as measured by the latest scan. Managed may be null.
        /// WorldToLocal, LocalCenter and LocalHalf are meaningful only when Oriented is true, which
        /// happens only for BoxCollider volumes.
        /// </summary>
        private struct Volume
        {
            public object Managed;

            public bool Oriented;

            public UnityEngine.Matrix4x4 WorldToLocal;

            public Vector3 LocalCenter;

            public Vector3 LocalHalf;

            public Bounds Box;

            public float Top;

            public float Bottom;

            public LiquidKind Kind;
        }
    }
}
