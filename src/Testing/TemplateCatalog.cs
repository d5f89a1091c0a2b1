/*
 * Builds a JSON catalog of the given NPCs and writes it, indented, over one file under
 * MelonLoader's user-data directory. Write turns each NPC into an entry through Entry and leaves
 * out, counting them, any NPC whose reading throws. Entry prefers what VanillaReplacer recorded
 * before a replacement, the original look and the snapshot values. It falls back to the NPC's live
 * components, then to fixed defaults. Appearance and Customer flatten avatar settings and customer
 * data into plain JSON, with colors turned into hex strings by Hex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelteNia.AvatarKit;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using MelonLoader.Utils;
using S1API.Internal.Utils;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Personnel.Replacements;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Personnel.Testing;

/// <summary>
/// Writes the vanilla NPC templates to 'UserData/Personify/World/templates.json'.
/// Every NPC passed in is in the file with its id, name, role, region, block reason,
/// the replacement applied to it and an 'npc' entry with voice, appearance and, where it
/// has them, its customer, dealer, supplier or police data.
/// </summary>
public static class TemplateCatalog
{
    /// <summary>
    /// Recomputed on each access from the user-data directory; Write uses it both for the folder it
    /// creates and for the file.
    /// </summary>
    public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory,
        "Personify", "World", "templates.json");

    /// <summary>
    /// Writes 'templates.json' for these NPCs and returns true, or logs an Error and returns
    /// false. Overwrites the file on every call.
    /// </summary>
    public static bool Write(IEnumerable<NPC> vanilla)
    {
        var npcs = new JArray();
        var skipped = 0;
        // Entries are built one at a time, so an exception from one NPC drops only that NPC and
        // the rest are still written.
        foreach (var npc in vanilla)
        {
            try
            {
                npcs.Add(Entry(npc));
            }
            catch (Exception e)
            {
                skipped++;
                // A null element in the sequence throws inside Entry and lands here, hence the
                // null-safe npc?.ID in the message.
                Core.Log?.Warning($"template catalog: '{npc?.ID}' could not be read " +
                                  $"({e.GetType().Name}: {e.Message}) - left out.");
            }
        }

        // The game version and a UTC timestamp in round-trip "o" format sit beside the npcs array,
        // so each file records what it was read from.
        var file = new JObject
        {
            ["gameVersion"] = Application.version,
            ["writtenUtc"] = DateTime.UtcNow.ToString("o"),
            ["npcs"] = npcs
        };

        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            // CreateDirectory is a no-op for an existing folder; WriteAllText then replaces any
            // earlier file completely.
            if (dir != null) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, file.ToString(Newtonsoft.Json.Formatting.Indented));
            Core.Log?.Msg($"template catalog: {npcs.Count} vanilla NPC(s) written to {FilePath} " +
                          $"({skipped} left out).");
            return true;
        }
        catch (Exception e)
        {
            Core.Log?.Error($"template catalog could not be written ({e.Message}).");
            return false;
        }
    }

    private static JObject Entry(NPC n)
    {
        // Trim removes the joining space when one name part is empty; with both empty the name
        // falls back to the NPC's ID.
        var fullName = (n.FirstName + " " + n.LastName).Trim();
        var role = ReplacementRules.RoleOf(n);

        var npc = new JObject
        {
            ["name"] = fullName.Length > 0 ? fullName : n.ID,
            ["voice"] = new JObject { ["from"] = n.ID }
        };

        // The look as it was before any replacement touched it.
        // An NPC Personify did not replace is asked for at its current look.
        var original = VanillaReplacer.OriginalLook(n.ID);
        // createdHere records whether the settings came from CaptureSettings; only those are
        // destroyed below, and settings from VanillaReplacer are left as they are.
        var createdHere = original == null;
        if (createdHere) original = AvatarLook.CaptureSettings(n.Avatar);
        // The finally block frees captured settings even when Appearance throws, before the
        // exception reaches Write and the NPC is left out.
        try
        {
            if (original != null) npc["appearance"] = Appearance(original);
        }
        finally
        {
            // No base to copy from: the settings made here are ours to free.
            if (createdHere && original != null) Object.Destroy(original);
        }

        // The snapshot is null for an NPC with nothing recorded; each value below then comes from
        // the live component or a constant.
        var snapshot = VanillaReplacer.OriginalOf(n.ID);
        // The snapshot's CustomerData comes first; without one the Customer component's is used.
        var data = snapshot?.CustomerData
                   ?? n.GetComponent<Customer>()?.customerData;
        // The customer block is written for any role whose NPC has customer data, not only for
        // customers.
        if (data != null) npc["customer"] = Customer(data);

        if (role == "dealer")
        {
            // TryCast gives null when the NPC is not a Dealer; each field takes the snapshot
            // value, then the live DealerData, then 0.2 for the cut or 0 for the fee.
            var dealer = n.TryCast<Dealer>()?.DealerData;
            npc["dealer"] = new JObject
            {
                ["cut"] = snapshot?.Cut ?? dealer?.SalesCutPercentage ?? 0.2f,
                ["signingFee"] = snapshot?.SigningFee ?? dealer?.SigningFee ?? 0f
            };
        }
        if (role == "supplier")
        {
            var supplier = n.TryCast<Supplier>()?.SupplierData;
            // Same order for suppliers: snapshot, live SupplierData, then 100 and 500 as the order
            // limits.
            npc["supplier"] = new JObject
            {
                ["minOrderLimit"] =
                    snapshot?.MinOrderLimit ?? supplier?.MinimumDeaddropOrderLimit ?? 100f,
                ["maxOrderLimit"] =
                    snapshot?.MaxOrderLimit ?? supplier?.MaximumDeaddropOrderLimit ?? 500f
            };
        }
        // Police carry no data here; the empty object only marks the role inside the npc entry.
        if (role == "police") npc["police"] = new JObject();

        // The outer name is the same token as npc["name"]; replacedBy is null when VanillaReplacer
        // has applied nothing to this ID.
        return new JObject
        {
            ["id"] = n.ID,
            ["name"] = npc["name"],
            ["role"] = role,
            ["region"] = n.Region.ToString(),
            ["blocked"] = ReplacementRules.BlockReason(n),
            ["replacedBy"] = VanillaReplacer.Applied.TryGetValue(n.ID, out var by) ? by : null,
            ["npc"] = npc
        };
    }

    private static JObject Appearance(AvatarSettings s)
    {
        var a = new JObject
        {
            ["gender"] = s.Gender,
            ["height"] = s.Height,
            ["weight"] = s.Weight,
            ["skinColor"] = Hex(s.SkinColor),
            ["hairPath"] = s.HairPath ?? "",
            ["hairColor"] = Hex(s.HairColor),
            ["eyebrowScale"] = s.EyebrowScale,
            ["eyebrowThickness"] = s.EyebrowThickness,
            ["eyebrowRestingHeight"] = s.EyebrowRestingHeight,
            ["eyebrowRestingAngle"] = s.EyebrowRestingAngle,
            ["leftEyeLidColor"] = Hex(s.LeftEyeLidColor),
            ["rightEyeLidColor"] = Hex(s.RightEyeLidColor),
            ["leftEye"] = new JObject
                { ["top"] = s.LeftEyeRestingState.topLidOpen, ["bottom"] = s.LeftEyeRestingState.bottomLidOpen },
            ["rightEye"] = new JObject
                { ["top"] = s.RightEyeRestingState.topLidOpen, ["bottom"] = s.RightEyeRestingState.bottomLidOpen },
            // An empty eyeball identifier is written as the game's default name.
            ["eyeballMaterial"] = string.IsNullOrEmpty(s.EyeballMaterialIdentifier)
                ? "Default"
                : s.EyeballMaterialIdentifier,
            ["eyeBallTint"] = Hex(s.EyeBallTint),
            ["pupilDilation"] = s.PupilDilation
        };

        // Empty layer rows are left out.
        var faceLayers = new JArray();
        // A null layer or accessory list still yields an empty array, so the three keys are always
        // present.
        if (s.FaceLayerSettings != null)
            for (var i = 0; i < s.FaceLayerSettings.Count; i++)
            {
                var layer = s.FaceLayerSettings[i];
                if (layer == null) continue;
                faceLayers.Add(new JObject { ["path"] = layer.layerPath, ["tint"] = Hex(layer.layerTint) });
            }

        var bodyLayers = new JArray();
        if (s.BodyLayerSettings != null)
            for (var i = 0; i < s.BodyLayerSettings.Count; i++)
            {
                var layer = s.BodyLayerSettings[i];
                if (layer == null) continue;
                bodyLayers.Add(new JObject { ["path"] = layer.layerPath, ["tint"] = Hex(layer.layerTint) });
            }

        var accessories = new JArray();
        if (s.AccessorySettings != null)
            for (var i = 0; i < s.AccessorySettings.Count; i++)
            {
                var acc = s.AccessorySettings[i];
                if (acc == null) continue;
                accessories.Add(new JObject { ["path"] = acc.path, ["color"] = Hex(acc.color) });
            }

        a["faceLayers"] = faceLayers;
        a["bodyLayers"] = bodyLayers;
        a["accessories"] = accessories;
        return a;
    }

    private static JObject Customer(CustomerData d)
    {
        // OrderTime is read as hhmm: 1430 gives 1430 / 100 = 14 and 1430 % 100 = 30, written
        // "14:30"; 930 gives "09:30".
        var customer = new JObject
        {
            ["spending"] = new JObject { ["min"] = d.MinWeeklySpend, ["max"] = d.MaxWeeklySpend },
            ["ordersPerWeek"] = new JObject { ["min"] = d.MinOrdersPerWeek, ["max"] = d.MaxOrdersPerWeek },
            ["preferredOrderDay"] = d.PreferredOrderDay.ToString(),
            ["orderTime"] = $"{d.OrderTime / 100:00}:{d.OrderTime % 100:00}",
            ["standards"] = d.Standards.ToString(),
            ["allowDirectApproach"] = d.CanBeDirectlyApproached,
            ["guaranteeFirstSample"] = d.GuaranteeFirstSampleSuccess,
            ["mutualRelationRequirement"] = new JObject
                { ["min"] = d.MinMutualRelationRequirement, ["max"] = d.MaxMutualRelationRequirement },
            ["callPoliceChance"] = d.CallPoliceChance,
            ["dependence"] = new JObject { ["base"] = d.BaseAddiction, ["multiplier"] = d.DependenceMultiplier }
        };

        var affinities = new JObject();
        var list = d.DefaultAffinityData?.ProductAffinities;
        if (list != null)
            for (var i = 0; i < list.Count; i++)
            {
                var pa = list[i];
                if (pa == null) continue;
                // Keys are the lower-cased drug type names; a second entry for the same type
                // overwrites the first affinity.
                affinities[pa.DrugType.ToString().ToLowerInvariant()] = pa.Affinity;
            }
        customer["affinities"] = affinities;

        var props = new JArray();
        if (d.PreferredProperties != null)
            for (var i = 0; i < d.PreferredProperties.Count; i++)
            {
                var p = d.PreferredProperties[i];
                // Properties without an ID are skipped, so the array holds only usable IDs.
                if (p != null && !string.IsNullOrEmpty(p.ID)) props.Add(p.ID);
            }
        customer["preferredProperties"] = props;
        return customer;
    }

    private static string Hex(Color c)
    {
        // Converting to Color32 turns the 0..1 channels into bytes. Fully opaque colors get six
        // hex digits, others eight with alpha last. For example, opaque red gives "#FF0000" and
        // red with alpha 0 gives "#FF000000".
        Color32 col = c;
        return col.a == 255 ? $"#{col.r:X2}{col.g:X2}{col.b:X2}" : $"#{col.r:X2}{col.g:X2}{col.b:X2}{col.a:X2}";
    }
}
