using MelonLoader;
using Personnel.Model;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Personnel.Spawn
{
    // Attack behaviour. Every hostile NPC is watched by the host: when a player who is
    // not arrested, unconscious or dead is in the NPC's vision cone, its combat behaviour
    // is aimed at that player and enabled. Only the host decides, because behaviour
    // states synchronise - the host's decision is the one state on every client.
    internal static class HostileBrain
    {
        // Weapon names, as resource paths under Resources. An empty path means fists.
        // A value containing '/' is taken as a Resources path verbatim, so a mod weapon
        // needs no table entry; anything else logs a warning and leaves the NPC unarmed.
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
        /// 0.5 s between checks gives the twice-a-second rate. 3 s is how long an NPC must wait
        /// after starting a fight before it may start another.
        /// </summary>
        private const float CheckIntervalSeconds = 0.5f;
        private const float ReengageDelaySeconds = 3f;
        private static readonly List<Entry> Hostiles = new();
        private static float _nextCheckAt;

        internal static void Apply(GameObject? go, NpcDef def)
        {
            if (def?.Behavior is not { } behavior) return;

            var npc = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
            if (npc == null)
            {
                // This is only reported when a weapon or hostility was asked for. A behavior block
                // with neither, on an object with no NPC, passes silently.
                if (behavior.Hostile || !string.IsNullOrWhiteSpace(behavior.Weapon))
                    Core.Log?.Error($"'{def.Id}': no game NPC on the object - weapon and hostile not applied.");
                return;
            }

            ApplyWeapon(npc, def);
            if (!behavior.Hostile) return;

            // Drops entries whose NPC is gone, and any earlier entry for this same NPC.
            Hostiles.RemoveAll(e => e.Npc == null || e.Npc.WasCollected || e.Npc == npc);
            // Apply may run again for the same NPC. The list then holds a single entry, carrying
            // the latest Id.
            Hostiles.Add(new Entry { Npc = npc, Id = def.Id });
            Core.Log?.Msg($"'{def.Id}': hostile - attacks players it sees{(InstanceFinder.IsServer ? "" : " (decided by the host)")}.");
        }

        // Loads the weapon the behavior names and makes it the combat default; an empty
        // path means fists, which is the unarmed default and needs no call.
        private static void ApplyWeapon(Il2CppScheduleOne.NPCs.NPC npc, NpcDef def)
        {
            var weapon = def.Behavior!.Weapon;
            if (string.IsNullOrWhiteSpace(weapon)) return;

            if (!Weapons.TryGetValue(weapon, out var path))
            {
                // A name with no '/' that is not in the table cannot be a path, so it is warned
                // about instead of loaded.
                if (weapon.IndexOf('/') < 0)
                {
                    Core.Log?.Warning($"'{def.Id}': unknown behavior.weapon '{weapon}' - fights with fists. " +
                                      $"Known: {string.Join(", ", Weapons.Keys)}.");
                    return;
                }
                path = weapon; // taken as a Resources path verbatim
            }
            // This is reached by "fists" from the table. A verbatim path is never empty here,
            // because blank weapons returned earlier.
            if (path.Length == 0) return; // explicit fists

            AvatarWeapon? weaponAsset = null;
            try
            {
                var go = UnityEngine.Resources.Load<GameObject>(path);
                if (go != null) weaponAsset = go.GetComponent<AvatarWeapon>();
            }
            catch (Exception ex)
            {
                Core.Log?.Error($"'{def.Id}': loading weapon '{path}' failed ({ex.Message}) - fights with fists.");
                return;
            }
            // A prefab that loads but carries no AvatarWeapon is refused, the same as one that
            // does not load.
            if (weaponAsset == null)
            {
                Core.Log?.Error($"'{def.Id}': '{path}' is not a vanilla weapon - fights with fists.");
                return;
            }

            try { npc.Behaviour.CombatBehaviour.SetDefaultWeapon(weaponAsset); }
            catch (Exception ex)
            {
                Core.Log?.Error($"'{def.Id}': setting weapon '{path}' failed ({ex.Message}) - fights with fists.");
                return;
            }
            Core.Log?.Msg($"'{def.Id}': combat weapon {path}.");
        }

        // Twice a second the host checks every hostile NPC and aims its combat behaviour
        // at a player in its vision cone. Host only: clients receive the state the host
        // decided. An NPC that is gone, or whose check throws, is no longer watched.
        internal static void Tick()
        {
            if (Hostiles.Count == 0) return;
            var now = Time.time;
            if (now < _nextCheckAt) return;
            // The next check time also advances on clients, so they reach the server test at most
            // twice a second instead of every frame.
            _nextCheckAt = now + CheckIntervalSeconds;

            if (!InstanceFinder.IsServer) return; // the host's single instance decides for everyone

            // Walking backwards keeps RemoveAt from shifting an entry that has not been visited
            // yet.
            for (var i = Hostiles.Count - 1; i >= 0; i--)
            {
                var e = Hostiles[i];
                if (e.Npc == null || e.Npc.WasCollected)
                {
                    Core.Log?.Msg($"'{e.Id}': hostile NPC is gone - no longer watched.");
                    Hostiles.RemoveAt(i);
                    continue;
                }
                try { Check(e); }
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
            if (!npc.IsConscious) { Wait(e, "NPC is unconscious"); return; }
            if (npc.Health == null || npc.Health.IsDead) { Wait(e, "NPC is dead"); return; }

            var brain = npc.Behaviour != null ? npc.Behaviour.CombatBehaviour : null;
            if (brain == null) { Wait(e, "NPC has no combat behaviour"); return; }
            if (brain.Enabled) { Wait(e, "fighting"); return; } // keep chasing - do not interrupt

            // An enabled brain has already returned above, so this delay only matters when a fight
            // ended within 3 s of starting. For example, engaged at t=100 means no new fight
            // before t=103.
            if (Time.time < e.NextEngageAt) { Wait(e, "waiting before the next fight"); return; }

            var vision = npc.Awareness != null ? npc.Awareness.VisionCone : null;
            if (vision == null) { Wait(e, "NPC has no vision cone"); return; }

            var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
            var alive = 0;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // alive counts only players who could be attacked. This lets the wait reason tell
                // "nobody attackable" apart from "nobody seen".
                if (player == null || player.IsArrested || player.IsUnconscious ||
                    player.Health == null || !player.Health.IsAlive) continue;
                alive++;
                if (!vision.IsPlayerVisible(player)) continue;

                // The first visible player in PlayerList order is taken. Later players are not
                // compared.
                brain.SetTargetAndEnable_Server(player.NetworkObject);
                e.Engagements++;
                e.NextEngageAt = Time.time + ReengageDelaySeconds;
                // Cleared so that the first wait after this fight is logged, even if its reason
                // matches the one before.
                e.LastWait = null;
                Core.Log?.Msg($"'{e.Id}': hostile - attacking {player.PlayerName} (#{e.Engagements}).");
                return;
            }
            Wait(e, alive == 0 ? "every player is arrested, unconscious or dead" : "no player in sight");
        }

        private static void Wait(Entry e, string reason)
        {
            // Each reason is logged only when it changes, so an NPC idling for minutes logs one
            // line, not one every half second.
            if (e.LastWait == reason) return;
            e.LastWait = reason;
            Core.Log?.Msg($"'{e.Id}': hostile - not attacking: {reason}.");
        }

        internal static int Count => Hostiles.Count;

        private sealed class Entry
        {
            public Il2CppScheduleOne.NPCs.NPC Npc = null!;
            public string Id = null!;
            public int Engagements;
            public float NextEngageAt;
            public string? LastWait;
        }
    }
}
