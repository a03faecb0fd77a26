/*
 * Keeps one Tripod fight shared across a FusionMod lobby: only the host simulates Tripods, and
 * every other player shows puppet copies driven by the host's messages. All traffic goes through
 * Send as a message kind, an integer Tripod id and a run of floats from one shared static buffer,
 * and arrives through OnReceive. The host registers each Tripod under a numeric id, then uses Tick
 * to stream its state 15 times a second and re-send spawn data every 3 seconds so late joiners get
 * it. Clients look ids up in the same map to move, kill or create puppets, and they send weapon
 * damage back to the host. Every role check returns false when Fusion is absent or the bridge
 * throws, so single-player code paths send nothing.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// Synchronises the Tripod fight between FusionMod players.
    ///
    /// The Tripod AI runs on exactly one machine, the lobby host. Every connected
    /// player can then stand together and watch the same Tripod stalk them instead
    /// of each player summoning their own.
    ///
    ///   host    -> broadcasts spawn, periodic state, death and every ability cast
    ///   clients -> render puppet Tripods from those messages
    ///
    /// Clients report weapon damage back to the host, so only the host's copy of
    /// the target loses health.
    /// </summary>
    public static class NetSync
    {
        // Message kinds
        public const byte KSpawn = 1, KState = 2, KDeath = 3, KDamage = 4;
        /// <summary>
        /// Messages that are not about one Tripod (lightning, nuke, clear) are sent with id 0.
        /// </summary>
        public const byte KLightning = 5, KMilitary = 6, KNuke = 7, KClear = 8;

        /// <summary>
        /// Sets the state period: 1 / 15 ≈ 0.067 s between state packets. These packets are sent
        /// unreliable, unlike every other kind.
        /// </summary>
        public static float StateRate = 15f;       // persistent Tripods per second
        public static float AnnounceInterval = 3f; // re-announce existing Tripods so late joiners sync
        /// <summary>
        /// Size of the shared payload buffer; WriteNetState fills it, so a Tripod's state must fit
        /// in 48 floats.
        /// </summary>
        public const int MaxFloats = 48;

        /// <summary>
        /// Gates every FusionBridge call. While it is false, the role properties return false
        /// without touching the bridge.
        /// </summary>
        public static bool FusionLoaded;
        /// <summary>
        /// Maps network id to Tripod on both host and clients. Entries for destroyed Tripods are
        /// removed lazily by Find.
        /// </summary>
        static readonly Dictionary<int, TripodController> _byId = new Dictionary<int, TripodController>();
        /// <summary>
        /// Starts at 1 because NetId 0 means "not registered yet" throughout this class. It is not
        /// reset by OnClearAll, so ids keep growing across sessions.
        /// </summary>
        static int _nextId = 1;
        /// <summary>
        /// Every sender writes its payload into the leading slots and passes a count. Slots past
        /// that count still hold data from earlier sends.
        /// </summary>
        static readonly float[] _buf = new float[MaxFloats];
        static float _stateTimer;
        static float _announceTimer;

        public static bool InServer
        {
            // A bridge exception counts as "not in a server", so a broken Fusion install looks
            // like single-player.
            get { if (!FusionLoaded) return false; try { return FusionBridge.HasServer(); } catch { return false; } }
        }

        public static bool IsClient
        {
            // True only for a connected non-host; false when there is no server at all.
            get { if (!FusionLoaded) return false; try { return FusionBridge.HasServer() && !FusionBridge.IsServer(); } catch { return false; } }
        }

        public static bool IsHostInServer
        {
            // True only for the machine that runs the server; gates all host-to-client broadcasts.
            get { if (!FusionLoaded) return false; try { return FusionBridge.HasServer() && FusionBridge.IsServer(); } catch { return false; } }
        }

        /// <summary>In a server, only the host drives the invasion - clients are read-only.</summary>
        public static bool BlockClientAction()
        {
            // Returns true, after logging, only for a client. Host and single-player get false and
            // may go ahead.
            if (!IsClient) return false;
            MelonLogger.Msg("[TripodNet] Only the lobby host can control the Tripod invasion.");
            return true;
        }

        // ----------------------------------------------------------------- host -> clients
        public static void OnTripodSpawned(TripodController t)
        {
            if (t == null) return;
            // Keeps an id that is already set, so calling this again for the same Tripod
            // re-registers it but does not renumber it.
            if (t.NetId == 0) t.NetId = _nextId++;
            _byId[t.NetId] = t;
            if (IsHostInServer) SendSpawn(t);
        }

        static void SendSpawn(TripodController t)
        {
            // Spawn layout: 0-2 ground position, 3 yaw, 4 max health, 5 shield flag (1/0), 6 AI
            // state as a number, 7 emerge time. ReceiveSpawn reads the same indices.
            var p = t.GroundPosition;
            _buf[0] = p.x; _buf[1] = p.y; _buf[2] = p.z;
            _buf[3] = t.NetSpawnYaw;
            _buf[4] = t.MaxHealth;
            _buf[5] = t.ShieldEnabledNow ? 1 : 0;
            _buf[6] = (int)t.State;
            _buf[7] = t.NetEmergeTime;
            Send(KSpawn, t.NetId, 8, true, false);
        }

        public static void OnTripodDeath(TripodController t, int legA, int legB, Vector3 fallDir)
        {
            if (!IsHostInServer || t == null || t.NetId == 0) return;
            // Leg indices travel as floats. Only the x and z of the fall direction are sent, and
            // the receiver rebuilds it with y = 0.
            _buf[0] = legA; _buf[1] = legB; _buf[2] = fallDir.x; _buf[3] = fallDir.z;
            Send(KDeath, t.NetId, 4, true, false);
        }

        public static void OnLightning(Vector3 p, int bolts, float interval)
        {
            if (!IsHostInServer) return;
            // Bolt count is stored as a float and cast back to int on the client.
            _buf[0] = p.x; _buf[1] = p.y; _buf[2] = p.z; _buf[3] = bolts; _buf[4] = interval;
            Send(KLightning, 0, 5, true, false);
        }

        public static void OnMilitary(TripodController target)
        {
            if (!IsHostInServer || target == null || target.NetId == 0) return;
            // Carries no floats; the id alone tells clients which Tripod to attack.
            Send(KMilitary, target.NetId, 0, true, false);
        }

        public static void OnNuke(Vector3 target, Vector3 dir)
        {
            if (!IsHostInServer) return;
            _buf[0] = target.x; _buf[1] = target.y; _buf[2] = target.z;
            _buf[3] = dir.x; _buf[4] = dir.z;
            Send(KNuke, 0, 5, true, false);
        }

        public static void OnClearAll()
        {
            // The map is cleared on every machine, but only the host tells others to clear.
            if (IsHostInServer) Send(KClear, 0, 0, true, false);
            _byId.Clear();
        }

        // ----------------------------------------------------------------- clients -> host
        /// <summary>Clients report weapon hits instead of mutating their local copy.</summary>
        public static void RequestDamage(int netId, float amount, bool bypassShield)
        {
            if (!IsClient || netId == 0) return;
            // Damage goes reliably to the server only. The shield flag is encoded as 1/0, and the
            // host decodes it with a 0.5 threshold.
            _buf[0] = amount; _buf[1] = bypassShield ? 1 : 0;
            Send(KDamage, netId, 2, true, true);
        }

        static void Send(byte kind, int id, int count, bool reliable, bool toServer)
        {
            // Send failures are logged and swallowed, so a network error cannot break the caller's
            // game logic.
            try { FusionBridge.Send(kind, id, _buf, count, reliable, toServer); }
            catch (System.Exception e) { MelonLogger.Warning("[TripodNet] Send failed: " + e.Message); }
        }

        /// <summary>Host: stream state and keep late joiners informed about existing Tripods.</summary>
        public static void Tick(float dt)
        {
            if (!IsHostInServer) return;

            // Each countdown resets to its full period when it expires, so one tick with a long dt
            // still sends at most one batch of each.
            _stateTimer -= dt;
            bool sendState = _stateTimer <= 0f;
            if (sendState) _stateTimer = 1f / StateRate;

            _announceTimer -= dt;
            bool announce = _announceTimer <= 0f;
            if (announce) _announceTimer = AnnounceInterval;

            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                // Puppets are copies of another machine's Tripods and are never broadcast.
                if (t == null || t.IsPuppet) continue;
                // Registering here also sends an immediate spawn; the announce below may repeat it
                // in the same tick, which clients ignore because the id is known.
                if (t.NetId == 0) OnTripodSpawned(t);   // Tripods spawned on the host itself

                if (announce && !t.IsDead) SendSpawn(t);
                // Dormant and dead Tripods get no state packets, but living dormant ones are still
                // announced.
                if (sendState && !t.IsDead && t.State != AIState.Dormant)
                {
                    // WriteNetState returns how many buffer slots it used.
                    int n = t.WriteNetState(_buf);
                    Send(KState, t.NetId, n, false, false);
                }
            }
        }

        // ----------------------------------------------------------------- receive
        public static void OnReceive(byte kind, int id, float[] f, int count)
        {
            try
            {
                // Each case checks the receiver's role, so a message that reaches the wrong side
                // is ignored.
                switch (kind)
                {
                    case KSpawn:
                        if (IsClient) ReceiveSpawn(id, f);
                        break;

                    case KState:
                        if (IsClient)
                        {
                            TripodController t = Find(id);
                            if (t != null) t.ReadNetState(f, count);
                        }
                        break;

                    case KDeath:
                        if (IsClient)
                        {
                            TripodController t = Find(id);
                            // Casts the leg indices back to int and rebuilds the flat fall
                            // direction sent by OnTripodDeath.
                            if (t != null) t.NetDie((int)f[0], (int)f[1], new Vector3(f[2], 0, f[3]));
                        }
                        break;

                    case KDamage:
                        // The host applies damage to its own real Tripod; the result reaches
                        // clients through state and death messages.
                        if (!IsClient)   // host resolves damage for everyone
                        {
                            TripodController t = Find(id);
                            if (t != null && !t.IsDead) t.TakeDamage(f[0], f[1] > 0.5f);
                        }
                        break;

                    case KLightning:
                        if (IsClient)
                        {
                            // For example, 6 bolts 0.5 s apart give a storm of 6 × 0.5 + 4 = 7 s.
                            Vector3 p = new Vector3(f[0], f[1], f[2]);
                            // Storm lasts for the whole bolt sequence the host staged.
                            MovieFX.SetStorm(p, f[3] * f[4] + 4f);
                            LightningStrikeSequence.StartAt(p, (int)f[3], f[4], null);
                        }
                        break;

                    case KMilitary:
                        if (IsClient)
                        {
                            TripodController t = Find(id);
                            if (t != null) MilitaryCounterAttack.BeginCosmetic(t);
                        }
                        break;

                    case KNuke:
                        // Plays the nuke without damage; see NukeStrike.BeginCosmetic.
                        if (IsClient) NukeStrike.BeginCosmetic(
                            new Vector3(f[0], f[1], f[2]), new Vector3(f[3], 0, f[4]));
                        break;

                    case KClear:
                        if (IsClient) Main.StopAndCleanAll();
                        break;
                }
            }
            catch (System.Exception e)
            {
                // A short or malformed payload throws here, for example an index outside f. The
                // message is then logged with its kind and dropped.
                MelonLogger.Warning("[TripodNet] Bad message " + kind + ": " + e.Message);
            }
        }

        static TripodController Find(int id)
        {
            // Unity's == treats a destroyed object as null, so a stale entry fails this test. When
            // the key is absent, t is null and Remove is a harmless no-op.
            if (_byId.TryGetValue(id, out TripodController t) && t != null) return t;
            // Missing or destroyed: purge the stale entry rather than grow forever.
            if (t == null) _byId.Remove(id);
            return null;
        }

        static void ReceiveSpawn(int id, float[] f)
        {
            // Ignores repeated spawns for a known id, which is what lets the host's 3-second
            // re-announce reach only late joiners.
            if (Find(id) != null) return;
            // Passes max health (index 4) and the shield flag (index 5). Yaw, state and emerge
            // time are applied next by MakePuppet.
            TripodController t = Main.SpawnNetPuppet(new Vector3(f[0], f[1], f[2]), f[4], f[5] > 0.5f);
            if (t == null) return;
            t.NetId = id;
            t.MakePuppet(f[3], (AIState)(int)f[6], f[7]);
            _byId[id] = t;
            MelonLogger.Msg("[TripodNet] Host Tripod #" + id + " appeared.");
        }
    }
}
