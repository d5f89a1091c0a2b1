/*
 * Starts the host on a new game with a pack and a mod NPC registered, then reads the two JSON
 * catalogues the host writes and checks how each NPC is tagged. A second test drives the launch
 * marker file through its stale, slot-less, load-only and consume-once cases. Start builds and
 * starts a Runner with command-line arguments. RunUntil polls against wall-clock time for checks
 * that depend on real seconds. The marker test reuses one game folder, so each step depends on the
 * marker state the step before it left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personnel.Host;
using Personnel.Testing;
using UnityEngine;

namespace Personnel.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// An NPC subclass with only an id. It puts an NPC with source "mod" into the catalogue.
        /// The test removes the instance from NPC.All in a finally block so it does not stay
        /// registered.
        /// </summary>
        private sealed class ModNpc : S1API.Entities.NPC
        {
            public ModNpc(string id) : base(id) { }
        }

        private static Runner Start(string game, params string[] args)
        {
            var runner = new Runner(game, args);
            runner.Start();
            return runner;
        }

        /// <summary>Frames about ten times faster than real time: the marker's settle check counts real seconds.</summary>
        private static bool RunUntil(Runner runner, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Each pass runs six frames and then sleeps 10 ms, so real time moves along with the
            // frames. After 20 real seconds it stops looping and returns the last check, which is
            // false if the condition never held.
            while (!done() && clock.Elapsed.TotalSeconds < 20) { runner.RunFrames(6); Thread.Sleep(10); }
            return done();
        }

        [Fact]
        public void CataloguesListTheLoadedTown()
        {
            var game = Support.NewGame();
            // ann's gender 1 and spending min 50 differ from kyle_cooley's own 0 and 150. The
            // template assertions below can therefore tell that the vanilla values were kept.
            // dot_hale is a new pack NPC.
            Support.Pack("Town", @"{ ""npcs"": [
                { ""id"": ""ann"", ""replaces"": ""kyle_cooley"", ""appearance"": { ""gender"": 1 },
                  ""customer"": { ""spending"": { ""min"": 50, ""max"": 90 } } },
                { ""id"": ""dot_hale"", ""name"": ""Dot Hale"", ""spawn"": { ""auto"": true } } ] }");
            var mod = new ModNpc("lucy_park");
            try
            {
                var runner = Start(game, "--save", "1");
                // This waits up to 1200 frames only for the template catalogue. The NPC catalogue
                // is read afterwards with no wait of its own.
                Assert.True(runner.RunUntil(() => File.Exists(TemplateCatalog.FilePath), 1200));
            }
            finally { S1API.Entities.NPC.All.Remove(mod); }

            // ToDictionary throws on a repeated id, so this line also proves that each NPC is
            // listed once.
            var npcs = JObject.Parse(File.ReadAllText(NpcCatalog.FilePath))["npcs"].ToDictionary(n => (string)n["id"]);
            // Pack NPCs are tagged personnel and the constructed NPC is tagged mod. The replaced
            // kyle_cooley is still tagged vanilla.
            Assert.Equal("personnel", npcs["dot_hale"]["source"]);
            Assert.Equal("mod", npcs["lucy_park"]["source"]);
            Assert.Equal("vanilla", npcs["kyle_cooley"]["source"]);
            Assert.Equal("dealer", npcs["benji_coleman"]["role"]);

            // Templates: the vanilla NPCs only; a replaced one with its original look and values.
            var templates = JObject.Parse(File.ReadAllText(TemplateCatalog.FilePath))["npcs"].ToDictionary(n => (string)n["id"]);
            // Only vanilla NPCs count as templates, so dot_hale and lucy_park are absent. Sorting
            // with an ordinal comparer makes the check independent of the order in the file.
            Assert.Equal(new[] { "albert_hoover", "benji_coleman", "kyle_cooley", "mia_kowalski", "ming", "officer_smith" },
                templates.Keys.OrderBy(id => id, StringComparer.Ordinal));
            var kyle = templates["kyle_cooley"];
            Assert.Equal("Town/ann", kyle["replacedBy"]);
            Assert.Equal(0f, (float)kyle["npc"]["appearance"]["gender"]);
            Assert.Equal(150f, (float)kyle["npc"]["customer"]["spending"]["min"]);
            Assert.Equal(500f, (float)templates["benji_coleman"]["npc"]["dealer"]["signingFee"]);
            Assert.Equal(1000f, (float)templates["albert_hoover"]["npc"]["supplier"]["maxOrderLimit"]);
            Assert.Equal("police", templates["officer_smith"]["role"]);
            // blocked holds a reason text. When the property is missing, the string cast yields
            // null.
            Assert.Equal("a story NPC", templates["ming"]["blocked"]);
            Assert.Null((string)templates["mia_kowalski"]["blocked"]);
        }

        [Fact]
        public void LaunchMarkerRules()
        {
            var game = Support.NewGame();
            var home = new Vector3(10f, 0f, 10f); // the player's save position

            // Stale or slot-less: deleted and ignored, the game stays in the menu.
            Directory.CreateDirectory(Path.GetDirectoryName(LaunchMarker.FilePath));
            // This marker is eleven minutes old. It is read as stale on start, deleted, and no
            // load follows.
            File.WriteAllText(LaunchMarker.FilePath, JsonConvert.SerializeObject(
                new LaunchMarker.Marker { saveSlot = 1, npcId = "", createdUtc = DateTime.UtcNow.AddMinutes(-11) }));
            var runner = Start(game);
            runner.RunFrames(120);
            Assert.Equal("Menu", runner.SceneName);
            Assert.False(File.Exists(LaunchMarker.FilePath));
            // Slot 0 counts as having no slot. OnSceneInitialized is called by hand so the runner,
            // which is already in the menu, reads the marker without restarting.
            LaunchMarker.Write(0, "lucy_park");
            LaunchMarker.OnSceneInitialized("Menu");
            runner.RunFrames(120);
            Assert.Equal("Menu", runner.SceneName);
            Assert.False(File.Exists(LaunchMarker.FilePath));

            // No NPC: the save only loads.
            LaunchMarker.Write(1, null);
            runner = Start(game);
            // With slot 1 and no NPC, the save loads. After 300 more frames the player has not
            // moved from the save position.
            Assert.True(runner.RunUntil(() => LoadManager.Instance.IsGameLoaded, 600));
            runner.RunFrames(300);
            Assert.Equal(home, Player.Local.transform.position);

            // Consumed once: the save loads and the player stands beside the NPC; the next start is a normal one.
            LaunchMarker.Write(1, "lucy_park");
            runner = Start(game);
            // The marker is already gone right after Start, before the save has finished loading.
            Assert.False(File.Exists(LaunchMarker.FilePath));
            // This uses the wall-clock RunUntil because the placement waits on a settle check
            // measured in real seconds. It succeeds once the player has left the save position.
            Assert.True(RunUntil(runner, () => Player.Local != null && Player.Local.transform.position != home));
            var gap = (Player.Local.transform.position - NPCManager.GetNPC("lucy_park").transform.position).magnitude;
            // The player ends up 1.5 to 2.5 units from lucy_park.
            Assert.InRange(gap, 1.5f, 2.5f);
            // With the marker consumed, the next start stays in the menu.
            runner = Start(game);
            runner.RunFrames(120);
            Assert.Equal("Menu", runner.SceneName);
        }
    }
}
