/*
 * Plain data record of an NPC's look: body shape, colours, eye and eyebrow tuning, layered dress
 * and per-bone distortion, filled field by field with no validation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Personnel.Model
{
    // Mirrors NPCAppearanceSettings / AvatarSettings from the game.
    // The defaults give a complete face: skin and eye lids (150, 120, 95),
    // height 0.98, weight 0.4, eyeball Default, black hair, full eyebrows.
    public sealed class NpcAppearance
    {
        /// <summary>
        /// Gender and both eyebrow resting values have no initializer, so they start at 0.
        /// </summary>
        public float Gender;
        public float EyebrowRestingHeight;
        public float EyebrowRestingAngle;
        public float Height = 0.98f;
        public float Weight = 0.4f;
        public Color SkinColor = new Color32(150, 120, 95, 255);
        public string HairPath = "";
        public Color HairColor = Color.black;
        public float EyebrowScale = 1f;
        public float EyebrowThickness = 1f;
        public Color LeftEyeLidColor = new Color32(150, 120, 95, 255);
        public Color RightEyeLidColor = new Color32(150, 120, 95, 255);
        public float LeftEyeTop = 0.5f;
        public float LeftEyeBottom = 0.5f;
        public float RightEyeTop = 0.5f;
        public float RightEyeBottom = 0.5f;
        public string EyeballMaterial = "Default";
        public Color EyeBallTint = Color.white;
        public float PupilDilation = 1f;

        // Dress.
        public List<NpcLayer> FaceLayers = new List<NpcLayer>();
        public List<NpcLayer> BodyLayers = new List<NpcLayer>();
        public List<NpcLayer> Accessories = new List<NpcLayer>();

        /// <summary>
        /// Uses the default string comparer, so keys that differ only by case are separate entries.
        /// </summary>
        public Dictionary<string, BoneDistortion> Distortion = new Dictionary<string, BoneDistortion>();
    }
}
