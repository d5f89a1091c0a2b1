using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Movement;
using UnityEngine;
using UnityEngine.AI;

namespace Personnel.Spawn;

/// <summary>
/// Keeps a custom NPC's walk-completion callback alive while its walk is still being calculated.
///
/// <para>
/// A repeat walk request can arrive for the very same spot while the previous path is still being calculated.
/// When it interrupts the existing callback, the game resets the pending walk, and the callback parked in
/// NPCMovement's <c>_moveResultCallback</c> is replaced. Whatever waits for that walk to complete would then
/// never hear about it.
/// </para>
///
/// <para>
/// While the agent still waits for the path, such a request is skipped and only the callback is handed over.
/// Once the path is in (pathPending is false), the request runs unchanged.
/// </para>
///
/// <para>
/// Any other walk is untouched, and only NPCs registered through <see cref="Watch"/> get this.
/// </para>
/// </summary>
internal static class WalkRequestGuard
{
    // Squared distance under which two destinations count as the same spot.
    private const float SameDestinationSqr = 0.01f;

    // How often the guard reports how many requests it has kept. One summary line every five minutes at most.
    private const float SummaryIntervalSeconds = 300f;

    /// <summary>
    /// Requests kept since the last summary line, summed over all watched NPCs; reset whenever a
    /// summary is written.
    /// </summary>
    private static int _keptSinceSummary;

    /// <summary>
    /// Keyed by the NPCMovement instance id, not the NPC's, because the prefix only sees the
    /// movement component.
    /// </summary>
    private static readonly Dictionary<int, string> Watched = new();
    /// <summary>
    /// Distinct NPC ids with a kept request in the current interval; its Count is the NPC figure in
    /// the summary.
    /// </summary>
    private static readonly Dictionary<string, int> KeptPerNpc = new();
    /// <summary>
    /// Negative means no request has been kept yet, so no interval has started.
    /// </summary>
    private static float _nextSummaryAt = -1f;

    /// <summary>
    /// Registers the movement of the NPC behind <paramref name="npcObject"/> with the path request guard.
    /// </summary>
    internal static void Watch(GameObject npcObject, string id)
    {
        if (npcObject == null)
        {
            Core.Log?.Warning($"'{id}': no NPC object - path request guard skipped.");
            return;
        }

        // The NPC component may sit on a child object rather than the one passed in, so inactive
        // children are searched too.
        NPC npc = npcObject.GetComponent<NPC>();
        if (npc == null)
            npc = npcObject.GetComponentInChildren<NPC>(true);
        if (npc == null || npc.Movement == null)
        {
            Core.Log?.Warning($"'{id}': no NPCMovement found - path request guard skipped.");
            return;
        }

        // Watching the same movement again overwrites its id and never adds a second entry.
        Watched[npc.Movement.GetInstanceID()] = id;
    }

    /// <summary>
    /// Runs before NPCMovement.SetDestination. Either lets the original through
    /// untouched (returns true) or keeps the walk that is already pending alive (returns false).
    /// </summary>
    [HarmonyPatch(typeof(NPCMovement), nameof(NPCMovement.SetDestination),
        [typeof(Vector3), typeof(Il2CppSystem.Action<NPCMovement.WalkResult>), typeof(bool), typeof(float), typeof(float)])]
    private static class SetDestinationPatch
    {
        private static bool Prefix(NPCMovement __instance, Vector3 pos,
            Il2CppSystem.Action<NPCMovement.WalkResult> callback, bool interruptExistingCallback)
        {
            try
            {
                // Only requests that interrupt the existing callback are of interest.
                if (!interruptExistingCallback || __instance == null || !__instance._hasDestination)
                    return true;

                // Unwatched NPCs, including every vanilla one, always reach the original
                // unchanged.
                if (!Watched.TryGetValue(__instance.GetInstanceID(), out string id))
                    return true;

                NavMeshAgent agent = __instance._agent;
                if (agent == null)
                    return true;

                // A different destination is a walk of its own; it is let through untouched.
                if ((__instance.CurrentDestination - pos).sqrMagnitude > SameDestinationSqr)
                    return true;

                // The path is already calculated: the request runs as usual.
                if (!agent.pathPending)
                    return true;

                // The agent will only reissue the path it is calculating anyway - leave the pending reset alone.
                __instance._moveResultCallback = callback;
                // Counting runs only after the callback is handed over, so a logging problem
                // cannot lose it.
                Count(id, pos, agent);
                // Skipping the original leaves the current path calculation and its pending reset
                // as they were.
                return false;
            }
            catch (System.Exception ex)
            {
                // Any failure falls back to the game's own behaviour rather than blocking the
                // walk.
                Core.Log?.Error($"Path request guard failed, the request runs unchanged ({ex.Message}).");
                return true;
            }
        }
    }

    /// <summary>
    /// Counts the repeat requests the guard kept alive and reports them as one summary line,
    /// at most every <see cref="SummaryIntervalSeconds"/> seconds and never once per request.
    /// </summary>
    private static void Count(string id, Vector3 pos, NavMeshAgent agent)
    {
        // A missing id yields zero, so the first kept request for an NPC stores 1.
        KeptPerNpc.TryGetValue(id, out int own);
        KeptPerNpc[id] = own + 1;
        _keptSinceSummary++;

        float now = Time.realtimeSinceStartup;
        if (_nextSummaryAt < 0f)
        {
            // The first kept request opens the interval and is not reported on its own; with a
            // first keep at 10 s, the earliest summary is at 310 s.
            _nextSummaryAt = now + SummaryIntervalSeconds; // the first interval counts from the first occurrence
            return;
        }
        // Summaries are only checked when a request is kept, so a quiet stretch produces no line
        // until the next keep after the deadline.
        if (now < _nextSummaryAt)
            return;

        // 300 seconds divided by 60 prints as "5" minutes.
        Core.Log?.Msg($"Path requests: kept {_keptSinceSummary} repeat request(s) from {KeptPerNpc.Count} NPC(s) " +
            $"waiting for their path in the last {SummaryIntervalSeconds / 60f:F0} min.");
        _keptSinceSummary = 0;
        KeptPerNpc.Clear();
        _nextSummaryAt = now + SummaryIntervalSeconds;
    }
}
