using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using Personnel.Model;
using UnityEngine;
using static Il2CppScheduleOne.NPCs.Relation.NPCRelationData;
using GameLoadManager = Il2CppScheduleOne.Persistence.LoadManager;

namespace Personnel.Spawn;

/// <summary>
/// Once a save has loaded, checks a customer that authored `connections` but is still
/// locked. If the game holds connections for it, it stays locked until a sample or a
/// recommendation. If it has none after the last attempt, it is unlocked - unless the
/// pack set `relationships.unlocked` to false, in which case it stays locked and a
/// warning says so.
/// </summary>
internal static class ConnectionUnlockGuard
{
    private const float SettleSeconds = 2f;
    private const int Attempts = 4;

    internal static void Watch(GameObject npc, NpcDef def)
    {
        if (npc == null || def == null) return;
        // Only customers have the locked state this guard handles.
        if (API.ResolveRole(def) != "customer") return;

        var ids = def.Relationships?.Connections;
        if (ids == null || ids.Count == 0) return;

        MelonLoader.MelonCoroutines.Start(CheckWhenSettled(npc, def, ids));
    }

    /// <summary>
    /// Several tries, not one, a few seconds apart once the save has loaded. Only the last
    /// try may unlock an NPC that has no connection in the game.
    /// </summary>
    private static IEnumerator CheckWhenSettled(GameObject go, NpcDef def, List<string> ids)
    {
        // Waits up to 180 s for the save to finish loading.
        var deadline = Time.realtimeSinceStartup + 180f;
        // Real time is used so the wait keeps counting while game time is paused or scaled during
        // loading.
        while (Time.realtimeSinceStartup < deadline &&
               (!GameLoadManager.InstanceExists || !GameLoadManager.Instance.IsGameLoaded))
            yield return new WaitForSeconds(0.5f);

        // Checked again because the loop can end through the deadline as well as through loading.
        if (!GameLoadManager.InstanceExists || !GameLoadManager.Instance.IsGameLoaded)
        {
            Core.Log?.Warning($"[unlock] '{def.Id}': the save did not finish loading within 180 s" +
                              " - its connections were not checked.");
            yield break;
        }

        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            yield return new WaitForSeconds(SettleSeconds);
            if (go == null)
            {
                Core.Log?.Msg($"[unlock] '{def.Id}': gone before its connections were checked - skipped.");
                yield break;
            }

            bool done;
            try
            {
                // Earlier tries may only confirm; connections can still arrive after load, so
                // unlocking waits for the last one.
                done = Check(go, def, ids, final: attempt == Attempts);
            }
            catch (Exception e)
            {
                Core.Log?.Error(
                    $"[unlock] '{def.Id}': checking its connections failed ({e.GetType().Name}: {e.Message}).");
                // An exception ends all further tries rather than retrying a failing check.
                yield break;
            }
            if (done) yield break;
        }
    }

    private static bool Check(GameObject go, NpcDef def, List<string> ids, bool final)
    {
        var npcName = string.IsNullOrWhiteSpace(def.DisplayName) ? def.Id : def.DisplayName;

        var npc = go.GetComponent<NPC>();
        if (npc == null)
        {
            Core.Log?.Warning($"[unlock] '{npcName}' ({def.Id}): no NPC component - skipped.");
            // Returning true stops the retries: nothing later would change these outcomes.
            return true;
        }

        var data = npc.RelationData;
        if (data == null)
        {
            Core.Log?.Warning($"[unlock] '{npcName}' ({def.Id}): no relation data - skipped.");
            return true;
        }

        if (data.Unlocked)
        {
            Core.Log?.Msg($"[unlock] '{npcName}' ({def.Id}): already unlocked.");
            return true;
        }

        // The connections the game holds for this NPC.
        var connected = 0;
        var loadedConnections = data.Connections;
        if (loadedConnections != null)
            for (var i = 0; i < loadedConnections.Count; i++)
                if (loadedConnections[i] != null) connected++;

        if (connected > 0)
        {
            Core.Log?.Msg(
                $"[unlock] '{npcName}' ({def.Id}): {connected} connection(s) in the game -" +
                " stays locked until a sample or a recommendation.");
            return true;
        }

        // Not final: false asks the caller for another try.
        if (!final) return false;

        var absentIds = new List<string>();
        var droppedIds = new List<string>();
        foreach (var raw in ids)
        {
            var id = raw?.Trim();
            if (string.IsNullOrEmpty(id)) continue;
            // Find returning null means no NPC has that id; otherwise the NPC exists but was not
            // linked.
            if (Find(id) == null) absentIds.Add(id);
            else droppedIds.Add(id);
        }

        // Ids with no NPC in the game, then ids whose NPC exists but was not connected.
        var missing = absentIds.Count > 0
            ? "no NPC with the id(s) " + string.Join(", ", absentIds) + " is in the game"
            : "";
        if (droppedIds.Count > 0)
            missing += (missing.Length > 0 ? "; " : "") + "the game dropped " + string.Join(", ", droppedIds) +
                       " (another region or the NPC itself)";

        // Only an explicit false keeps it locked; null or true leads to unlocking.
        if (def.Relationships?.Unlocked == false)
        {
            // The pack asked for the NPC to stay locked: left locked, and said out loud.
            Core.Log?.Warning(
                $"[unlock] '{npcName}' ({def.Id}, pack '{def.Source}') is locked by" +
                $" relationships.unlocked=false and has no connection in the game ({missing})" +
                " - it can never be unlocked by a sample or a recommendation. Left locked as the" +
                " pack asks.");
            return true;
        }

        // Unlocked as a recommendation, the same path a connection would open.
        data.Unlock(EUnlockType.Recommendation, false);
        Core.Log?.Warning(
            $"[unlock] '{npcName}' ({def.Id}, pack '{def.Source}') had no connection in the game" +
            $" ({missing}) - unlocked, since a locked customer is only opened through a connection.");
        return true;
    }

    // The game's own lookup by NPC id.
    private static NPC Find(string id)
    {
        try
        {
            // Any exception during lookup is reported and treated as not found.
            return NPCManager.GetNPC(id);
        }
        catch (Exception e)
        {
            Core.Log?.Warning($"[unlock] looking up '{id}' failed ({e.GetType().Name}: {e.Message}).");
            return null;
        }
    }
}
