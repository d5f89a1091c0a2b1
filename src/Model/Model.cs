using System.Collections.Generic;
using UnityEngine;

#nullable enable
namespace Personnel.Model
{
    /// <summary>Per-bone scale or visibility change.</summary>
    public sealed class BoneDistortion
    {
        public bool Hide;
        /// <summary>
        /// Defaults to Vector3.one, so an entry that only hides a bone leaves its size unchanged.
        /// </summary>
        public Vector3 Scale = Vector3.one;
    }

    /// <summary>Layered NPC appearance texture.</summary>
    public sealed class NpcLayer
    {
        public string? Path;
        public string? File;
        public Texture2D? Texture;
        /// <summary>
        /// Defaults to white, the neutral tint, for layers that set none.
        /// </summary>
        public Color Tint = Color.white;
    }

    /// <summary>ScheduleOne built-in combat behavior.</summary>
    public sealed class NpcBehavior
    {
        public float Aggression;
        public bool Hostile;
        /// <summary>
        /// A pack that omits these gets 100 health and normal size.
        /// </summary>
        public float MaxHealth = 100f;
        public float Scale = 1f;
        public string Weapon = "";
        /// <summary>
        /// Conversation defaults to the word "none", while Weapon defaults to an empty string.
        /// </summary>
        public string Conversation = "none";
    }

    /// <summary>Pack spawn metadata.</summary>
    public sealed class NpcSpawn
    {
        /// <summary>
        /// These are nullable so an unset value can be told apart from zero or false.
        /// </summary>
        public Vector3? Position;
        public float? RotationY;
        public bool? Physical;
        public bool Auto;
        public string Region = "";
    }

    /// <summary>ScheduleOne NPC contact-list metadata.</summary>
    public sealed class NpcContact
    {
        /// <summary>
        /// Null means the pack left the setting unset, which is not the same as false.
        /// </summary>
        public bool? Visible;
        public bool? MapMarker;
    }

    /// <summary>Built-in relationship registration data.</summary>
    public sealed class NpcRelationships
    {
        public float? Delta;
        public bool? Unlocked;
        public string? UnlockType;
        public List<string>? Connections;
    }

    /// <summary>ScheduleOne built-in voice settings.</summary>
    public sealed class NpcVoice
    {
        public string? From;
        public float? Pitch;
    }

    /// <summary>Minimum/maximum random value range.</summary>
    public sealed class NpcRange
    {
        public float Min;
        public float Max;
    }

    /// <summary>Built-in dealer NPC settings.</summary>
    public sealed class NpcDealer
    {
        public string? Type;
        public float? Cut;
        public float? SigningFee;
        public string? Home;
        public string? CompletedDealsVariable;
        public bool? AllowInsufficientQuality;
        public bool? AllowExcessQuality;
    }

    /// <summary>Built-in police NPC settings.</summary>
    public sealed class NpcPolice
    {
    }

    /// <summary>Built-in supplier NPC settings with explicit ordering and recommendation control.</summary>
    public sealed class NpcSupplier
    {
        public float? MinOrderLimit;
        public float? MaxOrderLimit;
        public List<string>? Items;
        public string? RecommendMessage;
        public string? UnlockHint;
        public string? StashDeadDrop;
    }

    /// <summary>Client inventory item.</summary>
    public sealed class NpcInventoryItem
    {
        public string? Id;
        /// <summary>
        /// An item listed without a count yields one.
        /// </summary>
        public int Quantity = 1;
    }

    /// <summary>Client inventory and night reset settings.</summary>
    public sealed class NpcInventory
    {
        public NpcRange? Cash;
        public List<NpcInventoryItem>? Items;
        public bool? ClearEachNight;
    }

    /// <summary>NPC line banks.</summary>
    public sealed class NpcLines
    {
        /// <summary>
        /// Each entry pairs a group and target with its variants, each variant a list of lines. It
        /// starts empty, so it is never null.
        /// </summary>
        public List<(string Group, string Target, List<List<string>> Variants)> Entries = new();
    }
    /// <summary>Built-in customer settings a replacement writes onto the vanilla customer.</summary>
    public sealed class NpcCustomer
    {
        public NpcRange? Spending;
        public NpcRange? OrdersPerWeek;
        public NpcRange? MutualRelationRequirement;
        public string? PreferredOrderDay;
        /// <summary>hhmm, from the pack's "HH:MM".</summary>
        public int? OrderTime;
        public string? Standards;
        public bool? AllowDirectApproach;
        public bool? GuaranteeFirstSample;
        public float? CallPoliceChance;
        public float? DependenceBase;
        public float? DependenceMultiplier;
        public Dictionary<string, float>? Affinities;
        public List<string>? PreferredProperties;
    }

    /// <summary>One step of an NPC's day, as the pack names it.</summary>
    public sealed class NpcScheduleAction
    {
        public string? Type;
        /// <summary>hhmm, -1 when the step has no time.</summary>
        public int Time = -1;
        public Vector3? Position;
        public string? Building;
        public int? DoorIndex;
        public string? SeatSet;
        public string? SeatSetPath;
    }
}
