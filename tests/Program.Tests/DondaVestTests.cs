/*
 * Tests the vest item end to end: equipping it, splitting damage between shield and health,
 * broadcasting shield state to a client, checking client reports, syncing a late joiner, and the
 * math for the damage split and the torso basis. Each test starts its own world with World.Host or
 * World.Client. xUnit calls Dispose after every test, and World.End there tears the world down.
 * The first test also ends its host midway, so it can replay the captured ShieldState messages as
 * a client.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using MelleDor.Items;
using StandIns;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Program.Tests;

public sealed class DondaVestTests : IDisposable
{
    public void Dispose() => World.End();

    /// <summary>
    /// Spawns a vest at the origin, gives it to the player and uses it, then steps one frame; the
    /// tests read the shield and the worn model only after that step.
    /// </summary>
    private static void Equip(int player)
    {
        GameScene.Give(player, GameScene.SpawnItem(DondaVestRegistry.ItemProperties, Vector3.zero));
        GameScene.Use(player);
        Frames.Step();
    }

    /// <summary>
    /// Includes inactive children, so a hidden vest is still found; returns null once the worn
    /// object is gone, which the death check relies on.
    /// </summary>
    private static Transform WornVest(PlayerControllerB player) =>
        player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ZENRIRIX_DondaVestWorn");

    [Fact]
    public void J3_A_worn_vest_soaks_hits_reaches_the_client_and_clears_on_death_and_reset()
    {
        World.Host();
        NetworkManager.Singleton.AddInProcessClient(1);
        var host = GameScene.Player(0);
        Equip(0);
        Assert.Equal(100, DondaVestShieldManager.GetShieldHp(0));
        // Equipping consumes the item, so the first slot is empty while the vest is worn.
        Assert.Null(host.ItemSlots[0]);

        // A 30 hit against a 100 shield is fully absorbed: shield 70, health still 100.
        GameScene.Damage(0, 30);
        Assert.Equal((70, 100), (DondaVestShieldManager.GetShieldHp(0), host.health));
        // A 90 hit against 70 of shield breaks it and passes 20 on: health 100 - 20 = 80.
        GameScene.Damage(0, 90);
        Assert.Equal((0, 80), (DondaVestShieldManager.GetShieldHp(0), host.health));
        Assert.Equal("DONDA VEST BROKEN", HUDManager.Instance.lastTipHeader);
        // Captured before World.End so the same broadcasts can be replayed once this process
        // becomes a client.
        var states = Wire.Sent("ZENRIRIX.DondaVest.ShieldState");

        Equip(0);
        // Re-equips first so that death has a live shield to clear.
        GameScene.Kill(0);
        Assert.Equal(0, DondaVestShieldManager.GetShieldHp(0));
        GameScene.ResetShip();
        Equip(0);
        // A ship reset on its own also clears a freshly equipped shield.
        GameScene.ResetShip();
        Assert.False(DondaVestShieldManager.HasAnyActiveShields);
        World.End();

        // The client mirrors each state the host broadcast: equipped at 100, then 70 after the hit.
        World.Client(1);
        Wire.DeliverAll(states.Take(2));
        Assert.Equal(70, DondaVestShieldManager.GetShieldHp(0));
        // The later states cover the break, death and resets, and they leave player 0 at 0.
        Wire.DeliverAll(states.Skip(2));
        Assert.Equal(0, DondaVestShieldManager.GetShieldHp(0));
    }

    [Fact]
    public void J4_The_worn_vest_sits_on_the_torso_and_follows_the_body_it_is_drawn_with()
    {
        World.Host();
        var player = GameScene.Player(0);
        Equip(0);
        var vest = WornVest(player);
        Assert.Equal("spine.003", vest.parent.name);
        var hips = player.transform.Find("ScavengerModel/metarig/spine").position;
        var neck = player.GetComponentsInChildren<Transform>().First(t => t.name == "spine.004").position;
        Assert.InRange(vest.position.y, hips.y, neck.y);
        Assert.True(vest.GetComponentInChildren<Renderer>().enabled);
        Assert.Empty(vest.GetComponentsInChildren<Collider>());

        // The local body drawn only for other cameras puts the vest on the same hidden layer.
        player.thisPlayerModel.gameObject.layer = 23;
        Frames.Step();
        Assert.Equal(23, vest.gameObject.layer);

        // Death takes the vest off.
        GameScene.Kill(0);
        Frames.Step();
        Assert.Null(WornVest(player));
    }

    [Fact]
    public void A_client_report_can_lower_the_shield_but_never_raise_it()
    {
        World.Host();
        NetworkManager.Singleton.AddInProcessClient(1);
        var vest = GameScene.SpawnItem(DondaVestRegistry.ItemProperties, Vector3.zero);
        GameScene.Give(1, vest);
        var messaging = NetworkManager.Singleton.CustomMessagingManager;
        // Client 1 asks to equip by sending the vest's network object id; the host starts that
        // player's shield at the full 100.
        messaging.Deliver("ZENRIRIX.DondaVest.EquipReq", 1, Wire.Bytes(vest.NetworkObjectId));
        Assert.Equal(100, DondaVestShieldManager.GetShieldHp(1));
        messaging.Deliver("ZENRIRIX.DondaVest.ShieldReport", 1, Wire.Bytes(40));
        // A report of 70 after 40 would raise the shield, so it is ignored and 40 stays.
        messaging.Deliver("ZENRIRIX.DondaVest.ShieldReport", 1, Wire.Bytes(70));
        Assert.Equal(40, DondaVestShieldManager.GetShieldHp(1));
        // A negative report lands as 0, so reports are clamped at zero.
        messaging.Deliver("ZENRIRIX.DondaVest.ShieldReport", 1, Wire.Bytes(-5));
        Assert.Equal(0, DondaVestShieldManager.GetShieldHp(1));
    }

    [Fact]
    public void A_late_joiner_is_sent_every_live_shield()
    {
        World.Host();
        Equip(0);
        NetworkManager.Singleton.AddInProcessClient(1);
        // A sync request from client 1 makes the host answer with a ShieldState for each live
        // shield, here only player 0's.
        NetworkManager.Singleton.CustomMessagingManager.Deliver("ZENRIRIX.DondaVest.SyncReq", 1, Wire.Bytes((byte)1));
        var states = Wire.Sent("ZENRIRIX.DondaVest.ShieldState");
        World.End();

        World.Client(1);
        Wire.DeliverAll(states);
        Assert.Equal(100, DondaVestShieldManager.GetShieldHp(0));
    }

    [Fact]
    public void The_shield_takes_what_it_can_and_passes_the_overflow_on()
    {
        // Worked splits: (100, 30) gives (70, 0); (30, 30) empties the shield exactly; (30, 50)
        // gives (0, 20).
        Assert.Equal((70, 0), Split(100, 30));
        Assert.Equal((0, 0), Split(30, 30));
        Assert.Equal((0, 20), Split(30, 50));

        static (int, int) Split(int shield, int damage)
        {
            var result = DondaVestShieldMath.ApplyDamage(shield, damage);
            return (result.NewShieldHp, result.RemainingHealthDamage);
        }
    }

    [Fact]
    public void The_torso_basis_is_orthonormal_and_turns_round_under_a_mirror()
    {
        var hips = new DondaVestShieldMath.Vec3(0f, 1f, 0f);
        var neck = new DondaVestShieldMath.Vec3(0.05f, 1.5f, 0f);
        var leftArm = new DondaVestShieldMath.Vec3(-0.2f, 1.45f, 0.03f);
        var rightArm = new DondaVestShieldMath.Vec3(0.2f, 1.4f, -0.03f);
        // The last argument is a sign; with 1f forward points roughly along +z for these arm
        // positions.
        var basis = DondaVestShieldMath.BuildOrthonormalTorsoBasis(hips, neck, leftArm, rightArm, 1f);
        Vector3 right = V(basis.RightB), up = V(basis.UpB), forward = V(basis.ForwardB);
        Assert.Equal(0f, Vector3.Dot(right, up), 4);
        Assert.Equal(0f, Vector3.Dot(up, forward), 4);
        Assert.Equal(1f, right.magnitude, 4);
        Assert.Equal(1f, forward.magnitude, 4);
        Assert.True(forward.z > 0.9f);
        // TorsoHeight is the hips-to-neck distance: sqrt(0.05² + 0.5²) ≈ 0.5025.
        Assert.Equal((V(neck) - V(hips)).magnitude, basis.TorsoHeight, 4);

        var mirrored = DondaVestShieldMath.BuildOrthonormalTorsoBasis(hips, neck, leftArm, rightArm, -1f);
        // Flipping the sign reverses forward exactly.
        Assert.Equal(-forward, V(mirrored.ForwardB));

        static Vector3 V(DondaVestShieldMath.Vec3 v) => new Vector3(v.X, v.Y, v.Z);
    }
}
