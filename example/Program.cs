// The host's part, played by a console program: BepInEx loads the plug-in, the game starts, the player
// opens the inventory, clicks the Talents button and takes the first Swords node.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using TalentForge;
using UnityEngine.EventSystems;
using UnityEngine.UI;

string config = Directory.CreateTempSubdirectory("talentforge-example-").FullName;
try
{
	Paths.ConfigPath = config;
	StandInLoader.Load(Path.Combine(AppContext.BaseDirectory, "TalentForge.dll"));

	Player player = Game.StandInStartScene().StandInSpawnPlayer(1L);
	player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 12f);
	player.GetSkills().RaiseSkill(Skills.SkillType.Axes, 5f);
	player.GetSkills().RaiseSkill(Skills.SkillType.Run, 8f);

	var leftClick = new PointerEventData { button = PointerEventData.InputButton.Left };
	InventoryGui.instance.Show(null);
	InventoryGui.instance.GetComponentsInChildren<Button>(true).First(b => b.name == "TalentForgeButton").OnPointerClick(leftClick);
	GUIManager.CustomGUIFront.GetComponentsInChildren<NodeView>().First(v => v.Id == "t0_s2").OnPointerClick(leftClick);

	var texts = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
	Console.WriteLine(texts.First(t => t.StartsWith("Points:")));
	Console.WriteLine(texts.First(t => t.Contains(" taken: ")));
}
finally
{
	Directory.Delete(config, true);
}
