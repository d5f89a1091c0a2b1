/*
 * Plays save 1 with replacement packs and checks what VanillaReplacer changes on the targeted
 * vanilla NPCs and how Restore puts every value back. It also covers which targets are refused and
 * with which log line, how a card's customer taste is undone on a later load without the card, and
 * how the avatar kit orders, trims and distorts layers. Play points MelonLoader's user data at the
 * game folder, writes each pack, starts the host and returns the log captured up to 40 frames
 * after the save loads. Taste reads the first product affinity.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using MelonLoader.Utils;
using Personnel.Cards;
using Personnel.Host;
using Personnel.Model;
using Personnel.Replacements;
using UnityEngine;
using WelteNia.AvatarKit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using AvatarEffects = Il2CppScheduleOne.Avatar.AvatarEffects;

namespace Personnel.Tests
{
    public class ReplacementTests
    {
        /// <summary>
        /// This card takes its voice from lucy_park with pitch 1.3. It gives spending and order
        /// values that are out of order or incomplete, plus one unknown preferred property, so the
        /// clamping can be checked below.
        /// </summary>
        private const string Kim = @"{ ""id"": ""kim"", ""name"": ""Kim Vale"", ""replaces"": ""kyle_cooley"", ""portrait"": ""kim.png"",
            ""voice"": { ""from"": ""lucy_park"", ""pitch"": 1.3 },
            ""appearance"": { ""skinColor"": ""#402010"", ""bodyLayers"": [ { ""path"": ""Avatar/Layers/Top/TShirt"" } ] },
            ""customer"": { ""spending"": { ""min"": 900, ""max"": 100 }, ""ordersPerWeek"": { ""min"": 9 }, ""standards"": ""veryhigh"",
                ""affinities"": { ""Marijuana"": -0.8 }, ""preferredProperties"": [ ""focused"", ""nope"" ] } }";

        /// <summary>Writes the packs, starts the host on save 1 and plays until the replacements ran; the log.</summary>
        private static string Play(string game, params (string Folder, string Npcs)[] packs)
        {
            // Set before the packs are written and the host starts, so both use this game's
            // UserData folder.
            MelonEnvironment.UserDataDirectory = Path.Combine(game, "UserData");
            foreach (var (folder, npcs) in packs) Support.Pack(folder, $"{{ \"npcs\": [ {npcs} ] }}");
            var runner = new Runner(game, "--save", "1");
            return Support.Log(() =>
            {
                runner.Start();
                // After the load, 40 more frames pass so the replacements have run before the log
                // is returned.
                Assert.True(runner.RunUntil(() => LoadManager.Instance.IsGameLoaded, 120));
                runner.RunFrames(40);
            });
        }

        /// <summary>The customer's current taste for marijuana (the first of the town's taste slots).</summary>
        private static float Taste(NPC npc) => npc.GetComponent<Customer>().currentAffinityData.ProductAffinities[0].Affinity;

        [Fact]
        public void ReplacementIsAppliedAndRestored()
        {
            var game = Support.NewUserData();
            // The portrait file is placed in the Look pack folder before Play, so the card can use
            // kim.png as the contact picture.
            var dir = Directory.CreateDirectory(Path.Combine(game, "UserData", "Personnel", "Packs", "Look")).FullName;
            File.WriteAllBytes(Path.Combine(dir, "kim.png"), CardPng.EncodeRgb(2, 3, new byte[24]));
            // The Roles pack gives benji_coleman a cut and a fee. It gives albert_hoover a minimum
            // order limit of 300, which is above its maximum of 200.
            var log = Play(game, ("Look", Kim), ("Roles", @"{ ""id"": ""dex"", ""replaces"": ""benji_coleman"", ""dealer"": { ""cut"": 0.35, ""signingFee"": 900 } },
                { ""id"": ""sol"", ""replaces"": ""albert_hoover"", ""supplier"": { ""minOrderLimit"": 300, ""maxOrderLimit"": 200 } }"));
            NPC kyle = NPCManager.GetNPC("kyle_cooley"), mia = NPCManager.GetNPC("mia_kowalski"), lucy = NPCManager.GetNPC("lucy_park");
            var dealer = NPCManager.GetNPC("benji_coleman").TryCast<Dealer>().DealerData;
            var supplier = NPCManager.GetNPC("albert_hoover").TryCast<Supplier>().SupplierData;
            // mia_kowalski's customer data object is kept so the test can show that kyle's changes
            // did not reach it.
            var shared = mia.GetComponent<Customer>().customerData;
            // 3 of 3 counts kim, dex and sol.
            Assert.Contains("[replace] 3 of 3 vanilla NPC replacement(s) applied.", log);
            Assert.Contains("[replace] 'kyle_cooley': contact picture set from 'kim.png'.", log);

            // Look, far view, voice and pitch, picture; customer values on a copy of the shared data; dealer and supplier values.
            Assert.Equal(new Color32(0x40, 0x20, 0x10, 255), (Color32)kyle.Avatar.CurrentSettings.SkinColor);
            Assert.Equal("Avatar/Layers/Top/TShirt", kyle.Avatar.AppliedBodyLayers[0]);
            // The far-view impostor texture and the voice database both come from lucy_park, the
            // card's voice.from.
            Assert.Same(lucy.NPCData.Appearance.Impostor, kyle.Avatar._impostor.Texture);
            Assert.Same(lucy.VoiceOverEmitter._currentDatabase, kyle.VoiceOverEmitter._currentDatabase);
            // The mugshot texture takes the portrait's file name without extension.
            Assert.Equal((1.3f, "kim"), (kyle.VoiceOverEmitter._defaultPitch, kyle.MugshotSprite.texture.name));
            var data = kyle.GetComponent<Customer>().customerData;
            // Spending min 900 and max 100 both read 900. ordersPerWeek min 9 with no max reads 7
            // for both. "veryhigh" maps to VeryHigh.
            Assert.Equal((900f, 900f, 7, 7, ECustomerStandard.VeryHigh), (data.MinWeeklySpend, data.MaxWeeklySpend, data.MinOrdersPerWeek, data.MaxOrdersPerWeek, data.Standards));
            // Of the two preferred properties, only "focused" survives. shared.MaxWeeklySpend
            // stays 400, so kyle got a copy of the data.
            Assert.Equal(("focused", 1, 400f), (data.PreferredProperties[0].ID, data.PreferredProperties.Count, shared.MaxWeeklySpend));
            // kyle's marijuana taste is the card's -0.8, while mia keeps 0.6.
            Assert.Equal((-0.8f, 0.6f), (Taste(kyle), Taste(mia)));
            // The supplier's min 300 over max 200 reads 300 for both limits.
            Assert.Equal((0.35f, 900f, 300f, 300f), (dealer.SalesCutPercentage, dealer.SigningFee, supplier.MinimumDeaddropOrderLimit, supplier.MaximumDeaddropOrderLimit));

            // Restore returns true for each applied id, and the checks that follow compare against
            // the vanilla values.
            foreach (var id in new[] { "kyle_cooley", "benji_coleman", "albert_hoover" }) Assert.True(VanillaReplacer.Restore(id));
            Assert.Equal("Avatar/Layers/Top/Hoodie", kyle.Avatar.AppliedBodyLayers[0]);
            Assert.Same(kyle.NPCData.Appearance.Impostor, kyle.Avatar._impostor.Texture);
            Assert.Equal(("VO_Kyle", 0.95f), (kyle.VoiceOverEmitter._currentDatabase.name, kyle.VoiceOverEmitter._defaultPitch));
            // kyle points at the same shared customer data object again, not at an equal copy.
            Assert.Same(shared, kyle.GetComponent<Customer>().customerData);
            Assert.Equal(0.6f, Taste(kyle));
            Assert.Equal((0.2f, 500f, 100f, 1000f), (dealer.SalesCutPercentage, dealer.SigningFee, supplier.MinimumDeaddropOrderLimit, supplier.MaximumDeaddropOrderLimit));
            // Applied is empty once all three ids are restored.
            Assert.Empty(VanillaReplacer.Applied);
        }

        [Fact]
        public void BlockedUnknownAndMisfitTargetsAreRefused()
        {
            // Four cards are tried: a story target, an id missing from the save, a dealer card on
            // a civilian, and a card with no role on a customer. Only the last is applied.
            var log = Play(Support.NewUserData(), ("Bad", @"{ ""id"": ""mo"", ""name"": ""Mo"", ""replaces"": ""ming"" },
                { ""id"": ""nix"", ""name"": ""Nix"", ""replaces"": ""nobody_here"" },
                { ""id"": ""dee"", ""name"": ""Dee"", ""replaces"": ""lucy_park"", ""dealer"": { ""cut"": 0.5 } },
                { ""id"": ""cal"", ""name"": ""Cal"", ""replaces"": ""mia_kowalski"" }"));

            Assert.Contains("Pack 'Bad': 'Mo' wants to replace 'ming', which is a story NPC - ignored, the vanilla NPC stays.", log);
            Assert.Contains("[replace] 'Nix' (Bad): no NPC 'nobody_here' in this save - skipped.", log);
            Assert.Contains("[replace] 'Dee' (Bad) is a dealer, 'lucy_park' is a civilian - roles differ, not applied.", log);
            Assert.Contains("[replace] 1 of 3 vanilla NPC replacement(s) applied.", log);
            Assert.Equal(new[] { "mia_kowalski" }, VanillaReplacer.Applied.Keys);   // a civilian card fits a customer
            // lucy_park's own top layer is unchanged.
            Assert.Equal("Avatar/Layers/Top/TShirt", NPCManager.GetNPC("lucy_park").Avatar.AppliedBodyLayers[0]);

            // A blocked NPC is refused when applied directly too.
            var mo = new NpcDef { Id = "mo", DisplayName = "Mo", Source = "Bad" };
            Assert.Contains("[replace] 'ming' is a story NPC - 'Mo' (Bad) not applied.", Support.Log(() => Assert.False(VanillaReplacer.Apply("ming", mo))));
        }

        [Fact]
        public void TasteGoesBackToVanillaOnALaterLoadWithoutTheCard()
        {
            var game = Support.NewUserData();
            Play(game, ("Look", Kim));
            // The host records the NPCs that carry a card's taste in this file.
            var file = Path.Combine(game, "UserData", "Personnel", "replacement-taste.json");
            Assert.Equal(-0.8f, Taste(NPCManager.GetNPC("kyle_cooley")));
            Assert.Contains("kyle_cooley", File.ReadAllText(file));

            // The next load without the card; the save still carries the card's taste.
            Directory.Delete(Path.Combine(game, "UserData", "Personnel", "Packs", "Look"), true);
            var runner = new Runner(game, "--save", "1");
            runner.Start();
            Assert.True(runner.RunUntil(() => NPCManager.GetNPC("kyle_cooley")?.HasNPCData == true, 120));
            var kyle = NPCManager.GetNPC("kyle_cooley");
            // The value is set only after HasNPCData turns true. Any return to 0.6 must then come
            // from the host acting on the file entry.
            kyle.GetComponent<Customer>().currentAffinityData.ProductAffinities[0].Affinity = -0.8f;
            // Within 600 frames the taste is back to 0.6, and kyle_cooley's entry has left the
            // file.
            Assert.True(runner.RunUntil(() => Taste(kyle) == 0.6f, 600));
            Assert.DoesNotContain("kyle_cooley", File.ReadAllText(file));
        }

        [Fact]
        public void AvatarKitOrdersTrimsAndDistorts()
        {
            var file = Path.Combine(Support.NewUserData(), "own.png");
            File.WriteAllBytes(file, CardPng.EncodeRgb(1, 1, new byte[4]));
            var def = new NpcDef { Id = "kit" };
            // Nine face layers are added: free game layers F1 to F4, two facial hair layers, a
            // smile, the pack's own file, and Missing.
            foreach (var p in new[] { "F1", "FacialHair_A", "F2", file, "Face_Smile", "F3", "FacialHair_B", "Missing", "F4" })
                def.Appearance.FaceLayers.Add(p == file ? new NpcLayer { File = p } : new NpcLayer { Path = "Avatar/Layers/Face/" + p });
            // Ten body layers, B0 to B9.
            for (var i = 0; i < 10; i++) def.Appearance.BodyLayers.Add(new NpcLayer { Path = "Avatar/Layers/Body/B" + i });
            // Textures are registered for every game path except Missing and B9.
            foreach (var l in def.Appearance.FaceLayers.Concat(def.Appearance.BodyLayers))
                if (l.Path != null && !l.Path.EndsWith("Missing") && !l.Path.EndsWith("B9")) Resources.Register(l.Path, new Texture2D(8, 8));

            var go = new GameObject("kit");
            var (avatar, fx) = (go.AddComponent<Avatar>(), go.AddComponent<AvatarEffects>());
            (avatar.HipBone, avatar.LeftShoulder) = (new GameObject("hip").transform, new GameObject("shoulder").transform);
            var meshes = new[] { go.AddComponent<SkinnedMeshRenderer>(), go.AddComponent<SkinnedMeshRenderer>(), go.AddComponent<SkinnedMeshRenderer>() };
            (avatar.Appearance._faceMesh, avatar.Appearance._bodyMeshes) = (meshes[0], meshes[1..]);
            var settings = API.BuildAvatarSettings(def);
            Assert.True(AvatarLook.Apply(avatar, settings));

            // Mouth, facial hair, then at most three free layers that render (game layers go before the pack's file);
            // at most eight body layers that render, the earliest dropped first.
            var face = Enumerable.Range(0, settings.FaceLayerSettings.Count).Select(i => Path.GetFileName(settings.FaceLayerSettings[i].layerPath));
            // Six face entries remain in the settings, including Missing, while the avatar reports
            // five applied.
            Assert.Equal(new[] { "Face_Smile", "FacialHair_A", "own.png", "FacialHair_B", "Missing", "F4" }, face);
            // The body settings start at B1, so B0 was dropped, and eight body layers are applied.
            Assert.Equal("Avatar/Layers/Body/B1", settings.BodyLayerSettings[0].layerPath);
            Assert.Equal((5, 8), (avatar.AppliedFaceLayers.Count, avatar.AppliedBodyLayers.Count));

            // Distortion: scaled and hidden bones, hidden meshes, effects off; an empty table undoes it all.
            def.Appearance.Distortion["HipBone"] = new BoneDistortion { Scale = new Vector3(2f, 1f, 1f) };
            // Hide drops a bone's scale to zero and disables a named mesh.
            foreach (var key in new[] { "LeftShoulder", "FaceMesh", "BodyMesh1" }) def.Appearance.Distortion[key] = new BoneDistortion { Hide = true };
            API.ApplyDistortion(avatar, def);
            Assert.Equal((new Vector3(2f, 1f, 1f), Vector3.zero), (avatar.HipBone.localScale, avatar.LeftShoulder.localScale));
            // fx is the AvatarEffects component. It is off while any distortion is in place.
            Assert.Equal((false, true, false, false), (meshes[0].enabled, meshes[1].enabled, meshes[2].enabled, fx.enabled));
            // Clearing the table and applying again restores unit scales and re-enables meshes and
            // effects.
            def.Appearance.Distortion.Clear();
            API.ApplyDistortion(avatar, def);
            Assert.Equal((Vector3.one, Vector3.one), (avatar.HipBone.localScale, avatar.LeftShoulder.localScale));
            Assert.Equal((true, true, true), (meshes[0].enabled, meshes[2].enabled, fx.enabled));
        }
    }
}
