// Stand-in for the SkillsReworked mod's public API: a player's level, defeated bosses and prestige,
// read from the stand-in game. Written from the plug-in's callers.
using System;

namespace SkillsReworked.Api
{
	public static class SkillsReworkedApi
	{
		/// The player's custom data key that holds the prestige rank.
		public const string PrestigeKey = "SkillsReworked.Prestige";

		static readonly string[] BossKeys =
		{
			"defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
			"defeated_goblinking", "defeated_queen", "defeated_fader"
		};

		/// The sum of the player's whole skill levels.
		public static int GetLevel(Player player)
		{
			int level = 0;
			foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
				level += (int)player.GetSkills().GetSkillLevel(skill);
			return level;
		}

		public static int GetDefeatedBossCount(Player player)
		{
			int count = 0;
			foreach (string key in BossKeys)
				if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) count++;
			return count;
		}

		public static int GetPrestigeLevel(Player player) =>
			player.m_customData.TryGetValue(PrestigeKey, out string text) && int.TryParse(text, out int rank) ? rank : 0;
	}
}
