/*
 * Finds the content AssetBundle on disk, opens it, and exposes its prefab, sprites, animation
 * clips and audio clips as static properties. Load finds the file with FindBundlePath, fills every
 * property through LoadAsset, and sets Ready only when the tin box visual prefab was found. Once
 * Ready is true, later calls return at once; until then, each call repeats the search and the
 * load. Assets other than the prefab may stay null, so code that reads them must check each one.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace MelleDor;

/// <summary>
/// Loads the Unity AssetBundle authored in Assets/ZENRIRIXContent (asset root: Assets/ZENRIRIXContent/TinBox/).
/// </summary>
internal static class DrabenoContentAssets
{
    /// <summary>
    /// The exact file name, looked for first beside the plugin assembly and then in every folder
    /// under the plugin path.
    /// </summary>
    private const string BundleFileName = "zenririx-drabeno-content.bundle";
    /// <summary>
    /// Prefix that LoadAsset puts in front of each relative path to form the in-bundle asset name.
    /// </summary>
    private const string AssetRoot = "Assets/ZENRIRIXContent/TinBox/";

    /// <summary>
    /// Stays open after a successful load; it is unloaded and cleared when the prefab is missing.
    /// </summary>
    private static AssetBundle? _bundle;

    /// <summary>
    /// True only after a load that found the prefab; nothing in this class sets it back to false.
    /// </summary>
    internal static bool Ready { get; private set; }

    internal static GameObject? TinBoxVisualPrefab { get; private set; }
    internal static Sprite? TinBoxIcon { get; private set; }
    internal static Sprite? UiScanlines { get; private set; }
    internal static Sprite? UiWarningTri { get; private set; }
    internal static Sprite? UiRecDot { get; private set; }
    internal static Sprite? UiBarcode { get; private set; }
    internal static Sprite? UiBeamGradient { get; private set; }
    internal static AnimationClip? ShakeClip { get; private set; }
    internal static AnimationClip? FistHitClip { get; private set; }
    internal static AudioClip? AlertSting { get; private set; }
    internal static AudioClip? ShakeSfx { get; private set; }
    internal static AudioClip? FistHitSfx { get; private set; }
    internal static AudioClip? VibrateLoopSfx { get; private set; }
    internal static AudioClip? LidBeamSfx { get; private set; }

    internal static bool Load()
    {
        if (Ready)
            return true;

        var path = FindBundlePath();
        if (string.IsNullOrEmpty(path))
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] {BundleFileName} not found beside plugin or under BepInEx/plugins.");
            return false;
        }

        try
        {
            // A file that cannot be opened gives null here rather than an exception, so it needs
            // its own check in addition to the catch.
            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null)
            {
                DrabenoContentPlugin.Log?.LogError($"[MelleDor] Failed to open AssetBundle: {path}");
                return false;
            }

            TinBoxVisualPrefab = LoadAsset<GameObject>("TheTinBoxVisual.prefab");
            TinBoxIcon = LoadAsset<Sprite>("Textures/tinbox_icon.png");
            UiScanlines = LoadAsset<Sprite>("Textures/ui_scanlines.png");
            UiWarningTri = LoadAsset<Sprite>("Textures/ui_warning_tri.png");
            UiRecDot = LoadAsset<Sprite>("Textures/ui_rec_dot.png");
            UiBarcode = LoadAsset<Sprite>("Textures/ui_barcode.png");
            UiBeamGradient = LoadAsset<Sprite>("Textures/ui_beam_gradient.png");
            ShakeClip = LoadAsset<AnimationClip>("Animations/tinbox_shake.anim");
            FistHitClip = LoadAsset<AnimationClip>("Animations/tinbox_fist_hit.anim");
            AlertSting = LoadAsset<AudioClip>("Audio/drabeno_alert_sting.wav");
            ShakeSfx = LoadAsset<AudioClip>("Audio/tinbox_shake.wav");
            FistHitSfx = LoadAsset<AudioClip>("Audio/tinbox_fist_hit.wav");
            VibrateLoopSfx = LoadAsset<AudioClip>("Audio/tinbox_vibrate_loop.wav");
            LidBeamSfx = LoadAsset<AudioClip>("Audio/tinbox_lid_beam.wav");
            // Only the prefab decides Ready. Missing sprites, clips or audio only show up as false
            // flags in the log line below.
            Ready = TinBoxVisualPrefab != null;
            // The bundle is closed again, so the next call can open the same file.
            if (!Ready) { _bundle.Unload(false); _bundle = null; }

            DrabenoContentPlugin.Log?.LogInfo(
                $"[MelleDor] Loaded {BundleFileName} from {path} " +
                $"(prefab={TinBoxVisualPrefab != null}, clips={ShakeClip != null && FistHitClip != null}, " +
                $"audio={AlertSting != null && LidBeamSfx != null}).");
            return Ready;
        }
        catch (System.Exception ex)
        {
            DrabenoContentPlugin.Log?.LogError($"[MelleDor] Error loading {BundleFileName}: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Tries the full path under AssetRoot first, then the bare file name; for example,
    /// "Textures/ui_rec_dot.png" falls back to "ui_rec_dot". Returns null if neither name resolves
    /// or no bundle is open.
    /// </summary>
    private static T? LoadAsset<T>(string relativePath) where T : Object
    {
        if (_bundle == null)
            return null;

        var full = AssetRoot + relativePath;
        var asset = _bundle.LoadAsset<T>(full);
        if (asset != null)
            return asset;

        var name = Path.GetFileNameWithoutExtension(relativePath);
        return _bundle.LoadAsset<T>(name);
    }

    /// <summary>
    /// Prefers a copy next to this assembly. Otherwise it takes the first match under the BepInEx
    /// plugin path, sorted case-insensitively by full path, so the choice stays the same when
    /// several copies exist. Returns null if nothing is found or the scan throws.
    /// </summary>
    private static string? FindBundlePath()
    {
        // Location can be empty for an assembly loaded from memory, so the directory check guards
        // against an empty path.
        var pluginDir = Path.GetDirectoryName(typeof(DrabenoContentAssets).Assembly.Location);
        if (!string.IsNullOrEmpty(pluginDir))
        {
            var beside = Path.Combine(pluginDir, BundleFileName);
            if (File.Exists(beside))
                return beside;
        }

        try
        {
            var root = BepInEx.Paths.PluginPath;
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                return Directory
                    .GetFiles(root, BundleFileName, SearchOption.AllDirectories)
                    .OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
        }
        catch (System.Exception ex)
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] Plugin scan for {BundleFileName} failed: {ex.Message}");
        }

        return null;
    }
}
