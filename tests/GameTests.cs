/*
 * Checks the plug-in against the game's systems: the inventory button, the point budget and its
 * overspend reset, node bonuses on food, speed, armor, damage, mining, chopping and experience,
 * harvest, food and fishing nodes, and the elemental resistance cap. Each test starts a fresh
 * world with Host.Start and reads results back through the game's own methods.
 */
using System.Linq;
using HarmonyLib;
using SkillsReworked.Api;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Skills;

namespace TalentForge.Tests;

public class GameTests
{
    [Fact]
    public void InventoryGetsATalentsButtonAtTheEndOfTheSkillsRow()
    {
        Host.Start();
        InventoryGui gui = InventoryGui.instance;
        gui.Show(null);
        Button[] row = gui.GetComponentsInChildren<Button>(true);
        // The plug-in's button must come fourth, after the game's three buttons.
        Assert.Equal(new[] { "Trophies", "Skills", "Texts", "TalentForgeButton" }, row.Select(b => b.name));
        // The game's buttons sit about 42.67 units apart from −300, and the new button continues
        // that step to −172. FloatComparer allows 0.01 of rounding.
        Assert.Equal(new[] { -300f, -257.3333f, -214.6667f, -172f }, row.Select(b => ((RectTransform)b.transform).anchoredPosition.x).ToArray(), new FloatComparer());
        Button button = row[3];
        // The new button has no Localize component, while Skills keeps exactly one, and it has no
        // persistent onClick listeners.
        Assert.Empty(button.GetComponentsInChildren<Localize>(true));
        Assert.Equal(0, button.onClick.GetPersistentEventCount());
        Assert.Single(row[1].GetComponentsInChildren<Localize>(true));

        // A left click toggles the talent window, and opening it must not open the game's skills
        // panel.
        button.OnPointerClick(Host.Left);
        Assert.True(TalentWindow.IsOpen);
        Assert.False(gui.StandInSkillsOpened);
        button.OnPointerClick(Host.Left);
        Assert.False(TalentWindow.IsOpen);

        // With ShowInventoryButton off, showing the inventory hides the button. With it back on,
        // the button shows again, and the later Show calls do not add a second button: the count
        // stays at 4.
        Host.With(TalentForgePlugin.ShowInventoryButton, false, () =>
        {
            gui.Show(null);
            Assert.False(button.gameObject.activeSelf);
        });
        gui.Show(null);
        Assert.True(button.gameObject.activeSelf);
        Assert.Equal(4, gui.GetComponentsInChildren<Button>(true).Length);
    }

    [Fact]
    public void PointsComeFromLevelBossesAndPrestigeAndOverspendResetsAll()
    {
        Player player = Host.Start(30);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        player.m_customData[SkillsReworkedApi.PrestigeKey] = "1";
        TalentBudget.Breakdown budget = TalentBudget.Get(player);
        // At level 30 and 2 points per level, the player gets 60 points. Two bosses give 10
        // points, 5 each, and prestige 1 gives 10, so the total is 80.
        Assert.Equal((30, 2, 1, 60, 10, 10, 80), (budget.Level, budget.Bosses, budget.Prestige, budget.FromLevel, budget.FromBosses, budget.FromPrestige, budget.Total));

        Host.TakeSpine(player, 0);
        // With PointsPerLevel at 0, only bosses and prestige count, 20 points in all, and the
        // allocation survives a 6-second frame. After prestige is removed, the same frame and
        // GetMaxHealth call find 10 points, below what the spine cost. They clear the saved
        // allocation and post the reset message.
        Host.With(TalentForgePlugin.PointsPerLevel, 0, () =>
        {
            StandIn.RunFrame(6f);
            Assert.Equal(25f, player.GetMaxHealth());
            Assert.True(player.m_customData.ContainsKey(TalentState.CustomKey));
            player.m_customData.Remove(SkillsReworkedApi.PrestigeKey);
            StandIn.RunFrame(6f);
            player.GetMaxHealth();
            Assert.False(player.m_customData.ContainsKey(TalentState.CustomKey));
            Assert.Equal("TalentForge: talents were reset (points dropped below what was spent)", player.StandInMessages.Last());
        });
    }

    [Fact]
    public void NodesRaiseTheGamesNumbers()
    {
        Player player = Host.Start(200);
        // These ten nodes bring food totals to 30/55/5, add 1% to run and jog speed, and turn a
        // 10-armor helmet into 10.2.
        Host.Take(player, "t2_s2", "t2_s3", "t0_s2", "t0_s3", "t1_s2", "t1_s3", "t6_s2", "t6_s3", "t9_s2", "t9_s3");
        player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        Assert.Equal((30f, 55f, 5f), (hp, stamina, eitr));
        Assert.Equal(1.01f, (float)AccessTools.Method(typeof(Player), "GetRunSpeedFactor").Invoke(player, null), 4);
        Assert.Equal(1.01f, (float)AccessTools.Method(typeof(Player), "GetJogSpeedFactor").Invoke(player, null), 4);
        player.GetInventory().AddItem(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_name = "Helmet", m_armor = 10f } });
        Assert.Equal(10.2f, player.GetBodyArmor(), 4);

        // Damage: the weapon's kind, its category and all damage add up.
        Host.Take(player, "t0_s4");
        // Sword hits gain 8%: 2% from Fine Edge, plus 3% sword and 3% melee from Duelist. Knife
        // hits gain 5%, while bows get none of the melee bonuses.
        Assert.Equal(10.8f, Host.Hit(player, SkillType.Swords), 3);
        Assert.Equal(10.5f, Host.Hit(player, SkillType.Knives), 3);
        Assert.Equal(10f, Host.Hit(player, SkillType.Bows), 3);
        Host.TakeSpine(player, 5, 8);
        Host.Take(player, "t5_r8", "j8_5");
        Assert.Equal((1f, 3f), (TalentState.GetBonus(player, TalentEffect.AllDamage), TalentState.GetBonus(player, TalentEffect.RangedDamage)));
        // The AllDamage bonus of 1 and the RangedDamage bonus of 3 add up to +4% on a bow hit:
        // 10.4.
        Assert.Equal(10.4f, Host.Hit(player, SkillType.Bows), 3);

        // Mining and chopping, with Prospector and Woodsman.
        Host.TakeSpine(player, 8);
        // Arm 9 starts at ring 4 because rings 2 and 3 were taken above.
        Host.TakeSpine(player, 9, fromRing: 4);
        player.m_stamina = 0f;
        player.m_health = 1f;
        var rock = new GameObject("Rock", typeof(MineRock5)).GetComponent<MineRock5>();
        var hit = new HitData { m_damage = { m_pickaxe = 100f } };
        hit.SetAttacker(player);
        rock.Damage(hit);
        float mining = TalentState.GetBonus(player, TalentEffect.MiningDamage);
        // The rock loses the pickaxe damage scaled by the mining bonus. Stamina goes from 0 to 2,
        // so the mining hit gave 2 stamina back.
        Assert.Equal(100f - 100f * (1f + mining / 100f), rock.m_health, 3);
        Assert.Equal(2f, player.m_stamina);
        var tree = new GameObject("Tree", typeof(TreeBase)).GetComponent<TreeBase>();
        hit = new HitData { m_damage = { m_chop = 100f } };
        hit.SetAttacker(player);
        tree.Damage(hit);
        float chopping = TalentState.GetBonus(player, TalentEffect.ChoppingDamage);
        Assert.Equal(100f - 100f * (1f + chopping / 100f), tree.m_health, 3);
        // The chopping hit raised health from 1 to 3.
        Assert.Equal(3f, player.m_health);

        // Experience from the woodcutting and mining arms.
        float experience = TalentState.GetBonus(player, TalentEffect.Experience);
        player.GetSkills().RaiseSkill(SkillType.Swords, 10f);
        // The Experience bonus scales a 10-level skill raise by (1 + bonus/100).
        Assert.Equal(10f * (1f + experience / 100f), player.GetSkills().GetSkillLevel(SkillType.Swords), 3);
    }

    [Fact]
    public void HarvestFoodAndFishingFollowTheirNodes()
    {
        Player player = Host.Start(200);
        Host.TakeSpine(player, 10, 2);
        var bush = new GameObject("Bush", typeof(Pickable)).GetComponent<Pickable>();
        bush.m_itemPrefab = new GameObject("Berries");
        bush.m_amount = 3;
        // HarvestYield's base is forced to 100 here, so a bush of 3 drops 6.
        Host.With(TalentGraph.BaseValue[TalentEffect.HarvestYield], 100f, () => Assert.True(bush.Interact(player, false, false)));
        Assert.Equal(6, bush.StandInDropped);
        // Ring 2 of arm 10 was already taken, so the spine continues from ring 3.
        Host.TakeSpine(player, 10, fromRing: 3);
        // The seed fixes the random rolls. Of 200 bushes of 100 berries, between 25 and 60 must
        // drop at least 200, that is be doubled.
        Random.InitState(3);
        int doubled = 0;
        for (int i = 0; i < 200; i++)
        {
            bush = new GameObject("Bush", typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab = new GameObject("Berries");
            bush.m_amount = 100;
            bush.Interact(player, false, false);
            if (bush.StandInDropped >= 200) doubled++;
        }
        Assert.InRange(doubled, 25, 60);

        Host.TakeSpine(player, 11);
        player.m_health = 1f;
        var meat = new ItemDrop.ItemData { m_shared = { m_name = "Meat", m_food = 25f, m_foodBurnTime = 1200f } };
        Assert.True(player.EatFood(meat));
        float duration = TalentState.GetBonus(player, TalentEffect.FoodDuration);
        var foods = Traverse.Create(player).Field("m_foods").GetValue<System.Collections.Generic.List<Player.Food>>();
        Assert.Equal(1200f * (1f + duration / 100f), foods.Single().m_time, 2);
        // Eating heals 10% of maximum health on top of the starting 1.
        Assert.Equal(1f + player.GetMaxHealth() * 0.1f, player.m_health, 3);

        Host.TakeSpine(player, 12, 2);
        player.GetSkills().RaiseSkill(SkillType.Fishing, 50f);
        // At level 50 the fishing factor is the level / 100 plus 0.01. After the second raise it
        // is capped at 1, and swords stay at 0.
        Assert.Equal(player.GetSkills().GetSkillLevel(SkillType.Fishing) / 100f + 0.01f, player.GetSkills().GetSkillFactor(SkillType.Fishing), 4);
        player.GetSkills().RaiseSkill(SkillType.Fishing, 50f);
        Assert.Equal(1f, player.GetSkills().GetSkillFactor(SkillType.Fishing), 4);
        Assert.Equal(0f, player.GetSkills().GetSkillFactor(SkillType.Swords));
    }

    [Fact]
    public void ElementalResistanceIsCappedAt75Percent()
    {
        Player player = Host.Start();
        player.m_health = 1000f;
        Creature(player, out HitData hit);
        Assert.Equal(60f, hit.GetTotalDamage());
        Host.Take(player, "t3_s2", "t3_s3", "t3_s4", "t3_s5", "t3_s6");
        Host.With(TalentGraph.BaseValue[TalentEffect.ElementalResist], 1000f, () =>
        {
            Creature(player, out HitData resisted);
            // Blunt damage is not elemental, so it stays at 10. Even with the base value at 1000,
            // resistance on the five elemental types is capped at 75%: 50 × 0.25 = 12.5, for 22.5
            // in all.
            Assert.Equal(10f + 50f * 0.25f, resisted.GetTotalDamage(), 3);
        });
    }

    /// <summary>
    /// Has a fresh creature hit the target with 10 of each of six damage types, 60 in all. The
    /// HitData is handed back so its final damage can be read.
    /// </summary>
    static void Creature(Player target, out HitData hit)
    {
        Character boar = Host.Creature();
        hit = new HitData { m_damage = { m_blunt = 10f, m_fire = 10f, m_frost = 10f, m_lightning = 10f, m_poison = 10f, m_spirit = 10f } };
        hit.SetAttacker(boar);
        target.Damage(hit);
    }

    /// <summary>
    /// Treats floats within 0.01 as equal. GetHashCode returns a constant so that close values,
    /// which count as equal, also hash alike.
    /// </summary>
    class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => System.Math.Abs(a - b) < 0.01f;
        public int GetHashCode(float f) => 0;
    }
}
