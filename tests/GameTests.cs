using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>Jobs 13-17, 32 and 33 through the host's game commands.</summary>
    public class GameTests : HostTest
    {
        // The lines the pet spoke in a command's output.
        static string Spoken(string output) =>
            string.Join("\n", output.Split('\n').Where(l => l.Contains("Pet voice speaks")));

        static GameObject Pet => GameObject.Find("Pet_Player");

        [Fact]
        public void OutfitButtonSwapsThePetOutfitAndRestoresThePlayers()     // job 13
        {
            string menu = Run("menu main");
            Assert.Contains("Menu button added next to Menu Button - CUSTOMIZE", menu);
            // CUSTOMIZE is 146 wide at x 0, so the pet button sits at 146 + 28.
            Assert.Contains("[PET COMPANION (174.00, 20.00, 0.00)]", menu);
            Assert.Contains("pet outfit swapped in", Run("menuclick PET COMPANION"));
            Assert.Contains("page Cosmetics (current)", H.MenuText());
            Assert.Empty(MetaManager.instance.cosmeticEquipped);                   // the pet wears nothing yet
            Run("cosmetic 3");
            Assert.Contains("player cosmetics restored", Run("menuclose"));
            Assert.Equal(new[] { 0 }, MetaManager.instance.cosmeticEquipped);     // the player's cap is back
            string dir = Path.Combine(H.ConfigDir, "PetCompanion");
            Assert.Contains("cosmetics=3\n", File.ReadAllText(Path.Combine(dir, "outfits.txt")));

            // A backup left by a crash during a session is put back at the next start.
            string backup = Path.Combine(dir, "player_cosmetics_backup.txt");
            File.WriteAllText(backup, "petbackup=1\nequipped=1,6\ncolors=2,0,0,0,0,0,0,0,0\nfolder=CosmeticsPresets\n");
            H.Dispose();
            using (var again = new PetCompanion.Example.Host(H.Root))
            {
                Assert.Contains("Recovered the player's cosmetics", string.Join("\n", again.Log) + again.Run("wait 0.2"));
                Assert.Equal(new[] { 1, 6 }, MetaManager.instance.cosmeticEquipped);
                Assert.Equal(2, MetaManager.instance.colorsEquipped[0]);
                Assert.False(File.Exists(backup));
            }
        }

        [Fact]
        public void PetGreetsAndCommentsOnEnemiesAndLoot()                   // job 14
        {
            Run("wait 4");
            Assert.Matches("Level 1|Facility 1", H.Run("screen"));            // the greeting in the bubble
            string enemy = Spoken(Run("enemy Robe 4 3", "chase", "wait 2"));
            Assert.Contains("Robe", enemy);
            Run("kill", "wait 8");
            string loot = Spoken(Run("valuable Vase 7000 2 1", "wait 4"));
            Assert.Contains("$7,000", loot);                                  // the find names its value
            // Shop advice on a $9K gun with $10K held: what would be left.
            Assert.Contains("$1K", Spoken(Run("level shop", "money 10", "item Gun gun 9 2 2", "wait 30")));
        }

        [Fact]
        public void IdleActStarts()                                           // job 15
        {
            // The pet's own idle acts: spaz, roll-run and spin each say their line.
            const string acts = "gonna fly|just have to run|I'm the wind|zoom!|must release|Charge!|roll, run|Parkour|Tumble run|my moves|spin|Round and round|a top now";
            Assert.Matches(acts, Spoken(Run("wait 200")));
            // Loot seen while following the owner: the pet looks at it, then goes back to its acts.
            Assert.Contains("$1,200", Spoken(Run("walk 10 0", "valuable Vase 1200 11 2", "wait 5")));
            Vector3 at = Pet.transform.position;
            float moved = 0f;
            for (int i = 0; i < 120; i++) { Run("wait 0.5"); moved += Vector3.Distance(at, at = Pet.transform.position); }
            Assert.True(moved > 5f, "moved " + moved);
            // With the AI set up, the idle moments it does not take ("Key events" leave out idle) still run them.
            H.Dispose();
            File.WriteAllText(Path.Combine(H.ConfigDir, "com.branonix.repo.petcompanion.cfg"),
                "[2.Movement]\nWander when idle = false\n[4.AI]\nAI pet = true\nLLM base URL = " + Children.AiServer(out var ai) + "\n");
            using (var again = new PetCompanion.Example.Host(H.Root))
                Assert.Matches(acts, Spoken(again.Run("wait 200")));
            Children.Stop(ai);
        }

        [Fact]
        public void PatWithG()                                                // job 16
        {
            Run("wait 6", "key U", "wait 6");                                 // quiet again
            for (int i = 0; i < 60 && Vector3.Distance(Pet.transform.position, H.Player.transform.position) > 2.5f; i++) Run("wait 0.5");
            Vector3 p = Pet.transform.position;                               // beside the owner
            Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "look {0} {1} {2}", p.x, p.y + 0.8f, p.z));
            Assert.Matches("tickles|Right on the head|that's nice|Again, again", Spoken(Run("key G")));
            // The owner's arm reaches out for the pat and is back to its length after it.
            Transform arm = H.Player.playerAvatarVisuals.playerAvatarRightArm.rightArmParentTransform;
            Run("wait 0.5");
            Assert.True(arm.localScale.z > 1.01f, "arm " + arm.localScale.z);
            Run("wait 1.5");
            Assert.Equal(1f, arm.localScale.z, 3);
            // Looking away, G does nothing.
            Run("wait 6", "look 0 1.5 -20");
            Assert.Equal("", Spoken(Run("key G", "wait 1")));
        }

        [Fact]
        public void CallAndWarp()                                             // job 17
        {
            Run("wait 4", "walk 14 0");
            string call = Spoken(Run("key Y", "wait 6"));
            Assert.Matches("Coming|On my way|Right there|Heard you|Wait for me|Zoom|Look at me go|Faster|Fine, fine|sightseeing|worst time|no need to shout|right here|next to me|two steps", call);
            Assert.True(Vector3.Distance(Pet.transform.position, H.Player.transform.position) < 4f);
            Run("walk -14 0");
            Assert.True(Vector3.Distance(Pet.transform.position, H.Player.transform.position) > 4f);
            string warp = Spoken(Run("key U"));
            Assert.Matches("Teleport|Poof|Warp complete|Magic|Warn me|spinning|could have just asked|sickness|landed wrong|dizzy|forgot how", warp);
            Assert.True(Vector3.Distance(Pet.transform.position, H.Player.transform.position) < 3f);
        }

        [Fact]
        public void FlashlightBuiltInALevelAndOffInTheLobby()                 // job 32
        {
            Assert.Contains("Pet flashlight: built", Run("wait 3"));
            Light spot = Pet.transform.Find("PetFlashlight").GetComponentInChildren<Light>(true);
            Assert.True(spot.enabled);
            Run("level lobby", "wait 3");
            spot = Pet.transform.Find("PetFlashlight")?.GetComponentInChildren<Light>(true);
            Assert.True(spot == null || !spot.enabled);
        }

        [Fact]
        public void BoughtUpgradesLoggedByPetStats()                          // job 33
        {
            Assert.Contains("Pet stats: spd0 jmp0 sta0 hp0", Run("wait 1"));   // the starting stats, without a line
            string first = Run("upgrade speed");
            Assert.Contains("Pet stats changed: spd1 jmp0 sta0 hp0", first);  // the first purchase counts too
            Assert.Contains("(spd1 jmp0 sta0 hp0", first);                    // the pet says so
            Assert.Contains("Pet stats changed: spd1 jmp0 sta0 hp1", Run("upgrade health"));
            Assert.Equal(120, H.Player.playerHealth.maxHealth);
        }
    }
}
