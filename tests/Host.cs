using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using TalentForge;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Harmony's patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalentForge.Tests;

/// <summary>Plays BepInEx and the game: loads the plug-in once, then starts a fresh world per test.</summary>
public static class Host
{
    static TalentForgePlugin _plugin;
    static long _nextPlayer = 100;

    public static readonly PointerEventData Left = new PointerEventData { button = PointerEventData.InputButton.Left };
    public static readonly PointerEventData Right = new PointerEventData { button = PointerEventData.InputButton.Right };

    public static TalentForgePlugin Plugin
    {
        get
        {
            if (_plugin == null)
            {
                string folder = Directory.CreateTempSubdirectory("talentforge-tests-").FullName;
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(folder, true);
                Paths.ConfigPath = folder;
                _plugin = (TalentForgePlugin)StandInLoader.Load(typeof(TalentForgePlugin).Assembly.Location).Single();
            }
            return _plugin;
        }
    }

    /// A new world and a new local player whose skill levels add up to level.
    public static Player Start(int level = 100)
    {
        _ = Plugin;
        Game.StandInStartScene();
        Player player = Game.instance.StandInSpawnPlayer(++_nextPlayer);
        player.GetSkills().RaiseSkill(Skills.SkillType.Run, Math.Min(level, 100));
        player.GetSkills().RaiseSkill(Skills.SkillType.Jump, Math.Max(level - 100, 0));
        return player;
    }

    public static void Take(Player player, params string[] ids)
    {
        foreach (string id in ids)
            Assert.True(TalentActions.TryAllocate(player, TalentGraph.Nodes[id], out string message), message);
    }

    /// The spine of an arm between the given rings.
    public static void TakeSpine(Player player, int arm, int toRing = 11, int fromRing = 2)
    {
        for (int ring = fromRing; ring <= toRing; ring++) Take(player, $"t{arm}_s{ring}");
    }

    /// Runs body with the setting at value, then puts it back.
    public static void With<T>(ConfigEntry<T> entry, T value, Action body)
    {
        T old = entry.Value;
        entry.Value = value;
        try { body(); }
        finally { entry.Value = old; }
    }

    public static GameObject Front => GUIManager.CustomGUIFront;

    public static Player OpenWindow(int level = 100)
    {
        Player player = Start(level);
        TalentWindow.Open();
        Assert.True(TalentWindow.IsOpen);
        return player;
    }

    public static string[] Texts() => Front.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    public static string PointsLine() => Texts().First(t => t.StartsWith("Points:"));
    /// The info line under the tree, 262 units below the panel's centre.
    public static string Info() => Front.GetComponentsInChildren<Text>().First(t => t.rectTransform.anchoredPosition.y == -262f).text;
    public static NodeView Node(string id) => Front.GetComponentsInChildren<NodeView>().First(v => v.Id == id);
    public static void ClickNode(string id, bool right = false) => Node(id).OnPointerClick(right ? Right : Left);

    /// Clicks the window's button with this English label, including those in the hidden builds panel.
    public static void Click(string label) => ButtonsLabelled(label).First().OnPointerClick(Left);

    public static Button[] ButtonsLabelled(string label) =>
        Front.GetComponentsInChildren<Button>(true).Where(b => b.GetComponentInChildren<Text>(true).text == Loc.T(label)).ToArray();

    public static InputField Input(string placeholder) =>
        Front.GetComponentsInChildren<InputField>(true).First(f => f.GetComponentInChildren<Text>(true).text == Loc.T(placeholder));

    /// A creature at the given distance from the origin, at the given health out of 100.
    public static Character Creature(float distance = 5f, float health = 100f)
    {
        var creature = new GameObject("Boar", typeof(Character)).GetComponent<Character>();
        creature.transform.position = new Vector3(distance, 0f, 0f);
        creature.m_health = health;
        return creature;
    }

    /// What one hit of 10 slash damage with this skill takes off a new creature.
    public static float Hit(Player attacker, Skills.SkillType skill, float distance = 5f, float health = 100f) =>
        Hit(attacker, Creature(distance, health), skill);

    public static float Hit(Player attacker, Character target, Skills.SkillType skill, HitData hit = null)
    {
        hit = hit ?? new HitData();
        hit.m_skill = skill;
        if (hit.GetTotalDamage() == 0f) hit.m_damage.m_slash = 10f;
        hit.SetAttacker(attacker);
        float before = target.m_health;
        target.Damage(hit);
        return before - target.m_health;
    }
}
