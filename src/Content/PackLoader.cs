/*
 * Reads every pack folder under the user data directory into NpcDef objects and registers them,
 * rebuilding the registry from scratch on each call. For each folder it parses manifest.json as a
 * JObject, takes out the npcs array and converts each entry separately through ToDef. ToDef maps
 * the JSON shape onto the model, resolves pack-relative files to full paths and parses colours and
 * times, throwing on bad values. Broken manifests or entries are logged and skipped, and the ids
 * that did register are passed to PackSync per folder. Finally every def with a Replaces value is
 * handed to ReplacementRegistry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using Personnel.Model;
using Personnel.Registration;
using Personnel.Replacements;
using UnityEngine;

namespace Personnel.Content
{
    /// <summary>
    /// Loads every pack folder under UserData/Personnel/Packs into NPC definitions. A folder whose name
    /// starts with '_' is parked (switched off) and skipped.
    /// </summary>
    internal static class PackLoader
    {
        /// <summary>
        /// The root is UserData/Personnel/Packs under whatever directory MelonEnvironment reports.
        /// </summary>
        public static string PacksRoot => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Packs");

        /// <summary>
        /// Only a leading underscore counts, compared ordinally: "_old" is parked, while "old_" is
        /// not.
        /// </summary>
        public static bool IsParked(string folder) => folder != null && folder.StartsWith("_", StringComparison.Ordinal);

        /// <summary>Loads the packs in case-insensitive folder order; returns how many NPCs were registered.</summary>
        public static int LoadAll()
        {
            // Clearing both registries first means a second call yields only what is on disk now,
            // with nothing left over from the previous load.
            NpcRegistry.Clear();
            PackSync.Clear();
            // Creating the root on a first run keeps GetDirectories from throwing on a missing
            // folder.
            Directory.CreateDirectory(PacksRoot);
            var dirs = Directory.GetDirectories(PacksRoot);
            // Sorting fixes the order in which NPCs are registered no matter how the file system
            // lists folders: "alpha", then "Beta", then "gamma".
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (var full in dirs)
            {
                var folder = Path.GetFileName(full);
                if (IsParked(folder)) { Core.Log?.Msg($"Pack '{folder}' is parked - skipped."); continue; }
                var manifestPath = Path.Combine(full, "manifest.json");
                if (!File.Exists(manifestPath)) { Core.Log?.Warning($"Pack '{folder}' has no manifest.json - skipped."); continue; }
                NpcPackManifest manifest;
                JArray entries;
                // Each NPC entry is read on its own, so a value of the wrong type breaks that entry, not the pack.
                try
                {
                    var root = JObject.Parse(File.ReadAllText(manifestPath));
                    // A missing npcs key, or one that is not an array, yields an empty list, so
                    // the pack loads with zero NPCs rather than failing.
                    entries = root["npcs"] as JArray ?? new JArray();
                    // Removing the entries before ToObject keeps a malformed NPC from failing the
                    // manifest itself.
                    root.Remove("npcs");
                    manifest = root.ToObject<NpcPackManifest>();
                }
                catch (Exception e) { Core.Log?.Error($"Pack '{folder}': manifest.json is broken ({e.Message}) - skipped."); continue; }

                // Only ids that NpcRegistry.Register accepts are collected; when it returns false,
                // the entry is dropped without a log line.
                var ids = new List<string>();
                foreach (var token in entries)
                {
                    try
                    {
                        var entry = token.ToObject<NpcEntry>();
                        var def = ToDef(entry, folder, full);
                        if (NpcRegistry.Register(def)) ids.Add(def.Id);
                    }
                    catch (Exception e) { Core.Log?.Error($"Pack '{folder}': NPC '{(token as JObject)?["id"] ?? "?"}' is broken ({e.Message}) - skipped."); }
                }
                // The folder is recorded even when none of its NPCs loaded.
                PackSync.Record(folder, ids);
                Core.Log?.Msg($"Pack '{folder}' ({manifest?.name ?? folder}): {ids.Count} NPC(s) loaded.");
            }
            // The registry spans all packs, so defs with a Replaces value are gathered across
            // every folder at once.
            ReplacementRegistry.Set(NpcRegistry.AllDefs.Where(d => !string.IsNullOrWhiteSpace(d.Replaces)));
            Core.Log?.Msg($"Packs: {NpcRegistry.AllDefs.Count} NPC(s) from {PacksRoot}.");
            return NpcRegistry.AllDefs.Count;
        }

        private static NpcDef ToDef(NpcEntry e, string folder, string packDir)
        {
            // A JSON null entry or a blank id throws; LoadAll catches it and logs the entry as
            // broken.
            if (e == null || string.IsNullOrWhiteSpace(e.id)) throw new InvalidDataException("the entry has no id");
            var def = new NpcDef
            {
                Id = e.id.Trim(),
                DisplayName = string.IsNullOrWhiteSpace(e.name) ? e.id.Trim() : e.name,
                Source = folder,
                PackDir = packDir,
                SaveId = string.IsNullOrWhiteSpace(e.saveId) ? null : e.saveId.Trim(),
                Replaces = string.IsNullOrWhiteSpace(e.replaces) ? null : e.replaces.Trim(),
                Voice = e.voice == null ? null : new NpcVoice { From = e.voice.from, Pitch = e.voice.pitch },
                Appearance = ToAppearance(e.appearance, packDir),
                PortraitPath = string.IsNullOrWhiteSpace(e.portrait) ? null : Path.GetFullPath(Path.Combine(packDir, e.portrait)),
                Police = e.police == null ? null : new NpcPolice(),
            };
            // Missing behaviour values default to aggression 0, not hostile, an empty weapon and
            // conversation "none".
            if (e.behavior is { } b)
                def.Behavior = new NpcBehavior
                {
                    Aggression = b.aggression ?? 0f, Hostile = b.hostile ?? false, Weapon = b.weapon ?? "",
                    Conversation = b.conversation ?? "none",
                };
            if (e.spawn is { } s)
                def.Spawn = new NpcSpawn
                {
                    Position = s.x.HasValue || s.y.HasValue || s.z.HasValue ? new Vector3(s.x ?? 0f, s.y ?? 0f, s.z ?? 0f) : null,
                    RotationY = s.rotationY, Physical = s.physical, Auto = s.auto ?? false, Region = s.region ?? "",
                };
            if (e.relationships is { } r)
                def.Relationships = new NpcRelationships { Delta = r.delta, Unlocked = r.unlocked, Connections = r.connections };
            if (e.customer is { } cu)
                def.Customer = new NpcCustomer
                {
                    Spending = Range(cu.spending), OrdersPerWeek = Range(cu.ordersPerWeek),
                    MutualRelationRequirement = Range(cu.mutualRelationRequirement),
                    PreferredOrderDay = cu.preferredOrderDay, OrderTime = HourMinute(cu.orderTime), Standards = cu.standards,
                    AllowDirectApproach = cu.allowDirectApproach, GuaranteeFirstSample = cu.guaranteeFirstSample,
                    CallPoliceChance = cu.callPoliceChance, DependenceBase = cu.dependence?.@base,
                    DependenceMultiplier = cu.dependence?.multiplier, Affinities = cu.affinities,
                    PreferredProperties = cu.preferredProperties,
                };
            if (e.dealer is { } d)
                def.Dealer = new NpcDealer { Type = d.type, Cut = d.cut, SigningFee = d.signingFee, Home = d.home };
            if (e.supplier is { } su)
                def.Supplier = new NpcSupplier { MinOrderLimit = su.minOrderLimit, MaxOrderLimit = su.maxOrderLimit };
            if (e.schedule != null)
                def.Schedule = e.schedule.Select(a => a == null ? null : new NpcScheduleAction
                {
                    Type = a.type, Time = HourMinute(a.time) ?? -1, Building = a.building, DoorIndex = a.doorIndex,
                    SeatSet = a.seatSet, SeatSetPath = a.seatSetPath,
                    Position = a.position == null ? null : a.position.Length == 3
                        ? new Vector3(a.position[0], a.position[1], a.position[2])
                        : throw new InvalidDataException("a schedule position needs [x, y, z]"),
                }).ToList();
            return def;
        }

        private static NpcAppearance ToAppearance(AppearanceJson a, string packDir)
        {
            var look = new NpcAppearance();
            // With no appearance block, every field keeps the default NpcAppearance value.
            // Otherwise each field overrides the default only when it is present.
            if (a == null) return look;
            look.Gender = a.gender ?? look.Gender;
            look.Height = a.height ?? look.Height;
            look.Weight = a.weight ?? look.Weight;
            // Colour throws on malformed text, so one bad colour fails the whole NPC entry.
            look.SkinColor = Colour(a.skinColor) ?? look.SkinColor;
            look.HairPath = a.hairPath ?? look.HairPath;
            look.HairColor = Colour(a.hairColor) ?? look.HairColor;
            look.EyebrowScale = a.eyebrowScale ?? look.EyebrowScale;
            look.EyebrowThickness = a.eyebrowThickness ?? look.EyebrowThickness;
            look.EyebrowRestingHeight = a.eyebrowRestingHeight ?? look.EyebrowRestingHeight;
            look.EyebrowRestingAngle = a.eyebrowRestingAngle ?? look.EyebrowRestingAngle;
            look.LeftEyeLidColor = Colour(a.leftEyeLidColor) ?? look.LeftEyeLidColor;
            look.RightEyeLidColor = Colour(a.rightEyeLidColor) ?? look.RightEyeLidColor;
            look.LeftEyeTop = a.leftEye?.top ?? look.LeftEyeTop;
            look.LeftEyeBottom = a.leftEye?.bottom ?? look.LeftEyeBottom;
            look.RightEyeTop = a.rightEye?.top ?? look.RightEyeTop;
            look.RightEyeBottom = a.rightEye?.bottom ?? look.RightEyeBottom;
            look.EyeballMaterial = a.eyeballMaterial ?? look.EyeballMaterial;
            look.EyeBallTint = Colour(a.eyeBallTint) ?? look.EyeBallTint;
            look.PupilDilation = a.pupilDilation ?? look.PupilDilation;
            // Face, body and accessory lists are always replaced with new lists and are never
            // null; accessories use the same layer shape.
            look.FaceLayers = Layers(a.faceLayers, packDir);
            look.BodyLayers = Layers(a.bodyLayers, packDir);
            look.Accessories = Layers(a.accessories, packDir);
            // Each distortion entry defaults to not hidden with scale 1 on every axis, so a null
            // value or missing axes leave that part of the bone unchanged.
            foreach (var kv in a.distortion ?? new Dictionary<string, BoneDistortionJson>())
                look.Distortion[kv.Key] = new BoneDistortion
                {
                    Hide = kv.Value?.hide ?? false,
                    Scale = new Vector3(kv.Value?.scaleX ?? 1f, kv.Value?.scaleY ?? 1f, kv.Value?.scaleZ ?? 1f),
                };
            return look;
        }

        /// <summary>
        /// Null layers are dropped. A file is resolved against the pack folder to a full path, and
        /// the tint falls back from tint to color to white.
        /// </summary>
        private static List<NpcLayer> Layers(List<LayerJson> layers, string packDir) =>
            (layers ?? new List<LayerJson>()).Where(l => l != null).Select(l => new NpcLayer
            {
                Path = l.path,
                File = string.IsNullOrWhiteSpace(l.file) ? null : Path.GetFullPath(Path.Combine(packDir, l.file)),
                Tint = Colour(l.tint ?? l.color) ?? Color.white,
            }).ToList();

        /// <summary>
        /// Max falls back to min, then 0: {"min": 2} gives 2..2, {"max": 5} gives 0..5, and a null
        /// range stays null.
        /// </summary>
        private static NpcRange Range(MinMaxJson m) => m == null ? null : new NpcRange { Min = m.min ?? 0f, Max = m.max ?? m.min ?? 0f };

        /// <summary>"#RRGGBB" or "#RRGGBBAA"; null when absent, an exception when malformed.</summary>
        internal static Color? Colour(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Any number of leading '#' characters are removed. For example, "#FF8000" leaves
            // "FF8000", parsed as 0xFF8000.
            var hex = text.Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                throw new FormatException($"colour '{text}' is not #RRGGBB[AA]");
            // Six digits get full alpha appended: 0xFF8000 becomes 0xFF8000FF, giving Color32(255,
            // 128, 0, 255).
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            // Color32 converts to Color by dividing each channel by 255.
            return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        /// <summary>"HH:MM" as hhmm; null when absent, an exception when malformed.</summary>
        internal static int? HourMinute(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var parts = text.Trim().Split(':');
            // Hours must be 0 to 23 and minutes 0 to 59, so "24:00" and "7" throw.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m) || h < 0 || h > 23 || m < 0 || m > 59)
                throw new FormatException($"time '{text}' is not HH:MM");
            // Packed as hour*100 + minute: "7:05" gives 705 and "13:30" gives 1330.
            return h * 100 + m;
        }
    }
}
