/*
 * Checks the keystone perks at the end of the arm spines. The damage perks must fire only on the
 * hits their sentence names, Stagger doubles club stagger, and Siphon restores eitr from blood
 * magic hits. Most cases compare Host.Hit with and without the perk's condition.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Skills;

namespace TalentForge.Tests;

public class PerkTests
{
    [Fact]
    public void DamagePerksChangeOnlyTheHitsTheirSentenceNames()
    {
        Player player = Host.Start(200);
        // Each listed arm is taken up to ring 11, keystones included.
        foreach (int arm in new[] { 0, 1, 2, 4, 5, 6 }) Host.TakeSpine(player, arm);
        Assert.Contains("* Every 5th sword hit deals +75% damage", TalentGraph.Nodes["t0_s11"].Describe());

        // Rhythm: every fifth sword hit of the attacker.
        float[] swords = Enumerable.Range(0, 5).Select(_ => Host.Hit(player, SkillType.Swords)).ToArray();
        // Hits one to four are equal, and the fifth sword hit is 1.75 times the first.
        Assert.All(swords.Take(4), d => Assert.Equal(swords[0], d, 3));
        Assert.Equal(swords[0] * 1.75f, swords[4], 3);

        // Execute: axes on targets below 25% health; knives don't execute.
        Assert.Equal(Host.Hit(player, SkillType.Axes) * 1.4f, Host.Hit(player, SkillType.Axes, health: 20f), 3);
        Assert.Equal(Host.Hit(player, SkillType.Knives), Host.Hit(player, SkillType.Knives, health: 20f), 3);

        // Sniper: bows past 20 m; Opener: crossbows on targets above 90%, at any distance.
        Assert.Equal(Host.Hit(player, SkillType.Bows, 10f) * 1.3f, Host.Hit(player, SkillType.Bows, 30f), 3);
        Assert.Equal(Host.Hit(player, SkillType.Crossbows, 10f), Host.Hit(player, SkillType.Crossbows, 30f), 3);
        Assert.Equal(Host.Hit(player, SkillType.Crossbows, health: 50f) * 1.25f, Host.Hit(player, SkillType.Crossbows), 3);

        // Assassin: melee while crouching, not bows.
        float knife = Host.Hit(player, SkillType.Knives), bow = Host.Hit(player, SkillType.Bows);
        player.StandInCrouching = true;
        Assert.Equal(knife * 1.4f, Host.Hit(player, SkillType.Knives), 3);
        Assert.Equal(bow, Host.Hit(player, SkillType.Bows), 3);
        player.StandInCrouching = false;

        // Echo: about 15% of elemental hits deal double, the rest normal.
        Random.InitState(7);
        float[] spells = Enumerable.Range(0, 400).Select(_ => Host.Hit(player, SkillType.ElementalMagic)).ToArray();
        float single = spells.Min();
        Assert.All(spells, d => Assert.True(Mathf.Approximately(d, single) || Mathf.Approximately(d, single * 2f)));
        Assert.InRange(spells.Count(d => d > single * 1.5f), 40, 80);

        // Without the keystone, nothing.
        Player other = Host.Start(200);
        // This second player stops at ring 10, so there is no keystone and low health adds
        // nothing.
        Host.TakeSpine(other, 2, 10);
        Assert.Equal(Host.Hit(other, SkillType.Axes), Host.Hit(other, SkillType.Axes, health: 20f), 3);
    }

    [Fact]
    public void StaggerRaisesThePowerAndSiphonRestoresEitr()
    {
        Player player = Host.Start(200);
        Host.TakeSpine(player, 3);
        Host.TakeSpine(player, 7);
        Host.Take(player, "t3_s11");

        var hit = new HitData();
        float bonus = TalentState.GetBonus(player, TalentEffect.MeleeDamage) + TalentState.GetBonus(player, TalentEffect.ClubDamage);
        // The club hit is 10 scaled by the melee and club bonuses together, and it carries a
        // stagger multiplier of 2. Swords keep the default of 1.
        Assert.Equal(10f * (1f + bonus / 100f), Host.Hit(player, Host.Creature(), SkillType.Clubs, hit), 3);
        Assert.Equal(2f, hit.m_staggerMultiplier, 3);
        hit = new HitData();
        Host.Hit(player, Host.Creature(), SkillType.Swords, hit);
        Assert.Equal(1f, hit.m_staggerMultiplier);

        Host.Hit(player, SkillType.BloodMagic);
        Host.Hit(player, SkillType.BloodMagic);
        // Two blood magic hits leave 4 eitr, and an elemental hit adds none.
        Assert.Equal(4f, player.GetEitr());
        Host.Hit(player, SkillType.ElementalMagic);
        Assert.Equal(4f, player.GetEitr());
    }
}
