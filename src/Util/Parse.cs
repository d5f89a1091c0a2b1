using System;

namespace Personnel.Util
{
    internal static class Parse
    {
        /// <summary>Enum parse ignoring case; false on a blank or unknown name.</summary>
        public static bool TryParseEnum<T>(string text, out T value) where T : struct, Enum
        {
            value = default;
            return !string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim(), true, out value)
                && Enum.IsDefined(typeof(T), value);
        }
    }
}
