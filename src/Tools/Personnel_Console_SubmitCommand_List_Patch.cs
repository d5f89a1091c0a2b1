using HarmonyLib;

namespace Personnel.Tools;

/// <summary>
/// Hands the console's command words, passed as a native
/// <c>List&lt;string&gt;</c>, to the mod's console before the game handles them.
/// </summary>
[HarmonyPatch(typeof(Il2CppScheduleOne.Console), "SubmitCommand",
    new System.Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
internal static class Personnel_Console_SubmitCommand_List_Patch
{
    // Harmony prefix: returning false skips the game's own SubmitCommand, so a command the mod
    // handled is not run twice; true lets the game handle it as usual.
    private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> args)
    {
        try
        {
            return !PersonnelConsole.TryHandle(args);
        }
        catch
        {
            // A throwing prefix would break every console command, so any failure falls back to
            // the game's handler.
            return true; // never cost the game its console
        }
    }
}
