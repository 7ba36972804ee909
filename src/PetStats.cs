using System.Collections.Generic;

namespace PetCompanion
{
    /// <summary>
    /// Mirrors the owner's personal upgrades onto the pet.
    ///
    /// PlayerUpgrade* dicts are keyed by steamID. Missing reads as 0,
    /// so a pet whose owner never spent a point sees tier zero for that stat.
    /// </summary>
    internal class PetStats
    {
        internal int Speed;
        internal int ExtraJump;
        internal int Stamina;
        internal int Health;
        internal int Strength;
        internal int Range;
        internal int Throw;

        /// <summary>
        /// Example: speed tier 3 and stamina 2 give 1 + 0.18 + 0.04 = 1.22.
        /// </summary>
        internal float SpeedMult { get { return 1f + 0.06f * Speed + 0.02f * Stamina; } }
        /// <summary>
        /// Example: 2 extra jumps give 1.5.
        /// </summary>
        internal float JumpMult { get { return 1f + 0.25f * ExtraJump; } }
        // sum of all seven upgrade tiers
        internal int Total { get { return Speed + ExtraJump + Stamina + Health + Strength + Range + Throw; } }

        private static int Get(Dictionary<string, int> d, string id)
        {
            int v;
            // A missing dictionary, id or entry reads as tier 0.
            if (d == null || id == null || !d.TryGetValue(id, out v)) return 0;
            return v;
        }

        /// <summary>
        /// Reads the owner's seven native upgrade dicts. True if anything changed.
        /// </summary>
        internal bool Refresh(PlayerAvatar owner)
        {
            var sm = StatsManager.instance;
            // Without a steamID nothing changes and the previous tiers stay.
            if (sm == null || owner == null || string.IsNullOrEmpty(owner.steamID)) return false;
            string id = owner.steamID;

            int spd = Get(sm.playerUpgradeSpeed, id);
            int jmp = Get(sm.playerUpgradeExtraJump, id);
            int sta = Get(sm.playerUpgradeStamina, id);
            int hp = Get(sm.playerUpgradeHealth, id);
            int str = Get(sm.playerUpgradeStrength, id);
            int rng = Get(sm.playerUpgradeRange, id);
            int thr = Get(sm.playerUpgradeThrow, id);

            // Compares against the previous tiers before they are overwritten.
            bool changed = spd != Speed || jmp != ExtraJump || sta != Stamina
                        || hp != Health || str != Strength || rng != Range || thr != Throw;

            Speed = spd; ExtraJump = jmp; Stamina = sta;
            Health = hp; Strength = str; Range = rng; Throw = thr;
            return changed;
        }

        public override string ToString()
        {
            return "spd" + Speed + " jmp" + ExtraJump + " sta" + Stamina
                 + " hp" + Health + " str" + Strength + " rng" + Range + " thr" + Throw;
        }
    }
}
