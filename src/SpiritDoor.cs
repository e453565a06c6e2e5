/*
 * Every 2 seconds, shows this object's renderers and colliders only while SpiritsIslet.Stage is
 * above 0; because shown starts null, the first check always applies.
 */
using UnityEngine;

namespace IslandsOfValheim {
  internal class SpiritDoor : MonoBehaviour {
    bool? shown;
    void Start() => InvokeRepeating(nameof(Check), 0.2f, 2f);
    void Check() {
      bool now = SpiritsIslet.Stage > 0;
      if (now == shown) return;
      shown = now;
      foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = now;
      foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = now;
    }
  }
}
