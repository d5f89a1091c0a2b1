using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using WelteNia.AvatarKit;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Police;
using Personnel.Model;
using Personnel.Registration;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Personnel.Police
{
    // Extra police officers from the definitions that have a police block. Each
    // one is a copy of an officer of the scene with its own id, name, GUID and
    // look, and it keeps the police belt.
    //
    // The copies are spawned through FishNet: the templates go into a prefab
    // collection of their own at loading and are afterwards instantiated and
    // spawned with InstanceFinder.ServerManager.Spawn.
    //
    // FishNet numbers the prefabs of the collection when its range is
    // initialized. Ids therefore hold only in this world as it is, so the
    // templates are rebuilt on every load of the scene.
    internal static class PoliceRoster
    {
        /// <summary>
        /// Inactive copies under a hidden holder, in the sorted order of their definitions. The
        /// order they enter the collection sets their prefab ids.
        /// </summary>
        private static readonly List<GameObject> Templates = new List<GameObject>();
        /// <summary>
        /// Keyed by the id written into the NPC data (SaveId, else Id), which is what officer.ID
        /// reads back in DressNew.
        /// </summary>
        private static readonly Dictionary<string, NpcDef> DefsByNpcId =
            new Dictionary<string, NpcDef>(StringComparer.Ordinal);
        /// <summary>
        /// Instance ids of officers already dressed. Cleared on every load of Main, since the
        /// objects are new then.
        /// </summary>
        private static readonly HashSet<int> Dressed = new HashSet<int>();
        /// <summary>
        /// Keeps the missing-belt error to one line per officer instead of one every second.
        /// </summary>
        private static readonly HashSet<int> BeltMissingLogged = new HashSet<int>();
        /// <summary>
        /// Compared with officer.GUID.ToString(), so both sides use the same string form.
        /// </summary>
        private static readonly string EmptyGuid = Guid.Empty.ToString();
        /// <summary>
        /// Raised once per load of Main. Coroutines keep the value they started with and stop once
        /// it differs.
        /// </summary>
        private static int _generation;

        // The collection must not collide with the ones the game uses.
        private const ushort CollectionId = 4711;

        // The badge belt is part of the look. An officer without it makes the game
        // throw when it chases someone, so a missing belt is added to the built
        // settings. Appended, never replacing: a card's own accessories stay.
        private const string BeltPath = "Avatar/Accessories/Waist/PoliceBelt/PoliceBelt";

        /// <summary>
        /// Counted in unscaled seconds, so a time scale of zero still runs the limit out.
        /// </summary>
        private const float SpawnWaitSeconds = 180f;

        // The game reloads the Main scene when a new game starts. The generation
        // stamp lets coroutines of the previous load notice that they are stale
        // before they touch anything.
        internal static void OnSceneLoaded(string sceneName)
        {
            // Other scenes leave the state of the current world alone.
            if (sceneName != "Main") { return; }

            // Raised before clearing, so running coroutines see the new value at their next check.
            _generation++;
            Templates.Clear();
            DefsByNpcId.Clear();
            Dressed.Clear();
            BeltMissingLogged.Clear();

            List<NpcDef> defs = new List<NpcDef>();
            foreach (NpcDef def in NpcRegistry.AllDefs)
            {
                if (def != null && def.Police != null) { defs.Add(def); }
            }
            if (defs.Count == 0)
            {
                Core.Log?.Msg("Police: no definition with a police block, no extra officers.");
                return;
            }
            // Ordinal order of Id makes the template order, and with it the prefab ids, the same
            // on every peer that has the same definitions.
            defs.Sort(delegate (NpcDef a, NpcDef b) { return string.CompareOrdinal(a.Id, b.Id); });

            try
            {
                BuildTemplates(defs);
            }
            catch (Exception e)
            {
                Core.Log?.Error("Police: building the officer templates failed, no extra officers this load: " + e);
                // With Templates empty, OnSceneInitialized starts neither coroutine.
                Templates.Clear();
                DefsByNpcId.Clear();
            }
        }

        // Only the host spawns the officers (see SpawnWhenReady); every peer
        // dresses them.
        internal static void OnSceneInitialized(string sceneName)
        {
            // Nothing to spawn or dress when no template was built.
            if (sceneName != "Main" || Templates.Count == 0) { return; }
            MelonLoader.MelonCoroutines.Start(SpawnWhenReady(_generation));
            MelonLoader.MelonCoroutines.Start(DressLoop(_generation));
        }

        /// <summary>
        /// Zero after a failed or skipped build.
        /// </summary>
        internal static int TemplateCount => Templates.Count;

        private static void BuildTemplates(List<NpcDef> defs)
        {
            // Null when no officer in the scene carries a NetworkObject, since the copy has to be
            // spawnable.
            if (FindSourceOfficer(out PoliceOfficer source) == null)
            {
                Core.Log?.Error("Police: no officer found in the scene to copy, no extra officers this load.");
                return;
            }

            NetworkManager manager = InstanceFinder.NetworkManager;
            if (manager == null)
            {
                Core.Log?.Error("Police: no NetworkManager at scene load, no extra officers this load.");
                return;
            }
            // The flag creates the collection when it is missing. Later loads get the same one
            // back.
            PrefabObjects collection = manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
            if (collection == null)
            {
                Core.Log?.Error("Police: FishNet returned no prefab collection, no extra officers this load.");
                return;
            }
            // Drops the previous load's templates, which went away with the old scene.
            collection.Clear();

            GameObject holder = new GameObject("PersonnelPoliceTemplates");
            // Copies made under an inactive parent are inactive in the hierarchy, so their
            // components don't wake up as live officers.
            holder.SetActive(false);
            // A new GameObject lands in the active scene. Moving it to the officer's scene makes
            // it unload together with that scene.
            SceneManager.MoveGameObjectToScene(holder, source.gameObject.scene);

            foreach (NpcDef def in defs)
            {
                GameObject template = BuildTemplate(source, holder.transform, def);
                if (template == null) { continue; }
                // The duplicate check is skipped; every template is a fresh object.
                collection.AddObject(template.GetComponent<NetworkObject>(), false);
                Templates.Add(template);
            }
            // Numbers the prefabs from 0 in the order they were added and stamps the collection id
            // onto each one.
            collection.InitializePrefabRange(0);

            foreach (GameObject template in Templates)
            {
                NetworkObject networkObject = template.GetComponent<NetworkObject>();
                Core.Log?.Msg("Police: template '" + template.name + "' registered as prefab " + networkObject.PrefabId +
                              " in collection " + networkObject.SpawnableCollectionId + ".");
            }
            Core.Log?.Msg("Police: copied '" + source.name + "'; it still reads as '" + source.FirstName +
                          "' with id '" + source.ID + "'.");
        }

        // The officer with the lowest object name, deterministic in the load order.
        private static NetworkObject FindSourceOfficer(out PoliceOfficer source)
        {
            source = null;
            NetworkObject network = null;
            foreach (PoliceOfficer officer in Object.FindObjectsOfType<PoliceOfficer>(true))
            {
                if (officer == null) { continue; }
                NetworkObject networkObject = officer.GetComponent<NetworkObject>();
                if (networkObject == null) { continue; }
                if (source == null || string.CompareOrdinal(officer.name, source.name) < 0)
                {
                    source = officer;
                    network = networkObject;
                }
            }
            return network;
        }

        private static GameObject BuildTemplate(PoliceOfficer source, Transform holder, NpcDef def)
        {
            GameObject copy = Object.Instantiate(source.gameObject, holder);
            copy.name = "PersonnelPolice_" + def.Id;
            // Inactive so that instances made from it at spawn also start inactive until
            // SpawnOfficer has placed them.
            copy.SetActive(false);

            PoliceOfficer officer = copy.GetComponent<PoliceOfficer>();

            // The copied officer's avatar objects are removed; the look is built
            // from the definition later (see Dress).
            copy.GetComponent<NetworkObject>()._SceneId_k__BackingField = 0uL; // SceneId is reserved, scene objects only.

            // Only counted for the log line.
            int removed = 0;
            foreach (AvatarObject child in copy.GetComponentsInChildren<AvatarObject>(true))
            {
                Object.Destroy(child.gameObject);
                removed++;
            }
            foreach (AvatarAttachment child in copy.GetComponentsInChildren<AvatarAttachment>(true))
            {
                Object.Destroy(child.gameObject);
                removed++;
            }
            foreach (SkinnedAvatarAttachment child in copy.GetComponentsInChildren<SkinnedAvatarAttachment>(true))
            {
                Object.Destroy(child.gameObject);
                removed++;
            }

            // The identity goes onto a copy of the officer's default NPC data, so
            // the source officer keeps its own.
            string id = def.SaveId ?? def.Id;
            BaseNPCDataObject data = Object.Instantiate(officer._defaultNPCData);
            BasicInfo info = data.GetOriginalData().BasicInfo;
            string first;
            string last;
            // A missing or blank DisplayName gives first name "Officer" and no last name.
            SplitName(def.DisplayName, out first, out last);
            info.ID = id;
            info.FirstName = first;
            // Single-word names give HasLastName false and an empty LastName.
            info.HasLastName = last.Length > 0;
            info.LastName = last;
            officer._defaultNPCData = data;

            // The GUID is derived from the id, so it stays the same across loads.
            officer.BakedGUID = GuidFor(id).ToString();

            // When two definitions share an id, the later one in sorted order wins here.
            DefsByNpcId[id] = def;

            Core.Log?.Msg("Police: template for '" + def.Id + "' as '" + first + " " + last + "', " +
                          removed + " avatar object(s) of the source removed.");
            return copy;
        }

        private static IEnumerator SpawnWhenReady(int generation)
        {
            // A client returns at once; the host's spawn reaches it over the network.
            if (!InstanceFinder.IsServer)
            {
                Core.Log?.Msg("Police: this peer is a client, the host spawns the officers.");
                yield break;
            }

            float waited = 0f;
            while (!WorldReady())
            {
                // Checked every frame, so a reload during the wait ends this loop before it
                // touches the world.
                if (generation != _generation)
                {
                    Core.Log?.Msg("Police: the scene changed before the world was ready, spawn cancelled.");
                    yield break;
                }
                if (waited > SpawnWaitSeconds)
                {
                    Core.Log?.Error("Police: the world was not ready after " + SpawnWaitSeconds + " s, no extra officers this load.");
                    yield break;
                }
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Only officers that spawned without an exception go on to the station step.
            List<PoliceOfficer> spawned = new List<PoliceOfficer>();
            foreach (GameObject template in Templates)
            {
                PoliceOfficer officer = SpawnOfficer(template);
                if (officer != null) { spawned.Add(officer); }
            }

            // After two frames the spawned officers are sent into the police station.
            yield return null;
            yield return null;
            foreach (PoliceOfficer officer in spawned)
            {
                // After a reload, nothing of the old world is touched; a destroyed officer is skipped.
                if (generation != _generation) { yield break; }
                if (officer == null) { continue; }
                // One per officer, so a throw leaves the remaining officers to be sent.
                try
                {
                    officer.Deactivate();
                    Core.Log?.Msg("Police: " + officer.ID + " went into the police station.");
                }
                catch (Exception e)
                {
                    Core.Log?.Error("Police: " + officer.ID + " could not enter the police station: " + e);
                }
            }
        }

        private static bool WorldReady()
        {
            LoadManager load = Singleton<LoadManager>.Instance;
            // Officers are spawned only once loading has finished completely.
            if (load == null || !load.IsGameLoaded || load.IsLoading) { return false; }
            if (Il2CppScheduleOne.PlayerScripts.Player.Local == null) { return false; }
            Map map = Singleton<Map>.Instance;
            // The station's spawn point is needed in SpawnOfficer.
            return map != null && map.PoliceStation != null;
        }

        private static PoliceOfficer SpawnOfficer(GameObject template)
        {
            try
            {
                Transform spawn = Singleton<Map>.Instance.PoliceStation.SpawnPoint;
                GameObject copy = Object.Instantiate(template, spawn.position, spawn.rotation);
                // Instantiate appends "(Clone)"; the template name is kept for the logs.
                copy.name = template.name;
                // Activated before Spawn, so the object is live when FishNet registers it.
                copy.SetActive(true);
                // With a null owner, no client owns the officer.
                InstanceFinder.ServerManager.Spawn(copy.GetComponent<NetworkObject>(), null, default(Scene));
                PoliceOfficer officer = copy.GetComponent<PoliceOfficer>();
                Core.Log?.Msg("Police: spawned " + officer.ID + " ('" + officer.FirstName + " " + officer.LastName +
                              "') with object id " + copy.GetComponent<NetworkObject>().ObjectId + ".");
                return officer;
            }
            catch (Exception e)
            {
                // A failing template only loses its own officer; the loop goes on with the rest.
                Core.Log?.Error("Police: spawning '" + template.name + "' failed: " + e);
                return null;
            }
        }

        // Once a second every officer of a definition is dressed once; a dressed
        // officer that lost its belt reference gets it back.
        private static IEnumerator DressLoop(int generation)
        {
            // One wait object reused for every pass.
            WaitForSeconds wait = new WaitForSeconds(1f);
            while (generation == _generation)
            {
                DressNew();
                yield return wait;
            }
        }

        private static void DressNew()
        {
            // The game's list of all officers. Only those whose id matches a template are handled.
            Il2CppSystem.Collections.Generic.List<PoliceOfficer> officers = PoliceOfficer.Officers;
            if (officers == null) { return; }
            for (int i = 0; i < officers.Count; i++)
            {
                PoliceOfficer officer = officers[i];
                // NPC data and an avatar are needed before ID can be matched and the look applied.
                if (officer == null || !officer.HasNPCData || officer.Avatar == null) { continue; }
                if (!DefsByNpcId.TryGetValue(officer.ID, out NpcDef def)) { continue; }
                // An officer without a GUID yet is not set up.
                if (officer.GUID.ToString() == EmptyGuid) { continue; }

                // Add succeeds only the first time. Dress therefore runs once per officer per
                // load, and an attempt that failed is not made again.
                if (Dressed.Add(officer.GetInstanceID()))
                {
                    Dress(officer, def);
                }
                else if (officer.PoliceBelt == null)
                {
                    // Only the field is refound, the look was applied already.
                    RefindBelt(officer);
                }
            }
        }

        private static void RefindBelt(PoliceOfficer officer)
        {
            // Inactive children count, so a hidden belt is still found.
            PoliceBelt belt = officer.Avatar.GetComponentInChildren<PoliceBelt>(true);
            // Written even when null, so the field never keeps a stale reference.
            officer._PoliceBelt_k__BackingField = belt;
            if (belt != null)
            {
                Core.Log?.Msg("Police: " + officer.ID + " lost its belt reference, set it again.");
                return;
            }
            if (BeltMissingLogged.Add(officer.GetInstanceID()))
            {
                Core.Log?.Error("Police: " + officer.ID + " lost its police belt, the game will throw when it chases someone.");
            }
        }

        private static void Dress(PoliceOfficer officer, NpcDef def)
        {
            try
            {
                AvatarSettings settings = API.BuildAvatarSettings(def);
                if (settings == null)
                {
                    Core.Log?.Error("Police: no appearance could be built for " + officer.ID + ", it keeps the copied officer's look.");
                    return;
                }

                // Before loading, so the belt is built together with the rest of the accessories.
                bool beltAdded = EnsureBelt(settings);

                AvatarLayerSlots.LoadAndClean(officer.Avatar, settings);
                API.ApplyDistortion(officer.Avatar, def);

                // The belt field is pointed at the loaded belt.
                PoliceBelt belt = officer.Avatar.GetComponentInChildren<PoliceBelt>(true);
                officer._PoliceBelt_k__BackingField = belt;
                if (belt == null)
                {
                    Core.Log?.Error("Police: " + officer.ID + " has no police belt after dressing, the game will throw when it chases someone.");
                    return;
                }

                Core.Log?.Msg("Police: dressed " + officer.ID + " with belt " + (beltAdded ? "added" : "from the card") +
                              ", belt active=" + belt.gameObject.activeInHierarchy + ".");
            }
            catch (Exception e)
            {
                Core.Log?.Error("Police: dressing " + officer.ID + " failed: " + e);
            }
        }

        // Adds the police belt when the accessories lack it; returns whether it was added.
        private static bool EnsureBelt(AvatarSettings settings)
        {
            // Changes the built settings in place.
            Il2CppSystem.Collections.Generic.List<AvatarSettings.AccessorySetting> accessories = settings.AccessorySettings;
            for (int i = 0; i < accessories.Count; i++)
            {
                // Any casing of the path counts as the belt being present, so it is never added
                // twice.
                if (string.Equals(accessories[i].path, BeltPath, StringComparison.OrdinalIgnoreCase)) { return false; }
            }
            AvatarSettings.AccessorySetting belt = new AvatarSettings.AccessorySetting();
            belt.path = BeltPath;
            // White leaves the belt untinted.
            belt.color = Color.white;
            accessories.Add(belt);
            return true;
        }

        // First word is the first name, the rest the last name.
        private static void SplitName(string displayName, out string first, out string last)
        {
            // Blank input becomes "Officer": first "Officer", last empty.
            string name = string.IsNullOrWhiteSpace(displayName) ? "Officer" : displayName.Trim();
            int split = name.IndexOf(' ');
            first = split < 0 ? name : name.Substring(0, split);
            // Splits at the first space only. "A  B C" gives first "A", last "B C", because the
            // remainder is trimmed.
            last = split < 0 ? string.Empty : name.Substring(split + 1).Trim();
        }

        private static Guid GuidFor(string npcId)
        {
            // MD5 yields 16 bytes, exactly one Guid. The same id gives the same GUID on every load
            // and peer, and the prefix keeps these apart from GUIDs derived from other strings.
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("personnel.police." + npcId)));
            }
        }
    }
}
