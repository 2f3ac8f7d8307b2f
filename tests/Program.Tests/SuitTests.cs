/*
 * Tests the Whistleblower suit: store registration from config, no registration when it is
 * disabled or its bundle is missing, the replacement body built when a player switches suit, neck,
 * head and finger posing, MoreCompany cosmetics placed on its bones, and an out-of-range held-item
 * slot. Wear switches the suit and steps two frames before asking ModelReplacementAPI for the
 * body. Restart rewrites the .cfg and destroys the running plugin so LoadPlugins reads the new
 * text. Every test that edits config restores the original text in finally.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using LGUEmotes;
using ModelReplacement;
using ModelReplacement.Patches;
using MoreCompany.Cosmetics;
using StandIns;
using TooManyEmotes;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Program.Tests;

public sealed class SuitTests : IDisposable
{
    public void Dispose() => World.End();

    /// <summary>
    /// FindIndex gives -1 when no unlockable has that name.
    /// </summary>
    private static int WhistleblowerId() =>
        StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Whistleblower");

    private static BodyReplacementBase Wear(int player)
    {
        GameScene.SwitchSuit(player, WhistleblowerId());
        Frames.Step();
        Frames.Step();
        ModelReplacementAPI.GetPlayerModelReplacement(GameScene.Player(player), out var body);
        return body;
    }

    /// <summary>
    /// Uses the first Animator, inactive ones included, for both the live model and the prefab, so
    /// their bones are read the same way.
    /// </summary>
    private static Transform Bone(GameObject root, HumanBodyBones bone) =>
        root.GetComponentInChildren<Animator>(true).GetBoneTransform(bone);

    private static Transform PlayerBone(PlayerControllerB player, string name) =>
        player.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    private static readonly string Cfg = Path.Combine(World.ConfigDir, Plugin.PluginGuid + ".cfg");

    /// <summary>
    /// Starts the plug-in again, as the next game start would, with this config text.
    /// </summary>
    private static void Restart(string config)
    {
        File.WriteAllText(Cfg, config);
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
        World.LoadPlugins();
    }

    [Fact]
    public void J7_An_enabled_suit_is_in_the_store_at_its_configured_price_with_its_model()
    {
        World.LoadPlugins();
        // The suit must appear as a ship upgrade at 60 with the rack material.
        Assert.Contains(Unlockables.registeredUnlockables, u => u.unlockable.unlockableName == "Whistleblower"
            && u.price == 60 && u.storeType == StoreType.ShipUpgrade && u.unlockable.suitMaterial.name == "WhistleblowerRack");
        Assert.NotNull(Suits.ModelPrefabFor(typeof(WhistleblowerBodyReplacement)));

        var original = File.ReadAllText(Cfg);
        try
        {
            Restart(original.Replace("Price = 60", "Price = 75"));
            // Assumes the restart appended the suit last.
            Assert.Equal(75, Unlockables.registeredUnlockables.Last().price);
        }
        finally
        {
            Restart(original);
        }
    }

    [Fact]
    public void A_disabled_suit_or_a_missing_bundle_registers_nothing()
    {
        World.LoadPlugins();
        var original = File.ReadAllText(Cfg);
        var bundle = Path.Combine(AppContext.BaseDirectory, "whistleblower.bundle");
        // Baseline count after a normal load; neither broken start may add to it.
        int count = Unlockables.registeredUnlockables.Count;
        try
        {
            Restart(original.Replace("Enabled = true", "Enabled = false"));
            Assert.Equal(count, Unlockables.registeredUnlockables.Count);

            // With the bundle moved away, start-up only logs that it is missing.
            File.Move(bundle, bundle + ".away");
            Restart(original);
            Assert.Equal(count, Unlockables.registeredUnlockables.Count);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("whistleblower.bundle not found"));
        }
        finally
        {
            // Moves it back only if it was moved, so a failure earlier does not throw here.
            if (File.Exists(bundle + ".away"))
                File.Move(bundle + ".away", bundle);
            Restart(original);
        }
    }

    [Fact]
    public void J8_The_Whistleblower_body_is_built_pruned_and_posed_with_neck_and_fingers()
    {
        World.Host();
        var player = GameScene.Player(0);
        var body = Wear(0);
        Assert.IsType<WhistleblowerBodyReplacement>(body);
        // The vanilla model is switched off while the suit body is worn.
        Assert.False(player.thisPlayerModel.enabled);
        Assert.EndsWith("_Sanitized", body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.name);
        // The first-person view model keeps only the WBBody renderer.
        Assert.Equal(new[] { "WBBody" }, body.replacementViewModel.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name));

        var prefab = Suits.ModelPrefabFor(typeof(WhistleblowerBodyReplacement));
        // Twists the player's neck bone 40° in yaw; the suit spreads this as 20° at the neck and
        // the full 40° at the head.
        PlayerBone(player, "spine.004").localRotation *= Quaternion.Euler(0f, 40f, 0f);
        // The wave emote bends the right index finger's middle joint 30° from its bind pose within
        // 0.5 s.
        EmoteControllerPlayer.EnsureForPlayer(player).PerformEmote("Wave");
        Frames.Run(0.5f);

        Assert.Equal(20f, Angle(body.replacementModel, prefab, HumanBodyBones.Neck), 1);
        Assert.Equal(40f, Angle(body.replacementModel, prefab, HumanBodyBones.Head), 1);
        var intermediate = Bone(body.replacementModel, HumanBodyBones.RightIndexIntermediate);
        var bind = Bone(prefab, HumanBodyBones.RightIndexIntermediate);
        Assert.Equal(30f, Quaternion.Angle(bind.localRotation, intermediate.localRotation), 1);

        // Compares a bone's rotation in the upper chest's frame between the bind-pose prefab and
        // the live model, so body orientation does not affect the angle.
        static float Angle(GameObject model, GameObject prefab, HumanBodyBones bone)
        {
            Quaternion InChest(GameObject root) =>
                Quaternion.Inverse(Bone(root, HumanBodyBones.UpperChest).rotation) * Bone(root, bone).rotation;
            return Quaternion.Angle(InChest(prefab), InChest(model));
        }
    }

    [Fact]
    public void J9_A_MoreCompany_cosmetic_is_detached_and_placed_on_the_suit_bodys_bone()
    {
        World.Host();
        NetworkManager.Singleton.AddInProcessClient(1);
        var player = GameScene.Player(1);
        var body = Wear(1);
        // The cosmetic is applied on player 1, a remote player, on the vanilla rig.
        var application = player.transform.Find("ScavengerModel/metarig").gameObject.AddComponent<CosmeticApplication>();
        application.ApplyCosmetic("hat", true);
        Frames.Step();

        var hat = application.spawnedCosmetics.Single();
        var head = Bone(body.replacementModel, HumanBodyBones.Head);
        // The hat is unparented and placed by hand: at the head bone, rotated by the inverse of a
        // 90° yaw, and scaled to 0.38 of the registry instance.
        Assert.Null(hat.transform.parent);
        Assert.True(hat.gameObject.activeSelf);
        Assert.Equal(head.position, hat.transform.position);
        Assert.Equal(head.rotation * Quaternion.Inverse(Quaternion.Euler(0f, 90f, 0f)), hat.transform.rotation);
        Assert.Equal(CosmeticRegistry.cosmeticInstances["hat"].transform.localScale * 0.38f, hat.transform.localScale);

        // On death the API moves the cosmetics to the ragdoll; the living body's hat is hidden.
        player.KillPlayer(Vector3.zero);
        // Points the body at the dead body and makes the ragdoll avatar its cosmetic avatar, so
        // the suit treats the ragdoll as the cosmetic carrier.
        body.replacementDeadBody = player.deadBody.gameObject;
        body.cosmeticAvatar = body.ragdollAvatar;
        var ragdoll = player.deadBody.gameObject.AddComponent<CosmeticApplication>();
        ragdoll.ApplyCosmetic("hat", true);
        Frames.Step();
        Assert.False(hat.gameObject.activeSelf);
        Assert.True(ragdoll.spawnedCosmetics.Single().gameObject.activeSelf);
    }

    [Fact]
    public void The_local_players_own_cosmetics_show_only_when_seen_from_outside()
    {
        World.Host();
        var player = GameScene.Player(0);
        Wear(0);
        // The selection list is static, so finally clears it for later tests.
        CosmeticRegistry.locallySelectedCosmetics.Add("chestplate");
        try
        {
            Frames.Step();
            var chestplate = player.GetComponentInChildren<CosmeticApplication>().spawnedCosmetics.Single();
            // Seen from the player's own camera, the chestplate stays hidden.
            Assert.False(chestplate.gameObject.activeSelf);

            // Any other active camera counts as an outside view and shows it.
            StartOfRound.Instance.activeCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            Frames.Step();
            Assert.True(chestplate.gameObject.activeSelf);

            // Picking another cosmetic in its place spawns it.
            CosmeticRegistry.locallySelectedCosmetics[0] = "hat";
            Frames.Step();
            Assert.Contains("hat", player.GetComponentInChildren<CosmeticApplication>().spawnedCosmeticsIds);
        }
        finally
        {
            CosmeticRegistry.locallySelectedCosmetics.Clear();
        }
    }

    [Fact]
    public void J10_A_held_item_slot_past_the_end_reads_as_no_item()
    {
        World.Host();
        var player = GameScene.Player(0);
        var body = Wear(0);
        // One past the last slot.
        player.currentItemSlot = player.ItemSlots.Length;
        body.UpdateItemTransform();
        LocateHeldObjectsOnModelReplacementPatch.LateUpdatePatch(player);
        // The held item reads as null and no exception is thrown.
        Assert.Null(body.lastHeldItem);
    }
}
