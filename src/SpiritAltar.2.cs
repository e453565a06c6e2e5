/*
 * Drives the altar in the spirits' islet. It registers itself in a shared list, and every 3
 * seconds it hides its renderers and lights once SpiritsIslet.Stage reaches 2. On the owning
 * client it builds the doors, meadow and home, each once, and marks each build with a flag on its
 * ZDO. Hover text lists the current stage's cost as have/want counts. Interact checks every cost
 * before taking any items, then records the next stage through Story.
 */
using System.Collections.Generic;
using UnityEngine;
using static ItemDrop;

namespace IslandsOfValheim {
  internal class SpiritAltar : MonoBehaviour, Hoverable, Interactable {

    /// <summary>
    /// Enabled altars only: OnEnable adds and OnDisable removes, and SpiritStages walks this list
    /// to put owned altars back in place.
    /// </summary>
    internal static readonly List<SpiritAltar> All = new List<SpiritAltar>();

    ZNetView view;

    void Awake() {
      view = GetComponent<ZNetView>();
      InvokeRepeating(nameof(Furnish), 3f, 3f);
    }

    void OnEnable()  => All.Add(this);
    void OnDisable() => All.Remove(this);

    /// <summary>
    /// Starts true, so the first Furnish changes the renderers and lights only if the stage is
    /// already 2 or more.
    /// </summary>
    bool shown = true;

    void Furnish() {
      bool base1 = SpiritsIslet.Stage < 2;
      if (base1 != shown) {
        shown = base1;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
          r.enabled = base1;
        foreach (Light light in GetComponentsInChildren<Light>(true))
          light.enabled = base1;
      }

      // Building and the ZDO flags are left to the owner; other clients only toggle visibility
      // above.
      if (view == null || !view.IsValid() || !view.IsOwner())
        return;

      // Each piece of furniture is built once and remembered on the altar.
      SpiritsIslet.TurnBeds();
      // The flag is set before the build runs, so a build that throws is not tried again.
      if (!view.GetZDO().GetBool("IoV_T4Doors", false)) {
        view.GetZDO().Set("IoV_T4Doors", true);
        SpiritsIslet.BuildDoors(transform);
      }
      // With no meadow pickables yet the flag stays false, and the check repeats on the next
      // 3-second tick.
      if (!view.GetZDO().GetBool("IoV_T4Meadow", false) && IsletBuilder.MeadowPickables.Count > 0) {
        view.GetZDO().Set("IoV_T4Meadow", true);
        SpiritsIslet.BuildMeadow(transform);
      }
      if (SpiritsIslet.Stage < 2 || SpiritsIslet.IsHomeBuilt(view))
        return;

      SpiritsIslet.HomeBuilt(view, true);
      SpiritsIslet.BuildHome(transform);
    }

    public string GetHoverName() => Localization.instance.Localize("$iov_t4_altar");
    public float GetHoverOffset() => 0f;

    public string GetHoverText() {
      string text = "$iov_t4_altar";
      int stage = SpiritsIslet.Stage;
      // Until RanNet.Done the altar shows only the silent line, with no cost and no Use prompt.
      if (!RanNet.Done) {
        text += "\n$iov_t4_altar_silent";
      }
      else if (stage >= 2) {
        text += "\n$iov_t4_altar_done";
      }
      else {
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $iov_t4_altar_give\n" + (stage == 0 ? "$iov_t4_altar_clear" : "$iov_t4_altar_build");
        Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        foreach (string[] cost in SpiritsIslet.Cost(stage)) {
          string item = SpiritsIslet.ItemName(cost[0]);
          // A cost whose item name resolves to null is skipped here and in Interact alike.
          if (item == null) continue;
          int want = int.Parse(cost[1]), have = inventory?.CountItems(item) ?? 0;
          // Example: want 5, have 3 shows "3/5" in red; have 8 shows "5/5" uncoloured, because
          // Mathf.Min caps the count.
          text += $"\n{(have >= want ? "" : "<color=#ff9a8a>")}{Mathf.Min(have, want)}/{want} {item}{(have >= want ? "" : "</color>")}";
        }
      }
      return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
      // Returns true whenever the press was handled, including the not-enough-items message.
      if (hold || !RanNet.Done) return false;
      int stage = SpiritsIslet.Stage;
      if (stage >= 2) return false;
      Inventory inventory = user.GetInventory();
      foreach (string[] cost in SpiritsIslet.Cost(stage)) {
        string item = SpiritsIslet.ItemName(cost[0]);
        if (item == null) continue;
        if (inventory.CountItems(item) < int.Parse(cost[1])) {
          user.Message(MessageHud.MessageType.Center, "$iov_t4_short");
          return true;
        }
      }
      // The removal pass comes only after every cost has passed, so a short inventory loses
      // nothing.
      foreach (string[] cost in SpiritsIslet.Cost(stage)) {
        string item = SpiritsIslet.ItemName(cost[0]);
        if (item != null) inventory.RemoveItem(item, int.Parse(cost[1]));
      }
      // Stage 0 records iovt4stage1 and stage 1 records iovt4stage2.
      Story.Set(stage == 0 ? "iovt4stage1" : "iovt4stage2");
      user.Message(MessageHud.MessageType.Center, stage == 0 ? "$iov_t4_stage1" : "$iov_t4_stage2");
      return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
  }
}
