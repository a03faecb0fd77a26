/*
 * Steps the extras in _x each frame by their Kind code (1 flyby, 2 dropped vehicle, 3 wreck,
 * 4 gunship, 5 battery, 6 helicopter run, 7 drop plane) and removes each once Done is set or its
 * Life has run out. DestroyExtras tears the whole list down with the counterattack.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace Tripod_invasion;

public partial class MilitaryCounterAttack : MonoBehaviour
{
    [HideFromIl2Cpp]
    private void UpdateExtras(float dt)
    {
        for (int i = _x.Count - 1; i >= 0; i--)
        {
            var x = _x[i];
            x.Age += dt;
            try
            {
                switch (x.Kind)
                {
                    case X_FLYBY:
                    case X_DROPPER: StepFlyby(x, dt); break;
                    case X_PALLET: StepDrop(x, dt); break;
                    case X_WRECK: StepWreck(x, dt); break;
                    case X_AC130: StepAC130(x, dt); break;
                    case X_HIMARS: StepHimars(x, dt); break;
                    case X_APACHE: StepApache(x, dt); break;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Military] Extra " + x.Kind + " failed: " + e.Message);
                x.Done = true;
            }

            // A dropped vehicle has no Life; it ends when it lands.
            if (x.Done || (x.Life > 0f && x.Age >= x.Life))
            {
                RemoveExtra(x);
                _x.RemoveAt(i);
            }
        }
    }

    /// <summary>Flies a flyby or drop plane straight along Dir, plays its timed clip and drops its loads.</summary>
    [HideFromIl2Cpp]
    private void StepFlyby(XObj x, float dt)
    {
        x.Pos += x.Dir * x.Speed * dt;
        // A one-shot clip starts ClipAt seconds after the spawn; Flag2 keeps it to once.
        if (!x.Flag2 && x.Src != null && x.Clip != null && !x.Src.loop && x.Age >= x.ClipAt)
        {
            x.Flag2 = true;
            x.Src.Play();
        }

        PlaceFlyby(x);
        // A drop plane starts releasing its loads 0.8 s apart once it is 40 short of its drop
        // point; Count is the loads left.
        if (x.Kind == X_DROPPER && x.Count > 0 && Vector3.Dot(x.Pos - x.Center, x.Dir) >= -40f)
        {
            x.Flag = true;
            x.TimerA -= dt;
            if (x.TimerA <= 0f)
            {
                x.TimerA = 0.8f;
                x.Count--;
                DropFrom(x);
            }
        }
    }

    /// <summary>A vehicle under its cargo chutes: falls, brakes to a steady descent and lands.</summary>
    [HideFromIl2Cpp]
    private void StepDrop(XObj x, float dt)
    {
        var v = x.Vehicle;
        if (v == null || v.Go == null)
        {
            x.Done = true;
            return;
        }

        // Open chutes brake the fall toward 7 units/s and bleed off the forward speed.
        x.Vel.y = Mathf.MoveTowards(x.Vel.y, -7f, 20f * dt);
        x.Vel.x *= 1f - 0.5f * dt;
        x.Vel.z *= 1f - 0.5f * dt;
        x.Pos += x.Vel * dt;
        float ground = GroundAt(x.Pos, out var _);
        if (x.Pos.y <= ground)
        {
            x.Pos.y = ground;
            v.Dropping = false;
            BattleFX.DustRing(x.Pos, 10f);
            x.Done = true;
        }

        v.T.position = x.Pos;
        for (int i = 0; i < x.Chutes.Count; i++)
        {
            var c = x.Chutes[i];
            var rope = c != null ? c.GetComponentInChildren<LineRenderer>() : null;
            if (rope == null) continue;
            rope.SetPosition(0, c.transform.position);
            rope.SetPosition(1, x.Pos);
        }
    }

    /// <summary>Destroys what an extra owns; a flying sound is left to finish.</summary>
    [HideFromIl2Cpp]
    private void RemoveExtra(XObj x)
    {
        if (x.Chutes != null)
        {
            for (int i = 0; i < x.Chutes.Count; i++)
            {
                if (x.Chutes[i] != null) Destroy(x.Chutes[i]);
            }
            x.Chutes.Clear();
        }

        LetSoundFinish(x.Src);
        if (x.Go != null) Destroy(x.Go);
    }

    [HideFromIl2Cpp]
    private void DestroyExtras()
    {
        for (int i = 0; i < _x.Count; i++)
        {
            RemoveExtra(_x[i]);
        }
        _x.Clear();
    }

    /// <summary>The centre of the soldiers clustered within 600 of the locked tripod.</summary>
    [HideFromIl2Cpp]
    private bool SoldierCluster(out Vector3 centre)
    {
        return Soldiers.TryClusterNear(_lockedTripod.GroundPosition, 600f, out centre);
    }

    /// <summary>
    /// Builds each vehicle and aircraft model that the newer battles use once under a throwaway
    /// holder, so first use in a fight does not stall.
    /// </summary>
    public static void PrewarmNewModels()
    {
        var holder = new GameObject("TripodWarmupNew");
        try
        {
            foreach (var name in new[] { "Leopard2", "Humvee" })
            {
                var d = GetVehicleDef(name);
                if (d == null) continue;
                var v = new MilVehicle();
                ModelPart(v, d, name + "Body.obj", holder.transform, Vector3.zero);
                if (d.HasTurret) ModelPart(v, d, name + "Turret.obj", holder.transform, d.Turret);
                if (d.HasGun) ModelPart(v, d, name + "Gun.obj", holder.transform, d.Gun);
                AssetLoader.PumpWarmup(false);
            }

            var kinds = new[] { AircraftKind.FA18, AircraftKind.MQ9, AircraftKind.C130, AircraftKind.C17, AircraftKind.AC130, AircraftKind.UH1 };
            for (int i = 0; i < kinds.Length; i++)
            {
                var go = BuildAircraftModel(kinds[i], out _, out _);
                if (go != null) go.transform.SetParent(holder.transform, false);
                AssetLoader.PumpWarmup(false);
            }
        }
        finally { Destroy(holder); }
    }
}
