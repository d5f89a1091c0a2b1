/*
 * Keeps an avatar's layer lists, as Il2Cpp lists of path-and-tint settings, within slot budgets.
 * OrderFaceLayers rebuilds a face list into a fixed mouth slot and a fixed facial-hair slot, then
 * the remaining layers. TrimFaceToBudget assumes that shape and limits the renderable layers after
 * the two fixed slots. TrimToBudget does the same over a whole list. A layer counts as renderable
 * only when AvatarLook can resolve its path, and a caller-supplied rank picks which layers go
 * first. Both trims change the list in place and return what they removed.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using LayerSetting = Il2CppScheduleOne.AvatarFramework.AvatarSettings.LayerSetting;

namespace WelteNia.AvatarKit;

public static class AvatarLayerSlots
{
    public const int BodySlots = 8;
    public const int VanillaClearedSlots = 6;
    public const int FaceSlots = 6;
    public const int FixedFaceEntries = 2;
    public const int FreeFaceEntries = 3;
    /// <summary>
    /// OrderFaceLayers writes this placeholder into an unfilled fixed slot and drops it from its
    /// input.
    /// </summary>
    public const string EmptyFacePath = "Avatar/Layers/None";

    private const string MouthPrefix = "Avatar/Layers/Face/Face_";
    private const string FacialHairPrefix = "Avatar/Layers/Face/FacialHair";

    public static bool IsMouthLayer(string? path)
    {
        // Case-insensitive prefix match; a null path is never a mouth.
        return path != null && path.StartsWith(MouthPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFacialHairLayer(string? path)
    {
        return path != null && path.StartsWith(FacialHairPrefix, StringComparison.OrdinalIgnoreCase);
    }

    // Orders the face list canonically: slot 0 = mouth (or empty), slot 1 = facial hair
    // (or empty), then all other layers in their original order. Empty slots are explicit
    // empty-path entries.
    public static void OrderFaceLayers(Il2CppSystem.Collections.Generic.List<LayerSetting>? list)
    {
        if (list == null)
        {
            return;
        }

        var mouths = new List<(string path, Color tint)>();
        var hair = new List<(string path, Color tint)>();
        var others = new List<(string path, Color tint)>();
        for (var i = 0; i < list.Count; i++)
        {
            var layer = list[i];
            var path = layer.layerPath;
            // Existing placeholders are dropped so reordering an already ordered list does not
            // stack extra empty entries.
            if (string.IsNullOrEmpty(path) || path == EmptyFacePath)
            {
                continue;
            }

            // Only the first mouth and the first facial hair claim the fixed slots; later ones
            // fall through to the others in their original order. Example: [FacialHair_A, Face_1,
            // Face_2, None] becomes [Face_1, FacialHair_A, Face_2].
            if (mouths.Count == 0 && IsMouthLayer(path))
            {
                mouths.Add((path, layer.layerTint));
            }
            else if (hair.Count == 0 && IsFacialHairLayer(path))
            {
                hair.Add((path, layer.layerTint));
            }
            else
            {
                others.Add((path, layer.layerTint));
            }
        }

        // The list is rebuilt from new settings made by Setting, keeping only path and tint.
        list.Clear();
        list.Add(mouths.Count > 0 ? Setting(mouths[0].path, mouths[0].tint) : Setting(EmptyFacePath, Color.white));
        list.Add(hair.Count > 0 ? Setting(hair[0].path, hair[0].tint) : Setting(EmptyFacePath, Color.white));
        for (var i = 0; i < others.Count; i++)
        {
            list.Add(Setting(others[i].path, others[i].tint));
        }
    }

    // Keeps at most three renderable layers after the two fixed face slots, dropping the
    // lowest-ranked first (ties keep the list's own order). Returns what was removed.
    public static List<LayerSetting> TrimFaceToBudget(
        Il2CppSystem.Collections.Generic.List<LayerSetting>? list,
        Func<string?, int> rank)
    {
        var removed = new List<LayerSetting>();
        // With five or fewer entries, at most three can follow the two fixed slots, so there is
        // nothing to trim.
        if (list == null || rank == null || list.Count <= FixedFaceEntries + FreeFaceEntries)
        {
            return removed;
        }

        var extras = CountRenderable(list, FixedFaceEntries);
        // min(6, 2 + 3) - 2 = 3 renderable extras allowed.
        var max = Math.Min(FaceSlots, FixedFaceEntries + FreeFaceEntries) - FixedFaceEntries;
        while (extras > max)
        {
            var worst = -1;
            var worstRank = int.MaxValue;
            // The scan starts after the fixed slots, so the mouth and facial-hair entries are
            // never removed.
            for (var i = FixedFaceEntries; i < list.Count; i++)
            {
                if (!Renders(list[i].layerPath))
                {
                    continue;
                }

                var r = rank(list[i].layerPath);
                // The strict comparison picks the earliest index among equal lowest ranks.
                if (r < worstRank)
                {
                    worstRank = r;
                    worst = i;
                }
            }

            // Stops the loop if no renderable entry is found, so it cannot spin.
            if (worst < 0)
            {
                break;
            }

            // The returned list holds removals in the order they happened, lowest rank first.
            removed.Add(list[worst]);
            list.RemoveAt(worst);
            extras--;
        }

        return removed;
    }

    private static LayerSetting Setting(string path, Color tint)
    {
        return new LayerSetting { layerPath = path, layerTint = tint };
    }

    /// <summary>
    /// All the work is delegated to AvatarLook.Apply.
    /// </summary>
    public static void LoadAndClean(Avatar avatar, AvatarSettings settings)
    {
        AvatarLook.Apply(avatar, settings);
    }

    public static int CountRenderable(
        Il2CppSystem.Collections.Generic.List<LayerSetting>? list,
        int startIndex = 0)
    {
        if (list == null)
        {
            return 0;
        }

        var n = 0;
        // A negative start index is treated as zero.
        for (var i = Math.Max(0, startIndex); i < list.Count; i++)
        {
            if (Renders(list[i].layerPath))
            {
                n++;
            }
        }

        return n;
    }

    public static List<LayerSetting> TrimToBudget(
        Il2CppSystem.Collections.Generic.List<LayerSetting>? list,
        Func<string?, int> rank,
        int max = BodySlots)
    {
        var removed = new List<LayerSetting>();
        // Entries that do not resolve are neither counted nor removed, so the list can stay longer
        // than max after trimming.
        if (list == null || rank == null || list.Count <= max)
        {
            return removed;
        }

        var renderable = CountRenderable(list);
        // Example: with max 8 and 10 renderable entries, two passes each remove the lowest-ranked
        // remaining entry.
        while (renderable > max)
        {
            var worst = -1;
            var worstRank = int.MaxValue;
            for (var i = 0; i < list.Count; i++)
            {
                if (!Renders(list[i].layerPath))
                {
                    continue;
                }

                var r = rank(list[i].layerPath);
                if (r < worstRank)
                {
                    worstRank = r;
                    worst = i;
                }
            }

            if (worst < 0)
            {
                break;
            }

            removed.Add(list[worst]);
            list.RemoveAt(worst);
            renderable--;
        }

        return removed;
    }

    public static bool AddOnce(
        Il2CppSystem.Collections.Generic.List<LayerSetting>? list,
        string? path,
        Color tint)
    {
        if (list == null || string.IsNullOrEmpty(path))
        {
            return false;
        }

        for (var i = 0; i < list.Count; i++)
        {
            // Exact, case-sensitive path comparison; a duplicate returns false and leaves the
            // existing entry's tint unchanged.
            if (list[i].layerPath == path)
            {
                return false;
            }
        }

        list.Add(new LayerSetting { layerPath = path, layerTint = tint });
        return true;
    }

    // A path that does not resolve contributes nothing.
    private static bool Renders(string? layerPath)
    {
        return AvatarLook.CanResolve(layerPath);
    }
}
