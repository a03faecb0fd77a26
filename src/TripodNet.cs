/*
 * Defines the one message the mod sends over LabFusion, a kind byte, an int id and up to 48
 * floats, plus the handler that passes a received message to NetSync.OnReceive and the module
 * whose registration installs that handler and sets NetSync.FusionLoaded.
 */
using System;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace Tripod_invasion;

/// <summary>
/// Tripod Invasion, in a Fusion world: one wire format carrying the mod's events.
/// </summary>
public class TripodNetData : INetSerializable
{
    public byte Kind;     // event kind, interpreted by NetSync
    public int Id;
    // Wire: kind + id + count header (6) + Count floats, capped at 48.
    public float[] F = new float[48];
    public byte Count; // F[0..Count) valid

    /// <summary>
    /// The header is 1 + 4 + 1 = 6 bytes, then 4 per float; 10 floats give 46.
    /// </summary>
    public int? GetSize() => 6 + Count * 4;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Kind);
        serializer.SerializeValue(ref Id);
        // Count goes before the floats, so on reading it is known in time to bound the loop; the
        // bound is also capped at the array's length.
        serializer.SerializeValue(ref Count);
        int n = Math.Min((int)Count, F.Length);
        for (int i = 0; i < n; i++)       // only what is in use
            serializer.SerializeValue(ref F[i]);
    }
}

/// <summary>Receives one event and applies it on this machine (never echoed back).</summary>
public class TripodNetMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        TripodNetData d = received.ReadData<TripodNetData>();
        if (d == null) return;
        NetSync.OnReceive(d.Kind, d.Id, d.F, d.Count);
    }
}

/// <summary>
/// The Fusion module: declaring it is what makes Fusion's Modules panel show the mod.
/// </summary>
public class TripodFusionModule : LabFusion.SDK.Modules.Module
{
    public override string Name => "Tripod Invasion";
    public override string Author => "Tripod Invasion";
    public override System.Version Version => new System.Version(1, 0, 0);
    public override System.ConsoleColor Color => System.ConsoleColor.Red;

    protected override void OnModuleRegistered()
    {
        // The handler has to be registered before messages of this type can be handled on this
        // machine.
        ModuleMessageManager.RegisterHandler<TripodNetMessage>();
        NetSync.FusionLoaded = true;
        MelonLoader.MelonLogger.Msg("[TripodNet] LabFusion module registered: the invasion is multiplayer.");
    }

    protected override void OnModuleUnregistered()
    {
        NetSync.FusionLoaded = false;
    }
}
