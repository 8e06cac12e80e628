/*
 * Tests the plug-in's talent data, translations and drawn icons through Host: saved rank lists are
 * parsed and cleaned, Portuguese text is built in and a config file can override single lines, and
 * each talent effect and the button added to the inventory panel get their own icon. The
 * translation test writes a file and switches language, and undoes both in a finally block.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalentForge.Tests;

public class DataTests
{
    [Fact]
    public void ReadingCapsRanksAndDropsUnknownOrCutOffNodes()
    {
        _ = Host.Plugin;
        // Expected result: t0_s4, listed four times, keeps rank 3, but t0_s3, listed twice, keeps
        // 1; bogus, origin and the empty entry are dropped, and the pairs keep first-seen order.
        var ranks = TalentState.ParseRanks("t0_s4,t0_s4,t0_s4,t0_s4,bogus,origin,t0_s2,,t0_s3,t0_s3");
        Assert.Equal(new[] { ("t0_s4", 3), ("t0_s2", 1), ("t0_s3", 1) }, ranks.Select(p => (p.Key, p.Value)));
        // t0_s4 and t1_s5 are removed, the second t1_s3 is merged, and t1_s2 comes back ahead of
        // t1_s3.
        Assert.Equal("t0_s2,t1_s2,t1_s3", TalentState.Sanitize("t0_s2,t0_s4,t1_s3,t1_s2,t1_s3,t1_s5"));
        Assert.True(TalentState.SameAllocation("t0_s3,t0_s2,bogus", "t0_s2,t0_s3"));
        // Order and unknown names don't matter, but a repeated entry counts as one more rank.
        Assert.False(TalentState.SameAllocation("t0_s4,t0_s2", "t0_s4,t0_s4,t0_s2"));
    }

    [Fact]
    public void PortugueseIsBuiltInAndAFileOverridesLines()
    {
        Player player = Host.OpenWindow();
        Host.ClickNode("t0_s2");
        Assert.Contains("Talent Tree", Host.Texts());
        string file = Path.Combine(Paths.ConfigPath, "TalentForge.pt.txt");
        // In the file, \n is a backslash and an n, which Loc.T turns into a line break, and only
        // the first = splits the key, so Line reads One, a newline, then Two=2.
        File.WriteAllText(file, "# mine\nRespec=Zerar\nLine=One\\nTwo=2\n");
        try
        {
            Host.With(TalentForgePlugin.Language, "pt", () =>
            {
                StandIn.RunFrame(1.1f);
                Assert.Contains("Árvore de Talentos", Host.Texts());
                // The click on t0_s2 above leaves 199 of the 200 points.
                Assert.Contains("Pontos: 199 disponíveis  /  200 no total  (1 gastos)", Host.Texts());
                Assert.Equal(("Zerar", "Fechar", "One\nTwo=2"), (Loc.T("Respec"), Loc.T("Close"), Loc.T("Line")));
                Assert.Contains("* Todo 5º golpe de espada causa +75% de dano", TalentGraph.Nodes["t0_s11"].Describe());
            });
            Localization.instance.SetLanguage("Portuguese_Brazilian");
            Loc.Reload();
            Assert.Equal(("pt", "Zerar", "Fio Fino"), (Loc.Language, Loc.T("Respec"), Loc.T("Fine Edge")));
        }
        finally
        {
            File.Delete(file);
            Localization.instance.SetLanguage("English");
            Loc.Reload();
        }
        Assert.Equal("Respec", Loc.T("Respec"));
    }

    [Fact]
    public void EveryEffectAndTheButtonGetDrawnIcons()
    {
        _ = Host.Plugin;
        var shapes = new System.Collections.Generic.HashSet<string>();
        foreach (TalentEffect effect in System.Enum.GetValues(typeof(TalentEffect)))
        {
            Sprite sprite = IconFactory.Get(effect);
            Assert.Same(sprite, IconFactory.Get(effect));
            Color[] pixels = sprite.texture.GetPixels();
            Assert.Contains(pixels, p => p.a == 1f);
            Assert.Contains(pixels, p => p.a == 0f);
            Assert.True(shapes.Add(string.Join(",", pixels.Select(p => p.a.ToString("0.00")))), effect + " looks like another icon");
        }

        Host.Start();
        InventoryGui.instance.Show(null);
        Image arrow = InventoryGui.instance.GetComponentsInChildren<Button>(true).Last().GetComponent<Image>();
        Assert.Equal((96, 1f, 0f), (arrow.sprite.texture.width, arrow.sprite.texture.GetPixel(48, 74).a, arrow.sprite.texture.GetPixel(2, 2).a));
    }
}
