/*
 * Checks what loading the plug-in sets up: its settings file, its applied Harmony patches, the
 * node counts of the tree and the hotkey. It also covers the warning when the GUI is missing and
 * the cache refresh when a node's value changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace TalentForge.Tests;

public class PluginTests
{
    [Fact]
    public void LoaderStartsThePluginWithItsSettingsPatchesTreeAndHotkey()
    {
        TalentForgePlugin plugin = Host.Plugin;
        Assert.NotNull(plugin.gameObject);

        string file = File.ReadAllText(plugin.Config.ConfigFilePath);
        var entries = typeof(TalentForgePlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().Concat(TalentGraph.BaseValue.Values).ToList();
        // The plug-in declares 15 public static settings plus one base value per TalentEffect.
        // Each must appear in the file as "key = " at the start of a line.
        Assert.Equal(15 + Enum.GetValues(typeof(TalentEffect)).Length, entries.Count);
        foreach (ConfigEntryBase entry in entries) Assert.Contains($"\n{entry.Key} = ", file);
        Assert.Contains("[1 - Points]", file);
        Assert.Contains("Points per level = 2", file);

        var patchClasses = typeof(TalentForgePlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToHashSet();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // The set of classes with a HarmonyPatch attribute must equal the set of classes whose
        // prefixes or postfixes are applied, with none missing and none extra.
        Assert.True(patchClasses.SetEquals(applied));

        Assert.Equal(313, TalentGraph.All.Count);
        // The 313 nodes are the origin plus 13 arms of 20, which makes 261, plus 52 in Crossroads.
        Assert.Equal(1 + 13 * 20, TalentGraph.All.Count(n => n.Group != "Crossroads"));

        Host.Start();
        // K opens the window and blocks game input, and Escape closes it and unblocks input.
        StandIn.RunFrame(0.02f, KeyCode.K);
        Assert.True(TalentWindow.IsOpen);
        Assert.True(GUIManager.StandInInputBlocked);
        StandIn.RunFrame(0.02f, KeyCode.Escape);
        Assert.False(TalentWindow.IsOpen);
        Assert.False(GUIManager.StandInInputBlocked);
    }

    [Fact]
    public void WithoutTheGuiOpenOnlyWarns()
    {
        _ = Host.Plugin;
        StandIn.LoadScene();
        Player.m_localPlayer = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The console is redirected to read the warning and put back in finally, even if Open
        // throws.
        Console.SetOut(log);
        try { TalentWindow.Open(); }
        finally { Console.SetOut(console); }
        Assert.False(TalentWindow.IsOpen);
        Assert.False(GUIManager.StandInInputBlocked);
        Assert.Contains("the GUI is not available yet", log.ToString());
    }

    [Fact]
    public void ChangingANodeValueClearsTheCachedTotals()
    {
        Player player = Host.Start();
        Host.Take(player, "t0_s2");
        Assert.Equal(2f, TalentState.GetBonus(player, TalentEffect.SwordDamage));
        // A new base value must show at once, so the cached totals must not keep the old 2.
        Host.With(TalentGraph.BaseValue[TalentEffect.SwordDamage], 5f,
            () => Assert.Equal(5f, TalentState.GetBonus(player, TalentEffect.SwordDamage)));
    }
}
