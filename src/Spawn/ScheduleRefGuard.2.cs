using System;
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Map;
using Personnel.Model;
using UnityEngine;

namespace Personnel.Spawn;

/// <summary>
/// Warns about schedule steps that point at a seat set or building the game scene does not have.
///
/// <para>Seat sets and enterable buildings have to exist in the scene already; a definition that names one the scene
/// does not have makes the NPC skip that step without saying why.</para>
///
/// <para>This check walks the definition against what is actually in the scene and logs the mismatches next to the
/// definition id. The scene is read at most once per frame.</para>
/// </summary>
internal static class ScheduleRefGuard
{
    /// <summary>
    /// No frame has this count, so the first call always reads the scene.
    /// </summary>
    private static int _cacheFrame = -1;
    private static List<string> _seatPaths;
    private static HashSet<string> _seatNames;
    private static HashSet<string> _buildings;

    public static void Apply(NpcDef def)
    {
        if (def?.Schedule == null || def.Schedule.Count == 0) return;

        Refresh();

        int checkedSteps = 0;
        int broken = 0;
        foreach (var step in def.Schedule)
        {
            if (step == null || string.IsNullOrEmpty(step.Type)) continue;
            // Types match after trimming and ignoring case: " Sit " and "SIT" are both checked as
            // sit, "StayInBuilding" as stayinbuilding. Any other type is neither checked nor
            // counted.
            var type = step.Type.Trim().ToLowerInvariant();

            if (type == "sit")
            {
                checkedSteps++;
                if (!SeatExists(step.SeatSetPath, step.SeatSet))
                {
                    broken++;
                    // When both are set, the path is named in the warning even though the name was
                    // tried as well.
                    var wanted = !string.IsNullOrWhiteSpace(step.SeatSetPath)
                        ? $"seatSetPath '{step.SeatSetPath}'"
                        : $"seatSet '{step.SeatSet}'";
                    Core.Log?.Warning($"'{def.Id}' ({def.DisplayName}) schedule action 'sit' at {At(step)}: {wanted} matches no seat set in the scene - the NPC skips this step.");
                }
            }
            else if (type == "stayinbuilding")
            {
                checkedSteps++;
                // A stay step with no building name is counted as checked but never reported.
                if (!string.IsNullOrWhiteSpace(step.Building) && !_buildings.Contains(step.Building.Trim()))
                {
                    broken++;
                    Core.Log?.Warning($"'{def.Id}' ({def.DisplayName}) schedule action 'stayInBuilding' at {At(step)}: building '{step.Building}' is not in the scene - the NPC skips this step.");
                }
            }
        }

        if (broken > 0)
        {
            Core.Log?.Warning($"'{def.Id}': {broken} of {checkedSteps} sit/stay step(s) point at a seat or building that does not exist.");
        }
        else
        {
            Core.Log?.Msg($"'{def.Id}': {checkedSteps} sit/stay step(s) checked, every seat and building found.");
        }
    }

    /// <summary>
    /// A negative time means none was given. D4 pads the rest, e.g. 930 becomes "0930".
    /// </summary>
    private static string At(NpcScheduleAction a) => a.Time < 0 ? "(no time)" : a.Time.ToString("D4");

    /// <summary>A seat set matches by its full hierarchy path or, for short definitions, by its bare GameObject name.</summary>
    private static bool SeatExists(string path, string name)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Backslashes become '/' to match the separator PathOf uses.
            var wanted = path.Trim().Replace('\\', '/');
            foreach (var p in _seatPaths)
            {
                // Suffix match on the full path: "Seats/Bench" matches "Town/Park/Seats/Bench".
                if (p.EndsWith(wanted, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        // The name is tried only when no path matches or no path is given.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return _seatNames.Contains(name.Trim());
        }
        return false;
    }

    private static void Refresh()
    {
        // Several definitions applied in the same frame share one scene scan. The next frame scans
        // again.
        if (_cacheFrame == Time.frameCount && _seatPaths != null) return;
        _cacheFrame = Time.frameCount;

        _seatPaths = [];
        _seatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _buildings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The true argument includes inactive objects, so seats and buildings that are switched
        // off still count.
        foreach (var seat in UnityEngine.Object.FindObjectsOfType<AvatarSeatSet>(true))
        {
            if (seat == null) continue;
            _seatPaths.Add(PathOf(seat.transform));
            _seatNames.Add(seat.gameObject.name);
        }

        foreach (var building in UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>(true))
        {
            if (building == null) continue;
            if (!string.IsNullOrEmpty(building.BuildingName)) _buildings.Add(building.BuildingName);
        }

        // An empty list usually means the scene is not fully loaded yet. Every step would then be
        // reported.
        if (_seatPaths.Count == 0 || _buildings.Count == 0)
        {
            Core.Log?.Warning($"[schedule check] the scene lists {_seatPaths.Count} seat set(s) and {_buildings.Count} building(s); seat and building warnings below may be wrong.");
        }
    }

    /// <summary>
    /// Root first, joined by '/', ending with the object's own name, e.g. "Map/Bar/Stools".
    /// </summary>
    private static string PathOf(Transform t)
    {
        var parts = new List<string>();
        for (var cur = t; cur != null; cur = cur.parent)
            parts.Add(cur.name);
        parts.Reverse();

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0) sb.Append('/');
            sb.Append(parts[i]);
        }
        return sb.ToString();
    }
}
