/*
 * Plugin entry point. Awake binds the config entries for the two items, loads both asset sets and
 * registers both items, stores the spawn handler, then applies three Harmony patch classes. Config
 * entries are exposed as static properties that stay null until Awake has run.
 * DrabenoContentSessionPatches repeats the round-dependent setup on every StartOfRound.Awake and
 * clears session state after a disconnect. OnDestroy runs that same reset and then removes this
 * plugin's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MelleDor.Hud;
using MelleDor.Items;

namespace MelleDor;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.zenririx.ui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.zenririx.interactions", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class DrabenoContentPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id, so UnpatchSelf removes only patches made under this
    /// id.
    /// </summary>
    public const string PluginGuid = "com.branevex.bundycontent";
    public const string PluginName = "ZENRIRIX Drabeno Content";
    public const string PluginVersion = "1.0.1";

    private Harmony? _harmony;

    /// <summary>
    /// Null before Awake, which is why every logging call in these files goes through ?.
    /// </summary>
    internal static ManualLogSource? Log { get; private set; }
    internal static ConfigEntry<int>? TinBoxMinValue { get; private set; }
    internal static ConfigEntry<int>? TinBoxMaxValue { get; private set; }
    internal static ConfigEntry<float>? TinBoxWeight { get; private set; }
    internal static ConfigEntry<int>? TinBoxOffenseRarity { get; private set; }
    internal static ConfigEntry<int>? TinBoxExperimentationRarity { get; private set; }
    internal static ConfigEntry<int>? TinBoxOtherMoonsRarity { get; private set; }
    internal static ConfigEntry<int>? DondaVestShieldHp { get; private set; }
    internal static ConfigEntry<int>? DondaVestMinValue { get; private set; }
    internal static ConfigEntry<int>? DondaVestMaxValue { get; private set; }
    internal static ConfigEntry<float>? DondaVestWeight { get; private set; }
    internal static ConfigEntry<int>? DondaVestSpawnWeight { get; private set; }

    private void Awake()
    {
        Log = Logger;
        // Each Bind returns the value stored in the plugin's config file, or creates the entry
        // with the default shown if it is not there yet.
        TinBoxMinValue = Config.Bind(
            "The Tin Box",
            "MinScrapValue",
            90,
            "Minimum scrap credit value for The Tin Box.");
        TinBoxMaxValue = Config.Bind(
            "The Tin Box",
            "MaxScrapValue",
            145,
            "Maximum scrap credit value for The Tin Box.");
        TinBoxWeight = Config.Bind(
            "The Tin Box",
            "WeightMultiplier",
            1.15f,
            "Lethal Company item weight multiplier (1.15 ~ 16 lb).");
        TinBoxOffenseRarity = Config.Bind(
            "The Tin Box",
            "OffenseSpawnWeight",
            5,
            "Scrap spawn weight on Offense (0 = disabled).");
        TinBoxExperimentationRarity = Config.Bind(
            "The Tin Box",
            "ExperimentationSpawnWeight",
            5,
            "Scrap spawn weight on Experimentation (0 = disabled).");
        TinBoxOtherMoonsRarity = Config.Bind(
            "The Tin Box",
            "OtherMoonsSpawnWeight",
            5,
            "Scrap spawn weight on all other moons, including modded moons (0 = disabled).");

        // A separate config section keeps the vest's entries apart from the tin box entries in the
        // same file.
        DondaVestShieldHp = Config.Bind(
            "Donda Vest",
            "ShieldHP",
            100,
            "Damage absorbed by an equipped Donda Vest before it breaks and disappears.");
        DondaVestMinValue = Config.Bind(
            "Donda Vest",
            "MinScrapValue",
            45,
            "Minimum scrap credit value for the Donda Vest.");
        DondaVestMaxValue = Config.Bind(
            "Donda Vest",
            "MaxScrapValue",
            85,
            "Maximum scrap credit value for the Donda Vest.");
        DondaVestWeight = Config.Bind(
            "Donda Vest",
            "WeightMultiplier",
            1.08f,
            "Lethal Company item weight multiplier (1.08 ~ 8 lb).");
        DondaVestSpawnWeight = Config.Bind(
            "Donda Vest",
            "SpawnWeight",
            10,
            "Scrap spawn weight for the Donda Vest across all moons (0 = disabled).");

        // The bool returned by Load is not checked, so the registry calls that follow run even
        // when the bundle failed to load.
        DrabenoContentAssets.Load();
        TinBoxRegistry.EnsureRegistered();
        DondaVestAssets.Load();
        DondaVestRegistry.EnsureRegistered();
        // Stores the overlay handler even if the core signal type is not loaded yet; the
        // round-start postfix retries the hook later.
        CoreInteropBridge.SubscribeDrabenoSpawned(DrabenoSpawnOverlayController.OnDrabenoSpawnedForTarget);

        // Patch classes are applied one by one by type, so only these three classes are patched
        // under this id.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(DrabenoContentSessionPatches));
        _harmony.PatchAll(typeof(DondaVestShieldPatches));
        _harmony.PatchAll(typeof(DondaVestCosmeticPatches));
        Log.LogInfo($"{PluginName} {PluginVersion} initialized.");
    }

    private void OnDestroy()
    {
        // Same reset as the disconnect postfix, followed by removing this plugin's patches.
        DrabenoSpawnOverlayController.StopAndCleanup();
        TinBoxNetworkSync.Reset();
        DondaVestShieldManager.ResetAll();
        _harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Harmony postfixes that tie per-session setup and teardown to round start and disconnect.
/// </summary>
internal static class DrabenoContentSessionPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void OnStartOfRoundAwake()
    {
        // Retries the spawn-signal subscription; it does nothing once subscribed or while the core
        // type is still absent.
        CoreInteropBridge.TryHookDrabenoSpawnSignal();
        DondaVestRegistry.EnsureFallbackItemSfx(null);
        DondaVestRegistry.EnsureFallbackItemSfx(TinBoxRegistry.ItemProperties);
        // Runs on every StartOfRound.Awake, so these handler and instance set-up calls happen each
        // time a session starts, not once per process.
        TinBoxNetworkSync.EnsureHandlersRegistered();
        DondaVestShieldManager.EnsureHandlersRegistered();
        DrabenoSpawnOverlayController.EnsureInstance();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPostfix]
    private static void OnDisconnect()
    {
        // Runs after the game's Disconnect and clears overlay, sync and shield state, so none of
        // it carries into the next session.
        DrabenoSpawnOverlayController.StopAndCleanup();
        TinBoxNetworkSync.Reset();
        DondaVestShieldManager.ResetAll();
    }
}
