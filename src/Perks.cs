using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalentForge
{
    /// <summary>
    /// The keystone perks: which arm carries which, their sentences and numbers, and the ones that
    /// change a hit. Each sentence is the English key of its line under "# perks" in Loc.
    /// </summary>
    public static class Perks
    {
        /// <summary>The arms in TalentGraph's order; the perk after None at the same index is theirs.</summary>
        private static readonly string[] Groups =
        {
            "Swords", "Knives", "Axes", "Maces", "Bows", "Crossbows", "Elemental Magic",
            "Blood Magic", "Mining", "Woodcutting", "Farming", "Cooking", "Fishing"
        };

        private static readonly string[] Texts =
        {
            "Every 5th sword hit deals +75% damage",
            "Melee hits while crouching deal +40% damage",
            "Axe hits deal +40% damage to enemies below 25% health",
            "Mace hits have +50% stagger power",
            "Bow hits deal +30% damage to targets farther than 20 m",
            "Crossbow hits deal +25% damage to enemies above 90% health",
            "15% chance for elemental spells to deal double damage",
            "Each blood magic hit restores 2 eitr",
            "Each pickaxe hit restores 2 stamina",
            "Each axe hit on a tree restores 2 health",
            "20% chance to double what you harvest",
            "Eating restores 10% of your max health at once",
            "35% less stamina used while swimming"
        };

        /// <summary>The number in each sentence; callers multiply it by the rank.</summary>
        private static readonly float[] Values = { 75f, 40f, 40f, 50f, 30f, 25f, 15f, 2f, 2f, 2f, 20f, 10f, 35f };

        /// <summary>Sword hits per attacker, for Rhythm's every fifth.</summary>
        private static readonly Dictionary<Player, int> SwordHits = new Dictionary<Player, int>();

        public static TalentPerk ForGroup(string group)
        {
            int index = Array.IndexOf(Groups, group);
            return index < 0 ? TalentPerk.None : (TalentPerk)(index + 1);
        }

        public static string Text(TalentPerk perk) => perk == TalentPerk.None ? string.Empty : Texts[(int)perk - 1];

        public static float Value(TalentPerk perk) => perk == TalentPerk.None ? 0f : Values[(int)perk - 1];

        /// <summary>
        /// The attacker's hit perks, each only on the skill its sentence names; 1 where none applies.
        /// Stagger and Siphon change the hit and the attacker instead of the damage.
        /// </summary>
        public static float DamageMultiplier(Player attacker, Character target, HitData hit)
        {
            float multiplier = 1f;
            switch (hit.m_skill)
            {
                case Skills.SkillType.Swords:
                    int rhythm = TalentState.PerkRank(attacker, TalentPerk.Rhythm);
                    if (rhythm > 0)
                    {
                        SwordHits.TryGetValue(attacker, out int hits);
                        SwordHits[attacker] = ++hits;
                        if (hits % 5 == 0) multiplier *= Percent(TalentPerk.Rhythm, rhythm);
                    }
                    break;
                case Skills.SkillType.Axes:
                    if (target.GetHealthPercentage() < 0.25f) multiplier *= Percent(attacker, TalentPerk.Execute);
                    break;
                case Skills.SkillType.Clubs:
                    hit.m_staggerMultiplier *= Percent(attacker, TalentPerk.Stagger);
                    break;
                case Skills.SkillType.Bows:
                    if (Vector3.Distance(attacker.transform.position, target.transform.position) > 20f)
                        multiplier *= Percent(attacker, TalentPerk.Sniper);
                    break;
                case Skills.SkillType.Crossbows:
                    if (target.GetHealthPercentage() > 0.9f) multiplier *= Percent(attacker, TalentPerk.Opener);
                    break;
                case Skills.SkillType.ElementalMagic:
                    int echo = TalentState.PerkRank(attacker, TalentPerk.Echo);
                    if (echo > 0 && UnityEngine.Random.value * 100f < Value(TalentPerk.Echo) * echo) multiplier *= 2f;
                    break;
                case Skills.SkillType.BloodMagic:
                    int siphon = TalentState.PerkRank(attacker, TalentPerk.Siphon);
                    if (siphon > 0 && attacker == Player.m_localPlayer) attacker.AddEitr(Value(TalentPerk.Siphon) * siphon);
                    break;
            }
            bool melee = hit.m_skill == Skills.SkillType.Swords || hit.m_skill == Skills.SkillType.Knives
                || hit.m_skill == Skills.SkillType.Clubs || hit.m_skill == Skills.SkillType.Axes;
            if (melee && attacker.IsCrouching()) multiplier *= Percent(attacker, TalentPerk.Assassin);
            return multiplier;
        }

        /// <summary>1 + Value × rank %, so rank 0 gives 1.</summary>
        private static float Percent(TalentPerk perk, int rank) => 1f + Value(perk) * rank / 100f;

        private static float Percent(Player attacker, TalentPerk perk) => Percent(perk, TalentState.PerkRank(attacker, perk));
    }
}
