using System;
using System.Collections.Generic;
using Personnel.Model;

namespace Personnel.Registration;

/// <summary>Every NPC definition the packs loaded, in load order, found by id or save id ignoring case.</summary>
public static class NpcRegistry
{
    private static readonly List<NpcDef> Defs = new();
    private static readonly Dictionary<string, NpcDef> ById = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<NpcDef> AllDefs => Defs;

    public static bool TryGet(string id, out NpcDef def)
    {
        def = null;
        return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out def);
    }

    internal static void Clear()
    {
        Defs.Clear();
        ById.Clear();
    }

    /// <summary>False when another definition already holds the id; the first one stays.</summary>
    internal static bool Register(NpcDef def)
    {
        if (ById.TryGetValue(def.Id, out var taken))
        {
            Core.Log?.Warning($"Pack '{def.Source}': NPC id '{def.Id}' is already used by pack '{taken.Source}' - skipped.");
            return false;
        }
        Defs.Add(def);
        ById[def.Id] = def;
        if (!string.IsNullOrEmpty(def.SaveId)) ById.TryAdd(def.SaveId, def);
        return true;
    }
}
