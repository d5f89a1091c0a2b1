using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Police;
using MelonLoader.Utils;
using Personnel.Host;
using Personnel.Model;
using Personnel.Registration;

namespace Personnel.Tests
{
    public class PoliceTests
    {
        private const string BeltPath = "Avatar/Accessories/Waist/PoliceBelt/PoliceBelt";

        /// <summary>A game folder with the pack; the host started on save 1 (Main loads at the first frame).</summary>
        private static Runner Start(string npcs)
        {
            var game = Support.NewGame();
            Support.Pack("precinct", $"{{ \"npcs\": [ {npcs} ] }}");
            var runner = new Runner(game, "--save", "1");
            runner.Start();
            return runner;
        }

        private static PoliceOfficer Officer(string id)
        {
            var officers = PoliceOfficer.Officers;
            for (var i = 0; i < officers.Count; i++)
                if (officers[i] != null && officers[i].ID == id) return officers[i];
            return null;
        }

        private static int Count(string id)
        {
            var n = 0;
            for (var i = 0; i < PoliceOfficer.Officers.Count; i++) if (PoliceOfficer.Officers[i]?.ID == id) n++;
            return n;
        }

        private static string[] Accessories(PoliceOfficer officer)
        {
            var list = officer.Avatar.CurrentSettings.AccessorySettings;
            return Enumerable.Range(0, list.Count).Select(i => list[i].path).ToArray();
        }

        /// <summary>The officer wears the settings built from its definition.</summary>
        private static bool Dressed(string id, string defId) => Officer(id)?.Avatar.CurrentSettings?.name == "Personnel_" + defId;

        [Fact]
        public void APoliceDefinitionBecomesASpawnedDressedOfficer()
        {
            var runner = Start(@"{ ""id"": ""pol_ryan"", ""saveId"": ""ryan_save"", ""name"": ""Dana Ryan"", ""police"": {},
                ""appearance"": { ""bodyLayers"": [ { ""path"": ""Avatar/Layers/Top/Hoodie"" } ] } }");
            // A reload before the world is ready cancels the first load's spawn: one officer, not two.
            Assert.True(runner.RunUntil(() => runner.SceneName == "Main", 5));
            runner.RunFrames(3);
            var log = Support.Log(() =>
            {
                LoadManager.Instance.StartGame(LoadManager.SaveGames[0], true);
                Assert.True(runner.RunUntil(() => Dressed("ryan_save", "pol_ryan"), 600));
                runner.RunFrames(120);
            });
            Assert.Contains("Police: the scene changed before the world was ready, spawn cancelled.", log);

            var officer = Officer("ryan_save");
            Assert.Equal(1, Count("ryan_save"));
            Assert.Equal(("Dana", "Ryan"), (officer.FirstName, officer.LastName));
            Assert.Equal(new Guid(MD5.HashData(Encoding.UTF8.GetBytes("personnel.police.ryan_save"))), officer.GUID);
            Assert.Equal("PersonnelPolice_pol_ryan", officer.name);
            var network = officer.GetComponent<NetworkObject>();
            Assert.True(network.IsSpawned);
            Assert.Equal(4711, network.SpawnableCollectionId);
            // Sent into the station, dressed with the card's look and the belt.
            Assert.False(officer.gameObject.activeSelf);
            Assert.Equal(Singleton<Map>.Instance.PoliceStation.transform.position, officer.transform.position);
            Assert.True(officer.Avatar.AppliedBodyLayers.Contains("Avatar/Layers/Top/Hoodie"));
            Assert.Equal(new[] { BeltPath }, Accessories(officer));
            Assert.NotNull(officer.PoliceBelt);
            // The scene's officer keeps its own identity.
            Assert.Equal("Officer", Officer("officer_smith").FirstName);
            runner.Shutdown();
        }

        [Fact]
        public void NamesSplitAndTheBeltIsAddedOnlyWhenMissing()
        {
            var runner = Start(@"{ ""id"": ""one"", ""name"": ""Cruz"", ""police"": {},
                  ""appearance"": { ""accessories"": [ { ""path"": ""avatar/accessories/waist/policebelt/POLICEBELT"" } ] } },
                { ""id"": ""many"", ""name"": "" Dana  Ryan Moss "", ""police"": {},
                  ""appearance"": { ""accessories"": [ { ""path"": ""Avatar/Accessories/Head/PoliceCap/PoliceCap"" } ] } }");
            // A pack name is never blank (the loader falls back to the id), so this one is registered directly.
            NpcRegistry.Register(new NpcDef { Id = "blank", DisplayName = "  ", Police = new NpcPolice() });
            Assert.True(runner.RunUntil(() => new[] { "one", "many", "blank" }.All(id => Dressed(id, id)), 600));
            runner.RunFrames(200);

            // Blank -> "Officer"; one word -> no last name; several words split at the first space.
            Assert.Equal(("Officer", ""), (Officer("blank").FirstName, Officer("blank").LastName));
            Assert.False(Officer("blank").NPCData.BasicInfo.HasLastName);
            Assert.Equal(("Cruz", ""), (Officer("one").FirstName, Officer("one").LastName));
            Assert.Equal(("Dana", "Ryan Moss"), (Officer("many").FirstName, Officer("many").LastName));
            Assert.True(Officer("many").NPCData.BasicInfo.HasLastName);

            // Added once (after several dressing passes) when missing; the card's own belt in any casing is kept alone.
            Assert.Equal(new[] { "Avatar/Accessories/Head/PoliceCap/PoliceCap", BeltPath }, Accessories(Officer("many")));
            Assert.Equal(new[] { BeltPath }, Accessories(Officer("blank")));
            Assert.Equal(new[] { "avatar/accessories/waist/policebelt/POLICEBELT" }, Accessories(Officer("one")));
            Assert.All(new[] { "one", "many", "blank" }, id => Assert.NotNull(Officer(id).PoliceBelt));
            runner.Shutdown();
        }
    }
}
