/*
 * Calls into optional companion assemblies only through reflection, so the plugin runs whether or
 * not they are installed. Each entry point resolves a type by its full name with FindType and
 * caches it in one of the static fields. It then looks up a public static member, invokes it, and
 * converts the result into local types such as PortalSpot, ResolvedPalette or ResolvedHudTheme. A
 * missing type or member, or any exception, turns into a neutral result: false, null, Vanilla,
 * "Default", the built-in palette or the caller's fallback. The spawn handler is stored in a field
 * so the hook can be retried later, after the core assembly has loaded.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace MelleDor;

/// <summary>
/// Soft-reflection bridges to ZENRIRIXCore and ZENRIRIXInteractions (no hard assembly references).
/// </summary>
internal static class CoreInteropBridge
{
    /// <summary>
    /// Set only after AddEventHandler succeeds. After that, TryHookDrabenoSpawnSignal returns at
    /// once, so the stored handler is never attached twice.
    /// </summary>
    private static bool _spawnSubscribed;
    /// <summary>
    /// Kept between calls so a hook attempt that found no signal type can be retried later without
    /// the caller passing the handler again.
    /// </summary>
    private static Action<int>? _onDrabenoSpawned;
    /// <summary>
    /// Type caches are filled by the `field ?? (field = FindType(...))` expressions below. A null
    /// lookup is not stored, so the assembly scan repeats on every call until the type is found.
    /// </summary>
    private static Type? _summonRegistryType;
    private static Type? _alertSignalType;
    private static Type? _uiThemeStateType;
    private static Type? _immersiveBridgeType;
    private static Type? _interactionsApiType;
    private static Type? _playClipOptionsType;
    private static Type? _bodyMaskType;
    private static Type? _priorityType;
    private static Type? _conflictPolicyType;

    /// <summary>
    /// Replaces any stored handler. If a subscription has already succeeded, the new handler is
    /// only stored, because TryHookDrabenoSpawnSignal returns early once _spawnSubscribed is true.
    /// </summary>
    internal static void SubscribeDrabenoSpawned(Action<int> handler)
    {
        _onDrabenoSpawned = handler;
        TryHookDrabenoSpawnSignal();
    }

    /// <summary>
    /// Can be called any number of times; the round-start postfix calls it again. It returns
    /// quietly until a handler is stored and the signal type and its event both exist.
    /// </summary>
    internal static void TryHookDrabenoSpawnSignal()
    {
        if (_spawnSubscribed)
            return;
        if (_onDrabenoSpawned == null)
            return;

        var signal = FindType("ZENRIRIXCore.Modules.Drabeno.DrabenoSpawnedSignal");
        if (signal == null)
            return;

        // The event is looked up as public static, which is why AddEventHandler below receives a
        // null target.
        var evt = signal.GetEvent("SpawnedForTargetPlayerIndex", BindingFlags.Public | BindingFlags.Static);
        if (evt == null)
            return;

        try
        {
            // AddEventHandler throws if the event's delegate type does not accept an Action<int>.
            // The catch then logs a warning and leaves _spawnSubscribed false, so a later call
            // tries again.
            evt.AddEventHandler(null, _onDrabenoSpawned);
            _spawnSubscribed = true;
            DrabenoContentPlugin.Log?.LogInfo("[MelleDor] Subscribed to ZENRIRIXCore DrabenoSpawnedSignal.");
        }
        catch (Exception ex)
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] Failed subscribing to DrabenoSpawnedSignal: {ex.Message}");
        }
    }

    internal static bool IsDrabenoActiveOnMoon()
    {
        // Shares the registry type cache with the two portal methods below.
        var registry = _summonRegistryType ?? (_summonRegistryType = FindType("ZENRIRIXCore.Modules.Drabeno.DrabenoSummonRegistry"));
        if (registry == null)
            return false;

        try
        {
            var method = registry.GetMethod("IsDrabenoActiveOnMoon", BindingFlags.Public | BindingFlags.Static);
            // A missing method gives false instead of an exception. If the method returns
            // something that cannot be cast to bool, the catch turns that into false as well.
            return method != null && (bool)method.Invoke(null, null)!;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The registry method's third parameter is an out value. Invoke writes it back into the args
    /// array, which is why the array is kept in a local and index 2 is read after the call.
    /// </summary>
    internal static bool TryResolvePortalSpotNear(Vector3 origin, PlayerControllerB? activator, out PortalSpot spot)
    {
        spot = default;
        var registry = _summonRegistryType ?? (_summonRegistryType = FindType("ZENRIRIXCore.Modules.Drabeno.DrabenoSummonRegistry"));
        if (registry == null)
            return false;

        try
        {
            var method = registry.GetMethod("TryResolvePortalSpotNear", BindingFlags.Public | BindingFlags.Static);
            if (method == null)
                return false;

            // activator may be null. The null-forgiving operator only quiets the compiler, so a
            // null activator is passed through unchanged.
            var args = new object[] { origin, activator!, null! };
            var ok = (bool)method.Invoke(null, args)!;
            if (!ok || args[2] == null)
                return false;

            // Each field of the returned core struct is read by name. If a field is absent,
            // GetField returns null and the dereference throws; the catch logs this and returns
            // false with spot still default.
            var raw = args[2]!;
            var type = raw.GetType();
            var pos = (Vector3)type.GetField("Position")!.GetValue(raw)!;
            var yaw = (float)type.GetField("YawDegrees")!.GetValue(raw)!;
            var width = (float)type.GetField("WidthMeters")!.GetValue(raw)!;
            var onWall = (bool)type.GetField("OnWall")!.GetValue(raw)!;
            var walks = (bool)type.GetField("Walks")!.GetValue(raw)!;
            var outside = (bool)type.GetField("Outside")!.GetValue(raw)!;
            // The boxed original is kept as RawCoreStruct so TrySummonDrabenoAtPortal can hand the
            // core its own value back.
            spot = new PortalSpot(pos, yaw, width, onWall, walks, outside, raw);
            return true;
        }
        catch (Exception ex)
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] TryResolvePortalSpotNear failed: {ex.Message}");
            return false;
        }
    }

    internal static bool TrySummonDrabenoAtPortal(PortalSpot spot, PlayerControllerB huntedTarget)
    {
        // A default PortalSpot, as left by a failed resolve, carries no raw struct and is rejected
        // here.
        if (spot.RawCoreStruct == null)
            return false;

        var registry = _summonRegistryType ?? (_summonRegistryType = FindType("ZENRIRIXCore.Modules.Drabeno.DrabenoSummonRegistry"));
        if (registry == null)
            return false;

        try
        {
            var method = registry.GetMethod("TrySummonDrabenoAtPortal", BindingFlags.Public | BindingFlags.Static);
            if (method == null)
                return false;

            // Passes the untouched core struct, not a rebuild from the copied fields.
            return (bool)method.Invoke(null, new object[] { spot.RawCoreStruct, huntedTarget })!;
        }
        catch (Exception ex)
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] TrySummonDrabenoAtPortal failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Both HUD takeover calls ignore every failure, so when the HUD signal type is absent, nothing
    /// changes on screen.
    /// </summary>
    internal static void BeginHudTakeover(string holder, float fadeOutSeconds)
    {
        // Shares _alertSignalType with EndHudTakeover, so whichever method runs first fills the
        // cache.
        var signal = _alertSignalType ?? (_alertSignalType = FindType("ZENRIRIXCore.Modules.Hud.AlertTakeoverHudSignal"));
        if (signal == null)
            return;

        try
        {
            // If Begin is not found, the null-conditional operator skips the call entirely.
            signal.GetMethod("Begin", BindingFlags.Public | BindingFlags.Static)
                ?.Invoke(null, new object[] { holder, fadeOutSeconds });
        }
        catch
        {
            // ignored
        }
    }

    internal static void EndHudTakeover(string holder, float fadeInSeconds)
    {
        var signal = _alertSignalType ?? (_alertSignalType = FindType("ZENRIRIXCore.Modules.Hud.AlertTakeoverHudSignal"));
        if (signal == null)
            return;

        try
        {
            signal.GetMethod("End", BindingFlags.Public | BindingFlags.Static)
                ?.Invoke(null, new object[] { holder, fadeInSeconds });
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The numbers are fixed on purpose. GetActiveHudTheme compares the external enum's integer
    /// with Hairline (2), and GetThemeFont turns these integers back into the external enum. An
    /// external value this code does not map ends up as Vanilla.
    /// </summary>
    internal enum ResolvedHudTheme
    {
        Vanilla = 0,
        Hairline = 2,
        Immersive = 4
    }

    /// <summary>
    /// Six colours read from the external theme state, or VanillaDefault when that state cannot be
    /// read.
    /// </summary>
    internal readonly struct ResolvedPalette
    {
        internal readonly Color Accent;
        internal readonly Color Dim;
        internal readonly Color Panel;
        internal readonly Color Ink;
        internal readonly Color Danger;
        internal readonly Color Warning;

        internal ResolvedPalette(Color accent, Color dim, Color panel, Color ink, Color danger, Color warning)
        {
            Accent = accent;
            Dim = dim;
            Panel = panel;
            Ink = ink;
            Danger = danger;
            Warning = warning;
        }

        /// <summary>
        /// Used whenever the theme type is missing or any one colour read fails.
        /// </summary>
        internal static readonly ResolvedPalette VanillaDefault = new ResolvedPalette(
            new Color32(255, 118, 0, 255),
            new Color32(243, 100, 0, 224),
            new Color32(42, 10, 0, 224),
            Color.white,
            new Color32(219, 33, 26, 255),
            new Color32(255, 208, 0, 255));
    }

    /// <summary>
    /// Copies the core portal fields into a local struct that needs no reference to the core
    /// assembly, plus the boxed original in RawCoreStruct.
    /// </summary>
    internal readonly struct PortalSpot
    {
        internal readonly Vector3 Position;
        internal readonly float YawDegrees;
        internal readonly float WidthMeters;
        internal readonly bool OnWall;
        internal readonly bool Walks;
        internal readonly bool Outside;
        internal readonly object? RawCoreStruct;

        internal PortalSpot(Vector3 pos, float yaw, float width, bool onWall, bool walks, bool outside, object? raw)
        {
            Position = pos;
            YawDegrees = yaw;
            WidthMeters = width;
            OnWall = onWall;
            Walks = walks;
            Outside = outside;
            RawCoreStruct = raw;
        }
    }

    /// <summary>
    /// Immersive is checked first and wins whenever its flag is true. Otherwise only a
    /// CurrentHudTheme value of 2 gives Hairline. Every other value, including 4 while the
    /// immersive flag is false, gives Vanilla.
    /// </summary>
    internal static ResolvedHudTheme GetActiveHudTheme()
    {
        var immersive = _immersiveBridgeType ?? (_immersiveBridgeType = FindType("ZENRIRIXCompany.Experience.UITheme.ImmersiveAlertGlassBridge"));
        if (immersive != null)
        {
            try
            {
                var active = immersive.GetProperty("IsImmersiveGlassActive", BindingFlags.Public | BindingFlags.Static);
                if (active != null && (bool)active.GetValue(null)!)
                    return ResolvedHudTheme.Immersive;
            }
            catch
            {
                // ignored
            }
        }

        var themeType = _uiThemeStateType ?? (_uiThemeStateType = FindType("ZENRIRIXCompany.Experience.UITheme.UiThemeState"));
        if (themeType != null)
        {
            try
            {
                var hud = themeType.GetProperty("CurrentHudTheme", BindingFlags.Public | BindingFlags.Static);
                if (hud != null)
                {
                    // Convert.ToInt32 reads the number behind the boxed external enum, so the two
                    // enums must agree only on numbers, not on type.
                    var value = Convert.ToInt32(hud.GetValue(null));
                    if (value == (int)ResolvedHudTheme.Hairline)
                        return ResolvedHudTheme.Hairline;
                }
            }
            catch
            {
                // ignored
            }
        }

        return ResolvedHudTheme.Vanilla;
    }

    /// <summary>
    /// Returns the ToString of the external CurrentPreset (for an enum, its member name). It
    /// returns "Default" if the type or property is missing, the value is null, or the read throws.
    /// </summary>
    internal static string GetActivePresetName()
    {
        var themeType = _uiThemeStateType ?? (_uiThemeStateType = FindType("ZENRIRIXCompany.Experience.UITheme.UiThemeState"));
        if (themeType == null)
            return "Default";

        try
        {
            var preset = themeType.GetProperty("CurrentPreset", BindingFlags.Public | BindingFlags.Static);
            // The `{ } value` pattern matches any non-null value.
            return preset?.GetValue(null) is { } value ? value.ToString()! : "Default";
        }
        catch
        {
            return "Default";
        }
    }

    /// <summary>
    /// All six properties must exist and hold a Color. One missing property or failed unbox throws,
    /// and the whole palette falls back to VanillaDefault, so the result is never a mix of the two.
    /// </summary>
    internal static ResolvedPalette GetActiveVanillaPalette()
    {
        var themeType = _uiThemeStateType ?? (_uiThemeStateType = FindType("ZENRIRIXCompany.Experience.UITheme.UiThemeState"));
        if (themeType == null)
            return ResolvedPalette.VanillaDefault;

        try
        {
            var accent = (Color)themeType.GetProperty("Accent", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var dim = (Color)themeType.GetProperty("Dim", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var panel = (Color)themeType.GetProperty("Panel", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var ink = (Color)themeType.GetProperty("Ink", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var danger = (Color)themeType.GetProperty("Danger", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var warning = (Color)themeType.GetProperty("Warning", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            return new ResolvedPalette(accent, dim, panel, ink, danger, warning);
        }
        catch
        {
            return ResolvedPalette.VanillaDefault;
        }
    }

    /// <summary>
    /// Returns null when the bridge type or method is missing, when the call throws, or when the
    /// result is not a RectTransform.
    /// </summary>
    internal static RectTransform? AcquireImmersiveAlertGlassPlane()
    {
        var bridge = _immersiveBridgeType ?? (_immersiveBridgeType = FindType("ZENRIRIXCompany.Experience.UITheme.ImmersiveAlertGlassBridge"));
        if (bridge == null)
            return null;

        try
        {
            return bridge.GetMethod("AcquireAlertGlassPlane", BindingFlags.Public | BindingFlags.Static)
                ?.Invoke(null, null) as RectTransform;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counterpart to AcquireImmersiveAlertGlassPlane; any failure is ignored.
    /// </summary>
    internal static void ReleaseImmersiveAlertGlassPlane()
    {
        var bridge = _immersiveBridgeType ?? (_immersiveBridgeType = FindType("ZENRIRIXCompany.Experience.UITheme.ImmersiveAlertGlassBridge"));
        if (bridge == null)
            return;

        try
        {
            bridge.GetMethod("ReleaseAlertGlassPlane", BindingFlags.Public | BindingFlags.Static)
                ?.Invoke(null, null);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Turns the local theme into the external HudTheme by number; for example, Hairline (2)
    /// becomes whichever HudTheme member has the value 2. The fallback is returned when either type
    /// is missing, the method is absent, the call throws or it returns null.
    /// </summary>
    internal static TMP_FontAsset? GetThemeFont(ResolvedHudTheme theme, TMP_FontAsset? fallback)
    {
        var bridge = _immersiveBridgeType ?? (_immersiveBridgeType = FindType("ZENRIRIXCompany.Experience.UITheme.ImmersiveAlertGlassBridge"));
        // This enum type is not cached, so every call scans all loaded assemblies for it.
        var themeEnum = FindType("ZENRIRIXCompany.Experience.UITheme.HudTheme");
        if (bridge == null || themeEnum == null)
            return fallback;

        try
        {
            var enumValue = Enum.ToObject(themeEnum, (int)theme);
            var result = bridge.GetMethod("GetThemeFont", BindingFlags.Public | BindingFlags.Static)
                ?.Invoke(null, new object[] { enumValue, fallback! }) as TMP_FontAsset;
            // The explicit != uses UnityEngine.Object's overloaded equality, which also treats a
            // destroyed font as null; ?? would not.
            return result != null ? result : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Builds the external options object by reflection and asks the interactions API to play the
    /// clip once on the player as an additive layer. Returns false for null inputs, any of the five
    /// external types missing, an API reporting it is not initialized, TryPlayClip absent or
    /// declining, or any exception.
    /// </summary>
    internal static bool TryPlayAdditiveInteractionClip(
        PlayerControllerB player,
        AnimationClip clip,
        bool rightArmOnly,
        string[] customBonePaths,
        float fadeIn = 0.06f,
        float fadeOut = 0.12f)
    {
        if (player == null || clip == null)
            return false;

        var api = _interactionsApiType ?? (_interactionsApiType = FindType("ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI"));
        var optionsType = _playClipOptionsType ?? (_playClipOptionsType = FindType("ZENRIRIXInteractions.InteractionAnimationApi.PlayClipOptions"));
        var maskType = _bodyMaskType ?? (_bodyMaskType = FindType("ZENRIRIXInteractions.InteractionAnimationApi.InteractionBodyMask"));
        var priorityType = _priorityType ?? (_priorityType = FindType("ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationPriority"));
        var policyType = _conflictPolicyType ?? (_conflictPolicyType = FindType("ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationConflictPolicy"));
        if (api == null || optionsType == null || maskType == null || priorityType == null || policyType == null)
            return false;

        try
        {
            var isInit = api.GetProperty("IsInitialized", BindingFlags.Public | BindingFlags.Static);
            // An API without an IsInitialized property counts as ready; only an explicit false
            // stops here.
            if (isInit != null && !(bool)isInit.GetValue(null)!)
                return false;

            // Every property setter below uses ?., so a property the options type lacks is skipped
            // without error. Enum.Parse, by contrast, throws when a named member is missing, and
            // that ends in the catch.
            var options = Activator.CreateInstance(optionsType)!;
            optionsType.GetProperty("Clip")?.SetValue(options, clip);
            // rightArmOnly true picks the "RightArmOnly" mask; false picks
            // "UpperBodyAndFirstPersonArms".
            optionsType.GetProperty("Mask")?.SetValue(
                options,
                Enum.Parse(maskType, rightArmOnly ? "RightArmOnly" : "UpperBodyAndFirstPersonArms"));
            // Custom bone paths are set only when the array is non-empty; otherwise the options
            // type keeps its own value.
            if (customBonePaths != null && customBonePaths.Length > 0)
                optionsType.GetProperty("CustomBonePaths")?.SetValue(options, customBonePaths);
            optionsType.GetProperty("Loop")?.SetValue(options, false);
            // With Loop false and the duration set to the clip's length, the clip plays exactly
            // once.
            optionsType.GetProperty("DurationSeconds")?.SetValue(options, clip.length);
            optionsType.GetProperty("FadeInSeconds")?.SetValue(options, fadeIn);
            optionsType.GetProperty("FadeOutSeconds")?.SetValue(options, fadeOut);
            // LayerAdditive is given a one-element bool array, not a single bool.
            optionsType.GetProperty("LayerAdditive")?.SetValue(options, new[] { true });
            optionsType.GetProperty("DampenAnimationRigging")?.SetValue(options, false);
            optionsType.GetProperty("Priority")?.SetValue(options, Enum.Parse(priorityType, "AbilityAction"));
            optionsType.GetProperty("ConflictPolicy")?.SetValue(options, Enum.Parse(policyType, "PreemptByPriority"));

            var tryPlay = api.GetMethod("TryPlayClip", BindingFlags.Public | BindingFlags.Static);
            if (tryPlay == null)
                return false;

            // TryPlayClip takes four arguments, and the last two start as null. Invoke writes any
            // out values back into the array, so playArgs[3] holds the value logged when the call
            // declines.
            var playArgs = new object?[] { player, options, null, null };
            var started = (bool)tryPlay.Invoke(null, playArgs)!;
            if (!started)
            {
                DrabenoContentPlugin.Log?.LogDebug(
                    $"[MelleDor] ZENRIRIXInteractions TryPlayClip declined ({clip.name}): {playArgs[3]}");
            }

            return started;
        }
        catch (Exception ex)
        {
            DrabenoContentPlugin.Log?.LogWarning($"[MelleDor] ZENRIRIXInteractions TryPlayClip failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Scans the assemblies loaded in the current domain in GetAssemblies order and returns the
    /// first exact full-name match. Assemblies loaded later are found on a later call, because the
    /// callers do not cache a null result.
    /// </summary>
    private static Type? FindType(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(fullName, throwOnError: false);
            if (type != null)
                return type;
        }
        return null;
    }
}
