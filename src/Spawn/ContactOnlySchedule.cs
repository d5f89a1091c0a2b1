using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Personnel.Model;

namespace Personnel.Spawn;

/// <summary>
/// Gives an NPC a contact-only life: none of its schedule steps run.
/// </summary>
internal static class ContactOnlySchedule
{
    /// <summary>
    /// Deactivates the game object of every active schedule step under the NPC and logs how
    /// many were turned off.
    /// </summary>
    public static void Apply(GameObject npc, string npcId)
    {
        var disabled = 0;
        // Inactive steps are included in the search but skipped, so the count holds only steps
        // switched off here.
        foreach (var action in npc.GetComponentsInChildren<NPCAction>(true))
        {
            if (action == null || !action.gameObject.activeSelf) continue;
            // Turning off the step's object keeps the schedule from running it; nothing here turns
            // it back on.
            action.gameObject.SetActive(false);
            disabled++;
        }

        Core.Log?.Msg($"'{npcId}': contact-only (spawn.physical false) - {disabled} schedule step(s) not run.");
    }
}
