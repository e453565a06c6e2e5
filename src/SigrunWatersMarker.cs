using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // Placed over the water of Sigrún's shallows, to tell whether a point lies in those waters.
    internal class SigrunWatersMarker : MonoBehaviour
    {
        /// <summary>
        /// Metres across the ground, heights left out.
        /// </summary>
        private const float Radius = 70f;

        // Every enabled marker; each joins when enabled and leaves when disabled.
        private static readonly List<SigrunWatersMarker> loaded = new List<SigrunWatersMarker>();

        private void OnEnable() { loaded.Add(this); }
        private void OnDisable() { loaded.Remove(this); }

        internal static bool Near(Vector3 point)
        {
            foreach (SigrunWatersMarker marker in loaded)
            {
                if (marker != null && Utils.DistanceXZ(marker.transform.position, point) < Radius) return true;
            }
            return false;
        }

        // The position of the nearest marker within its radius, if there is one.
        internal static bool Nearest(Vector3 point, out Vector3 middle)
        {
            middle = point;
            // Starts at the radius, so a marker further off is never chosen.
            float best = Radius;
            bool found = false;
            foreach (SigrunWatersMarker marker in loaded)
            {
                if (marker == null) continue;

                float distance = Utils.DistanceXZ(marker.transform.position, point);
                // At a tie the earlier marker in the list is kept.
                if (distance >= best) continue;

                best = distance;
                middle = marker.transform.position;
                found = true;
            }
            return found;
        }
    }
}
