// Stand-in for the LabFusion multiplayer library: module registration (ModuleManager / Module),
// the session state (NetworkInfo), module message handlers and the send path (MessageRelay), and
// the byte-level serializer (NetWriter / NetReader). No real network: with no session (the default,
// single player) a sent message goes nowhere; in a session it is serialised and looped back to the
// local registered handler, read back through a NetReader as the receiving side would, and kept in
// MessageRelay.Sent (cleared when a session starts) for the other side to receive.
using System;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network.Serialization
{
    /// <summary>One serializer for both directions: a writer stores the value, a reader overwrites it.</summary>
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
    }

    public interface INetSerializable
    {
        /// <summary>Expected size in bytes, or null if unknown.</summary>
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;

        public NetWriter(int capacity = 0)
        {
            _stream = new MemoryStream(Math.Max(0, capacity));
            _writer = new BinaryWriter(_stream);
        }

        public bool IsReader => false;
        public int Length { get { _writer.Flush(); return (int)_stream.Length; } }

        public void SerializeValue(ref byte value) => _writer.Write(value);
        public void SerializeValue(ref int value) => _writer.Write(value);
        public void SerializeValue(ref float value) => _writer.Write(value);

        public byte[] ToArray() { _writer.Flush(); return _stream.ToArray(); }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _reader;

        public NetReader(byte[] bytes)
        {
            _reader = new BinaryReader(new MemoryStream(bytes ?? Array.Empty<byte>(), false));
        }

        public bool IsReader => true;

        public void SerializeValue(ref byte value) => value = _reader.ReadByte();
        public void SerializeValue(ref int value) => value = _reader.ReadInt32();
        public void SerializeValue(ref float value) => value = _reader.ReadSingle();
    }
}

namespace LabFusion.Network
{
    /// <summary>Session state. Defaults to no session; a host (or test) sets it.</summary>
    public static class NetworkInfo
    {
        public static bool HasServer { get; private set; }
        public static bool IsHost { get; private set; }
        public static byte LocalPlayerId { get; private set; }

        public static void StartSession(bool isHost, byte localPlayerId = 0)
        {
            HasServer = true;
            MessageRelay.Sent.Clear();
            IsHost = isHost;
            LocalPlayerId = localPlayerId;
        }

        public static void EndSession()
        {
            HasServer = false;
            IsHost = false;
            LocalPlayerId = 0;
        }
    }

    public enum RelayType
    {
        None,
        ToServer,
        ToClients,
        ToOtherClients,
    }

    public enum NetworkChannel
    {
        Reliable,
        Unreliable,
    }

    public readonly struct MessageRoute
    {
        public readonly RelayType Type;
        public readonly NetworkChannel Channel;

        public MessageRoute(RelayType type, NetworkChannel channel)
        {
            Type = type;
            Channel = channel;
        }
    }

    /// <summary>A message as the receiving side sees it: its bytes, route and sender.</summary>
    public sealed class ReceivedMessage
    {
        public byte[] Bytes { get; }
        public MessageRoute Route { get; }
        public byte Sender { get; }

        public ReceivedMessage(byte[] bytes, MessageRoute route, byte sender)
        {
            Bytes = bytes ?? Array.Empty<byte>();
            Route = route;
            Sender = sender;
        }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        /// <summary>Every message sent in the session, as it went over the wire, in order; a host
        /// (or test) can hand these to the other side's handler.</summary>
        public static readonly List<ReceivedMessage> Sent = new List<ReceivedMessage>();

        /// <summary>
        /// Serialises the data; with no session it goes nowhere, in a session it is delivered
        /// (loopback) to the registered handler of type THandler. Returns whether it was delivered.
        /// </summary>
        public static bool RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler
            where TData : INetSerializable
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var writer = new NetWriter(data.GetSize() ?? 0);
            data.Serialize(writer);
            byte[] bytes = writer.ToArray();

            if (!NetworkInfo.HasServer) return false;
            Sent.Add(new ReceivedMessage(bytes, route, NetworkInfo.LocalPlayerId));
            THandler handler = ModuleMessageManager.GetHandler<THandler>();
            if (handler == null) return false;
            handler.Handle(new ReceivedMessage(bytes, route, NetworkInfo.LocalPlayerId));
            return true;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public virtual string Name => GetType().Name;
        public virtual string Author => "";
        public virtual Version Version => new Version(1, 0, 0);
        public virtual ConsoleColor Color => ConsoleColor.White;

        public bool IsRegistered { get; private set; }

        internal void Register() { IsRegistered = true; OnModuleRegistered(); }
        internal void Unregister() { IsRegistered = false; OnModuleUnregistered(); }

        protected virtual void OnModuleRegistered() { }
        protected virtual void OnModuleUnregistered() { }
    }

    public static class ModuleManager
    {
        private static readonly List<Module> _modules = new List<Module>();
        public static IReadOnlyList<Module> LoadedModules => _modules;

        /// <summary>Creates the module, registers it and calls its load hook (once per type).</summary>
        public static T RegisterModule<T>() where T : Module, new()
        {
            foreach (Module m in _modules)
                if (m is T existing) return existing;
            var module = new T();
            _modules.Add(module);
            module.Register();
            return module;
        }

        public static bool UnregisterModule<T>() where T : Module
        {
            for (int i = 0; i < _modules.Count; i++)
            {
                if (_modules[i] is T m)
                {
                    _modules.RemoveAt(i);
                    m.Unregister();
                    return true;
                }
            }
            return false;
        }
    }

    public abstract class ModuleMessageHandler
    {
        /// <summary>Entry point the relay calls on the receiving side.</summary>
        public void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);

        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<Type, ModuleMessageHandler> _handlers = new Dictionary<Type, ModuleMessageHandler>();

        public static T RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (_handlers.TryGetValue(typeof(T), out ModuleMessageHandler h)) return (T)h;
            var handler = new T();
            _handlers[typeof(T)] = handler;
            return handler;
        }

        public static T GetHandler<T>() where T : ModuleMessageHandler
            => _handlers.TryGetValue(typeof(T), out ModuleMessageHandler h) ? (T)h : null;
    }
}
