/*
 * Builds a new AvatarSettings asset from an NpcDef by copying each appearance field straight
 * across. It turns the lid-open amounts into EyeLidConfiguration pairs and rebuilds the face, body
 * and accessory lists as IL2CPP lists. A null def or appearance falls back to a default
 * NpcAppearance, so null input still yields settings.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework;
using Personnel.Model;
using UnityEngine;

namespace Personnel.Appearance;

/// <summary>Turns a pack NPC's appearance into the game's avatar settings.</summary>
internal static class AvatarSettingsFactory
{
    public static AvatarSettings BuildAvatarSettings(NpcDef def)
    {
        var a = def?.Appearance ?? new NpcAppearance();
        var s = ScriptableObject.CreateInstance<AvatarSettings>();
        // The asset name is "Personnel_" plus the def's id, or "Personnel_npc" when def is null.
        s.name = "Personnel_" + (def?.Id ?? "npc");
        s.Gender = a.Gender;
        s.Height = a.Height;
        s.Weight = a.Weight;
        s.SkinColor = a.SkinColor;
        s.HairPath = a.HairPath;
        s.HairColor = a.HairColor;
        s.EyebrowScale = a.EyebrowScale;
        s.EyebrowThickness = a.EyebrowThickness;
        s.EyebrowRestingHeight = a.EyebrowRestingHeight;
        s.EyebrowRestingAngle = a.EyebrowRestingAngle;
        s.LeftEyeLidColor = a.LeftEyeLidColor;
        s.RightEyeLidColor = a.RightEyeLidColor;
        s.LeftEyeRestingState = new EyeLidConfiguration { topLidOpen = a.LeftEyeTop, bottomLidOpen = a.LeftEyeBottom };
        s.RightEyeRestingState = new EyeLidConfiguration { topLidOpen = a.RightEyeTop, bottomLidOpen = a.RightEyeBottom };
        s.EyeballMaterialIdentifier = a.EyeballMaterial;
        s.EyeBallTint = a.EyeBallTint;
        s.PupilDilation = a.PupilDilation;
        s.FaceLayerSettings = Layers(a.FaceLayers);
        s.BodyLayerSettings = Layers(a.BodyLayers);
        s.AccessorySettings = new Il2CppSystem.Collections.Generic.List<AvatarSettings.AccessorySetting>();
        // Null accessories and accessories with a blank path are dropped; the rest keep their tint
        // as the accessory colour.
        foreach (var acc in a.Accessories)
            if (!string.IsNullOrWhiteSpace(acc?.Path))
                s.AccessorySettings.Add(new AvatarSettings.AccessorySetting { path = acc.Path, color = acc.Tint });
        return s;
    }

    /// <summary>A layer is its game path, or the full path of the pack's own file.</summary>
    private static Il2CppSystem.Collections.Generic.List<AvatarSettings.LayerSetting> Layers(List<NpcLayer> layers)
    {
        var list = new Il2CppSystem.Collections.Generic.List<AvatarSettings.LayerSetting>();
        foreach (var layer in layers)
        {
            // A pack's own file wins over a game path: a layer with both a File and a Path yields
            // the File. Null layers, and layers with neither, are skipped.
            var path = !string.IsNullOrWhiteSpace(layer?.File) ? layer.File : layer?.Path;
            if (!string.IsNullOrWhiteSpace(path))
                list.Add(new AvatarSettings.LayerSetting { layerPath = path, layerTint = layer.Tint });
        }
        return list;
    }
}
