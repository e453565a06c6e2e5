using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>Fishing grounds: places out to sea where live fish swim, in two sizes, and now and then a pouch of
/// sea-finds in place of a caught fish.</summary>
internal static class IsletFishing {
  /// <summary>
  /// A fish's record holds its tier's index plus one under this key, so the default 0 means the
  /// fish is not from a ground.
  /// </summary>
  internal const string GroundKey = "IoV_FishGround";
  /// <summary>
  /// Time ticks of the last restock, or of the last tick that found the ground full.
  /// </summary>
  internal const string LastFishKey = "IoV_LastFish";
  internal const int MaxFish = 10;
  internal const float RespawnSeconds = 90f;
  internal const float ActiveRange = 70f;
  internal const float Radius = 55f;
  private const float PouchChance = 0.07f;
  private const float ShardChance = 0.15f;
  internal const float LargeRadius = 150f;
  internal const float LargeActiveRange = 170f;
  /// <summary>
  /// While FishingFloat.Catch runs, Say collects its texts into pouchText instead of showing them,
  /// and the Catch postfix returns them as the catch message.
  /// </summary>
  private static bool inCatch;
  private static string pouchText;

  internal static string PrefabName(IsletTier tier) => "IoV_FishingGround_" + tier.Name;
  internal static string LargeName(IsletTier tier) => "IoV_FishingGround_Large_" + tier.Name;
  /// <summary>
  /// Both sizes of a tier's ground map to the same index; an unknown prefab name gives -1.
  /// </summary>
  internal static int TierIndex(string prefabName) {
    for (var i = 0; i < IsletTier.All.Count; i++) {
      if (PrefabName(IsletTier.All[i]) == prefabName || LargeName(IsletTier.All[i]) == prefabName) return i;
    }

    return -1;
  }

  internal static void Register() {
    //- No visible object: an empty persistent prefab with the ground's behaviour on it.
    foreach (var tier in IsletTier.All) {
      foreach (var name in new[] {PrefabName(tier), LargeName(tier)}) {
        var shell = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        // The empty prefab's mesh and collider are removed, so the ground can't be seen or bumped
        // into.
        UnityEngine.Object.DestroyImmediate(shell.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(shell.GetComponent<MeshFilter>());
        UnityEngine.Object.DestroyImmediate(shell.GetComponent<Collider>());
        // Persistent, so the ground's record and its restock clock are saved with the world.
        shell.GetComponent<ZNetView>().m_persistent = true;
        shell.AddComponent<FishingGround>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(shell, false));
      }

      if (Plugin.DebugLog.Value) {
        foreach (var kind in tier.Fishes) {
          var prefab = PrefabManager.Instance.GetPrefab(kind.Prefab);
          var component = prefab != null ? prefab.GetComponent<Fish>() : null;
          var bait = new List<string>();
          if (component != null && component.m_baits != null) {
            foreach (var set in component.m_baits) {
              if (set.m_bait != null) bait.Add(set.m_bait.name + " " + set.m_chance.ToString("0.##"));
            }
          }

          Plugin.Debug("Fishing ground " + tier.Name + ": " + kind.Prefab + (component != null ? " (" + component.m_name + ") baits: " + string.Join(", ", bait.ToArray()) : " not found"));
        }
      }
    }
  }

  /// <summary>A coin pouch with one of the island's finds in it, and now and then a sea chart.</summary>
  private static string GivePouch(IsletTier tier, Humanoid fisher) {
    var parts = new List<string>();
    // Coins as the pouch's own wallet (scaled down), the rest rolled as finds: one weighted pick at its least
    // amount, so every pouch still comes out different.
    Loot coins = null;
    var finds = new List<Loot>();
    var total = 0f;
    foreach (var loot in tier.Loot) {
      if (loot.Item == "Coins") coins = loot; else { finds.Add(loot); total += loot.Weight; }
    }

    // Random.Range on ints leaves out its top, hence the +1; a third of the roll plus one gives at
    // least 1 coin. With Min 10 and Max 30 that is 4 to 11 coins.
    if (coins != null) Give(fisher, "Coins", UnityEngine.Random.Range(coins.Min, coins.Max + 1) / 3 + 1, parts);
    // With no finds the total is 0, the loop below has nothing to pick, and the pouch holds only
    // coins and perhaps a chart.
    var roll = UnityEngine.Random.Range(0f, total);
    foreach (var loot in finds) {
      roll -= loot.Weight;
      if (roll <= 0) {
        Give(fisher, loot.Item, loot.Min, parts);
        break;
      }
    }

    if (UnityEngine.Random.value < ShardChance) Give(fisher, "IoV_SeaChart", 1, parts);
    return Texts.Get("iov_pouch_caught", string.Join(", ", parts.ToArray()));
  }

  private static void Give(Humanoid fisher, string item, int amount, List<string> parts) {
    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
    var data = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    // An unknown item or a zero amount gives nothing and adds nothing to the message.
    if (data == null || amount <= 0) return;
    var inventory = fisher.GetInventory();
    // With no room in the inventory, the items are dropped a metre above the fisher instead.
    if (inventory.CanAddItem(prefab, amount)) inventory.AddItem(prefab, amount);
    else UnityEngine.Object.Instantiate(prefab, fisher.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(amount);
    parts.Add(Texts.Amount(amount, data.m_itemData.m_shared.m_name));
  }

  internal static void Say(Character to, string text) {
    if (to == null || string.IsNullOrEmpty(text)) return;
    if (Localization.instance != null) text = Localization.instance.Localize(text);
    // Several messages during one catch are joined on separate lines.
    if (inCatch) pouchText = pouchText == null ? text : pouchText + "\n" + text;
    else to.Message(MessageHud.MessageType.Center, text);
  }

  private static bool FromGround(Fish fish) {
    var nview = fish != null ? fish.GetComponent<ZNetView>() : null;
    return nview != null && nview.IsValid() && nview.GetZDO().GetInt(GroundKey, 0) > 0;
  }

  /// <summary>The pouch gets rolled once for a fish taken from a ground, whichever pickup path takes it. Only the
  /// local player's pickups count, and the same fish is never rolled twice.</summary>
  private static bool Taken(Fish fish, Humanoid character) {
    var nview = fish.GetComponent<ZNetView>();
    // Only the local player's pickups roll, and only for fish whose index names a known tier.
    if (character == null || character != Player.m_localPlayer || nview == null || !nview.IsValid()) return false;
    var index = nview.GetZDO().GetInt(GroundKey, 0);
    if (index <= 0 || index > IsletTier.All.Count) return false;
    // Only the last fish taken is remembered. It is set before any roll, so when a second pickup
    // path calls in for the same fish, it is skipped.
    if (nview.GetZDO().m_uid == lastTaken) return false;
    lastTaken = nview.GetZDO().m_uid;
    Plugin.Debug("Fishing: " + fish.name + " from a " + IsletTier.All[index - 1].Name + " ground picked up at " + fish.transform.position.ToString("F0"));
    // When Story.FromFish returns true, the fish is left as it is and no pouch is rolled.
    if (Story.FromFish(fish, character)) return false;
    // 7% per fish, or 21% with the bounty boon.
    if (UnityEngine.Random.value >= PouchChance * (SeaBoons.Has(character, SeaBoons.BountyHash) ? 3f : 1f)) return false;
    var said = GivePouch(IsletTier.All[index - 1], character);
    Say(character, said);
    // This client takes ownership of the fish before destroying it, the same order the plinth
    // uses.
    nview.ClaimOwnership();
    ZNetScene.instance.Destroy(fish.gameObject);
    Plugin.Debug("Fishing: a pouch instead of a fish (" + said + ")");
    return true;
  }

  private static ZDOID lastTaken = ZDOID.None;

  [HarmonyPatch(typeof(FishingFloat), "Catch")]
  private static class CatchPatch {
    /// <summary>
    /// Cleared on entry so a previous catch's text can't leak into this one.
    /// </summary>
    private static void Prefix() { inCatch = true; pouchText = null; }
    private static void Postfix(ref string __result) { inCatch = false; if (pouchText != null) __result = pouchText; pouchText = null; }
  }

  [HarmonyPatch(typeof(ItemDrop), "Pickup")]
  private static class ItemPickupPatch {
    //- A fish picked up as an item.
    private static bool Prefix(ItemDrop __instance, Humanoid character) {
      var fish = __instance != null ? __instance.GetComponent<Fish>() : null;
      // False skips the game's own pickup, because the pouch replaced the fish.
      return fish == null || !Taken(fish, character);
    }
  }

  [HarmonyPatch(typeof(Fish), "Pickup")]
  private static class PickupPatch {
    private static bool Prefix(Fish __instance, Humanoid character, ref bool __result) {
      if (__instance == null || __instance.GetComponent<ItemDrop>() != null) return true; //- an item, not the swimming fish (that's the one above it)
      if (!Taken(__instance, character)) return true;
      // The caller sees a successful pickup even though no fish was added.
      __result = true; //- the pouch took the fish's place
      return false;
    }
  }

  [HarmonyPatch(typeof(Fish), "TestBate")]
  private static class BitePatch {
    //- Off a ground, any bait on the fish's own list gets its own chance to bite, bar the ancient lure.
    private static void Postfix(Fish __instance, FishingFloat ff, ref bool __result) {
      // Only when the game's own check said no: a ground fish gets one extra roll per matching
      // bait, so its bite chance is the game's plus this one.
      if (__result || ff == null || __instance.m_baits == null || !FromGround(__instance)) return;
      var bait = ff.GetBait();
      if (bait == "IoV_AncientLure") return;
      foreach (var set in __instance.m_baits) {
        if (set.m_bait != null && set.m_bait.name == bait && UnityEngine.Random.value < set.m_chance) { __result = true; return; }
      }
    }
  }

  [HarmonyPatch(typeof(Fish), "GetStaminaUse")]
  private static class ReelPatch {
    private static void Postfix(Fish __instance, ref float __result) {
      // For example, a stamina cost of 10 becomes 6.7.
      if (FromGround(__instance)) __result *= 0.67f; //- a ground's fish are easier to reel in
    }
  }
}

/// <summary>The ground itself: while a player is near, its owner keeps up to a set number of the tier's fish
/// around it, putting back the missing ones one per respawn interval at spots found in the water nearby, each
/// marked with the tier that put it there. Now and then a ripple over one of its fish shows the place off.</summary>
internal class FishingGround : MonoBehaviour {
  private ZNetView nview;
  private int tierIndex = -1;
  private List<Vector3> water;
  private static GameObject ripple;
  private bool large;

  private void Awake() {
    nview = GetComponent<ZNetView>();
    if (nview == null || nview.GetZDO() == null) return;
    // An unknown prefab leaves tierIndex at -1, and Tick then does nothing.
    tierIndex = IsletFishing.TierIndex(Utils.GetPrefabName(gameObject));
    large = Utils.GetPrefabName(gameObject).StartsWith("IoV_FishingGround_Large_");
    Plugin.Debug("Fishing ground " + (Tier != null ? Tier.Name : "?") + " loaded at " + transform.position.ToString("F0"));
    // Random first delays keep grounds loaded together from ticking in step. Restock runs every 10
    // s and the ripple every 15 s.
    InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(2f, 6f), 10f);
    InvokeRepeating(nameof(Hint), UnityEngine.Random.Range(8f, 15f), 15f);
  }

  private IsletTier Tier => tierIndex >= 0 ? IsletTier.All[tierIndex] : null;
  private float Reach => large ? IsletFishing.LargeActiveRange : IsletFishing.ActiveRange;
  private float Radius => large ? IsletFishing.LargeRadius : IsletFishing.Radius;

  private void Tick() {
    // Only the owner of the ground restocks, so two clients near it don't each spawn fish.
    if (Tier == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
    if (!Player.IsPlayerInRange(transform.position, Reach)) return;
    // Water spots are worked out once, on the first tick with a player near, and then kept.
    if (water == null) water = WaterSpots();
    if (water.Count == 0 || Tier.Fishes.Count == 0) return;
    var zdo = nview.GetZDO();
    var now = ZNet.instance.GetTime();
    var nowTicks = now.Ticks;
    // Every ground-marked fish within the radius counts, whichever ground or tier put it there.
    var missing = IsletFishing.MaxFish - Nearby().Count;
    if (missing <= 0) { zdo.Set(IsletFishing.LastFishKey, nowTicks); return; } //- full: also restart the clock, so an emptied pool has a full RespawnSeconds before the first of its fish comes back
    var last = zdo.GetLong(IsletFishing.LastFishKey, 0);
    // A ground that was never stamped is filled at once. Otherwise one fish is due per 90 s: 200 s
    // since the last stamp gives 2.
    var due = last == 0 ? IsletFishing.MaxFish : (int)((nowTicks - last) / ((long)IsletFishing.RespawnSeconds * TimeSpan.TicksPerSecond));
    var spawn = Mathf.Min(missing, due);
    if (spawn <= 0) return;
    for (var i = 0; i < spawn; i++) SpawnFish();
    // The stamp is reset after spawning, so any time left over is dropped; of those 200 s, 20 are
    // lost.
    zdo.Set(IsletFishing.LastFishKey, nowTicks);
    Plugin.Debug("Fishing ground " + Tier.Name + " at " + transform.position.ToString("F0") + ": " + spawn + " fish put back, " + (missing - spawn) + " still missing");
  }

  private void SpawnFish() {
    var prefab = ZNetScene.instance.GetPrefab(PickSpecies());
    if (prefab == null) return;
    var spot = water[UnityEngine.Random.Range(0, water.Count)];
    var fish = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
    // a level across the tier's range, weighted toward the low end of it
    var levels = Tier.FishMaxLevel - Tier.FishMinLevel + 1;
    // Raising the roll to the power 1.5 pulls it toward 0. Min keeps a roll of exactly 1 inside
    // the range. With levels 1 to 3, a roll of 0.5 gives 0.35 × 3 = 1.06, which is level 2.
    var level = Tier.FishMinLevel + Mathf.Min(levels - 1, (int) (Mathf.Pow(UnityEngine.Random.value, 1.5f) * levels));
    var drop = fish.GetComponent<ItemDrop>();
    if (drop != null) drop.SetQuality(level);
    var nview = fish.GetComponent<ZNetView>();
    // Index plus one, to match GroundKey's rule that 0 means none.
    if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set(IsletFishing.GroundKey, tierIndex + 1);
  }

  private string PickSpecies() {
    var total = 0f;
    foreach (var kind in Tier.Fishes) total += kind.Weight;
    var roll = UnityEngine.Random.Range(0f, total);
    foreach (var kind in Tier.Fishes) {
      roll -= kind.Weight;
      if (roll <= 0f) return kind.Prefab;
    }

    // Reached only if float rounding leaves the roll just above zero after the last weight.
    return Tier.Fishes[0].Prefab;
  }

  private List<Fish> Nearby() {
    var kept = new List<Fish>();
    foreach (var fish in UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)) {
      // Distance is horizontal only; the depth of the fish doesn't matter.
      if (Utils.DistanceXZ(fish.transform.position, transform.position) > Radius) continue;
      var nview = fish.GetComponent<ZNetView>();
      if (nview != null && nview.IsValid() && nview.GetZDO().GetInt(IsletFishing.GroundKey, 0) > 0) kept.Add(fish);
    }

    return kept;
  }

  /// <summary>Points in the water around the ground where a fish could swim: rays out from it every ten degrees,
  /// and along each one up to two spots with two to eight metres of water under them. Dry or shallow spots are
  /// skipped; deeper water ends the ray.</summary>
  private List<Vector3> WaterSpots() {
    var spots = new List<Vector3>();
    var level = ZoneSystem.instance.m_waterLevel;
    var mask = LayerMask.GetMask("Default", "static_solid", "terrain");
    for (var i = 0; i < 36; i++) { //- every 10 degrees
      var angle = i * 10f * Mathf.Deg2Rad;
      var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
      var count = 0;
      // Probes start 14 m out in 1.5 m steps, up to 50 m (160 m for a large ground), with at most
      // two spots per ray.
      for (var d = 14f; d < (large ? 160f : 50f) && count < 2; d += 1.5f) {
        var spot = transform.position + dir * d;
        // The ray starts 30 m above the water and reaches 120 m down, so a probe that hits nothing
        // ends its ray.
        spot.y = level + 30f;
        if (!Physics.Raycast(spot, Vector3.down, out var hit, 120f, mask)) break;
        var depth = level - hit.point.y;
        if (depth < 2f) continue; //- dry, or a shallow spot - not a fish's water
        if (depth > 8f) break;
        // For example, 3 m of water puts the spot 1.2 m down; 5 m or more caps it at 1.5 m.
        spots.Add(new Vector3(hit.point.x, level - Mathf.Min(1.5f, depth * 0.4f), hit.point.z)); //- under the surface, less of it where the water's shallow
        count++;
        // Together with the loop's own step, the next probe is 4.5 m further on.
        d += 3f; //- a little gap between spots on a ray
      }
    }

    Plugin.Debug("Fishing ground at " + transform.position.ToString("F0") + ": " + spots.Count + " spots in the water");
    return spots;
  }

  /// <summary>A ring on the surface near one of the ground's live fish now and then - the splash a fish makes - so
  /// the place looks alive from a distance.</summary>
  private void Hint() {
    var player = Player.m_localPlayer;
    // This runs on every client near the ground, owner or not, because the ripple is only a local
    // effect.
    if (player == null || Utils.DistanceXZ(player.transform.position, transform.position) > Reach) return;
    // The ripple prefab is looked up once and shared by every ground.
    if (ripple == null) ripple = ZNetScene.instance.GetPrefab("vfx_water_surface_fish");
    if (ripple == null || ripple.GetComponent<ZNetView>() != null) return; //- a networked effect isn't spawned locally
    var where = Nearby();
    if (where.Count == 0) return;
    var spot = where[UnityEngine.Random.Range(0, where.Count)].transform.position;
    spot.y = ZoneSystem.instance.m_waterLevel;
    UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(ripple, spot, Quaternion.identity), 6f);
  }
}
