/*
 * Drives the game with text commands and checks what the plug-in shows: log lines, the scene
 * listing, on-screen labels and the saved config. Settings-window clicks use hard-coded screen
 * coordinates, so they must follow the window's layout.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using PetCompanion.Example;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>Jobs 2-11: the pet's life in a level, the hotkeys, the on-screen text, the F4 window and the languages.</summary>
    public class ShellTests : HostTest
    {
        /// <summary>
        /// Reads the file anew on every access, so a check sees whatever the plug-in has written by
        /// then.
        /// </summary>
        private string Cfg => File.ReadAllText(Path.Combine(H.ConfigDir, "com.branonix.repo.petcompanion.cfg"));

        // Flat distance from the pet to (x, z), read from the `scene` listing.
        private float PetFrom(float x, float z)
        {
            // Takes the X and Z of the Pet_Player entry and ignores Y; parsing with the invariant
            // culture keeps a comma-decimal locale from misreading them.
            Match m = Regex.Match(Run("scene"), @"Pet_Player \((\S+), \S+, (\S+)\)");
            Assert.True(m.Success, "no pet in the scene");
            float px = float.Parse(m.Groups[1].Value.TrimEnd(','), CultureInfo.InvariantCulture);
            float pz = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return (float)System.Math.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
        }

        [Fact]
        public void PetSpawnsBesideItsOwnerAndGoesOnTheMenuLevel()
        {
            // The pet appears at a fixed offset (1.30, 0.80) from an owner at the origin. The menu
            // level has none, and loading the lobby spawns it again.
            Assert.Contains("Pet spawned (local=True, brain=True) for Player model=Player at (1.30, 0.00, 0.80) owner at (0.00, 0.00, 0.00)", AllLog);
            Assert.Contains("Pet_Player", Run("scene"));
            Assert.DoesNotContain("Pet_Player", Run("level menu", "scene"));
            Assert.Contains("Pet spawned", Run("level lobby", "wait 1"));
            Assert.Contains("Pet_Player", Run("scene"));
        }

        [Fact]
        public void PetFollowsItsOwnerAndStopsNearIt()
        {
            // After the owner walks 20 units along X, the pet must stop near it but not on it, 1.5
            // to 2.6 units away.
            Run("walk 20 0", "wait 4");
            Assert.InRange(PetFrom(20f, 0f), 1.5f, 2.6f);
        }

        [Fact]
        public void PetWandersNearTheIdleOwnerAndRoamsInRoamMode()
        {
            // With the owner still, the pet's position must change over 20 seconds yet stay within
            // 12 units of the owner; the Roam switch must then be saved and take effect.
            Run("walk 20 0", "wait 8");
            float before = PetFrom(0f, 0f);
            Run("wait 20");
            Assert.NotEqual(before, PetFrom(0f, 0f));
            Assert.InRange(PetFrom(20f, 0f), 0f, 12f);
            // Movement tab, the Roam card's switch.
            Assert.Contains("Pet move mode -> Roam", Run("key F4", "click 600 480", "click 1340 653", "key F4"));
            Assert.Contains("Movement mode = Roam", Cfg);
            Assert.Contains("Pet roam: going to", Run("wait 15"));
        }

        [Fact]
        public void F7TurnsPetsOffAndOn()
        {
            Run("key F7", "wait 1");
            Assert.Contains("Label 'Pet: Pet off'", Run("screen"));
            Assert.DoesNotContain("Pet_Player", Run("scene"));
            Assert.Contains("Pet spawned", Run("key F7", "wait 1"));
            Assert.Contains("Label 'Pet: Pet on'", Run("screen"));
            Assert.Contains("Pet_Player", Run("scene"));
        }

        [Fact]
        public void F6PicksTheNextModelOrSaysThereIsNone()
        {
            // With no model files, F6 moves to the Default pet and saves it. After turning on the
            // 3D model option with an empty models folder, F6 says there are no files.
            Run("key F6", "wait 1");
            string screen = Run("screen");
            Assert.Contains("Label 'Model: Default pet'", screen);
            Assert.Contains("Box 'Default pet  ", screen);
            Assert.Contains("Model = Default", Cfg);
            // 3D Models tab: "Use a 3D model" on, with an empty models folder.
            Run("key F4", "click 600 388", "click 900 330", "key F4", "key F6");
            Assert.Contains("Label 'No 3D model files yet.", Run("screen"));
            Assert.Contains("Use a 3D model = true", Cfg);
        }

        [Fact]
        public void F8HidesAndShowsTheInfoTags()
        {
            // Quiet company beside the owner shows as happy.
            Assert.Matches(@"Box 'Player  \d+m\\nhappy  \|  Player'", Run("wait 2", "screen"));
            string off = Run("key F8", "screen");
            Assert.Contains("Label 'Pet labels: off'", off);
            Assert.DoesNotContain("Box 'Player  ", off);
            string on = Run("key F8", "screen");
            Assert.Contains("Label 'Pet labels: on'", on);
            Assert.Contains("Box 'Player  ", on);
        }

        [Fact]
        public void F9WritesTheDump()
        {
            Assert.Contains("Dump written: " + Path.Combine(H.PluginDir, "dump.txt"), Run("key F9"));
            Assert.Contains("Label 'Dump written: PetCompanion/dump.txt'", Run("screen"));
            Assert.Contains("== PlayerAvatar root: Player - Player", File.ReadAllText(Path.Combine(H.PluginDir, "dump.txt")));
        }

        [Fact]
        public void SpokenLineShowsInTheBubble()
        {
            // The voice line is taken from the level-load log after its language tag; it must not
            // be empty and must show in a box.
            string said = Regex.Match(Run("level level", "wait 4"), @"Pet voice speaks \[en-US\]: (.+)").Groups[1].Value.Trim();
            Assert.NotEqual("", said);
            Assert.Contains("Box '" + said + "'", Run("screen"));
        }

        [Fact]
        public void F4WindowChangesAndSavesTheSettings()
        {
            string open = Run("key F4", "screen");
            Assert.Contains("Draw 'Pet Companion'", open);
            Assert.Contains("Draw 'v1.3.4'", open);                          // the plug-in's version under the title
            Assert.Contains("Draw 'Pet talks'", open);
            // Pet tab: the "Pet talks" row; AI tab: the master switch, then the model field below.
            Run("click 900 498", "click 600 526", "click 1000 360", "scroll 5", "click 1100 724", "type -test");
            Assert.Contains("TextField 'gpt-4o-mini-test'", Run("screen"));
            // Emptied, the URL turns the chat field above it off; typing still goes into the URL.
            Run("click 1177 612");
            for (int i = 0; i < 25; i++) Run("key Backspace");
            Assert.Contains("TextField 'http://127.0.0.1:8/v1'", Run("type http://127.0.0.1:8/v1", "screen"));
            // While the window is open the file still holds the old Pet talks value; the changes
            // reach it only after the window closes.
            Assert.Contains("Pet talks = true", Cfg);
            Run("key esc", "key F4");
            Assert.DoesNotContain("Draw 'Pet Companion'", Run("screen"));
            string cfg = Cfg;
            Assert.Contains("Pet talks = false", cfg);
            Assert.Contains("AI pet = true", cfg);
            Assert.Contains("LLM model = gpt-4o-mini-test", cfg);
            Assert.Contains("LLM base URL = http://127.0.0.1:8/v1", cfg);
        }

        [Fact]
        public void LanguagesChangeTheLinesAndTheConfigNames()
        {
            // A lang file line overrides the built-in one; it is read at start, so the game restarts.
            File.WriteAllText(Path.Combine(H.PluginDir, "lang", "en.txt"), "# mine\nhello_level = Off we go to {1}!\n");
            // The lang file is read at start, so H is disposed and a new Host is started on
            // H.Root. First the config is replaced with only a Players section, to check that it
            // survives the language switch.
            H.Dispose();
            File.WriteAllText(Path.Combine(H.ConfigDir, "com.branonix.repo.petcompanion.cfg"), "[Players]\nChoices = Bob=2;\n");
            using (var h = new Host(H.Root))
            {
                h.Run("level level");
                h.Run("wait 4");
                // The override's {1} is filled with the level's name.
                Assert.Matches(@"Box 'Off we go to Facility \d+!'", h.Run("screen"));
                // Pet tab: pet language Auto > English > 中文.
                string pet = h.Run("key F4") + h.Run("click 1356 610") + h.Run("click 1356 610");
                Assert.Contains("Pet language -> zh", pet);
                // Settings tab: menu language Auto > English > 中文, then close.
                string ui = h.Run("click 600 710") + h.Run("click 1356 330") + h.Run("click 1356 330") + h.Run("key F4");
                Assert.Contains("UI language -> zh", ui);
                // After the switch, section and key names are written in Chinese and the English
                // ones are gone, while the Players entry keeps its name and value.
                string cfg = Cfg;
                Assert.Contains("[2.移动]", cfg);
                Assert.Contains("移动模式 = Follow", cfg);
                Assert.DoesNotContain("[2.Movement]", cfg);
                Assert.Contains("Choices = Bob=2;", cfg);                    // not renamed, kept through the switch
                // The voice now uses zh-CN; the line may hold Chinese text or the level name.
                Assert.Matches(@"Pet voice speaks \[zh-CN\]: .*(关|Facility)", h.Run("level level") + h.Run("wait 4"));
            }
        }
    }
}
