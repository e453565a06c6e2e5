/*
 * Builds and recites a short saga about the player when Bragi is asked to sing. Sing gathers true
 * deeds from story keys, the world's boss keys and the profile's own statistics through Deeds.
 * Pick then draws up to four of them by weighted chance, and Sing wraps them in an opening and a
 * closing verse. Write stores the whole song as a readable page, and Recite then speaks it as a
 * coroutine on the speaker. The static singingUntil timestamp blocks a new song until the current
 * one's time has run out, and Singing exposes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static class BragiSaga
    {
        /// <summary>
        /// Key of the page in the player's known texts; every song overwrites this same page.
        /// </summary>
        internal const string Page = "$iov_saga_page";
        /// <summary>
        /// Seconds between verses; Sing also multiplies it by the verse count to set how long
        /// singing lasts.
        /// </summary>
        private const float Pause = 5.5f;

        /// <summary>
        /// Stat types cast from integers rather than named members; they are read through Stat like
        /// any other.
        /// </summary>
        private const PlayerStatType DaysStat = (PlayerStatType)129;
        private const PlayerStatType FishStat = (PlayerStatType)160;
        private const PlayerStatType ShipDeath = (PlayerStatType)72;
        private const PlayerStatType FireDeath = (PlayerStatType)106;
        private const PlayerStatType SeaDeath = (PlayerStatType)107;
        private const PlayerStatType LavaDeath = (PlayerStatType)204;

        /// <summary>
        /// One possible verse: weight is its relative chance in Pick, and tale marks a story verse,
        /// of which Pick keeps at most two per song.
        /// </summary>
        private class Deed { internal float weight; internal string text; internal bool tale; }

        /// <summary>
        /// Formatting with the invariant culture keeps numbers and placeholders the same whatever
        /// the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Looked up by reflection; if the field is not found this is null, and Write then always
        /// falls back to AddKnownText.
        /// </summary>
        private static readonly FieldInfo KnownTexts = AccessTools.Field(typeof(Player), "m_knownTexts");
        // Global keys the game sets when a boss falls, with the boss prefab.
        private static readonly string[][] Bosses =
        {
            new[] { "defeated_eikthyr", "Eikthyr" },
            new[] { "defeated_gdking", "gd_king" },
            new[] { "defeated_bonemass", "Bonemass" },
            new[] { "defeated_dragon", "Dragon" },
            new[] { "defeated_goblinking", "GoblinKing" },
            new[] { "defeated_queen", "SeekerQueen" },
            new[] { "defeated_fader", "Fader" },
        };

        // Bragi calls the profile's own statistics. Nothing here is new bookkeeping.
        private static float Stat(PlayerProfile profile, PlayerStatType stat)
        {
            return profile.GetStat(stat, default(DifficultyRequirement));
        }

        private static string L(string token, params object[] args)
        {
            string text = Localization.instance.Localize(token);
            // With no arguments the localized text is returned as is, so braces in it are never
            // parsed; if a translation's placeholders don't match the arguments, the
            // FormatException is caught and the unformatted text is shown.
            try { return args.Length > 0 ? string.Format(Inv, text, args) : text; }
            catch (FormatException) { return text; }
        }

        private static string N(float value)
        {
            // Rounded to a whole number with invariant digits, so 1234.6 reads as 1235 with no
            // group separator.
            return Mathf.RoundToInt(value).ToString(Inv);
        }

        // Every deed on this account that is true. Unproven ones are never sung.
        private static List<Deed> Deeds(Player player, PlayerProfile profile, out List<Deed> rare)
        {
            // Deeds holds ordinary verses; rare holds odd ones, which Pick uses at most once and
            // only by chance.
            List<Deed> deeds = new List<Deed>();
            rare = new List<Deed>();
            // Story verses carry the highest weights, 3 to 4, and are flagged as tales.
            if (Story.Key("iovstory_final_done")) deeds.Add(new Deed { weight = 3f, tale = true, text = L("$iov_saga_tale1") });
            if (Story.Key("iovvalhalladuelwon")) deeds.Add(new Deed { weight = 3f, tale = true, text = L("$iov_saga_tale2") });
            if (TaleCaptains.AllFreed) deeds.Add(new Deed { weight = 3f, tale = true, text = L("$iov_saga_tale3") });
            if (RanNet.Done) deeds.Add(new Deed { weight = 3.5f, tale = true, text = L("$iov_saga_tale4") });
            if (SpiritsIslet.Stage >= 2) deeds.Add(new Deed { weight = 3f, tale = true, text = L("$iov_saga_tale5") });
            if (Story.Key("iovt5duelwon")) deeds.Add(new Deed { weight = 4f, tale = true, text = L("$iov_saga_tale6") });

            float days = Stat(profile, DaysStat);
            // Only the highest tier reached is added, so 60 days gives the days2 verse alone.
            if (days >= 50f) deeds.Add(new Deed { weight = 2.5f, text = L("$iov_saga_days2", N(days)) });
            else if (days >= 10f) deeds.Add(new Deed { weight = 1.5f, text = L("$iov_saga_days1", N(days)) });

            float kills = Stat(profile, PlayerStatType.EnemyKills);
            // Tiers run from the top down, so 700 kills yields only kills2 with weight 2.5.
            if (kills >= 2000f) deeds.Add(new Deed { weight = 3f, text = L("$iov_saga_kills3", N(kills)) });
            else if (kills >= 500f) deeds.Add(new Deed { weight = 2.5f, text = L("$iov_saga_kills2", N(kills)) });
            else if (kills >= 50f) deeds.Add(new Deed { weight = 1.5f, text = L("$iov_saga_kills1", N(kills)) });

            int slain = 0;
            string boss = "";
            // Counts fallen bosses in array order; boss ends as the name of the last one found,
            // which the bosses verse names.
            foreach (string[] one in Bosses)
            {
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(one[0]))
                {
                    slain++;
                    boss = BossName(one[1]);
                }
            }
            // Weight grows with the count: three bosses give 1.5 + 3 × 0.4 = 2.7.
            if (slain >= 2) deeds.Add(new Deed { weight = 1.5f + slain * 0.4f, text = L("$iov_saga_bosses", slain, boss) });
            else if (slain == 1 && ZoneSystem.instance.GetGlobalKey("defeated_eikthyr")) deeds.Add(new Deed { weight = 1.2f, text = L("$iov_saga_eikthyr") });

            // The stat is divided by 1000 before the check; weight adds sail/100 capped at 1.5, so
            // 80 gives 2.3 and 200 or more gives 3.
            float sail = Stat(profile, PlayerStatType.DistanceSail) / 1000f;
            if (sail >= 5f) deeds.Add(new Deed { weight = 1.5f + Mathf.Min(1.5f, sail / 100f), text = L("$iov_saga_sail", N(sail)) });
            float fish = Stat(profile, FishStat);
            if (fish >= 10f) deeds.Add(new Deed { weight = 1.3f, text = L("$iov_saga_fish", N(fish)) });
            float deaths = Stat(profile, PlayerStatType.Deaths);
            // Five or more deaths name the most frequent cause; a deathless run counts only after
            // ten days, and one to four deaths add nothing.
            if (deaths >= 5f) deeds.Add(new Deed { weight = 1.8f, text = L("$iov_saga_deaths", N(deaths), L(Cause(profile))) });
            else if (deaths < 1f && days >= 10f) deeds.Add(new Deed { weight = 2.5f, text = L("$iov_saga_nodeath") });
            float trees = Stat(profile, PlayerStatType.Tree);
            if (trees >= 100f) deeds.Add(new Deed { weight = 1.2f, text = L("$iov_saga_trees", N(trees)) });
            float rocks = Stat(profile, PlayerStatType.Mines);
            if (rocks >= 100f) deeds.Add(new Deed { weight = 1.2f, text = L("$iov_saga_rocks", N(rocks)) });
            float built = Stat(profile, PlayerStatType.Builds);
            if (built >= 200f) deeds.Add(new Deed { weight = 1.3f, text = L("$iov_saga_builds", N(built)) });
            float tamed = Stat(profile, PlayerStatType.CreatureTamed);
            if (tamed >= 3f) deeds.Add(new Deed { weight = 1.3f, text = L("$iov_saga_tamed", N(tamed)) });

            // These go to the rare list with equal weights, since Pick chooses among rare deeds
            // uniformly.
            float wood = Stat(profile, PlayerStatType.DeathByTree);
            if (wood >= 3f) rare.Add(new Deed { weight = 1f, text = L("$iov_saga_rare_tree", N(wood)) });
            float rockfall = Stat(profile, PlayerStatType.DeathByFall);
            if (rockfall >= 5f) rare.Add(new Deed { weight = 1f, text = L("$iov_saga_rare_fall", N(rockfall)) });
            float leaps = Stat(profile, PlayerStatType.Jumps);
            if (leaps >= 10000f) rare.Add(new Deed { weight = 1f, text = L("$iov_saga_rare_jump", N(leaps)) });
            float eaten = Stat(profile, PlayerStatType.FoodEaten);
            if (eaten >= 1000f) rare.Add(new Deed { weight = 1f, text = L("$iov_saga_rare_food", N(eaten)) });
            return deeds;
        }

        private static string BossName(string prefab)
        {
            // Falls back to the prefab name when the scene, the prefab or its Character is
            // missing.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = go != null ? go.GetComponent<Character>() : null;
            return character != null ? Localization.instance.Localize(character.m_name) : prefab;
        }

        // The tale of how you met your end most, in any of its many shapes.
        private static string Cause(PlayerProfile profile)
        {
            // Starting most at -1 lets the first group win even with zero deaths, so enemy is the
            // answer when nothing is recorded.
            string best = "$iov_saga_cause_enemy";
            float most = -1f;
            Check(profile, ref best, ref most, "$iov_saga_cause_enemy", PlayerStatType.DeathByEnemyHit, PlayerStatType.DeathByPlayerHit);
            Check(profile, ref best, ref most, "$iov_saga_cause_fall", PlayerStatType.DeathByFall, PlayerStatType.DeathByImpact);
            Check(profile, ref best, ref most, "$iov_saga_cause_sea", PlayerStatType.DeathByDrowning, PlayerStatType.DeathByWater, SeaDeath, ShipDeath);
            Check(profile, ref best, ref most, "$iov_saga_cause_fire", PlayerStatType.DeathByBurning, FireDeath, PlayerStatType.DeathBySmoke);
            Check(profile, ref best, ref most, "$iov_saga_cause_frost", PlayerStatType.DeathByFreezing);
            Check(profile, ref best, ref most, "$iov_saga_cause_poison", PlayerStatType.DeathByPoisoned);
            Check(profile, ref best, ref most, "$iov_saga_cause_tree", PlayerStatType.DeathByTree);
            Check(profile, ref best, ref most, "$iov_saga_cause_self", PlayerStatType.DeathBySelf);
            Check(profile, ref best, ref most, "$iov_saga_cause_lava", LavaDeath);
            return best;
        }

        private static void Check(PlayerProfile profile, ref string best, ref float most, string token, params PlayerStatType[] stats)
        {
            float sum = 0f;
            foreach (PlayerStatType stat in stats) sum += Stat(profile, stat);
            // Strict comparison keeps the earlier group on a tie: three enemy and three fall
            // deaths stay enemy.
            if (sum > most) { most = sum; best = token; }
        }

        private static List<string> Pick(List<Deed> deeds, List<Deed> rare)
        {
            List<string> verses = new List<string>();
            List<Deed> pool = new List<Deed>(deeds);
            int tales = 0;
            // A 35% chance to start with one rare verse, which takes one of the four slots.
            if (rare.Count > 0 && UnityEngine.Random.value < 0.35f)
            {
                verses.Add(rare[UnityEngine.Random.Range(0, rare.Count)].text);
            }
            // Weighted draw without replacement until there are four verses or the pool runs out.
            while (verses.Count < 4 && pool.Count > 0)
            {
                float total = 0f;
                foreach (Deed one in pool) total += one.weight;
                float roll = UnityEngine.Random.value * total;
                // Defaults to the last deed in case rounding leaves roll just above zero after the
                // whole loop. With weights 3 and 1 and a roll of 3.5, the first subtraction leaves
                // 0.5 and the second picks the 1-weight deed.
                Deed chosen = pool[pool.Count - 1];
                foreach (Deed one in pool)
                {
                    roll -= one.weight;
                    if (roll <= 0f) { chosen = one; break; }
                }
                pool.Remove(chosen);
                // A third tale is removed from the pool without becoming a verse, leaving room for
                // statistics.
                if (chosen.tale && tales >= 2) continue;
                if (chosen.tale) tales++;
                // Range with ints excludes the upper bound, giving a position from 0 to Count, so
                // new verses land anywhere, including before the rare one.
                verses.Insert(Mathf.Min(verses.Count, UnityEngine.Random.Range(0, verses.Count + 1)), chosen.text);
            }
            return verses;
        }

        internal static void Sing(ValhallaSpeaker bragi, Player player)
        {
            // Ignored while a song is still running, so repeated requests don't overlap.
            if (Time.time < singingUntil || bragi == null || player == null || Game.instance == null) return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;
            List<Deed> rare;
            List<Deed> deeds = Deeds(player, profile, out rare);
            // Fewer than two deeds in total gives a single refusal line and no page.
            if (deeds.Count + rare.Count < 2)
            {
                bragi.Say("$iov_saga_none", 9f);
                return;
            }
            string name = player.GetPlayerName();
            List<string> verses = new List<string>();
            verses.Add(L(UnityEngine.Random.value < 0.5f ? "$iov_saga_open1" : "$iov_saga_open2", name));
            verses.AddRange(Pick(deeds, rare));
            verses.Add(L(UnityEngine.Random.value < 0.5f ? "$iov_saga_close1" : "$iov_saga_close2"));
            // Written before reciting, so the page exists even if the speaker is destroyed
            // mid-song.
            Write(player, verses);
            // A full song of six verses locks singing for 6 × 5.5 = 33 seconds.
            singingUntil = Time.time + verses.Count * Pause;
            bragi.StartCoroutine(Recite(bragi, verses));
        }

        // The verses, as he says them.
        private static IEnumerator Recite(ValhallaSpeaker bragi, List<string> verses)
        {
            foreach (string verse in verses)
            {
                // Stops if the speaker object is destroyed between verses.
                if (bragi == null) yield break;
                // Each verse is shown for 6.5 seconds while the next comes after 5.5.
                bragi.Say(verse, 6.5f);
                yield return new WaitForSeconds(Pause);
            }
        }

        private static void Write(Player player, List<string> verses)
        {
            string text = L("$iov_saga_page_intro") + "\n\n" + string.Join("\n\n", verses.ToArray());
            Dictionary<string, string> texts = KnownTexts != null ? KnownTexts.GetValue(player) as Dictionary<string, string> : null;
            // An existing page is replaced in place, so the written message appears only the first
            // time.
            if (texts != null && texts.ContainsKey(Page))
            {
                texts[Page] = text;
                return;
            }
            player.AddKnownText(Page, text);
            player.Message(MessageHud.MessageType.TopLeft, "$iov_saga_written");
        }

        /// <summary>
        /// Static, so only one song runs at a time across all speakers.
        /// </summary>
        private static float singingUntil;
        internal static bool Singing
        {
            get { return Time.time < singingUntil; }
        }
    }
}
