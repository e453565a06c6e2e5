using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
  /// <summary>
  ///   Console commands for inspecting and testing the islets: counts per tier, teleporting to
  ///   islets and story places, placing missing islets and showing the tale's closing light.
  /// </summary>
  [HarmonyPatch(typeof(Terminal), "InitTerminal")]
  static class Commands
  {
    static void Postfix()
    {
      new Terminal.ConsoleCommand("iov_info", "- IslandsOfValheim: show how many islets of each tier this world has and where the closest ones are",
        args =>
        {
          if (!OnServer(args.Context)) return;
          // Without a local player, distances are measured from the world centre.
          Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
          var islets = Islets(null);
          if (islets.Count == 0)
          {
            args.Context.AddString("This world has no islets. An existing world only gets them after `genloc` (devcommands), and only in ocean nobody has visited yet.");
            return;
          }
          var beacons = SeaBoons.Tally();
          foreach (IsletTier tier in IsletTier.All)
          {
            int count = 0, placed = 0;
            foreach (var instance in islets)
            {
              if (!Is(instance, tier)) continue;
              count++;
              if (instance.m_placed) placed++;
            }
            // Only tiers limited to one half of the world get a half note.
            string half = tier.Side == IsletTier.Half.North ? ", north half" : tier.Side == IsletTier.Half.South ? ", south half" : "";
            int[] lit = beacons[tier];
            args.Context.AddString(tier.Name + ": " + count + " islets (" + placed
              + " already generated" + half + "); beacons burning " + lit[0] + " of the "
              + SeaBoons.Needed(tier, lit[1]) + " its waters need" + (SeaBoons.IsKept(tier) ? ": kept" : ""));
          }
          // A scale of exactly 1 means the vanilla world size, so the note only appears on resized
          // worlds.
          if (WorldSize.Scale != 1f) args.Context.AddString(
            "World radius " + WorldSize.Radius.ToString("0", CultureInfo.InvariantCulture)
            + " m (Expand World Size): the tier rings are " + WorldSize.Scale.ToString("0.##", CultureInfo.InvariantCulture) + " times as far out as in vanilla.");
          // Sorting reorders the shared list only after the per-tier counts have been taken from
          // it.
          islets.Sort((a, b) => Distance(a, from).CompareTo(Distance(b, from)));
          args.Context.AddString("Closest:");
          for (int i = 0; i < islets.Count && i < 5; i++)
          {
            var p = islets[i].m_position;
            args.Context.AddString("  " + TierName(islets[i]) + ", " + Distance(islets[i], from).ToString("0", CultureInfo.InvariantCulture)
              + " m away at (" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", CultureInfo.InvariantCulture) + ")"
              + (islets[i].m_placed ? ", generated" : ""));
          }
          // Report the sea trader's harbour, preferring one that has already been generated.
          var harbours = Harbours();
          if (harbours.Count > 0)
          {
            var nearest = harbours[0];
            // Starts from the first harbour in the game's list; every generated one replaces it,
            // so the last generated one in list order wins.
            foreach (var instance in harbours) if (instance.m_placed) nearest = instance;
            args.Context.AddString("Sea trader: " + (nearest.m_placed
              ? "his harbour is at (" + nearest.m_position.x.ToString("0", CultureInfo.InvariantCulture) + ", " + nearest.m_position.z.ToString("0", CultureInfo.InvariantCulture) + ")"
              : harbours.Count + " possible harbours, nobody has found one yet"));
          }
          args.Context.AddString("Teleport to the closest new one: iov_goto [tier] (needs devcommands)");
        });

      new Terminal.ConsoleCommand("iov_placeislets", "- IslandsOfValheim: adds the islets this world is missing now (host or single player, needs devcommands); it also runs once per world on its own",
        args =>
        {
          if (!OnServer(args.Context)) return;
          args.Context.AddString("Looking for missing islets... (the result shows here and in the log)");
          ExistingWorlds.RunNow(args.Context);
        }, true);

      new Terminal.ConsoleCommand("iov_light", "- IslandsOfValheim: shows the light from the end of Sævar's tale a few metres in front of you (needs devcommands)",
        args =>
        {
          if (Player.m_localPlayer == null) return;
          LightBeam.Over(Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 5f, 15f);
        }, true);

      new Terminal.ConsoleCommand("iov_goto", "[tier] - IslandsOfValheim: teleport to the closest islet that hasn't been generated yet (of that tier: " + TierNames(", ")
          + "), or to the sea trader's harbour (trader)",
        args =>
        {
          // Islet positions come from the server's location list, and the teleport needs a local
          // player to move.
          if (!OnServer(args.Context) || Player.m_localPlayer == null) return;
          IsletTier only = null;
          // The sea trader's harbour, then the story places, then a tier name:
          if (args.Length > 1 && string.Equals(args[1], "trader", StringComparison.OrdinalIgnoreCase)) { GotoHarbour(args.Context); return; }
          string story = args.Length > 1 ? StoryLocation(args[1]) : null;
          if (story != null) { GotoUnique(args.Context, story, "Sævar's tale"); return; }
          if (args.Length > 1)
          {
            foreach (IsletTier tier in IsletTier.All) if (string.Equals(tier.Name, args[1], StringComparison.OrdinalIgnoreCase)) only = tier;
            if (only == null)
            {
              args.Context.AddString("Unknown tier " + args[1] + ". Use one of: " + TierNames(", ") + ".");
              return;
            }
          }
          Vector3 self = Player.m_localPlayer.transform.position;
          bool found = false;
          ZoneSystem.LocationInstance best = default(ZoneSystem.LocationInstance);
          foreach (var instance in Islets(only))
          {
            if (instance.m_placed) continue;
            // The first unplaced islet becomes best unconditionally; later ones replace it only
            // when strictly closer.
            if (!found || Distance(instance, self) < Distance(best, self)) best = instance;
            found = true;
          }
          if (!found)
          {
            args.Context.AddString("No islet left that hasn't been generated yet.");
            return;
          }
          // Same height as GotoUnique's default for non-large places: 3 m rise plus 3 m, so 6 m
          // above the water.
          Vector3 spot = new Vector3(best.m_position.x, ZoneSystem.instance.m_waterLevel + 3f + 3f, best.m_position.z);
          Player.m_localPlayer.TeleportTo(spot, Player.m_localPlayer.transform.rotation, true);
          args.Context.AddString("Teleporting " + Distance(best, self).ToString("0", CultureInfo.InvariantCulture) + " m to a new " + TierName(best) + " islet.");
        }, true, false, false, false, false,
        () => { var names = new List<string>(); foreach (IsletTier t in IsletTier.All) names.Add(t.Name); names.Add("trader");
                // This completion list must match what StoryLocation, LargeArg and the "trader"
                // check accept, or suggested names would be rejected.
                for (int i = 1; i <= Story.Islets.Length; i++) names.Add("story" + i); names.Add("graveyard"); names.Add("village");
                foreach (IsletBuilder.LargeKind k in IsletBuilder.LargeKinds) names.Add(LargeArg(k)); return names; });

      // The tales' own dev handlers, each under the name its usage line gives (all need devcommands).
      new Terminal.ConsoleCommand("iov_p3", "[call|reset|state|hermod|echo1|echo2|kolga|pool|hall|scene|unchoose|looks|weather <which>] - IslandsOfValheim: Rán's price",
        args =>
        {
          if (Arg(args, 1) == "weather") AegirHallWeather.Hold(Arg(args, 2), args.Context);
          else RanPrice.Dev(Arg(args, 1), args.Context);
        }, true);
      new Terminal.ConsoleCommand("iov_t2", "[found|free|reset] [id|all] - IslandsOfValheim: the captains' tale", args => TaleCaptains.Dev(Arg(args, 1), Arg(args, 2), args.Context), true);
      new Terminal.ConsoleCommand("iov_t3", "[start|reset|done|map|boat] - IslandsOfValheim: Rán's net", args => RanNet.Dev(Arg(args, 1), args.Context), true);
      new Terminal.ConsoleCommand("iov_t4", "[stage 0|1|2|reset|place|map] - IslandsOfValheim: the Brim village", args => SpiritsIslet.Dev(Arg(args, 1), Arg(args, 2), args.Context), true);
      new Terminal.ConsoleCommand("iov_gate", "here - IslandsOfValheim: moves the harbour gate near you to where you stand", args =>
        {
          if (Arg(args, 1) == "here") ValhallaGate.MoveHere(args.Context);
          else args.Context.AddString("iov_gate here");
        }, true);
      new Terminal.ConsoleCommand("iov_sky", "[0-1|weather|off] - IslandsOfValheim: holds Valhalla's time of day or weather; off lets both turn again", args =>
        {
          string what = Arg(args, 1);
          if (float.TryParse(what, NumberStyles.Float, CultureInfo.InvariantCulture, out float time)) ValhallaWeather.heldTime = Mathf.Clamp01(time);
          else if (what == "" || what == "off") { ValhallaWeather.heldTime = -1f; ValhallaWeather.heldWeather = null; }
          else ValhallaWeather.heldWeather = what;
          args.Context.AddString("Valhalla's sky: time " + (ValhallaWeather.heldTime >= 0f ? ValhallaWeather.heldTime.ToString("0.00", CultureInfo.InvariantCulture) : "by the clock") + ", weather " + (ValhallaWeather.heldWeather ?? "by the clock"));
        }, true);
    }

    // The argument at index i, or "" when the line has fewer.
    static string Arg(Terminal.ConsoleEventArgs args, int i)
    {
      return args.Length > i ? args[i] : "";
    }

    // Console argument form of a small islet design: small_<tier>_<design>.
    static string SmallArg(IsletTier tier, int design)
    {
      return "small_" + tier.Name.ToLowerInvariant() + "_" + design;
    }

    // The storyteller's islets by name (story1..), the graveyard/village areas and the large islet designs.
    static string StoryLocation(string arg)
    {
      // story1 maps to Story.Islets[0], storyN to Story.Islets[N-1].
      for (int i = 1; i <= Story.Islets.Length; i++) if (string.Equals(arg, "story" + i, StringComparison.OrdinalIgnoreCase)) return Story.Islets[i - 1];
      if (string.Equals(arg, "graveyard", StringComparison.OrdinalIgnoreCase)) return "IoV_Story_Graveyard";
      if (string.Equals(arg, "village", StringComparison.OrdinalIgnoreCase)) return "IoV_Story_Spirits";
      foreach (IsletBuilder.LargeKind kind in IsletBuilder.LargeKinds) if (string.Equals(arg, LargeArg(kind), StringComparison.OrdinalIgnoreCase)) return kind.LandName;
      return null;
    }

    // Console argument form of a large islet design: the tier lowercased, with _<design> from the second one on.
    static string LargeArg(IsletBuilder.LargeKind kind)
    {
      // Design 1 gives large_<tier>, design 2 gives large_<tier>_2.
      return "large_" + kind.Tier.Name.ToLowerInvariant() + (kind.Design > 1 ? "_" + kind.Design : "");
    }

    /// <summary>Teleports to the sea trader's harbour.</summary>
    static void GotoHarbour(Terminal context)
    {
      GotoUnique(context, "IoV_SeaHarbour", "the sea trader's harbour");
    }

    /// <summary>Teleports to an instance of one location, preferring one that has been generated.
    /// <c>kind</c> names the place in the messages.</summary>
    static void GotoUnique(Terminal context, string location, string kind)
    {
      var instances = Unique(location);
      // Also reached when no instance is generated anywhere yet, since ungenerated instances are
      // listed too.
      if (instances.Count == 0) { context.AddString("This world has no " + kind + " location (a new world, or genloc, places one; SeaTraderIslets 0 turns it off)."); return; }
      Vector3 from = Player.m_localPlayer.transform.position;
      instances.Sort((a, b) => Distance(a, from).CompareTo(Distance(b, from)));
      var instance = instances[0];
      // The list is sorted closest first, so with no generated instance the closest is used;
      // otherwise the last generated one in distance order replaces it.
      foreach (var candidate in instances) if (candidate.m_placed) instance = candidate;   // a generated one by preference
      // Large islets stand at their own height; the arena and the village have fixed heights.
      IsletBuilder.LargeKind large = IsletBuilder.LargeKindOf(location);
      float rise = large != null ? large.Height : 3f;
      Vector3 spot = new Vector3(instance.m_position.x, ZoneSystem.instance.m_waterLevel + rise + 3f, instance.m_position.z);
      // Fixed overrides of the rise: the arena lands 21 + 3 = 24 m above the water, the village
      // 4.5 + 3 = 7.5 m.
      if (instance.m_location != null && instance.m_location.m_prefabName == "IoV_Story_Arena") spot.y = ZoneSystem.instance.m_waterLevel + 21f + 3f;
      if (location == "IoV_Story_Spirits") spot.y = ZoneSystem.instance.m_waterLevel + 4.5f + 3f;
      // The graveyard is reached from a spot beside it, just above the water.
      if (location == "IoV_Story_Graveyard")
      {
        // Offset 108 m along x from the graveyard's centre and only 2 m above the water.
        spot = new Vector3(instance.m_position.x + 108.00001f, ZoneSystem.instance.m_waterLevel + 2f, instance.m_position.z);
      }
      Player.m_localPlayer.TeleportTo(spot, Player.m_localPlayer.transform.rotation, true);
      context.AddString("Teleporting " + Distance(instance, from).ToString("0", CultureInfo.InvariantCulture) + " m to " + kind + " (" + location + ").");
    }

    /// <summary>Every instance of the sea trader's harbour.</summary>
    internal static List<ZoneSystem.LocationInstance> Harbours() { return Unique("IoV_SeaHarbour"); }

    /// <summary>The game's instances of one location prefab - the debug commands' search.</summary>
    static List<ZoneSystem.LocationInstance> Unique(string location)
    {
      // A large islet's first design is also found by its location name, and the arena also
      // matches the hidden story prefab.
      IsletBuilder.LargeKind large = IsletBuilder.LargeKindOf(location);
      var found = new List<ZoneSystem.LocationInstance>();
      foreach (var instance in ZoneSystem.instance.GetLocationList())
      {
        if (instance.m_location == null) continue;
        string name = instance.m_location.m_prefabName;
        // A large islet's land name finds instances of its location name only for design 1; a
        // request for the arena also returns hidden story instances.
        if (name == location
          || (large != null && name == large.LocationName
              && large.Design == 1 && location == large.LandName)
          || (location == "IoV_Story_Arena" && name == "IoV_Story_Hidden"))
          found.Add(instance);
      }
      return found;
    }

    static bool OnServer(Terminal context)
    {
      // ZoneSystem.instance is null outside a loaded world, and clients do not hold the full
      // location list.
      if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer()) return true;
      context.AddString("Island positions are only known on the server (single player or the host).");
      return false;
    }

    internal static List<ZoneSystem.LocationInstance> Islets(IsletTier only)
    {
      var found = new List<ZoneSystem.LocationInstance>();
      foreach (var instance in ZoneSystem.instance.GetLocationList())
      {
        if (instance.m_location == null) continue;
        foreach (IsletTier tier in IsletTier.All)
        {
          if (only != null && only != tier) continue;
          // An instance whose prefab matches several tiers' prefixes is added once per matching
          // tier.
          if (Is(instance, tier)) found.Add(instance);
        }
      }
      return found;
    }

    static string TierNames(string separator)
    {
      var names = new List<string>();
      foreach (IsletTier tier in IsletTier.All) names.Add(tier.Name);
      return string.Join(separator, names.ToArray());
    }

    static string TierName(ZoneSystem.LocationInstance instance)
    {
      // The first tier in IsletTier.All whose prefix matches wins; "?" when none does.
      foreach (IsletTier tier in IsletTier.All) if (Is(instance, tier)) return tier.Name;
      return "?";
    }

    // Every location of this tier shares a prefix.
    internal static bool Is(ZoneSystem.LocationInstance instance, IsletTier tier)
    {
      return instance.m_location.m_prefabName.StartsWith(tier.LocationPrefix);
    }

    internal static float Distance(ZoneSystem.LocationInstance instance, Vector3 from)
    {
      Vector3 p = instance.m_position;
      // Horizontal distance only, ignoring height: a point 3 m east and 4 m north is 5 m away
      // whatever its altitude.
      return new Vector2(p.x - from.x, p.z - from.z).magnitude;
    }
  }

  /// <summary>
  ///   Groups this mod's pages in the game's texts dialog into three titled, collapsible
  ///   folders. Each folder lists its pages' titles; when it is open, its pages follow it,
  ///   indented. Everything else in the list stays as the game built it.
  /// </summary>
  internal static class CompendiumFolders
  {
    // The folders, in their order.
    static readonly string[] Titles =
      { "$iov_folder_part1", "$iov_folder_part2", "$iov_folder_part3" };

    // Each part's entries in reading order, by their knowledge key.
    static readonly string[][] Order = new[]
    {
      new[] { "$iov_lore_brim", "$iov_lore_ketill", "$iov_lore_sigrun", "$iov_lore_ormr",
              "$iov_lore_dvergr", "$iov_lore_hafdis", "$iov_lore_light",
              "$iov_stone_harbour_label", "$iov_stone_ketill1_label", "$iov_stone_ketill2_label",
              "$iov_stone_ketill3_label", "$iov_stone_sigrun1_label", "$iov_stone_sigrun2_label",
              "$iov_stone_sigrun3_label", "$iov_stone_ormr1_label", "$iov_stone_ormr2_label",
              "$iov_stone_ormr3_label", "$iov_stone_hafdis1_label", "$iov_stone_hafdis2_label",
              "$iov_stone_hafdis3_label", "$iov_stone_hidden_label", "$iov_kept_page" },
      new[] { "$iov_t2_ketill_page", "$iov_t2_sigrun_page", "$iov_t2_ormr_page", "$iov_t2_grimr_page",
              "$iov_t3_page", "$iov_t4_page", "$iov_t5_page", "$iov_lore_scattered", "$iov_oath_page",
              "$iov_debt_page", "$iov_brimgifts_page", "$iov_blessing_page", "$iov_saga_page" },
      new[] { "$iov_p3_page" },
    };

    /// <summary>
    /// Indices of the open parts; static, so folders stay open across rebuilds of the list.
    /// </summary>
    static readonly HashSet<int> open = new HashSet<int>();
    /// <summary>
    /// Maps each folder entry of the current list to its part; refilled on every rebuild, so
    /// entries from an older list are no longer found.
    /// </summary>
    static readonly Dictionary<TextsDialog.TextInfo, int> folders = new Dictionary<TextsDialog.TextInfo, int>();
    /// <summary>
    /// Starts far in the past so the first toggle is not caught by the 0.25 s pause in Toggle.
    /// </summary>
    static float toggledAt = -100f;

    static int Part(string key)
    {
      // The explicit order decides first; unlisted keys fall back by prefix: $iov_p3 to part 2,
      // stone and lore keys to part 0, all others to part 1.
      for (int i = 0; i < Order.Length; i++) if (Array.IndexOf(Order[i], key) >= 0) return i;
      if (key.StartsWith("$iov_p3")) return 2;
      return (key.StartsWith("$iov_stone") || key.StartsWith("$iov_lore")) ? 0 : 1;
    }

    static int Place(int part, string key)
    {
      int at = Array.IndexOf(Order[part], key);
      // Unlisted keys sort after every listed one, and among themselves by topic.
      return at < 0 ? 1000 : at;
    }

    // Set while a toggle rebuilds the list, so that the rebuild does not toggle again.
    static bool refilling;

    // After the game builds the list, this mod's pages are taken out and put back grouped
    // under their folders.
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    static class Gather
    {
      static void Postfix(List<TextsDialog.TextInfo> ___m_texts)
      {
        folders.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ___m_texts == null || Localization.instance == null) return;

        // The mod's own entries among the player's known texts, recognised in the list by
        // their localised topic and text.
        var ours = new List<KeyValuePair<string, TextsDialog.TextInfo>>();
        var texts = new HashSet<string>();
        foreach (var known in player.GetKnownTexts())
        {
          string key = known.Key.Replace("\u0016", "");
          if (!key.StartsWith("$iov_")) continue;
          string text = Localization.instance.Localize(key);
          // List entries carry only localised topic and text, so topic + "\n" + text is what ties
          // them back to a knowledge key.
          texts.Add(text + "\n" + Localization.instance.Localize(known.Value.Replace("\u0016", "")));
          ours.Add(new KeyValuePair<string, TextsDialog.TextInfo>(key, null));
        }
        // Without any of this mod's texts the game's list stays as built.
        if (ours.Count == 0) return;

        // Remove them from the list the game has built - last to first - and remember the
        // earliest place one of them held.
        int at = -1;
        var found = new Dictionary<string, TextsDialog.TextInfo>();
        // Going last to first keeps the indices not yet visited valid after RemoveAt, and leaves
        // at on the lowest removed index.
        for (int i = ___m_texts.Count - 1; i >= 0; i--)
        {
          var text = ___m_texts[i];
          string key = text.m_topic + "\n" + text.m_text;
          if (!texts.Contains(key)) continue;
          found[key] = text;
          ___m_texts.RemoveAt(i);
          at = i;
        }
        if (at < 0) return;

        // Sort the removed entries into their parts by knowledge key.
        var parts = new List<KeyValuePair<string, TextsDialog.TextInfo>>[Titles.Length];
        for (int i = 0; i < parts.Length; i++) parts[i] = new List<KeyValuePair<string, TextsDialog.TextInfo>>();
        foreach (var known in player.GetKnownTexts())
        {
          string key = known.Key.Replace("\u0016", "");
          if (!key.StartsWith("$iov_")) continue;
          string text = Localization.instance.Localize(key) + "\n" + Localization.instance.Localize(known.Value.Replace("\u0016", ""));
          TextsDialog.TextInfo registered;
          if (!found.TryGetValue(text, out registered)) continue;
          // Removing the match ties each list entry to only one knowledge key.
          found.Remove(text);
          parts[Part(key)].Add(new KeyValuePair<string, TextsDialog.TextInfo>(key, registered));
        }

        var replaced = new List<TextsDialog.TextInfo>();
        for (int part = 0; part < parts.Length; part++)
        {
          if (parts[part].Count == 0) continue;
          // The lambda below needs its own copy; the loop variable is shared by every iteration.
          int p = part;
          parts[part].Sort((a, b) => Place(p, a.Key) == Place(p, b.Key)
            ? string.CompareOrdinal(a.Value.m_topic, b.Value.m_topic)
            : Place(p, a.Key).CompareTo(Place(p, b.Key)));
          var opened = open.Contains(part);
          string title = Localization.instance.Localize(Titles[part]);
          var pages = new StringBuilder();
          foreach (var entry in parts[part]) pages.Append("• ").Append(entry.Value.m_topic).Append('\n');
          var folder = new TextsDialog.TextInfo(
            "<color=#E8C66A>" + (opened ? "- " : "+ ") + title + "</color>", pages.ToString());
          folders[folder] = part;
          replaced.Add(folder);

          // The open part's pages sit under their folder, indented.
          if (opened) foreach (var entry in parts[part])
          {
            entry.Value.m_topic = "<indent=8%>" + entry.Value.m_topic + "</indent>";
            replaced.Add(entry.Value);
          }
        }
        // Every removed index was at or above at, so the shortened list still reaches it; the
        // folders take the place of the first removed entry.
        ___m_texts.InsertRange(Math.Min(at, ___m_texts.Count), replaced);
      }
    }

    // A click on a folder opens or closes it; the selected text becomes the rebuilt folder.
    [HarmonyPatch(typeof(TextsDialog), "OnSelectText")]
    static class Click
    {
      static void Prefix(TextsDialog __instance, ref TextsDialog.TextInfo text)
      {
        int part;
        // Only folder entries of the current list are handled; ordinary pages open as usual.
        if (text == null || !folders.TryGetValue(text, out part)) return;
        var turned = Toggle(__instance, part);
        // The clicked entry is gone after the rebuild, so the rebuilt folder is shown in its
        // place.
        if (turned != null) text = turned;
      }
    }

    // With a gamepad, the confirm button on a folder toggles it and shows the rebuilt folder.
    [HarmonyPatch(typeof(TextsDialog), "UpdateGamepadInput")]
    static class Pad
    {
      static void Postfix(TextsDialog __instance, List<TextsDialog.TextInfo> ___m_texts, int ___m_selectionIndex)
      {
        // Only when the gamepad alone is in use and confirm was pressed this frame.
        if (folders.Count == 0 || !ZInput.IsExclusiveGamepadActive() || !ZInput.GetButtonDown("JoyButtonA")) return;
        if (___m_texts == null || ___m_selectionIndex < 0 || ___m_selectionIndex >= ___m_texts.Count) return;
        int part;
        if (!folders.TryGetValue(___m_texts[___m_selectionIndex], out part)) return;
        var remade = Toggle(__instance, part);
        if (remade == null) return;
        // ShowText is not public, so it is called through Harmony's Traverse.
        HarmonyLib.Traverse.Create(__instance).Method("ShowText", new Type[] { typeof(TextsDialog.TextInfo) }).GetValue(remade);
      }
    }

    // Opens or closes a folder, rebuilds the list and selects the rebuilt folder, which it returns.
    static TextsDialog.TextInfo Toggle(TextsDialog dialog, int part)
    {
      // Refuses while a rebuild runs and within 0.25 s of the last toggle, so one press reaching
      // both the click and gamepad patches toggles only once.
      if (refilling || Time.unscaledTime - toggledAt < 0.25f) return null;
      toggledAt = Time.unscaledTime;
      // Remove fails only for a closed part, which is then opened.
      if (!open.Remove(part)) open.Add(part);

      refilling = true;
      List<TextsDialog.TextInfo> list;
      try
      {
        // The rebuild refills folders with new entries, so the folder is looked up only
        // afterwards.
        Traverse.Create(dialog).Method("FillTextList").GetValue();
        list = Traverse.Create(dialog).Field("m_texts").GetValue<List<TextsDialog.TextInfo>>();
        foreach (var entry in folders)
        {
          if (entry.Value != part) continue;
          // IndexOf yields -1 when the folder is not in the list.
          if (list != null) Traverse.Create(dialog).Field("m_selectionIndex").SetValue(list.IndexOf(entry.Key));
          return entry.Key;
        }
      }
      finally { refilling = false; }
      // Reached when the part has no pages and so no folder; callers then keep the entry they had.
      return null;
    }
  }

  /// <summary>
  ///   With debug logging on, logs every building piece that breaks inside one of this mod's
  ///   locations: the piece, its position in the location's frame, the location, its support
  ///   and whether it was hit.
  /// </summary>
  [HarmonyPatch(typeof(WearNTear), "Destroy")]
  static class PieceBreakLog
  {
    /// <summary>
    /// Runs before Destroy, while the piece's transform can still be read.
    /// </summary>
    static void Prefix(WearNTear __instance, HitData hitData, float ___m_support)
    {
      if (!Plugin.DebugLog.Value || __instance == null) return;
      Vector3 position = __instance.transform.position;
      Location location = Location.GetLocation(position, false);
      // Only this mod's locations, which all start with "IoV_".
      if (location == null || !(location.gameObject.name.StartsWith("IoV_"))) return;
      // The location's own frame gives the same coordinates for a piece wherever and however the
      // location was placed.
      Vector3 local = location.transform.InverseTransformPoint(position);
      Plugin.Debug("Islet piece broke: " + global::Utils.GetPrefabName(__instance.gameObject) + " at " + local.ToString("F1")
        + " in " + location.gameObject.name + ", support " + ___m_support.ToString("F0")
        + (hitData != null ? " (hit)" : " (no hit: fell apart or was removed)"));
    }
  }
}
