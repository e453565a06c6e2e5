/*
 * Keeps the enabled yards in a static list; Covers reports whether a point lies within 6 m of any
 * of them, measured on the XZ plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim {
  internal class SpiritYard : MonoBehaviour {
    static readonly List<SpiritYard> all = new List<SpiritYard>();
    void OnEnable()  => all.Add(this);
    void OnDisable() => all.Remove(this);
    internal static bool Covers(Vector3 p) {
      foreach (SpiritYard y in all)
        if (y != null && Utils.DistanceXZ(p, y.transform.position) < 6f) return true;
      return false;
    }
  }
}
