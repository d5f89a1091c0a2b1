/*
 * Applies per-key scale and hide settings to an avatar's bones and meshes, restoring defaults for
 * anything without an entry. Apply walks BoneKeys, resolves each key through BoneByName and sets
 * the bone's local scale. It then toggles the face mesh and each indexed body mesh by the Hidden
 * flag of their entries. Passing null or an empty dictionary resets every found bone to unit
 * scale, re-enables the meshes and re-enables the avatar's effects component.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Avatar;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace WelteNia.AvatarKit;

public static class AvatarDistortion
{
    /// <summary>
    /// Apply iterates exactly these keys, so a key also needs a matching case in BoneByName or it
    /// resolves to null and is skipped.
    /// </summary>
    public static readonly string[] BoneKeys = new[]
    {
        "HeadBone",
        "HipBone",
        "LeftFootBone",
        "RightFootBone",
        "LeftShoulder",
        "RightShoulder",
        "MiddleSpine",
        "LowerSpine",
        "LowestSpine",
    };
    public const string FaceMeshKey = "FaceMesh";
    public const string BodyMeshKeyPrefix = "BodyMesh";

    /// <summary>
    /// Some bones come from the attachment anchor provider and others from the avatar itself; a
    /// missing provider or an unknown key yields null, which Apply skips.
    /// </summary>
    private static Transform? BoneByName(Avatar avatar, string key)
    {
        var provider = avatar._attachmentAnchorProvider;
        return key switch
        {
            "HeadBone" => provider != null ? provider.Head : null,
            "HipBone" => avatar.HipBone,
            "LeftFootBone" => provider != null ? provider.LeftFoot : null,
            "RightFootBone" => provider != null ? provider.RightFoot : null,
            "LeftShoulder" => avatar.LeftShoulder,
            "RightShoulder" => avatar.RightShoulder,
            "MiddleSpine" => avatar.MiddleSpine,
            "LowerSpine" => provider != null ? provider.LowerSpine : null,
            "LowestSpine" => avatar.LowestSpine,
            _ => null,
        };
    }

    public static SkinnedMeshRenderer? FaceMesh(Avatar avatar)
    {
        if (avatar == null || avatar.Appearance == null)
        {
            return null;
        }

        return avatar.Appearance._faceMesh;
    }

    public static int BodyMeshCount(Avatar avatar)
    {
        // A null avatar, appearance or mesh array all count as zero meshes.
        var meshes = avatar != null && avatar.Appearance != null ? avatar.Appearance._bodyMeshes : null;
        return meshes == null ? 0 : meshes.Length;
    }

    public static void Apply(Avatar avatar, IReadOnlyDictionary<string, (Vector3 Scale, bool Hidden)>? entries)
    {
        if (avatar == null)
        {
            return;
        }

        // Vanilla avatar effects stay off while any distortion is active.
        var vanillaFx = avatar.GetComponent<AvatarEffects>();
        if (vanillaFx != null)
        {
            // A non-empty dictionary disables the component even if every entry is unit scale and
            // not hidden.
            vanillaFx.enabled = entries == null || entries.Count == 0;
        }

        foreach (var key in BoneKeys)
        {
            var bone = BoneByName(avatar, key);
            if (bone == null)
            {
                continue;
            }

            (Vector3 Scale, bool Hidden) entry;
            if (entries != null && entries.TryGetValue(key, out entry))
            {
                // A hidden entry collapses the bone to zero scale.
                bone.localScale = entry.Hidden ? Vector3.zero : entry.Scale;
            }
            else
            {
                // Bones without an entry are reset rather than left alone, so a later call with
                // fewer keys undoes earlier distortion.
                bone.localScale = Vector3.one;
            }
        }

        var face = FaceMesh(avatar);
        if (face != null)
        {
            // Only the Hidden flag matters for the face; the entry's Scale is ignored.
            bool hide = entries != null && entries.TryGetValue(FaceMeshKey, out var f) && f.Hidden;
            face.enabled = !hide;
        }

        var bodies = avatar.Appearance != null ? avatar.Appearance._bodyMeshes : null;
        if (bodies != null)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null)
                {
                    continue;
                }

                // Keys are the prefix plus the array index, e.g. "BodyMesh2" controls bodies[2];
                // Scale is ignored here too.
                bool hide = entries != null && entries.TryGetValue(BodyMeshKeyPrefix + i, out var b) && b.Hidden;
                bodies[i].enabled = !hide;
            }
        }
    }
}
