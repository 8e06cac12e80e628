/*
 * Drives the talent window through its own controls: clicks that take or refund nodes, hover
 * previews, search highlighting, pan and zoom limits, and build slots with export and import
 * codes. The info line and the points line show the outcome of each action.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalentForge.Tests;

public class WindowTests
{
    [Fact]
    public void LeftClickTakesANodeOrSaysWhyNot()
    {
        Player player = Host.OpenWindow();
        Host.ClickNode("t0_s2");
        // Level 100 at 2 points per level gives 200 points.
        Assert.Equal("Points: 199 available  /  200 total  (1 spent)", Host.PointsLine());
        Assert.Equal("Fine Edge taken: +2% sword damage.", Host.Info());
        // The allocation is saved under the custom key as a comma-separated list of IDs.
        Assert.Equal("t0_s2", player.m_customData[TalentState.CustomKey]);

        Host.ClickNode("origin");
        Assert.Equal("The origin is always yours.", Host.Info());
        Host.ClickNode("t0_s2");
        Assert.Equal("Fine Edge is already taken.", Host.Info());
        Host.ClickNode("t0_s5");
        Assert.Equal("Keen Blade is not connected to your tree yet.", Host.Info());
        Host.ClickNode("t0_s3");
        // Each click on Duelist adds one rank.
        for (int rank = 1; rank <= 3; rank++) Host.ClickNode("t0_s4");
        Assert.Equal("Duelist rank 3/3: +3% sword damage, +3% melee damage per rank.", Host.Info());
        Host.ClickNode("t0_s4");
        Assert.Equal("Duelist is already at its maximum rank (3).", Host.Info());
        Assert.Equal("3/3", Host.Node("t0_s4").RankText.text);

        Host.With(TalentForgePlugin.PointsPerLevel, 0, () =>
        {
            Host.ClickNode("t1_s2");
            // Each Duelist rank costs 2 points, so with 0 points per level the player has 0 − (1 +
            // 1 + 3 × 2) = −8.
            Assert.Equal("Not enough points for Quick Stab (needs 1, you have -8).", Host.Info());
        });
        // The failed take changes nothing, and ranks are stored as repeated IDs.
        Assert.Equal("t0_s2,t0_s3,t0_s4,t0_s4,t0_s4", player.m_customData[TalentState.CustomKey]);
    }

    [Fact]
    public void RightClickRefundsUnlessOtherNodesHangOnIt()
    {
        Player player = Host.OpenWindow();
        Host.TakeSpine(player, 0, 4);
        Host.Take(player, "t0_s4");
        Host.ClickNode("t0_s3", true);
        // Steel Nerve cannot be refunded while Duelist depends on it.
        Assert.Equal("Steel Nerve holds up other nodes. Refund those first, or use Respec.", Host.Info());
        Host.ClickNode("t0_s4", true);
        // A right click removes one rank, so Duelist goes from 2/3 to 1/3 and refunds 2 points.
        Assert.Equal("Duelist refunded (2 point(s) back).", Host.Info());
        Assert.Equal("1/3", Host.Node("t0_s4").RankText.text);
        Host.ClickNode("t0_s4", true);
        Host.ClickNode("t0_s3", true);
        // Once Duelist's last rank is gone, Steel Nerve can be refunded.
        Assert.Equal("t0_s2", player.m_customData[TalentState.CustomKey]);
        Host.ClickNode("t0_s3", true);
        Assert.Equal("Steel Nerve is not taken.", Host.Info());

        Host.Take(player, "t0_s3");
        Host.Click("Respec");
        Assert.Equal("All nodes were refunded.", Host.Info());
        // Respec removes the custom key altogether and gives back all 200 points.
        Assert.False(player.m_customData.ContainsKey(TalentState.CustomKey));
        Assert.Equal("Points: 200 available  /  200 total  (0 spent)", Host.PointsLine());
    }

    [Fact]
    public void HoveringShowsTheNodeAndPreviewsItInTheTotals()
    {
        Player player = Host.OpenWindow();
        Host.ClickNode("t0_s2");
        Host.Node("t0_s3").OnPointerEnter(Host.Left);
        // Hovering shows the name, kind and cost, the effect, and a status line for what a click
        // would do.
        Assert.Equal("Steel Nerve  [Minor, 1 point]\n+2% armor from equipped items\nAvailable - click to take", Host.Info());
        string totals = Host.Texts().First(t => t.StartsWith("<color=#ffd966>Totals"));
        Assert.Contains("\nsword damage: +2%", totals);
        // A node that is not yet taken appears in the totals at its current value, with the gain
        // it would add in green.
        Assert.Contains("\narmor from equipped items: +0% <color=#7CFC00>(+2%)</color>", totals);

        Host.Node("t0_s11").OnPointerEnter(Host.Left);
        Assert.EndsWith("* Every 5th sword hit deals +75% damage\nLocked - take a connected node first", Host.Info());
        Assert.Contains("<color=#7CFC00>* Every 5th sword hit deals +75% damage</color>", Host.Texts().First(t => t.StartsWith("<color=#ffd966>")));
        Host.Node("t0_s2").OnPointerEnter(Host.Left);
        Assert.EndsWith("Taken (right click to refund)", Host.Info());

        Host.Node("t0_s2").OnPointerExit(Host.Left);
        Assert.Equal("Fine Edge taken: +2% sword damage.", Host.Info());
        // Leaving the node brings back the last action's message and removes the green preview.
        Assert.DoesNotContain("7CFC00", Host.Texts().First(t => t.StartsWith("<color=#ffd966>")));
    }

    [Fact]
    public void SearchLightsMatchesAndDimsTheRest()
    {
        Host.OpenWindow();
        var search = Host.Input("Search...");
        foreach (string text in new[] { "Fine edge", "SWORD DAMAGE", "every 5th sword" })
        {
            search.text = text;
            // Search ignores case and matches the node name, the effect text or the perk sentence.
            // A matching ring turns yellow, and a node that does not match drops to 0.2 alpha on
            // both its fill and its ring.
            Assert.Equal(new Color(1f, 0.95f, 0.4f, 1f), Host.Node(text == "Fine edge" ? "t0_s2" : text == "every 5th sword" ? "t0_s11" : "t0_s5").Ring.color);
            Assert.Equal(0.2f, Host.Node("t1_s3").Fill.color.a);
            Assert.Equal(0.2f, Host.Node("t1_s3").Ring.color.a);
        }
        search.text = "";
        // Clearing the search brings the default dark ring back.
        Assert.Equal(new Color(0f, 0f, 0f, 0.85f), Host.Node("t1_s3").Ring.color);

        Host.With(TalentForgePlugin.Language, "pt", () =>
        {
            // After switching to "pt", one frame of 1.1 seconds passes and the search box is
            // fetched again. Portuguese names and effect texts then match.
            StandIn.RunFrame(1.1f);
            search = Host.Input("Search...");
            search.text = "fio fino";
            Assert.Equal(1f, Host.Node("t0_s2").Ring.color.a);
            Assert.Equal(0.2f, Host.Node("t0_s3").Ring.color.a);
            search.text = "dano de espada";
            Assert.Equal(1f, Host.Node("t0_s2").Ring.color.a);
        });
    }

    [Fact]
    public void PanAndZoomStayWithinTheirLimits()
    {
        Host.OpenWindow();
        PanZoom pan = Host.Front.GetComponentInChildren<PanZoom>();
        RectTransform content = pan.Content;
        // The view opens at scale 0.16 with labels hidden.
        Assert.Equal(0.16f, content.localScale.x);
        Assert.False(pan.Labels.activeSelf);

        pan.OnDrag(new PointerEventData { delta = new Vector2(30f, -10f) });
        Assert.Equal(new Vector2(30f, -10f), content.anchoredPosition);
        Host.Click("Center view");
        Assert.Equal(Vector2.zero, content.anchoredPosition);

        // The wheel zooms about the pointer: 100 units right of the viewport's centre stays put.
        pan.OnScroll(new PointerEventData { position = new Vector2(1060f, 562f), scrollDelta = new Vector2(0f, 1f) });
        Assert.Equal(0.2f, content.localScale.x, 4);
        Assert.Equal(-25f, content.anchoredPosition.x, 3);
        // A scroll step this small leaves the scale unchanged.
        pan.OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, 0.0001f) });
        Assert.Equal(0.2f, content.localScale.x, 4);

        for (int i = 0; i < 3; i++) Host.Click("+");
        // Three "+" clicks give 0.2 × 1.25³ = 0.390625, still without labels. The fourth click
        // shows the labels.
        Assert.Equal(0.390625f, content.localScale.x, 4);
        Assert.False(pan.Labels.activeSelf);
        Host.Click("+");
        Assert.True(pan.Labels.activeSelf);
        for (int i = 0; i < 20; i++) Host.Click("+");
        Assert.Equal(1.6f, content.localScale.x, 4);
        for (int i = 0; i < 30; i++) Host.Click("-");
        // Zoom is clamped between 0.1 and 1.6. Center view puts back both the scale and the
        // position.
        Assert.Equal(0.1f, content.localScale.x, 4);
        Assert.False(pan.Labels.activeSelf);
        Host.Click("Center view");
        Assert.Equal(0.16f, content.localScale.x);
    }

    [Fact]
    public void BuildsSaveLoadExportAndImport()
    {
        Player player = Host.OpenWindow();
        Host.Take(player, "t0_s2", "t0_s3");
        Host.Click("Builds");
        Host.Input("Build name").text = "Duel|ist";
        Host.ButtonsLabelled("Save")[0].OnPointerClick(Host.Left);
        Host.Input("Build name").text = " ";
        Host.ButtonsLabelled("Save")[1].OnPointerClick(Host.Left);
        string[] texts = Host.Texts();
        // The "|" is taken out of the name, and a blank name becomes "Build" followed by the slot
        // number.
        Assert.Contains("Slot 1: Duelist (2 nodes, 2 points)", texts);
        Assert.Contains("Slot 2: Build 2 (2 nodes, 2 points)", texts);
        Assert.Contains("Slot 3: (empty)", texts);
        Assert.Contains("Saved the build in slot 2.", texts);

        Host.ButtonsLabelled("Load")[2].OnPointerClick(Host.Left);
        Assert.Contains("That slot is empty.", Host.Texts());
        TalentActions.Respec(player);
        // Loading slot 1 after Respec brings its nodes back.
        Host.ButtonsLabelled("Load")[0].OnPointerClick(Host.Left);
        Assert.Equal("t0_s2,t0_s3", player.m_customData[TalentState.CustomKey]);
        Assert.Equal("Build loaded.", Host.Info());

        var code = Host.Input("Paste a code here");
        Host.Click("Export");
        // An export code is "TF1:" followed by the saved allocation.
        Assert.Equal("TF1:t0_s2,t0_s3", code.text);
        // A code is rejected without the prefix, with an unknown ID, or when its node has no
        // connection.
        foreach (string bad in new[] { "t0_s2", "TF1:bogus", "TF1:t0_s3" })
        {
            code.text = bad;
            Host.Click("Import");
            Assert.Contains("Invalid code.", Host.Texts());
        }
        code.text = "TF1:t1_s2,t1_s3,t0_s3,t0_s5";
        Host.Click("Import");
        // Importing replaces the current allocation. Of this code only t1_s2 and t1_s3 are kept,
        // because t0_s3 lacks t0_s2 and t0_s5 has no connection.
        Assert.Equal("t1_s2,t1_s3", player.m_customData[TalentState.CustomKey]);
        Host.With(TalentForgePlugin.PointsPerLevel, 0, () =>
        {
            code.text = "TF1:t0_s2";
            Host.Click("Import");
            Assert.Contains("Not enough points for that build.", Host.Texts());
        });
        // An import the player cannot pay for leaves the old allocation in place.
        Assert.Equal("t1_s2,t1_s3", player.m_customData[TalentState.CustomKey]);
    }
}
