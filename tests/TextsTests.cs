/*
 * Tests the mod's text handling: its flat JSON reader, English messages with their values filled
 * in, per-language override files read from the config folder when a language is set up, the
 * foldable folders of the mod's pages in the texts dialog, and debug logging. Each game test
 * starts a world with World.Start and reads results from the message HUD, the localization and the
 * BepInEx log lines. The helpers find a Meadows islet beacon, read the last centre message and
 * make the override folder. They also clear Texts' private appliedLanguage field by reflection so
 * that the "Applied ..." log line can be written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TextsTests
    {
        [Fact]
        public void ParseFlatJsonReadsAFlatObjectAndRefusesAnythingElse()
        {
            Dictionary<string, string> words = Texts.ParseFlatJson("{ \"$iov_a\": \"Line \\\"one\\\"\\n\", \"iov_b\" : \"\\u00c6gir\" }");
            Assert.Equal("Line \"one\"\n", words["$iov_a"]);
            Assert.Equal("Ægir", words["iov_b"]);
            // A non-string value and an object that is never closed both throw FormatException.
            Assert.Throws<FormatException>(() => Texts.ParseFlatJson("{ \"iov_a\": 3 }"));
            Assert.Throws<FormatException>(() => Texts.ParseFlatJson("{ \"iov_a\": \"x\" "));
        }

        // The nearest Meadows islet that has a beacon, with the player standing beside it.
        private static IsletBeacon BeaconNear(Player player)
        {
            // Islets are tried nearest the world origin first. The player is moved to each in
            // turn, and the first islet with a beacon within 90 units across the ground wins. The
            // result is null if no Meadows islet has one.
            foreach (ZoneSystem.LocationInstance islet in ZoneSystem.instance.m_locationInstances.Values
                         .Where(l => l.m_location.m_prefabName.StartsWith("IoV_Islet_Meadows"))
                         .OrderBy(l => l.m_position.magnitude))
            {
                // The player is placed 5 units above the islet's position, and two frames run,
                // before the beacon search looks at the scene.
                player.transform.position = islet.m_position + Vector3.up * 5f;
                Engine.RunFrames(2);
                IsletBeacon found = UnityEngine.Object.FindObjectsByType<IsletBeacon>(FindObjectsSortMode.None)
                    .FirstOrDefault(b => Utils.DistanceXZ(b.transform.position, islet.m_position) < 90f);
                if (found == null) continue;
                // The beacon is returned with the player 2 units off it along x, near enough for
                // the Interact calls in the tests.
                player.transform.position = found.transform.position + new Vector3(2f, 0f, 0f);
                return found;
            }
            return null;
        }

        /// <summary>
        /// Last throws if no "Center" message has been shown yet, so callers must trigger one
        /// first.
        /// </summary>
        private static string LastCenter() =>
            MessageHud.instance.m_shown.Last(m => m.Key == "Center").Value;

        // The override folder of the language, in this test's config folder.
        private static string OverrideFolder(string language)
        {
            // For example, English gives ConfigFolder/IslandsOfValheim/Translations/English.
            // CreateDirectory leaves an existing folder as it is.
            string folder = Path.Combine(World.ConfigFolder, "IslandsOfValheim", "Translations", language);
            Directory.CreateDirectory(folder);
            return folder;
        }

        // As in a fresh process: no override language applied yet, so the log line shows again.
        private static void FreshProcess() =>
            AccessTools.Field(typeof(Texts), "appliedLanguage").SetValue(null, null);

        [Fact]
        public void MessagesShowEnglishWithTheirValuesAndAnOverrideFileChangesThemOnTheNextStart()
        {
            // The count taken before the start lets the checks skip earlier log lines and see only
            // those from this start.
            int from = BepInEx.Logging.Logger.Lines.Count;
            Player player = World.Start();
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines.Skip(from), l => l.Contains("No translations found"));
            // DebugLog is off by default: no debug lines.
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines.Skip(from), l => l.Contains("built-in and"));
            IsletBeacon beacon = BeaconNear(player);
            Assert.NotNull(beacon);

            // No fuel: the beacon says what it needs, each amount filled in.
            beacon.Interact(player, false, false);
            // With no fuel the centre message must be fully resolved: it has a digit and no
            // leftover $iov token or {…} placeholder.
            string need = LastCenter();
            Assert.StartsWith("The beacon needs ", need);
            Assert.Matches(@"\d", need);
            Assert.DoesNotContain("$iov", need);
            Assert.DoesNotContain("{", need);
            Assert.Equal("Islet beacon", beacon.GetHoverName());

            // The player's override, read when the game next starts and its start screen is set up.
            File.WriteAllText(Path.Combine(OverrideFolder("English"), "mine.json"),
                "{ \"iov_beacon_need\": \"Feed me {0}!\" }");
            // Clearing the applied language first means the boot below may log its "Applied 1 ..."
            // line again.
            FreshProcess();
            Example.Host.Boot();
            player = Example.Host.EnterWorld();
            beacon = BeaconNear(player);
            beacon.Interact(player, false, false);
            // The override "Feed me {0}!" still gets its {0} filled with a number, so overrides
            // keep the placeholders of the built-in text.
            Assert.StartsWith("Feed me ", LastCenter());
            Assert.EndsWith("!", LastCenter());
            Assert.Matches(@"\d", LastCenter());
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Applied 1 translated texts from " + OverrideFolder("English")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OverridesTakeKeysWithOrWithoutTheirDollarAndSkipAMalformedFile()
        {
            World.Start();
            string folder = OverrideFolder("English");
            // One key is given with its dollar and one without; both must be applied.
            File.WriteAllText(Path.Combine(folder, "a.json"),
                "{ \"$iov_trader_name\": \"Sævar the Trader\", \"iov_valhalla\": \"Hall of the Slain\" }");
            // A trailing comma: the whole file is refused, none of its words are taken.
            File.WriteAllText(Path.Combine(folder, "b.json"), "{ \"iov_kolga\": \"Wave\", }");
            // Only .json files are read, so this text file's word for Odin is ignored and the
            // built-in "Odin" stays.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "{ \"iov_odin\": \"Not read\" }");
            FreshProcess();

            // The game sets the language up again (the player picks it in the settings).
            Localization.instance.SetupLanguage("English");

            Localization words = Localization.instance;
            Assert.Equal("Sævar the Trader", words.Localize("$iov_trader_name"));
            Assert.Equal("Hall of the Slain", words.Localize("$iov_valhalla"));
            // b.json was refused as a whole, so Kólga keeps its built-in text.
            Assert.Equal("Kólga", words.Localize("$iov_kolga"));
            Assert.Equal("Odin", words.Localize("$iov_odin"));
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Could not read the translation file " + Path.Combine(folder, "b.json")));
            // "Applied 2" counts the two texts from a.json only; the refused b.json adds nothing.
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Applied 2 translated texts from " + folder));

            // Set up again for the same language, the files are read again but not logged again.
            File.WriteAllText(Path.Combine(folder, "a.json"), "{ \"iov_valhalla\": \"Valhöll\" }");
            // The count of "translated texts from" lines is taken before the second setup. Equal
            // counts afterwards show that setting up the same language again logs nothing, even
            // though the new a.json value is taken.
            int logged = BepInEx.Logging.Logger.Lines.Count(l => l.Contains("translated texts from"));
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Valhöll", words.Localize("$iov_valhalla"));
            Assert.Equal(logged, BepInEx.Logging.Logger.Lines.Count(l => l.Contains("translated texts from")));
        }
            [Fact]
        public void TheModsPagesSitInThreeFoldersThatOpenAndClose()
        {
            Player player = World.Start();
            // Pages the player has read on the way, and one of the game's own.
            player.AddKnownText("$iov_lore_brim", "$iov_lore_brim_text");
            player.AddKnownText("$iov_stone_harbour_label", "$iov_stone_harbour");
            player.AddKnownText("$iov_t3_page", "$iov_t3_page_text");
            player.AddKnownText("$iov_p3_page", "$iov_p3_page_text");
            player.AddKnownText("A note", "Written by hand.");
            // Single throws unless the scene holds exactly one texts dialog.
            TextsDialog dialog = UnityEngine.Object.FindObjectsByType<TextsDialog>(FindObjectsSortMode.None).Single();
            Engine.RunFor(0.5f);

            dialog.Setup(player);
            // A local function, so each call reads the dialog's current list after a click.
            List<string> topics() => dialog.m_texts.Select(t => t.m_topic).ToList();
            // The game's own note comes first. Each of the mod's three folders follows as one gold
            // "+ title" entry in place of its pages.
            Assert.Equal(new[] { "A note", "<color=#E8C66A>+ Sævar's tale</color>", "<color=#E8C66A>+ Valhalla</color>",
                "<color=#E8C66A>+ Rán's price</color>" }, topics());
            // A closed folder's text lists its pages' titles, each after a bullet and ending in a
            // newline.
            Assert.Equal("• The Brim Folk\n• The old harbour stone\n", dialog.m_texts[1].m_text);

            // A click on the first folder opens it: its pages follow it, indented, in the tale's order.
            dialog.OnSelectText(dialog.m_texts[1]);
            // Once opened, the folder's sign turns from + to -, and its pages are inserted right
            // after it, each wrapped in an 8% indent. The selection stays on the folder itself.
            Assert.Equal(new[] { "A note", "<color=#E8C66A>- Sævar's tale</color>", "<indent=8%>The Brim Folk</indent>",
                "<indent=8%>The old harbour stone</indent>", "<color=#E8C66A>+ Valhalla</color>",
                "<color=#E8C66A>+ Rán's price</color>" }, topics());
            Assert.Same(dialog.m_texts[1], dialog.m_shownText);
            Assert.Equal(1, dialog.m_selectionIndex);

            // A page opens as usual and leaves the folders as they are.
            dialog.OnSelectText(dialog.m_texts[2]);
            // Opening a page leaves the list at six entries, with the folder still open.
            Assert.Equal(6, dialog.m_texts.Count);
            Assert.StartsWith("Sævar tells of the Brim Folk", dialog.m_shownText.m_text);

            // A second click closes it again.
            Engine.RunFor(0.5f);
            dialog.OnSelectText(dialog.m_texts[1]);
            Assert.Equal(new[] { "A note", "<color=#E8C66A>+ Sævar's tale</color>", "<color=#E8C66A>+ Valhalla</color>",
                "<color=#E8C66A>+ Rán's price</color>" }, topics());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WithDebugLogOnTheBuildLinesShowAndAnIsletPieceThatBreaksIsLogged()
        {
            int from = BepInEx.Logging.Logger.Lines.Count;
            // The extra config lines turn DebugLog on. The "Loaded 1 built-in and 0 translation
            // files" line then appears, which the default start does not log.
            Player player = World.Start("[2 - Debug]", "DebugLog = true");
            Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(from), l => l.Contains("Loaded 1 built-in and 0 translation files"));

            IsletBeacon beacon = BeaconNear(player);
            // The broken piece is the building piece nearest the beacon within 60 units across the
            // ground. First throws if there is none.
            WearNTear piece = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Where(w => Utils.DistanceXZ(w.transform.position, beacon.transform.position) < 60f)
                .OrderBy(w => Utils.DistanceXZ(w.transform.position, beacon.transform.position)).First();
            string prefab = Utils.GetPrefabName(piece.gameObject);
            HitData hit = new HitData();
            // A blunt blow of 100000, struck at the piece's own position, breaks it.
            hit.m_damage.m_blunt = 100000f;
            hit.m_point = piece.transform.position;
            piece.Damage(hit);
            Engine.RunFrames(2);
            // Single requires exactly one break line since the start.
            string line = BepInEx.Logging.Logger.Lines.Skip(from).Single(l => l.Contains("Islet piece broke: "));
            // The line gives the prefab name (regex-escaped here), a position in parentheses, the
            // Meadows islet's location name, a support number and the cause "(hit)".
            Assert.Matches(@"Islet piece broke: " + System.Text.RegularExpressions.Regex.Escape(prefab)
                + @" at \(.*\) in IoV_Islet_Meadows\S*, support \d+ \(hit\)", line);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
