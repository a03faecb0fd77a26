using System;
using BoneLib.BoneMenu;
using UnityEngine;

#if !MOVIE_MOD
namespace Tripod_invasion
{
    // The buildout kit: new forces and the menu rows for all of them.
    //   * Movie counterattack, Full Ground and Full Air assault
    //   * C-17 airdrop of tanks and Humvees
    //   * Infantry squad that walks up and fights the Tripods
    //   * Player evac: a Black Hawk / Apache / Huey flying to the remembered
    //     spawn point
    internal static class NewForces
    {
        // ----------------------------------------------------- menu wiring

        public static void BuildMainButtons(Page main)
        {
            main.CreateFunction("Movie Counterattack (Humanity Loses)", new Color(0.85f, 0.2f, 0.15f), SpikeTrace.Timed("Movie Counterattack", () => Start(BattleMode.MovieLoss)));

            Page more = main.CreatePage("MORE MILITARY", new Color(0.35f, 0.85f, 0.45f), 0, true);
            more.CreateFunction("Full Ground Team Assault", new Color(0.55f, 0.75f, 0.40f), SpikeTrace.Timed("Ground Assault", () => Start(BattleMode.GroundAssault)));
            more.CreateFunction("Full Air Assault", new Color(0.60f, 0.80f, 1.00f), SpikeTrace.Timed("Air Assault", () => Start(BattleMode.AirAssault)));
            more.CreateFunction("C-17 Airdrop (Tanks + Humvees)", new Color(0.7f, 0.72f, 0.75f), SpikeTrace.Timed("C-17 Airdrop", () => { if (NetSync.BlockClientAction()) return; MilitaryCounterAttack.CallAirdrop(); }));
            more.CreateFunction("Infantry Squad", new Color(0.5f, 0.65f, 0.35f), SpikeTrace.Timed("Infantry Squad", Squad));
        }

        public static void BuildEvacButtons(Page rescue)
        {
            rescue.CreateFunction("Evac: Black Hawk to Spawn", new Color(0.55f, 0.6f, 0.45f), () => RescueMission.RequestEvac(AircraftKind.UH60));
            rescue.CreateFunction("Evac: Apache to Spawn (ride the wing)", new Color(0.45f, 0.5f, 0.4f), () => RescueMission.RequestEvac(AircraftKind.AH60));
            rescue.CreateFunction("Evac: Huey to Spawn", new Color(0.6f, 0.62f, 0.45f), () => RescueMission.RequestEvac(AircraftKind.UH1));
        }

        private static void Start(BattleMode mode)
        {
            try
            {
                if (NetSync.BlockClientAction()) return;
                // only the air assault may start without Tripods to counterattack
                if (mode != BattleMode.AirAssault && Main.GetNearestActiveTripod() == null)
                {
                    UberpodCage.Notify("MILITARY", "No Tripods to fight. Spawn one first.");
                    return;
                }

                // one battle at a time per mode: a second press must not stack a
                // second copy of the same assault.
                for (int i = 0; i < Main.ActiveMilitary.Count; i++)
                {
                    MilitaryCounterAttack m = Main.ActiveMilitary[i];
                    if (m != null && m.GetMode() == mode && mode != BattleMode.Airdrop)
                    {
                        UberpodCage.Notify("MILITARY", "That one is already going on.");
                        return;
                    }
                }
                MilitaryCounterAttack.BeginMode(mode, null);
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[NewForces] " + ex); }
        }

        private static void Squad()
        {
            Vector3 bodyCenter;
            TripodController t = Main.GetNearestActiveTripod();
            if (t == null)
            {
                UberpodCage.Notify("INFANTRY", "No Tripods to fight. Spawn one first.");
                return;
            }
            if (!Soldiers.Available)
            {
                UberpodCage.Notify("INFANTRY", "The soldier model (Soldier.vanim) isn't installed.");
                return;
            }

            // they come in from the player's side if we can find the player,
            // otherwise from behind the Tripod
            Vector3 mech = t.GroundPosition;
            Vector3 toward = ExplosionVFX.TryGetPlayerHead(out bodyCenter)
                ? new Vector3(bodyCenter.x - mech.x, 0f, bodyCenter.z - mech.z).normalized
                : -t.Forward;
            Vector3 at = mech + Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * toward * 280f;
            int n = Soldiers.SpawnSquad(at, t, 8, UnityEngine.Random.Range(120f, 160f));
            UberpodCage.Notify("INFANTRY", n > 0 ? n.ToString() + " soldiers moving up to engage." : "Nowhere dry to put them.");
        }

        // ------------------------------------------------------ memory

        // The evac helis need a point to land on. Shortly after every scene load
        // we remember where the player was standing.
        public static bool HaveSpawn;
        public static Vector3 SpawnPoint;
        private static float _sinceLoad;
        private static bool _spawnWanted = true;
        private static int _errors;

        public static void OnSceneLoaded()
        {
            HaveSpawn = false;
            _spawnWanted = true;
            _sinceLoad = 0f;
            Soldiers.ClearAll();
        }

        public static void Tick(float dt)
        {
            try { TickInner(dt); }
            catch (Exception ex)
            {
                if (++_errors <= 5)
                    MelonLoader.MelonLogger.Warning("[NewForces] " + ex);
            }
        }

        private static void TickInner(float dt)
        {
            if (_spawnWanted)
            {
                _sinceLoad += dt;
                Vector3 feet;
                if (_sinceLoad > 3f && UberpodCage.TryGetFeet(out feet))
                {
                    SpawnPoint = feet;
                    HaveSpawn = true;
                    _spawnWanted = false;
                    MelonLoader.MelonLogger.Msg("[NewForces] Spawn point remembered for the evac helicopters.");
                }
            }
            Soldiers.Tick(dt);
        }

        public static void FixedTick(float dt)
        {
        }

        public static void ClearAll()
        {
            Soldiers.ClearAll();
        }
    }
}
#endif
