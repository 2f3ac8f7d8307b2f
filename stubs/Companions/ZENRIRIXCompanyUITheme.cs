// Stand-in for the maker's HUD theme companion mod: the selected HUD theme and colour preset, the immersive suit-glass plane and per-theme fonts.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    /// <summary>Only the values the callers name; 1 and 3 are left unused.</summary>
    public enum HudTheme
    {
        Vanilla = 0,
        Hairline = 2,
        Immersive = 4
    }

    /// <summary>The selected theme and preset; the palette is a row of a small preset table (unknown presets use "Default").</summary>
    public static class UiThemeState
    {
        // Accent, Dim, Panel, Ink, Danger, Warning.
        private static readonly Dictionary<string, Color32[]> Presets = new Dictionary<string, Color32[]>
        {
            ["Default"] = new Color32[]
            {
                new Color32(255, 118, 0, 255), new Color32(243, 100, 0, 224), new Color32(42, 10, 0, 224),
                new Color32(255, 255, 255, 255), new Color32(219, 33, 26, 255), new Color32(255, 208, 0, 255)
            },
            ["Arctic"] = new Color32[]
            {
                new Color32(96, 200, 255, 255), new Color32(70, 160, 220, 224), new Color32(6, 20, 36, 224),
                new Color32(235, 245, 255, 255), new Color32(255, 72, 88, 255), new Color32(255, 220, 120, 255)
            },
            ["Bone"] = new Color32[]
            {
                new Color32(232, 224, 208, 255), new Color32(190, 182, 166, 224), new Color32(16, 14, 12, 224),
                new Color32(245, 240, 230, 255), new Color32(200, 20, 24, 255), new Color32(240, 190, 60, 255)
            }
        };

        public static HudTheme CurrentHudTheme { get; set; } = HudTheme.Vanilla;
        public static string CurrentPreset { get; set; } = "Default";

        public static Color Accent => Row[0];
        public static Color Dim => Row[1];
        public static Color Panel => Row[2];
        public static Color Ink => Row[3];
        public static Color Danger => Row[4];
        public static Color Warning => Row[5];

        private static Color32[] Row =>
            CurrentPreset != null && Presets.TryGetValue(CurrentPreset, out var row) ? row : Presets["Default"];
    }

    public static class ImmersiveAlertGlassBridge
    {
        private const string PlaneName = "SuitGlassPlane";
        private static RectTransform _plane;
        private static int _holds;
        private static readonly Dictionary<HudTheme, TMP_FontAsset> Fonts = new Dictionary<HudTheme, TMP_FontAsset>();

        public static bool IsImmersiveGlassActive =>
            UiThemeState.CurrentHudTheme == HudTheme.Immersive && HUDManager.Instance != null;

        /// <summary>Creates (or returns) the 2560x1440 glass plane under the HUD's root canvas and counts the hold; null without a HUD.</summary>
        public static RectTransform AcquireAlertGlassPlane()
        {
            if (_plane == null)
            {
                _holds = 0;
                var canvas = ResolveHudRootCanvas();
                if (canvas == null)
                    return null;

                var go = new GameObject(PlaneName, typeof(RectTransform));
                go.layer = canvas.gameObject.layer;
                _plane = (RectTransform)go.transform;
                _plane.SetParent(canvas.transform, false);
                _plane.anchorMin = new Vector2(0.5f, 0.5f);
                _plane.anchorMax = new Vector2(0.5f, 0.5f);
                _plane.anchoredPosition = Vector2.zero;
                _plane.sizeDelta = new Vector2(2560f, 1440f);
            }

            _holds++;
            return _plane;
        }

        /// <summary>Drops one hold; the plane is destroyed when nobody holds it.</summary>
        public static void ReleaseAlertGlassPlane()
        {
            if (_plane == null)
            {
                _holds = 0;
                return;
            }
            if (_holds > 0)
                _holds--;
            if (_holds == 0)
            {
                Object.Destroy(_plane.gameObject);
                _plane = null;
            }
        }

        /// <summary>A font asset per theme, created once and named after it; Vanilla uses the fallback.</summary>
        public static TMP_FontAsset GetThemeFont(HudTheme theme, TMP_FontAsset fallback)
        {
            if (theme == HudTheme.Vanilla)
                return fallback;
            if (Fonts.TryGetValue(theme, out var font) && font != null)
                return font;

            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = theme.ToString();
            Fonts[theme] = font;
            return font;
        }

        private static Canvas ResolveHudRootCanvas()
        {
            var hud = HUDManager.Instance;
            if (hud == null)
                return null;
            if (hud.HUDContainer != null)
            {
                var canvas = hud.HUDContainer.GetComponentInParent<Canvas>();
                if (canvas != null)
                    return canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            }
            return hud.GetComponentInChildren<Canvas>(true);
        }
    }
}
