/*
 * Supplies the vest item's visuals. Load finds a bundle file, opens it with Unity's AssetBundle
 * API and takes two prefabs from it. A 64×64 icon sprite is drawn pixel by pixel in code, so the
 * item has an icon whether or not the bundle loads. The search looks beside the plugin assembly
 * first, then recursively under the BepInEx plugins folder. All state is static and shared: Load
 * sets Ready, the prefab properties and the cached sprite, and IconSprite builds the sprite on
 * first access if Load has not run yet; failures are logged and reported as false.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx;
using Object = UnityEngine.Object;

namespace MelleDor.Items
{
    /// <summary>
    /// Loads the Donda-style vest AssetBundle (prefabs: DondaVestPickup, DondaVestWorn).
    /// Place zenririx_donda_vest.bundle next to MelleDor.dll or under BepInEx/plugins.
    /// </summary>
    internal static class DondaVestAssets
    {
        /// <summary>
        /// The same name is used as the search pattern in FindBundlePath and in every log message.
        /// </summary>
        internal const string BundleFileName = "zenririx_donda_vest.bundle";

        /// <summary>
        /// Kept open after a successful load, since both prefabs are taken from it; it is unloaded
        /// only when a prefab is missing.
        /// </summary>
        private static AssetBundle _bundle;
        private static Texture2D _iconTexture;
        private static Sprite _iconSprite;

        /// <summary>
        /// True only when both prefabs were found; once set, Load returns early without touching
        /// the disk again.
        /// </summary>
        internal static bool Ready { get; private set; }

        internal static GameObject PickupPrefab { get; private set; }
        internal static GameObject WornPrefab { get; private set; }

        internal static Sprite IconSprite
        {
            get
            {
                if (_iconSprite != null) return _iconSprite;
                // The assignment caches the new sprite, so later reads return the same instance
                // instead of drawing another.
                return _iconSprite = CreateProceduralVestIcon();
            }
        }

        internal static bool Load()
        {
            // The icon is built before any bundle work, so the shelf gets an icon even when the
            // bundle is absent or broken.
            if (_iconSprite == null)
            {
                _iconSprite = CreateProceduralVestIcon();
            }
            if (Ready) return true;

            string path = FindBundlePath();
            if (string.IsNullOrEmpty(path))
            {
                DrabenoContentPlugin.Log?.LogWarning(
                    $"[DondaVest] {BundleFileName} not found beside plugin or under BepInEx/plugins.");
                return false;
            }

            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    DrabenoContentPlugin.Log?.LogError($"[DondaVest] Failed to open AssetBundle: {path}");
                    return false;
                }

                PickupPrefab = _bundle.LoadAsset<GameObject>("DondaVestPickup");
                WornPrefab = _bundle.LoadAsset<GameObject>("DondaVestWorn");
                // A bundle holding only one of the two names still counts as a failed load, and
                // Load returns false.
                Ready = PickupPrefab != null && WornPrefab != null;
                // The bundle is closed again, so the next call can open the same file.
                if (!Ready) { _bundle.Unload(false); _bundle = null; }

                // This info line is logged on partial failure too; its pickup and worn flags show
                // which prefab was missing.
                DrabenoContentPlugin.Log?.LogInfo(
                    $"[DondaVest] Loaded {BundleFileName} from {path} (pickup={PickupPrefab != null}, worn={WornPrefab != null}).");
                return Ready;
            }
            catch (Exception e)
            {
                DrabenoContentPlugin.Log?.LogError($"[DondaVest] Error loading {BundleFileName}: {e}");
                return false;
            }
        }

        /// <summary>
        /// Procedural vest icon for the items shelf.
        /// </summary>
        private static Sprite CreateProceduralVestIcon()
        {
            const int size = 64;
            // Unity's texture row 0 is the bottom, so larger py values below are drawn higher in
            // the icon.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "ZENRIRIX_DondaVest_IconTex";
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave together with DontDestroyOnLoad keeps the procedurally made texture
            // alive across scene changes and unused-asset unloads.
            tex.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(tex);

            var pixels = new Color32[size * size];
            Color32 transparent = new Color32(0, 0, 0, 0);
            Color32 outline = new Color32(14, 16, 20, 255);
            Color32 shell = new Color32(34, 37, 44, 255);
            Color32 shellLight = new Color32(46, 50, 58, 255);
            Color32 panel = new Color32(56, 61, 70, 255);
            Color32 strap = new Color32(82, 88, 100, 255);
            Color32 pocket = new Color32(22, 24, 29, 255);
            Color32 seam = new Color32(18, 20, 24, 255);
            Color32 whiteSlit = new Color32(242, 244, 248, 255);

            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = transparent;
            }

            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    if (!InsideVest(px, py)) continue;
                    // A pixel inside the shape becomes outline when any of its four neighbours is
                    // outside. Neighbours at x = -1 or 64 and y = -1 fail InsideVest's range
                    // checks, so indexing never leaves the array.
                    bool edge = !InsideVest(px - 1, py) || !InsideVest(px + 1, py) || !InsideVest(px, py - 1) || !InsideVest(px, py + 1);
                    if (edge)
                    {
                        pixels[py * size + px] = outline;
                        continue;
                    }
                    // Rows from 36 upward (neck and straps) use the lighter shell colour. The two
                    // checks below recolour bands on the left and right straps.
                    Color32 c = py >= 36 ? shellLight : shell;
                    if (py >= 46 && py <= 48 && ((px >= 17 && px <= 23) || (px >= 40 && px <= 46)))
                    {
                        c = pocket;
                    }
                    if (py == 49 && ((px >= 17 && px <= 23) || (px >= 40 && px <= 46)))
                    {
                        c = strap;
                    }
                    pixels[py * size + px] = c;
                }
            }

            for (int py = 12; py <= 36; py++)
            {
                // The front panel narrows at both ends. At py = 12 the taper is 2, so it spans x
                // 19..44; at py = 36 the taper is 3, so it spans x 20..43; rows 14..33 use the
                // full 17..46.
                int taper = py > 33 ? py - 33 : py < 14 ? 14 - py : 0;
                int left = 17 + taper;
                int right = 46 - taper;
                for (int px = left; px <= right; px++)
                {
                    if (!InsideVest(px, py)) continue;
                    // The panel's side columns and bottom row take the dark colour as a border.
                    // The top row and the columns just inside it near the top take the strap
                    // colour.
                    if (px == left || px == right || py == 12)
                    {
                        pixels[py * size + px] = pocket;
                    }
                    else if (py == 36 || (py > 33 && (px == left + 1 || px == right - 1)))
                    {
                        pixels[py * size + px] = strap;
                    }
                    else
                    {
                        pixels[py * size + px] = panel;
                    }
                }
            }

            foreach (int py in new[] { 16, 20, 24 })
            {
                for (int px = 20; px <= 43; px++)
                {
                    // Draws three horizontal lines across the panel; every x divisible by 4 (20,
                    // 24, …, 40) gets a lighter dot.
                    pixels[py * size + px] = px % 4 == 0 ? strap : pocket;
                }
            }

            string[] letter =
            {
                "110 010 101 110 010",
                "101 101 111 101 101",
                "101 101 111 101 111",
                "101 101 101 101 101",
                "110 010 101 110 101",
            };
            const int lx = 22;
            const int ly = 32;
            // The first string is drawn at y = 32 and each later one a row lower. Every '1' sets
            // one pixel at column 22 plus its index, and spaces leave gaps.
            for (int ry = 0; ry < letter.Length; ry++)
            {
                string row = letter[ry];
                int gy = ly - ry;
                for (int cx = 0; cx < row.Length; cx++)
                {
                    if (row[cx] != '1') continue;
                    int gx = lx + cx;
                    // The dark seam copy sits one pixel below each lit pixel as a drop shadow. It
                    // is drawn in a separate earlier pass so the white pass overwrites any shadow
                    // that lands on another lit pixel.
                    if (gy - 1 >= 0) pixels[(gy - 1) * size + gx] = seam;
                }
            }
            for (int ry = 0; ry < letter.Length; ry++)
            {
                string row = letter[ry];
                int gy = ly - ry;
                for (int cx = 0; cx < row.Length; cx++)
                {
                    if (row[cx] != '1') continue;
                    int gx = lx + cx;
                    pixels[gy * size + gx] = whiteSlit;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);

            // Pixels-per-unit equals the texture size, so the sprite is one world unit across with
            // a centred pivot.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.name = "ZENRIRIX_DondaVest_Icon";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(sprite);
            _iconTexture = tex;
            return sprite;

            // Rows 7..35 are the body. At y = 9, grow = 2 and halfW = 17, giving x 14..48; from y
            // = 16 on, halfW = 20, giving x 11..51.
            bool InsideVest(int x, int y)
            {
                if (y < 7 || y > 57) return false;
                if (y <= 35)
                {
                    int grow = y < 11 ? 11 - y : 0;
                    int halfW = 19 - grow + (y <= 15 ? 0 : 1);
                    halfW = Mathf.Min(20, halfW);
                    int cx = 31;
                    return Mathf.Abs(x - cx) <= halfW && x >= 11 + grow && x <= 52 - grow;
                }
                if (y <= 42)
                {
                    // Rows 36..42 narrow from a half-width of 19 to 16. From y = 39 a centre notch
                    // opens and widens by one per row: at y = 42 the inset is 4, removing x
                    // 28..35.
                    float t = (y - 35f) / 7f;
                    int halfW = Mathf.RoundToInt(Mathf.Lerp(19f, 16f, t));
                    int cx = 31;
                    if (x < cx + 1 - halfW || x > cx + halfW) return false;
                    if (y >= 39)
                    {
                        int inset = y - 38;
                        if (x >= cx + 1 - inset && x <= cx + inset) return false;
                    }
                    return true;
                }
                {
                    // Rows 43..57 are two separate shoulder straps, x 16..24 and 39..47. From y =
                    // 55 their outer edges step inward by one per row.
                    int shoulder = y >= 55 ? y - 54 : 0;
                    bool left = x >= 16 + shoulder && x <= 24;
                    bool right = x >= 39 && x <= 47 - shoulder;
                    return left || right;
                }
            }
        }

        private static string FindBundlePath()
        {
            var dll = typeof(DondaVestAssets).Assembly.Location;
            string dir = Path.GetDirectoryName(dll);
            if (!string.IsNullOrEmpty(dir))
            {
                // The folder holding the plugin assembly is checked first, so a copy there wins
                // over any copy elsewhere under plugins.
                string beside = Path.Combine(dir, BundleFileName);
                if (File.Exists(beside)) return beside;
            }

            try
            {
                string pluginRoot = Paths.PluginPath;
                if (!string.IsNullOrEmpty(pluginRoot) && Directory.Exists(pluginRoot))
                {
                    // All matches under the plugins tree are sorted case-insensitively and the
                    // first is taken, so the choice among duplicates stays the same from run to
                    // run. No match yields null.
                    return Directory
                        .GetFiles(pluginRoot, BundleFileName, SearchOption.AllDirectories)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // A failed directory scan is only a warning; the method falls through and returns
                // null, which Load reports as not found.
                DrabenoContentPlugin.Log?.LogWarning($"[DondaVest] Plugin scan for {BundleFileName} failed: {ex.Message}");
            }

            return null;
        }
    }
}
