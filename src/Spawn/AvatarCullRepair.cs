/*
 * Repairs a freshly spawned NPC's avatar that is not culled but came up with culled parts. Watch
 * finds the avatar, even on an inactive child, and runs RepairIfStuck once at once and once more
 * from a MelonLoader coroutine after a delay. Each pass first re-enables the animator if the
 * avatar's own animation flag allows it. It then swaps an inactive body container with an active
 * impostor back. Every failure is logged, and none is thrown.
 */
using System;
using System.Collections;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Avatar.Impostors;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Personnel.Spawn;

/// <summary>
/// Repairs freshly spawned NPCs that came up in a culled avatar state while visible:
/// body container inactive, impostor active, animator off.
/// Checked right after spawning and once more a few seconds later.
/// </summary>
internal static class AvatarCullRepair
{
    /// <summary>
    /// The second pass runs this many seconds after the first, so a culled state reached after
    /// spawning is still caught.
    /// </summary>
    private const float RecheckDelaySeconds = 4f;

    internal static void Watch(GameObject npcObject, string npcId)
    {
        if (npcObject == null)
        {
            Core.Log?.Warning($"'{npcId}': no NPC object - avatar culling check skipped.");
            return;
        }

        // Searching inactive children finds the avatar even when part of its hierarchy is switched
        // off.
        var avatar = npcObject.GetComponentInChildren<Avatar>(includeInactive: true);
        if (avatar == null)
        {
            Core.Log?.Warning($"'{npcId}': no avatar found - avatar culling check skipped.");
            return;
        }

        RepairIfStuck(avatar, npcId);
        // The coroutine holds only the avatar reference; nothing cancels it if the NPC is removed
        // during the wait.
        MelonCoroutines.Start(RecheckLater(avatar, npcId));
    }

    private static IEnumerator RecheckLater(Avatar avatar, string npcId)
    {
        yield return new WaitForSeconds(RecheckDelaySeconds);
        // Unity's == treats a destroyed object as null, so an avatar destroyed during the wait
        // ends the coroutine here.
        if (avatar == null)
        {
            Core.Log?.Msg($"'{npcId}': avatar gone before the culling recheck.");
            yield break;
        }

        RepairIfStuck(avatar, npcId);
    }

    private static void RepairIfStuck(Avatar avatar, string npcId)
    {
        try
        {
            var bodyContainer = avatar.BodyContainer;
            var impostor = avatar._impostor;
            if (bodyContainer == null || impostor == null)
            {
                Core.Log?.Warning($"'{npcId}': avatar has no body container or impostor - " +
                                  "culling check skipped.");
                return;
            }

            // An avatar the game itself reports as culled is left alone; only a visible avatar is
            // repaired.
            if (avatar.IsCulled) return;

            // The animator is handled before, and apart from, the body check, so it is restored
            // even when the body is fine.
            RestoreAnimator(avatar, npcId);

            // Only the combination of an inactive body and an active impostor is changed; an
            // active body or an inactive impostor returns without changes.
            if (bodyContainer.gameObject.activeSelf || !impostor.gameObject.activeSelf) return;

            bodyContainer.gameObject.SetActive(true);
            impostor.Disable();
            Core.Log?.Msg($"'{npcId}': avatar spawned with the culled body state while visible - " +
                          "body restored.");
        }
        catch (Exception e)
        {
            Core.Log?.Error($"'{npcId}': avatar culling repair failed ({e.Message}).");
        }
    }

    private static void RestoreAnimator(Avatar avatar, string npcId)
    {
        var animation = avatar.Animation;
        if (animation == null || animation._animator == null)
        {
            Core.Log?.Warning($"'{npcId}': avatar has no animator - animator check skipped.");
            return;
        }

        if (animation._animator.enabled) return;

        // Takes the avatar's animationEnabled flag rather than true, so an avatar with animation
        // turned off keeps its animator off.
        animation._animator.enabled = animation.animationEnabled;
        if (animation._animator.enabled)
        {
            Core.Log?.Msg($"'{npcId}': avatar spawned with the culled animator state while visible - " +
                          "animator restored.");
            return;
        }

        // animationEnabled == false: the game itself keeps the animator off for this avatar.
        Core.Log?.Msg($"'{npcId}': animator stays off, the game has animation disabled for this avatar.");
    }
}
