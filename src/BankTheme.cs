/*
 * Holds the app-wide dark/light theme as a single static flag and derives every UI color from it
 * on each read, so flipping IsDark changes what the next lookup returns. Save writes the flag to a
 * theme.txt file in the accounts folder, and Load reads it back. Item quality names map to fixed
 * rarity colors that ignore the theme.
 */
using System;
using System.IO;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// Global theme system. Persists to accounts/theme.txt
    /// Exposes Dark/Light color values used throughout the app.
    /// </summary>
    public static class BankTheme
    {
        // ─── Theme State ─────────────────────────────────────────
        public static bool IsDark = true;

        // ─── Colors ──────────────────────────────────────────────
        public static Color PanelBg => IsDark ? new Color(0.09f, 0.09f, 0.12f, 1f) : new Color(0.93f, 0.93f, 0.95f, 1f);
        /// <summary>
        /// Each property builds a new Color on every access, so callers must read it again after
        /// IsDark changes to see the other theme.
        /// </summary>
        public static Color ModalBg => IsDark ? new Color(0.14f, 0.14f, 0.14f, 1f) : new Color(0.96f, 0.96f, 0.97f, 1f);
        public static Color CardBg => IsDark ? new Color(0.18f, 0.18f, 0.22f, 1f) : new Color(0.88f, 0.88f, 0.91f, 1f);
        public static Color InputBg => IsDark ? new Color(0.20f, 0.20f, 0.24f, 1f) : new Color(0.89f, 0.89f, 0.92f, 1f);
        /// <summary>
        /// The overlay is black in both themes; only its alpha differs, 0.9 in dark and 0.6 in
        /// light.
        /// </summary>
        public static Color DimmerBg => IsDark ? new Color(0f, 0f, 0f, 0.9f) : new Color(0f, 0f, 0f, 0.6f);

        public static Color TextPrimary => IsDark ? new Color(0.95f, 0.95f, 0.95f, 1f) : new Color(0.10f, 0.10f, 0.12f, 1f);
        public static Color TextSecondary => IsDark ? new Color(0.75f, 0.75f, 0.75f, 1f) : new Color(0.35f, 0.35f, 0.38f, 1f);
        public static Color TextDim => IsDark ? new Color(0.60f, 0.60f, 0.60f, 1f) : new Color(0.50f, 0.50f, 0.52f, 1f);

        public static Color Accent => new Color(1f, 0.72f, 0.36f, 1f); // Same in both themes.

        // ─── Additional App-Specific Colors ──────────────────────
        public static Color TopBar => IsDark ? new Color32( 30,  30,  30, 255) : new Color32(210, 210, 218, 255);
        /// <summary>
        /// Color32 byte channels convert implicitly to Color by dividing by 255, so 45 becomes
        /// about 0.18.
        /// </summary>
        public static Color UrlBar => IsDark ? new Color32( 45,  45,  45, 255) : new Color32(235, 235, 240, 255);
        public static Color FrameBg => IsDark ? new Color32( 22,  22,  22, 255) : new Color32(200, 200, 208, 255);
        /// <summary>
        /// Half alpha in both themes lets content behind the scroll area show through.
        /// </summary>
        public static Color ScrollBg => IsDark ? new Color(0.1f, 0.1f, 0.1f, 0.5f) : new Color(0.82f, 0.82f, 0.85f, 0.5f);
        public static Color UrlTextColor => IsDark ? new Color(0.92f, 0.92f, 0.92f, 1f) : new Color(0.20f, 0.20f, 0.22f, 1f);
        public static Color SettingsCardBg => IsDark ? new Color(0.16f, 0.16f, 0.20f, 1f) : new Color(0.87f, 0.87f, 0.90f, 1f);

        // ─── Quality Colors (same in both themes — item rarity) ──
        public static Color QualityHeavenly => new Color32(255, 200,  50, 255);
        public static Color QualityPremium  => new Color32(225,  75, 255, 255);
        public static Color QualityStandard => new Color32(100, 190, 255, 255);
        public static Color QualityPoor     => new Color32( 80, 145,  50, 255);
        public static Color QualityTrash    => new Color32(125,  50,  50, 255);

        /// <summary>Get color for an item quality name.</summary>
        public static Color GetQualityColor(string quality)
        {
            // Null or empty quality falls back to white, as unknown names do.
            if (string.IsNullOrEmpty(quality)) return Color.white;
            // Lowercasing first makes matching case-insensitive, so "Heavenly" and "HEAVENLY" both
            // give the gold color.
            switch (quality.ToLower())
            {
                case "heavenly": return QualityHeavenly;
                case "premium":  return QualityPremium;
                case "standard": return QualityStandard;
                case "poor":     return QualityPoor;
                case "trash":    return QualityTrash;
                default:         return Color.white;
            }
        }

        /// <summary>
        /// Only the text "Light", trimmed and case-insensitive, selects the light theme; any other
        /// content selects dark. A missing file leaves IsDark as it was, and any read error is
        /// swallowed with the same effect.
        /// </summary>
        public static void Load() {
            try {
                string path = GetThemePath();
                if (File.Exists(path)) {
                    IsDark = !File.ReadAllText(path).Trim().Equals("Light", StringComparison.OrdinalIgnoreCase);
                }
            } catch { }
        }

        /// <summary>
        /// Writes exactly the "Dark" or "Light" token that Load understands; failures are silently
        /// ignored, so the choice may just not persist.
        /// </summary>
        public static void Save() {
            try {
                string path = GetThemePath();
                var dir = Path.GetDirectoryName(path);
                // Creates the accounts folder first so the write does not fail on a fresh install.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, IsDark ? "Dark" : "Light");
            } catch { }
        }

        private static string GetThemePath()
        {
            return Path.Combine(Main.AccountsPath, "theme.txt");
        }
    }
}
