/*
 * Starts save 1 with a pack named Streets and checks spawned pack NPCs. The checks cover placement
 * and region, aggression, hostile combat, contact-only NPCs and missing schedule references,
 * repeated walk requests, repair of a stuck culled avatar, and late unlocking of customers. Play
 * keeps the runner and one StringWriter in static fields. Logged and Frames pass that same writer
 * to Support.Log, and each later step of a test acts on the runner Play created. NPC JSON is
 * written with single quotes and converted before the pack is written.
 */
using System;
using System.IO;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Movement;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader.Utils;
using Personnel.Host;
using Personnel.Model;
using Personnel.Spawn;
using UnityEngine;

namespace Personnel.Tests
{
    public class SpawnTests
    {
        /// <summary>
        /// Set by Play, which must run first in each test.
        /// </summary>
        private static Runner _runner;
        private static StringWriter _log;

        /// <summary>Starts the host on save 1 with a pack of these NPCs and plays until they are spawned; the log.</summary>
        private static string Play(string npcs)
        {
            var game = Support.NewGame();
            // Every apostrophe becomes a double quote, so no text in these NPC definitions can
            // contain an apostrophe.
            Support.Pack("Streets", $"{{ \"npcs\": [ {npcs.Replace('\'', '"')} ] }}");
            _runner = new Runner(game, "--save", "1");
            _log = new StringWriter();
            return Logged(() =>
            {
                _runner.Start();
                Assert.True(_runner.RunUntil(() => LoadManager.Instance.IsGameLoaded, 120));
                _runner.RunFrames(40);
            });
        }

        private static string Logged(Action run) => Support.Log(run, _log);

        private static string Frames(int frames) => Logged(() => _runner.RunFrames(frames));

        /// <summary>
        /// A minimal def for calling AggressionSetter or HostileBrain directly.
        /// </summary>
        private static NpcDef Def(string id, NpcBehavior behavior) => new NpcDef { Id = id, Behavior = behavior };

        [Fact]
        public void PackNpcStandsInTheWorld()
        {
            // Six NPCs are defined. rex, dot and sal auto-spawn under different placement rules.
            // ivy is a replacement, cop is police, and off has auto false.
            var log = Play(@"{ 'id': 'rex', 'name': 'Rex Vance', 'spawn': { 'auto': true, 'x': 12, 'y': 0.5, 'z': 30, 'region': 'uptown' },
                  'appearance': { 'skinColor': '#402010', 'bodyLayers': [ { 'path': 'Avatar/Layers/Top/TShirt' } ], 'distortion': { 'HeadBone': { 'scaleX': 1.5 } } } },
                { 'id': 'dot', 'saveId': 'dot_v2', 'customer': {}, 'spawn': { 'auto': true } },
                { 'id': 'sal', 'spawn': { 'auto': true }, 'schedule': [ { 'type': 'sit', 'seatSet': 'Benches' } ] },
                { 'id': 'ivy', 'replaces': 'mia_kowalski', 'spawn': { 'auto': true } },
                { 'id': 'cop', 'police': {}, 'spawn': { 'auto': true } }, { 'id': 'off', 'spawn': { 'auto': false } }");

            var rex = NPCManager.GetNPC("rex");
            Assert.True(rex.gameObject.scene.name == "Main" && rex.gameObject.activeInHierarchy && rex.HasNPCData);
            Assert.Equal(("Rex", "Vance", EMapRegion.Uptown), (rex.FirstName, rex.LastName, rex.Region));
            // The given y of 0.5 reads back as 0.
            Assert.Equal(new Vector3(12, 0, 30), rex.transform.position);
            Assert.Null(rex.GetComponent<Customer>()); // a copy of the civilian, not of a customer
            Assert.Equal(new Color32(0x40, 0x20, 0x10, 255), (Color32)rex.Avatar.CurrentSettings.SkinColor);
            Assert.Equal((1, "Avatar/Layers/Top/TShirt"), (rex.Avatar.AppliedBodyLayers.Count, rex.Avatar.AppliedBodyLayers[0]));
            // The head anchor's x scale shows the HeadBone distortion of 1.5.
            Assert.Equal(1.5f, rex.Avatar._attachmentAnchorProvider.Head.localScale.x);
            Assert.Same(rex.Avatar._impostor._defaultImpostorTexture, rex.Avatar._impostor.Texture);

            // Under its save id, in the region of its copy's building, at a stand point of that region.
            var dot = NPCManager.GetNPC("dot_v2");
            Assert.True(dot.Region == EMapRegion.Northtown && dot.GetComponent<Customer>() != null);
            Assert.Equal(Map.Instance.GetRegionData(EMapRegion.Northtown).RegionDeliveryLocations[0].CustomerStandPoint.position, dot.transform.position);
            // At the seat its schedule names, in that seat's region.
            var sal = NPCManager.GetNPC("sal");
            // sal's schedule names the Benches set. It stands at that set's first access point and
            // takes Westville as its region.
            Assert.Equal(EMapRegion.Westville, sal.Region);
            Assert.Equal(ScheduleRefGuard.FindSeatSet(null, "Benches").Seats[0].AccessPoint.position, sal.transform.position);

            // ivy replaces instead of spawning and off is not auto. cop gets no spawn line, which
            // leaves rex, dot and sal, three NPCs.
            Assert.True(NPCManager.GetNPC("ivy") == null && NPCManager.GetNPC("off") == null);
            Assert.DoesNotContain("[spawn] 'cop'", log);
            Assert.Contains("[spawn] 3 pack NPC(s) in the world.", log);
        }

        [Fact]
        public void AggressionIsClampedAndReadBack()
        {
            // 1.5 is clamped to 1, and both the stored default and the live value read 1.
            var log = Play("{ 'id': 'ann', 'spawn': { 'auto': true }, 'behavior': { 'aggression': 1.5 } }");
            var ann = NPCManager.GetNPC("ann");
            Assert.Equal((1f, 1f), (ann.NPCData.Behaviour.DefaultAggression, ann.Aggression));
            Assert.Contains("'ann': behavior.aggression 1.5 is outside 0..1 - using 1.", log);
            // With a 0.25 offset, setting 0.5 reads 0.75, and the setter logs the mismatch.
            ann.AggressionController.TemporaryOffset = 0.25f; // a temporary effect on top
            log = Logged(() => AggressionSetter.Apply(ann.gameObject, Def("ann", new NpcBehavior { Aggression = 0.5f })));
            Assert.Contains("'ann': aggression set to 0.5 but reads 0.75", log);
        }

        [Fact]
        public void HostileNpcIsArmedAttacksOrSaysWhy()
        {
            // rex spawns at 10,16 turned 180 degrees with "KNIFE". far spawns at -80,-80.
            var log = Play(@"{ 'id': 'rex', 'spawn': { 'auto': true, 'x': 10, 'z': 16, 'rotationY': 180 }, 'behavior': { 'hostile': true, 'weapon': 'KNIFE' } },
                { 'id': 'far', 'spawn': { 'auto': true, 'x': -80, 'z': -80 }, 'behavior': { 'hostile': true } }");
            var combat = NPCManager.GetNPC("rex").Behaviour.CombatBehaviour;
            // "KNIFE" resolves to the Knife equippable, and the target is the local player's
            // network object.
            Assert.True(combat.DefaultWeapon.name == "Knife" && combat.Enabled && combat.Target == Player.Local.NetworkObject);
            Assert.Contains("'rex': hostile - attacking Player (#1).", log);
            Assert.Contains("'far': hostile - not attacking: no player in sight.", log);
            // After the arrest, within 60 frames rex reports that it is fighting and far reports
            // that no player can be attacked.
            Player.Local.IsArrested = true;
            log = Frames(60);
            Assert.Contains("'rex': hostile - not attacking: fighting.", log);
            Assert.Contains("'far': hostile - not attacking: every player is arrested, unconscious or dead.", log);

            // A Resources path is taken verbatim; an unknown name or a path that is no weapon leaves the weapon alone.
            string Arm(string weapon) => Logged(() => HostileBrain.Apply(combat.transform.root.gameObject, Def("rex", new NpcBehavior { Weapon = weapon })));
            Arm("Avatar/Equippables/Taser");
            Arm("laser");
            // Three calls in a row. The Taser path sets the weapon, and the two that follow leave
            // it as Taser.
            log = Arm("Mods/Raygun");
            Assert.Equal("Taser", combat.DefaultWeapon.name);
            Assert.Contains("'rex': unknown behavior.weapon 'laser' - fights with fists.", log);
            Assert.Contains("'rex': 'Mods/Raygun' is not a vanilla weapon - fights with fists.", log);
        }

        [Fact]
        public void ContactOnlyNpcRunsNoStepsAndMissingScheduleRefsAreNamed()
        {
            var log = Play(@"{ 'id': 'nora', 'spawn': { 'auto': true, 'physical': false } }, { 'id': 'sal', 'spawn': { 'auto': true }, 'schedule': [
                { 'type': 'sit', 'time': '12:00', 'seatSetPath': 'Map/Diner/Booths' }, { 'type': 'sit', 'seatSetPath': 'Bar/Seats' },
                { 'type': 'stayInBuilding', 'time': '20:00', 'building': 'Casino' }, { 'type': 'stayInBuilding', 'building': 'motel' } ] }");
            // Every NPCAction under nora, inactive ones included, is switched off because
            // spawn.physical is false.
            foreach (var step in NPCManager.GetNPC("nora").GetComponentsInChildren<NPCAction>(true)) Assert.False(step.gameObject.activeSelf);
            Assert.Contains("'nora': contact-only (spawn.physical false) - 2 schedule step(s) not run.", log);
            // Booths and Casino are named as missing. The other two sit/stay steps resolve, which
            // gives 2 of 4.
            Assert.Contains("'sal' (sal) schedule action 'sit' at 1200: seatSetPath 'Map/Diner/Booths' matches no seat set", log);
            Assert.Contains("'sal' (sal) schedule action 'stayInBuilding' at 2000: building 'Casino' is not in the scene", log);
            Assert.Contains("'sal': 2 of 4 sit/stay step(s) point at a seat or building that does not exist.", log);
        }

        [Fact]
        public void RepeatedWalkRequestWhilePendingKeepsTheCallback()
        {
            Play("{ 'id': 'walker', 'spawn': { 'auto': true } }");
            string Walk(string id)
            {
                string heard = null;
                var movement = NPCManager.GetNPC(id).Movement;
                // Two requests to the same point are made before any frame runs. For a pack NPC,
                // the second callback is the one that fires, with Success.
                movement.SetDestination(new Vector3(5, 0, 5), (Action<NPCMovement.WalkResult>)(r => heard = "first " + r));
                movement.SetDestination(new Vector3(5, 0, 5), (Action<NPCMovement.WalkResult>)(r => heard = "repeat " + r));
                _runner.RunFrames(2);
                return heard;
            }
            Assert.Equal("repeat Success", Walk("walker"));
            Assert.Null(Walk("lucy_park")); // unwatched: the game's reset drops it
        }

        [Fact]
        public void AvatarStuckInTheCulledStateIsRepaired()
        {
            Play("{ 'id': 'cull', 'spawn': { 'auto': true } }");
            var avatar = NPCManager.GetNPC("cull").Avatar;
            void Stick()
            {
                // Puts the avatar in the culled look while it is visible: body off, impostor on,
                // animator off.
                avatar.BodyContainer.gameObject.SetActive(false);
                avatar._impostor.gameObject.SetActive(true);
                avatar.Animation._animator.enabled = false;
            }
            Stick(); // after spawning: the recheck a few seconds later repairs it
            var log = Frames(300);
            Assert.True(avatar.BodyContainer.gameObject.activeSelf && !avatar._impostor.gameObject.activeSelf && avatar.Animation._animator.enabled);
            Assert.Contains("'cull': avatar spawned with the culled body state while visible - body restored.", log);

            Stick();
            // With IsCulled true, a direct Watch call leaves the body hidden.
            avatar.IsCulled = true; // really culled: left alone
            Logged(() => AvatarCullRepair.Watch(avatar.transform.parent.gameObject, "cull"));
            Assert.False(avatar.BodyContainer.gameObject.activeSelf);
        }

        [Fact]
        public void LockedCustomerWithoutConnectionIsUnlockedAfterTheLastTry()
        {
            // dot connects only to a missing id. hal does too, but is set to unlocked false. kim
            // connects to lee, who spawns after her.
            Play(@"{ 'id': 'dot', 'customer': {}, 'relationships': { 'connections': [ 'ghost' ] }, 'spawn': { 'auto': true, 'region': 'Northtown' } },
                { 'id': 'hal', 'customer': {}, 'relationships': { 'connections': [ 'ghost' ], 'unlocked': false }, 'spawn': { 'auto': true } },
                { 'id': 'kim', 'customer': {}, 'relationships': { 'connections': [ 'lee' ] }, 'spawn': { 'auto': true, 'region': 'Northtown' } },
                { 'id': 'lee', 'spawn': { 'auto': true, 'region': 'Northtown' } }");
            NPC dot = NPCManager.GetNPC("dot"), hal = NPCManager.GetNPC("hal"), kim = NPCManager.GetNPC("kim");
            // The first 300 frames leave dot locked, and the next 300 reach the last try and
            // unlock it.
            Frames(300);
            Assert.False(dot.RelationData.Unlocked); // earlier tries only confirm
            var log = Frames(300);
            Assert.True(dot.RelationData.Unlocked);
            Assert.Contains("'dot' (dot, pack 'Streets') had no connection in the game (no NPC with the id(s) ghost is in the game) - unlocked", log);
            Assert.False(hal.RelationData.Unlocked);
            Assert.Contains("'hal' (hal, pack 'Streets') is locked by relationships.unlocked=false", log);
            Assert.True(!kim.RelationData.Unlocked && kim.RelationData.Connections[0] == NPCManager.GetNPC("lee")); // spawned after kim
            Assert.Contains("'kim' (kim): 1 connection(s) in the game - stays locked", log);
        }
    }
}
