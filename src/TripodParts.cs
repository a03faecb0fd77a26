/*
 * Gathers references to one tripod's generated transforms, renderers, lights, colliders, audio and
 * effects so other code can reach them through a single object, and it owns the meshes made for
 * that tripod. DestroyOwnedAssets releases the leg meshes and models through each TripodLegRig,
 * then every mesh in OwnedMeshes, and finally empties that list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion;

// Live references to a tripod's generated geometry and attachments.
public class TripodParts
{
    public Transform Root;
    public Transform HoodPivot;
    public Transform MainHood;
    public Bounds HoodBounds;
    public Texture2D HoodTexture;
    public bool HoodIsBlenderLook;
    public bool UsesCustomHood;
    public PodKind Kind;
    public bool UsesModelLegs;
    public Vector3[] FootHome;
    public Vector3[] FootStandHome;
    /// <summary>
    /// The lists are readonly and created with the object, so they are never null, unlike the array
    /// fields, which stay null until something assigns them.
    /// </summary>
    public readonly List<Renderer> EyeExtras = new();
    public readonly List<Renderer> NozzleGlows = new();
    public Transform MainEyeSocket;
    public Light EyeSpot;
    public Renderer EyeLens;
    public bool EyeLensIsModel;
    public Vector3 EyeLensCentre;
    public Transform EyeTurret;
    public Renderer EyeLensFogClear;
    public readonly List<TripodHitbox> Hitboxes = new();

    // The mirror pair of weapon eyes on the cheeks.
    public Transform LeftCheekOptic;
    public Transform RightCheekOptic;
    public Renderer LeftCheekRenderer;
    public Renderer RightCheekRenderer;

    // Emitters from which the beams fire. Each beam is a double line: a soft halo plus a core.
    public Transform LeftArmEmitter;
    public Transform RightArmEmitter;
    public LineRenderer LeftBeam;
    public LineRenderer RightBeam;
    public LineRenderer LeftBeamCore;
    public LineRenderer RightBeamCore;
    public Light BeamImpactLight;

    // Energy shield ring around the pod.
    public GameObject EnergyShield;
    public LineRenderer[] ShieldLines;
    public float ShieldRadius;
    public readonly List<HoodLight> HoodLights = new();    // hood light panels

    public TripodLegRig[] Legs;
    public Transform[] Feet;
    public float FootReach = 13.5f;
    public float FootUnitHeight = 5.5f;       // rest height of a stepping foot above its point

    public AudioSource HornAudio;
    public AudioSource AmbienceAudio;
    public AudioSource ChargeAudio;
    public AudioSource BeamAudio;
    public AudioSource StepAudio;
    public ParticleSystem EmergenceDust;

    // Tractor beam and capture cages.
    public Transform TractorOrigin;
    public Transform[] Cages;
    public Bounds[] CageBounds;
    public LineRenderer TractorBeam;

    // Owned meshes for cleanup on restart and scene change.
    public readonly List<Mesh> OwnedMeshes = new();
    internal TripodBuilder.HoodData Hood;

    // Releases the generated leg meshes and owned meshes, so a restart leaves no orphans in memory.
    public void DestroyOwnedAssets()
    {
        if (Legs != null)
        {
            for (var leg = 0; leg < Legs.Length; leg++)
            {
                // Each rig frees its own mesh and its ModelLeg, if it has one; null entries in the
                // array are skipped.
                if (Legs[leg] != null) Legs[leg].DestroyMesh();
            }
        }

        for (var i = 0; i < OwnedMeshes.Count; i++)
        {
            // Unity's null comparison is also true for meshes already destroyed elsewhere, so
            // those are skipped too.
            if (OwnedMeshes[i] != null) Object.Destroy(OwnedMeshes[i]);
        }

        // After clearing, a second call finds nothing here to destroy, and the rigs have already
        // nulled their own mesh references.
        OwnedMeshes.Clear();
    }
}
