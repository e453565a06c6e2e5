/*
 * Four captains are tracked by id, each with a found key and a freed key held through Story, and
 * each id maps to its own set of localized text tokens. Talk picks a reply from that state in a
 * fixed order of checks and passes back the id the caller should free; Free then sets the freed
 * key and tells the current people manager. Every switch here sends an unknown id to the fourth
 * captain. Dev sets or clears the keys from a console command and reports each captain's state.
 */
using System;
using UnityEngine;

namespace IslandsOfValheim
{
    // The tale the second book gives to Valhalla: the four captains (Ketill, Sigrun, Ormr,
    // Grimr), found reading the book; then told they can go, talking to them, wherever
    // they are among the people.
    internal static class TaleCaptains
    {
        internal const string Ketill = "ketill";
        internal const string Sigrun = "sigrun";
        internal const string Ormr = "ormr";
        internal const string Grimr = "grimr";
        /// <summary>
        /// The order here is the order Dev walks and reports them in.
        /// </summary>
        internal static readonly string[] All = { Ketill, Sigrun, Ormr, Grimr };

        internal class Lines
        {
            internal string Name;      // localized name (replies and the board)
            internal string Wish;      // what they tell you the first time
            internal string Page;      // the kept-page tip, for know-it-all
            internal string PageText;
            internal string Remind;    // if you come back before you can help
            internal string Free;      // once they may go
            internal string Thanks;    // once they're free
        }

        /// <summary>
        /// Any id that is not one of the first three gets the fourth captain's key.
        /// </summary>
        internal static string FoundKey(string id)
        {
            switch (id)
            {
                case Ketill: return "iovt2ketillfound";
                case Sigrun: return "iovt2sigrunfound";
                case Ormr: return "iovt2ormrfound";
                default: return "iovt2grimrfound";
            }
        }

        internal static string FreedKey(string id)
        {
            switch (id)
            {
                case Ketill: return "iovt2ketillfreed";
                case Sigrun: return "iovt2sigrunfreed";
                case Ormr: return "iovt2ormrfreed";
                default: return "iovt2grimrfreed";
            }
        }

        internal static bool Found(string id)
        {
            return Story.Key(FoundKey(id));
        }

        internal static bool Freed(string id)
        {
            return Story.Key(FreedKey(id));
        }

        /// <summary>
        /// True only once all four freed keys are set; the first captain still bound ends the check
        /// with false.
        /// </summary>
        internal static bool AllFreed
        {
            get
            {
                foreach (string id in All)
                {
                    if (!Freed(id))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal static bool Begun => Story.Key("iovvalhalladuelwon");

        /// <summary>
        /// A new Lines is built on each call, so callers may keep or change it freely.
        /// </summary>
        internal static Lines Of(string id)
        {
            switch (id)
            {
                case Ketill:
                    return new Lines
                    {
                        Name = "$iov_ketill",
                        Wish = "$iov_t2_ketill_wish",
                        Page = "$iov_t2_ketill_page",
                        PageText = "$iov_t2_ketill_page_text",
                        Remind = "$iov_t2_ketill_remind",
                        Free = "$iov_t2_ketill_free",
                        Thanks = "$iov_t2_ketill_thanks"
                    };
                case Sigrun:
                    return new Lines
                    {
                        Name = "$iov_sigrun",
                        Wish = "$iov_t2_sigrun_wish",
                        Page = "$iov_t2_sigrun_page",
                        PageText = "$iov_t2_sigrun_page_text",
                        Remind = "$iov_t2_sigrun_remind",
                        Free = "$iov_t2_sigrun_free",
                        Thanks = "$iov_t2_sigrun_thanks"
                    };
                case Ormr:
                    return new Lines
                    {
                        Name = "$iov_ormr",
                        Wish = "$iov_t2_ormr_wish",
                        Page = "$iov_t2_ormr_page",
                        PageText = "$iov_t2_ormr_page_text",
                        Remind = "$iov_t2_ormr_remind",
                        Free = "$iov_t2_ormr_free",
                        Thanks = "$iov_t2_ormr_thanks"
                    };
                default:
                    return new Lines
                    {
                        Name = "$iov_grimr",
                        Wish = "$iov_t2_grimr_wish",
                        Page = "$iov_t2_grimr_page",
                        PageText = "$iov_t2_grimr_page_text",
                        Remind = "$iov_t2_grimr_remind",
                        Free = "$iov_t2_grimr_free",
                        Thanks = "$iov_t2_grimr_thanks"
                    };
            }
        }

        // Talk to one: the line to say, and which captain it frees, if any.
        internal static string Talk(Player player, string id, out string free)
        {
            free = null;
            Lines l = Of(id);
            // This is checked before anything else: talking to Grimr while Ormr is found but not
            // freed frees Ormr, whatever Grimr's own state is. So a found Ormr is freed only
            // through Grimr.
            if (id == Grimr && Found(Ormr) && !Freed(Ormr))
            {
                free = Ormr;
                return "$iov_t2_grimr_hears";
            }
            // A freed captain only thanks you from then on.
            if (Freed(id))
            {
                return l.Thanks;
            }
            if (Found(id))
            {
                // A found Ormr is not freed by talking to him; he sends you to Grimr, whose branch
                // above frees him.
                if (id == Ormr)
                {
                    return "$iov_t2_ormr_tellhim";   // not heard, not freed
                }
                free = id;
                return l.Free;
            }
            // The flag is per captain and kept on the player, so the first talk with each one is
            // marked separately.
            string told = "iovt2told" + id;
            // The first talk marks the flag, hands over the page and gives the wish. Each later
            // talk before the captain is found adds the page to the known texts again and gives
            // the reminder.
            if (!player.HaveSeenTutorial(told))
            {
                player.SetSeenTutorial(told);
                Story.Tell(player, l.Page, l.PageText);
                return l.Wish;
            }
            player.AddKnownText(l.Page, l.PageText);
            return l.Remind;
        }

        /// <summary>
        /// The key is set before the people manager and the debug line run, so AllFreed already
        /// counts this captain.
        /// </summary>
        internal static void Free(string id, string line = "")
        {
            Story.Set(FreedKey(id));
            if (ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.FreeCaptain(id, line);
            }
            Plugin.Debug("T2: " + id + " freed" + (AllFreed ? "; all four" : ""));
        }

        // Development: `iov t2 found <id|all>`, `iov t2 free <id|all>`, `iov t2 reset <id|all>`.
        internal static void Dev(string what, string id, Terminal context)
        {
            // "all" matches every captain; an unknown id matches none, yet the state line below is
            // still printed.
            foreach (string one in All)
            {
                if (id != "all" && id != one)
                {
                    continue;
                }
                if (what == "found")
                {
                    Story.Set(FoundKey(one));
                }
                else if (what == "free")
                {
                    // Free also sets the found key, so the reported state and Talk agree with a
                    // captain who was freed normally.
                    Story.Set(FoundKey(one));
                    Free(one, "");
                }
                else if (what == "reset" && ZoneSystem.instance != null)
                {
                    ZoneSystem.instance.RemoveGlobalKey(FoundKey(one));
                    ZoneSystem.instance.RemoveGlobalKey(FreedKey(one));
                }
            }
            // The people are rebuilt once, after every key is cleared.
            if (what == "reset" && ValhallaPeople.Current != null)
            {
                ValhallaPeople.Current.Remake();
            }
            // Freed takes precedence over found in the report, for example "ketill freed, sigrun
            // found, ormr -, grimr -".
            context.AddString("T2 " + what + " " + id + ": " + string.Join(", ", Array.ConvertAll(All,
                one => one + (Freed(one) ? " freed" : Found(one) ? " found" : " -"))));
        }
    }
}
