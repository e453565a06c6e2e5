using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim {
    // Marks a yard of the village; Covers tells whether a point lies within one.
    internal class SpiritYard : MonoBehaviour {
        static readonly List<SpiritYard> all = new List<SpiritYard>();

        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }

        internal static bool Covers(Vector3 p) {
            foreach (SpiritYard y in all)
                if (y != null && Utils.DistanceXZ(p, y.transform.position) < 6f) return true;
            return false;
        }
    }

}
