/*
 * Connects the mod's tripod networking to LabFusion. Loading registers a module, which installs
 * the message handler and sets NetSync.FusionLoaded. Send packs a kind byte, an id and up to 48
 * floats into TripodNetData and relays it. The receiving handler unpacks the same fields into
 * NetSync.OnReceive. IsServer finds the host flag by reflection on its first call and reuses that
 * result afterwards.
 */
using System;
using System.Reflection;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;
using BoneLib.BoneMenu;

namespace Tripod_invasion
{
    /// <summary>
    /// LabFusion module definition for Tripod Invasion. Registering it installs the message
    /// handler that carries the Tripods' network messages.
    /// </summary>
    public class TripodFusionModule : LabFusion.SDK.Modules.Module
    {
        public override string Name => "Tripod Invasion";
        public override string Author => "Tripod Invasion";
        public override Version Version => new Version(1, 0, 0);
        public override ConsoleColor Color => ConsoleColor.Red;

        protected override void OnModuleRegistered()
        {
            ModuleMessageManager.RegisterHandler<TripodNetMessage>();
            // The flag is raised only after the handler is registered, and it is cleared again on
            // unregistering.
            NetSync.FusionLoaded = true;
            MelonLogger.Msg("[TripodNet] LabFusion module registered: the invasion is multiplayer.");
        }

        protected override void OnModuleUnregistered()
        {
            NetSync.FusionLoaded = false;
        }
    }

    public class TripodNetData : INetSerializable
    {
        public byte Kind;
        public int Id;
        public byte Count;
        public float[] F = new float[48];
        /// <summary>
        /// The fixed 6 bytes are Kind (1), Id (4) and Count (1), and each float adds 4, so a Count
        /// of 10 gives 46.
        /// </summary>
        public int? GetSize() => 6 + Count * 4;
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Kind);
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Count);
            // The same code writes and reads, so only the first Count floats go over the wire. The
            // cap of 48 keeps the loop inside F.
            int n = Math.Min((int)Count, 48);
            for (int i = 0; i < n; i++) serializer.SerializeValue(ref F[i]);
        }
    }

    public class TripodNetMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<TripodNetData>();
            if (d == null) return;
            NetSync.OnReceive(d.Kind, d.Id, d.F, d.Count);
        }
    }

    /// <summary>All the calls into LabFusion, gathered in one place so the rest of the mod
    /// never references LabFusion directly.</summary>
    public static class FusionBridge
    {
        public static void Load()
        {
            ModuleManager.RegisterModule<TripodFusionModule>();
        }

        public static bool HasServer()
        {
            return NetworkInfo.HasServer;
        }

        public static bool IsServer()
        {
            // The host flag is looked up by name (IsHost, then IsServer), once, and cached.
            if (!_hostPropSearched)
            {
                _hostPropSearched = true;
                var t = typeof(NetworkInfo);
                BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                // Properties are tried first, IsHost before IsServer. Fields are searched only
                // when neither property exists.
                _hostProp = t.GetProperty("IsHost", flags) ?? t.GetProperty("IsServer", flags);
                if (_hostProp == null) _hostField = t.GetField("IsHost", flags) ?? t.GetField("IsServer", flags);
                if (_hostProp == null && _hostField == null)
                    MelonLogger.Warning(
                        "[TripodNet] Could not find NetworkInfo.IsHost / IsServer.");
            }
            object v = _hostProp != null ? _hostProp.GetValue(null, null)
                     : _hostField != null ? _hostField.GetValue(null)
                     : null;
            // A missing member or a non-bool value yields false.
            return v is bool b && b;
        }

        public static void Send(byte kind, int id, float[] f, int count, bool reliable, bool toServer)
        {
            if (!NetworkInfo.HasServer) return;
            var d = new TripodNetData();
            d.Kind = kind;
            d.Id = id;
            // Counts above 48 are cut, so 60 becomes 48, and exactly that many floats are copied
            // from f.
            d.Count = (byte)Math.Min(count, 48);
            Array.Copy(f, d.F, d.Count);
            // toServer sends to the server, and otherwise the message goes to the other clients.
            // reliable selects the channel.
            var route = new MessageRoute(
                toServer ? RelayType.ToServer : RelayType.ToOtherClients,
                reliable ? NetworkChannel.Reliable : NetworkChannel.Unreliable);
            MessageRelay.RelayModule<TripodNetMessage, TripodNetData>(d, route);
        }

        static PropertyInfo _hostProp;
        static FieldInfo _hostField;
        /// <summary>
        /// The searched flag is set before the lookup runs, so a failed search is not repeated on
        /// later calls.
        /// </summary>
        static bool _hostPropSearched;
    }
}
