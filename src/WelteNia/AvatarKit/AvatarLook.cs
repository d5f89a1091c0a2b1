using System.IO;
using Il2CppScheduleOne.AvatarFramework;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace WelteNia.AvatarKit;

/// <summary>Captures, applies and restores an avatar's whole look.</summary>
public static class AvatarLook
{
    /// <summary>What a restore needs: a copy of the settings the avatar wore.</summary>
    public sealed class Snapshot
    {
        public AvatarSettings Settings;
    }

    public static Snapshot Capture(Avatar avatar) => new Snapshot { Settings = CaptureSettings(avatar) };

    /// <summary>A copy of the avatar's current settings, which the caller destroys; null without settings.</summary>
    public static AvatarSettings CaptureSettings(Avatar avatar) =>
        avatar != null && avatar.CurrentSettings != null ? Object.Instantiate(avatar.CurrentSettings) : null;

    /// <summary>Orders the face slots, trims face and body layers to their budgets and loads the settings.</summary>
    public static bool Apply(Avatar avatar, AvatarSettings settings)
    {
        if (avatar == null || settings == null) return false;
        AvatarLayerSlots.OrderFaceLayers(settings.FaceLayerSettings);
        var dropped = AvatarLayerSlots.TrimFaceToBudget(settings.FaceLayerSettings, Rank);
        dropped.AddRange(AvatarLayerSlots.TrimToBudget(settings.BodyLayerSettings, Rank));
        var owner = avatar.transform.parent != null ? avatar.transform.parent.name : avatar.name;
        foreach (var layer in dropped)
            Personnel.Core.Log?.Warning($"Avatar of '{owner}': layer '{layer.layerPath}' is over the layer budget - left out.");
        avatar.LoadAvatarSettings(settings);
        return true;
    }

    public static bool Restore(Avatar avatar, Snapshot snapshot)
    {
        if (avatar == null || snapshot?.Settings == null) return false;
        avatar.LoadAvatarSettings(snapshot.Settings);
        return true;
    }

    /// <summary>True when the layer is a game asset or a file on disk.</summary>
    public static bool CanResolve(string layerPath) =>
        !string.IsNullOrWhiteSpace(layerPath) && (File.Exists(layerPath) || Resources.Load<Object>(layerPath) != null);

    /// <summary>A pack's own file outranks a game layer, so the card's art is the last to go.</summary>
    private static int Rank(string layerPath) => File.Exists(layerPath) ? 1 : 0;
}
