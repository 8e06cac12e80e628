/*
 * Applies talent bonuses to the game's own calculations through Harmony prefixes and postfixes.
 * Each one reads the player's totals from TalentState.GetBonus, or perk ranks from
 * TalentState.PerkRank scaled by Perks.Value. Most bonuses are percentages turned into a factor of
 * 1 + bonus / 100, while max health, stamina and eitr and health regeneration add flat amounts.
 * Most patches act only for Player.m_localPlayer; the armor patch, the gathering damage bonus and
 * the character damage bonus act for whichever player the call or hit belongs to. Several patches
 * catch exceptions and log a warning, so a failure there lets the game's method carry on.
 */
using HarmonyLib;
using UnityEngine;

namespace TalentForge;

/// <summary>
/// Vanilla effects that already exist as numbers, folded in rather than reimplemented.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class FoodTotalsPatch
{
    /// <summary>
    /// Adds flat points to the food totals the game returns through its ref parameters, so 30
    /// talent health on 100 from food gives 130. ValidateBudget is called before any bonus is read.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        try
        {
            // Other players' totals are left as the game computed them.
            if (__instance != Player.m_localPlayer) return;
            TalentState.ValidateBudget(__instance);
            hp += TalentState.GetBonus(__instance, TalentEffect.MaxHealth);
            stamina += TalentState.GetBonus(__instance, TalentEffect.MaxStamina);
            eitr += TalentState.GetBonus(__instance, TalentEffect.MaxEitr);
        }
        catch (System.Exception error)
        {
            // Any additions made before the failure stay in the totals.
            TalentForgePlugin.Log.LogWarning($"FoodTotalsPatch: {error.Message}");
        }
    }
}

[HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
public static class RunSpeedPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance, ref float __result)
    {
        // A 10% run speed bonus turns a factor of 1.0 into 1.1.
        if (__instance == Player.m_localPlayer)
            __result *= 1f + TalentState.GetBonus(__instance, TalentEffect.RunSpeed) / 100f;
    }
}

[HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
public static class JogSpeedPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance, ref float __result)
    {
        // Jogging uses the same RunSpeed bonus, so both gaits scale alike.
        if (__instance == Player.m_localPlayer)
            __result *= 1f + TalentState.GetBonus(__instance, TalentEffect.RunSpeed) / 100f;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
public static class ArmorPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance, ref float __result)
    {
        // Unlike most patches here there is no local-player check, so any player's body armor is
        // scaled; a bonus of 20 on 50 armor gives 60.
        float bonus = TalentState.GetBonus(__instance, TalentEffect.ArmorBonus);
        // A zero or negative bonus leaves the value untouched.
        if (bonus > 0f) __result *= 1f + bonus / 100f;
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
public static class ExperiencePatch
{
    /// <summary>
    /// Runs before RaiseSkill, so the game uses the raised factor; a 15% bonus turns a factor of 2
    /// into 2.3.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(Skills __instance, ref float factor)
    {
        // Only the local player's skills.
        Player player = Player.m_localPlayer;
        // The Skills instance is compared by reference with the local player's to tell whose skill
        // is rising.
        if (player == null || player.GetSkills() != __instance) return;
        float bonus = TalentState.GetBonus(player, TalentEffect.Experience);
        if (bonus > 0f) factor *= 1f + bonus / 100f;
    }
}

/// <summary>
/// Mining and chopping damage is raised in each resource's own damage RPC, where the hit and
/// its attacker are in hand.
/// </summary>
[HarmonyPatch]
public static class GatherDamagePatch
{
    /// <summary>
    /// Lists the five resource damage RPCs that share this prefix. Harmony binds the prefix's hit
    /// parameter by name, so each target needs a parameter called hit.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
        yield return AccessTools.Method(typeof(TreeLog), "RPC_Damage");
        yield return AccessTools.Method(typeof(Destructible), "RPC_Damage");
        yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
        yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
    }

    [HarmonyPrefix]
    public static void Prefix(HitData hit)
    {
        try
        {
            // Hits from non-players, such as creatures, get no change.
            if (!(hit.GetAttacker() is Player player)) return;
            // The mining and chopping bonuses apply for any player attacker and scale only the
            // matching damage type: 40 pickaxe damage with a 25% bonus becomes 50.
            float mine = TalentState.GetBonus(player, TalentEffect.MiningDamage);
            if (mine > 0f && hit.m_damage.m_pickaxe > 0f) hit.m_damage.m_pickaxe *= 1f + mine / 100f;
            // Player-only perks fire only for the local player; other clients apply their own.
            if (player == Player.m_localPlayer)
            {
                // The perk fires on any hit carrying pickaxe damage and restores value × rank
                // stamina per hit; the rank lookup is skipped when the hit has none.
                int prospector = hit.m_damage.m_pickaxe > 0f ? TalentState.PerkRank(player, TalentPerk.Prospector) : 0;
                if (prospector > 0) player.AddStamina(Perks.Value(TalentPerk.Prospector) * prospector);
                // Likewise, any hit with chop damage heals value × rank health, so a value of 2 at
                // rank 2 heals 4 per hit.
                int woodsman = hit.m_damage.m_chop > 0f ? TalentState.PerkRank(player, TalentPerk.Woodsman) : 0;
                if (woodsman > 0) player.Heal(Perks.Value(TalentPerk.Woodsman) * woodsman, false);
            }
            // Chopping is scaled last; the perk check above only tests that chop damage is above
            // zero, which scaling does not change.
            float chop = TalentState.GetBonus(player, TalentEffect.ChoppingDamage);
            if (chop > 0f && hit.m_damage.m_chop > 0f) hit.m_damage.m_chop *= 1f + chop / 100f;
        }
        catch (System.Exception error)
        {
            TalentForgePlugin.Log.LogWarning($"GatherDamagePatch: {error.Message}");
        }
    }
}

/// <summary>
/// Reruns the pickable's own drop with the extra amount, so every drop stays the game's.
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
public static class HarvestPatch
{
    [HarmonyPostfix]
    public static void Postfix(Pickable __instance, Humanoid character, bool __result)
    {
        try
        {
            // Only a successful interaction by the local player gets extra drops.
            if (!(character is Player player) || !__result || player != Player.m_localPlayer) return;
            float bonus = TalentState.GetBonus(player, TalentEffect.HarvestYield);
            int bountiful = TalentState.PerkRank(player, TalentPerk.Bountiful);
            // Stops when neither talent applies or the pickable has no item or amount to drop.
            if ((bonus <= 0f && bountiful == 0) || __instance.m_itemPrefab == null || __instance.m_amount <= 0) return;
            // 40% yield on 3 berries = 1.2 extra berries: one for certain, a second 20% of the time.
            float extra = __instance.m_amount * bonus / 100f;
            // Bountiful adds one full extra harvest on a roll of value × rank percent. A value of
            // 20 at rank 2 gives a 40% chance, and on 3 berries it adds 3 to the yield share.
            if (bountiful > 0 && Random.value * 100f < Perks.Value(TalentPerk.Bountiful) * bountiful)
                extra += __instance.m_amount;
            int whole = (int)extra;
            if (Random.value < extra - whole) whole++;
            // Nothing drops when rounding leaves zero; Drop is reached by name through Traverse
            // reflection.
            if (whole > 0) Traverse.Create(__instance).Method("Drop", __instance.m_itemPrefab, 2, whole).GetValue();
        }
        catch (System.Exception error)
        {
            TalentForgePlugin.Log.LogWarning($"HarvestPatch: {error.Message}");
        }
    }
}

/// <summary>
/// A food's remaining time is set outright by EatFood and nothing scales it afterwards, so this
/// pass scales the entry EatFood just added. It finds it by name.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
public static class FoodDurationPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        try
        {
            // Only a successful eat by the local player is handled.
            if (!__result || __instance != Player.m_localPlayer) return;
            // Feast has to run before the duration early-out: it is a talent of its own.
            int feast = TalentState.PerkRank(__instance, TalentPerk.Feast);
            // Heals value × rank percent of max health: 10 at rank 1 with 200 max health heals 20.
            if (feast > 0) __instance.Heal(__instance.GetMaxHealth() * Perks.Value(TalentPerk.Feast) * feast / 100f, true);
            float bonus = TalentState.GetBonus(__instance, TalentEffect.FoodDuration);
            if (bonus <= 0f) return;
            // The active food list is read by reflection; a null list leaves nothing to scale.
            var foods = Traverse.Create(__instance).Field("m_foods").GetValue<System.Collections.IList>();
            if (foods == null) return;
            foreach (object food in foods)
            {
                var traverse = Traverse.Create(food);
                var entryItem = traverse.Field("m_item").GetValue<ItemDrop.ItemData>();
                // Entries are matched on the item's shared name, so only entries for the food just
                // eaten are scaled.
                if (entryItem != null && entryItem.m_shared.m_name == item.m_shared.m_name)
                {
                    var time = traverse.Field("m_time").GetValue<float>();
                    // 1200 seconds with a 25% bonus becomes 1500.
                    traverse.Field("m_time").SetValue(time * (1f + bonus / 100f));
                }
            }
        }
        catch (System.Exception error)
        {
            TalentForgePlugin.Log.LogWarning($"FoodDurationPatch: {error.Message}");
        }
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillFactor))]
public static class FishingSkillPatch
{
    [HarmonyPostfix]
    public static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        // Other skill factors pass through untouched.
        if (skillType != Skills.SkillType.Fishing) return;
        // Local player only.
        Player player = Player.m_localPlayer;
        if (player == null || player.GetSkills() != __instance) return;
        float bonus = TalentState.GetBonus(player, TalentEffect.FishingSkill);
        // Added as points on the 0–1 factor and capped at 1: 0.9 plus a 20% bonus would be 1.1, so
        // it becomes 1.0.
        if (bonus > 0f) __result = Mathf.Min(1f, __result + bonus / 100f);
    }
}

/// <summary>
/// The attacker's damage talents and the defender's elemental resistance, applied in the
/// single place every hit on a character lands.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class DamagePatch
{
    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            // Collects the attacker's bonuses into one factor that is applied to every damage type
            // at the end.
            float multiplier = 1f;

            // A player hitting itself gets no damage bonus.
            if (hit.GetAttacker() is Player attacker && attacker != __instance)
            {
                // General and weapon bonuses add before becoming a factor: 10 all-damage, 5 melee
                // and 10 sword give 25, so ×1.25.
                float bonus = TalentState.GetBonus(attacker, TalentEffect.AllDamage) + SkillBonus(attacker, hit.m_skill);
                multiplier *= 1f + bonus / 100f;
                // Perk multipliers stack on top by multiplication.
                multiplier *= Perks.DamageMultiplier(attacker, __instance, hit);
            }

            // Resistance lowers elemental damage, capped at 75%.
            if (__instance is Player defender)
            {
                // Capped at 75, so 90 resistance still leaves a quarter of each elemental type.
                float resist = Mathf.Min(TalentState.GetBonus(defender, TalentEffect.ElementalResist), 75f);
                if (resist > 0f)
                {
                    float keep = 1f - resist / 100f;
                    // Only these five elemental types shrink; the other damage types keep their
                    // value.
                    hit.m_damage.m_fire *= keep;
                    hit.m_damage.m_frost *= keep;
                    hit.m_damage.m_lightning *= keep;
                    hit.m_damage.m_poison *= keep;
                    hit.m_damage.m_spirit *= keep;
                }
            }

            // Skipped when the factor is about 1, which leaves the hit as it was.
            if (!Mathf.Approximately(multiplier, 1f)) hit.m_damage.Modify(multiplier);

            // Life steal heals the local attacker a percent of the final damage.
            if (hit.GetAttacker() is Player thief && thief != __instance && thief == Player.m_localPlayer)
            {
                float steal = TalentState.GetBonus(thief, TalentEffect.LifeSteal);
                if (steal > 0f) thief.Heal(hit.GetTotalDamage() * steal / 100f, true);
            }
        }
        catch (System.Exception error)
        {
            TalentForgePlugin.Log.LogWarning($"DamagePatch: {error.Message}");
        }
    }

    /// <summary>
    /// Each weapon skill counts both its broad category and its own weapon bonus; any other skill
    /// type adds nothing.
    /// </summary>
    private static float SkillBonus(Player attacker, Skills.SkillType skill)
    {
        switch (skill)
        {
            case Skills.SkillType.Swords: return Both(attacker, TalentEffect.MeleeDamage, TalentEffect.SwordDamage);
            case Skills.SkillType.Axes: return Both(attacker, TalentEffect.MeleeDamage, TalentEffect.AxeDamage);
            case Skills.SkillType.Clubs: return Both(attacker, TalentEffect.MeleeDamage, TalentEffect.ClubDamage);
            case Skills.SkillType.Knives: return Both(attacker, TalentEffect.MeleeDamage, TalentEffect.KnifeDamage);
            case Skills.SkillType.Bows: return Both(attacker, TalentEffect.RangedDamage, TalentEffect.BowDamage);
            case Skills.SkillType.Crossbows: return Both(attacker, TalentEffect.RangedDamage, TalentEffect.CrossbowDamage);
            case Skills.SkillType.ElementalMagic: return Both(attacker, TalentEffect.MagicDamage, TalentEffect.ElementalDamage);
            case Skills.SkillType.BloodMagic: return Both(attacker, TalentEffect.MagicDamage, TalentEffect.BloodDamage);
            default: return 0f;
        }
    }

    private static float Both(Player attacker, TalentEffect category, TalentEffect specific) =>
        TalentState.GetBonus(attacker, category) + TalentState.GetBonus(attacker, specific);
}

[HarmonyPatch(typeof(Player), "UpdateStats")]
public static class HealthRegenPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance, float dt)
    {
        if (__instance != Player.m_localPlayer) return;
        // A flat amount per second, so each update heals its share of it.
        float regen = TalentState.GetBonus(__instance, TalentEffect.HealthRegen);
        // At 2 health per second and a 0.02 s update, each call heals 0.04.
        if (regen > 0f) __instance.Heal(regen * dt, false);
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
public static class StaminaRegenPatch
{
    [HarmonyPostfix]
    public static void Postfix(SEMan __instance, ref float staminaMultiplier)
    {
        Player player = Player.m_localPlayer;
        // Only the local player's own status effects manager.
        if (player == null || player.GetSEMan() != __instance) return;
        float bonus = TalentState.GetBonus(player, TalentEffect.StaminaRegen);
        // A 30% bonus turns a multiplier of 1 into 1.3, on top of whatever the status effects have
        // already set.
        if (bonus > 0f) staminaMultiplier *= 1f + bonus / 100f;
    }
}

/// <summary>
/// The ammo that a shot took goes back into the inventory with the talent's chance.
/// </summary>
[HarmonyPatch(typeof(Attack), "UseAmmo")]
public static class AmmoSavePatch
{
    [HarmonyPostfix]
    public static void Postfix(Attack __instance, ref ItemDrop.ItemData ammoItem, bool __result)
    {
        try
        {
            // Only a shot whose ammo was actually used, and only by the local player.
            if (!__result || ammoItem == null || __instance.m_character != Player.m_localPlayer) return;
            float chance = TalentState.GetBonus(Player.m_localPlayer, TalentEffect.AmmoSave);
            // The chance is a percent: at 25, a roll below 25 out of 100 saves the ammo; otherwise
            // nothing happens.
            if (chance <= 0f || Random.value * 100f >= chance) return;
            // A single-item copy goes back, whatever the size of the stack that was used.
            ItemDrop.ItemData back = ammoItem.Clone();
            back.m_stack = 1;
            __instance.m_character.GetInventory().AddItem(back);
        }
        catch (System.Exception error)
        {
            TalentForgePlugin.Log.LogWarning($"AmmoSavePatch: {error.Message}");
        }
    }
}

/// <summary>
/// Swimmer lowers the stamina used while swimming by value × rank percent, at most all of it.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
public static class SwimmerPatch
{
    [HarmonyPrefix]
    public static void Prefix(Player __instance, ref float v)
    {
        // Applies only while the local player is swimming, before UseStamina spends v.
        if (__instance != Player.m_localPlayer || !__instance.IsSwimming()) return;
        int swimmer = TalentState.PerkRank(__instance, TalentPerk.Swimmer);
        // The cut is value × rank percent, capped at 100%. A value of 35 at rank 1 spends 65% of
        // the cost; at rank 3 it would be 105%, so nothing is spent.
        if (swimmer > 0) v *= 1f - Mathf.Min(1f, Perks.Value(TalentPerk.Swimmer) * swimmer / 100f);
    }
}
