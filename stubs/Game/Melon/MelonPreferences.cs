// Stand-in for MelonLoader's preferences, backed by <UserData>/MelonPreferences.cfg in TOML form (string entries).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>
        /// A new category is built on every call and display_name is ignored, unlike MelonLoader,
        /// which returns the existing category for a repeated identifier.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null) =>
            new MelonPreferences_Category(identifier);

        // The value of section.key in the file, or null.
        internal static string Read(string section, string key)
        {
            if (!File.Exists(FilePath)) return null;
            string current = null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var t = line.Trim();
                if (t.StartsWith("[")) current = t.Trim('[', ']', ' ');
                else if (current == section && SplitKey(t, out var k, out var v) && k == key) return Unquote(v);
            }
            return null;
        }

        // Adds section.key = value at the end of its section (the section is added when missing), keeping every other line.
        internal static void Write(string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>());
            var line = $"{key} = {Quote(value)}";
            var header = lines.FindIndex(l => l.Trim().Trim('[', ']', ' ') == section && l.Trim().StartsWith("["));
            if (header < 0) lines.AddRange(new[] { $"[{section}]", line });
            else
            {
                var end = lines.FindIndex(header + 1, l => l.Trim().StartsWith("["));
                lines.Insert(end < 0 ? lines.Count : end, line);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, string.Join("\n", lines) + "\n");
        }

        private static bool SplitKey(string line, out string key, out string value)
        {
            key = value = null;
            var eq = line.IndexOf('=');
            if (line.StartsWith("#") || eq <= 0) return false;
            key = line.Substring(0, eq).Trim();
            value = line.Substring(eq + 1).Trim();
            return true;
        }

        private static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static string Unquote(string raw)
        {
            if (!raw.StartsWith("\"")) return raw;
            var sb = new StringBuilder();
            for (var i = 1; i < raw.Length && raw[i] != '"'; i++) sb.Append(raw[i] == '\\' && i + 1 < raw.Length ? raw[++i] : raw[i]);
            return sb.ToString();
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;

        internal MelonPreferences_Category(string identifier) { _identifier = identifier; }

        // A value in the file is read; a missing one is written with the default.
        public MelonPreferences_Entry<string> CreateEntry(string identifier, string default_value, string display_name = null, string description = null)
        {
            var value = MelonPreferences.Read(_identifier, identifier);
            if (value == null) MelonPreferences.Write(_identifier, identifier, value = default_value);
            return new MelonPreferences_Entry<string> { Value = value };
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        /// <summary>
        /// The setter is internal in this stub, whereas MelonLoader's entry Value can be set by the
        /// mod.
        /// </summary>
        public T Value { get; internal set; }
    }
}
