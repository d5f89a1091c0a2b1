using System;
using System.Collections;
using System.Linq;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using Personnel.Model;
using Personnel.Registration;
using Personnel.Replacements;
using Personnel.Util;
using S1API.Map;
using UnityEngine;
using WelteNia.AvatarKit;
using Object = UnityEngine.Object;

namespace Personnel.Spawn;

/// <summary>
/// Brings every pack NPC that spawns on its own (spawn.auto, not a replacement, not police) into the world
/// once the save has loaded: a copy of a vanilla NPC whose role fits, with the definition's identity, region,
/// home point, look and relations, then handed to the Spawn/ helpers.
/// </summary>
internal static class NpcSpawner
{
    private static bool _pending;

    internal static void OnSceneInitialized(string sceneName)
    {
        if (sceneName != "Main" || _pending) return;
        _pending = true;
        MelonCoroutines.Start(SpawnWhenLoaded());
    }

    private static IEnumerator SpawnWhenLoaded()
    {
        float until = Time.realtimeSinceStartup + 180f;
        while (Time.realtimeSinceStartup < until && (!LoadManager.InstanceExists || !LoadManager.Instance.IsGameLoaded))
            yield return new WaitForSeconds(0.5f);
        _pending = false;
        if (!LoadManager.InstanceExists || !LoadManager.Instance.IsGameLoaded)
        {
            Core.Log?.Warning("[spawn] the save did not finish loading within 180 s - no pack NPC was spawned.");
            yield break;
        }
        SpawnAll();
    }

    internal static int SpawnAll()
    {
        var spawned = new System.Collections.Generic.List<NPC>();
        foreach (var def in NpcRegistry.AllDefs)
        {
            if (def.Spawn?.Auto != true || !string.IsNullOrWhiteSpace(def.Replaces) || def.Police != null) continue;
            try { if (Spawn(def) is { } npc) spawned.Add(npc); }
            catch (Exception e) { Core.Log?.Error($"[spawn] '{def.Id}' could not be spawned ({e.GetType().Name}: {e.Message})."); }
        }
        // Connections may name pack NPCs spawned after the one that names them: once all are in, the game
        // takes each NPC's data again so it can keep those connections.
        foreach (var npc in spawned)
            if (npc.NPCData?.Relation?.Connections.Count > 0) npc.InitializeNPC(npc.NPCData);
        Core.Log?.Msg($"[spawn] {spawned.Count} pack NPC(s) in the world.");
        return spawned.Count;
    }

    internal static NPC Spawn(NpcDef def)
    {
        var id = def.SaveId ?? def.Id;
        if (NPCManager.GetNPC(id) is { } existing) return existing;
        var role = API.ResolveRole(def);
        // The vanilla NPC to copy: not blocked, not police, not replaced, its role fits (the same role first, so a
        // civilian is no customer copy while a civilian exists); the lowest id for a stable choice.
        var vanilla = new System.Collections.Generic.List<NPC>();
        for (var i = 0; i < NPCManager.NPCRegistry.Count; i++) vanilla.Add(NPCManager.NPCRegistry[i]);
        var source = vanilla
            .Where(n => n != null && ReplacementRules.BlockReason(n) == null && ReplacementRules.RoleOf(n) != "police"
                        && ReplacementRules.RoleFits(role, ReplacementRules.RoleOf(n)) && !NpcRegistry.TryGet(n.ID, out _)
                        && !ReplacementRegistry.TryGet(n.ID, out _))
            .OrderBy(n => ReplacementRules.RoleOf(n) == role ? 0 : 1).ThenBy(n => n.ID, StringComparer.Ordinal).FirstOrDefault();
        if (source == null)
        {
            Core.Log?.Error($"[spawn] '{def.Id}': no vanilla {role} to copy - not spawned.");
            return null;
        }

        var go = Object.Instantiate(source.gameObject);
        go.name = "Personnel_" + id;
        var npc = go.GetComponent<NPC>();
        var name = string.IsNullOrWhiteSpace(def.DisplayName) ? def.Id : def.DisplayName.Trim();
        var space = name.IndexOf(' ');
        var data = new NPCData();
        data.BasicInfo.ID = id;
        data.BasicInfo.FirstName = space < 0 ? name : name.Substring(0, space);
        data.BasicInfo.LastName = space < 0 ? "" : name.Substring(space + 1).Trim();
        data.BasicInfo.HasLastName = data.BasicInfo.LastName.Length > 0;
        // The far view is the default impostor: the copy's own would show the vanilla NPC from afar.
        data.Appearance.Impostor = npc.Avatar?._impostor?._defaultImpostorTexture;

        // With no region named or derived, the copy's region stays; the fallback home is a stand point of that region.
        Region? region = Parse.TryParseEnum<Region>(def.Spawn.Region, out var named) ? named : RegionDefault.Resolve(go, def);
        data.Region = region.HasValue ? (EMapRegion)region.Value : source.Region;
        var home = HomePoint.FromDef(def, out var from)
                   ?? HomePoint.Fallback(new NpcDef { Id = def.Id, Spawn = new NpcSpawn { Region = data.Region.ToString() } }, out from);
        if (home.HasValue) go.transform.position = HomePoint.OnNavMesh(home.Value);
        if (def.Spawn.RotationY.HasValue) go.transform.rotation = Quaternion.Euler(0f, def.Spawn.RotationY.Value, 0f);

        var connections = def.Relationships?.Connections;
        data.Relation.Delta = def.Relationships?.Delta ?? 0f;
        data.Relation.Unlocked = def.Relationships?.Unlocked ?? !(connections?.Count > 0);
        foreach (var other in connections ?? new System.Collections.Generic.List<string>())
            if (!string.IsNullOrWhiteSpace(other)) data.Relation.Connections.Add(other.Trim());
        npc.InitializeNPC(data);

        var settings = API.BuildAvatarSettings(def);
        AvatarLayerSlots.LoadAndClean(npc.Avatar, settings);
        Object.Destroy(settings);
        API.ApplyDistortion(npc.Avatar, def);
        Core.Log?.Msg($"[spawn] '{def.Id}' ({name}, {role}, copy of '{source.ID}') as '{id}' in {npc.Region} at {go.transform.position}" +
                      (from != null ? $" ({from})." : " (no home point, stays where the copy stood)."));

        ScheduleRefGuard.Apply(def);
        if (def.Behavior != null) AggressionSetter.Apply(go, def);
        HostileBrain.Apply(go, def);
        if (def.Spawn.Physical == false) ContactOnlySchedule.Apply(go, id);
        WalkRequestGuard.Watch(go, id);
        AvatarCullRepair.Watch(go, id);
        ConnectionUnlockGuard.Watch(go, def);
        return npc;
    }
}
