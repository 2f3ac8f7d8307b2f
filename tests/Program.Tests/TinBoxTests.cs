/*
 * Tests the tin box: on a landed ship, three presses make the host send a fixed message sequence,
 * summon Drabeno, and spend the box, and a client copy follows those messages. HostWithBoxInHand
 * starts a host with in-process client 1, lands, and gives player 0 a box. Press uses the item and
 * then runs 0.8 s, which the second test shows is enough for each press to count.
 */
using System;
using System.Linq;
using MelleDor;
using MelleDor.Items;
using StandIns;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Modules.Drabeno;

namespace Program.Tests;

public sealed class TinBoxTests : IDisposable
{
    public void Dispose() => World.End();

    private static TinBoxItem HostWithBoxInHand()
    {
        World.Host();
        NetworkManager.Singleton.AddInProcessClient(1);
        GameScene.Land();
        var box = (TinBoxItem)GameScene.SpawnItem(TinBoxRegistry.ItemProperties, Vector3.zero);
        GameScene.Give(0, box);
        Frames.Step();
        return box;
    }

    private static void Press(int times)
    {
        for (int i = 0; i < times; i++)
        {
            GameScene.Use(0);
            World.Run(0.8f);
        }
    }

    [Fact]
    public void J2_Three_presses_beam_to_a_portal_summon_Drabeno_and_spend_the_box_on_host_and_client()
    {
        var box = HostWithBoxInHand();
        var boxId = box.NetworkObjectId;
        // Three presses hand the box off: it leaves the player's slot.
        Press(3);
        Assert.Null(GameScene.Player(0).ItemSlots[0]);
        // Five more seconds for the portal and the summon.
        World.Run(5f);

        Assert.True(box.IsSpent);
        // A spent box is worth 0.
        Assert.Equal(0, box.scrapValue);
        Assert.True(DrabenoSummonRegistry.IsDrabenoActiveOnMoon());
        var drabeno = GameObject.Find("Drabeno");
        Assert.NotNull(drabeno);
        var beam = box.GetComponentInChildren<LineRenderer>(true);
        // The beam ends 1.15 above Drabeno's position.
        Assert.Equal(drabeno.transform.position + Vector3.up * 1.15f, beam.GetPosition(beam.positionCount - 1));
        // The prefix matches every tin box message in send order; the third press sends FinalHit,
        // not a third Shake.
        var sent = Wire.Sent("MelleDor.TinBox.");
        Assert.Equal(
            new[] { "Shake", "Shake", "FinalHit", "StartVibrate", "OpenTrayBeam", "MarkSpent" },
            sent.Select(m => m.Name.Substring("MelleDor.TinBox.".Length)));
        World.End();

        // The client's copy of the same box follows the host's broadcasts to the spent state.
        World.Client(1);
        var copy = UnityEngine.Object.Instantiate(TinBoxRegistry.Prefab).GetComponent<TinBoxItem>();
        // Spawned under the host's id, so messages addressed to that id reach this copy.
        NetworkManager.Singleton.SpawnManager.SpawnSceneObject(copy.NetworkObject, boxId, 0);
        Wire.DeliverAll(sent);
        World.Run(1f);
        Assert.True(copy.IsSpent);
        Assert.False(copy.grabbable);
    }

    [Fact]
    public void Presses_before_landing_within_the_debounce_or_while_Drabeno_hunts_do_not_count()
    {
        World.Host();
        NetworkManager.Singleton.AddInProcessClient(1);
        var box = (TinBoxItem)GameScene.SpawnItem(TinBoxRegistry.ItemProperties, Vector3.zero);
        GameScene.Give(0, box);
        // Before landing, a press sends nothing.
        Press(1);
        Assert.Empty(Wire.Sent("MelleDor.TinBox."));

        GameScene.Land();
        GameScene.Use(0);
        // A second use with no wait falls inside the debounce, so only one Shake goes out.
        GameScene.Use(0);
        World.Run(0.8f);
        Assert.Single(Wire.Sent("MelleDor.TinBox.Shake"));

        DrabenoSummonRegistry.TryResolvePortalSpotNear(Vector3.zero, GameScene.Player(1), out var spot);
        // With Drabeno summoned for player 1 and hunting, later presses are ignored.
        Assert.True(DrabenoSummonRegistry.TrySummonDrabenoAtPortal(spot, GameScene.Player(1)));
        Press(2);
        Assert.Single(Wire.Sent("MelleDor.TinBox.Shake"));
        Assert.False(box.IsSpent);
    }

    [Fact]
    public void A_client_trusts_only_the_server_and_a_late_joiner_learns_a_spent_box()
    {
        World.Client(1);
        var copy = UnityEngine.Object.Instantiate(TinBoxRegistry.Prefab).GetComponent<TinBoxItem>();
        NetworkManager.Singleton.SpawnManager.SpawnSceneObject(copy.NetworkObject, 77, 0);
        // On spawn the client asks the server whether the box is already spent.
        Assert.Contains(NetworkManager.Singleton.CustomMessagingManager.Outbox,
            m => m.Name == "MelleDor.TinBox.StateSyncReq" && m.TargetClientId == NetworkManager.ServerClientId);

        // The MarkSpent payload is the box's network object id as a ulong.
        var spent = Wire.Bytes(77UL);
        // Sent from client 2, it is ignored; only the server's copy marks the box spent.
        NetworkManager.Singleton.CustomMessagingManager.Deliver("MelleDor.TinBox.MarkSpent", 2, spent);
        Assert.False(copy.IsSpent);
        NetworkManager.Singleton.CustomMessagingManager.Deliver("MelleDor.TinBox.MarkSpent", NetworkManager.ServerClientId, spent);
        Assert.True(copy.IsSpent);
    }
}
