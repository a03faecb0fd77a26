/*
 * Holds one hood light panel's renderer and a normal in local space.
 */
using UnityEngine;

namespace Tripod_invasion;

public class HoodLight
{
    public Renderer R;
    public Vector3 LocalNormal;
}
