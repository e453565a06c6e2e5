/*
 * Moves a roast's first child once, at Start, so that the centre of its visible bounds lands on a
 * given local point. The world bounds of its enabled, non-particle renderers are merged, and the
 * bar point is converted to world space. The child is then shifted by the difference between the
 * two.
 */
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// The roast on its spit: the carcass (the first child) is moved so that the middle
/// of what it draws sits on the bar.
/// </summary>
internal class RoastOnSpit : MonoBehaviour
{
    /// <summary>
    /// Where the bar sits, in local coordinates: the roast is posed onto it by its drawn
    /// bounds rather than at an offset, because the carcass is not modelled by its middle.
    /// </summary>
    public Vector3 bar;

    private void Start()
    {
        Transform carcass = transform.childCount > 0 ? transform.GetChild(0) : null;
        // With no child, nothing is moved.
        if (carcass == null) return;

        // What it draws, in world space.
        bool any = false;
        Bounds drawn = default; int count = 0;
        foreach (var r in carcass.GetComponentsInChildren<Renderer>(false))
        {
            // Particle renderers and disabled renderers are skipped, so smoke or hidden parts
            // don't widen the bounds.
            if (r is ParticleSystemRenderer || !r.enabled) continue;
            count++;
            if (!any) { drawn = r.bounds; any = true; } else drawn.Encapsulate(r.bounds);
        }
        if (!any) { Plugin.Debug("Valhalla: Sæhrímnir has nothing to draw"); return; }

        Vector3 spot = transform.TransformPoint(bar);
        Plugin.Debug("Valhalla: Sæhrímnir drawn at " + drawn.center.ToString("F2") + ", " + drawn.size.ToString("F2") + " m (" + count + " parts); the bar at " + spot.ToString("F2"));
        // Example: the bar at world (0, 1, 0) and a drawn centre at (0.2, 0.8, 0) move the carcass
        // by (-0.2, 0.2, 0). This runs once; later changes aren't followed.
        carcass.position += spot - drawn.center;
    }
}
