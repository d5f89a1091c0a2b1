// Stand-in for Steamworks lobby data: one JSON file shared by every process on the machine
// (PERSONNEL_STEAM_LOBBIES, else personnel-steam-lobbies.json in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        private const int MaxValueBytes = 8192;

        public static string StorePath =>
            Environment.GetEnvironmentVariable("PERSONNEL_STEAM_LOBBIES") is { Length: > 0 } path
                ? path : Path.Combine(Path.GetTempPath(), "personnel-steam-lobbies.json");

        /// <summary>
        /// Any process on the machine can write data for any lobby id here. Steam lets only the
        /// lobby owner set lobby data and keeps it on its servers, not in a local file.
        /// </summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey) || pchValue == null || Encoding.UTF8.GetByteCount(pchValue) > MaxValueBytes) return false;
            using (Lock())
            {
                var all = Read();
                var id = steamIDLobby.m_SteamID.ToString();
                if (!all.TryGetValue(id, out var lobby)) all[id] = lobby = new Dictionary<string, string>();
                lobby[pchKey] = pchValue;
                var tmp = StorePath + "." + Environment.ProcessId + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all));
                File.Move(tmp, StorePath, true);
            }
            return true;
        }

        // Read fresh from the file every time; "" when the lobby or key is unknown.
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            using (Lock())
                return Read().TryGetValue(steamIDLobby.m_SteamID.ToString(), out var lobby) && lobby.TryGetValue(pchKey ?? "", out var value)
                    ? value : "";
        }

        private static Dictionary<string, Dictionary<string, string>> Read()
        {
            try
            {
                return File.Exists(StorePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StorePath)) ?? new()
                    : new();
            }
            catch (JsonException) { return new(); }
        }

        // Cross-process lock: an exclusively opened side file, retried for up to five seconds.
        private static FileStream Lock()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorePath)));
            for (var tries = 0; ; tries++)
            {
                try { return new FileStream(StorePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 250) { Thread.Sleep(20); }
            }
        }
    }
}
