/*
 * Shows a timed full-screen alert to the local player when the spawn event names them, then takes
 * it down and restores the HUD and audio. A static entry point checks that the local player is the
 * living, controlled target and hands off to a single persistent instance, which builds the
 * overlay for the resolved theme, claims the HUD takeover, hides HUD elements when the overlay
 * sits on the glass plane, plays a sting and lowers diegetic volume. Each frame, Update advances
 * unscaled time, derives one alpha curve for the overlay and the volume duck, and animates the
 * marquee, REC dot, band, countdown and ghost offsets. StopImmediate is the single teardown path;
 * it runs on expiry, on lost player or HUD, on retrigger, on external stop and on destroy, and is
 * harmless to call when nothing plays.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelleDor.Hud
{
    /// <summary>
    /// Event-triggered HUD overlay for the targeted player when Drabeno spawns on them.
    /// Plays a centered, fullscreen "HE FOUND YOU" presentation that uses one of the
    /// Core theme renderers:
    ///
    ///   • Hairline      — bone-white field, blood-red rules and caps, cold electric-blue
    ///                     glitch split with fast jitter and flickering scanbar slices.
    ///   • Immersive     — HE FOUND YOU mounted on the suit glass plane.
    ///   • Vanilla       — EAS broadcast treatment with marquee and REC indicator.
    ///   • Incompatible  — resolves to Vanilla.
    ///
    /// Takeover contract: Vanilla and Hairline are placed on the HUD root canvas. Immersive
    /// mounts on the suit glass and suppresses the fallback HUD elements while it plays.
    /// </summary>
    internal sealed class DrabenoSpawnOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Holder key passed to both BeginHudTakeover and EndHudTakeover, so the claim and its
        /// release match.
        /// </summary>
        private const string TakeoverHolder = "MelleDor.SpawnOverlay";
        private const float FadeInSeconds = 0.35f;
        private const float HoldSeconds = 2.5f;
        private const float FadeOutSeconds = 0.75f;
        /// <summary>
        /// Equals FadeInSeconds + HoldSeconds + FadeOutSeconds (0.35 + 2.5 + 0.75 = 3.6); Update
        /// ends playback here, exactly as the fade-out reaches zero alpha.
        /// </summary>
        private const float TotalDuration = 3.6f;
        /// <summary>
        /// Passed to the takeover bridge when the claim begins; HudFadeInSeconds is passed when it
        /// ends.
        /// </summary>
        private const float HudFadeOutSeconds = 0.2f;
        private const float HudFadeInSeconds = 0.35f;

        /// <summary>
        /// Single live controller, created lazily by EnsureInstance and cleared in OnDestroy only
        /// if it still points at the object being destroyed.
        /// </summary>
        private static DrabenoSpawnOverlayController _instance;

        /// <summary>
        /// Gates all per-frame work in Update; set only after a successful build in Trigger and
        /// cleared by StopImmediate.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Seconds since the trigger, accumulated from unscaled delta time, so a zero time scale
        /// does not freeze the overlay.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Scanbar slices made by the Hairline builder; Update moves them only when the theme is
        /// Hairline, so other themes leave this list empty.
        /// </summary>
        private readonly List<RectTransform> _glitchBars = new List<RectTransform>();
        /// <summary>
        /// Each HUD element canvas group hidden for the Immersive theme, paired with the alpha it
        /// had, so RestoreFallbackHud can put back the exact value.
        /// </summary>
        private readonly List<(CanvasGroup canvasGroup, float alpha)> _fallbackHiddenGroups =
            new List<(CanvasGroup, float)>();
        /// <summary>
        /// Theme actually in use; BuildOverlay can rewrite it to Vanilla, and Update and
        /// ApplyFallbackHudHide read it after the build.
        /// </summary>
        private CoreInteropBridge.ResolvedHudTheme _activeTheme;
        /// <summary>
        /// Root of everything built for one run, either under the HUD canvas or on the glass plane;
        /// destroying it removes the whole presentation, and Update stops if it disappears.
        /// </summary>
        private GameObject _overlayRoot;
        /// <summary>
        /// Fades the whole overlay at once; Update writes the shared curve value here each frame.
        /// </summary>
        private CanvasGroup _rootGroup;

        // Immersive mounting state.
        private bool _mountedOnImmersiveGlass;

        // Marquee scroll.
        private RectTransform _marqueeRect;
        /// <summary>
        /// Marquee x positions at progress 0 and 1; Update interpolates between them over the full
        /// duration.
        /// </summary>
        private float _marqueeStartX;
        private float _marqueeEndX;

        // Centered focal bar (slides wider during ingest).
        private RectTransform _bandRect;
        /// <summary>
        /// Final band width for the widen-in animation; a value of 0 or less turns the animation
        /// off, and only the Hairline builder sets it.
        /// </summary>
        private float _bandTargetWidth;
        private TextMeshProUGUI _headlineTmp;
        private RectTransform _headlineRect;
        /// <summary>
        /// Ghost copies of the headline; Update shifts them on the glitch schedule in every theme.
        /// </summary>
        private RectTransform _redGhostRect;
        private RectTransform _cyanGhostRect;

        // Telemetry / REC.
        private TextMeshProUGUI _countdownTmp;
        /// <summary>
        /// REC indicator image made only by the Vanilla builder when the sprite asset exists;
        /// Update blinks its alpha.
        /// </summary>
        private Image _recDotImg;
        /// <summary>
        /// Elapsed time at which the next glitch step fires; Trigger sets the first one to 0.25 s
        /// and each step picks a random next interval.
        /// </summary>
        private float _nextGlitchAt;

        // Audio.
        private bool _audioDucked;

        /// <summary>
        /// Creates the controller on first use and keeps it across scene loads with
        /// DontDestroyOnLoad; later calls return at once while the instance is alive.
        /// </summary>
        internal static void EnsureInstance()
        {
            if (_instance != null) return;
            var go = new GameObject("ZENRIRIX_DrabenoSpawnOverlayController");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<DrabenoSpawnOverlayController>();
        }

        /// <summary>
        /// Entry point for the spawn event: nothing happens for a negative index, when there is no
        /// local player controller, or when that player is dead or not controlled. The local
        /// player's client id, cast to int, must equal the target index, so each client plays the
        /// alert only on the targeted player's own screen.
        /// </summary>
        internal static void OnDrabenoSpawnedForTarget(int targetPlayerIndex)
        {
            if (targetPlayerIndex < 0) return;
            var gameNetworkManager = GameNetworkManager.Instance;
            var local = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;
            if ((int)local.playerClientId != targetPlayerIndex) return;

            EnsureInstance();
            _instance.Trigger();
        }

        /// <summary>
        /// External stop; does nothing if no instance exists yet.
        /// </summary>
        internal static void StopAndCleanup()
        {
            if (_instance != null) _instance.StopImmediate();
        }

        /// <summary>
        /// Starts one run. StopImmediate comes first, so a retrigger mid-run tears down the old
        /// overlay, releases any glass plane and restores HUD and volume before a new build. If the
        /// HUD is missing or the build fails, the method returns before takeover, HUD hiding or
        /// audio, leaving nothing that needs undoing.
        /// </summary>
        private void Trigger()
        {
            StopImmediate();
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;

            // The theme is read on every trigger, so a theme change between runs takes effect on
            // the next one.
            _activeTheme = CoreInteropBridge.GetActiveHudTheme();
            if (!BuildOverlay(hud, _activeTheme)) return;

            DrabenoContentPlugin.Log?.LogInfo(
                $"[DrabenoOverlay] Triggered 'HE FOUND YOU' overlay (theme={_activeTheme}).");

            _playing = true;
            _elapsed = 0f;
            _nextGlitchAt = 0.25f;

            // Claim the takeover voice BEFORE touching the HUD visibility surface.
            // Immersive contains its presentation in-glass and suppresses fallback HUD.
            CoreInteropBridge.BeginHudTakeover(TakeoverHolder, HudFadeOutSeconds);
            // Hides HUD elements only when the active theme is Immersive; any other theme just
            // clears the saved list.
            ApplyFallbackHudHide(hud);

            // Audio: alert sting before the public duck.
            if (DrabenoContentAssets.AlertSting != null && hud.UIAudio != null)
            {
                // The sting plays through the HUD's UI audio source, which the diegetic volume
                // change below does not govern.
                hud.UIAudio.PlayOneShot(DrabenoContentAssets.AlertSting, 0.92f);
            }

            if (SoundManager.Instance != null)
            {
                // Sets the starting duck value; Update then scales it by the overlay alpha every
                // frame, and StopImmediate sets it back to 0.
                SoundManager.Instance.SetDiageticMasterVolume(-13f);
                _audioDucked = true;
            }
        }

        /// <summary>
        /// Drives one run frame by frame: first checks the run can go on, then computes one alpha
        /// from elapsed time and uses it for both the overlay and the volume duck, then animates
        /// the theme's moving parts.
        /// </summary>
        private void Update()
        {
            if (!_playing) return;

            var gameNetworkManager = GameNetworkManager.Instance;
            var local = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
            // Stops at once if the local player dies or is gone, the HUD is gone, or the overlay
            // root was destroyed from outside, so nothing is drawn or ducked without a target.
            if (local == null || local.isPlayerDead || HUDManager.Instance == null || _overlayRoot == null)
            {
                StopImmediate();
                return;
            }

            _elapsed += Time.unscaledDeltaTime;

            // Ends the run at 3.6 s; the alpha curve below never sees a value past the fade-out.
            if (_elapsed >= TotalDuration)
            {
                StopImmediate();
                return;
            }

            float rootAlpha;
            // Three phases: ease-out cubic fade in, full hold, smoothstep fade out. Example: at
            // 0.175 s t = 0.5 and alpha = 1 − 0.5³ = 0.875; at 3.225 s the fade-out t = 0.5 and
            // alpha = 1 − 0.5 = 0.5.
            if (_elapsed < FadeInSeconds)
            {
                float t = Mathf.Clamp01(_elapsed / FadeInSeconds);
                rootAlpha = 1f - Mathf.Pow(1f - t, 3f);
            }
            else if (_elapsed < FadeInSeconds + HoldSeconds)
            {
                rootAlpha = 1f;
            }
            else
            {
                float t = Mathf.Clamp01((_elapsed - FadeInSeconds - HoldSeconds) / FadeOutSeconds);
                rootAlpha = 1f - (t * t * (3f - 2f * t));
            }

            if (_rootGroup != null) _rootGroup.alpha = rootAlpha;

            if (_audioDucked && SoundManager.Instance != null)
            {
                // Duck tracks the overlay alpha, so sound returns as the overlay fades out.
                // Example: alpha 0.5 gives Lerp(0, −13, 0.5) = −6.5.
                float duckedVolume = Mathf.Lerp(0f, -13f, rootAlpha);
                SoundManager.Instance.SetDiageticMasterVolume(duckedVolume);
            }

            // Linear progress over the whole run, used by the marquee, unlike the eased alpha.
            float progress01 = Mathf.Clamp01(_elapsed / TotalDuration);

            // Marquee scroll.
            if (_marqueeRect != null)
            {
                // Example: halfway, at 1.8 s, progress is 0.5 and x = Lerp(640, −520, 0.5) = 60.
                // The first frame moves the text from its build position of 720 to about 640.
                float x = Mathf.Lerp(_marqueeStartX, _marqueeEndX, progress01);
                _marqueeRect.anchoredPosition = new Vector2(x, _marqueeRect.anchoredPosition.y);
            }

            // REC dot blink.
            if (_recDotImg != null)
            {
                var c = _recDotImg.color;
                // PingPong runs from 0 to 1 and back over 2 input units, which is 2 / 3.2 = 0.625
                // s here; the dot is dim while the value is 0.25 or lower, which is a quarter of
                // each cycle.
                c.a = Mathf.PingPong(_elapsed * 3.2f, 1f) > 0.25f ? 0.96f : 0.30f;
                _recDotImg.color = c;
            }

            // Ingest: focal band widens in the first ~280ms.
            if (_bandRect != null && _bandTargetWidth > 0f)
            {
                // Ease-out cubic over 0.28 s. Example: at 0.14 s the input is 0.5, t = 0.875, and
                // the width is 2560 × 0.875 = 2240. The first frame replaces the width from the
                // build (1920) with a value near zero, and the band then grows from there.
                float t = _elapsed < 0.28f
                    ? 1f - Mathf.Pow(1f - Mathf.Clamp01(_elapsed / 0.28f), 3f)
                    : 1f;
                _bandRect.sizeDelta = new Vector2(_bandTargetWidth * t, _bandRect.sizeDelta.y);
            }

            // Countdown to auto-dismiss.
            if (_countdownTmp != null)
            {
                // Clamped at zero so the label never goes negative. Example: at 1.25 s the text is
                // "00:00:02.35  REM".
                float remaining = Mathf.Max(0f, TotalDuration - _elapsed);
                _countdownTmp.text = $"00:00:{remaining:00.00}  REM";
            }

            // Only one glitch step can run per frame, however many intervals a long frame skipped,
            // because the next time is counted from the current elapsed time.
            if (_elapsed >= _nextGlitchAt)
            {
                if (_activeTheme == CoreInteropBridge.ResolvedHudTheme.Hairline)
                {
                    // Fast glitch cadence: the bone headline jitters against the red and
                    // cold electric-blue ghosts, which shift in opposite directions.
                    _nextGlitchAt = _elapsed + UnityEngine.Random.Range(0.07f, 0.19f);
                    // One random horizontal and vertical offset drives both ghosts in opposite
                    // directions. Example: tx = 10, ty = 1 puts the red ghost at (0, −1) and the
                    // cyan ghost at (−1, 0).
                    float tx = UnityEngine.Random.Range(-14f, 14f);
                    float ty = UnityEngine.Random.Range(-2.5f, 2.5f);

                    // The red ghost shifts with the offset; the cyan ghost counter-shifts so
                    // the split visibly opens and closes.
                    if (_redGhostRect != null)
                    {
                        _redGhostRect.anchoredPosition = new Vector2(-7f + (tx * 0.7f), -2f + ty);
                    }
                    if (_cyanGhostRect != null)
                    {
                        _cyanGhostRect.anchoredPosition = new Vector2(5f - (tx * 0.6f), 1f - ty);
                    }
                    if (_headlineRect != null)
                    {
                        _headlineRect.anchoredPosition = new Vector2(UnityEngine.Random.Range(-3.5f, 3.5f), 0f);
                    }

                    // Scanbar slices — randomly shown and repositioned across the
                    // headline zone.
                    for (int i = 0; i < _glitchBars.Count; i++)
                    {
                        var bar = _glitchBars[i];
                        if (bar == null) continue;
                        // Random.value above 0.35 keeps about 65% of the slices visible on each
                        // step; positions cover ±420 by ±95 around the band centre.
                        bar.gameObject.SetActive(UnityEngine.Random.value > 0.35f);
                        bar.anchoredPosition = new Vector2(
                            UnityEngine.Random.Range(-420f, 420f),
                            UnityEngine.Random.Range(-95f, 95f));
                    }
                }
                else
                {
                    // Vanilla, Immersive and any other non-Hairline theme use a slower cadence and
                    // random ghost offsets on fixed sides (red left, cyan right); the headline
                    // itself stays still here.
                    _nextGlitchAt = _elapsed + UnityEngine.Random.Range(0.16f, 0.34f);
                    if (_redGhostRect != null)
                    {
                        _redGhostRect.anchoredPosition = new Vector2(
                            UnityEngine.Random.Range(-6f, -2.5f),
                            UnityEngine.Random.Range(-1.5f, 1.5f));
                    }
                    if (_cyanGhostRect != null)
                    {
                        _cyanGhostRect.anchoredPosition = new Vector2(
                            UnityEngine.Random.Range(2.5f, 5.5f),
                            UnityEngine.Random.Range(-1.5f, 1.5f));
                    }
                }
            }
        }

        /// <summary>
        /// Single teardown path, safe to call twice: it resets timing, destroys the overlay root
        /// with all its children, drops every cached reference so Update's null checks skip them,
        /// releases the glass plane if held, ends the takeover claim, restores hidden HUD groups
        /// and resets the volume only if this run ducked it.
        /// </summary>
        private void StopImmediate()
        {
            _playing = false;
            _elapsed = 0f;

            if (_overlayRoot != null)
            {
                Destroy(_overlayRoot);
                _overlayRoot = null;
            }

            _rootGroup = null;
            _marqueeRect = null;
            _bandRect = null;
            _headlineTmp = null;
            _headlineRect = null;
            _redGhostRect = null;
            _cyanGhostRect = null;
            _countdownTmp = null;
            _recDotImg = null;
            // Clears the references only; the slice objects go with the destroyed root.
            // _bandTargetWidth is not reset, but Update also needs _bandRect, which is now null.
            _glitchBars.Clear();

            if (_mountedOnImmersiveGlass)
            {
                CoreInteropBridge.ReleaseImmersiveAlertGlassPlane();
                _mountedOnImmersiveGlass = false;
            }

            // The takeover end is sent before the saved HUD alphas are restored and the volume
            // reset.
            CoreInteropBridge.EndHudTakeover(TakeoverHolder, HudFadeInSeconds);
            RestoreFallbackHud();

            if (_audioDucked && SoundManager.Instance != null)
            {
                SoundManager.Instance.SetDiageticMasterVolume(0f);
                _audioDucked = false;
            }
        }

        /// <summary>
        /// Makes sure no takeover, hidden HUD group or duck outlives the controller, then clears
        /// the static reference only if it still points here, so a newer instance is not lost.
        /// </summary>
        private void OnDestroy()
        {
            StopImmediate();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Builds the overlay for the given theme and returns false only when the canvas path has
        /// no canvas. The font comes from the tips panel header, or else the first control tip
        /// line, and stays null if neither exists; CreateTmp then keeps the default font.
        /// </summary>
        private bool BuildOverlay(HUDManager hud, CoreInteropBridge.ResolvedHudTheme theme)
        {
            TMP_FontAsset font = hud.tipsPanelHeader != null ? hud.tipsPanelHeader.font : null;
            if (font == null && hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
            {
                font = hud.controlTipLines[0].font;
            }

            // Immersive builds on the glass plane and returns before canvas lookup, so its overlay
            // never touches the HUD canvas.
            if (theme == CoreInteropBridge.ResolvedHudTheme.Immersive)
            {
                var plane = CoreInteropBridge.AcquireImmersiveAlertGlassPlane();
                if (plane != null)
                {
                    _mountedOnImmersiveGlass = true;
                    TMP_FontAsset glassFont = CoreInteropBridge.GetThemeFont(
                        CoreInteropBridge.ResolvedHudTheme.Immersive,
                        font);
                    BuildImmersiveGlassOverlay(plane, glassFont);
                    return true;
                }

                // Immersive is unavailable. Keep "never blind" guarantee via Vanilla.
                theme = CoreInteropBridge.ResolvedHudTheme.Vanilla;
                _activeTheme = theme;
            }

            // Every theme that reaches this point, including any not named below, needs a canvas;
            // Hairline builds its own look and every other theme gets the Vanilla build.
            Canvas canvas = ResolveHudCanvas(hud);
            if (canvas == null) return false;

            // Root layer with one CanvasGroup, so a single alpha fades everything built beneath
            // it.
            var go = new GameObject("ZENRIRIX_DrabenoSpawnOverlay", typeof(RectTransform), typeof(CanvasGroup));
            // Each created object copies its parent's layer, so the overlay renders in whatever
            // camera layer the HUD canvas uses.
            go.layer = canvas.gameObject.layer;
            var layer = (RectTransform)go.transform;
            layer.SetParent(canvas.transform, false);
            // The layer is stretched before the theme builders run because CreateStageBox reads
            // this rect to compute its scale.
            StretchFull(layer);

            PlaceBeneathPauseMenu(layer, canvas);

            _overlayRoot = go;
            _rootGroup = go.GetComponent<CanvasGroup>();
            // Starts invisible so nothing flashes before Update applies the fade-in curve; input
            // and raycasts are turned off so the overlay never blocks clicks.
            _rootGroup.alpha = 0f;
            _rootGroup.interactable = false;
            _rootGroup.blocksRaycasts = false;

            if (theme == CoreInteropBridge.ResolvedHudTheme.Hairline)
            {
                TMP_FontAsset hairlineFont = CoreInteropBridge.GetThemeFont(
                    CoreInteropBridge.ResolvedHudTheme.Hairline,
                    font);
                BuildHairlineOverlay(layer, hairlineFont);
            }
            else
            {
                BuildVanillaOverlay(layer, font);
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Vanilla theme — EAS broadcast treatment in the active Vanilla
        // palette: framed stage, header plate, scrolling marquee and a
        // centered focal bar with red/accent ghost headlines.
        // ------------------------------------------------------------------
        private void BuildVanillaOverlay(RectTransform root, TMP_FontAsset font)
        {
            // Palette colours are read at build time, so a palette change shows on the next
            // trigger. The stage wash is the panel colour darkened to 90% at alpha 0.46.
            var palette = CoreInteropBridge.GetActiveVanillaPalette();
            Color accent = palette.Accent;
            Color ink = palette.Ink;
            Color danger = palette.Danger;
            Color stage = new Color(
                palette.Panel.r * 0.90f,
                palette.Panel.g * 0.90f,
                palette.Panel.b * 0.90f,
                0.46f);
            RectTransform stageBox = CreateStageBox(root);

            // Full-bleed wash + scanlines preserved for broadcast identity.
            Image wash = CreateImage(root, "EasWash", null, stage);
            StretchFull(wash.rectTransform);
            // Created after the stage box and then moved to index 0, so the wash draws behind the
            // stage instead of over it.
            wash.rectTransform.SetAsFirstSibling();

            if (DrabenoContentAssets.UiScanlines != null)
            {
                Image lines = CreateImage(root, "Scanlines", DrabenoContentAssets.UiScanlines,
                    new Color(1f, 1f, 1f, 0.16f));
                lines.type = Image.Type.Tiled;
                StretchFull(lines.rectTransform);
                // Index 1 puts the scanlines between the wash and the stage box.
                lines.rectTransform.SetSiblingIndex(1);
            }

            // Two frames inset from the 1920x1080 stage (outer 1792x972, inner 1776x956), 8 units
            // apart on each side.
            CreateRectOutline(stageBox, "OuterFrame", new Vector2(1792f, 972f), Vector2.zero, 3f, WithAlpha(accent, 0.48f));
            CreateRectOutline(stageBox, "InnerFrame", new Vector2(1776f, 956f), Vector2.zero, 1f, WithAlpha(accent, 0.24f));

            // Meta corners — mono priority copy.
            CreateTmp(stageBox, "EasMetaLeft", "EMERGENCY ALERT SYSTEM // PRIORITY INTERRUPT", font, 22f,
                WithAlpha(accent, 0.85f), new Vector2(-866f, 452f),
                new Vector2(960f, 36f), TextAlignmentOptions.Left, 0f);
            CreateTmp(stageBox, "EasMetaRight", "REC    CH-00", font, 22f,
                WithAlpha(danger, 0.94f), new Vector2(866f, 452f),
                new Vector2(300f, 36f), TextAlignmentOptions.Right, 0f);
            if (DrabenoContentAssets.UiRecDot != null)
            {
                _recDotImg = CreateImage(stageBox, "RecDot", DrabenoContentAssets.UiRecDot,
                    WithAlpha(danger, 0.96f));
                // Sits left of the right-aligned "REC    CH-00" label, whose right edge is at x
                // 866 and whose box is 300 units wide.
                _recDotImg.rectTransform.anchoredPosition = new Vector2(768f, 452f);
                _recDotImg.rectTransform.sizeDelta = new Vector2(15f, 15f);
            }

            // Header plate.
            var headerPlate = CreateImage(stageBox, "HeaderBar", null, new Color(0f, 0f, 0f, 0.95f));
            RectTransform headerRect = headerPlate.rectTransform;
            headerRect.anchoredPosition = new Vector2(0f, 270f);
            headerRect.sizeDelta = new Vector2(920f, 88f);
            CreateSolidRule(headerRect, "HdrTopRule", new Vector2(920f, 3f), new Vector2(0f, 44f),
                WithAlpha(accent, 0.88f));
            CreateSolidRule(headerRect, "HdrBotRule", new Vector2(920f, 3f), new Vector2(0f, -44f),
                WithAlpha(accent, 0.88f));
            CreateTmp(headerRect, "HeaderText", "EMERGENCY BROADCAST", font, 64f,
                ink, new Vector2(0f, 0f), new Vector2(900f, 80f), TextAlignmentOptions.Center, 4f);

            // Scroll mask + clipped marquee.
            var maskGo = new GameObject("ScrollTextMask",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            maskGo.layer = stageBox.gameObject.layer;
            var maskRect = (RectTransform)maskGo.transform;
            maskRect.SetParent(stageBox, false);
            maskRect.anchoredPosition = new Vector2(0f, 166f);
            maskRect.sizeDelta = new Vector2(1764f, 54f);
            maskGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);

            CreateSolidRule(maskRect, "TickTopRule", new Vector2(1764f, 2f),
                new Vector2(0f, 27f), WithAlpha(accent, 0.58f));
            CreateSolidRule(maskRect, "TickBotRule", new Vector2(1764f, 2f),
                new Vector2(0f, -27f), WithAlpha(accent, 0.58f));

            // Priority marquee copy — no countdown / status claim here.
            var scrollingTextTmp = CreateTmp(maskRect, "ScrollingText",
                "TRANSPONDER SIGNAL LOCKED  ///  HOSTILE ENTITY INBOUND  "
                + "///  DO NOT STAY STILL  ///  HE IS ALREADY HERE  ///  TRANSPONDER SIGNAL LOCKED  ///",
                font, 34f, WithAlpha(accent, 0.94f), new Vector2(720f, 0f),
                new Vector2(3600f, 48f), TextAlignmentOptions.Left, 1f);
            // Restores a centre pivot after CreateTmp set a left pivot for left alignment, so the
            // start and end x values in Update refer to the text's centre.
            scrollingTextTmp.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            scrollingTextTmp.enableWordWrapping = false;
            _marqueeRect = scrollingTextTmp.rectTransform;
            _marqueeStartX = 640f;
            // With the centre pivot, moving from 640 to −520 slides the text 1160 units left over
            // the full run.
            _marqueeEndX = -520f;

            // Centered focal bar.
            var focalPlate = CreateImage(stageBox, "FocalBar", null, new Color(0f, 0f, 0f, 0.97f));
            RectTransform focalRect = focalPlate.rectTransform;
            focalRect.anchoredPosition = new Vector2(0f, -24f);
            focalRect.sizeDelta = new Vector2(1260f, 178f);
            // The 1260-wide bar has edges at ±630; 10-wide rules centred at ±625 fill 620 to 630,
            // flush inside each edge.
            CreateSolidRule(focalRect, "LeftAccent", new Vector2(10f, 178f), new Vector2(-625f, 0f), danger);
            CreateSolidRule(focalRect, "RightAccent", new Vector2(10f, 178f), new Vector2(625f, 0f), danger);

            // Ghosts are created before the headline, so as earlier siblings they draw beneath it.
            _redGhostRect = CreateTmp(focalRect, "RedGhost", "HE FOUND YOU", font, 134f,
                WithAlpha(danger, 0.58f), new Vector2(-5f, 0f), new Vector2(1220f, 168f),
                TextAlignmentOptions.Center, 8f).rectTransform;
            _cyanGhostRect = CreateTmp(focalRect, "AccentGhost", "HE FOUND YOU", font, 134f,
                WithAlpha(accent, 0.36f), new Vector2(4f, 1f), new Vector2(1220f, 168f),
                TextAlignmentOptions.Center, 8f).rectTransform;

            _headlineTmp = CreateTmp(focalRect, "Headline", "HE FOUND YOU", font, 134f,
                ink, new Vector2(0f, 0f), new Vector2(1220f, 168f), TextAlignmentOptions.Center, 8f);
            _headlineRect = _headlineTmp.rectTransform;
        }

        // ------------------------------------------------------------------
        // Hairline theme — archival analog telemetry. Bone is primary,
        // bloodlight blast-red carries the rules, caps and danger copy, and
        // the cold electric blue lives only on the chromatic-aberration split.
        // ------------------------------------------------------------------
        private void BuildHairlineOverlay(RectTransform root, TMP_FontAsset font)
        {
            // Hairline colours are fixed constants, so this theme ignores the Vanilla palette.
            Color bone = new Color32(0xFC, 0xFC, 0xFC, 0xFF);   // #FCFCFC bone white
            Color boneSub = new Color32(0xFC, 0xFC, 0xFC, 0x99); // ~60% bone white
            Color blood = new Color32(0xDE, 0x02, 0x06, 0xFF);   // #DE0206 bloodlight blast-red
            Color coldBlue = new Color32(0x6E, 0xEB, 0xFF, 0x7A); // cold electric-blue split

            RectTransform stage = CreateStageBox(root);

            // Broadcast treatment carries over: full-bleed wash + optional scanlines.
            Image wash = CreateImage(root, "HairlineWash", null, new Color(0.016f, 0.016f, 0.024f, 0.58f));
            StretchFull(wash.rectTransform);
            // Same layering as Vanilla: wash at index 0 behind the stage, scanlines at index 1 if
            // that asset exists.
            wash.rectTransform.SetAsFirstSibling();

            if (DrabenoContentAssets.UiScanlines != null)
            {
                Image lines = CreateImage(root, "Scanlines", DrabenoContentAssets.UiScanlines,
                    new Color(1f, 1f, 1f, 0.14f));
                lines.type = Image.Type.Tiled;
                StretchFull(lines.rectTransform);
                lines.rectTransform.SetSiblingIndex(1);
            }

            // Camera-contrast brackets: double inset, two tints (bone inset +
            // blood-red push-out).
            CreateCornerBrackets(stage, 850f, 444f, 38f, 2f, WithAlpha(bone, 0.62f));
            CreateCornerBrackets(stage, 858f, 447f, 34f, 2f, WithAlpha(blood, 0.55f));

            // Legend pair — live signal (left) and resolved lock (right, mirrored).
            CreateTmp(stage, "Log0", "> SUIT.TELEMETRY // INTERRUPT", font, 16f,
                WithAlpha(bone, 0.88f), new Vector2(-824f, 412f), new Vector2(520f, 24f), TextAlignmentOptions.Left, 1f);
            CreateTmp(stage, "Log1", "  SIGNAL LOCK ...... 100.0%", font, 16f,
                boneSub, new Vector2(-824f, 386f), new Vector2(520f, 24f), TextAlignmentOptions.Left, 1f);
            CreateTmp(stage, "Right0", "PRIORITY 0  ·  UNREGISTERED ENTITY", font, 15f,
                WithAlpha(blood, 0.92f), new Vector2(824f, 412f), new Vector2(520f, 24f), TextAlignmentOptions.Right, 1f);
            CreateTmp(stage, "Right1", "DO NOT LOOK BACK", font, 15f,
                boneSub, new Vector2(824f, 386f), new Vector2(520f, 24f), TextAlignmentOptions.Right, 1f);

            // Center command band — dark plate, bloodlight rules and caps.
            var band = CreateImage(stage, "HairlineBand", null, new Color(0.03f, 0.015f, 0.022f, 0.93f));
            RectTransform bandRect = band.rectTransform;
            bandRect.anchoredPosition = new Vector2(0f, 18f);
            // Starts 1920 wide for the build; Update takes over the width on its first frame,
            // growing it to 2560.
            bandRect.sizeDelta = new Vector2(1920f, 158f);
            _bandRect = bandRect;
            _bandTargetWidth = 2560f;

            // The top and bottom rules are already 2560 wide as children of the band, while the
            // caps at ±947 (26 wide, spanning 934 to 960) line up with the 1920 build width.
            CreateSolidRule(bandRect, "BandTopRule", new Vector2(2560f, 2f), new Vector2(0f, 79f), blood);
            CreateSolidRule(bandRect, "BandBotRule", new Vector2(2560f, 2f), new Vector2(0f, -79f), blood);
            CreateSolidRule(bandRect, "BandLeftCap", new Vector2(26f, 158f), new Vector2(-947f, 0f), blood);
            CreateSolidRule(bandRect, "BandRightCap", new Vector2(26f, 158f), new Vector2(947f, 0f), blood);

            _redGhostRect = CreateTmp(bandRect, "RedGhost", "HE FOUND YOU", font,
                114f, WithAlpha(blood, 0.82f), new Vector2(-7f, -2f),
                new Vector2(1700f, 148f), TextAlignmentOptions.Center, 16f).rectTransform;
            _cyanGhostRect = CreateTmp(bandRect, "CyanGhost", "HE FOUND YOU", font,
                114f, coldBlue, new Vector2(5f, 1f),
                new Vector2(1700f, 148f), TextAlignmentOptions.Center, 16f).rectTransform;
            _headlineTmp = CreateTmp(bandRect, "Headline", "HE FOUND YOU", font,
                114f, bone, new Vector2(0f, 0f), new Vector2(1700f, 148f),
                TextAlignmentOptions.Center, 16f);
            _headlineRect = _headlineTmp.rectTransform;

            // Six slices, alternating red and bone, with widths 360 + 95·i (360, 455, 550, 645,
            // 740, 835); they begin centred, and the first Hairline glitch step scatters them.
            for (int i = 0; i < 6; i++)
            {
                Color slice = (i % 2 == 0)
                    ? WithAlpha(blood, 0.65f)
                    : WithAlpha(bone, 0.45f);
                RectTransform bar = CreateSolidRule(bandRect, $"GlitchSlice_{i}",
                    new Vector2(360f + (i * 95f), 2f), Vector2.zero, slice);
                _glitchBars.Add(bar);
            }

            // Subordinate rules and subtitle.
            CreateSolidRule(stage, "SubRuleA", new Vector2(760f, 1.5f), new Vector2(0f, -94f),
                WithAlpha(blood, 0.85f));
            CreateSolidRule(stage, "SubRuleB", new Vector2(760f, 1f), new Vector2(0f, -100f),
                WithAlpha(bone, 0.42f));

            CreateTmp(stage, "SubLine", "TRACKING ACTIVE", font, 23f,
                WithAlpha(bone, 0.9f), new Vector2(0f, -124f), new Vector2(900f, 34f),
                TextAlignmentOptions.Center, 6f);
            CreateTmp(stage, "MicroLine", "SIGNAL SOURCE: UNKNOWN  //  DISTANCE: CLOSING  //  RUN", font,
                16f, new Color32(0xFF, 0x3A, 0x34, 0xF5), new Vector2(0f, -158f), new Vector2(1100f, 28f),
                TextAlignmentOptions.Center, 3f);

            if (DrabenoContentAssets.UiBarcode != null)
            {
                Image barcode = CreateImage(stage, "Barcode", DrabenoContentAssets.UiBarcode,
                    WithAlpha(bone, 0.55f));
                barcode.rectTransform.anchoredPosition = new Vector2(0f, -196f);
                barcode.rectTransform.sizeDelta = new Vector2(220f, 18f);
            }

            CreateTmp(stage, "BotLeft", "SYS//OVERRIDE_LOCK", font, 15f,
                WithAlpha(bone, 0.5f), new Vector2(-824f, -412f), new Vector2(400f, 24f),
                TextAlignmentOptions.Left, 1f);
            // Initial text matches TotalDuration, so the first frame changes it only slightly.
            _countdownTmp = CreateTmp(stage, "BotRight", "00:00:03.60  REM", font, 15f,
                WithAlpha(blood, 0.78f), new Vector2(824f, -412f), new Vector2(400f, 24f),
                TextAlignmentOptions.Right, 1f);
        }

        /// <summary>
        /// Builds the Immersive overlay as a child of the glass plane with its own CanvasGroup and
        /// sets _overlayRoot and _rootGroup here, so Update's fade and StopImmediate's destroy work
        /// just as for canvas themes.
        /// </summary>
        private void BuildImmersiveGlassOverlay(RectTransform glassPlane, TMP_FontAsset font)
        {
            Color cyan = new Color32(0xBE, 0xE5, 0xFB, 0xF2);
            Color amber = new Color32(0xFF, 0xC2, 0x1A, 0xF5);
            Color blood = new Color32(0xFF, 0x30, 0x2A, 0xF5);
            Color ghost = new Color32(0xFF, 0xF2, 0xF0, 0xFA);

            var group = new GameObject("ZENRIRIX_DrabenoImmersiveAlert", typeof(RectTransform), typeof(CanvasGroup));
            group.layer = glassPlane.gameObject.layer;
            var layer = (RectTransform)group.transform;
            layer.SetParent(glassPlane, false);

            // Keep the glass reference region large.
            layer.anchorMin = new Vector2(0.5f, 0.5f);
            layer.anchorMax = new Vector2(0.5f, 0.5f);
            layer.anchoredPosition = Vector2.zero;
            // A fixed 2560x1440 reference area centred on the plane; the layout coordinates below
            // are laid out in this space and are not scaled to the plane size.
            layer.sizeDelta = new Vector2(2560f, 1440f);
            layer.localScale = Vector3.one;

            _overlayRoot = group;
            _rootGroup = group.GetComponent<CanvasGroup>();
            _rootGroup.alpha = 0f;
            _rootGroup.interactable = false;
            _rootGroup.blocksRaycasts = false;

            // Glass-native composition.
            Image red = CreateImage(layer, "VisorScatter", null, new Color(0.70f, 0.08f, 0.08f, 0.16f));
            red.rectTransform.anchoredPosition = new Vector2(0f, 10f);
            red.rectTransform.sizeDelta = new Vector2(1820f, 340f);
            CreateSolidRule(layer, "BrowRail", new Vector2(1240f, 3f), new Vector2(0f, 346f), blood);
            // Each dark-edge call creates two objects: a black offset copy and then the coloured
            // text on top.
            CreateTmpWithDarkEdge(layer, "BrowText", "VISOR OVERRIDE  //  PRIORITY 0", font, 34f,
                amber, new Vector2(0f, 388f), new Vector2(1100f, 52f), 5f);
            if (DrabenoContentAssets.UiWarningTri != null)
            {
                Image tl = CreateImage(layer, "TriL", DrabenoContentAssets.UiWarningTri, amber);
                tl.rectTransform.anchoredPosition = new Vector2(-470f, 388f);
                tl.rectTransform.sizeDelta = new Vector2(36f, 36f);
                Image tr = CreateImage(layer, "TriR", DrabenoContentAssets.UiWarningTri, amber);
                tr.rectTransform.anchoredPosition = new Vector2(470f, 388f);
                tr.rectTransform.sizeDelta = new Vector2(36f, 36f);
            }

            // Top and bottom "caution rails" frame the centered headline band.
            CreateSolidRule(layer, "CenterTopRail", new Vector2(1740f, 4f), new Vector2(0f, 152f), blood);
            CreateSolidRule(layer, "CenterBotRail", new Vector2(1740f, 4f), new Vector2(0f, -152f), blood);
            // Brackets at half-size 870 by 152 line up with the ends of the 1740-wide rails at y
            // ±152.
            CreateCornerBrackets(layer, 870f, 152f, 58f, 3f, cyan);

            // These initial ghost offsets hold only until the first glitch step at 0.25 s; this
            // theme then takes the non-Hairline offsets in Update.
            _redGhostRect = CreateTmp(layer, "GlassReflRed", "HE FOUND YOU", font, 174f,
                WithAlpha(blood, 0.36f), new Vector2(8f, -12f), new Vector2(1720f, 220f),
                TextAlignmentOptions.Center, 16f).rectTransform;
            _cyanGhostRect = CreateTmp(layer, "GlassReflCyan", "HE FOUND YOU", font, 174f,
                WithAlpha(cyan, 0.25f), new Vector2(-7f, 6f), new Vector2(1720f, 220f),
                TextAlignmentOptions.Center, 16f).rectTransform;
            _headlineTmp = CreateTmpWithDarkEdge(layer, "Headline", "HE FOUND YOU", font, 174f,
                ghost, new Vector2(0f, 0f), new Vector2(1720f, 220f), 16f);
            _headlineRect = _headlineTmp.rectTransform;
            CreateTmpWithDarkEdge(layer, "SubStatus", "SIGNAL LOCKED", font, 34f,
                cyan, new Vector2(0f, -214f), new Vector2(1100f, 48f), 6f);

            // Bottom warning chin.
            CreateSolidRule(layer, "ChinRail", new Vector2(1380f, 2f), new Vector2(0f, -310f),
                WithAlpha(cyan, 0.85f));
            CreateTmpWithDarkEdge(layer, "ChinTicker", "PROXIMITY BREACH  ///  DO NOT STAY STILL  ///  HE IS HERE", font,
                26f, blood, new Vector2(0f, -356f), new Vector2(1500f, 44f), 4f);
        }

        // ------------------------------------------------------------------
        // Native fallback visibility while the in-glass alert owns the moment.
        // ------------------------------------------------------------------
        private void ApplyFallbackHudHide(HUDManager hud)
        {
            // The list is cleared first so stale entries from an earlier run are never restored
            // twice. Hiding happens only for Immersive, and only for groups with alpha above 0.01;
            // groups that are already hidden are not recorded, so restoring leaves them untouched.
            _fallbackHiddenGroups.Clear();
            if (_activeTheme != CoreInteropBridge.ResolvedHudTheme.Immersive) return;
            if (hud.HUDElements == null) return;

            for (int i = 0; i < hud.HUDElements.Length; i++)
            {
                HUDElement element = hud.HUDElements[i];
                if (element == null || element.canvasGroup == null) continue;

                float current = element.canvasGroup.alpha;
                if (current > 0.01f)
                {
                    _fallbackHiddenGroups.Add((element.canvasGroup, current));
                    element.canvasGroup.alpha = 0f;
                }
            }
        }

        /// <summary>
        /// Puts back each saved alpha, skipping groups destroyed in the meantime; it does nothing
        /// when the list is empty, as for every non-Immersive run.
        /// </summary>
        private void RestoreFallbackHud()
        {
            for (int i = 0; i < _fallbackHiddenGroups.Count; i++)
            {
                (CanvasGroup canvasGroup, float alpha) = _fallbackHiddenGroups[i];
                if (canvasGroup != null) canvasGroup.alpha = alpha;
            }

            _fallbackHiddenGroups.Clear();
        }

        // ------------------------------------------------------------------
        // Native canvas / pause-menu layering (Vanilla + Hairline)
        // ------------------------------------------------------------------
        private static Canvas ResolveHudCanvas(HUDManager hud)
        {
            // Prefers the root canvas above the HUD container so the overlay covers the whole HUD,
            // not a nested sub-canvas; otherwise it falls back to the first Canvas under the HUD
            // manager, inactive ones included.
            if (hud.HUDContainer != null)
            {
                var canvas = hud.HUDContainer.GetComponentInParent<Canvas>();
                if (canvas != null) return canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            }
            return hud.GetComponentInChildren<Canvas>(true);
        }

        private static void PlaceBeneathPauseMenu(RectTransform layer, Canvas canvas)
        {
            // Looks only at direct children of the canvas for "QuickMenu".
            Transform quickMenu = canvas.transform.Find("QuickMenu");
            if (quickMenu != null)
            {
                // The layer was just parented as the last child; moving it to QuickMenu's index
                // pushes QuickMenu one place later, so QuickMenu draws over the overlay. Without a
                // QuickMenu child the overlay stays last and draws over everything else on the
                // canvas.
                layer.SetSiblingIndex(Mathf.Max(0, quickMenu.GetSiblingIndex()));
                return;
            }

            layer.SetAsLastSibling();
        }

        // Fixed 1920x1080 stage, scaled uniformly to fit the parent on its
        // limiting axis.
        private static RectTransform CreateStageBox(RectTransform parent)
        {
            var go = new GameObject("Stage1920x1080", typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(1920f, 1080f);

            // Example: a 2560x1440 parent gives min(1.333, 1.333) = 1.333; a 2560x1080 parent
            // gives min(1.333, 1.0) = 1.0, so the full stage always fits. A parent of 10 units or
            // less on either axis leaves the scale at 1.
            Rect layerRect = parent.rect;
            if (layerRect.width > 10f && layerRect.height > 10f)
            {
                float uniform = Mathf.Min(layerRect.width / 1920f, layerRect.height / 1080f);
                rt.localScale = new Vector3(uniform, uniform, 1f);
            }

            return rt;
        }

        /// <summary>
        /// Anchors fill the parent and the offsets are zeroed, so the rect matches the parent
        /// exactly and follows its size.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static Image CreateImage(Transform parent, string name, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Every image is built with raycastTarget off so the overlay never intercepts UI
            // input.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A solid coloured rectangle centred at pos; used for rules, caps, rails, brackets and
        /// glitch slices.
        /// </summary>
        private static RectTransform CreateSolidRule(Transform parent, string name,
            Vector2 size, Vector2 pos, Color color)
        {
            Image img = CreateImage(parent, name, null, color);
            img.rectTransform.anchoredPosition = pos;
            img.rectTransform.sizeDelta = size;
            return img.rectTransform;
        }

        private static void CreateRectOutline(Transform parent, string name,
            Vector2 size, Vector2 center, float thickness, Color color)
        {
            // Each side is a rule centred on the outline edge, so the thickness straddles the
            // edge. Example: a 1792x972 outline puts its top rule at y = 486.
            float halfW = size.x * 0.5f;
            float halfH = size.y * 0.5f;

            CreateSolidRule(parent, name + "_T", new Vector2(size.x, thickness),
                center + new Vector2(0f, halfH), color);
            CreateSolidRule(parent, name + "_B", new Vector2(size.x, thickness),
                center + new Vector2(0f, -halfH), color);
            CreateSolidRule(parent, name + "_L", new Vector2(thickness, size.y),
                center + new Vector2(-halfW, 0f), color);
            CreateSolidRule(parent, name + "_R", new Vector2(thickness, size.y),
                center + new Vector2(halfW, 0f), color);
        }

        private static void CreateCornerBrackets(Transform parent,
            float halfW, float halfH, float arm, float thickness, Color color)
        {
            // Arms are offset by half their length so each begins at the corner. Example: arm 38
            // gives o = 19, and the top-left horizontal arm centred at x = −850 + 19 covers −850
            // to −812.
            float o = arm * 0.5f;

            CreateSolidRule(parent, "BrTL_H", new Vector2(arm, thickness), new Vector2(-halfW + o, halfH), color);
            CreateSolidRule(parent, "BrTL_V", new Vector2(thickness, arm), new Vector2(-halfW, halfH - o), color);

            CreateSolidRule(parent, "BrTR_H", new Vector2(arm, thickness), new Vector2(halfW - o, halfH), color);
            CreateSolidRule(parent, "BrTR_V", new Vector2(thickness, arm), new Vector2(halfW, halfH - o), color);

            CreateSolidRule(parent, "BrBL_H", new Vector2(arm, thickness), new Vector2(-halfW + o, -halfH), color);
            CreateSolidRule(parent, "BrBL_V", new Vector2(thickness, arm), new Vector2(-halfW, -halfH + o), color);

            CreateSolidRule(parent, "BrBR_H", new Vector2(arm, thickness), new Vector2(halfW - o, -halfH), color);
            CreateSolidRule(parent, "BrBR_V", new Vector2(thickness, arm), new Vector2(halfW, -halfH + o), color);
        }

        private static TextMeshProUGUI CreateTmp(Transform parent, string name, string text,
            TMP_FontAsset font, float size, Color color, Vector2 pos,
            Vector2 box, TextAlignmentOptions align, float charSpacing)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            // Left and right alignment move the pivot to that side so pos marks the text edge;
            // centre and other alignments keep the default pivot. Wrapping is turned off and
            // overflow allowed, so long text spills past the box instead of wrapping or cutting
            // off.
            if (align == TextAlignmentOptions.Left) rt.pivot = new Vector2(0f, 0.5f);
            else if (align == TextAlignmentOptions.Right) rt.pivot = new Vector2(1f, 0.5f);

            rt.anchoredPosition = pos;
            rt.sizeDelta = box;

            TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
            // A null font keeps the component's default font instead of clearing it.
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = align;
            tmp.characterSpacing = charSpacing;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            return tmp;
        }

        /// <summary>
        /// The black copy is created first, so it draws behind; its (2, −2) offset shows as a dark
        /// edge below and to the right. Only the front text is returned, so the ghost and glitch
        /// logic move just that copy.
        /// </summary>
        private static TextMeshProUGUI CreateTmpWithDarkEdge(Transform parent, string name,
            string text, TMP_FontAsset font, float size, Color color,
            Vector2 pos, Vector2 box, float charSpacing)
        {
            // Cheap dark drop edge under the text for camera contrast.
            CreateTmp(parent, name + "_Edge", text, font, size, new Color(0f, 0f, 0f, 0.72f),
                pos + new Vector2(2f, -2f), box, TextAlignmentOptions.Center, charSpacing);
            return CreateTmp(parent, name, text, font, size, color, pos, box,
                TextAlignmentOptions.Center, charSpacing);
        }

        /// <summary>
        /// Copies the RGB and swaps only the alpha, discarding the source alpha.
        /// </summary>
        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    }
}
