/*
 * Builds a cached, sorted list of loaded MelonLoader mods and pairs each with the preference
 * categories whose identifiers begin with a form of the mod's name. It reads and writes those
 * entries as strings or boxed values, converting by each entry's current runtime type. GetAllMods
 * runs Initialize lazily, which fills the shared _discoveredMods list once; later calls reuse that
 * list until RefreshModList runs again. Profiles are plain text files of [category] headers and
 * id=value|type lines in UserData/ModConfigProfiles, next to a favorites list. A bounded in-memory
 * stack keeps previous values for undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MelonLoader;

namespace DradeNor
{
    /// <summary>
    /// Handles discovery, loading, and saving of all mod settings via MelonPreferences
    /// </summary>
    public static class ModConfigManager
    {
        /// <summary>
        /// Represents a mod with its preferences
        /// </summary>
        public class ModInfo
        {
            public string Name { get; set; }
            public string Author { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// Filled by FindCategoriesForMod during a refresh; HasSettings reads only this count,
            /// so a mod with no matching category still appears in the list but sorts after every
            /// mod that has one.
            /// </summary>
            public List<MelonPreferences_Category> Categories { get; set; } = new List<MelonPreferences_Category>();
            public bool HasSettings => Categories.Count > 0;
        }
        
        /// <summary>
        /// Shared cache of discovered mods. GetAllMods hands out this list object itself, and
        /// RefreshModList first clears it in place, then replaces the field with a newly sorted
        /// list.
        /// </summary>
        private static List<ModInfo> _discoveredMods = new List<ModInfo>();
        /// <summary>
        /// Set once Initialize has run a refresh, even if that refresh logged an error, so
        /// discovery does not run again until RefreshModList is called directly.
        /// </summary>
        private static bool _initialized = false;
        
        /// <summary>
        /// Initialize and discover all mods with preferences
        /// </summary>
        public static void Initialize()
        {
            // Returns at once after the first call; a caller that wants newly loaded mods or
            // categories must call RefreshModList.
            if (_initialized) return;
            RefreshModList();
            _initialized = true;
        }
        
        /// <summary>
        /// Refresh the list of discovered mods
        /// </summary>
        public static void RefreshModList()
        {
            // Clearing first means that if discovery throws partway, the cache keeps only the mods
            // added before the failure, unsorted, because the sort below is skipped.
            _discoveredMods.Clear();
            
            try
            {
                // Get all registered MelonLoader mods
                var registeredMelons = MelonLoader.MelonBase.RegisteredMelons;
                
                foreach (var melon in registeredMelons)
                {
                    // Melons without Info are left out entirely; null fields in Info get the
                    // placeholder text below, so SearchMods' IndexOf calls have non-null names and
                    // authors for mods found here.
                    if (melon?.Info == null) continue;
                    
                    var modInfo = new ModInfo
                    {
                        Name = melon.Info.Name ?? "Unknown",
                        Author = melon.Info.Author ?? "Unknown",
                        Version = melon.Info.Version ?? "1.0.0"
                    };
                    
                    // Find categories associated with this mod
                    modInfo.Categories = FindCategoriesForMod(melon.Info.Name);
                    
                    // Example of the sort below: mods B (settings), a (none) and A (settings) come
                    // out as A, B, a, since true sorts before false under the descending order and
                    // names then sort ascending.
                    _discoveredMods.Add(modInfo);
                }
                
                // Sort alphabetically, mods with settings first
                _discoveredMods = _discoveredMods
                    .OrderByDescending(m => m.HasSettings)
                    .ThenBy(m => m.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Discovery errors are logged rather than thrown, so Initialize still completes
                // and callers get whatever the cache holds.
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Error discovering mods: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Find preference categories that belong to a mod
        /// </summary>
        private static List<MelonPreferences_Category> FindCategoriesForMod(string modName)
        {
            var categories = new List<MelonPreferences_Category>();
            
            // An empty or null name matches nothing. Otherwise the set holds the name as written
            // plus forms with spaces removed or replaced by underscores or hyphens: for "My Mod"
            // that is "My Mod", "MyMod", "My_Mod" and "My-Mod", and a name with no spaces
            // collapses to one prefix.
            if (string.IsNullOrEmpty(modName)) return categories;
            
            // Build a set of possible identifier prefixes to match
            var possiblePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                modName,
                modName.Replace(" ", ""),
                modName.Replace(" ", "_"),
                modName.Replace(" ", "-")
            };
            
            try
            {
                // Get all categories and filter by identifier prefix
                var allCategories = MelonPreferences.Categories;
                
                foreach (var category in allCategories)
                {
                    // Categories with no identifier cannot match any prefix and are skipped.
                    if (category == null || string.IsNullOrEmpty(category.Identifier)) continue;
                    
                    foreach (var prefix in possiblePrefixes)
                    {
                        // A prefix match must end the identifier or be followed by a separator. For
                        // "My Mod", identifiers "MyMod_General" and "my_mod" match, "My-ModX" does not.
                        if (category.Identifier.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                            (category.Identifier.Length == prefix.Length ||
                             !char.IsLetterOrDigit(category.Identifier[prefix.Length])))
                        {
                            categories.Add(category);
                            // Stops after the first matching prefix, so a category is added once
                            // per mod; a category can still land under more than one mod, as
                            // identifier "Foo_Bar" matches both a mod named "Foo" and one named
                            // "Foo Bar".
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while scanning keeps the categories already collected and returns
                // them.
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Error finding categories for {modName}: {ex.Message}");
            }
            
            return categories;
        }
        
        /// <summary>
        /// Get all discovered mods
        /// </summary>
        public static List<ModInfo> GetAllMods()
        {
            if (!_initialized) Initialize();
            // Returns the cached list itself rather than a copy, so changes a caller makes to it
            // show up in every later call.
            return _discoveredMods;
        }
        
        /// <summary>
        /// Get mods that have configurable settings
        /// </summary>
        public static List<ModInfo> GetModsWithSettings()
        {
            // Filters the cache into a new list on each call, keeping the cached order.
            return GetAllMods().Where(m => m.HasSettings).ToList();
        }
        
        /// <summary>
        /// Get all entries for a mod
        /// </summary>
        public static List<MelonPreferences_Entry> GetEntriesForMod(ModInfo mod)
        {
            var entries = new List<MelonPreferences_Entry>();
            
            // mod must not be null, since its Categories are read directly.
            foreach (var category in mod.Categories)
            {
                // A category that throws during enumeration keeps any entries already added from
                // it, and the loop moves on to the next category.
                try
                {
                    foreach (var entry in category.Entries)
                    {
                        // Hidden entries and entries whose runtime value type IsSupportedEntryType
                        // rejects are left out; GetEntriesGroupedByCategory and SearchAllSettings
                        // apply the same filter.
                        if (entry != null && !entry.IsHidden && IsSupportedEntryType(entry))
                        {
                            entries.Add(entry);
                        }
                    }
                }
                catch { }
            }
            
            return entries;
        }
        
        /// <summary>
        /// Get display name for an entry
        /// </summary>
        public static string GetEntryDisplayName(MelonPreferences_Entry entry)
        {
            if (entry == null) return "Unknown";
            
            // Use DisplayName if set, otherwise Identifier
            if (!string.IsNullOrEmpty(entry.DisplayName))
            {
                return entry.DisplayName;
            }
            
            return entry.Identifier;
        }
        
        /// <summary>
        /// Get the type of an entry
        /// </summary>
        public static Type GetEntryType(MelonPreferences_Entry entry)
        {
            // The type comes from the current value, not a declared type, so an entry whose value
            // is null reports string; such an entry passes IsSupportedEntryType, and
            // SetValueFromString stores the raw text in it.
            if (entry == null) return typeof(string);
            
            try
            {
                var boxedValue = entry.BoxedValue;
                return boxedValue?.GetType() ?? typeof(string);
            }
            catch
            {
                // Any exception while reading BoxedValue is handled the same way as a null value.
                return typeof(string);
            }
        }
        
        /// <summary>
        /// Get the value as string
        /// </summary>
        public static string GetValueAsString(MelonPreferences_Entry entry)
        {
            if (entry == null) return "";
            
            try
            {
                // Uses the entry's own string conversion first; if that throws, ToString on the
                // boxed value is used instead, and a null value yields an empty string.
                return entry.GetValueAsString() ?? "";
            }
            catch
            {
                return entry.BoxedValue?.ToString() ?? "";
            }
        }
        
        /// <summary>
        /// Set value from string
        /// </summary>
        public static bool SetValueFromString(MelonPreferences_Entry entry, string value)
        {
            // Returns false for a null entry or when an assignment throws. Text that cannot be
            // parsed for its type does not return false here; it falls through to the raw-string
            // fallback after the branch chain.
            if (entry == null) return false;
            
            try
            {
                // The parsed primitives, long, Color, Color32, string and enum get typed handling.
                // Any other type falls to the raw string fallback.
                var type = GetEntryType(entry);
                
                // bool.TryParse accepts "True" or "false" in any letter case; text such as "1" or
                // "on" fails and reaches the fallback.
                if (type == typeof(bool))
                {
                    if (bool.TryParse(value, out bool boolVal))
                    {
                        entry.BoxedValue = boolVal;
                        return true;
                    }
                }
                else if (type == typeof(int))
                {
                    // int.TryParse rejects fractions and out-of-range text, e.g. "3.5" or
                    // "3000000000", which then reach the fallback.
                    if (int.TryParse(value, out int intVal))
                    {
                        entry.BoxedValue = intVal;
                        return true;
                    }
                }
                else if (type == typeof(long))
                {
                    if (long.TryParse(value, out long longVal))
                    {
                        entry.BoxedValue = longVal;
                        return true;
                    }
                }
                else if (type == typeof(Color) || type == typeof(Color32))
                {
                    // A color reads "RGBA(r, g, b, a)", as its ToString writes it in an export.
                    string[] channels = value.Trim().Replace("RGBA(", "").TrimEnd(')').Split(',');
                    // Example: "RGBA(1.000, 0.500, 0.000, 1.000)" loses its prefix and closing
                    // parenthesis and splits into four channel texts. The loop parses them with
                    // the invariant culture and stops at the first failure, so parsed reaches 4
                    // only when there are exactly four channels and every one parses.
                    float[] c = new float[4];
                    int parsed = 0;
                    while (channels.Length == 4 && parsed < 4 && float.TryParse(channels[parsed], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out c[parsed]))
                        parsed++;
                    if (parsed == 4)
                    {
                        // Color channels are stored as read, without clamping; for Color32 each
                        // float is cast straight to byte, so text such as "RGBA(255, 128, 0, 255)"
                        // gives those byte values.
                        if (type == typeof(Color)) entry.BoxedValue = new Color(c[0], c[1], c[2], c[3]);
                        else entry.BoxedValue = new Color32((byte)c[0], (byte)c[1], (byte)c[2], (byte)c[3]);
                        return true;
                    }
                }
                else if (type == typeof(float))
                {
                    // float and double parse with the current culture, so whether a decimal point
                    // or comma is accepted depends on the machine's locale, unlike the invariant
                    // parse used for colors.
                    if (float.TryParse(value, out float floatVal))
                    {
                        entry.BoxedValue = floatVal;
                        return true;
                    }
                }
                else if (type == typeof(double))
                {
                    if (double.TryParse(value, out double doubleVal))
                    {
                        entry.BoxedValue = doubleVal;
                        return true;
                    }
                }
                else if (type == typeof(string))
                {
                    // Strings are stored unchanged, including empty text.
                    entry.BoxedValue = value;
                    return true;
                }
                else if (type.IsEnum)
                {
                    try
                    {
                        // Matches a member name in any letter case, e.g. "space" for
                        // KeyCode.Space. A name that does not match throws, and that exception is
                        // swallowed so control reaches the fallback.
                        var enumVal = Enum.Parse(type, value, ignoreCase: true);
                        entry.BoxedValue = enumVal;
                        return true;
                    }
                    catch { }
                }
                
                // Fallback: try to set as string
                entry.BoxedValue = value;
                return true;
            }
            catch (Exception ex)
            {
                // Catches a failed assignment, including one from the string fallback when the
                // entry does not accept text, and reports false.
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to set value: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Reset entry to default
        /// </summary>
        public static void ResetToDefault(MelonPreferences_Entry entry)
        {
            try
            {
                // Unlike ResetEntryToDefault, this ignores failures and null entries without
                // logging or returning a result.
                entry?.ResetToDefault();
            }
            catch { }
        }
        
        /// <summary>
        /// Save all preferences to file
        /// </summary>
        public static void SaveAll()
        {
            try
            {
                // Errors are logged as critical and not rethrown, so callers cannot tell from this
                // method whether the write succeeded.
                MelonPreferences.Save();
                DabLogger.Info(DabLogger.LogModule.SETTINGS, "Preferences saved successfully.");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Failed to save preferences: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Check if entry type is supported for editing
        /// </summary>
        public static bool IsSupportedEntryType(MelonPreferences_Entry entry)
        {
            // Every type accepted here besides KeyCode has a typed branch in SetValueFromString.
            var type = GetEntryType(entry);
            
            // Check for primitives
            if (type == typeof(bool)) return true;
            // Other numeric types such as short, byte or decimal fall through and are rejected,
            // which keeps them out of the lists built by GetEntriesForMod,
            // GetEntriesGroupedByCategory and SearchAllSettings.
            if (type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long)) return true;
            if (type == typeof(string)) return true;
            
            // Check for enums
            if (type.IsEnum) return true;
            
            // Check for KeyCode
            if (type == typeof(KeyCode)) return true;
            
            // Check for Unity types
            if (type == typeof(Color) || type == typeof(Color32)) return true;
            
            // Anything else, such as lists or custom structs, is treated as not editable.
            return false;
        }
        
        /// <summary>
        /// Check if entry is a KeyCode
        /// </summary>
        public static bool IsKeyCodeEntry(MelonPreferences_Entry entry)
        {
            // KeyCode is itself an enum, so a KeyCode entry also answers true to IsEnumEntry; test
            // this first to tell the two apart.
            return GetEntryType(entry) == typeof(KeyCode);
        }
        
        /// <summary>
        /// Check if entry is a Unity Color
        /// </summary>
        public static bool IsColorEntry(MelonPreferences_Entry entry)
        {
            var type = GetEntryType(entry);
            return type == typeof(Color) || type == typeof(Color32);
        }
        
        /// <summary>
        /// Get Color value from entry
        /// </summary>
        public static Color GetColorValue(MelonPreferences_Entry entry)
        {
            // A null entry, a value that is not a color, or a read error all give white.
            if (entry == null) return Color.white;
            
            try
            {
                var value = entry.BoxedValue;
                if (value is Color c) return c;
                // Unity's implicit cast turns a Color32 into a Color by scaling each channel from
                // 0–255 to 0–1, e.g. 255 becomes 1.0.
                if (value is Color32 c32) return c32;
            }
            catch { }
            
            return Color.white;
        }
        
        /// <summary>
        /// Set Color value
        /// </summary>
        public static bool SetColorValue(MelonPreferences_Entry entry, Color color)
        {
            if (entry == null) return false;
            
            try
            {
                // The stored value's type is checked first, so a color is never written into an
                // entry that is not a color; such an entry returns false without logging.
                var type = GetEntryType(entry);
                if (type == typeof(Color))
                {
                    entry.BoxedValue = color;
                    return true;
                }
                if (type == typeof(Color32))
                {
                    // Unity's cast from Color to Color32 clamps each channel to 0–1 and scales it
                    // to 0–255.
                    entry.BoxedValue = (Color32)color;
                    return true;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to set color: {ex.Message}");
            }
            
            return false;
        }
        
        /// <summary>
        /// Get KeyCode value
        /// </summary>
        public static KeyCode GetKeyCodeValue(MelonPreferences_Entry entry)
        {
            if (entry == null) return KeyCode.None;
            
            try
            {
                var value = entry.BoxedValue;
                if (value is KeyCode kc) return kc;
            }
            catch { }
            
            return KeyCode.None;
        }
        
        /// <summary>
        /// Set KeyCode value
        /// </summary>
        public static bool SetKeyCodeValue(MelonPreferences_Entry entry, KeyCode keyCode)
        {
            if (entry == null) return false;
            
            try
            {
                // No type check is made here, so whether the value is accepted is left to the
                // entry itself; a failure is logged and returns false.
                entry.BoxedValue = keyCode;
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to set keycode: {ex.Message}");
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if entry is a boolean (toggle)
        /// </summary>
        public static bool IsBoolEntry(MelonPreferences_Entry entry)
        {
            return GetEntryType(entry) == typeof(bool);
        }
        
        /// <summary>
        /// Check if entry is numeric (slider)
        /// </summary>
        public static bool IsNumericEntry(MelonPreferences_Entry entry)
        {
            var type = GetEntryType(entry);
            // Matches the numeric set that IsSupportedEntryType accepts.
            return type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long);
        }
        
        /// <summary>
        /// Check if entry is an enum (dropdown)
        /// </summary>
        public static bool IsEnumEntry(MelonPreferences_Entry entry)
        {
            return GetEntryType(entry).IsEnum;
        }
        
        /// <summary>
        /// Get enum values for dropdown
        /// </summary>
        public static string[] GetEnumValues(MelonPreferences_Entry entry)
        {
            var type = GetEntryType(entry);
            // A non-enum entry gets an empty array; for an enum, Enum.GetNames returns the names
            // in order of their underlying values.
            if (!type.IsEnum) return Array.Empty<string>();
            
            return Enum.GetNames(type);
        }
        
        /// <summary>
        /// Get category display name
        /// </summary>
        public static string GetCategoryDisplayName(MelonPreferences_Category category)
        {
            // A null category is labelled "General"; otherwise the display name is preferred over
            // the identifier, as with entries.
            if (category == null) return "General";
            
            if (!string.IsNullOrEmpty(category.DisplayName))
            {
                return category.DisplayName;
            }
            
            return category.Identifier;
        }
        
        /// <summary>
        /// Get entry description
        /// </summary>
        public static string GetEntryDescription(MelonPreferences_Entry entry)
        {
            if (entry == null) return "";
            
            try
            {
                return entry.Description ?? "";
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// Get the category an entry belongs to
        /// </summary>
        public static MelonPreferences_Category GetEntryCategory(MelonPreferences_Entry entry)
        {
            if (entry == null) return null;
            
            try
            {
                // Read errors and null entries both yield null, so callers must handle a missing
                // category.
                return entry.Category;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Get entries grouped by their category
        /// </summary>
        public static Dictionary<MelonPreferences_Category, List<MelonPreferences_Entry>> GetEntriesGroupedByCategory(ModInfo mod)
        {
            var grouped = new Dictionary<MelonPreferences_Category, List<MelonPreferences_Entry>>();
            
            // mod must not be null. Each category builds its own list, so a category that throws
            // while enumerating is dropped whole, unlike in GetEntriesForMod.
            foreach (var category in mod.Categories)
            {
                try
                {
                    var entries = new List<MelonPreferences_Entry>();
                    foreach (var entry in category.Entries)
                    {
                        if (entry != null && !entry.IsHidden && IsSupportedEntryType(entry))
                        {
                            entries.Add(entry);
                        }
                    }
                    
                    // Categories with no visible supported entries get no key, so the dictionary
                    // can be empty even when HasSettings is true.
                    if (entries.Count > 0)
                    {
                        grouped[category] = entries;
                    }
                }
                catch { }
            }
            
            return grouped;
        }
        
        /// <summary>
        /// Reset all entries in a mod to defaults
        /// </summary>
        public static void ResetAllToDefault(ModInfo mod)
        {
            // Resets in memory only and saves nothing; ResetAllModsToDefault saves once after
            // resetting every mod.
            if (mod == null) return;
            
            foreach (var category in mod.Categories)
            {
                try
                {
                    foreach (var entry in category.Entries)
                    {
                        // Only hidden entries are skipped here, so entries of types the lists
                        // leave out are reset too.
                        if (entry != null && !entry.IsHidden)
                        {
                            entry.ResetToDefault();
                        }
                    }
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Search mods by name
        /// </summary>
        public static List<ModInfo> SearchMods(string searchTerm)
        {
            // A blank term returns the cached list itself rather than a filtered copy.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return GetAllMods();
            }
            
            // Case-insensitive substring match on name or author, e.g. "conf" matches a mod whose
            // name contains "Config".
            return GetAllMods()
                .Where(m => m.Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0 ||
                           m.Author.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }
        
        /// <summary>
        /// Get profiles directory path
        /// </summary>
        public static string GetExportDirectory()
        {
            // Resolves to a UserData/ModConfigProfiles folder beside the game's data folder and
            // creates it if absent. Every profile and favorites path comes from here, so a failure
            // to create the folder surfaces as an exception in the caller.
            var modelDir = Path.Combine(
                Path.Combine(Application.dataPath, "..", "UserData"),
                "ModConfigProfiles"
            );
            
            if (!Directory.Exists(modelDir))
            {
                Directory.CreateDirectory(modelDir);
            }
            
            return modelDir;
        }
        
        /// <summary>
        /// Export all settings to a profile file
        /// </summary>
        public static bool ExportProfile(string profileName)
        {
            try
            {
                // Output is plain text: "#" header lines, then for each category a "[Identifier]"
                // line, one "Identifier=value|TypeName" line per visible entry and a blank line.
                // ImportProfile reads this same layout back.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"# Mod Config Profile: {profileName}");
                sb.AppendLine($"# Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();
                
                // Export all categories and their entries
                foreach (var category in MelonPreferences.Categories)
                {
                    // Every registered category is written, not only those matched to a discovered
                    // mod.
                    if (category == null) continue;
                    
                    sb.AppendLine($"[{category.Identifier}]");
                    
                    foreach (var entry in category.Entries)
                    {
                        // Hidden entries are skipped, but unsupported value types are still
                        // written; an entry that throws while being formatted is left out without
                        // stopping the export.
                        if (entry == null || entry.IsHidden) continue;
                        
                        try
                        {
                            var value = GetValueAsString(entry);
                            var valueType = GetEntryType(entry).Name;
                            // Example: for a bool entry Enabled the line starts "Enabled=" and
                            // ends "|Boolean", the runtime type's short name; ImportProfile drops
                            // that suffix and converts by the entry's current type.
                            sb.AppendLine($"{entry.Identifier}={value}|{valueType}");
                        }
                        catch { }
                    }
                    
                    sb.AppendLine();
                }
                
                // Spaces in the profile name become underscores and a local yyyyMMdd_HHmmss stamp
                // is appended, so exports under the same name only collide when made within the
                // same second.
                var filename = $"{profileName.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.modprofile";
                var filePath = Path.Combine(GetExportDirectory(), filename);
                
                File.WriteAllText(filePath, sb.ToString());
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Profile exported to: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Export failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Get list of available profiles
        /// </summary>
        public static string[] GetAvailableProfiles()
        {
            try
            {
                var dir = GetExportDirectory();
                // Returns file names without the .modprofile extension, which is the form
                // ImportProfile expects because it appends the extension itself.
                return Directory.GetFiles(dir, "*.modprofile")
                    .Select(f => Path.GetFileNameWithoutExtension(f) ?? "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
        
        /// <summary>
        /// Import settings from a profile
        /// </summary>
        public static bool ImportProfile(string profileFileName)
        {
            try
            {
                // profileFileName is a name without extension, as returned by
                // GetAvailableProfiles.
                var filePath = Path.Combine(GetExportDirectory(), profileFileName + ".modprofile");
                
                if (!File.Exists(filePath))
                {
                    DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Profile not found: {filePath}");
                    return false;
                }
                
                var lines = File.ReadAllLines(filePath);
                // currentCategory stays null until the first "[...]" header, so key=value lines
                // before any header are ignored.
                string currentCategory = null;
                var importCount = 0;
                
                foreach (var line in lines)
                {
                    // The "#" header lines written by ExportProfile are skipped, along with blank
                    // lines.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        // Strips the brackets, e.g. "[MyMod_General]" gives "MyMod_General"; the
                        // name is matched later by exact, case-sensitive comparison.
                        currentCategory = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    
                    if (currentCategory != null && line.Contains('='))
                    {
                        // Splits at the first "=" and then at the last "|", so a value can itself
                        // contain "=" or "|"; e.g. "Title=a=b|c|String" gives id "Title" and value
                        // "a=b|c".
                        var separatorIndex = line.IndexOf('=');
                        var entryId = line.Substring(0, separatorIndex);
                        var valueAndType = line.Substring(separatorIndex + 1);
                        var typeIndex = valueAndType.LastIndexOf('|');
                        var value = typeIndex > 0 ? valueAndType.Substring(0, typeIndex) : valueAndType;
                        
                        // Find the category, then the entry, and set value
                        MelonPreferences_Category targetCategory = null;
                        // The category and entry are looked up again for every value line by exact
                        // identifier; a category or entry that is not registered now is skipped
                        // without a message.
                        foreach (var category in MelonPreferences.Categories)
                        {
                            if (category.Identifier == currentCategory)
                            {
                                targetCategory = category;
                                break;
                            }
                        }
                        
                        if (targetCategory == null) continue;
                        
                        MelonPreferences_Entry targetEntry = null;
                        foreach (var entry in targetCategory.Entries)
                        {
                            if (entry.Identifier == entryId)
                            {
                                targetEntry = entry;
                                break;
                            }
                        }
                        
                        // Only writes that SetValueFromString reports as successful are counted.
                        if (targetEntry != null && SetValueFromString(targetEntry, value))
                        {
                            importCount++;
                        }
                    }
                }
                
                // Saves once after all lines are applied and returns true even when no setting
                // matched; only a missing file or an exception gives false.
                SaveAll();
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Imported {importCount} settings from profile.");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Import failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Reset all mods to default
        /// </summary>
        public static void ResetAllModsToDefault()
        {
            try
            {
                // Works from the cached discovery, so mods loaded since the last refresh are not
                // reset.
                var mods = GetAllMods();
                var resetCount = 0;
                
                foreach (var mod in mods)
                {
                    if (!mod.HasSettings) continue;
                    
                    ResetAllToDefault(mod);
                    // Counts mods, not entries, for the log message.
                    resetCount++;
                }
                
                SaveAll();
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Reset {resetCount} mods to defaults.");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Reset all failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Get count of mods with settings
        /// </summary>
        public static int GetModsWithSettingsCount()
        {
            return GetAllMods().Count(m => m.HasSettings);
        }
        
        /// <summary>
        /// Get total entry count across all mods
        /// </summary>
        public static int GetTotalEntriesCount()
        {
            int count = 0;
            foreach (var mod in GetAllMods())
            {
                // Sums visible supported entries for each mod; a category matched by two mods is
                // counted under each of them.
                count += GetEntriesForMod(mod).Count;
            }
            return count;
        }
        
        #region Favorites System
        
        /// <summary>
        /// Favorite mod names, compared case-sensitively; LoadFavorites fills the set from disk and
        /// SaveFavorites writes it back.
        /// </summary>
        private static HashSet<string> _favoriteMods = new HashSet<string>();
        /// <summary>
        /// Set by LoadFavorites or by the first SaveFavorites, whichever runs first.
        /// </summary>
        private static string _favoritesFilePath;
        /// <summary>
        /// Upper bound on _undoStack; RecordChange trims the stack back to this many records.
        /// </summary>
        private const int MaxUndoHistory = 50;
        
        /// <summary>
        /// Load favorites from file
        /// </summary>
        public static void LoadFavorites()
        {
            try
            {
                _favoritesFilePath = Path.Combine(GetExportDirectory(), "favorites.txt");
                // The set is cleared before reading, so a missing file, or one that fails to read,
                // leaves no favorites in memory.
                _favoriteMods.Clear();
                
                if (File.Exists(_favoritesFilePath))
                {
                    foreach (var line in File.ReadAllLines(_favoritesFilePath))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Lines are trimmed and blank lines skipped, so the file format is one
                            // mod name per line.
                            _favoriteMods.Add(line.Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to load favorites: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Save favorites to file
        /// </summary>
        public static void SaveFavorites()
        {
            try
            {
                if (string.IsNullOrEmpty(_favoritesFilePath))
                {
                    _favoritesFilePath = Path.Combine(GetExportDirectory(), "favorites.txt");
                }
                
                // Overwrites the whole file with the current set, one name per line.
                File.WriteAllLines(_favoritesFilePath, _favoriteMods);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to save favorites: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Check if a mod is favorited
        /// </summary>
        public static bool IsFavorite(string modName)
        {
            // Reads only the in-memory set; nothing is loaded here.
            return _favoriteMods.Contains(modName);
        }
        
        /// <summary>
        /// Toggle favorite status
        /// </summary>
        public static bool ToggleFavorite(string modName)
        {
            // Returns the new state, true when the mod is now a favorite, and saves the file right
            // away.
            if (_favoriteMods.Contains(modName))
            {
                _favoriteMods.Remove(modName);
                SaveFavorites();
                return false;
            }
            else
            {
                _favoriteMods.Add(modName);
                SaveFavorites();
                return true;
            }
        }
        
        /// <summary>
        /// Get mods sorted with favorites first
        /// </summary>
        public static List<ModInfo> GetAllModsSortedByFavorites()
        {
            if (!_initialized) Initialize();
            // Reloads favorites from disk on every call, replacing the in-memory set before
            // sorting. Favorites come first, then mods with settings, then names ascending; the
            // cache itself keeps its own order.
            LoadFavorites();
            
            return _discoveredMods
                .OrderByDescending(m => IsFavorite(m.Name))
                .ThenByDescending(m => m.HasSettings)
                .ThenBy(m => m.Name)
                .ToList();
        }
        
        #endregion
        
        #region Undo System
        
        /// <summary>
        /// Undo action record
        /// </summary>
        public class UndoAction
        {
            /// <summary>
            /// UndoLastChange restores Entry from PreviousValue; the display fields are captured at
            /// record time.
            /// </summary>
            public MelonPreferences_Entry Entry { get; set; }
            /// <summary>
            /// Supplied by the caller of RecordChange, who must capture it before changing the
            /// entry.
            /// </summary>
            public object PreviousValue { get; set; }
            public string ModName { get; set; }
            public string SettingName { get; set; }
            public DateTime Timestamp { get; set; }
        }
        
        /// <summary>
        /// Newest change on top; undone actions are discarded, so no redo history is kept.
        /// </summary>
        private static Stack<UndoAction> _undoStack = new Stack<UndoAction>();
        
        /// <summary>
        /// Record a change for undo
        /// </summary>
        public static void RecordChange(MelonPreferences_Entry entry, object previousValue, string modName)
        {
            if (entry == null) return;
            
            var action = new UndoAction
            {
                Entry = entry,
                PreviousValue = previousValue,
                ModName = modName,
                SettingName = GetEntryDisplayName(entry),
                Timestamp = DateTime.Now
            };
            
            // Pushed before trimming, so the stack briefly holds one record over the limit.
            _undoStack.Push(action);
            
            // Limit undo history size
            if (_undoStack.Count > MaxUndoHistory)
            {
                // ToArray lists newest first, so pushing indexes 49 down to 0 rebuilds the stack
                // with the newest on top and drops only the oldest; with 51 records, temp[50], the
                // oldest, is the one lost.
                var temp = _undoStack.ToArray();
                _undoStack.Clear();
                for (int i = 0; i < MaxUndoHistory; i++)
                {
                    _undoStack.Push(temp[MaxUndoHistory - 1 - i]);
                }
            }
        }
        
        /// <summary>
        /// Undo the last change
        /// </summary>
        public static UndoAction UndoLastChange()
        {
            if (_undoStack.Count == 0) return null;
            
            // The action is popped before the restore, so a failed restore still removes it and
            // returns null. Restoring writes BoxedValue only and does not save preferences.
            var action = _undoStack.Pop();
            
            try
            {
                action.Entry.BoxedValue = action.PreviousValue;
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Undid change to {action.SettingName}");
                return action;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Undo failed: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Check if undo is available
        /// </summary>
        public static bool HasUndoHistory()
        {
            return _undoStack.Count > 0;
        }
        
        /// <summary>
        /// Get description of last change
        /// </summary>
        public static string GetLastChangeDescription()
        {
            // Describes the top of the stack without removing it.
            if (_undoStack.Count == 0) return "Nothing to undo";
            var last = _undoStack.Peek();
            return $"Undo: {last.SettingName} ({last.ModName})";
        }
        
        /// <summary>
        /// Clear undo history
        /// </summary>
        public static void ClearUndoHistory()
        {
            _undoStack.Clear();
        }
        
        #endregion
        
        #region Global Search
        
        /// <summary>
        /// Search result for global search
        /// </summary>
        public class SearchResult
        {
            public ModInfo Mod { get; set; }
            public MelonPreferences_Entry Entry { get; set; }
            public MelonPreferences_Category Category { get; set; }
        }
        
        /// <summary>
        /// Search all mod settings by keyword
        /// </summary>
        public static List<SearchResult> SearchAllSettings(string searchTerm)
        {
            var results = new List<SearchResult>();
            
            if (string.IsNullOrWhiteSpace(searchTerm)) return results;
            
            // Lower-cases the term once with the invariant culture; each entry's display name,
            // description and identifier are lowered the same way before the substring test.
            searchTerm = searchTerm.ToLowerInvariant();
            
            foreach (var mod in GetAllMods())
            {
                foreach (var category in mod.Categories)
                {
                    try
                    {
                        foreach (var entry in category.Entries)
                        {
                            // Uses the same visibility and type filter as GetEntriesForMod; mods
                            // that share a category can each report the same entry.
                            if (entry == null || entry.IsHidden || !IsSupportedEntryType(entry))
                                continue;
                            
                            var displayName = GetEntryDisplayName(entry).ToLowerInvariant();
                            var description = GetEntryDescription(entry).ToLowerInvariant();
                            var identifier = entry.Identifier.ToLowerInvariant();
                            
                            if (displayName.Contains(searchTerm) || 
                                description.Contains(searchTerm) ||
                                identifier.Contains(searchTerm))
                            {
                                results.Add(new SearchResult
                                {
                                    Mod = mod,
                                    Entry = entry,
                                    Category = category
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            
            return results;
        }
        
        #endregion
        
        #region Modified Settings Indicator
        
        /// <summary>
        /// Get the default value for an entry
        /// </summary>
        private static object GetDefaultValue(MelonPreferences_Entry entry)
        {
            // The property is found by name on the entry's runtime type. If there is none or
            // reading it throws, null is returned, which IsModifiedFromDefault treats as a missing
            // default.
            if (entry == null) return null;
            
            try
            {
                // Look up the DefaultValue property via reflection
                var prop = entry.GetType().GetProperty("DefaultValue");
                if (prop != null)
                {
                    return prop.GetValue(entry);
                }
            }
            catch { }
            
            return null;
        }

        /// <summary>
        /// Check if an entry has been modified from its default value
        /// </summary>
        public static bool IsModifiedFromDefault(MelonPreferences_Entry entry)
        {
            if (entry == null) return false;
            
            try
            {
                var currentValue = entry.BoxedValue;
                var defaultValue = GetDefaultValue(entry);
                
                // Both null counts as unchanged and one null as changed, so when no default can be
                // read, any non-null current value counts as modified. Otherwise boxed Equals
                // compares by value, e.g. an int 5 against a default of 5 is unchanged.
                if (currentValue == null && defaultValue == null) return false;
                if (currentValue == null || defaultValue == null) return true;
                
                // Compare values
                return !currentValue.Equals(defaultValue);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Get count of modified settings for a mod
        /// </summary>
        public static int GetModifiedSettingsCount(ModInfo mod)
        {
            // Counts only visible, supported entries, the same set that GetEntriesForMod lists.
            var entries = GetEntriesForMod(mod);
            int count = 0;
            
            foreach (var entry in entries)
            {
                if (IsModifiedFromDefault(entry))
                    count++;
            }
            
            return count;
        }
        
        /// <summary>
        /// Get total count of all modified settings
        /// </summary>
        public static int GetTotalModifiedCount()
        {
            int count = 0;
            
            foreach (var mod in GetAllMods())
            {
                count += GetModifiedSettingsCount(mod);
            }
            
            return count;
        }
        
        /// <summary>
        /// Get modified entries for a mod
        /// </summary>
        public static List<MelonPreferences_Entry> GetModifiedEntriesForMod(ModInfo mod)
        {
            return GetEntriesForMod(mod).Where(IsModifiedFromDefault).ToList();
        }
        
        #endregion
        
        #region Reset to Default
        
        /// <summary>
        /// Reset a single entry to its default value
        /// </summary>
        public static bool ResetEntryToDefault(MelonPreferences_Entry entry)
        {
            if (entry == null) return false;
            
            try
            {
                // Unlike ResetToDefault, this reports failure by logging and returning false; it
                // does not save.
                entry.ResetToDefault();
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Reset {entry.DisplayName ?? entry.Identifier} to default");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to reset entry: {ex.Message}");
            }
            
            return false;
        }
        
        /// <summary>
        /// Get default value as string
        /// </summary>
        public static string GetDefaultValueAsString(MelonPreferences_Entry entry)
        {
            if (entry == null) return "?";
            
            try
            {
                var defaultValue = GetDefaultValue(entry);
                if (defaultValue == null) return "null";
                
                // Formats the default for display: bools as ON or OFF, colors as "#RRGGBB" hex
                // without alpha (e.g. Color.red gives "#FF0000"), and other types via ToString; a
                // missing default gives "null", and a null entry or an error gives "?".
                if (defaultValue is bool boolVal) return boolVal ? "ON" : "OFF";
                if (defaultValue is Color color) return "#" + ColorUtility.ToHtmlStringRGB(color);
                if (defaultValue is Color32 color32) return "#" + ColorUtility.ToHtmlStringRGB(color32);
                
                return defaultValue.ToString() ?? "?";
            }
            catch
            {
                return "?";
            }
        }
        
        #endregion
        
        #region Entry Filtering
        
        /// <summary>
        /// Filter entries for a mod by search string
        /// </summary>
        public static List<MelonPreferences_Entry> FilterEntriesForMod(ModInfo mod, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return GetEntriesForMod(mod);
            
            // Same case-insensitive match as SearchAllSettings, limited to one mod; a blank filter
            // returns every visible supported entry.
            filter = filter.ToLowerInvariant();
            
            return GetEntriesForMod(mod).Where(e =>
                GetEntryDisplayName(e).ToLowerInvariant().Contains(filter) ||
                GetEntryDescription(e).ToLowerInvariant().Contains(filter) ||
                e.Identifier.ToLowerInvariant().Contains(filter)
            ).ToList();
        }
        
        #endregion
    }
}
