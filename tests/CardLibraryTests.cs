/*
 * Runs CardLibrary against a fresh user-data folder in each test: importing, re-importing and
 * updating a card, choosing which NPC it replaces while other packs give up that target, and the
 * drop folder handled at start. The assertions read the files and manifest.json written under the
 * pack directory, not only the returned results.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personnel.Cards;
using Personnel.Content;

namespace Personnel.Tests
{
    public class CardLibraryTests
    {
        private static string Meta(string code) => "{\"cardId\":\"" + code + "\",\"creator\":\"tester\"}";

        private static byte[] PlainPng() => CardPng.EncodeRgb(40, 40, new byte[40 * 40 * 4]);

        /// <summary>
        /// Finds the npcs entry whose extensions.card.code matches; Single fails the test if that
        /// entry is missing or appears twice.
        /// </summary>
        private static JObject Entry(string code) =>
            JObject.Parse(File.ReadAllText(Path.Combine(CardLibrary.PackDir, "manifest.json")))["npcs"]
                .OfType<JObject>().Single(e => (string)e["extensions"]["card"]["code"] == code);

        [Fact]
        public void ImportAddsRecognisesAndUpdatesCards()
        {
            var userData = Support.NewUserData();
            var portrait = CardPng.EncodeRgb(2, 2, new byte[16]);
            var face = new byte[] { 1, 2, 3 };
            var file = Path.Combine(userData, "ann.png");
            File.WriteAllBytes(file, Support.Card(
                "{\"id\":\"ann\",\"name\":\"Ann\",\"appearance\":{\"faceLayers\":[{\"file\":\"layers/face.png\"}]}}",
                Meta("abc234"), portrait, new Dictionary<string, byte[]> { ["face.png"] = face }));

            var added = CardLibrary.ImportFile(file);
            Assert.True(added.Ok && !added.AlreadyInstalled && !added.Replaced, added.Message);
            // The code comes from the meta's cardId and the NPC id is built from it, so "abc234"
            // gives "card_abc234", not the card's own id "ann".
            Assert.Equal(("abc234", "card_abc234"), (added.Code, added.NpcId));
            var dir = Path.Combine(userData, "Personnel", "Packs", "Cards", "abc234");
            Assert.Equal(portrait, File.ReadAllBytes(Path.Combine(dir, "portrait.png")));
            Assert.Equal(face, File.ReadAllBytes(Path.Combine(dir, "layers", "face.png")));
            // Paths in the card JSON are rebased onto the card's folder, so layers/face.png
            // becomes abc234/layers/face.png.
            Assert.Equal("abc234/portrait.png", (string)Entry("abc234")["portrait"]);
            Assert.Equal("abc234/layers/face.png", (string)Entry("abc234")["appearance"]["faceLayers"][0]["file"]);

            var again = CardLibrary.ImportFile(file);
            Assert.True(again.Ok && again.AlreadyInstalled, again.Message);
            Assert.Equal("abc234", again.Code);

            // A null return means the replacement was set.
            Assert.Null(CardLibrary.SetReplacement("abc234", "town_a", out _));
            // Same cardId with new bytes updates the existing card. Its replacement stays the
            // town_a chosen above rather than the card's own other_npc, while the name and source
            // follow the new file, and because this card has no face layers the old layers folder
            // is removed.
            var updated = CardLibrary.Import(Support.Card(
                "{\"id\":\"ann\",\"name\":\"Ann B\",\"replaces\":\"other_npc\"}", Meta("abc234")), "ann2.png");
            Assert.True(updated.Ok && updated.Replaced, updated.Message);
            var card = Assert.Single(CardLibrary.List());
            Assert.Equal(("abc234", "Ann B", "town_a", "ann2.png"), (card.Code, card.Name, card.Replaces, card.Source));
            Assert.False(Directory.Exists(Path.Combine(dir, "layers")));

            var plain = PlainPng();
            var refused = CardLibrary.Import(plain, "plain.png");
            Assert.False(refused.Ok);
            // A refused import passes on the reader's own error and message unchanged.
            Assert.Equal((CardReadError.NotACard, CardCodec.Read(plain).Message), (refused.Error, refused.Message));

            Assert.True(CardLibrary.Remove("abc234"));
            Assert.Empty(CardLibrary.List());
            Assert.False(Directory.Exists(dir));
            // A second removal of the same code returns false.
            Assert.False(CardLibrary.Remove("abc234"));
        }

        [Fact]
        public void SetReplacementReleasesOtherRowsAndRefusesBadTargets()
        {
            Support.NewUserData();
            Assert.True(CardLibrary.Import(Support.Card("{\"id\":\"bo\",\"name\":\"Bo\"}", Meta("bcd234")), "bo.png").Ok);
            // Extra claims both town_a and town_b, and _Parked also claims town_a.
            var extra = Support.Pack("Extra", "{\"npcs\":[{\"id\":\"extra_a\",\"replaces\":\"town_a\"},{\"id\":\"extra_b\",\"replaces\":\"town_b\"}]}");
            var parked = Support.Pack("_Parked", "{\"npcs\":[{\"id\":\"parked_a\",\"replaces\":\"town_a\"}]}");
            string Rows() => string.Join(" ", CardLibrary.Replacements().Select(r => $"{r.Pack}/{r.NpcId}>{r.Target}"));

            // Taking town_a releases only Extra/extra_a: that row is removed from Extra's
            // manifest, while _Parked keeps its row on disk and Replacements never lists it.
            Assert.Null(CardLibrary.SetReplacement("bcd234", "town_a", out var released));
            var row = Assert.Single(released);
            Assert.Equal(("Extra", "extra_a"), (row.Pack, row.NpcId));
            Assert.Equal("Cards/card_bcd234>town_a Extra/extra_b>town_b", Rows());
            Assert.Contains("\"town_a\"", File.ReadAllText(Path.Combine(parked, "manifest.json")));
            Assert.DoesNotContain("town_a", File.ReadAllText(Path.Combine(extra, "manifest.json")));

            // A blocked target and an unknown code each return an error string and leave the
            // existing choice unchanged.
            Assert.Equal("blocked", CardLibrary.SetReplacement("bcd234", "ming", out _));
            Assert.Equal("not_found", CardLibrary.SetReplacement("zzz999", "town_b", out _));
            Assert.Equal("town_a", CardLibrary.List().Single().Replaces);

            // A null target clears the card's replacement, so only Extra's untouched row remains.
            Assert.Null(CardLibrary.SetReplacement("bcd234", null, out _));
            Assert.Null(CardLibrary.List().Single().Replaces);
            Assert.Equal("Extra/extra_b>town_b", Rows());
        }

        [Fact]
        public void DropFolderIsImportedAtStart()
        {
            Support.NewUserData();
            var import = CardLibrary.ImportDir;
            Directory.CreateDirectory(import);
            File.WriteAllBytes(Path.Combine(import, "a.png"), Support.Card("{\"id\":\"a\",\"name\":\"A\"}", Meta("cde234")));
            File.WriteAllBytes(Path.Combine(import, "b.png"), Support.Card("{\"id\":\"b\",\"name\":\"Bee\"}", Meta("def234")));
            File.WriteAllBytes(Path.Combine(import, "plain.png"), PlainPng());

            CardLibrary.ImportDropFolder();

            // Every file leaves the drop folder: cards move to Done, the plain PNG moves to
            // Failed, and List returns the codes in order.
            Assert.Empty(Directory.GetFiles(import));
            Assert.Equal(new[] { "a.png", "b.png" }, Directory.GetFiles(Path.Combine(import, "Done")).Select(Path.GetFileName).Order());
            Assert.Equal("plain.png", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(import, "Failed")))));
            Assert.Equal(new[] { "cde234", "def234" }, CardLibrary.List().Select(c => c.Code));

            // Once packs are loaded and marked as loaded, removing a card sets PendingRestart.
            Assert.Equal(2, PackLoader.LoadAll());
            CardLibrary.MarkPacksLoaded();
            Assert.True(CardLibrary.Remove("cde234"));
            Assert.True(CardLibrary.PendingRestart);
        }
    }
}
