using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personnel.Content;

namespace Personnel.Cards;

/// <summary>
/// The installed-card store: every imported card is one NPC entry inside the single
/// managed <b>Cards</b> package (<c>Packs/Cards/manifest.json</c>, packId "cards").
/// Each entry carries its six-character card code, content hash and source under
/// <c>extensions.card</c>. Changes made after the packs were loaded need a restart.
/// </summary>
public static class CardLibrary
{
    /// <summary>The Packs/ folder the library writes into.</summary>
    public const string PackFolder = "Cards";

    /// <summary>The manifest extension key holding a card's library metadata.</summary>
    public const string ExtensionKey = "card";

    /// <summary>The alphabet card codes are drawn from.</summary>
    private const string CodeAlphabet = "23456789abcdefghjkmnpqrstuvwxyz";

    /// <summary>Has the Packs/ root been loaded this session?</summary>
    private static bool _packsLoaded;

    /// <summary>Serialises manifest read-modify-write.</summary>
    private static readonly object Gate = new();

    /// <summary>Something in the Cards folder changed: <see cref="List"/> may differ now.</summary>
    public static event Action Changed;

    /// <summary>Packs/Cards, next to the other managed packs.</summary>
    public static string PackDir => Path.Combine(PackLoader.PacksRoot, PackFolder);

    /// <summary>The UserData drop folder (import the PNG, then move it aside).</summary>
    public static string ImportDir =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Import");

    /// <summary>
    /// True when the Cards folder changed while the packs were already loaded: the
    /// change shows after a restart.
    /// </summary>
    public static bool PendingRestart { get; private set; }

    /// <summary>Remembers that the packs are loaded; from here a change needs a restart.</summary>
    internal static void MarkPacksLoaded() => _packsLoaded = true;

    /// <summary>True when <paramref name="code"/> is a well-formed card code.</summary>
    public static bool IsValidCode(string code) =>
        code != null && code.Length == 6 &&
        code.All(c => CodeAlphabet.IndexOf(c) >= 0);

    /// <summary>
    /// Mints a random card code: six characters from the card code alphabet
    /// (digits plus lowercase letters minus i/l/o).
    /// </summary>
    public static string NewCode()
    {
        var bytes = new byte[6];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        // Each random byte is reduced modulo the alphabet length, so any value 0-255 maps to a
        // valid character and the result always passes IsValidCode.
        return new string(bytes.Select(b => CodeAlphabet[b % CodeAlphabet.Length]).ToArray());
    }

    /// <summary>
    /// Classifies a catalogue NPC entry by its role block: dealer, supplier,
    /// police, customer; everything else is townsfolk.
    /// </summary>
    public static string RoleOf(JObject npc)
    {
        if (npc?["dealer"] is JObject) return "dealer";
        if (npc?["supplier"] is JObject) return "supplier";
        if (npc?["police"] is JObject) return "police";
        if (npc?["customer"] is JObject) return "customer";
        return "townsfolk";
    }

    /// <summary>
    /// Imports a file on disk (the single-file path). Read failures come back as
    /// failed results rather than exceptions.
    /// </summary>
    public static CardImportResult ImportFile(string path)
    {
        byte[] png;
        try { png = File.ReadAllBytes(path); }
        catch (Exception e)
        {
            Core.Log?.Warning($"Card import: could not read '{path}': {e.Message}");
            return new CardImportResult
                { Error = CardReadError.NotPng, Message = "Could not read the file: " + e.Message };
        }
        return Import(png, Path.GetFileName(path));
    }

    /// <summary>
    /// The full import pipeline over PNG bytes: parse and verify the card, pick its
    /// code, dedupe by content hash, write the card's files into the Cards pack's
    /// manifest, and ask for a restart when the packs are already loaded. Always
    /// returns a result.
    /// </summary>
    // vaultCode: when valid, the code the card is installed under, ahead of the
    // code its metadata names.
    public static CardImportResult Import(byte[] png, string sourceName, string vaultCode = null)
    {
        var read = CardCodec.Read(png);
        if (!read.Ok)
        {
            Core.Log?.Warning($"Card import '{sourceName}': {read.Error} - {read.Message}");
            return new CardImportResult { Error = read.Error, Message = read.Message };
        }

        try
        {
            lock (Gate) return Install(read, sourceName, vaultCode);
        }
        catch (Exception e)
        {
            Core.Log?.Error($"Card import '{sourceName}' failed: {e}");
            return new CardImportResult
            {
                Error = CardReadError.Invalid,
                Message = "The card could not be installed: " + e.Message,
            };
        }
    }

    /// <summary>The lock-held install of an already-read, verified card.</summary>
    private static CardImportResult Install(CardReadResult read, string sourceName, string vaultCode)
    {
        var c = read.Contents;
        var npc = JObject.Parse(c.NpcJson);
        JObject meta = null;
        if (!string.IsNullOrWhiteSpace(c.MetaJson))
        {
            try { meta = JObject.Parse(c.MetaJson); }
            catch (JsonException e)
            {
                // Meta is optional: a broken optional part never rejects an import of a valid card.
                Core.Log?.Warning($"Card import '{sourceName}': meta.json is not valid JSON ({e.Message}); continuing without it.");
            }
        }

        // The code the card's metadata names, overridden by a valid vault code (and logged).
        string code = meta?.Value<string>("cardId");
        // A valid vault code wins even when the metadata names a different valid code. The log
        // line records both codes, so the renaming can be traced.
        if (IsValidCode(vaultCode) && vaultCode != code)
        {
            Core.Log?.Msg($"Card import '{sourceName}': the card calls itself '{code ?? "(none)"}', NPC Vault lists it as '{vaultCode}'; installing as '{vaultCode}'.");
            code = vaultCode;
        }
        if (!IsValidCode(code))
        {
            // No (valid) metadata code: fall back to the first six of the content
            // hash through the same alphabet mapping minting uses.
            code = new string(Enumerable.Range(0, 6)
                .Select(i => CodeAlphabet[Convert.ToInt32(read.ContentHash.Substring(i * 2, 2), 16)
                    % CodeAlphabet.Length]).ToArray());
            Core.Log?.Msg($"Card import '{sourceName}': no valid card code in meta.json, using '{code}' from its content.");
        }

        var manifest = LoadManifest();
        var npcs = (JArray)manifest["npcs"];
        var name = npc.Value<string>("name") ?? npc.Value<string>("id") ?? code;

        // The same card already installed (same content hash): say so and return
        // the existing entry rather than adding a duplicate.
        foreach (var e in npcs.OfType<JObject>())
        {
            var ext = e["extensions"]?[ExtensionKey] as JObject;
            if (ext?.Value<string>("contentHash") == read.ContentHash)
            {
                var existingCode = ext.Value<string>("code");
                // An older entry may lack the spawn "auto" key, so top the pack
                // copy up before returning (see EnsureAutoSpawn).
                if (EnsureAutoSpawn(e, sourceName)) { SaveManifest(manifest); if (_packsLoaded) PendingRestart = true; }
                Core.Log?.Msg($"Card import '{sourceName}': '{name}' is already installed as card {existingCode}.");
                return new CardImportResult
                {
                    Ok = true, AlreadyInstalled = true, Code = existingCode, Name = name,
                    NpcId = "card_" + existingCode,
                    Message = $"{name} is already installed.",
                };
            }
        }

        // Same card code, different version: replace that entry in place, so the
        // order of entries stays.
        var previous = npcs.OfType<JObject>().FirstOrDefault(
            e => (e["extensions"]?[ExtensionKey] as JObject)?.Value<string>("code") == code);

        // Install the card's image files into the NPC's folder inside the pack.
        var npcDir = Path.Combine(PackDir, code);
        var layersDir = Path.Combine(npcDir, "layers");
        // Every layer name is checked before anything on disk is touched. A bad name throws with
        // the old folder still intact, and Import turns the exception into a failed result.
        foreach (var layerName in c.Layers.Keys)
            if (!IsInsideFolder(layersDir, Path.Combine(layersDir, layerName)))
                throw new InvalidDataException($"Layer file name '{layerName}' does not stay inside the card's layers folder.");
        // The NPC folder is wiped before writing, so files from an older version of the same code
        // don't linger next to the new ones.
        if (Directory.Exists(npcDir)) Directory.Delete(npcDir, true);
        Directory.CreateDirectory(npcDir);
        if (c.Portrait != null)
        {
            File.WriteAllBytes(Path.Combine(npcDir, "portrait.png"), c.Portrait);
            npc["portrait"] = $"{code}/portrait.png";
        }
        else npc.Remove("portrait");
        if (c.Layers.Count > 0)
        {
            Directory.CreateDirectory(Path.Combine(npcDir, "layers"));
            foreach (var l in c.Layers)
                File.WriteAllBytes(Path.Combine(npcDir, "layers", l.Key), l.Value);
        }
        // This must run after the layer files are written and against c.Layers. Entries that point
        // outside "layers/" or at files the card lacks are removed from the array.
        RewriteLayerFiles(npc["appearance"]?["faceLayers"] as JArray, code, c, sourceName);
        RewriteLayerFiles(npc["appearance"]?["bodyLayers"] as JArray, code, c, sourceName);

        // Connections reference other NPCs a single-card pack can't have -
        // drop them on import so a card never writes dangling references.
        if ((npc["relationships"] as JObject)?.Remove("connections") == true)
            Core.Log?.Msg($"Card import '{sourceName}': dropped relationship connections (a card carries one NPC).");

        EnsureAutoSpawn(npc, sourceName);

        var npcId = "card_" + code;
        // The id and saveId are forced to "card_<code>", so the saved identity follows the
        // installed code and never the id inside the card.
        npc["id"] = npcId;
        npc["saveId"] = npcId;

        // Library metadata: which code and hash the entry's files belong to, who
        // the art is credited to, and where the card came from.
        var extensions = npc["extensions"] as JObject ?? new JObject();
        extensions[ExtensionKey] = new JObject
        {
            ["code"] = code,
            ["contentHash"] = read.ContentHash,
            ["creator"] = AuthorOf(meta),
            ["basedOn"] = meta?["basedOn"]?.Type == JTokenType.Object ? meta["basedOn"].Value<string>("code") : null,
            ["importedAt"] = DateTime.UtcNow.ToString("o"),
            ["source"] = sourceName,
        };
        npc["extensions"] = extensions;

        // The card's own "replaces" never applies on import; an update keeps the
        // replaced entry's target.
        npc.Remove("replaces");
        var replaces = previous?.Value<string>("replaces");
        if (!string.IsNullOrEmpty(replaces))
        {
            npc["replaces"] = replaces;
            Core.Log?.Msg($"Card import '{sourceName}': the update keeps replacing '{replaces}'.");
        }
        // Replacing in place keeps the entry's position in the npcs array. The List and load order
        // therefore don't shift on an update.
        if (previous != null) previous.Replace(npc);
        else npcs.Add(npc);

        // The manifest is written only after all files are on disk. If the file writes throw, the
        // manifest still describes the previous state.
        SaveManifest(manifest);
        if (_packsLoaded) PendingRestart = true;

        Core.Log?.Msg($"Card import '{sourceName}': installed '{name}' as card {code} (npc {npcId}, {read.BitsPerChannel}-bit, {c.Layers.Count} layer file(s)){(previous != null ? ", replacing the older version" : "")}.");
        RaiseChanged();
        return new CardImportResult
        {
            Ok = true, Replaced = previous != null, Code = code, Name = name, NpcId = npcId,
            Message = previous != null ? $"{name} was updated." : $"{name} was added.",
        };
    }

    /// <summary>
    /// Who the card's art is credited to: a non-empty <c>credit.author</c>, unless
    /// the card is based on another (basedOn set) - then, as without an author, the
    /// metadata's "creator".
    /// </summary>
    private static string AuthorOf(JObject meta)
    {
        var author = meta?["credit"]?.Type == JTokenType.Object
            ? meta["credit"].Value<string>("author")?.Trim()
            : null;
        // Even when a non-empty author is present, a card with a basedOn object credits the
        // metadata "creator". If there is no meta at all, the result is null.
        if (meta?["basedOn"]?.Type == JTokenType.Object || string.IsNullOrEmpty(author))
            return meta?.Value<string>("creator");
        return author;
    }

    /// <summary>
    /// Rewrites layer entries' "file" ("layers/&lt;name&gt;" inside the card) to the
    /// pack-relative path the layer image actually landed at; entries whose file
    /// was not part of the card are dropped (and warned).
    /// </summary>
    private static void RewriteLayerFiles(JArray layers, string code, CardContents c, string sourceName)
    {
        if (layers == null) return;
        // The loop walks backwards because RemoveAt shifts later indices, and a forward loop would
        // skip the element after each removal.
        for (var i = layers.Count - 1; i >= 0; i--)
        {
            if (layers[i] is not JObject layer) continue;
            var file = layer.Value<string>("file");
            if (string.IsNullOrWhiteSpace(file)) continue;
            // The match is ordinal and case-sensitive: a file given as "Layers/x.png" is treated
            // as outside the card and dropped.
            var rel = file.StartsWith("layers/", StringComparison.Ordinal) ? file["layers/".Length..] : null;
            if (rel != null && c.Layers.ContainsKey(rel))
            {
                layer["file"] = $"{code}/layers/{rel}";
            }
            else
            {
                Core.Log?.Warning($"Card import '{sourceName}': layer file '{file}' is not inside the card - layer dropped.");
                layers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Removes an installed card by its six-character code: the manifest entry and
    /// the NPC's files. Once the packs are loaded, a restart is needed for the game
    /// to notice.
    /// </summary>
    public static bool Remove(string code)
    {
        try
        {
            lock (Gate)
            {
                var manifest = LoadManifest();
                var npcs = (JArray)manifest["npcs"];
                var entry = npcs.OfType<JObject>().FirstOrDefault(
                    e => (e["extensions"]?[ExtensionKey] as JObject)?.Value<string>("code") == code);
                if (entry == null)
                {
                    Core.Log?.Warning($"Card remove: no installed card with code '{code}'.");
                    return false;
                }
                // The entry is detached from the array but stays readable, so the log line below
                // can still read its name.
                entry.Remove();
                SaveManifest(manifest);

                var npcDir = Path.Combine(PackDir, code);
                // The code is checked before building a path to delete. A stored code that isn't
                // well-formed removes only the manifest entry and leaves the files on disk.
                if (IsValidCode(code) && Directory.Exists(npcDir))
                    Directory.Delete(npcDir, true);

                if (_packsLoaded) PendingRestart = true;
                Core.Log?.Msg($"Card remove: removed card {code} ('{entry.Value<string>("name")}').");
            }
            RaiseChanged();
            return true;
        }
        catch (Exception e)
        {
            Core.Log?.Error($"Card remove '{code}' failed: {e}");
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Card targeting: the "replaces" field
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets or clears (<paramref name="vanillaId"/> null) a card's
    /// <c>"replaces"</c> target and releases every other row in any pack aiming at
    /// that target, so a target has exactly one card. Null result on success;
    /// otherwise a failure code ("blocked", "not_found", "failed").
    /// </summary>
    public static string SetReplacement(string code, string vanillaId, out List<ReplacementEntry> superseded)
    {
        superseded = new List<ReplacementEntry>();
        // Whitespace or an empty value counts as clearing the target. A real target is trimmed so
        // comparisons don't depend on padding.
        vanillaId = string.IsNullOrWhiteSpace(vanillaId) ? null : vanillaId.Trim();
        if (vanillaId != null)
        {
            // The block check runs before the lock and before any read. A blocked target never
            // changes a manifest.
            var why = Personnel.Replacements.ReplacementRules.BlockReason(vanillaId);
            if (why != null)
            {
                Core.Log?.Warning($"Card target: '{vanillaId}' is {why} and cannot be replaced.");
                return "blocked";
            }
        }
        try
        {
            lock (Gate)
            {
                var manifest = LoadManifest();
                var entry = ((JArray)manifest["npcs"]).OfType<JObject>().FirstOrDefault(
                    e => (e["extensions"]?[ExtensionKey] as JObject)?.Value<string>("code") == code);
                if (entry == null)
                {
                    Core.Log?.Warning($"Card target: no installed card with code '{code}'.");
                    return "not_found";
                }
                // An unchanged target is compared case-insensitively and returns success without
                // writing, releasing or raising Changed.
                if (string.Equals(entry.Value<string>("replaces"), vanillaId, StringComparison.OrdinalIgnoreCase))
                {
                    Core.Log?.Msg($"Card target: card {code} already {(vanillaId == null ? "adds a new NPC" : "replaces " + vanillaId)}.");
                    return null;
                }
                if (vanillaId != null) entry["replaces"] = vanillaId;
                else entry.Remove("replaces");
                // Writing a target stamps schemaVersion 4 on the Cards manifest, the same version
                // a fresh skeleton gets.
                manifest["schemaVersion"] = 4;
                SaveManifest(manifest);

                // The target's single owner, across ALL packs.
                if (vanillaId != null)
                    superseded = ReleaseTargetLocked(vanillaId, PackFolder, entry.Value<string>("id"));

                if (_packsLoaded) PendingRestart = true;
                Core.Log?.Msg($"Card target: card {code} ('{entry.Value<string>("name")}') now {(vanillaId == null ? "adds a new NPC" : "replaces " + vanillaId)}" +
                    (superseded.Count > 0 ? $"; released {string.Join(", ", superseded.Select(s => $"{s.Pack}/{s.NpcId}"))}." : "."));
            }
            RaiseChanged();
            return null;
        }
        catch (Exception e)
        {
            Core.Log?.Error($"Card target for '{code}' failed: {e}");
            return "failed";
        }
    }

    /// <summary>
    /// Clears <c>"replaces"</c> on every manifest row across the Packs/ root that
    /// targets <paramref name="vanillaId"/>, other than (<paramref name="keepPack"/>,
    /// <paramref name="keepId"/>). Returns the released rows.
    /// </summary>
    public static List<ReplacementEntry> ReleaseTarget(string vanillaId, string keepPack, string keepId)
    {
        try { lock (Gate) return ReleaseTargetLocked(vanillaId, keepPack, keepId); }
        catch (Exception e)
        {
            Core.Log?.Error($"Releasing replacement target '{vanillaId}' failed: {e}");
            return new List<ReplacementEntry>();
        }
    }

    /// <summary>The lock-held cross-pack release.</summary>
    private static List<ReplacementEntry> ReleaseTargetLocked(string vanillaId, string keepPack, string keepId)
    {
        var released = new List<ReplacementEntry>();
        foreach (var (dir, manifestPath, manifest) in PackManifests())
        {
            var changed = false;
            // ToList snapshots the rows so that editing each JObject doesn't disturb the
            // enumeration.
            foreach (var e in ((manifest["npcs"] as JArray) ?? new JArray()).OfType<JObject>().ToList())
            {
                if (!string.Equals(e.Value<string>("replaces"), vanillaId, StringComparison.OrdinalIgnoreCase)) continue;
                // Only the exact pack folder plus NPC id pair is kept; any other row aiming at the
                // same target loses it, including other rows in the same pack.
                if (string.Equals(dir, keepPack, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Value<string>("id"), keepId, StringComparison.OrdinalIgnoreCase)) continue;
                e.Remove("replaces");
                changed = true;
                released.Add(new ReplacementEntry
                {
                    Target = vanillaId,
                    Pack = dir,
                    NpcId = e.Value<string>("id"),
                    Name = e.Value<string>("name"),
                    Code = (e["extensions"]?[ExtensionKey] as JObject)?.Value<string>("code"),
                });
            }
            if (!changed) continue;
            // Only manifests that actually changed are rewritten, through a temp file swap.
            WriteAtomic(manifestPath, manifest.ToString(Formatting.Indented));
            Core.Log?.Msg($"Replacement of '{vanillaId}': pack '{dir}' no longer replaces it.");
        }
        if (released.Count > 0 && _packsLoaded) PendingRestart = true;
        return released;
    }

    /// <summary>Every <c>"replaces"</c> row across the Packs/ root.</summary>
    public static List<ReplacementEntry> Replacements()
    {
        var list = new List<ReplacementEntry>();
        try
        {
            lock (Gate)
            {
                foreach (var (dir, _, manifest) in PackManifests())
                    foreach (var e in ((manifest["npcs"] as JArray) ?? new JArray()).OfType<JObject>())
                    {
                        var target = e.Value<string>("replaces");
                        if (!string.IsNullOrWhiteSpace(target))
                            list.Add(new ReplacementEntry
                            {
                                Target = target.Trim(),
                                Pack = dir,
                                NpcId = e.Value<string>("id"),
                                Name = e.Value<string>("name"),
                                Code = (e["extensions"]?[ExtensionKey] as JObject)?.Value<string>("code"),
                            });
                    }
            }
        }
        catch (Exception e) { Core.Log?.Error("Listing replacements failed: " + e.Message); }
        return list;
    }

    /// <summary>The Packs/ root's subfolders that carry a readable manifest.json.</summary>
    private static IEnumerable<(string Dir, string ManifestPath, JObject Manifest)> PackManifests()
    {
        var root = PackLoader.PacksRoot;
        if (!Directory.Exists(root)) yield break;
        var dirs = Directory.GetDirectories(root);
        // Packs are visited in case-insensitive name order, so the released and listed rows come
        // out in a stable order.
        Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
        foreach (var full in dirs)
        {
            var dir = Path.GetFileName(full);
            // A parked pack is switched off: its manifest is not part of the effective
            // set, so it must not own (or be released of) a replacement target.
            if (PackLoader.IsParked(dir)) continue;
            var manifestPath = Path.Combine(full, "manifest.json");
            if (!File.Exists(manifestPath)) continue;
            JObject manifest = null;
            try { manifest = JObject.Parse(File.ReadAllText(manifestPath)); }
            catch (Exception e)
            {
                Core.Log?.Warning($"Replacements: pack '{dir}' manifest is unreadable ({e.Message}) - skipped.");
            }
            // An unreadable manifest is skipped instead of aborting, so one broken pack doesn't
            // hide the replacement rows of the others.
            if (manifest != null) yield return (dir, manifestPath, manifest);
        }
    }

    /// <summary>Write-then-swap: a failed replace never corrupts the original file.</summary>
    private static void WriteAtomic(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        // File.Replace needs an existing destination. The first write falls back to a move of the
        // temp file.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>One live replacement row: the target it claims, and its owner.</summary>
    public sealed class ReplacementEntry
    {
        public string Target;
        /// <summary>The Packs/ folder that owns the row.</summary>
        public string Pack;
        public string NpcId;
        public string Name;
        public string Code;
    }

    /// <summary>The installed cards, in manifest order, with library metadata.</summary>
    public static List<InstalledCard> List()
    {
        var list = new List<InstalledCard>();
        try
        {
            lock (Gate)
            {
                var npcs = (JArray)LoadManifest()["npcs"];
                foreach (var e in npcs.OfType<JObject>())
                {
                    // Rows without card metadata are not cards and are left out of the list.
                    if (e["extensions"]?[ExtensionKey] is not JObject ext) continue;
                    // A missing or unparsable timestamp leaves ImportedAt at DateTime's default
                    // and doesn't fail the entry.
                    DateTime.TryParse(ext.Value<string>("importedAt"), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var imported);
                    list.Add(new InstalledCard
                    {
                        Code = ext.Value<string>("code"),
                        Name = e.Value<string>("name"),
                        Role = RoleOf(e),
                        Creator = ext.Value<string>("creator"),
                        ContentHash = ext.Value<string>("contentHash"),
                        NpcId = e.Value<string>("id"),
                        ImportedAt = imported,
                        BasedOn = ext.Value<string>("basedOn"),
                        Source = ext.Value<string>("source"),
                        Replaces = e.Value<string>("replaces"),
                    });
                }
            }
        }
        catch (Exception e) { Core.Log?.Error("Card list: could not read the Cards pack manifest: " + e.Message); }
        return list;
    }

    /// <summary>
    /// Drains <see cref="ImportDir"/>: imports every PNG there, then moves each file
    /// to "Done" or "Failed" inside the folder.
    /// </summary>
    internal static void ImportDropFolder()
    {
        var dir = ImportDir;
        try
        {
            Directory.CreateDirectory(dir);
            var files = Directory.GetFiles(dir, "*.png");
            // An empty drop folder returns before the summary, so nothing is logged when there was
            // nothing to do.
            if (files.Length == 0) return;
            // Files are imported in name order, so when two files share a code the later name's
            // version is the one that stays installed.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            var installed = 0;
            var failed = 0;
            foreach (var file in files)
            {
                var result = ImportFile(file);
                if (result.Ok) installed++; else failed++;
                // Each file is moved away whatever the result, so the next drain never retries it.
                // A failed move is only logged, and that file is imported again on the next pass.
                MoveTo(file, Path.Combine(dir, result.Ok ? "Done" : "Failed"));
            }
            Core.Log?.Msg($"Card drop folder: {installed} installed, {failed} rejected ({dir}).");
        }
        catch (Exception e)
        {
            Core.Log?.Error($"Card drop folder '{dir}' failed: " + e.Message);
        }
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Gives an NPC whose spawn block lacks an "auto" key <c>"auto": true</c>, so it
    /// joins the world. Returns whether the entry changed (callers that refresh an
    /// installed copy must save).
    /// </summary>
    private static bool EnsureAutoSpawn(JObject npc, string sourceName)
    {
        // An explicit "auto" is kept even when it is false. Only a missing key is filled in, and
        // an NPC with no spawn object is left alone.
        if (npc["spawn"] is not JObject spawn || spawn["auto"] != null) return false;
        spawn["auto"] = true;
        Core.Log?.Msg($"Card import '{sourceName}': the spawn point has no \"auto\"; set it so the NPC joins the world.");
        return true;
    }

    /// <summary>True when <paramref name="path"/> resolves to a location below <paramref name="folder"/>.</summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        // The folder path is normalized to end in exactly one separator. Without that, a sibling
        // such as "layersX" would pass a plain prefix test.
        var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Moves a drained drop-folder file, renaming on collision. Never throws.</summary>
    private static void MoveTo(string file, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, Path.GetFileName(file));
            if (File.Exists(destination))
                destination = Path.Combine(folder,
                    Path.GetFileNameWithoutExtension(file) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            File.Move(file, destination);
        }
        catch (Exception e)
        {
            Core.Log?.Warning($"Card drop folder: could not move '{file}' to '{folder}': {e.Message}");
        }
    }

    /// <summary>
    /// Reads Packs/Cards/manifest.json, or a fresh skeleton when absent; either way
    /// the result carries an "npcs" array.
    /// </summary>
    private static JObject LoadManifest()
    {
        var path = Path.Combine(PackDir, "manifest.json");
        // A manifest that exists but doesn't parse throws here instead of falling back to the
        // skeleton. Callers catch it, so a corrupt manifest is never silently overwritten by an
        // empty one.
        var manifest = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        if (manifest == null)
        {
            manifest = new JObject
            {
                ["name"] = PackFolder,
                ["author"] = "NPC cards",
                ["schemaVersion"] = 4,
                ["packId"] = "cards",
            };
        }
        // A manifest with a missing or non-array "npcs" value gets an empty array, so callers can
        // always cast to JArray.
        if (manifest["npcs"] is not JArray)
            manifest["npcs"] = new JArray();
        return manifest;
    }

    /// <summary>
    /// Writes the manifest by the usual write-to-tmp-then-replace dance, so a
    /// failed replace never corrupts the manifest.
    /// </summary>
    private static void SaveManifest(JObject manifest)
    {
        Directory.CreateDirectory(PackDir);
        var path = Path.Combine(PackDir, "manifest.json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, manifest.ToString(Formatting.Indented));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    private static void RaiseChanged()
    {
        // A handler exception is logged and swallowed, so a listener can't turn a completed import
        // or removal into a reported failure.
        try { Changed?.Invoke(); }
        catch (Exception e) { Core.Log?.Warning("CardLibrary.Changed handler threw: " + e.Message); }
    }
}
