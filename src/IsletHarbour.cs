using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim;

//- The harbour's pieces: the seal on the steps (use it to pet it), props that settle onto the ground under them,
//  the clearing of an old stone floor piece under the plinth, and fires that burn only at night.
internal class HarbourSeal : MonoBehaviour, Hoverable, Interactable {
  private static EffectList hearts;
  /// <summary>
  /// Starts far in the past so the first pet isn't held back.
  /// </summary>
  private float pettedAt = -10f;

  public string GetHoverText() => Localization.instance.Localize("$iov_seal_name\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
  public string GetHoverName() => Localization.instance.Localize("$iov_seal_name");
  public float GetHoverOffset() => 0f;

  public bool Interact(Humanoid user, bool hold, bool alt) {
    // Holding the key does nothing, and pets are at most one per second.
    if (hold || Time.time - pettedAt < 1f) return false;
    pettedAt = Time.time;
    //- borrowed from a tameable animal's own pet effect
    if (hearts == null && ZNetScene.instance != null) {
      // The first of these with a pet effect is kept for every seal. If none has one, the lookup
      // is tried again on the next pet.
      foreach (var name in new[] {"Boar", "Wolf", "Lox"}) {
        var prefab = ZNetScene.instance.GetPrefab(name);
        var tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
        if (tameable != null && tameable.m_petEffect != null && tameable.m_petEffect.HasEffects()) {
          hearts = tameable.m_petEffect;
          break;
        }
      }
    }

    var at = transform.position + Vector3.up * 0.6f;
    var body = GetComponentInChildren<Renderer>();
    // The hearts go 0.2 m above the top of the body, or 0.6 m above the seal's origin when it has
    // no renderer.
    if (body != null) at = new Vector3(body.bounds.center.x, body.bounds.max.y + 0.2f, body.bounds.center.z);
    if (hearts != null) hearts.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
    if (user is Player player && player != null) player.Message(MessageHud.MessageType.Center, "$iov_seal_pet");
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Moves a prop up or down onto the ground found under it, when it's off by a little.</summary>
internal class SitOnGround : MonoBehaviour {
  private void Start() {
    var pos = transform.position;
    var top = float.MinValue;
    var mask = LayerMask.GetMask("static_solid", "terrain");
    // The ground is looked for within 6 m above or below the prop, ignoring the prop's own
    // colliders and taking the highest hit.
    foreach (var hit in Physics.RaycastAll(pos + Vector3.up * 6f, Vector3.down, 12f, mask, QueryTriggerInteraction.Ignore)) {
      if (!hit.collider.transform.IsChildOf(transform) && hit.point.y > top) top = hit.point.y;
    }

    // With nothing under it, the prop stays where it was placed.
    if (top == float.MinValue) return;
    var gap = top - pos.y;
    Plugin.Debug(name + ": the ground under it is " + gap.ToString("F2") + " m from where it was built for");
    // Only gaps between 3 cm and 3 m are corrected; anything larger is left as it is.
    if (Mathf.Abs(gap) > 0.03f && Mathf.Abs(gap) < 3f) transform.position = pos + Vector3.up * gap;
  }
}

/// <summary>For a short while after it loads, takes away any stone floor piece standing where the plinth is.</summary>
internal class OldPlinth : MonoBehaviour {
  private float until;

  private void Start() {
    // The sweep runs every 2 s for about 20 s after start.
    until = Time.time + 20f;
    InvokeRepeating(nameof(Look), 2f, 2f);
  }

  private void Look() {
    var gone = new List<ZNetView>();
    if (ZNetScene.instance != null) {
      foreach (var collider in Physics.OverlapSphere(transform.position + Vector3.up * 0.3f, 1.3f)) {
        var view = collider.GetComponentInParent<ZNetView>();
        // The list stops one floor piece with several colliders from being destroyed twice.
        if (view == null || gone.Contains(view) || !view.IsValid() || !view.gameObject.name.StartsWith("stone_floor_2x2")) continue;
        gone.Add(view);
        Plugin.Debug("Harbour: the captain's old plinth taken away at " + view.transform.position.ToString("F1"));
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(view.gameObject);
      }
    }

    // The check comes after the sweep, so one more sweep runs past the 20 s mark.
    if (Time.time > until) CancelInvoke(nameof(Look));
  }
}

/// <summary>A fire whose lights and flames show only at night.</summary>
internal class NightFire : MonoBehaviour {
  private readonly List<GameObject> parts = new List<GameObject>();
  /// <summary>
  /// Starts as lit, matching the parts as built, so the first daytime check turns them off.
  /// </summary>
  private bool lit = true;

  private void Start() {
    foreach (var light in GetComponentsInChildren<Light>(true)) {
      // The fire's own object is left out, because turning it off would also stop the repeating
      // check.
      if (light.gameObject != gameObject) parts.Add(light.gameObject);
    }

    foreach (var system in GetComponentsInChildren<ParticleSystem>(true)) {
      // An object with both a light and a particle system is listed once.
      if (system.gameObject != gameObject && !parts.Contains(system.gameObject)) parts.Add(system.gameObject);
    }

    Plugin.Debug("Night fire with " + parts.Count + " flame parts");
    InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0f, 2f), 4f);
  }

  private void Check() {
    // Without an EnvMan, it counts as day and the fire stays out.
    var night = EnvMan.instance != null && EnvMan.IsNight();
    if (night == lit) return;
    lit = night;
    foreach (var part in parts) {
      if (part == null) continue;
      part.SetActive(night);
      if (night) {
        // The particle systems are restarted when a part is shown again.
        foreach (var system in part.GetComponentsInChildren<ParticleSystem>()) system.Play();
      }
    }
  }
}
