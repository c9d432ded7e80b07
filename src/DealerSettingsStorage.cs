/*
 * Keeps two per-user settings files, one for the dealer tracker panel and one for dope dealer
 * automation, as plain text with one Key=Value line per setting. Each loader starts from a fresh
 * object holding its field defaults and overwrites only the keys it recognises, so a missing file,
 * a missing key or an unknown key leaves the default in place. Each saver writes every field back
 * in the format its loader reads. Errors in either direction are caught and logged through
 * DabLogger rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DradeNor
{
    /// <summary>Dealer tracker HUD + Dope Dealer automation settings.</summary>
    [Serializable]
    public class DealerTrackerSettings
    {
        public bool Enabled;
        public float PanelX = 100f, PanelY = 100f;
        public float PanelOpacity = 0.85f;
        public int FontSize = 14;
        public bool ShowCash = true;
        public bool ShowProducts = true;
        public bool ShowCustomers = true;
        public string PanelTheme = "Dark";
    }

    /// <summary>
    /// Each AutoCollect flag for a named dealer starts false, and the collection interval defaults
    /// to 300 seconds.
    /// </summary>
    [Serializable]
    public class DopeDealerSettings
    {
        public bool AutoCollectEnabled;
        public string TargetAccountNumber = "";
        public bool CreatePerDealerAccounts;
        public int AutoCollectIntervalSeconds = 300;
        public bool AutoCollectBrad, AutoCollectJane, AutoCollectBenji, AutoCollectLeo, AutoCollectWei, AutoCollectMolly;
        public bool EnforceLaundering;
    }

    /// <summary>
    /// Holds no state: every call resolves the path again and reads or writes the whole file, so
    /// there is no cache to keep in step.
    /// </summary>
    public static class DealerSettingsStorage
    {
        public static string GetTrackerPath(string root, string user) { return AccountPaths.DealerTrackerSettings(AccountPaths.UserDir(user)); }

        public static DealerTrackerSettings LoadTracker(string root, string user)
        {
            var S = new DealerTrackerSettings();
            // A null or empty user yields defaults without touching the disk, which matches
            // SaveTracker writing nothing for such a user.
            if (string.IsNullOrEmpty(user)) return S;
            string p = GetTrackerPath(root, user);
            if (!File.Exists(p)) return S;
            try
            {
                foreach (var raw in File.ReadAllLines(p))
                {
                    string line = (raw ?? "").Trim();
                    // Only the first '=' splits the line, so a value may contain '=';
                    // "PanelTheme=a=b" gives key PanelTheme and value "a=b". A result of -1 (no
                    // separator) or 0 (empty key) skips the line.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // For a duplicate key the later line wins. A value that fails TryParse writes
                    // the type's default into the field, so "PanelX=abc" sets PanelX to 0 rather
                    // than keeping 100, and "Enabled=yes" gives false.
                    if (k == "Enabled") bool.TryParse(v, out S.Enabled);
                    else if (k == "PanelX") float.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out S.PanelX);
                    else if (k == "PanelY") float.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out S.PanelY);
                    else if (k == "PanelOpacity") float.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out S.PanelOpacity);
                    else if (k == "FontSize") int.TryParse(v, out S.FontSize);
                    else if (k == "ShowCash") bool.TryParse(v, out S.ShowCash);
                    else if (k == "ShowProducts") bool.TryParse(v, out S.ShowProducts);
                    else if (k == "ShowCustomers") bool.TryParse(v, out S.ShowCustomers);
                    else if (k == "PanelTheme") S.PanelTheme = v;
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "Load tracker settings: " + ex.Message, null); }
            // ReadAllLines reads the whole file before the loop begins, so a read error leaves
            // every field at its default.
            return S;
        }

        public static void SaveTracker(string root, string user, DealerTrackerSettings s)
        {
            if (string.IsNullOrEmpty(user)) return;
            try
            {
                var sb = new StringBuilder();
                // Concatenating a bool writes "True" or "False", which the case-insensitive
                // bool.TryParse in LoadTracker reads back.
                sb.AppendLine("Enabled=" + s.Enabled);
                // Invariant culture here and in the loader keeps the dot as decimal separator, so
                // 100.5 written under one locale parses the same under another.
                sb.AppendLine("PanelX=" + s.PanelX.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("PanelY=" + s.PanelY.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("PanelOpacity=" + s.PanelOpacity.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("FontSize=" + s.FontSize);
                sb.AppendLine("ShowCash=" + s.ShowCash);
                sb.AppendLine("ShowProducts=" + s.ShowProducts);
                sb.AppendLine("ShowCustomers=" + s.ShowCustomers);
                // A null theme is saved as "Dark", the field default, so it reads back as "Dark"
                // rather than as an empty string.
                sb.AppendLine("PanelTheme=" + (s.PanelTheme ?? "Dark"));
                // WriteAllText replaces the whole file. If s is null, the first field access above
                // throws, the catch logs it, and nothing is written.
                File.WriteAllText(GetTrackerPath(root, user), sb.ToString());
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "Save tracker settings: " + ex.Message, null); }
        }

        public static string GetDopeDealerPath(string root, string user)
        {
            return AccountPaths.DopeDealerSettings(AccountPaths.UserDir(user));
        }

        public static DopeDealerSettings LoadDopeDealer(string root, string user)
        {
            var S = new DopeDealerSettings();
            if (string.IsNullOrEmpty(user)) return S;
            string p = GetDopeDealerPath(root, user);
            if (!File.Exists(p)) return S;
            try
            {
                foreach (var raw in File.ReadAllLines(p))
                {
                    string line = (raw ?? "").Trim();
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // The interval goes through int.TryParse, so a malformed value becomes 0
                    // seconds rather than the default 300. TargetAccountNumber is kept as the
                    // trimmed text.
                    if (k == "AutoCollectEnabled") bool.TryParse(v, out S.AutoCollectEnabled);
                    else if (k == "TargetAccountNumber") S.TargetAccountNumber = v;
                    else if (k == "CreatePerDealerAccounts") bool.TryParse(v, out S.CreatePerDealerAccounts);
                    else if (k == "AutoCollectIntervalSeconds") int.TryParse(v, out S.AutoCollectIntervalSeconds);
                    else if (k == "AutoCollectBrad") bool.TryParse(v, out S.AutoCollectBrad);
                    else if (k == "AutoCollectJane") bool.TryParse(v, out S.AutoCollectJane);
                    else if (k == "AutoCollectBenji") bool.TryParse(v, out S.AutoCollectBenji);
                    else if (k == "AutoCollectLeo") bool.TryParse(v, out S.AutoCollectLeo);
                    else if (k == "AutoCollectWei") bool.TryParse(v, out S.AutoCollectWei);
                    else if (k == "AutoCollectMolly") bool.TryParse(v, out S.AutoCollectMolly);
                    else if (k == "EnforceLaundering") bool.TryParse(v, out S.EnforceLaundering);
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "Load dealer settings: " + ex.Message, null); }
            return S;
        }

        public static void SaveDopeDealer(string root, string user, DopeDealerSettings s)
        {
            if (string.IsNullOrEmpty(user)) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("AutoCollectEnabled=" + s.AutoCollectEnabled);
                // String concatenation treats a null account number as empty, so it is written as
                // "TargetAccountNumber=" and loads back as "".
                sb.AppendLine("TargetAccountNumber=" + s.TargetAccountNumber);
                sb.AppendLine("CreatePerDealerAccounts=" + s.CreatePerDealerAccounts);
                sb.AppendLine("AutoCollectIntervalSeconds=" + s.AutoCollectIntervalSeconds);
                sb.AppendLine("AutoCollectBrad=" + s.AutoCollectBrad);
                sb.AppendLine("AutoCollectJane=" + s.AutoCollectJane);
                sb.AppendLine("AutoCollectBenji=" + s.AutoCollectBenji);
                sb.AppendLine("AutoCollectLeo=" + s.AutoCollectLeo);
                sb.AppendLine("AutoCollectWei=" + s.AutoCollectWei);
                sb.AppendLine("AutoCollectMolly=" + s.AutoCollectMolly);
                sb.AppendLine("EnforceLaundering=" + s.EnforceLaundering);
                // The key spellings here must match those LoadDopeDealer compares against; a key
                // that differs would load back as its default.
                File.WriteAllText(GetDopeDealerPath(root, user), sb.ToString());
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "Save dealer settings: " + ex.Message, null); }
        }
    }
}
