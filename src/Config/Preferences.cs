using MelonLoader;

namespace Personnel.Config;

/// <summary>The mod's MelonPreferences entries (category "Personnel"), read at start.</summary>
internal static class Preferences
{
    private static MelonPreferences_Entry<string> _vaultUrl;

    /// <summary>The NPC Vault address, or null for the default site when the entry is blank.</summary>
    public static string VaultUrl => string.IsNullOrWhiteSpace(_vaultUrl?.Value) ? null : _vaultUrl.Value.Trim();

    internal static void Load()
    {
        var category = MelonPreferences.CreateCategory("Personnel");
        _vaultUrl = category.CreateEntry("VaultUrl", "", "NPC Vault address", "Blank = the default site.");
    }
}
