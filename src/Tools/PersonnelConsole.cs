/*
 * Handles the "personnel" console command. TryHandle claims any command whose first word is
 * personnel: "connect" starts the NPC Vault linking flow with Report as its callback, and anything
 * else prints usage. Report turns each connection state the vault client reports into one log
 * line.
 */
using System;
using Personnel.Cards;

namespace Personnel.Tools;

/// <summary>The mod's console commands: "personnel connect" links the game to NPC Vault.</summary>
internal static class PersonnelConsole
{
    /// <summary>True when the command was the mod's (first word "personnel"); false hands it to the game.</summary>
    internal static bool TryHandle(Il2CppSystem.Collections.Generic.List<string> args)
    {
        // Matching ignores case, so "Personnel CONNECT" works; a null or empty argument list is
        // left to the game.
        if (args == null || args.Count == 0 || !string.Equals(args[0], "personnel", StringComparison.OrdinalIgnoreCase))
            return false;
        if (args.Count > 1 && string.Equals(args[1], "connect", StringComparison.OrdinalIgnoreCase))
        {
            Core.Log?.Msg("NPC Vault: asking " + VaultClient.BaseUrl + " for a connect code.");
            VaultClient.BeginConnect(Report);
            return true;
        }
        // Any other subcommand, or none at all, prints usage but still returns true, so the game
        // never sees a command that starts with personnel.
        Core.Log?.Msg("Usage: personnel connect - link this game to NPC Vault.");
        return true;
    }

    private static void Report(VaultClient.VaultConnectState state)
    {
        switch (state.State)
        {
            case VaultClient.VaultConnectState.Phase.Waiting:
                Core.Log?.Msg($"NPC Vault: open {state.VerifyUrl} and confirm code {state.UserCode}.");
                break;
            case VaultClient.VaultConnectState.Phase.Connected:
                Core.Log?.Msg($"NPC Vault: this game is linked to {state.UserName}.");
                break;
            case VaultClient.VaultConnectState.Phase.Expired:
                Core.Log?.Warning("NPC Vault: " + state.Message);
                break;
            // Every phase other than the three named ones is logged as an error with the state's
            // message.
            default:
                Core.Log?.Error("NPC Vault: linking failed: " + state.Message);
                break;
        }
    }
}
