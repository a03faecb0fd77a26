/*
 * Fades registered renderers, line tracers and particle bursts toward the scene's haze as they get
 * farther from the viewer, and decides when a distant thing may be removed unseen. Amount turns a
 * distance into a 0..1 hidden fraction from the game's fog mode, or from an exponential-squared
 * haze built on EffectDensity when fog is off, and HazeColor gives the colour to blend into.
 * Register queues renderers that Tick re-tints in rotating batches every 0.1 s through one shared
 * MaterialPropertyBlock, while Tracer and EmitFogged tint on each call.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Tripod_invasion;

/// <summary>
/// Makes things we create match the FOG the game shows at distance.
///
/// A tripod has to fade where the player's atmosphere is thick, so this reads the game's standard
/// fog (RenderSettings) and blends toward the fog colour. Lasers, flames, rockets and explosions
/// go through here as well.
/// </summary>
public static class FogFade
{
    /// <summary>Per-metre haze strength used when the game sets no fog of its own.</summary>
    public static float EffectDensity = 0.0011f;

    /// <summary>Master switch for the fog fade.</summary>
    public static bool Enabled = true;

    // Registered tripod renderers, fade-as-they-get-far-from-the-camera. One fade value per renderer.
    private struct Entry { public Renderer R; public Color Base; }
    /// <summary>
    /// Appended to by Register and shrunk only by Tick's compaction or by Clear; the same renderer
    /// registered twice gets two entries.
    /// </summary>
    private static readonly List<Entry> _list = new List<Entry>();
    /// <summary>
    /// Shader property IDs are looked up once; Tick writes the tint under both names so a shader
    /// that reads either one picks it up.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static MaterialPropertyBlock _mpb;
    private static float _t;

    // Distance (m) AT which a renderer vanishes: where the player's own fog finishes with it.
    // Clamped so no fog (or an absurd one) leaves them popping.
    public static float VanishDistance()
    {
        // Stays at 2600 when fog is off or a RenderSettings read throws.
        float d = 2600f;
        try
        {
            if (RenderSettings.fog)
            {
                switch (RenderSettings.fogMode)
                {
                    case FogMode.Exponential: d = 3.9f / Mathf.Max(RenderSettings.fogDensity, 1e-5f); break; // opacity ~2% left at the edge
                    // At d = 2 / density the exponential-squared term is 4, so Amount gives 1 -
                    // e^-4, about 0.98 hidden.
                    case FogMode.ExponentialSquared: d = 2f / Mathf.Max(RenderSettings.fogDensity, 1e-5f); break;
                    default: d = RenderSettings.fogEndDistance; break;
                }
            }
        }
        catch { }
        // Example: exponential fog with density 0.02 gives 3.9 / 0.02 = 195 m, raised to 350; a
        // linear end of 10000 m is cut to 4000.
        return Mathf.Clamp(d, 350f, 4000f);
    }

    /// <summary>
    /// True once a thing may quietly vanish: out of the player's view, or plainly buried in their
    /// fog. Measured against the camera's real view box (with a margin), so a thing still drawn
    /// next to the screen edge is not pulled out from under where someone is looking.
    /// </summary>
    public static bool CanVanish(Vector3 p)
    {
        try
        {
            Camera c = Camera.main;
            if (c == null) return true;
            float dist = Vector3.Distance(c.transform.position, p);
            if (dist > VanishDistance() * 0.95f) return true; // buried in THEIR fog: deep inside it, no pop
            Vector3 v = c.WorldToViewportPoint(p);
            // The view box is widened by 0.15 of the screen on each side and must be in front of
            // the camera (z > 0); a thing outside it must also be over 450 m away, so nearby
            // things behind the player are kept.
            return !(v.z > 0f && v.x > -0.15f && v.x < 1.15f && v.y > -0.15f && v.y < 1.15f) && dist > 450f;
        }
        catch { return true; }
    }

    /// <summary>How hidden something at <paramref name="dist"/> is, 0 clear .. 1 hidden. Follows Unity's fog curves.</summary>
    public static float Amount(float dist)
    {
        float a;
        if (RenderSettings.fog)
        {
            switch (RenderSettings.fogMode)
            {
                case FogMode.Exponential: a = 1f - Mathf.Exp(-dist * RenderSettings.fogDensity); break;
                case FogMode.ExponentialSquared: float e = dist * RenderSettings.fogDensity; a = 1f - Mathf.Exp(-e * e); break;
                // Linear fog gives 0 at or before the start distance and 1 at or past the end,
                // e.g. start 100, end 500 and 300 m gives 0.5.
                default: a = Mathf.InverseLerp(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, dist); break;
            }
        }
        else
        {
            // No fog set at all: use the effect model's own exponential-squared haze.
            float e = dist * EffectDensity;
            // Example: at 1000 m, e = 1.1 and a = 1 - e^-1.21, about 0.70.
            a = 1f - Mathf.Exp(-e * e);
        }
        return Mathf.Clamp01(a);
    }

    /// <summary>The colour it should fade to: whatever haze is actually there.</summary>
    public static Color HazeColor()
    {
        if (RenderSettings.fog) return RenderSettings.fogColor; // the game's own: blend INTO what's visible
        // No fog: read the atmosphere from the world's sky / equator ambient blend.
        Color c = Color.Lerp(RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor, 0.5f);
        // An ambient too dark to read (brightest channel under 0.05) is replaced by a fixed grey.
        if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.05f) c = new Color(0.45f, 0.48f, 0.52f); // no tuning yet
        if (DayNight.IsNight) c *= 0.25f; // a night haze is darker, not white
        return c;
    }

    /// <summary>Register a tripod renderer's glow colour; the fade scales it down with distance.</summary>
    public static void Register(Renderer r, Color baseTint)
    {
        // Nothing is queued while the fade is switched off, so renderers registered then are never
        // faded later.
        if (r == null || !Enabled) return;
        _list.Add(new Entry { R = r, Base = baseTint });
    }

    // The fade runs on a limited number of renderers per tick, rotating through the list - the list
    // can hold entries for tripods that have since been destroyed, so it is compacted as it goes.
    private static int _cursor;

    public static void Tick(float dt)
    {
        if (!Enabled || _list.Count == 0) return;
        // The body runs at most once per 0.1 s of the dt passed in, whatever the frame rate.
        _t -= dt;
        if (_t > 0f) return;
        _t = 0.1f;
        Camera c = Camera.main;
        if (c == null) return;
        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        Vector3 camPos = c.transform.position;
        Color haze = HazeColor();
        // The budget is fixed before any removals, so a removed entry still uses a slot; with 300
        // entries a full pass takes three batches, 0.3 s.
        int budget = Mathf.Min(_list.Count, 120); // at most 120 renderers per tenth-second
        for (int k = 0; k < budget; k++)
        {
            if (_list.Count == 0) break;
            if (_cursor >= _list.Count) _cursor = 0;
            var en = _list[_cursor];
            // Destroyed renderers compare equal to null; removing at the cursor slides the next
            // entry into its place, which is why the cursor does not advance.
            if (en.R == null) { _list.RemoveAt(_cursor); continue; }
            try
            {
                float dist = Vector3.Distance(camPos, en.R.bounds.center);
                float f = Amount(dist);
                // The colour target keeps the base alpha, so this step only shifts the hue;
                // opacity is set next and at f = 1 keeps 0.15 of the base alpha.
                Color to = Color.Lerp(en.Base, new Color(haze.r, haze.g, haze.b, en.Base.a), f);
                to.a = en.Base.a * (1f - 0.85f * f); // toward TRANSPARENT (not just toward haze-white) so the fog actually takes the thing away
                en.R.GetPropertyBlock(_mpb);
                _mpb.SetColor(ColorId, to);
                _mpb.SetColor(BaseColorId, to);
                en.R.SetPropertyBlock(_mpb);
            }
            catch { _list.RemoveAt(_cursor); continue; }
            _cursor++;
        }
    }

    /// <summary>Forget everything (new wave). Stale ones are compacted during the rotating fade.</summary>
    public static void Clear() { _list.Clear(); _cursor = 0; }

    /// <summary>
    /// Re-tints a line tracer in place, fading AND greying toward the player's fog.
    /// </summary>
    public static void Tracer(LineRenderer lr, Vector3 at, float headAlpha = 1f)
    {
        if (lr == null) return;
        Color head = new Color(1f, 0.95f, 0.82f, headAlpha), tail = new Color(1f, 0.42f, 0.1f, 0f);
        // Transparent, not merely the haze's COLOUR: against a dark fog only a black laser would look gone.
        if (Enabled && ExplosionVFX.TryGetPlayerHead(out Vector3 camPos))
        {
            float f = Amount(Vector3.Distance(camPos, at));
            if (f > 0.02f)
            {
                Color haze = HazeColor();
                // Both ends blend toward haze with zero alpha, so at f = 1 the whole line is
                // invisible.
                head = Color.Lerp(head, new Color(haze.r, haze.g, haze.b, 0f), f);
                tail = Color.Lerp(tail, new Color(haze.r, haze.g, haze.b, 0f), f);
            }
        }
        // The tail colour goes on the line's start point and the head colour on its end point.
        lr.startColor = tail; lr.endColor = head;
    }

    // Each system's own START colours, captured once; a hazed emit is a short emit with
    // the system's own colours put straight back afterwards. Keyed by instance id on purpose:
    // Unity object equality is not a safe identity in a long-lived dictionary.
    private static readonly Dictionary<int, Color[]> _psBase = new Dictionary<int, Color[]>();

    /// <summary>
    /// Emits <paramref name="n"/> particles from <paramref name="ps"/> TINTED toward the player's
    /// fog by how hidden <paramref name="at"/> is, so a distant burst puffs grey where it would have puffed orange.
    /// </summary>
    public static void EmitFogged(ParticleSystem ps, int n, Vector3 at)
    {
        if (ps == null || n <= 0) return;
        float f = 0f;
        if (Enabled && ExplosionVFX.TryGetPlayerHead(out Vector3 camPos))
            f = Amount(Vector3.Distance(camPos, at));
        // Near bursts (f at most 0.02), or no head position, skip the tinting and the colour cache
        // entirely.
        if (f <= 0.02f) { ps.Emit(n); return; }
        ParticleSystem.MainModule main = ps.main;
        int id = ps.GetInstanceID();
        // The system's start colours are captured on its first fogged emit and reused on every
        // later one.
        if (!_psBase.TryGetValue(id, out Color[] baseCols))
        {
            ParticleSystem.MinMaxGradient g = main.startColor;
            baseCols = new[] { g.colorMin, g.colorMax };
            if (baseCols[0].a <= 0f && baseCols[1].a <= 0f) baseCols = new[] { g.color, g.color };
            _psBase[id] = baseCols;
        }
        Color haze = HazeColor();
        // MainModule writes through to the system, so this changes the start colour for the
        // particles emitted next; each end keeps its own alpha.
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.Lerp(baseCols[0], new Color(haze.r, haze.g, haze.b, baseCols[0].a), f),
            Color.Lerp(baseCols[1], new Color(haze.r, haze.g, haze.b, baseCols[1].a), f));
        ps.Emit(n);
        // Particles already emitted keep the tinted colour they were born with; restoring here
        // leaves the system's own emission unchanged.
        main.startColor = new ParticleSystem.MinMaxGradient(baseCols[0], baseCols[1]);
    }
}
