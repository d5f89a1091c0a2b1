// Stand-in for MelonLoader's preferences, backed by <UserData>/MelonPreferences.cfg in TOML form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (!Categories.TryGetValue(identifier, out var category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }

        // The raw TOML value of section.key in the file, or null.
        internal static string ReadRaw(string section, string key)
        {
            if (!File.Exists(FilePath)) return null;
            string current = null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var t = line.Trim();
                if (t.StartsWith("[")) current = SectionName(t);
                else if (current == section && SplitKey(t, out var k, out var v) && k == key) return v;
            }
            return null;
        }

        // Sets section.key, keeping every other line of the file as it is.
        internal static void WriteRaw(string section, string key, string raw)
        {
            var lines = new List<string>(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>());
            int header = -1, end = lines.Count;
            for (var i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Trim();
                if (t.StartsWith("["))
                {
                    if (header >= 0) { end = i; break; }
                    if (SectionName(t) == section) header = i;
                }
                else if (header >= 0 && SplitKey(t, out var k, out _) && k == key)
                {
                    lines[i] = $"{key} = {raw}";
                    Save(lines);
                    return;
                }
            }
            if (header < 0)
            {
                if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
                lines.Add($"[{section}]");
                lines.Add($"{key} = {raw}");
            }
            else
            {
                while (end > header + 1 && lines[end - 1].Trim().Length == 0) end--;
                lines.Insert(end, $"{key} = {raw}");
            }
            Save(lines);
        }

        private static void Save(List<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, string.Join("\n", lines) + "\n");
        }

        private static string SectionName(string header) => header.Trim('[', ']', ' ').Trim('"');

        private static bool SplitKey(string line, out string key, out string value)
        {
            key = value = null;
            if (line.Length == 0 || line[0] == '#') return false;
            var eq = line.IndexOf('=');
            if (eq <= 0) return false;
            key = line.Substring(0, eq).Trim().Trim('"');
            value = line.Substring(eq + 1).Trim();
            return true;
        }

        internal static string Format(object value) => value switch
        {
            null => "\"\"",
            string s => Quote(s),
            bool b => b ? "true" : "false",
            float f => Float(f.ToString("R", CultureInfo.InvariantCulture)),
            double d => Float(d.ToString("R", CultureInfo.InvariantCulture)),
            Enum e => Quote(e.ToString()),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            _ => Quote(value.ToString()),
        };

        private static string Float(string s) => s.Contains('.') || s.Contains('E') || s.Contains('e') || s.Contains('N') || s.Contains('I') ? s : s + ".0";

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
                sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c.ToString() });
            return sb.Append('"').ToString();
        }

        internal static bool TryParse(string raw, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string) || type.IsEnum)
                {
                    var text = Unquote(raw);
                    value = type.IsEnum ? Enum.Parse(type, text, true) : text;
                }
                else if (type == typeof(bool)) value = raw.Trim() switch { "true" => true, "false" => false, _ => throw new FormatException() };
                else if (type == typeof(float) || type == typeof(double))
                    value = Convert.ChangeType(double.Parse(StripComment(raw), CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                else value = Convert.ChangeType(long.Parse(StripComment(raw).Replace("_", ""), CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string StripComment(string raw)
        {
            var hash = raw.IndexOf('#');
            return (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
        }

        private static string Unquote(string raw)
        {
            raw = raw.Trim();
            if (raw.StartsWith("'")) return raw.Substring(1, raw.IndexOf('\'', 1) - 1);
            if (!raw.StartsWith("\"")) return StripComment(raw);
            var sb = new StringBuilder();
            for (var i = 1; i < raw.Length && raw[i] != '"'; i++)
            {
                if (raw[i] != '\\' || i + 1 >= raw.Length) { sb.Append(raw[i]); continue; }
                var c = raw[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return sb.ToString();
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        // A value in the file is read; a missing or unreadable one is written with the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T>(this, identifier);
            var raw = MelonPreferences.ReadRaw(Identifier, identifier);
            if (raw != null && MelonPreferences.TryParse(raw, typeof(T), out var parsed)) entry.Load((T)parsed);
            else entry.Value = default_value;
            return entry;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        private T _value;

        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier)
        {
            Category = category;
            Identifier = identifier;
        }

        public MelonPreferences_Category Category { get; }
        public string Identifier { get; }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                MelonPreferences.WriteRaw(Category.Identifier, Identifier, MelonPreferences.Format(value));
            }
        }

        internal void Load(T value) => _value = value;
    }
}
