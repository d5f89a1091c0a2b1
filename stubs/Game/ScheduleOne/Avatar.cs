// Stand-in for the game's avatar framework: appearance settings, loading them onto an avatar, parts and bones.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Avatar.Impostors;
using Il2CppScheduleOne.AvatarFramework.Animation;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public struct EyeLidConfiguration
    {
        public float topLidOpen;
        public float bottomLidOpen;
    }

    public class AvatarSettings : ScriptableObject
    {
        [Serializable]
        public class LayerSetting
        {
            public string layerPath;
            public Color layerTint;
        }

        [Serializable]
        public class AccessorySetting
        {
            public string path;
            public Color color;
        }

        public float Gender;
        public float Height = 1f;
        public float Weight = 0.5f;
        public Color SkinColor = Color.white;
        public string HairPath = "";
        public Color HairColor = Color.black;
        public float EyebrowScale = 1f;
        public float EyebrowThickness = 1f;
        public float EyebrowRestingHeight;
        public float EyebrowRestingAngle;
        public Color LeftEyeLidColor = Color.white;
        public Color RightEyeLidColor = Color.white;
        public EyeLidConfiguration LeftEyeRestingState = new EyeLidConfiguration { topLidOpen = 0.5f, bottomLidOpen = 0.5f };
        public EyeLidConfiguration RightEyeRestingState = new EyeLidConfiguration { topLidOpen = 0.5f, bottomLidOpen = 0.5f };
        public string EyeballMaterialIdentifier = "Default";
        public Color EyeBallTint = Color.white;
        public float PupilDilation = 1f;
        public Il2CppSystem.Collections.Generic.List<LayerSetting> FaceLayerSettings = new Il2CppSystem.Collections.Generic.List<LayerSetting>();
        public Il2CppSystem.Collections.Generic.List<LayerSetting> BodyLayerSettings = new Il2CppSystem.Collections.Generic.List<LayerSetting>();
        public Il2CppSystem.Collections.Generic.List<AccessorySetting> AccessorySettings = new Il2CppSystem.Collections.Generic.List<AccessorySetting>();
    }

    public class Avatar : MonoBehaviour
    {
        public Transform BodyContainer;
        public AvatarImpostor _impostor;
        public bool IsCulled;
        public AvatarAnimation Animation;
        public AvatarAppearance Appearance = new AvatarAppearance();
        public AttachmentAnchorProvider _attachmentAnchorProvider;
        public Transform HipBone, LeftShoulder, RightShoulder, MiddleSpine, LowestSpine;
        public AvatarSettings CurrentSettings;

        // The layer paths the last load could resolve (an asset in Resources or a file), in order.
        public Il2CppSystem.Collections.Generic.List<string> AppliedFaceLayers = new Il2CppSystem.Collections.Generic.List<string>();
        public Il2CppSystem.Collections.Generic.List<string> AppliedBodyLayers = new Il2CppSystem.Collections.Generic.List<string>();
        private List<GameObject> _accessories = new List<GameObject>();

        // Keeps a copy of the settings, replaces the accessory objects with the ones the settings name
        // (Resources prefabs, under this avatar) and records the layers.
        public void LoadAvatarSettings(AvatarSettings settings)
        {
            if (settings == null) return;
            // The game's avatar builds its look from these settings. This stub draws nothing:
            // hair, skin, eyes and the face and body layers only reach CurrentSettings and the two
            // Applied lists, and only accessories become objects.
            CurrentSettings = Instantiate(settings);
            CurrentSettings.name = settings.name;
            foreach (var old in _accessories)
                if (old != null) Destroy(old);
            _accessories.Clear();
            for (var i = 0; i < settings.AccessorySettings.Count; i++)
            {
                var accessory = settings.AccessorySettings[i];
                if (accessory == null || string.IsNullOrEmpty(accessory.path)) continue;
                var prefab = Resources.Load<GameObject>(accessory.path);
                if (prefab == null)
                {
                    Debug.LogWarning($"Avatar '{name}': no accessory at '{accessory.path}'");
                    continue;
                }
                var copy = Instantiate(prefab, transform);
                copy.name = prefab.name;
                _accessories.Add(copy);
            }
            Record(AppliedFaceLayers, settings.FaceLayerSettings);
            Record(AppliedBodyLayers, settings.BodyLayerSettings);
        }

        private static void Record(Il2CppSystem.Collections.Generic.List<string> applied, Il2CppSystem.Collections.Generic.List<AvatarSettings.LayerSetting> layers)
        {
            applied.Clear();
            for (var i = 0; layers != null && i < layers.Count; i++)
            {
                var path = layers[i]?.layerPath;
                if (!string.IsNullOrEmpty(path) && (Resources.Load<UnityEngine.Object>(path) != null || File.Exists(path))) applied.Add(path);
            }
        }

        // Null falls back to the default impostor texture.
        public void SetImpostorTexture(Texture2D texture)
        {
            if (_impostor != null) _impostor.Texture = texture != null ? texture : _impostor._defaultImpostorTexture;
        }
    }

    public sealed class AvatarAppearance : Il2CppSystem.Object
    {
        public SkinnedMeshRenderer _faceMesh;
        public Il2CppReferenceArray<SkinnedMeshRenderer> _bodyMeshes = new SkinnedMeshRenderer[0];
    }

    public class AttachmentAnchorProvider : MonoBehaviour
    {
        public Transform Head, LeftFoot, RightFoot, LowerSpine;
    }

    public class AvatarAttachment : MonoBehaviour
    {
    }

    public class SkinnedAvatarAttachment : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    public class AvatarObject : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Avatar
{
    public class AvatarEffects : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Avatar.Impostors
{
    public class AvatarImpostor : MonoBehaviour
    {
        public Texture2D _defaultImpostorTexture;
        public Texture2D Texture;

        public void Disable() => gameObject.SetActive(false);
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator;
        public bool animationEnabled = true;
    }

    public class AvatarSeat : MonoBehaviour
    {
        public Transform AccessPoint;
    }

    public class AvatarSeatSet : MonoBehaviour
    {
        public Il2CppReferenceArray<AvatarSeat> Seats = new AvatarSeat[0];
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarWeapon : MonoBehaviour
    {
    }
}
