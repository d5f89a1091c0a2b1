/*
 * Forwards role lookup, avatar-settings building and distortion to their implementations.
 * ApplyDistortion first copies the def's Distortion map into a dictionary of (Scale, Hide) pairs
 * under the same keys, and passes null when def, Appearance or Distortion is null.
 */
using System.Linq;
using Il2CppScheduleOne.AvatarFramework;
using Personnel.Appearance;
using Personnel.Model;
using Personnel.Replacements;
using WelteNia.AvatarKit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Personnel;

/// <summary>The role and look calls the other parts share.</summary>
public static class API
{
    public static string ResolveRole(NpcDef def) => ReplacementRules.RoleOf(def);

    public static AvatarSettings BuildAvatarSettings(NpcDef def) => AvatarSettingsFactory.BuildAvatarSettings(def);

    public static void ApplyDistortion(Avatar avatar, NpcDef def) =>
        AvatarDistortion.Apply(avatar, def?.Appearance?.Distortion?.ToDictionary(kv => kv.Key, kv => (kv.Value.Scale, kv.Value.Hide)));
}
