/*
 * Checks the pack list a host publishes in Steam lobby data and how a client compares it with its
 * own. Load rebuilds the local list through Clear, Record and Serialize. Compare writes the host's
 * list under LobbyKey, reloads the client's packs, advances time by 2.5 seconds and runs one Tick,
 * then returns LastResult. The lobby store is redirected to a unique temp file through an
 * environment variable, which is cleared in finally.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Personnel.Content;
using UnityEngine;

namespace Personnel.Tests
{
    public class PackSyncTests
    {
        private const ulong LobbyId = 4242;

        /// <summary>Clears the list and records the packs ("Name=npc,npc"); returns the serialised list.</summary>
        private static string Load(params string[] packs)
        {
            PackSync.Clear();
            // Splitting on '=' gives the pack name and its comma list of NPCs. RemoveEmptyEntries
            // turns "Empty=" into a pack with no NPCs.
            foreach (var p in packs) PackSync.Record(p.Split('=')[0], p.Split('=')[1].Split(',', StringSplitOptions.RemoveEmptyEntries));
            return PackSync.Serialize();
        }

        /// <summary>The host's list goes into the lobby data; the client loads its packs and compares on the next poll.</summary>
        private static string Compare(string hostList, params string[] mine)
        {
            SteamMatchmaking.SetLobbyData(new CSteamID(LobbyId), PackSync.LobbyKey, hostList);
            Load(mine);
            Time.AdvanceFrame(2.5f);
            // A single poll; LastResult reflects this tick only.
            PackSync.Tick();
            return PackSync.LastResult;
        }

        [Fact]
        public void ClientComparesWithTheHostsList()
        {
            Environment.SetEnvironmentVariable("PERSONNEL_STEAM_LOBBIES", Path.Combine(Path.GetTempPath(), $"lobbies-{Guid.NewGuid():N}.json"));
            var lobby = new GameObject("Lobby").AddComponent<Lobby>();
            lobby.JoinSteamLobby(LobbyId, false);
            try
            {
                string[] mine = { "A=a1", "B=b1,b2" };
                Assert.Equal("client: match (2 pack(s))", Compare(Load(mine), mine));
                // C exists only on the host and D only on the client. B is on both, but bX makes
                // its NPC list and its value differ.
                Assert.Equal("client: missing [C] extra [D] changed [B]",
                    Compare(Load("A=a1", "B=b1,b2", "C=c1"), "A=a1", "B=b1,bX", "D=d1"));
                // The same entries in a different order are reported as an order difference, not
                // as missing packs.
                Assert.Equal("client: same packs, other load order", Compare(Load("B=b1,b2", "A=a1"), mine));
                // The short form holds only a count and a value, so the client can say the lists
                // differ but cannot name packs.
                Assert.Equal("client: differ (host list too long to name packs)", Compare("1#2#0badf00d", mine));

                // A host with no list is waited for, then given up on.
                Compare("", mine);
                Time.AdvanceFrame(61f);
                PackSync.Tick();
                Assert.Equal("client: the host published no pack list", PackSync.LastResult);
            }
            finally
            {
                UnityEngine.Object.Destroy(lobby.gameObject);
                Environment.SetEnvironmentVariable("PERSONNEL_STEAM_LOBBIES", null);
            }
        }

        [Fact]
        public void ListTravelsLongThenShort()
        {
            // Empty has no NPCs and is left out. Each remaining pack becomes its name, *, and
            // eight hex digits.
            Assert.Matches("^1\\|A\\*[0-9a-f]{8}\\|B\\*[0-9a-f]{8}$", Load("A=a1", "Empty=", "B=b1"));
            // The value depends on the NPC ids, so a1 and a2 produce different lists.
            Assert.NotEqual(Load("A=a1"), Load("A=a2"));

            var many = Enumerable.Range(0, 150).Select(i => $"Pack{i:000}=n{i}").ToArray();
            // 150 packs switch the list to the short form: version, pack count and one value,
            // separated by #.
            Assert.Matches("^1#150#[0-9a-f]{8}$", Load(many));
            // With no packs, only the version is left.
            Assert.Equal("1", Load());
        }
    }
}
