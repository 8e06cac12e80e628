// Stand-in for Valheim's Character, Humanoid, Player, Skills, HitData and SEMan: plain versions of the game work
// that the plug-in's patches change, each keeping its number (health, stamina, eitr, skill level) where it can be read.
// Written from the plug-in's callers, not from the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
	public float m_health = 100f;
	public float m_maxHealth = 100f;
	SEMan m_seman;

	/// Stand-in controls: the states that the game's movement would set.
	public bool StandInCrouching;
	public bool StandInSwimming;

	protected virtual void Awake() => m_seman = new SEMan(this);

	public virtual float GetMaxHealth() => m_maxHealth;
	public float GetHealthPercentage() => m_health / GetMaxHealth();
	public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_health + hp, GetMaxHealth());
	public bool IsCrouching() => StandInCrouching;
	public bool IsSwimming() => StandInSwimming;
	public SEMan GetSEMan() => m_seman;

	/// Sends the hit to the character's owner, which is this process.
	public void Damage(HitData hit) => RPC_Damage(0L, hit);

	/// <summary>
	/// Lowers health by the whole total, with no armor, resistances or blocking, and nothing
	/// happens at zero or below; the game applies those before health drops and kills the character
	/// at zero.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Humanoid : Character
{
	readonly Inventory m_inventory = new Inventory();
	public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
	public static Player m_localPlayer;

	public class Food
	{
		public ItemDrop.ItemData m_item;
		public float m_time;
	}

	public Dictionary<string, string> m_customData = new Dictionary<string, string>();
	public float m_baseHP = 25f;
	public float m_baseStamina = 50f;
	public float m_staminaRegen = 6f;
	public float m_stamina;
	public float m_eitr;
	internal long m_playerID;
	readonly Skills m_skills = new Skills();
	readonly List<Food> m_foods = new List<Food>();

	/// Stand-in control: the messages that the HUD would have shown, oldest first.
	public readonly List<string> StandInMessages = new List<string>();

	void OnDestroy()
	{
		if (m_localPlayer == this) m_localPlayer = null;
	}

	public Skills GetSkills() => m_skills;
	public long GetPlayerID() => m_playerID;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawned()
	{
		m_health = GetMaxHealth();
		m_stamina = GetMaxStamina();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
	{
		hp = m_baseHP;
		stamina = m_baseStamina;
		eitr = 0f;
		foreach (Food food in m_foods)
		{
			hp += food.m_item.m_shared.m_food;
			stamina += food.m_item.m_shared.m_foodStamina;
			eitr += food.m_item.m_shared.m_foodEitr;
		}
	}

	public override float GetMaxHealth()
	{
		GetTotalFoodValue(out float hp, out _, out _);
		return hp;
	}

	public float GetMaxStamina()
	{
		GetTotalFoodValue(out _, out float stamina, out _);
		return stamina;
	}

	public float GetEitr() => m_eitr;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private float GetRunSpeedFactor() => 1f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private float GetJogSpeedFactor() => 1f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetBodyArmor()
	{
		float armor = 0f;
		foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
			if (item.m_equipped) armor += item.m_shared.m_armor;
		return armor;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool EatFood(ItemDrop.ItemData item)
	{
		// Foods never run out here, since nothing counts m_time down, and any number can be eaten;
		// in the game each food wears off over time and only three can be active at once.
		m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime });
		return true;
	}

	public void Message(MessageHud.MessageType type, string msg) => StandInMessages.Add(msg);

	public void AddStamina(float v) => m_stamina = Mathf.Min(m_stamina + v, GetMaxStamina());

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

	public void AddEitr(float v) => m_eitr += v;

	/// Regenerates stamina each frame, at the rate that the status effects leave.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateStats(float dt)
	{
		float staminaMultiplier = 1f;
		GetSEMan().ModifyStaminaRegen(ref staminaMultiplier);
		m_stamina = Mathf.Min(m_stamina + m_staminaRegen * staminaMultiplier * dt, GetMaxStamina());
	}

	void Update() => UpdateStats(Time.deltaTime);
}

public class Skills
{
	public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing }

	readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

	/// <summary>
	/// Adds the factor straight onto the level, capped at 100; in the game the factor feeds
	/// experience, and the level rises only once enough of it has built up.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RaiseSkill(SkillType skillType, float factor = 1f) =>
		m_levels[skillType] = Mathf.Min(GetSkillLevel(skillType) + factor, 100f);

	public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
}

public class HitData
{
	public struct DamageTypes
	{
		public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

		public void Modify(float multiplier)
		{
			m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
			m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
			m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
		}

		public float GetTotalDamage() =>
			m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
	}

	public DamageTypes m_damage;
	public Skills.SkillType m_skill;
	public float m_staggerMultiplier = 1f;
	Character m_attacker;

	public Character GetAttacker() => m_attacker;
	public void SetAttacker(Character attacker) => m_attacker = attacker;
	public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class SEMan
{
	readonly Character m_character;

	public SEMan(Character character) => m_character = character;

	/// No status effect is active in the stand-in, so the multiplier is left as it is.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ModifyStaminaRegen(ref float staminaMultiplier)
	{
	}
}
