/*
 * Registers the mod's console commands through a Harmony postfix when the game's terminal sets up
 * its commands. They read the world's location list from ZoneSystem. iov_info reports islet counts
 * per tier, the closest islets and the sea trader's harbour. iov_goto teleports the local player
 * to the nearest islet not yet generated, optionally of one tier, or to a named story, harbour or
 * large-islet location. Islets, Is, Unique and Distance are the shared lookups, and OnServer gates
 * the commands that need the server's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

// Console commands on the server (single player or the host): how many islets of each tier this
// world has, adding the missing ones, and teleports to islets and story places for testing
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
static class Commands
{
  static void Postfix()
  {
    new Terminal.ConsoleCommand("iov_info", "- IslandsOfValheim: show how many islets of each tier this world has and where the closest ones are",
      args =>
      {
        if(!OnServer(args.Context)) return;

        // With no local player, distances are measured from the world origin.
        var at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        var all = Islets(null);
        if(all.Count == 0)
        {
          args.Context.AddString("This world has no islets. An existing world only gets them after `genloc` (devcommands), and only in ocean nobody has visited yet.");
          return;
        }
        foreach(var tier in IsletTier.All)
        {
          int count = 0, generated = 0;
          // An islet counts toward a tier when its prefab name starts with that tier's prefix;
          // m_placed means its zone has already been generated.
          foreach(var i in all) if(Is(i, tier)) { count++; if(i.m_placed) generated++; }
          // Tiers kept to one half of the world say which
          args.Context.AddString(tier.Name + ": " + count + " islets (" + generated + " already generated" +
            (tier.Side == IsletTier.Half.North ? ", north half" : tier.Side == IsletTier.Half.South ? ", south half" : "") + ")");
        }
        if(WorldSize.Scale != 1f)
          args.Context.AddString("World radius " + WorldSize.Radius.ToString("0", CultureInfo.InvariantCulture) + " m" +
            " (Expand World Size): the tier rings are " + WorldSize.Scale.ToString("0.##", CultureInfo.InvariantCulture) + " times as far out as in vanilla.");
        // Sorting by ground-plane distance lists the five nearest islets, generated or not.
        all.Sort((a, b) => Distance(a, at).CompareTo(Distance(b, at)));
        args.Context.AddString("Closest:");
        for(int i = 0; i < all.Count && i < 5; i++)
        {
          var p = all[i].m_position;
          args.Context.AddString("  " + TierName(all[i]) + ", " + Distance(all[i], at).ToString("0", CultureInfo.InvariantCulture) +
            " m away at (" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", CultureInfo.InvariantCulture) + ")" +
            (all[i].m_placed ? ", generated" : ""));
        }

        // The sea trader's island, if there is one
        var harbours = Harbours();
        if(harbours.Count > 0)
        {
          // The first possible harbour is the default, but any placed one replaces it, the last in
          // the list if several are placed.
          var h = harbours[0];
          foreach(var x in harbours) if(x.m_placed) h = x;
          args.Context.AddString("Sea trader: " + (h.m_placed
            ? "his harbour is at (" + h.m_position.x.ToString("0", CultureInfo.InvariantCulture) + ", " + h.m_position.z.ToString("0", CultureInfo.InvariantCulture) + ")"
            : harbours.Count + " possible harbours, nobody has found one yet"));
        }

        args.Context.AddString("Teleport to the closest new one: iov_goto [tier] (needs devcommands)");
      });

    new Terminal.ConsoleCommand("iov_placeislets", "- IslandsOfValheim: adds the islets this world is missing now (host or single player, needs devcommands); it also runs once per world on its own",
      args =>
      {
        if(!OnServer(args.Context)) return;
        args.Context.AddString("Looking for missing islets... (the result shows here and in the log)");
        ExistingWorlds.RunNow(args.Context);
      }, true);
    // Shows the light beam a few metres in front of the player, for testing
    new Terminal.ConsoleCommand("iov_light", "- IslandsOfValheim: shows the light from the end of Sævar's tale a few metres in front of you (needs devcommands)",
      args =>
      {
        if(!Player.m_localPlayer) return;
        LightBeam.Over(Player.m_localPlayer.transform.position +
          Player.m_localPlayer.transform.forward * 5f, 15f);
      }, true);

    new Terminal.ConsoleCommand("iov_goto", "[tier] - IslandsOfValheim: teleport to the closest islet that hasn't been generated yet (of that tier: " + TierNames(", ") + "), or to the sea trader's harbour (trader)",
      args =>
      {
        // The server's location list is needed, and so is a local player to move.
        if(!OnServer(args.Context) || !Player.m_localPlayer) return;
        IsletTier only = null;
        // The argument is tried case-insensitively, first as trader, then as a story or
        // large-islet location, then as a tier name; an unknown tier ends the command with the
        // list of valid ones.
        if(args.Length > 1 && string.Equals(args[1], "trader", StringComparison.OrdinalIgnoreCase))
        {
          GotoHarbour(args.Context);
          return;
        }
        var prefab = args.Length > 1 ? StoryLocation(args[1]) : null;
        if(prefab != null) { GotoUnique(args.Context, prefab, "Sævar's tale"); return; }
        if(args.Length > 1)
        {
          foreach(var t in IsletTier.All)
            if(string.Equals(t.Name, args[1], StringComparison.OrdinalIgnoreCase)) only = t;
          if(only == null) { args.Context.AddString("Unknown tier " + args[1] + ". Use one of: " + TierNames(", ") + "."); return; }
        }
        var from = Player.m_localPlayer.transform.position;
        bool any = false; ZoneSystem.LocationInstance found = default;
        // Picks the nearest islet not yet generated; the any flag makes the first candidate win
        // outright, since found starts as a default instance.
        foreach(var i in Islets(only))
        {
          if(i.m_placed) continue;
          if(!any || Distance(i, from) < Distance(found, from)) found = i;
          any = true;
        }
        if(!any) { args.Context.AddString("No islet left that hasn't been generated yet."); return; }

        // At the waterline, up above anything on it
        var spot = new Vector3(found.m_position.x, ZoneSystem.instance.m_waterLevel + 3f + 3f, found.m_position.z);
        // The height is water level plus the same 3 m default height and 3 m clearance that
        // GotoUnique uses when no large kind applies.
        Player.m_localPlayer.TeleportTo(spot, Player.m_localPlayer.transform.rotation, true);
        args.Context.AddString("Teleporting " + Distance(found, from).ToString("0", CultureInfo.InvariantCulture) + " m to a new " + TierName(found) + " islet.");
      }, true,
      optionsFetcher: () =>
      {
        // Suggestions cover every argument iov_goto accepts: tier names, trader, story1 up to the
        // number of story islets, graveyard, village, and each large kind's argument.
        var names = new List<string>();
        foreach(var t in IsletTier.All) names.Add(t.Name);
        names.Add("trader");
        for(int i = 1; i <= Story.Islets.Length; i++) names.Add("story" + i);
        names.Add("graveyard"); names.Add("village");
        foreach(var kind in IsletBuilder.LargeKinds) names.Add(LargeArg(kind));
        return names;
      });
  }

  static string SmallArg(IsletTier tier, int design)
  {
    return "small_" + tier.Name.ToLowerInvariant() + "_" + design;
  }

  // The story's locations and the large islets, by their iov_goto argument
  static string StoryLocation(string arg)
  {
    // storyN maps to entry N − 1 of Story.Islets, so story1 is the first.
    for(int i = 1; i <= Story.Islets.Length; i++)
      if(string.Equals(arg, "story" + i, StringComparison.OrdinalIgnoreCase))
        return Story.Islets[i - 1];
    if(string.Equals(arg, "graveyard", StringComparison.OrdinalIgnoreCase)) return "IoV_Story_Graveyard";
    if(string.Equals(arg, "village", StringComparison.OrdinalIgnoreCase)) return "IoV_Story_Spirits";
    foreach(var kind in IsletBuilder.LargeKinds)
      if(string.Equals(arg, LargeArg(kind), StringComparison.OrdinalIgnoreCase)) return kind.LandName;
    return null;
  }

  static string LargeArg(IsletBuilder.LargeKind kind)
  {
    // Design 1 gets no suffix: a kind gives large_ plus its lowercased tier name for design 1, and
    // the same with _2 appended for design 2.
    return "large_" + kind.Tier.Name.ToLowerInvariant() + (kind.Design > 1 ? "_" + kind.Design : "");
  }

  static void GotoHarbour(Terminal context)
  {
    GotoUnique(context, "IoV_SeaHarbour", "the sea trader's harbour");
  }

  static void GotoUnique(Terminal context, string location, string what)
  {
    // Candidates are sorted nearest first, then any placed instance replaces that choice. A
    // generated location therefore wins over a closer ungenerated one, and among several placed
    // ones the farthest wins, being last after the sort.
    var all = Unique(location);
    if(all.Count == 0)
    {
      context.AddString("This world has no " + what + " location (a new world, or genloc, places one; SeaTraderIslets 0 turns it off).");
      return;
    }
    var from = Player.m_localPlayer.transform.position;
    all.Sort((a, b) => Distance(a, from).CompareTo(Distance(b, from)));
    var found = all[0];
    foreach(var i in all) if(i.m_placed) found = i;   // one that is already there, if any

    // A large islet's height decides how high to teleport to
    var tall = IsletBuilder.LargeKindOf(location);
    // Height above the water is the large kind's own height, or 3 m otherwise, plus 3 m; the
    // arena, village and graveyard then replace it with fixed values, and the graveyard also
    // shifts the spot 108 m along x.
    float height = tall != null ? tall.Height : 3f;
    var spot = new Vector3(found.m_position.x, ZoneSystem.instance.m_waterLevel + height + 3f, found.m_position.z);
    // The arena: higher up
    if(found.m_location != null && found.m_location.m_prefabName == "IoV_Story_Arena")
      spot.y = ZoneSystem.instance.m_waterLevel + 21f + 3f;
    // Brim's village
    if(location == "IoV_Story_Spirits")
      spot.y = ZoneSystem.instance.m_waterLevel + 4.5f + 3f;
    // The graveyard lies off to one side of its location's centre
    if(location == "IoV_Story_Graveyard")
      spot = new Vector3(found.m_position.x + 108.00001f,
        ZoneSystem.instance.m_waterLevel + 2f, found.m_position.z);
    Player.m_localPlayer.TeleportTo(spot, Player.m_localPlayer.transform.rotation, true);
    context.AddString("Teleporting " + Distance(found, from).ToString("0", CultureInfo.InvariantCulture) + " m to " + what + " (" + location + ").");
  }

  internal static List<ZoneSystem.LocationInstance> Harbours() => Unique("IoV_SeaHarbour");

  static List<ZoneSystem.LocationInstance> Unique(string location)
  {
    // An instance matches when its prefab is the requested name. A design-1 large kind asked for
    // by its land name also matches its location prefab, and a request for IoV_Story_Arena also
    // takes IoV_Story_Hidden instances.
    var tall = IsletBuilder.LargeKindOf(location);
    var all = new List<ZoneSystem.LocationInstance>();
    foreach(var instance in ZoneSystem.instance.GetLocationList())
    {
      var prefab = instance.m_location != null ? instance.m_location.m_prefabName : null;
      // A large islet's location and its land have different names
      if(prefab == location || (tall != null && prefab == tall.LocationName &&
        tall.Design == 1 && location == tall.LandName) ||
        (location == "IoV_Story_Arena" && prefab == "IoV_Story_Hidden")) all.Add(instance);
    }
    return all;
  }

  /// <summary>
  /// Every server-side command calls this first; when it returns false, the user has already been
  /// told why.
  /// </summary>
  static bool OnServer(Terminal context)
  {
    if(ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer()) return true;
    context.AddString("Island positions are only known on the server (single player or the host).");
    return false;
  }

  internal static List<ZoneSystem.LocationInstance> Islets(IsletTier only)
  {
    var all = new List<ZoneSystem.LocationInstance>();
    // Instances without a location are skipped because Is reads their prefab name; a non-null only
    // limits the search to that one tier.
    foreach(var instance in ZoneSystem.instance.GetLocationList())
    {
      if(instance.m_location == null) continue;
      foreach(var tier in IsletTier.All)
        if(only == null || only == tier)
          if(Is(instance, tier)) all.Add(instance);
    }
    return all;
  }

  static string TierNames(string separator)
  {
    var names = new List<string>();
    foreach(var tier in IsletTier.All) names.Add(tier.Name);
    return string.Join(separator, names.ToArray());
  }

  /// <summary>
  /// Returns the first tier, in IsletTier.All order, whose prefix matches, or ? when none does.
  /// </summary>
  static string TierName(ZoneSystem.LocationInstance instance)
  {
    foreach(var tier in IsletTier.All)
      if(Is(instance, tier)) return tier.Name;
    return "?";
  }

  /// <summary>
  /// Callers must pass an instance whose m_location is set, as Islets ensures.
  /// </summary>
  internal static bool Is(ZoneSystem.LocationInstance instance, IsletTier tier)
  {
    return instance.m_location.m_prefabName.StartsWith(tier.LocationPrefix);
  }

  /// <summary>
  /// Horizontal distance only: an islet 3 m east and 4 m north is 5 m away whatever the heights.
  /// </summary>
  internal static float Distance(ZoneSystem.LocationInstance instance, Vector3 from)
  {
    var p = instance.m_position;
    return new Vector2(p.x - from.x, p.z - from.z).magnitude;
  }
}
