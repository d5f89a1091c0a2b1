using MelonLoader;
using Personnel.Model;
using Personnel.Util;
using S1API.Map;
using System;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;

namespace Personnel.Spawn
{
    // The NPC's home position: the single point its schedule revolves around.
    //
    // The rule:
    //   1. spawn.position in the file always wins (author choice).
    //   2. Otherwise the position the NPC will actually be AT during the day, read from
    //      its own schedule - the first walkTo / locationDialogue / locationAction /
    //      useSlotMachine / stayInBuilding / sit step, in schedule order.
    //   3. Otherwise a point the region's deliveries rely on anyway - the stand point of a
    //      delivery location in the NPC's region.
    internal static class HomePoint
    {
        // The position this NPC is home for: from spawn.position, else from its own
        // schedule. Null when neither names one.
        public static Vector3? FromDef(NpcDef? def, out string? source)
        {
            source = null;
            if (def == null) return null;
            // spawn.position takes precedence over the whole schedule, even when a schedule step
            // would name a point too.
            if (def.Spawn?.Position is { } spawnPos)
            {
                source = "spawn position";
                return spawnPos;
            }
            if (def.Schedule == null) return null;

            foreach (var step in def.Schedule)
            {
                // Null or typeless steps are skipped rather than ending the search. Types are
                // matched trimmed and case-insensitive, so ' WalkTo ' counts.
                if (step == null || string.IsNullOrEmpty(step.Type)) continue;
                var type = step.Type.Trim().ToLowerInvariant();
                // The time is only used in the source text, as four digits: 930 becomes "0930". A
                // negative time means the step has none.
                var when = step.Time >= 0 ? step.Time.ToString("D4") : "(no time)";

                // Names the point straight out: the NPC walks there or plays there.
                if (type is "walkto" or "locationdialogue" or "locationaction"
                        or "useslotmachine")
                {
                    // A step of these types with no position falls through to the next step
                    // instead of ending the search.
                    if (step.Position is { } at)
                    {
                        source = $"schedule step '{step.Type}' at {when}";
                        return at;
                    }
                }

                // Names a thing, and stands on its approach.
                else if (type == "stayinbuilding")
                {
                    var building = ScheduleRefGuard.FindBuilding(step.Building);
                    var door = DoorAccessPoint(building, step.DoorIndex);
                    if (door != null)
                    {
                        // A door is only found when the building was, so building is non-null
                        // here.
                        source = $"schedule step 'stayInBuilding' at {when} (door of '{building!.BuildingName}')";
                        return door.position;
                    }
                }

                else if (type == "sit")
                {
                    var seats = ScheduleRefGuard.FindSeatSet(step.SeatSetPath, step.SeatSet);
                    var seat = SeatAccessPoint(seats);
                    if (seat != null)
                    {
                        source = $"schedule step 'sit' at {when} (seat set '{seats!.gameObject.name}')";
                        return seat.position;
                    }
                }
            }

            return null; // the schedule names nowhere concrete
        }

        // A point in the NPC's region, for NPCs whose schedule names nowhere concrete -
        // the stand point of one of the region's delivery locations. Null when the region
        // has none either, so the NPC is simply left where it was placed.
        public static Vector3? Fallback(NpcDef def, out string? source)
        {
            source = null;
            if (!Map.InstanceExists) return null;
            // Downtown is used when spawn.region is blank or does not parse as a Region.
            var region = EMapRegion.Downtown;
            if (!string.IsNullOrWhiteSpace(def?.Spawn?.Region)
                && Parse.TryParseEnum<Region>(def.Spawn!.Region!, out var parsed))
                region = (EMapRegion)parsed;

            var locations = Map.Instance.GetRegionData(region)?.RegionDeliveryLocations;
            // Only the first delivery location that has a stand point is used. Locations without
            // one are skipped.
            if (locations == null) return null;
            for (var i = 0; i < locations.Length; i++)
            {
                var stand = locations[i]?.CustomerStandPoint;
                if (stand == null) continue;
                source = $"stand point of delivery location '{locations[i].gameObject.name}' in {region}";
                return stand.position;
            }
            return null;
        }

        // Snaps a point onto the NavMesh, because an agent stops dead when its ordered
        // position is not on it. 2 m is generous; a real spot is on the mesh anyway.
        public static Vector3 OnNavMesh(Vector3 point)
            => NavMesh.SamplePosition(point, out var hit, 2f, NavMesh.AllAreas) ? hit.position : point;

        // The access point of the building's door at doorIndex, else of its first door.
        private static Transform? DoorAccessPoint(NPCEnterableBuilding? building, int? doorIndex)
        {
            var doors = building?.Doors;
            if (doors == null || doors.Length == 0) return null;
            // A null doorIndex compares false, so a null, negative or too-large index picks door
            // 0. With 3 doors, index 5 gives door 0.
            var index = doorIndex >= 0 && doorIndex < doors.Length ? (int)doorIndex : 0;
            return doors[index]?.AccessPoint;
        }

        private static Transform? SeatAccessPoint(AvatarSeatSet? set)
        {
            var seats = set?.Seats;
            if (seats == null) return null;
            for (var i = 0; i < seats.Length; i++)
            {
                var point = seats[i]?.AccessPoint;
                if (point != null) return point;
            }
            return null;
        }
    }
}
