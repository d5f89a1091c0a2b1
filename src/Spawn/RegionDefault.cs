using Personnel.Model;
using S1API.Map;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Schedules;

namespace Personnel.Spawn
{
    // Resolves an NPC's Map region when spawn.region is not given in the file: the region
    // is derived from the place the NPC is a part of, so no author ever has to think up a
    // radius or an offset just to get the answer they already know. The reference point is
    // the first of:
    //
    //   1. spawn.position, when the file gives one.
    //   2. A point the NPC's own schedule names - a walkTo, a locationDialogue, a
    //      locationAction, a useSlotMachine, a stayInBuilding or a sit step in schedule
    //      order - so an NPC scheduled into a building gets that building's region.
    //   3. The NPC's NPCEnterableBuilding component, through its active NPCEvent_StayInBuilding.
    internal static class RegionDefault
    {
        public static Region? Resolve(GameObject npc, NpcDef def)
        {
            // The point is looked for before the map is checked. An NPC with no point at all
            // therefore gets that message even while the map is not loaded.
            var point = HomePoint(npc, def, out var source);
            if (point == null)
            {
                Core.Log?.Msg($"'{def.Id}': no spawn.region and no position in spawn or schedule - the region stays at the game's default.");
                return null;
            }
            if (!Map.InstanceExists)
            {
                Core.Log?.Warning($"'{def.Id}': no spawn.region and the map is not loaded yet - the region stays at the game's default.");
                return null;
            }
            var region = (Region)Map.Instance.GetRegionFromPosition(point.Value);
            Core.Log?.Msg($"'{def.Id}': no spawn.region - region {region} taken from the {source} at {point.Value}.");
            return region;
        }

        private static Vector3? HomePoint(GameObject npc, NpcDef def, out string? source)
        {
            if (Personnel.Spawn.HomePoint.FromDef(def, out source) is { } point) return point;

            // Inactive children are searched, but only events whose own object is active count.
            // The building's own position is used, not a door.
            foreach (var ev in npc.GetComponentsInChildren<NPCEvent_StayInBuilding>(true))
            {
                if (ev == null || !ev.gameObject.activeSelf || ev.Building == null) continue;
                source = $"building '{ev.Building.BuildingName}'";
                return ev.Building.transform.position;
            }

            // source is null whenever no point is returned.
            source = null;
            return null;
        }
    }
}
