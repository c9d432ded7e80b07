// Stand-in for MelonLoader's MelonPreferences: categories of typed entries, saved to
// UserData/MelonPreferences.cfg (or a category's own file) as "[Category]" and "Key = json" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        public static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        internal static string DefaultFile => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier, display_name ?? identifier));
            return category;
        }

        public static void Save()
        {
            foreach (var file in Categories.GroupBy(c => c.FilePath))
                WriteFile(file.Key, file);
        }

        internal static Dictionary<string, string> ReadFile(string path)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            string section = "";
            // Only single-line "Key = value" pairs under a "[Section]" header are read here; TOML
            // comments, multi-line arrays and keys written without spaces around the equals sign
            // are skipped, whereas MelonLoader's TOML reader accepts them.
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.IndexOf(" = ", StringComparison.Ordinal) is int eq && eq > 0)
                    values[section + "." + line.Substring(0, eq)] = line.Substring(eq + 3);
            }
            return values;
        }

        internal static void WriteFile(string path, IEnumerable<MelonPreferences_Category> categories)
        {
            var lines = new List<string>();
            foreach (var category in categories)
            {
                lines.Add("[" + category.Identifier + "]");
                foreach (var entry in category.Entries)
                    lines.Add(entry.Identifier + " = " + JsonSerializer.Serialize(entry.BoxedValue, entry.GetReflectedType(), Json));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public class MelonPreferences_Category
    {
        string filePath;
        public string Identifier { get; }
        public string DisplayName { get; set; }
        public readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal string FilePath => filePath ?? MelonPreferences.DefaultFile;

        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name, description, is_hidden);
            Entries.Add(entry);
            if (MelonPreferences.ReadFile(FilePath).TryGetValue(Identifier + "." + identifier, out var stored)) entry.Parse(stored);
            return entry;
        }

        public void SetFilePath(string filepath) => filePath = filepath;

        public void LoadFromFile(bool printmsg = true)
        {
            var values = MelonPreferences.ReadFile(FilePath);
            foreach (var entry in Entries)
                if (values.TryGetValue(Identifier + "." + entry.Identifier, out var stored)) entry.Parse(stored);
        }

        public void SaveToFile(bool printmsg = true) =>
            MelonPreferences.WriteFile(FilePath, MelonPreferences.Categories.Where(c => c.FilePath == FilePath));
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public MelonPreferences_Category Category { get; protected set; }
        public abstract object BoxedValue { get; set; }
        internal abstract Type GetReflectedType();
        public abstract void ResetToDefault();
        public string GetValueAsString() => BoxedValue?.ToString();

        internal void Parse(string json)
        {
            try { BoxedValue = JsonSerializer.Deserialize(json, GetReflectedType(), MelonPreferences.Json); }
            catch (Exception e) { MelonLogger.Error($"Preference {Category.Identifier}.{Identifier}: cannot read {json}: {e.Message}"); }
        }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Assigning Value raises no change event here, unlike MelonLoader's entry, which notifies
        /// its value-changed subscribers with the old and new value.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; set; }

        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue,
            string displayName, string description, bool isHidden)
        {
            Category = category; Identifier = identifier; DisplayName = displayName ?? identifier;
            Description = description; IsHidden = isHidden; Value = DefaultValue = defaultValue;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override Type GetReflectedType() => typeof(T);
        public override void ResetToDefault() => Value = DefaultValue;
    }
}

namespace MelonLoader.Preferences
{
    // The mod imports this namespace; nothing in it is called.
    internal static class NamespaceAnchor { }
}

namespace MelonLoader.TinyJSON
{
    // The mod imports this namespace; nothing in it is called.
    internal static class NamespaceAnchor { }
}
