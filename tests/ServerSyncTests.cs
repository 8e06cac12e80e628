/*
 * Checks that talents outlive the player object. The server keeps each player's allocation in a
 * file in the config folder and gives it back on a new spawn, and a second object sharing the ZDO
 * reads the same talents.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TalentForge.Tests;

public class ServerSyncTests
{
    [Fact]
    public void TheServerRestoresClearedTalentsOnSpawn()
    {
        Player player = Host.Start();
        long id = player.GetPlayerID();
        Host.Take(player, "t0_s2", "t0_s3");
        // The line holds the player ID, then the node IDs.
        Assert.Contains($"{id}=t0_s2,t0_s3", File.ReadAllText(Path.Combine(Paths.ConfigPath, "TalentForge.server-talents.txt")));

        player = Game.instance.StandInSpawnPlayer(id);
        // A new object with the same ID gets the allocation back. SameAllocation ignores the order
        // of IDs.
        Assert.True(TalentState.SameAllocation("t0_s3,t0_s2", player.m_customData[TalentState.CustomKey]));
        Assert.Equal(new[] { "The server restored your talents." }, player.StandInMessages);

        player.OnSpawned();
        // A second OnSpawned does not post the message again.
        Assert.Single(player.StandInMessages);
    }

    [Fact]
    public void AnotherPlayerObjectReadsTheTalentsThroughTheZdo()
    {
        // As when the game loads the player's profile before spawning it.
        Player player = Host.Start();
        player.m_customData[TalentState.CustomKey] = "t0_s2,t0_s3";
        player.OnSpawned();
        var seen = new GameObject("Remote", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        seen.GetComponent<ZNetView>().StandInSetZDO(player.GetComponent<ZNetView>().GetZDO());
        seen.GetInventory().AddItem(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_name = "Helmet", m_armor = 10f } });
        // The remote copy gets Steel Nerve's +2% through the ZDO, so the helmet's 10 armor becomes
        // 10.2.
        Assert.Equal(10.2f, seen.GetBodyArmor(), 3);
    }
}
