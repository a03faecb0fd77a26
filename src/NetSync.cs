using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

#if !MOVIE_MOD
namespace Tripod_invasion
{
    // Multiplayer brain for the Tripod invasion.
    //
    // THE MODEL, IN ONE LINE: the lobby HOST is the brain, friends are watchers.
    //
    // The host owns every Tripod. It announces each one periodically and
    // broadcasts its state at StateRate; friends drive nothing locally - they
    // spawn puppets from the announcements and feed them the state stream
    // (TripodController.ReadNetState). Deaths, lightning strikes, military
    // counterattacks, nukes and "stop & clean" are forwarded the same way.
    //
    // Friends may hurt a Tripod: the damage rides here as a DAMAGE request to the
    // host. Solo play is unaffected: every entry point bails when Fusion isn't
    // loaded or no server is running.
    public static class NetSync
    {
        public const byte KSpawn = 1;        // tripod appears        [id][x,y,z,yaw,maxHp,shield,state,emergeT, uber]
        public const byte KState = 2;        // puppet state          [id][floats]
        public const byte KDeath = 3;        // topple begins         [id][legA,legB,fallX,fallZ]
        public const byte KDamage = 4;       // friend -> host        [id][amount,bypass]
        public const byte KLightning = 5;    // lightning hub strike  [x,y,z,bolts,interval]
        public const byte KMilitary = 6;     // counter-attack vs tripod [id]
        public const byte KNuke = 7;         // aimed nuke cosmetic   [x,y,z,dirX,dirZ]
        public const byte KClear = 8;        // stop & clean every tripod

        public const int MaxFloats = 48;

        public static float StateRate = 15f;
        public static float AnnounceInterval = 3f;

        private static readonly Dictionary<int, TripodController> _byId = new Dictionary<int, TripodController>();
        private static int _nextId = 1;
        private static float _stateTimer;
        private static float _announceTimer;
        private static readonly float[] _buf = new float[MaxFloats];

        // set by Main once Fusion is found
        public static bool FusionLoaded;

        // ----- public state -----

        public static bool InServer
        {
            get { if (!FusionLoaded) return false; try { return FusionBridge.HasServer(); } catch { return false; } }
        }

        // Client = in a lobby but we are NOT the host.
        public static bool IsClient
        {
            get
            {
                if (!FusionLoaded) return false;
                try { return FusionBridge.HasServer() && !FusionBridge.IsServer(); } catch { return false; }
            }
        }

        // Host = running the lobby's server right now.
        public static bool IsHostInServer
        {
            get
            {
                if (!FusionLoaded) return false;
                try { return FusionBridge.HasServer() && FusionBridge.IsServer(); } catch { return false; }
            }
        }

        // Friend-side guard for every control button. A Tripod invasion is ONE
        // shared battle run by the host, so a friend is told so instead of
        // starting a battle of their own.
        public static bool BlockClientAction()
        {
            if (!IsClient)
                return false;
            MelonLogger.Msg("[TripodNet] Only the lobby host can control the Tripod invasion.");
            return true;
        }

        // ----- host: tripod lifecycle -----

        // Gives the Tripod a net id and registers it, even in solo; the host
        // also announces it to the lobby.
        public static void OnTripodSpawned(TripodController t)
        {
            if (t == null) return;
            if (t.NetId == 0) t.NetId = _nextId++;
            _byId[t.NetId] = t;
            if (IsHostInServer)
                SendSpawn(t);
        }

        private static void SendSpawn(TripodController t)
        {
            Vector3 p = t.GroundPosition;
            _buf[0] = p.x; _buf[1] = p.y; _buf[2] = p.z;
            _buf[3] = t.NetSpawnYaw;
            _buf[4] = t.MaxHealth;
            _buf[5] = t.ShieldEnabledNow ? 1 : 0;
            _buf[6] = (int)t.State;           // a late joiner may land mid-emerge/death
            _buf[7] = t.NetEmergeTime;
            _buf[8] = t.IsUberpod ? 1 : 0;    // which kind "Random Pod" rolled here
            Send(KSpawn, t.NetId, 9);
        }

        public static void OnTripodDeath(TripodController t, int legA, int legB, Vector3 fallDir)
        {
            if (!IsHostInServer || t == null || t.NetId == 0) return;
            _buf[0] = legA; _buf[1] = legB;
            _buf[2] = fallDir.x; _buf[3] = fallDir.z;
            Send(KDeath, t.NetId, 4);
        }

        public static void OnLightning(Vector3 p, int bolts, float interval)
        {
            if (!IsHostInServer) return;
            _buf[0] = p.x; _buf[1] = p.y; _buf[2] = p.z;
            _buf[3] = bolts; _buf[4] = interval;
            Send(KLightning, 0, 5);
        }

        public static void OnMilitary(TripodController target)
        {
            if (!IsHostInServer || target == null || target.NetId == 0) return;
            Send(KMilitary, target.NetId, 0);
        }

        public static void OnNuke(Vector3 target, Vector3 dir)
        {
            if (!IsHostInServer) return;
            _buf[0] = target.x; _buf[1] = target.y; _buf[2] = target.z;
            _buf[3] = dir.x; _buf[4] = dir.z;
            Send(KNuke, 0, 5);
        }

        // "Stop & clean": the host tells the friends to clean up too, then every
        // known id is forgotten.
        public static void OnClearAll()
        {
            if (IsHostInServer) Send(KClear, 0, 0);
            _byId.Clear();
        }

        // ----- friend -> host -----

        public static void RequestDamage(int netId, float amount, bool bypassShield)
        {
            if (!IsClient || netId == 0) return;
            _buf[0] = amount;
            _buf[1] = bypassShield ? 1 : 0;
            Send(KDamage, netId, 2, true, true);   // reliable + to-server
        }

        // ----- transport -----

        private static void Send(byte kind, int id, int count, bool reliable = true, bool toServer = false)
        {
            try { FusionBridge.Send(kind, id, _buf, count, reliable, toServer); }
            catch (Exception ex) { MelonLogger.Warning("[TripodNet] Send failed: " + ex.Message); }
        }

        // Host only.
        public static void Tick(float dt)
        {
            if (!IsHostInServer) return;

            _stateTimer -= dt;
            bool stateDue = _stateTimer <= 0f;
            if (stateDue) _stateTimer = 1f / StateRate;

            _announceTimer -= dt;
            bool announceDue = _announceTimer <= 0f;
            if (announceDue) _announceTimer = AnnounceInterval;

            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                if (t == null || t.IsPuppet) continue;
                if (t.NetId == 0) OnTripodSpawned(t);   // belt and braces

                if (announceDue && !t.IsDead)
                    SendSpawn(t);                        // re-announce: late joiner / dropped packet

                if (stateDue && !t.IsDead && t.State != AIState.Idle)
                {
                    int n = t.WriteNetState(_buf);
                    Send(KState, t.NetId, n, false);     // unreliable: next one arrives in 67 ms
                }
            }
        }

        // ----- transport receive -----

        public static void OnReceive(byte kind, int id, float[] f, int count)
        {
            try
            {
                switch (kind)
                {
                    case KSpawn:
                        if (IsClient) ReceiveSpawn(id, f, count);
                        break;

                    case KState:
                        if (IsClient)
                        {
                            TripodController ts = Find(id);
                            if (ts != null) ts.ReadNetState(f, count);
                        }
                        break;

                    case KDeath:
                        if (IsClient)
                        {
                            TripodController td = Find(id);
                            if (td != null) td.NetDie((int)f[0], (int)f[1], new Vector3(f[2], 0f, f[3]));
                        }
                        break;

                    case KDamage:
                        if (!IsClient)   // host only
                        {
                            TripodController tdm = Find(id);
                            if (tdm != null && !tdm.IsDead)
                                tdm.TakeDamage(f[0], f[1] > 0.5f);
                        }
                        break;

                    case KLightning:
                        if (IsClient)
                        {
                            Vector3 lp = new Vector3(f[0], f[1], f[2]);
                            MovieFX.SetStorm(lp, f[3] * f[4] + 4f);
                            LightningStrikeSequence.StartAt(lp, (int)f[3], f[4]);
                        }
                        break;

                    case KMilitary:
                        if (IsClient)
                        {
                            TripodController tm = Find(id);
                            if (tm != null) MilitaryCounterAttack.BeginCosmetic(tm);
                        }
                        break;

                    case KNuke:
                        if (IsClient)
                            NukeStrike.BeginCosmetic(new Vector3(f[0], f[1], f[2]), new Vector3(f[3], 0f, f[4]));
                        break;

                    case KClear:
                        if (IsClient) Main.StopAndCleanAll();
                        break;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[TripodNet] Bad message " + kind + ": " + ex.Message);
            }
        }

        private static TripodController Find(int id)
        {
            TripodController t;
            if (_byId.TryGetValue(id, out t) && t != null) return t;
            if (t == null) _byId.Remove(id);
            return null;
        }

        private static void ReceiveSpawn(int id, float[] f, int count)
        {
            if (Find(id) != null) return;   // a repeat announce for one we already have
            Vector3 pos = new Vector3(f[0], f[1], f[2]);
            bool uber = count > 8 && f[8] > 0.5f && !Main.QuestMode;
            TripodController t = Main.SpawnNetPuppet(pos, f[4], f[5] > 0.5f,
                uber ? PodKind.Uberpod : PodKind.Tripod);
            if (t == null) return;
            t.NetId = id;
            t.MakePuppet(f[3], (AIState)f[6], f[7]);
            _byId[id] = t;
            MelonLogger.Msg("[TripodNet] Host Tripod #" + id + " appeared.");
        }
    }
}
#endif
