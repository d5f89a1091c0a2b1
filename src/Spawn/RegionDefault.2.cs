using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Schedules;
using Personnel.Model;
using S1API.Map;
using UnityEngine;

namespace Personnel.Spawn;

/// <summary>
/// Finds a region for an NPC whose definition does not set one.
///
/// <para>The region comes from <see cref="Map.GetRegionFromPosition"/> at the point the NPC is meant to be:
/// <see cref="NpcDef.Spawn"/>'s position, else its first schedule step carrying one, else the building an active
/// <see cref="NPCEvent_StayInBuilding"/> points at.</para>
/// </summary>
internal static class RegionDefault
{
    /// <summary>Where the NPC is meant to stand, and what that point is called in the log.</summary>
    private static Vector3? HomePoint(GameObject npc, NpcDef def, out string source)
    {
        // An explicit spawn position always wins over the schedule and the building.
        if (def.Spawn?.Position is { } spawn)
        {
            source = "spawn position";
            return spawn;
        }

        if (def.Schedule != null)
        {
            foreach (var step in def.Schedule)
            {
                // Steps without a position are skipped. The first step in list order that has one
                // is used.
                if (step?.Position is not { } at) continue;
                source = $"schedule step '{step.Type}'";
                return at;
            }
        }

        // Otherwise the building the NPC stays in counts as its place.
        foreach (var b in npc.GetComponentsInChildren<NPCEvent_StayInBuilding>(true))
        {
            // The search includes inactive components, yet skips one whose own GameObject is
            // switched off. The test is activeSelf, so an inactive parent alone does not exclude
            // it.
            if (b == null || !b.gameObject.activeSelf || b.Building == null) continue;
            source = $"building '{b.Building.BuildingName}'";
            return b.Building.transform.position;
        }

        source = null;
        return null;
    }

    /// <summary>
    /// The region for the NPC, or <c>null</c> - no position to go on, or the map is not loaded yet. Then the region
    /// stays at the game's default.
    /// </summary>
    public static Region? Resolve(GameObject npc, NpcDef def)
    {
        var at = HomePoint(npc, def, out var source);
        if (at is not { } p)
        {
            Core.Log?.Msg($"'{def.Id}': no spawn.region and no position in spawn or schedule - the region stays at the game's default.");
            return null;
        }

        // The region lookup needs the loaded map.
        if (!Singleton<Map>.InstanceExists)
        {
            Core.Log?.Warning($"'{def.Id}': no spawn.region and the map is not loaded yet - the region stays at the game's default.");
            return null;
        }

        // Only the resolved region is returned. The point itself is used for nothing else.
        var r = Singleton<Map>.Instance.GetRegionFromPosition(p);
        Core.Log?.Msg($"'{def.Id}': no spawn.region - region {r} taken from the {source} at {p}.");
        return r;
    }
}
