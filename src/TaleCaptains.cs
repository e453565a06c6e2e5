using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IslandsOfValheim {
  /// <summary>
  /// The handlers' side of Odin's first errand: what Ketill, Sigrun, Ormr and
  /// Grimr say for themselves, and the freeing of each of them, whichever
  /// way he is reached.
  /// </summary>
  internal static class TaleCaptains {
    internal const string Ketill = "ketill";
    internal const string Sigrun = "sigrun";
    internal const string Ormr = "ormr";
    internal const string Grimr = "grimr";
    internal static readonly string[] All = {
      Ketill, Sigrun, Ormr, Grimr };

    internal static string FoundKey(string id) {
      switch (id) {
        case Ketill: return "iovt2ketillfound";
        case Sigrun: return "iovt2sigrunfound";
        case Ormr: return "iovt2ormrfound";
        // Any id that is not one of the first three falls to Grimr's key.
        default: return "iovt2grimrfound";
      }
    }

    internal static string FreedKey(string id) {
      switch (id) {
        case Ketill: return "iovt2ketillfreed";
        case Sigrun: return "iovt2sigrunfreed";
        case Ormr: return "iovt2ormrfreed";
        // As with FoundKey, an unknown id maps to Grimr.
        default: return "iovt2grimrfreed";
      }
    }

    internal static bool Found(string id) {
      return Story.Key(FoundKey(id));
    }
    internal static bool Freed(string id) {
      return Story.Key(FreedKey(id));
    }
    internal static bool AllFreed {
      // True only when all four freed keys are set.
      get { return All.All(Freed); }
    }

    /// <summary>
    /// Begun once the duel in Valhalla is won.
    /// </summary>
    internal static bool Begun {
      get { return Story.Key("iovvalhalladuelwon"); }
    }

    /// <summary>
    /// All of one captain's lines out of one place: his name, his wish, his
    /// notes, the word that minds the player of them, the word for his
    /// freeing, and what he says once free.
    /// </summary>
    internal static Lines Of(string id) {
      switch (id) {
        case Ketill:
          return new Lines {
            Name = "$iov_ketill",
            Wish = "$iov_t2_ketill_wish",
            Page = "$iov_t2_ketill_page", PageText = "$iov_t2_ketill_page_text",
            Remind = "$iov_t2_ketill_remind", Free = "$iov_t2_ketill_free",
            Freed = new[] { "$iov_t2_ketill_thanks", "$iov_t2_ketill_talk1",
              "$iov_t2_ketill_talk2" },
          };
        case Sigrun:
          return new Lines {
            Name = "$iov_sigrun",
            Wish = "$iov_t2_sigrun_wish",
            Page = "$iov_t2_sigrun_page", PageText = "$iov_t2_sigrun_page_text",
            Remind = "$iov_t2_sigrun_remind", Free = "$iov_t2_sigrun_free",
            Freed = new[] { "$iov_t2_sigrun_thanks", "$iov_t2_sigrun_talk1",
              "$iov_t2_sigrun_talk2" },
          };
        case Ormr:
          return new Lines {
            Name = "$iov_ormr",
            Wish = "$iov_t2_ormr_wish",
            Page = "$iov_t2_ormr_page", PageText = "$iov_t2_ormr_page_text",
            Remind = "$iov_t2_ormr_remind", Free = "$iov_t2_ormr_free",
            Freed = new[] { "$iov_t2_ormr_thanks", "$iov_t2_ormr_talk1",
              "$iov_t2_ormr_talk2" },
          };
        default:
          return new Lines {
            Name = "$iov_grimr",
            Wish = "$iov_t2_grimr_wish",
            Page = "$iov_t2_grimr_page", PageText = "$iov_t2_grimr_page_text",
            Remind = "$iov_t2_grimr_remind", Free = "$iov_t2_grimr_free",
            Freed = new[] { "$iov_t2_grimr_thanks", "$iov_t2_grimr_talk1",
              "$iov_t2_grimr_talk2" },
          };
      }
    }

    /// <summary>
    /// What is said to the player about one captain: Grimr speaks for Ormr
    /// while Ormr is found but not yet free; a freed captain takes his turns
    /// through his own lines; a found one asks to be freed (Ormr only asks
    /// to be told of); and before that, the first word is his wish and his
    /// notes, and every later one a reminder.
    /// </summary>
    internal static string Talk(Player player, string id, out string free) {
      free = null;
      Lines w = Of(id);
      // This check comes before Grimr's own state, so while Ormr waits, Grimr speaks only of him.
      if (id == Grimr && Found(Ormr) && !Freed(Ormr)) {
        free = Ormr;
        return "$iov_t2_grimr_hears";
      }
      if (Freed(id)) {
        int turn;
        // A missing entry reads as turn 0. The lines cycle, so the fourth talk gives the thanks
        // again.
        turns.TryGetValue(id, out turn);
        turns[id] = turn + 1;
        return w.Freed[turn % w.Freed.Length];
      }
      if (Found(id)) {
        // Found Ormr never hands out a freeing; Grimr's line above does.
        if (id == Ormr) {
          return "$iov_t2_ormr_tellhim";
        }
        free = id;
        return w.Free;
      }
      // The first-word flag is kept per player, in that player's seen set.
      string told = "iovt2told" + id;
      if (!player.HaveSeenTutorial(told)) {
        player.SetSeenTutorial(told);
        Story.Tell(player, w.Page, w.PageText);
        return w.Wish;
      }
      // Each reminder puts the page back among the known texts.
      player.AddKnownText(w.Page, w.PageText);
      return w.Remind;
    }

    /// <summary>
    /// Laid free wherever this is reached from: the key is set, and the
    /// people in Valhalla are told, with the line to be said.
    /// </summary>
    internal static void Free(string id, string line = "") {
      // The key is set first, so AllFreed below already counts this captain.
      Story.Set(FreedKey(id));
      if ((Object)ValhallaPeople.Current != null) {
        ValhallaPeople.Current.FreeCaptain(id, line);
      }
      Plugin.Debug("T2: " + id + " freed"
        + (AllFreed ? "; all four" : ""));
    }

    /// <summary>The handlers' keys, for the dev panel's "t2".</summary>
    internal static void Dev(string what, string id, Terminal context) {
      foreach (string one in All) {
        // The id "all" takes every captain; an unknown id takes none.
        if (id != "all" && id != one) {
          continue;
        }
        if (what == "found") {
          Story.Set(FoundKey(one));
        } else if (what == "free") {
          // Freeing also marks the captain as found, so the found and freed keys stay consistent.
          Story.Set(FoundKey(one));
          Free(one);
        } else if (what == "reset" && (Object)ZoneSystem.instance != null) {
          ZoneSystem.instance.RemoveGlobalKey(FoundKey(one));
          ZoneSystem.instance.RemoveGlobalKey(FreedKey(one));
        }
      }
      // After a reset the people are rebuilt to match the cleared keys.
      if (what == "reset" && (Object)ValhallaPeople.Current != null) {
        ValhallaPeople.Current.Remake();
      }
      context.AddString("T2 " + what + " " + id + ": "
        + string.Join(", ",
          All.Select(one => one + (Freed(one) ? " freed"
            : Found(one) ? " found" : " -")).ToArray()));
    }

    /// <summary>Which of the line an asking-round has reached, by handler.</summary>
    static readonly Dictionary<string, int> turns =
      new Dictionary<string, int>();

    internal class Lines {
      internal string Name, Wish, Page, PageText, Remind, Free;
      internal string[] Freed;
    }
  }
}
