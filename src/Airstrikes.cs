/*
 * Runs player-called air strikes from a BoneMenu page. Each menu entry goes through Call, which
 * stops when NetSync.BlockClientAction is true, enforces a per-kind cooldown stored as an absolute
 * Time.time in _readyAt, picks a target and hands it to MilitaryCounterAttack.BeginStrike. Most
 * kinds aim at the live Tripod nearest the camera's forward direction, while the MOAB kind aims at
 * the Tripod with the most neighbours. A separate Last Resort button is gated by a kill counter
 * fed through OnTripodKilled and by a minimum number of living Tripods, and it lives on the page
 * stored by BuildMenu. Tick throttles its check to every half second, and Reset clears the
 * counter, the cooldowns and the button.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// Player-called air support. Each strike type has its own cooldown and is aimed at the
    /// Tripod you are looking at; the MOAB goes for the largest group of Tripods.
    /// </summary>
    public static class Airstrikes
    {
        /// <summary>
        /// Counts Tripod kills since the Last Resort was last used; only a strike that actually
        /// starts through CallLastResort or a Reset sets it back to zero.
        /// </summary>
        private static int _killsSinceLastResort = 0;
        /// <summary>
        /// Tracks whether the Last Resort button is on the page, so Show and Hide do not add or
        /// remove it twice.
        /// </summary>
        private static bool _lastResortShown = false;
        /// <summary>
        /// The main page passed to BuildMenu; the Last Resort button is added here, and it stays
        /// null until BuildMenu runs.
        /// </summary>
        private static Page _page;
        /// <summary>
        /// The button added by ShowLastResort, kept so HideLastResort can remove that same element.
        /// </summary>
        private static Element _lastResortButton;
        /// <summary>
        /// Countdown in seconds until Tick does its next check.
        /// </summary>
        private static float _checkT = 0f;

        /// <summary>
        /// Kills needed before CallLastResort goes ahead, compared with the kill counter.
        /// </summary>
        public static int LastResortKills = 3;
        public static int LastResortMinTripods = 2;

        /// <summary>
        /// In degrees. PickTarget only considers Tripods strictly inside this angle.
        /// </summary>
        public static float LookCone = 30f;  // how far off-aim you can be and still call the right target

        /// <summary>
        /// Maps each kind to the Time.time at which it can be called again; a kind with no entry is
        /// ready.
        /// </summary>
        private static readonly Dictionary<StrikeKind, float> _readyAt = new Dictionary<StrikeKind, float>();

        /// <summary>
        /// Seconds a kind waits after a successful call; kinds not listed get 0, so they have no
        /// wait.
        /// </summary>
        private static float CooldownOf(StrikeKind k)
        {
            switch (k)
            {
                case StrikeKind.F22: return 25f;
                case StrikeKind.A10: return 30f;
                case StrikeKind.Hornets: return 35f;
                case StrikeKind.Reaper: return 20f;
                case StrikeKind.B52: return 75f;
                case StrikeKind.B2: return 90f;
                case StrikeKind.AC130: return 90f;
                case StrikeKind.HIMARS: return 60f;
                case StrikeKind.Apache: return 50f;
                case StrikeKind.LastResort: return 150f;
            }

            return 0f;
        }

        /// <summary>
        /// Display name used in notices; any kind not listed reads as The Last Resort.
        /// </summary>
        private static string NameOf(StrikeKind k)
        {
            switch (k)
            {
                case StrikeKind.F22: return "F-22 Raptor";
                case StrikeKind.A10: return "A-10 Warthog";
                case StrikeKind.Hornets: return "F/A-18 Super Hornets";
                case StrikeKind.Reaper: return "MQ-9 Reaper";
                case StrikeKind.B52: return "B-52 carpet bombing";
                case StrikeKind.B2: return "B-2 Spirit";
                case StrikeKind.AC130: return "AC-130 gunship";
                case StrikeKind.HIMARS: return "HIMARS rocket barrage";
                case StrikeKind.Apache: return "Apache Hellfire run";
                case StrikeKind.LastResort: return "The MOAB";
            }

            return "The Last Resort";
        }

        public static void BuildMenu(Page main)
        {
            // Stored so ShowLastResort can add its button to this same page later.
            _page = main;

            Page called = main.CreatePage("CALL AIRSTRIKE", new Color(1f, 0.45f, 0.15f));
            called.CreateFunction("F-22 Raptor (missiles)", new Color(0.75f, 0.8f, 0.9f), () => Call(StrikeKind.F22));
            called.CreateFunction("A-10 Warthog (gun run)", new Color(0.6f, 0.75f, 0.45f), () => Call(StrikeKind.A10));
            called.CreateFunction("F/A-18 Super Hornets (bombs)", new Color(0.7f, 0.75f, 0.8f), () => Call(StrikeKind.Hornets));
            called.CreateFunction("MQ-9 Reaper (Hellfire)", new Color(0.8f, 0.8f, 0.8f), () => Call(StrikeKind.Reaper));
            called.CreateFunction("B-52 Carpet Bombing", new Color(1f, 0.7f, 0.3f), () => Call(StrikeKind.B52));
            called.CreateFunction("B-2 Spirit (heavy bomb)", new Color(0.55f, 0.55f, 0.6f), () => Call(StrikeKind.B2));
            // The last four entries are wrapped by SpikeTrace.Timed under a label rather than
            // passed as bare lambdas.
            called.CreateFunction("AC-130 Gunship (orbits and fires)", new Color(0.62f, 0.64f, 0.6f), SpikeTrace.Timed("AC-130", () => Call(StrikeKind.AC130)));
            called.CreateFunction("HIMARS Rocket Barrage", new Color(0.9f, 0.6f, 0.3f), SpikeTrace.Timed("HIMARS", () => Call(StrikeKind.HIMARS)));
            called.CreateFunction("Apache Hellfire Run", new Color(0.5f, 0.6f, 0.45f), SpikeTrace.Timed("Apache run", () => Call(StrikeKind.Apache)));
            called.CreateFunction("MOAB (C-130 drop)", new Color(1f, 0.35f, 0.2f), SpikeTrace.Timed("MOAB", () => Call(StrikeKind.LastResort)));
        }

        public static void OnTripodKilled()
        {
            _killsSinceLastResort++;
        }

        public static void Tick(float dt)
        {
            // Throttle: with dt of 0.016 the rest of the method runs about once every 31 frames,
            // or every half second.
            _checkT -= dt;
            if (_checkT > 0f)
            {
                return;
            }

            _checkT = 0.5f;

            try
            {
                // The show or hide decision below depends only on this flag and on
                // _lastResortShown.
                bool ready = false;
                if (ready && !_lastResortShown)
                {
                    ShowLastResort();
                }
                else if (!ready && _lastResortShown)
                {
                    HideLastResort();
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Airstrike] " + ex.Message);
                // After an exception the next check waits 5 s instead of 0.5 s, so a repeating
                // error is not logged twice a second.
                _checkT = 5f;
            }
        }

        public static void Reset()
        {
            _killsSinceLastResort = 0;
            _readyAt.Clear();
            // HideLastResort returns early when the button is not shown, so Reset can be called at
            // any time.
            HideLastResort();
        }

        private static void ShowLastResort()
        {
            // Before BuildMenu there is no page to add to, so _lastResortShown stays false and a
            // later check can try again.
            if (_page == null)
            {
                return;
            }

            _lastResortShown = true;
            _lastResortButton = _page.CreateFunction("The Last Resort", new Color(1f, 0.15f, 0.1f), () => CallLastResort());
            UberpodCage.Notify("THE LAST RESORT", "BoneMenu > Tripod Invasion > The Last Resort is ready. Use it while they're together.");
            MelonLogger.Msg("[Airstrike] *** The Last Resort is available. ***");
            PlayAlert();
        }

        private static void HideLastResort()
        {
            if (!_lastResortShown)
            {
                return;
            }

            // The flag is cleared before Remove, so even if Remove throws, the state reads as
            // hidden and the reference is dropped.
            _lastResortShown = false;
            try
            {
                if (_page != null && _lastResortButton != null)
                {
                    _page.Remove(_lastResortButton);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Airstrike] Could not hide The Last Resort: " + ex.Message);
            }

            _lastResortButton = null;
        }

        private static void PlayAlert()
        {
            // A short alert tone.
            AudioClip clip = AssetLoader.GetClip("siren");
            if (clip == null)
            {
                return;
            }

            GameObject obj = new GameObject("LastResortAlert");
            AudioSource src = obj.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the tone non-positional, so it is heard at the same level
            // wherever the listener stands.
            src.spatialBlend = 0f; // 2D
            src.volume = 0.35f;
            src.pitch = 0.9f;
            src.clip = clip;
            src.Play();
            // The temporary object is destroyed after 3 s, which also cuts off any part of the
            // clip that runs longer.
            UnityEngine.Object.Destroy(obj, 3f);
        }

// Starts a strike run against the chosen Tripod and puts that strike type on cooldown.
public static void Call(StrikeKind kind)
{
    try
    {
        if (NetSync.BlockClientAction())
        {
            return;
        }

        float now = UnityEngine.Time.time;
        float ready;
        // Example: F-22 called at t = 100 is ready at 125; a call at 112.3 reports CeilToInt(12.7)
        // = 13 s and does nothing else.
        if (_readyAt.TryGetValue(kind, out ready) && now < ready)
        {
            UberpodCage.Notify("AIRSTRIKE", NameOf(kind) + " is rearming: " + UnityEngine.Mathf.CeilToInt(ready - now) + " s.");
            return;
        }

        // Which Tripod gets the call
        TripodController target = kind == StrikeKind.LastResort ? PickClusterTarget() : PickTarget();
        if (target == null)
        {
            UberpodCage.Notify("AIRSTRIKE", "No Tripods to hit.");
            return;
        }

        // A null from BeginStrike means no run started; the return comes before _readyAt is set,
        // so the cooldown is not spent.
        if (MilitaryCounterAttack.BeginStrike(kind, target) == null)
        {
            return;
        }

        _readyAt[kind] = now + CooldownOf(kind);
        if (kind == StrikeKind.LastResort)
        {
            Radio.Say("radio_last_resort_drop", 20f);
        }
        // HIMARS and Apache calls show no notice from this method.
        if (kind != StrikeKind.HIMARS && kind != StrikeKind.Apache)
        {
            UberpodCage.Notify("AIRSTRIKE", NameOf(kind) + (kind == StrikeKind.AC130 ? " on station! It will circle and fire." : kind == StrikeKind.LastResort ? " is coming. Get to cover!" : " inbound! Coming in over your head."));
        }
    }
    catch (Exception ex)
    {
        // Logs the whole exception, not just its message as Tick does.
        MelonLogger.Warning("[Airstrike] " + ex);
    }
}
/// <summary>
/// Checks run in order: network block, kill count, living Tripods, then target. Example: with
/// LastResortKills at 3 and one kill, it asks for 2 more. This path neither reads nor writes
/// _readyAt, so it is separate from the MOAB menu entry's cooldown.
/// </summary>
private static void CallLastResort()
{
    try
    {
        if (NetSync.BlockClientAction())
        {
            return;
        }

        if (_killsSinceLastResort < LastResortKills)
        {
            UberpodCage.Notify("THE LAST RESORT", "Kill " + (LastResortKills - _killsSinceLastResort) + " more Tripods first.");
            return;
        }

        if (Main.CountAliveTripods() < LastResortMinTripods)
        {
            UberpodCage.Notify("THE LAST RESORT", "It needs at least " + LastResortMinTripods + " Tripods walking around.");
            return;
        }

        TripodController target = PickClusterTarget();
        if (target == null || MilitaryCounterAttack.BeginStrike(StrikeKind.LastResort, target) == null)
        {
            return;
        }

        // The counter and the button are reset only after BeginStrike returns non-null, so a
        // failed start keeps the kills earned.
        _killsSinceLastResort = 0;
        HideLastResort();
        Radio.Say("radio_last_resort", 5f);
        UberpodCage.Notify("THE LAST RESORT", "Authorized. Get to cover!");
    }
    catch (Exception ex)
    {
        MelonLogger.Warning("[Airstrike] " + ex);
    }
}

        // The Tripod closest to where you're looking, so you steer the strike with your aim.
        private static TripodController PickTarget()
        {
            if (Camera.main != null)
            {
                Vector3 from = Camera.main.transform.position;
                Vector3 fwd = Camera.main.transform.forward;
                TripodController best = null;
                // Starting at the cone limit means a Tripod must be strictly under 30 degrees.
                // Example: Tripods at 12 and 20 degrees pick the one at 12; Tripods at 35 and 50
                // degrees pick neither.
                float bestAngle = LookCone;
                List<TripodController> tripods = Main.ActiveTripods;
                for (int i = 0; i < tripods.Count; i++)
                {
                    TripodController t = tripods[i];
                    if (t == null || t.IsDead)
                    {
                        continue;
                    }

                    // Vector3.Angle gives the unsigned angle in degrees, 0 to 180, between the
                    // view direction and the line to the Tripod's aim point.
                    float a = Vector3.Angle(fwd, t.GetAimPoint() - from);
                    if (a < bestAngle)
                    {
                        bestAngle = a;
                        best = t;
                    }
                }

                if (best != null)
                {
                    return best;
                }
            }

            // Used when there is no main camera or no live Tripod inside the cone.
            return Main.GetNearestActiveTripod();
        }

        // The Tripod with the most others close to it, so the MOAB hits a group.
        private static TripodController PickClusterTarget()
        {
            TripodController best = null;
            // Starting at -1 lets the first live Tripod win even with zero neighbours. Ties keep
            // the earlier one because the test is a strict greater-than.
            int bestCount = -1;
            List<TripodController> tripods = Main.ActiveTripods;
            for (int i = 0; i < tripods.Count; i++)
            {
                TripodController t = tripods[i];
                if (t == null || t.IsDead)
                {
                    continue;
                }

                int near = 0;
                // Compares every pair, so the work grows with the square of the Tripod count.
                for (int j = 0; j < tripods.Count; j++)
                {
                    TripodController u = tripods[j];
                    if (u == null || u.IsDead || u == t)
                    {
                        continue;
                    }

                    Vector3 d = u.GroundPosition - t.GroundPosition;
                    // Height is dropped, so only the horizontal distance is compared with
                    // LastResortRadius. Example: A and B within the radius, C far away gives A 1,
                    // B 1 and C 0, and A is picked.
                    d.y = 0f;
                    if (d.magnitude <= MilitaryCounterAttack.LastResortRadius)
                    {
                        near++;
                    }
                }

                if (near > bestCount)
                {
                    bestCount = near;
                    best = t;
                }
            }

            // Used when no live Tripod is in the list.
            return best ?? PickTarget();
        }
    }
}
