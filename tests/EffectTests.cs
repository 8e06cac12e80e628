/*
 * Exercises four talent effects through the game's own calls. Each test starts a fresh player and
 * measures a number without the talent. It then takes spine nodes with Host.TakeSpine and measures
 * the same number again.
 */
using UnityEngine;
using Xunit;
using static Skills;

namespace TalentForge.Tests;

public class EffectTests
{
    [Fact]
    public void LifeStealHealsAPercentOfTheFinalDamage()
    {
        Player player = Host.Start();
        player.m_health = 10f;
        Host.Hit(player, SkillType.Swords);
        // Without any talents a sword hit heals nothing, so health stays at 10.
        Assert.Equal(10f, player.m_health);

        Host.TakeSpine(player, 0, 6);
        float dealt = Host.Hit(player, SkillType.Swords);
        // After arm 0 is taken from ring 2 to 6, the heal is 0.5% of what the hit actually took
        // off the creature, compared to four decimals.
        Assert.Equal(10f + dealt * 0.005f, player.m_health, 4);
    }

    [Fact]
    public void HealthAndStaminaRegenerateFasterEachFrame()
    {
        Player player = Host.Start();
        player.m_health = 10f;
        player.m_stamina = 0f;
        StandIn.RunFrame(1f);
        Assert.Equal(10f, player.m_health);
        // With no talents, one 1-second frame restores 6 stamina and no health.
        Assert.Equal(6f, player.m_stamina, 4);

        Host.TakeSpine(player, 1, 6);
        Host.TakeSpine(player, 2, 6);
        player.m_stamina = 0f;
        StandIn.RunFrame(1f);
        Assert.Equal(10.2f, player.m_health, 4);
        // With arms 1 and 2 taken to ring 6, the same second adds 0.2 health, and stamina
        // regeneration is 2% faster: 6 × 1.02 = 6.12.
        Assert.Equal(6f * 1.02f, player.m_stamina, 4);
    }

    [Fact]
    public void AmmoSaveGivesTheShotsAmmoBack()
    {
        Player player = Host.Start();
        var bow = new ItemDrop.ItemData { m_shared = { m_name = "Bow", m_ammoType = "arrow" } };
        player.GetInventory().AddItem(bow);
        player.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = 5, m_shared = { m_name = "Arrow", m_ammoType = "arrow" } });
        var attack = new Attack { m_character = player, m_weapon = bow };

        Host.TakeSpine(player, 4, 3);
        // AmmoSave's base value is forced to 100 only inside this block, so every shot keeps its
        // arrow. After Respec, and with the setting restored, five shots use up all five arrows
        // and a sixth fails.
        Host.With(TalentGraph.BaseValue[TalentEffect.AmmoSave], 100f, () =>
        {
            for (int i = 0; i < 5; i++) Assert.True(attack.StandInShoot());
            Assert.Equal(5, player.GetInventory().CountItems("Arrow"));
        });
        TalentActions.Respec(player);
        for (int i = 0; i < 5; i++) Assert.True(attack.StandInShoot());
        Assert.Equal(0, player.GetInventory().CountItems("Arrow"));
        Assert.False(attack.StandInShoot());
    }

    [Fact]
    public void SwimmerLowersTheStaminaUsedWhileSwimming()
    {
        Player player = Host.Start(200);
        player.StandInSwimming = true;
        player.UseStamina(10f);
        Assert.Equal(40f, player.m_stamina, 4);

        Host.TakeSpine(player, 12);
        player.UseStamina(10f);
        // From 40 stamina, a swimming cost of 10 takes only 6.5, which is 35% less. Once out of
        // the water, the full 10 is taken: 33.5 − 10 = 23.5.
        Assert.Equal(33.5f, player.m_stamina, 4);
        player.StandInSwimming = false;
        player.UseStamina(10f);
        Assert.Equal(23.5f, player.m_stamina, 4);
    }
}
