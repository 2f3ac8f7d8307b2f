/*
 * Loads each suit listed in Suits.All from its own asset bundle next to the plugin's assembly,
 * stores the bundle's model prefab under the suit's body-replacement type, and registers the suit
 * both as a ship-store unlockable and as a ModelReplacement suit keyed by its store name. Config
 * entries are bound for every suit before the enabled check, so the config file lists disabled
 * suits too. Harmony patches are applied only after all suits have been processed.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using ModelReplacement;
using UnityEngine;

namespace LGUEmotes;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.lguemotes.suits";
    public const string PluginName = "LGUEmotes";
    public const string PluginVersion = "1.0.0";

    private const string PriceKey = "Price";

    private Harmony _harmony;

    internal static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Every suit's config entries are bound, then each enabled suit is loaded and registered;
    /// the patches are applied last.
    /// </summary>
    private void Awake()
    {
        // Log is set before any suit is registered because RegisterSuit reports every outcome
        // through it.
        Log = Logger;
        foreach (var suit in Suits.All)
            RegisterSuit(suit);

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(SuitCosmeticPatches));
        _harmony.PatchAll(typeof(SuitHeldItemPatches));
        Log.LogInfo($"{PluginName} {PluginVersion} initialized.");
    }

    /// <summary>
    /// A missing bundle, prefab or rack material is logged and skips that suit only.
    /// </summary>
    private void RegisterSuit(SuitDefinition suit)
    {
        var enabled = Config.Bind(suit.ConfigSection, suit.EnableKey, true, suit.EnableDescription);
        var price = Config.Bind(suit.ConfigSection, PriceKey, suit.DefaultPrice, suit.PriceDescription);
        if (!enabled.Value)
        {
            Log.LogInfo($"{suit.StoreName} is disabled in the config; not registered.");
            return;
        }

        // The bundle is looked up in the folder of the plugin's own assembly, for example a plugin
        // folder holding the DLL and whistleblower.bundle; if no directory can be taken from the
        // location, the file name is used as a relative path.
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty, suit.BundleFilename);
        // A missing file gives null without calling LoadFromFile, and a failed load also gives
        // null, so both cases reach the same skip.
        var bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
        if (bundle == null)
        {
            Log.LogError($"{suit.StoreName}: {suit.BundleFilename} not found beside the plugin; suit skipped.");
            return;
        }

        var prefab = bundle.LoadAsset<GameObject>(suit.PrefabName);
        var rackMaterial = bundle.LoadAsset<Material>(suit.RackMaterialName);
        if (prefab == null || rackMaterial == null)
        {
            Log.LogError($"{suit.StoreName}: {suit.PrefabName} or {suit.RackMaterialName} missing from {suit.BundleFilename}; suit skipped.");
            return;
        }

        // The prefab is stored under the body-replacement type, and Suits.ModelPrefabFor returns
        // null for that type until this line has run.
        Suits.SetModelPrefab(suit.BodyReplacement, prefab);
        var unlockable = new UnlockableItem
        {
            unlockableName = suit.StoreName,
            unlockableType = 0,
            suitMaterial = rackMaterial,
            alreadyUnlocked = false
        };
        // The configured price is read once here, so the value passed to the store is the one in
        // the config at startup.
        Unlockables.RegisterUnlockable(unlockable, price.Value, StoreType.ShipUpgrade);
        ModelReplacementAPI.RegisterSuitModelReplacement(suit.StoreName, suit.BodyReplacement);
        Log.LogInfo($"Registered suit '{suit.StoreName}' for {price.Value} credits.");
    }
}
