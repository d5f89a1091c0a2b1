using Personnel.Model;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Map;

namespace Personnel.Spawn
{
    // Sit and stayInBuilding steps reference scene objects by name. When that object is
    // missing - a renamed seat set, a building the scene does not have - the NPC simply
    // skips that step of its day. Each such step is reported with the NPC and what was
    // asked for. Load never fails because of it - the step is skipped and the next one runs.
    internal static class ScheduleRefGuard
    {
        private static List<string> _seatPaths = null!;
        private static HashSet<string> _seatNames = null!;
        private static HashSet<string> _buildings = null!;
        // Parallel to _seatPaths: the seat set at each path, so a point can be taken
        // without a second scan of the scene.
        private static List<AvatarSeatSet> _seatSets = null!;
        private static Dictionary<string, AvatarSeatSet> _seatsByName = null!;
        private static Dictionary<string, NPCEnterableBuilding> _buildingObjects = null!;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first call always scans.
        /// </summary>
        private static int _cacheFrame = -1;

        public static void Apply(NpcDef def)
        {
            if (def?.Schedule == null || def.Schedule.Count == 0) return;
            // One scan serves every step of this definition, and any other definition applied in
            // the same frame.
            Refresh();

            int checkedRefs = 0, missing = 0;
            foreach (var action in def.Schedule)
            {
                if (action == null || string.IsNullOrEmpty(action.Type)) continue;
                var type = action.Type.Trim().ToLowerInvariant();

                if (type == "sit")
                {
                    checkedRefs++;
                    // A sit step with neither seatSetPath nor seatSet finds nothing and is counted
                    // as missing.
                    if (!SeatExists(action.SeatSetPath, action.SeatSet))
                    {
                        missing++;
                        var wanted = !string.IsNullOrWhiteSpace(action.SeatSetPath)
                            ? $"seatSetPath '{action.SeatSetPath}'" : $"seatSet '{action.SeatSet}'";
                        Core.Log?.Warning($"'{def.Id}' ({def.DisplayName}) schedule action 'sit' at {At(action)}: {wanted} matches no seat set in the scene - the NPC skips this step.");
                    }
                }
                else if (type == "stayinbuilding")
                {
                    checkedRefs++;
                    // A blank building name is counted as checked but never as missing.
                    if (!string.IsNullOrWhiteSpace(action.Building) && !_buildings.Contains(action.Building.Trim()))
                    {
                        missing++;
                        Core.Log?.Warning($"'{def.Id}' ({def.DisplayName}) schedule action 'stayInBuilding' at {At(action)}: building '{action.Building}' is not in the scene - the NPC skips this step.");
                    }
                }
            }
            if (missing > 0)
                Core.Log?.Warning($"'{def.Id}': {missing} of {checkedRefs} sit/stay step(s) point at a seat or building that does not exist.");
            else
                Core.Log?.Msg($"'{def.Id}': {checkedRefs} sit/stay step(s) checked, every seat and building found.");
        }

        /// <summary>
        /// Same four-digit form as HomePoint: 930 prints as "0930".
        /// </summary>
        private static string At(NpcScheduleAction a) => a.Time < 0 ? "(no time)" : a.Time.ToString("D4");

        private static bool SeatExists(string? path, string? name)
            => FindSeatSetCached(path, name) != null;

        // The seat set a sit step will use, for taking an access point off it.
        internal static AvatarSeatSet? FindSeatSet(string? path, string? name)
        {
            Refresh();
            return FindSeatSetCached(path, name);
        }

        // The building a stayInBuilding step names, by its building property. Null when
        // the name is blank or nothing in the scene carries it - the caller decides
        // whether that is a problem.
        internal static NPCEnterableBuilding? FindBuilding(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Refresh();
            return _buildingObjects.TryGetValue(name.Trim(), out var b) ? b : null;
        }

        private static AvatarSeatSet? FindSeatSetCached(string? path, string? name)
        {
            // The scene path is the exact reference, so it is tried first: it matches a
            // seat set whose full path ends with it. Otherwise the seat set's name is used.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Backslashes become '/' to match the form PathOf builds.
                var want = path.Trim().Replace('\\', '/');
                // The first path in scan order that ends with the wanted text wins. The match is
                // on characters, not whole segments, so "Bar/Seats" also matches
                // "Map/OldBar/Seats".
                for (var i = 0; i < _seatPaths.Count; i++)
                    if (_seatPaths[i].EndsWith(want, StringComparison.OrdinalIgnoreCase))
                        return _seatSets[i];
            }
            // A path that matches nothing falls back to the name, when one is given.
            if (string.IsNullOrWhiteSpace(name)) return null;
            return _seatsByName.TryGetValue(name.Trim(), out var s) ? s : null;
        }

        private static void Refresh()
        {
            // The scan is cached for the current frame only; a later frame rescans, so
            // the lists never keep what no longer exists.
            if (_cacheFrame == Time.frameCount && _seatPaths != null) return;
            _cacheFrame = Time.frameCount;
            _seatPaths = new List<string>();
            _seatSets = new List<AvatarSeatSet>();
            _seatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _seatsByName = new Dictionary<string, AvatarSeatSet>(StringComparer.OrdinalIgnoreCase);
            _buildings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _buildingObjects = new Dictionary<string, NPCEnterableBuilding>(StringComparer.OrdinalIgnoreCase);

            foreach (var set in UnityEngine.Object.FindObjectsOfType<AvatarSeatSet>(true))
            {
                if (set == null) continue;
                // _seatPaths and _seatSets are filled together, so index i names the same seat set
                // in both.
                _seatPaths.Add(PathOf(set.transform));
                _seatSets.Add(set);
                _seatNames.Add(set.gameObject.name);
                // Names need not be unique in a scene. The first seat set found with a name is the
                // one returned for it.
                if (!_seatsByName.ContainsKey(set.gameObject.name)) _seatsByName[set.gameObject.name] = set;
            }
            foreach (var b in UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>(true))
                if (b != null && !string.IsNullOrEmpty(b.BuildingName))
                {
                    _buildings.Add(b.BuildingName);
                    // As with seat sets, the first building found with a name is the one returned
                    // for it.
                    if (!_buildingObjects.ContainsKey(b.BuildingName)) _buildingObjects[b.BuildingName] = b;
                }

            if (_seatPaths.Count == 0 || _buildings.Count == 0)
                Core.Log?.Warning($"[schedule check] the scene lists {_seatPaths.Count} seat set(s) and {_buildings.Count} building(s); seat and building warnings below may be wrong.");
        }

        private static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Collects names up to the root, then reverses them. A set named Seats under Map/Bar
            // gives "Map/Bar/Seats".
            while (t != null) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            var sb = new StringBuilder();
            for (int i = 0; i < parts.Count; i++) { if (i > 0) sb.Append('/'); sb.Append(parts[i]); }
            return sb.ToString();
        }
    }
}
