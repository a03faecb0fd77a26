/*
 * Wraps the LabFusion calls the mod needs: registering its module, asking whether a session exists
 * and whether this machine hosts it, and sending one event. The host check finds a static IsHost
 * or IsServer member on NetworkInfo by reflection once and caches it, and Send packs the floats
 * into a TripodNetData and relays it.
 */
using MelonLoader;
using System;
using System.Reflection;
using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace Tripod_invasion;

/// <summary>
/// The only file that calls into LabFusion's networking and module registration, so it is the
/// only thing that has to move when those types move.
/// </summary>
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

    private static PropertyInfo _hostProp;   // matched by NAME, never by a checked-in assembly's build
    private static FieldInfo _hostField;     // fallback if that SDK is a field rather than a property
    private static bool _hostPropSearched;

    /// <summary>
    /// Is this machine hosting the session?
    /// </summary>
    public static bool IsServer()
    {
        // The lookup runs once; if it finds nothing the warning is logged a single time and every
        // later call returns false.
        if (!_hostPropSearched)
        {
            _hostPropSearched = true;
            Type t = typeof(NetworkInfo);
            const BindingFlags f = BindingFlags.Public | BindingFlags.Static;
            _hostProp = t.GetProperty("IsHost", f) ?? t.GetProperty("IsServer", f);
            if (_hostProp == null)
                _hostField = t.GetField("IsHost", f) ?? t.GetField("IsServer", f);
            if (_hostProp == null && _hostField == null)
                MelonLogger.Warning("[TripodNet] Could not find NetworkInfo.IsHost / IsServer.");
        }

        object v = _hostProp != null ? _hostProp.GetValue(null, null) : _hostField?.GetValue(null);
        // A missing member or a non-bool value counts as not hosting.
        return v is bool b && b;
    }

    /// <summary>
    /// Sends one event, on the reliable or unreliable channel as asked.
    /// toServer sends it to the host; otherwise it goes to the other clients.
    /// </summary>
    public static void Send(byte kind, int id, float[] f, int count, bool reliable, bool toServer)
    {
        if (!NetworkInfo.HasServer) return;
        var d = new TripodNetData { Kind = kind, Id = id, Count = (byte)Math.Min(count, 48) };
        // Copies only the capped count, so f must hold at least that many values; anything past 48
        // is not sent.
        Array.Copy(f, d.F, d.Count);
        var route = new MessageRoute(toServer ? RelayType.ToServer : RelayType.ToOtherClients,
                                     reliable ? NetworkChannel.Reliable : NetworkChannel.Unreliable);
        MessageRelay.RelayModule<TripodNetMessage, TripodNetData>(d, route);
    }
}
