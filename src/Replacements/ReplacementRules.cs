using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Personnel.Model;

namespace Personnel.Replacements;

/// <summary>
/// Decides which vanilla NPCs a custom NPC may stand in for, and which role an NPC or a definition plays.
///
/// <para>
/// Story characters, shop keepers, one-off NPCs, cartel roles, employees and special customers are kept
/// vanilla; they are blocked below by id and, for live NPCs, by class.
/// </para>
/// </summary>
internal static class ReplacementRules
{
    // No replacement for these ids.
    private static readonly Dictionary<string, string> BlockedIds = new(StringComparer.OrdinalIgnoreCase)
    {
        // Story characters.
        ["uncle_nelson"]   = "a story NPC",
        ["thomas_benzies"] = "a story NPC",
        ["ray_hoffman"]    = "a story NPC",
        ["ming"]           = "a story NPC",
        ["igor_romanovich"]= "a story NPC",
        ["sam_thompson"]   = "a story NPC",
        ["billy_kramer"]   = "a story NPC",
        ["manny_oakfield"] = "a story NPC",

        // Shop keepers.
        ["stan_carney"]    = "a shop NPC",
        ["oscar_holland"]  = "a shop NPC",
        ["jeremy_wilkinson"]= "a shop NPC",
        ["marco_baron"]    = "a shop NPC",
        ["dan_samwell"]    = "a shop NPC",
        ["fiona_hancock"]  = "a shop NPC",
        ["herbert_bleuball"]="a shop NPC",
        ["mick_lubbin"]    = "a shop NPC",
        ["anna_chesterfield"]="a shop NPC",
        ["dean_webster"]   = "a shop NPC",

        // Cartel.
        ["carteldealer"]   = "part of the cartel",
        ["cartelgoon"]     = "part of the cartel",

        // One-off NPCs.
        ["sewerking"]      = "a story NPC",
        ["sewergoblin"]    = "a story NPC",
        ["weapon_thief"]   = "a story NPC",
        ["officername"]    = "not a unique NPC",
    };

    // No replacement for live NPCs of these classes either; the id alone does not identify every such role.
    private static readonly Dictionary<string, string> BlockedTypes = new(StringComparer.Ordinal)
    {
        // Story characters
        ["UncleNelson"] = "a story NPC",
        ["Thomas"]      = "a story NPC",
        ["Ray"]         = "a story NPC",
        ["Fixer"]       = "a story NPC",
        ["Ming"]        = "a story NPC",
        ["Igor"]        = "a story NPC",
        ["Sam"]         = "a story NPC",
        ["Billy"]       = "a story NPC",
        ["Donna"]       = "a story NPC",
        ["Meg"]         = "a story NPC",
        ["Jerry"]       = "a story NPC",
        ["Chloe"]       = "a story NPC",
        ["Doris"]       = "a story NPC",

        // Shop keepers
        ["Stan"]        = "a shop NPC",
        ["Oscar"]       = "a shop NPC",
        ["Jeremy"]      = "a shop NPC",
        ["Marco"]       = "a shop NPC",
        ["Steve"]       = "a shop NPC",
        ["Mick"]        = "a shop NPC",

        // Cartel
        ["CartelGoon"]       = "part of the cartel",
        ["CartelDealer"]     = "part of the cartel",

        // Employees
        ["Employee"]         = "an employee",
        ["Botanist"]         = "an employee",
        ["Chemist"]          = "an employee",
        ["Cleaner"]          = "an employee",
        ["Packager"]         = "an employee",

        // Special customers
        ["SpecialCustomer"]       = "a special customer",
        ["SpecialCustomerLeader"] = "a special customer",
    };

    /// <summary>Why <paramref name="vanillaId"/> may not be taken over, or null when it may.</summary>
    public static string BlockReason(string vanillaId)
    {
        // Null, empty or whitespace-only ids count as blocked, so a definition without a target is
        // never registered.
        if (string.IsNullOrWhiteSpace(vanillaId))
            return "no NPC";
        // Surrounding spaces are trimmed only for this lookup; the registry stores the untrimmed
        // value as its key.
        return BlockedIds.TryGetValue(vanillaId.Trim(), out string reason) ? reason : null;
    }

    /// <summary>
    /// The same question asked of a live NPC. Checks the id first, then walks the managed class chain
    /// and stops before the game's own <c>NPC</c> root.
    /// </summary>
    public static string BlockReason(NPC npc)
    {
        // A null NPC is blocked rather than allowed.
        if (npc == null)
            return "no NPC";

        // The id check comes first and names the reason.
        string byId = BlockReason(npc.ID);
        // The id reason wins even when the class would also match, which keeps messages specific
        // to the named character.
        if (byId != null)
            return byId;

        try
        {
            // Climbing base types catches subclasses of blocked classes such as Employee or
            // SpecialCustomer.
            for (Il2CppSystem.Type type = npc.GetIl2CppType(); type != null; type = type.BaseType)
            {
                // Matching is by the short class name only, so any class named NPC ends the walk
                // regardless of its namespace.
                if (type.Name == nameof(NPC))
                    break;
                // Class names are compared case-sensitively, unlike the id table.
                if (BlockedTypes.TryGetValue(type.Name, out string reason))
                    return reason;
            }
        }
        catch (Exception ex)
        {
            // Failing to read the class chain blocks the NPC, so an uncheckable NPC stays vanilla.
            Core.Log?.Warning($"[replace] class check of '{npc.ID}' failed ({ex.GetType().Name}: {ex.Message}) - treated as blocked.");
            return "not checkable";
        }

        // Reaching here means neither the id nor any class below NPC is blocked.
        return null;
    }

    /// <summary>
    /// Which role an NPC plays in the game, by its class and components.
    /// </summary>
    public static string RoleOf(NPC npc)
    {
        // A null NPC is treated as the plainest role rather than an error.
        if (npc == null)
            return "civilian";
        // Checked in a fixed order, so an NPC matching several casts reports the first one:
        // dealer, then supplier, then police.
        if (npc.TryCast<Dealer>() != null)   return "dealer";
        if (npc.TryCast<Supplier>() != null) return "supplier";
        if (npc.TryCast<PoliceOfficer>() != null) return "police";
        // Customer is a component, not a class, so it is looked up with GetComponent after the
        // class casts fail.
        if (npc.GetComponent<Il2CppScheduleOne.Economy.Customer>() != null) return "customer";
        // An NPC that is none of the above is a civilian.
        return "civilian";
    }

    /// <summary>
    /// Which role a custom definition plays, read from its pack. Falls back to the named conversation
    /// when the pack defines none of the role sections.
    /// </summary>
    public static string RoleOf(NpcDef def)
    {
        // A null definition gets the same fallback role as a null NPC.
        if (def == null)
            return "civilian";
        // The role sections take precedence over the conversation, in the same order as the live
        // NPC check.
        if (def.Dealer != null)        return "dealer";
        if (def.Supplier != null)      return "supplier";
        if (def.Police != null)        return "police";
        if (def.Customer != null)      return "customer";

        string conversation = def.Behavior?.Conversation;
        // Only "customer" and "dealer" conversation names set a role; any other name, or none,
        // gives civilian.
        if (string.Equals(conversation, "customer", StringComparison.OrdinalIgnoreCase)) return "customer";
        if (string.Equals(conversation, "dealer", StringComparison.OrdinalIgnoreCase))   return "dealer";
        return "civilian";
    }

    /// <summary>
    /// Whether a definition of role <paramref name="defRole"/> may answer for an NPC of role
    /// <paramref name="npcRole"/>. Equal roles always fit; a civilian definition may also stand in for a customer.
    /// </summary>
    public static bool RoleFits(string defRole, string npcRole)
    {
        // Roles are compared ordinally, so they must use the exact lowercase strings RoleOf
        // returns.
        if (defRole == npcRole)
            return true;
        // The fit goes one way only: a customer definition never stands in for a civilian NPC.
        return defRole == "civilian" && npcRole == "customer";
    }
}
