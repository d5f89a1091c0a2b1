using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using Personnel.Model;

namespace Personnel.Replacements;

/// <summary>
/// Which custom NPC stands in for which vanilla NPC. Built from the loaded packs that asked for it.
/// Keys are vanilla ids.
/// </summary>
internal static class ReplacementRegistry
{
    /// <summary>
    /// Matching ignores case, so "Ming" and "ming" claim the same target.
    /// </summary>
    private static readonly Dictionary<string, NpcDef> ByTarget = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Every replacement in force, by the vanilla id it takes over. The key is the vanilla id.</summary>
    public static IReadOnlyDictionary<string, NpcDef> All => ByTarget;

    /// <summary>Rebuilds the registry from the given definitions. Blocked and duplicate targets are dropped with an explanation.</summary>
    public static void Set(IEnumerable<NpcDef> defs)
    {
        // Each call replaces the whole registry; definitions from an earlier call never survive.
        ByTarget.Clear();
        foreach (NpcDef def in defs)
        {
            // A blocked target is rejected before the duplicate check, so it never occupies a slot
            // another pack could take.
            string block = ReplacementRules.BlockReason(def.Replaces);
            if (block != null)
            {
                Core.Log?.Warning($"Pack '{def.Source}': '{def.DisplayName}' wants to replace '{def.Replaces}', which is {block} - ignored, the vanilla NPC stays.");
                continue;
            }
            // The first definition in enumeration order wins a target; later ones are dropped, so
            // pack order decides conflicts.
            if (ByTarget.TryGetValue(def.Replaces, out NpcDef taken))
            {
                Core.Log?.Warning($"Pack '{def.Source}': '{def.DisplayName}' also replaces '{def.Replaces}'; '{taken.DisplayName}' from pack '{taken.Source}' already does - ignored.");
                continue;
            }
            ByTarget[def.Replaces] = def;
            Core.Log?.Msg($"Pack '{def.Source}': '{def.DisplayName}' replaces vanilla NPC '{def.Replaces}'.");
        }
    }

    public static bool TryGet(string vanillaId, out NpcDef def)
    {
        def = null;
        // A null or empty id returns false without a lookup, which would otherwise throw on a null
        // key.
        return !string.IsNullOrEmpty(vanillaId) && ByTarget.TryGetValue(vanillaId, out def);
    }
}
