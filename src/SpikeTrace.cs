/*
 * Measures how long the mod's named sections take within each frame and within physics steps, and
 * logs frames that hitched past 150 ms with the mod's share and its slowest parts. Begin starts a
 * frame, each Lap closes the section that ran since the previous Begin or Lap, and FixedBegin and
 * FixedLap do the same for physics; End then reports on the figures saved by the previous End and
 * saves the current ones. Running per-section totals feed TopSections, and Timed wraps button
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion;

/// <summary>
/// A spike log entry that names the part of this mod that was slow, and how much of a slow
/// frame was this mod at all.
///
/// Per-section stopwatches only (no object counting, no work besides reading stopwatches), so the
/// check itself stays far below the cost it is trying to find.
/// </summary>
static class SpikeTrace
{
    public static bool Enabled = true;

    static readonly Stopwatch _sw = new Stopwatch();
    static string _worst, _prevWorst;
    static double _worstMs, _prevWorstMs;
    static double _prevModMs;

    /// <summary>Start of a measured frame.</summary>
    public static void Begin() { _worst = null; _worstMs = 0; _sw.Restart(); }

    /// <summary>Ends the section called <paramref name="name"/>.</summary>
    public static void Lap(string name)
    {
        double ms = _sw.Elapsed.TotalMilliseconds;
        // Only the slowest section of the frame is kept for the spike message; every section adds
        // to the running totals.
        if (ms > _worstMs) { _worstMs = ms; _worst = name; }
        _totals.TryGetValue(name, out double run);
        _totals[name] = run + ms;
        _sw.Restart();
    }

    static readonly Dictionary<string, double> _totals = new Dictionary<string, double>();

    /// <summary>The top <paramref name="count"/> sections by average time per frame over
    /// <paramref name="frames"/> frames; resets the totals.</summary>
    public static string TopSections(int frames, int count)
    {
        // Example: a section totalling 50 ms over 100 frames is listed as 0.50 ms, with sections
        // sorted slowest first.
        if (_totals.Count == 0 || frames <= 0) return "";
        var list = new List<KeyValuePair<string, double>>(_totals);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < list.Count && i < count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(list[i].Key).Append(' ').Append((list[i].Value / frames).ToString("F2")).Append(" ms");
        }
        _totals.Clear();
        return sb.ToString();
    }

    static readonly Stopwatch _fsw = new Stopwatch();
    static double _fixedMs, _prevFixedMs;
    static string _fixedWorst, _prevFixedWorst;
    static double _fixedWorstMs, _prevFixedWorstMs;

    /// <summary>Start of a measured physics stretch.</summary>
    public static void FixedBegin() { _fsw.Restart(); }

    /// <summary>Ends the physics section called <paramref name="name"/>.</summary>
    public static void FixedLap(string name)
    {
        double ms = _fsw.Elapsed.TotalMilliseconds;
        // Physics time adds up over every step since the last End, which clears it.
        _fixedMs += ms;
        if (ms > _fixedWorstMs) { _fixedWorstMs = ms; _fixedWorst = name; }
        _fsw.Restart();
    }

    static int _gc2;
    static float _lastLog;
    static int _logged;

    /// <summary>
    /// The whole mod's frame is over: if the frame hitched, say HOW MUCH of it was this mod and
    /// the slowest parts of the mod, then keep this frame's figures for the next check.
    /// </summary>
    public static void End(double modMs)
    {
        if (!Enabled) return;
        try
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            int gc2 = GC.CollectionCount(2);
            // Compares the gen-2 collection count with the one seen at the previous End, so any
            // full collection in between is flagged.
            bool gc = gc2 != _gc2; _gc2 = gc2;
            // Logs only frames over 150 ms, after the first 30 s of play, at most 300 times, and
            // no closer than 0.5 s apart.
            if (frameMs > 150f && Time.realtimeSinceStartup > 30f && _logged < 300 && Time.realtimeSinceStartup - _lastLog > 0.5f)
            {
                _logged++; _lastLog = Time.realtimeSinceStartup;
                // The mod's share: the last recorded update time plus its physics steps.
                double ours = _prevModMs + _prevFixedMs;
                // Example: a 200 ms frame is MOSTLY THIS MOD when ours tops 100 ms, partly this
                // mod when it tops 40 ms, otherwise not this mod.
                string where = ours > frameMs * 0.5f ? "MOSTLY THIS MOD"
                             : ours > 40 ? "partly this mod" : "not this mod (the game, another mod, or the graphics card)";
                string msg = "[Spike] a frame took " + frameMs.ToString("F0") + " ms - " + where
                           + ". Tripod Invasion's share: " + ours.ToString("F0") + " ms";
                if (_prevWorst != null && _prevWorstMs > 5) msg += "; slowest part: " + _prevWorst + " " + _prevWorstMs.ToString("F0") + " ms";
                if (_prevFixedWorst != null && _prevFixedWorstMs > 5) msg += "; slowest physics part: " + _prevFixedWorst + " " + _prevFixedWorstMs.ToString("F0") + " ms";
                if (gc) msg += "; a full memory clean-up (GC) ran";
                MelonLogger.Msg(msg);
            }
        }
        catch { }
        // Saved after the check: unscaledDeltaTime read in the next End spans the frame that has
        // just run, so these figures are paired with it then.
        _prevModMs = modMs; _prevWorst = _worst; _prevWorstMs = _worstMs;
        _prevFixedMs = _fixedMs; _prevFixedWorst = _fixedWorst; _prevFixedWorstMs = _fixedWorstMs;
        _fixedMs = 0; _fixedWorst = null; _fixedWorstMs = 0;
    }

    /// <summary>
    /// Wraps a menu button so the log says how long the click TOOK to carry out, when it was slow.
    /// </summary>
    public static Action Timed(string name, Action a)
    {
        return () =>
        {
            Stopwatch s = Stopwatch.StartNew();
            // The finally block times the action even when it throws, and the exception still
            // reaches the caller.
            try { a(); }
            finally
            {
                double ms = s.Elapsed.TotalMilliseconds;
                if (Enabled && ms > 40) MelonLogger.Msg("[Spike] the \"" + name + "\" button took " + ms.ToString("F0") + " ms.");
            }
        };
    }
}
