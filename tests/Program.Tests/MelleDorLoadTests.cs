/*
 * Checks that plugin start-up registers both scrap items and their network prefabs, patches
 * PlayerControllerB.DamagePlayer with a prefix owned by the plugin, and reads its values from the
 * .cfg file. SessionTests follows one session: round start creates the overlay controller, ending
 * the world clears shields and audio, and destroying the plugin removes its patch.
 * World.LoadPlugins runs before and after each load test, and after each session test, so every
 * test sees a freshly loaded plugin.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using MelleDor;
using MelleDor.Items;
using StandIns;
using UnityEngine;
using ZENRIRIXCore.Modules.Drabeno;
using Xunit;

namespace Program.Tests;

public sealed class MelleDorLoadTests : IDisposable
{
    public MelleDorLoadTests() => World.LoadPlugins();

    public void Dispose() => World.LoadPlugins();

    [Fact]
    public void J1_Awake_binds_config_registers_both_items_and_patches()
    {
        // The tin box must carry rarity 5 for OffenseLevel.
        Assert.Contains(Items.scrapItems, s => s.item.itemName == TinBoxRegistry.DisplayName
            && s.RarityFor(Levels.LevelTypes.OffenseLevel) == 5);
        Assert.Contains(Items.scrapItems, s => s.item.itemName == DondaVestRegistry.DisplayName);
        Assert.Contains(NetworkPrefabs.registeredPrefabs, p => p == TinBoxRegistry.Prefab);
        Assert.Contains(NetworkPrefabs.registeredPrefabs, p => p == DondaVestRegistry.Prefab);
        var damage = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer));
        // The prefix is identified by its owner being the plugin's GUID.
        Assert.Contains(Harmony.GetPatchInfo(damage).Prefixes, p => p.owner == DrabenoContentPlugin.PluginGuid);

        // A value changed in the .cfg is what the next start reads.
        var cfg = Path.Combine(World.ConfigDir, DrabenoContentPlugin.PluginGuid + ".cfg");
        // Edits the file text in place, so it depends on the exact "ShieldHP = 100" line being
        // present.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ShieldHP = 100", "ShieldHP = 40"));
        try
        {
            // Destroys the running instance so that LoadPlugins builds a new one, which reads the
            // edited file.
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[DrabenoContentPlugin.PluginGuid].Instance);
            World.LoadPlugins();
            Assert.Equal(40, DondaVestShieldManager.MaxShieldHp);
        }
        finally
        {
            // Restores 100 and reloads even if the assert fails, so later tests see the default.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ShieldHP = 40", "ShieldHP = 100"));
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[DrabenoContentPlugin.PluginGuid].Instance);
            World.LoadPlugins();
        }
    }
}

/// <summary>
/// Ends a hosted session and then destroys the plugin, checking that each step releases what round
/// start set up.
/// </summary>
public sealed class SessionTests : IDisposable
{
    public void Dispose() => World.LoadPlugins();

    [Fact]
    public void J6_Round_start_hooks_up_disconnect_clears_and_destroy_unpatches()
    {
        World.Host();
        Assert.NotNull(GameObject.Find("ZENRIRIX_DrabenoSpawnOverlayController"));
        GameScene.Give(0, GameScene.SpawnItem(DondaVestRegistry.ItemProperties, Vector3.zero));
        GameScene.Use(0);
        // A spawn signal for the local player 0, plus a frame, brings up the overlay.
        DrabenoSpawnedSignal.Raise(0);
        Frames.Step();
        Assert.True(DondaVestShieldManager.HasAnyActiveShields);
        Assert.NotNull(GameObject.Find("ZENRIRIX_DrabenoSpawnOverlay"));

        // Ending the session clears shields, removes the overlay and restores the audio level to
        // 0.
        World.End();
        Assert.False(DondaVestShieldManager.HasAnyActiveShields);
        Assert.Null(GameObject.Find("ZENRIRIX_DrabenoSpawnOverlay"));
        Assert.Equal(0f, SoundManager.Instance.DiageticMasterVolume);

        // Unity's Destroy is deferred to the end of the frame, hence the step before checking the
        // patches.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[DrabenoContentPlugin.PluginGuid].Instance);
        Frames.Step();
        var damage = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer));
        // GetPatchInfo gives null when no patches remain, so it falls back to an empty sequence.
        Assert.DoesNotContain(Harmony.GetPatchInfo(damage)?.Prefixes ?? Enumerable.Empty<Patch>(),
            p => p.owner == DrabenoContentPlugin.PluginGuid);
    }
}
