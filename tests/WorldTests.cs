using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>Jobs 18-23 through the host's world commands.</summary>
    public class WorldTests : HostTest
    {
        static GameObject Pet => GameObject.Find("Pet_Player");

        static string Spoken(string output) =>
            string.Join("\n", output.Split('\n').Where(l => l.Contains("Pet voice speaks")));

        // Runs half-second waits until the condition holds or the game time runs out; returns what they printed.
        string Until(Func<string, bool> done, float seconds)
        {
            string all = "";
            for (float t = 0f; t < seconds && !done(all); t += 0.5f) all += H.Run("wait 0.5");
            return all;
        }

        static string At(Vector3 p, float y) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.x, y, p.z);

        // The pet's vitals as the plug-in publishes them: health, max health, stamina, max stamina, down.
        int[] Vitals => (int[])Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["pet.vit"];

        [Fact]
        public void InteractGrabsThePetWhichFollowsTheViewAndIsDropped()    // job 18
        {
            Run("wait 1");
            Assert.Contains("Pet collider: using layer CollisionCheck", AllLog);
            string grab = Run("look " + At(Pet.transform.position, 0.5f), "hold E", "wait 2");
            Assert.Contains("Huh?? Who's lifting me?!", grab);                 // the first grabbed line
            Assert.NotNull(GameObject.Find("PetTumble"));
            Run("look 0 4 5", "wait 1");                                       // the held pet follows the view up
            Assert.True(Pet.transform.position.y > 1.2f, "held at " + Pet.transform.position);
            float far = Vector3.Distance(H.Cam.transform.position, Pet.transform.position);
            Run("scroll 5", "wait 1");                                         // the wheel pulls it in
            Assert.True(Vector3.Distance(H.Cam.transform.position, Pet.transform.position) < far - 0.5f, "held " + far + " m away");
            string drop = Run("release E", "wait 2");
            Assert.NotEmpty(Spoken(drop));                                     // a put down / dropped / thrown line
            Assert.True(Pet.transform.position.y < 0.9f, "dropped at " + Pet.transform.position);
        }

        [Fact]
        public void PetHealsTheOwnerBelow35PercentAndRevivesThemWhenDead()   // job 19
        {
            Assert.Contains("health 30/100", Run("hurt 70"));
            Run("wait 8");
            Assert.True(H.Player.playerHealth.health >= 60, "healed to " + H.Player.playerHealth.health);
            Assert.Contains("(dead)", Run("die"));
            Until(o => o.Contains("Pet revived its owner"), 25f);
            Assert.Contains("Pet revived its owner (1/3 this level)", AllLog);
            Assert.False(H.Player.deadSet);
        }

        [Fact]
        public void PetReactsToTheOwnerBeingHitAndToAnEnemyKilled()         // job 20
        {
            Run("wait 3", "enemy Duck 3 3", "wait 3");
            Assert.Contains("Duck", Spoken(Run("hurt 10", "wait 3")));
            Assert.Contains("Duck", Spoken(Run("kill", "wait 3")));
            Assert.Matches("yourself|smooth moves|Gravity wins|okay\\?!|get up|looked painful|my turn|Tumble party|do that better|Nice landing|for style",
                Spoken(Run("tumble on", "wait 2")));                          // an otumble_* line
            // The loot in the owner's hands is damaged (a loot_drop line), then broken to pieces: a loot_break line.
            Run("tumble off", "valuable Vase 1000 1 1", "grab", "wait 2", "break 3", "wait 2");
            Assert.Matches("Broken\\?!|a grudge|Dirt for dinner|many pieces|I blinked|into trash", Spoken(Run("break 3", "wait 2")));
        }

        [Fact]
        public void HazardKnocksThePetOverAndAPitStrandsItUntilCalled()      // job 21
        {
            // Held while the hazard appears, then set down in it: hurt, knocked over, and up again.
            Run("wait 1");
            Run("look " + At(Pet.transform.position, 0.5f), "hold E", "hazard 0 0.8 60", "wait 3.5", "look 0 0 1.2", "wait 1.5", "release E");
            Until(o => Vitals[0] < 100, 2f);
            Assert.Equal(40, Vitals[0]);
            Until(o => GameObject.Find("PetTumble") != null, 2f);
            Assert.NotNull(GameObject.Find("PetTumble"));                     // knocked over
            Until(o => GameObject.Find("PetTumble") == null, 15f);
            Assert.Null(GameObject.Find("PetTumble"));                        // up again

            // Back by the owner, held while a death pit appears beside them, and set down in it: it falls in and
            // calls for help, and the call key fetches it.
            Until(o => Vector3.Distance(Pet.transform.position, H.Player.transform.position) < 3f, 30f);
            string pit = Run("look " + At(Pet.transform.position, 0.5f), "hold E", "pit -2 1", "wait 3.5", "look -2 0 1", "wait 1.5", "release E", "wait 3");
            Assert.Contains("Pet pit: fell in", pit);
            Assert.Matches("hole|into the pit", Spoken(pit));
            Assert.Matches("came for me|saving me|out of there|took you so long|forever|come faster|not talking to you|only came now|abandoned me",
                Run("key Y", "wait 1"));
            Assert.True(Vector3.Distance(Pet.transform.position, H.Player.transform.position) < 3f);
        }

        [Fact]
        public void PetCarriesLootToTheOwnerAndBlamesWhoeverBreaksIt()      // job 22
        {
            Run("valuable Vase 1000 2 3");
            Assert.Contains("carry it to the owner", Until(o => o.Contains("Pet carry: started"), 60f));
            Assert.Matches("Take it|grab it|a present", Until(o => o.Contains("Player"), 20f));   // held up to the owner
            Run("wait 2");
            string broke = Run("break 1", "wait 2");                          // BreakRPC while the pet holds it
            Assert.Contains("Vase now $900", broke);
            Assert.Contains("Vase", Spoken(broke));                           // a carry_hit_* line names it
            string given = Run("grab");                                       // the owner takes it from the pet
            Assert.Contains("holding Valuable Vase", given);
            Assert.Matches("Thanks for taking it|Handle it with care|it's yours now", given + Until(o => o.Contains("Pet voice speaks"), 3f));

            // The extraction point has only the states the plug-in reads; the next carry, to the cart, stays in it.
            Assert.Contains("bad command", Run("extraction active"));
            Run("cart 0 -6", "valuable Urn 1000 3 -2");
            Assert.Contains("carry it to the cart", Until(o => o.Contains("carry it to the cart"), 600f));
            Assert.Matches("in the cart|Cart loaded", Until(o => o.Contains("in the cart") || o.Contains("Cart loaded"), 30f));
            Run("wait 3");
            Vector3 urn = GameObject.Find("Valuable Urn").transform.position;
            Assert.True(UnityEngine.Object.FindFirstObjectByType<PhysGrabCart>().Inside(urn), "urn at " + urn);
        }

        [Fact]
        public void PetRidesACartAndLeadsToTheTruckWhenAllExtractionsAreDone() // job 23
        {
            Run("cart 5 5", "valuable Vase 4000 5 5");
            PhysGrabCart cart = UnityEngine.Object.FindFirstObjectByType<PhysGrabCart>();
            Until(o => cart.Inside(Pet.transform.position), 600f);
            Assert.True(cart.Inside(Pet.transform.position), "not in the cart");
            string ride = Spoken(Run("wait 3"));                              // the ride report names the cart's value
            Assert.Contains("$4,000", ride);
            Assert.DoesNotContain("$4,000K", ride);
            Until(o => !cart.Inside(Pet.transform.position), 20f);
            Assert.False(cart.Inside(Pet.transform.position), "still in the cart");

            Run("walk 0 8", "extraction 0 10");
            Assert.Contains("(1/1 complete)", Run("extraction complete"));
            Assert.Contains("truck", Until(o => o.Contains("truck"), 10f).ToLowerInvariant());   // the last one done
            Until(o => Pet.transform.position.z < 0f, 10f);
            Assert.True(Pet.transform.position.z < 0f, "pet at " + Pet.transform.position);   // heading for the truck at z -8
        }
    }
}
