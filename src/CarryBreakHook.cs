/*
 * Runs after an object breaks and checks that the object is the one the current carry holds and
 * that value was actually lost. It then reports a cause code to the carrying pet's brain: 2 with
 * the owner's name if another pet was within 2.6 of the contact point, 1 with the player's name if
 * a living non-owner player was within 3, and otherwise 0 with an empty name.
 */
using HarmonyLib;
using UnityEngine;

namespace PetCompanion
{
    // When something the pet was carrying breaks, tells the pet's brain who was nearby.
    [HarmonyPatch]
    internal static class CarryBreakHook
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
        private static void Post(PhysGrabObjectImpactDetector __instance, float valueLost, Vector3 _contactPoint)
        {
            ActCarry a = ActCarry.Current;
            if (a == null || a.Obj == null || valueLost <= 0f || __instance.gameObject != a.Obj.gameObject)
            {
                return;
            }
            PetFollower me = a.Pet;
            if (me == null || me.Brain == null)
            {
                return;
            }
            string what = PetCarry.NameOf(a.Obj);

            // 1. Another pet next to it: its owner is named.
            foreach (PetFollower p in Plugin.AllPets)
            {
                // The first match in list order wins, not the nearest one. The pet check runs
                // before the player check, so a nearby pet outranks a nearby player.
                if (p != null && p != me && p.Owner != null && Vector3.Distance(p.transform.position, _contactPoint) < 2.6f)
                {
                    me.Brain.OnCarryBreak(2, p.Owner.playerName, what);
                    return;
                }
            }
            // 2. A living player other than the owner next to it.
            if (GameDirector.instance != null)
            {
                foreach (PlayerAvatar pl in GameDirector.instance.PlayerList)
                {
                    if (pl != null && pl != me.Owner && !pl.deadSet && Vector3.Distance(pl.transform.position, _contactPoint) < 3f)
                    {
                        me.Brain.OnCarryBreak(1, pl.playerName, what);
                        return;
                    }
                }
            }
            // 3. Nobody at all - the pet did it alone.
            me.Brain.OnCarryBreak(0, "", what);
        }
    }
}
