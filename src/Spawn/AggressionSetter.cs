using System;
using Il2CppScheduleOne.NPCs;
using Personnel.Model;
using UnityEngine;

namespace Personnel.Spawn;

/// <summary>Sets and logs an NPC's behavior.aggression (0..1).</summary>
/// <remarks>
/// Values outside 0..1 are clamped with a warning. The value is written as the NPC data's
/// default aggression and as the aggression controller's default, then read back; a
/// differing read-back is only reported.
/// </remarks>
internal static class AggressionSetter
{
    internal static void Apply(GameObject go, NpcDef def)
    {
        // Clamp01 maps -0.5 to 0 and 1.5 to 1; Approximately avoids a warning for float noise
        // alone.
        var want = Mathf.Clamp01(def.Behavior.Aggression);
        if (!Mathf.Approximately(want, def.Behavior.Aggression))
            Core.Log?.Warning($"'{def.Id}': behavior.aggression {def.Behavior.Aggression} is " +
                              $"outside 0..1 - using {want}.");

        var npc = go != null ? go.GetComponent<NPC>() : null;
        if (npc == null)
        {
            Core.Log?.Error($"'{def.Id}': no game NPC on the object - aggression {want} not applied.");
            return;
        }

        // The NPC data's default aggression.
        try
        {
            var data = npc.NPCData;
            // Null data or behaviour is skipped silently; a failure here still lets the controller
            // be set.
            if (data?.Behaviour != null) data.Behaviour.DefaultAggression = want;
        }
        catch (Exception e)
        {
            Core.Log?.Warning($"'{def.Id}': writing the NPC data's default aggression failed ({e.Message}).");
        }

        try
        {
            // A failure here stops the method, since the read-back below would mean nothing.
            npc.AggressionController.SetDefaultValue(want);
        }
        catch (Exception e)
        {
            Core.Log?.Error($"'{def.Id}': setting aggression {want} failed ({e.Message}).");
            return;
        }

        // Aggression reads the current value, which a temporary effect can move away from the
        // default just set.
        var got = npc.Aggression;
        if (Mathf.Approximately(got, want))
        {
            Core.Log?.Msg($"'{def.Id}': aggression {want}.");
            return;
        }

        if (Core.Log == null) return;
        Core.Log.Warning($"'{def.Id}': aggression set to {want} but reads {got} " +
                         "(a temporary effect is on top).");
    }
}
