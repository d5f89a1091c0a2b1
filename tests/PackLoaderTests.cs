/*
 * Writes four packs whose folder names sort as A-Town, B-Other, C-Broken and _Parked, then calls
 * PackLoader.LoadAll once. It checks what lands in NpcRegistry, ReplacementRegistry and the
 * PackSync list. One pass covers field parsing, rejected entries, id collisions between packs,
 * blocked and duplicate replacement targets, and which packs appear in the serialised list.
 */
using System.IO;
using Personnel.Content;
using Personnel.Registration;
using Personnel.Replacements;
using UnityEngine;

namespace Personnel.Tests
{
    public class PackLoaderTests
    {
        [Fact]
        public void PacksLoadByTheirRules()
        {
            Support.NewUserData();
            // Besides the fully specified ann, pack A holds four entries meant to fail or clash.
            // bad has a colour name instead of a hex value. typo has a non-numeric aggression. bo
            // replaces ming. cy claims kyle_cooley again in upper case.
            var dir = Support.Pack("A-Town", @"{ ""name"": ""Town"", ""npcs"": [
                { ""id"": ""ann"", ""name"": ""Ann Lee"", ""replaces"": ""kyle_cooley"", ""portrait"": ""ann.png"",
                  ""appearance"": { ""skinColor"": ""#FF8000"", ""hairColor"": ""#00000080"",
                    ""faceLayers"": [ { ""file"": ""layers/face.png"", ""tint"": ""#FFFFFF"" } ],
                    ""distortion"": { ""HeadBone"": { ""scaleX"": 2 } } },
                  ""customer"": { ""orderTime"": ""09:30"" },
                  ""spawn"": { ""x"": 1, ""z"": 3, ""auto"": true },
                  ""schedule"": [ { ""type"": ""walkTo"", ""time"": ""18:05"", ""position"": [1, 2, 3] }, { ""type"": ""sit"" } ] },
                { ""id"": ""bad"", ""appearance"": { ""skinColor"": ""orange"" } },
                { ""id"": ""typo"", ""behavior"": { ""aggression"": ""high"" } },
                { ""id"": ""bo"", ""replaces"": ""ming"" },
                { ""id"": ""cy"", ""replaces"": ""KYLE_COOLEY"" } ] }");
            Support.Pack("B-Other", @"{ ""npcs"": [ { ""id"": ""ann"" }, { ""id"": ""dee"", ""police"": {} } ] }");
            Support.Pack("_Parked", @"{ ""npcs"": [ { ""id"": ""old"" } ] }");
            Support.Pack("C-Broken", "{ not json");

            // The count is 4: ann, bo, cy and dee. bad and typo are rejected, the second ann is a
            // taken id, and _Parked and C-Broken add nothing.
            Assert.Equal(4, PackLoader.LoadAll());

            // Load order, broken entry and broken pack skipped, parked pack skipped, a taken id kept by its first pack.
            Assert.Equal(new[] { "ann", "bo", "cy", "dee" }, System.Linq.Enumerable.Select(NpcRegistry.AllDefs, d => d.Id));
            // Lookup ignores case.
            Assert.True(NpcRegistry.TryGet("ANN", out var ann));
            Assert.Equal("A-Town", ann.Source);
            Assert.Equal(Path.Combine(dir, "ann.png"), ann.PortraitPath);
            // #FF8000 is read as RGB with alpha 255. The eight-digit #00000080 carries alpha 128
            // in its last pair.
            Assert.Equal(new Color32(255, 128, 0, 255), (Color32)ann.Appearance.SkinColor);
            Assert.Equal(128, ((Color32)ann.Appearance.HairColor).a);
            Assert.Equal(Path.Combine(dir, "layers", "face.png"), ann.Appearance.FaceLayers[0].File);
            // Only scaleX was given, so the other two axes default to 1.
            Assert.Equal(new Vector3(2, 1, 1), ann.Appearance.Distortion["HeadBone"].Scale);
            // HH:MM times become the integer HHMM, so 09:30 is 930 and 18:05 is 1805. A spawn with
            // x and z but no y gets y 0.
            Assert.Equal(930, ann.Customer.OrderTime);
            Assert.Equal(new Vector3(1, 0, 3), ann.Spawn.Position);
            Assert.Equal(1805, ann.Schedule[0].Time);
            Assert.Equal(new Vector3(1, 2, 3), ann.Schedule[0].Position);
            // A schedule step with no time gets -1.
            Assert.Equal(-1, ann.Schedule[1].Time);
            Assert.NotNull(NpcRegistry.AllDefs[3].Police);

            // The blocked target and the second claim on the same target are dropped.
            Assert.True(ReplacementRegistry.TryGet("kyle_cooley", out var replacing));
            Assert.Equal("ann", replacing.Id);
            Assert.Single(ReplacementRegistry.All);

            // The pack list holds the packs that loaded NPCs, in load order.
            Assert.StartsWith("1|A-Town*", PackSync.Serialize());
            Assert.Contains("|B-Other*", PackSync.Serialize());
            Assert.DoesNotContain("_Parked", PackSync.Serialize());
        }
    }
}
