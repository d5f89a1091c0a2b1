/*
 * Plain data classes that describe an NPC pack manifest: a pack header with a list of NPC entries,
 * and each entry groups optional sections such as voice, appearance, behavior, spawn, customer,
 * dealer, supplier, inventory and a daily schedule. Every field is nullable, so a key missing from
 * the source stays null and can be told apart from an explicit zero, false or empty value. Parts
 * held as JToken or JObject are left as raw JSON here, because their shape can vary.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

#nullable enable
namespace Personnel.Content
{
    public sealed class NpcPackManifest { public string? name, author; public int? schemaVersion; public string? packId; public bool? autoRegister; public List<NpcEntry>? npcs; }
    /// <summary>
    /// One NPC in the pack. Each section is a separate object that stays null when the pack leaves
    /// it out.
    /// </summary>
    public sealed class NpcEntry
    {
        public string? id, name, saveId, replaces;
        public VoiceJson? voice;
        public AppearanceJson? appearance;
        public BehaviorJson? behavior;
        public SpawnJson? spawn;
        public ContactJson? contact;
        public RelationshipsJson? relationships;
        public CustomerJson? customer;
        public DealerJson? dealer;
        public SupplierJson? supplier;
        public PoliceJson? police;
        public InventoryJson? inventory;
        public List<ScheduleActionJson>? schedule;
        /// <summary>
        /// Kept as a raw JObject, so any keys under it are carried along without a fixed shape.
        /// </summary>
        public JObject? extensions;
        public string? portrait;
        public LinesJson? lines;
    }
    public sealed class VoiceJson { public string? from; public float? pitch; }
    public sealed class LinesJson
    {
        public List<string>? greeting;
        /// <summary>
        /// Each phone line is a JToken rather than a string, so an entry can be plain text or a
        /// structured JSON value.
        /// </summary>
        public Dictionary<string, List<JToken>>? phone;
        public Dictionary<string, List<string>>? reactions;
    }
    public sealed class BoneDistortionJson { public float? scaleX, scaleY, scaleZ; public bool? hide; }
    public sealed class EyeJson { public float? top, bottom; }
    /// <summary>
    /// The @ prefix lets the contextual keyword file be used as a field named file.
    /// </summary>
    public sealed class LayerJson { public string? path, @file, kind, tint, color; }
    public sealed class BehaviorJson { public float? aggression, maxHealth, scale; public bool? hostile; public string? weapon, conversation; }
    public sealed class SpawnJson { public float? x, y, z, rotationY; public string? region; public bool? physical, auto; }
    public sealed class ContactJson { public bool? visible, mapMarker; }
    public sealed class RelationshipsJson { public float? delta; public bool? unlocked; public string? unlockType; public List<string>? connections; }
    public sealed class MinMaxJson { public float? min, max; }
    public sealed class CustomerJson
    {
        /// <summary>
        /// Each range is a MinMaxJson whose min and max can each be missing on their own.
        /// </summary>
        public MinMaxJson? spending, ordersPerWeek, mutualRelationRequirement;
        public string? preferredOrderDay, orderTime, standards;
        public bool? allowDirectApproach, guaranteeFirstSample;
        public float? callPoliceChance;
        public DependenceJson? dependence;
        public Dictionary<string, float>? affinities;
        public List<string>? preferredProperties;
    }
    /// <summary>
    /// base is a C# keyword, so the @ prefix is needed to name the field base.
    /// </summary>
    public sealed class DependenceJson { public float? @base, multiplier; }
    public sealed class DealerJson { public string? type; public float? cut, signingFee; public string? home, completedDealsVariable; public bool? allowInsufficientQuality, allowExcessQuality; }
    /// <summary>
    /// It has no fields, so the only thing it can tell is whether the police section is present or
    /// null.
    /// </summary>
    public sealed class PoliceJson { }
    public sealed class SupplierJson
    {
        public float? minOrderLimit, maxOrderLimit;
        public List<string>? items;
        public string? recommendMessage, unlockHint, stashDeadDrop;
    }
    public sealed class InventoryJson
    {
        public MinMaxJson? cash;
        /// <summary>
        /// Items stay raw JTokens, so an entry can be a bare value or an object.
        /// </summary>
        public List<JToken>? items;
        public bool? clearEachNight;
    }
    /// <summary>
    /// A single flat class covers every kind of step. The type string decides which of the other
    /// fields matter, and the fields that do not apply stay null.
    /// </summary>
    public sealed class ScheduleActionJson
    {
        public string? type;

        public string? time;

        public string? name;
        /// <summary>
        /// The length of this array is not checked here.
        /// </summary>
        public float[]? position;
        public bool? faceDestination;
        public float? within;
        public bool? warpIfSkipped;

        public int? duration;

        public string? building;
        public int? doorIndex;
        public string? seatSet;
        public string? seatSetPath;
        public bool? includeInactive;
        public string? machineGuid;
        public string? atmGuid;
        public int? bet;
        public string? mode;
        public string? endTime;
        public int? spins;
        public float? timeBetweenSpins;
        public float? maxSearchDistance;
        public int? greetingOverride;

        public int? choice;

        public string? action;

        public string? equippablePath;

        public string? graffitiRegion;

        public string? parkingLot;

        public string? vehicle;

        public CreateVehicleJson? createVehicle;
    }
    public sealed class AppearanceJson
    {
        public float? gender, height, weight, eyebrowScale, eyebrowThickness, eyebrowRestingHeight, eyebrowRestingAngle, pupilDilation;
        public string? skinColor, hairPath, hairColor, leftEyeLidColor, rightEyeLidColor, eyeballMaterial, eyeBallTint;
        public EyeJson? leftEye, rightEye;
        public List<LayerJson>? faceLayers, bodyLayers, accessories;
        public Dictionary<string, BoneDistortionJson>? distortion;
    }
    /// <summary>
    /// It has no fields, so it only marks whether createVehicle was given.
    /// </summary>
    public sealed class CreateVehicleJson { }
}
