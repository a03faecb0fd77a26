/*
 * Keeps a 24 hour clock and turns it into a darkness value and a tinted overlay. Tick advances the
 * hour while the cycle is on, derives night and dusk amounts from a sun curve, and colours a small
 * sphere around the main camera by them. EnsureShell builds the sphere and material on first need
 * and rebuilds the sphere when the main camera changes. The sphere is hidden when the tint is
 * negligible, and any exception sets _failed, which stops all later ticks.
 */
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// Day and night. A small sphere parented to the head camera, drawn with culling off, is tinted dusk
    /// orange or night blue and faded in by the time of day. It is a friendly filter, not a horror game.
    /// </summary>
    public static class DayNight
    {
        // the clock. when the cycle is on the day goes by on its own.
        public static bool CycleOn = false;
        public static float CycleMinutes = 20f;   // real minutes for a full day when the cycle is on
        /// <summary>
        /// Hour of day in 0..24, wrapped by SetHour and by the cycle.
        /// </summary>
        public static float Hour = 12f;

        public static float Darkness { get; private set; }
        /// <summary>
        /// Darkness holds the night amount from Tick, from 0 by day to 1 in deep night.
        /// </summary>
        public static bool IsNight => Darkness > 0.45f;

        // how dark night gets, 0 none at all to 1 as dark as this gets
        public static float NightDarkness = 0.82f;

        private static readonly Color DuskTint = new Color(0.55f, 0.22f, 0.07f);
        private static readonly Color NightTint = new Color(0.010f, 0.016f, 0.045f);

        private static GameObject _shell;
        private static Material _mat;
        private static Transform _cam;
        /// <summary>
        /// Set on any exception or a missing material, after which Tick does nothing.
        /// </summary>
        private static bool _failed;

        public static void SetHour(float h)
        {
            // For example, 25.5 wraps to 1.5 and logs 01:30.
            Hour = Mathf.Repeat(h, 24f);
            MelonLogger.Msg("[DayNight] Time of day: " + Mathf.FloorToInt(Hour).ToString("00") + ":" + Mathf.FloorToInt(Hour % 1f * 60f).ToString("00"));
        }

        public static void Tick(float dt)
        {
            if (_failed) return;
            try
            {
                // A day lasts CycleMinutes·60 real seconds, floored at 0.5 s, so at 20 minutes
                // each second adds 0.02 hours.
                if (CycleOn) Hour = Mathf.Repeat(Hour + dt * 24f / Mathf.Max(0.5f, CycleMinutes * 60f), 24f);
                // sun is 0 at 6 and 18, 1 at noon and -1 at midnight.
                float sun = Mathf.Sin((Hour - 6f) / 12f * Mathf.PI); // up at noon, down at midnight
                // Night is 0 above sun 0.22 and 1 below -0.12, smoothstepped in between. Dusk
                // peaks at sun 0.06, fades to 0 at 0.22 either side and is reduced by night. At
                // that peak, night is about 0.46 and dusk about 0.54, so the strength is about
                // 0.54 with NightDarkness at 0.82.
                float night = 1f - Smooth(-0.12f, 0.22f, sun);
                float dusk = Mathf.Clamp01(1f - Mathf.Abs(sun - 0.06f) / 0.22f) * (1f - night);
                Darkness = night;
                float strength = night * Mathf.Clamp01(NightDarkness) + dusk * 0.30f;
                Color c = Color.Lerp(DuskTint, NightTint, night);
                // Below this strength the sphere is hidden rather than drawn almost clear, as at
                // midday, when strength is 0.
                if (strength < 0.004f)
                {
                    if (_shell != null && _shell.activeSelf) _shell.SetActive(false);
                    return;
                }
                if (!EnsureShell()) return;
                if (!_shell.activeSelf) _shell.SetActive(true);
                c.a = strength;
                _mat.color = c;
            }
            catch (System.Exception ex) { _failed = true; MelonLogger.Warning("[DayNight] Turned off: " + ex.Message); }
        }

        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static bool EnsureShell()
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            if (_mat == null)
            {
                _mat = AssetLoader.CreateSafeMaterial(null, Color.black, "DayNight_Mat");
                if (_mat == null) { _failed = true; MelonLogger.Warning("[DayNight] No shader for the night filter."); return false; }
                // Turning culling off lets the inside of the sphere draw, since the camera sits
                // within it at its centre.
                if (_mat.HasProperty("_Cull")) _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _mat.renderQueue = 2950;
                _mat.hideFlags = HideFlags.HideAndDontSave;
            }
            // A new sphere is made when there is none or the main camera's transform has changed,
            // and the old one is destroyed first.
            if (_shell == null || _cam != cam.transform)
            {
                if (_shell != null) Object.Destroy(_shell);
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "TripodInvasion_DayNight";
                Collider col = go.GetComponent<Collider>();
                // The collider is removed so the sphere around the head collides with nothing.
                if (col != null) Object.Destroy(col);
                go.transform.SetParent(cam.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localScale = Vector3.one * 0.2f;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                _shell = go;
                _cam = cam.transform;
            }
            return true;
        }

        /// <summary>
        /// Dropping both references makes the next EnsureShell build a fresh sphere on the new main
        /// camera.
        /// </summary>
        public static void OnSceneLoaded()
        {
            // the old camera parenting does not survive a scene change
            _shell = null;
            _cam = null;
        }
    }
}
