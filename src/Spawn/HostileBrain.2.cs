using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using Personnel.Model;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Personnel.Spawn;

/// <summary>
/// <c>"behavior": { "hostile": true, "weapon": "m1911" }</c>: the NPC picks a target on its own.
///
/// While no fight is on, step through the players and let a player who is alive, not arrested, conscious and inside
/// the NPC's vision cone become the target of its combat behaviour. Ending the fight is left to the combat behaviour.
///
/// <para>Server only: the host decides who gets attacked.</para>
/// </summary>
internal static class HostileBrain
{
    /// <summary>How often the players get checked.</summary>
    private const float CheckIntervalSeconds = 0.5f;

    /// <summary>Pause after an attack starts before the NPC may pick a target again.</summary>
    private const float ReengageDelaySeconds = 3f;

    /// <summary>
    /// One timer for the whole list: a single check every half second covers every hostile NPC,
    /// whatever their number.
    /// </summary>
    private static float _nextCheckAt;

    /// <summary>
    /// Weapons a definition can name, lower case, mapped to the Resources path of the prefab that holds the matching
    /// <see cref="AvatarWeapon"/>. <c>fists</c> maps to the empty string: no weapon is set.
    /// </summary>
    internal static readonly Dictionary<string, string> Weapons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fists"] = "",
        ["baton"] = "Avatar/Equippables/Baton",
        ["brokenbottle"] = "Avatar/Equippables/BrokenBottle",
        ["knife"] = "Avatar/Equippables/Knife",
        ["m1911"] = "Avatar/Equippables/M1911",
        ["m1911_gold"] = "Avatar/Equippables/M1911_Gold",
        ["pumpshotgun"] = "Avatar/Equippables/PumpShotgun",
        ["revolver"] = "Avatar/Equippables/Revolver",
        ["taser"] = "Avatar/Equippables/Taser",
    };

    /// <summary>
    /// An entry leaves this list only when its NPC is gone or when its check throws.
    /// </summary>
    private static readonly List<Entry> Hostiles = [];

    internal static void Apply(GameObject go, NpcDef def)
    {
        if (def?.Behavior == null) return;

        var npc = go != null ? go.GetComponent<NPC>() : null;
        if (npc == null)
        {
            // A weapon or a hostile flag without a game NPC is a definition mistake worth saying out loud.
            if (def.Behavior.Hostile || !string.IsNullOrWhiteSpace(def.Behavior.Weapon))
                Core.Log?.Error($"'{def.Id}': no game NPC on the object - weapon and hostile not applied.");
            return;
        }

        ApplyWeapon(npc, def);

        if (!def.Behavior.Hostile) return;

        // Dropping any entry for the same NPC means applying a definition again never watches one
        // NPC twice. Entries whose NPC is gone are pruned at the same time.
        Hostiles.RemoveAll(e => e.Npc == null || e.Npc.WasCollected || e.Npc == npc);
        Hostiles.Add(new Entry { Npc = npc, Id = def.Id });
        // A client still keeps the entry. Tick only acts on it while this instance is the server.
        Core.Log?.Msg($"'{def.Id}': hostile - attacks players it sees{(InstanceFinder.IsServer ? "" : " (decided by the host)")}.");
    }

    /// <summary>
    /// Sets the combat weapon of the NPC. A name from <see cref="Weapons"/> maps to its prefab; a value with a
    /// <c>/</c> in it is read as a Resources path, so the list above can be outgrown without a rebuild.
    /// </summary>
    private static void ApplyWeapon(NPC npc, NpcDef def)
    {
        var requested = def.Behavior.Weapon;
        if (string.IsNullOrWhiteSpace(requested)) return;

        if (!Weapons.TryGetValue(requested, out var path))
        {
            // A value that is neither a known name nor a path is taken for a typo, not a Resources
            // path.
            if (requested.IndexOf('/') < 0)
            {
                Core.Log?.Warning($"'{def.Id}': unknown behavior.weapon '{requested}' - fights with fists. Known: {string.Join(", ", Weapons.Keys)}.");
                return;
            }
            path = requested;
        }
        // Fists: SetDefaultWeapon is never called, so the NPC keeps whatever default weapon it
        // already had.
        if (path.Length == 0) return;

        AvatarWeapon weapon = null;
        try
        {
            var prefab = Resources.Load<GameObject>(path);
            if (prefab != null) weapon = prefab.GetComponent<AvatarWeapon>();
        }
        catch (Exception ex)
        {
            Core.Log?.Error($"'{def.Id}': loading weapon '{path}' failed ({ex.Message}) - fights with fists.");
            return;
        }

        // Either the path loads nothing, or the prefab carries no AvatarWeapon.
        if (weapon == null)
        {
            Core.Log?.Error($"'{def.Id}': '{path}' is not a vanilla weapon - fights with fists.");
            return;
        }

        try
        {
            npc.Behaviour.CombatBehaviour.SetDefaultWeapon(weapon);
        }
        catch (Exception ex)
        {
            Core.Log?.Error($"'{def.Id}': setting weapon '{path}' failed ({ex.Message}) - fights with fists.");
            return;
        }
        Core.Log?.Msg($"'{def.Id}': combat weapon {path}.");
    }

    internal static void Tick()
    {
        if (Hostiles.Count == 0) return;

        var now = Time.time;
        if (now < _nextCheckAt) return;
        // The throttle moves forward before the server test, so a client also returns early
        // between checks. A failing check is not retried sooner than the next interval.
        _nextCheckAt = now + CheckIntervalSeconds;

        // Only the host decides - see the class comment.
        if (!InstanceFinder.IsServer) return;

        // Going backwards keeps RemoveAt from skipping the entry after a removed one.
        for (var i = Hostiles.Count - 1; i >= 0; i--)
        {
            var e = Hostiles[i];
            if (e.Npc == null || e.Npc.WasCollected)
            {
                Core.Log?.Msg($"'{e.Id}': hostile NPC is gone - no longer watched.");
                Hostiles.RemoveAt(i);
                continue;
            }

            // A check that throws drops only its own entry, so it does not throw again every half
            // second.
            try
            {
                Check(e);
            }
            catch (Exception ex)
            {
                Core.Log?.Error($"'{e.Id}': hostile check failed ({ex.Message}) - no longer watched.");
                Hostiles.RemoveAt(i);
            }
        }
    }

    private static void Check(Entry e)
    {
        var npc = e.Npc;

        if (!npc.IsConscious) { Wait(e, "NPC is unconscious");        return; }
        if (npc.Health == null || npc.Health.IsDead)
                            { Wait(e, "NPC is dead");                 return; }

        var combat = npc.Behaviour != null ? npc.Behaviour.CombatBehaviour : null;
        if (combat == null)
                            { Wait(e, "NPC has no combat behaviour"); return; }

        // Mid-fight: the combat behaviour keeps its own target.
        if (combat.Enabled) { Wait(e, "fighting");                    return; }

        if (Time.time < e.NextEngageAt) { Wait(e, "waiting before the next fight"); return; }

        var cone = npc.Awareness != null ? npc.Awareness.VisionCone : null;
        if (cone == null)       { Wait(e, "NPC has no vision cone");  return; }

        var players = Player.PlayerList;
        var standing = 0;
        // The first visible player in PlayerList order is attacked, not the nearest one.
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player == null) continue;

            if (player.IsArrested || player.IsUnconscious) continue;
            if (player.Health == null || !player.Health.IsAlive) continue;
            // Counted before the sight test, so the final wait reason can tell "nobody in sight"
            // apart from "nobody left to attack".
            standing++;

            // The NPC's own vision cone decides whether the player is seen.
            if (!cone.IsPlayerVisible(player)) continue;

            combat.SetTargetAndEnable_Server(player.NetworkObject);
            e.Engagements++;
            e.NextEngageAt = Time.time + ReengageDelaySeconds;
            // Clearing this makes the next wait reason log again after a fight, even if it matches
            // the reason before the fight.
            e.LastWait = null;
            Core.Log?.Msg($"'{e.Id}': hostile - attacking {player.PlayerName} (#{e.Engagements}).");
            return;
        }
        Wait(e, standing == 0
            ? "every player is arrested, unconscious or dead"
            : "no player in sight");
    }

    private static void Wait(Entry e, string reason)
    {
        // Logs only when the reason changes, so a twice-per-second check does not repeat the same
        // line.
        if (e.LastWait == reason) return;
        e.LastWait = reason;
        Core.Log?.Msg($"'{e.Id}': hostile - not attacking: {reason}.");
    }

    internal static int Count => Hostiles.Count;

    private sealed class Entry
    {
        public NPC Npc;
        public string Id;
        public int Engagements;
        public float NextEngageAt;
        public string LastWait;
    }
}
