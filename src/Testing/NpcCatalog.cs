using Newtonsoft.Json;

namespace Personnel.Testing;

/// <summary>
/// Writes the catalogue of NPC ids the in-game suite pools from
/// (Personify/World/npcs.json in the game's user data directory).
/// <para>
/// It is recorded by the game itself once the save has loaded: every NPC the registry
/// holds, with its id, name, region, role and source.
/// </para>
/// </summary>
public static class NpcCatalog
{
    /// <summary>
    /// Field names are the JSON keys of npcs.json.
    /// </summary>
    public sealed class Entry
    {
        public string id;
        public string name;
        public string region;
        public string role; // dealer | supplier | customer | ""
        public string source; // personnel | mod | vanilla
    }

    public sealed class Catalog
    {
        public string gameVersion;
        public System.DateTime writtenUtc;
        public System.Collections.Generic.List<Entry> npcs = new System.Collections.Generic.List<Entry>();
    }

    /// <summary>The catalogue file in the Personify diagnostics directory.</summary>
    public static string FilePath =>
        System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory,
            "Personify", "World", "npcs.json");

    /// <summary>
    /// Keeps repeated Main scene loads from stacking writers; cleared on every exit path of the
    /// coroutine.
    /// </summary>
    private static bool _pending;

    /// <summary>A scene the save has loaded into — catalogue after the world settles.</summary>
    internal static void OnSceneInitialized(string sceneName)
    {
        // Only the "Main" scene starts a catalogue.
        if (sceneName != "Main" || _pending)
        {
            return;
        }
        _pending = true;
        MelonLoader.MelonCoroutines.Start(WriteWhenSettled());
    }

    private static System.Collections.IEnumerator WriteWhenSettled()
    {
        // IsGameLoaded is the definition of "the save is up".
        float until = UnityEngine.Time.realtimeSinceStartup + 180f;
        while (UnityEngine.Time.realtimeSinceStartup < until && (
                   !Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.InstanceExists
                   || !Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.IsGameLoaded))
        {
            yield return new UnityEngine.WaitForSeconds(1f);
        }
        // The loop also ends on timeout, so the loaded state is checked again here.
        if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.InstanceExists
            || !Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.IsGameLoaded)
        {
            Core.Log?.Warning("npc catalog: the save did not finish loading within 180 s - catalog not written.");
            _pending = false;
            yield break;
        }
        // The registry keeps growing for a beat after the flag (late spawns).  Require
        // the count to hold still for three seconds, not Write the moment the flag
        // appears — two recordings captured at different moments are not comparable.
        int last = -1;
        int stable = 0;
        until = UnityEngine.Time.realtimeSinceStartup + 60f;
        // With 1 s polls, stable reaches 3 only after four equal readings in a row. The first
        // reading never matches the -1 start. After 60 s the catalogue is written regardless.
        while (UnityEngine.Time.realtimeSinceStartup < until && stable < 3)
        {
            yield return new UnityEngine.WaitForSeconds(1f);
            // A missing registry counts as 0, which can itself read as stable.
            int count = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry?.Count ?? 0;
            stable = count == last ? stable + 1 : 0;
            last = count;
        }
        _pending = false;
        Write();
    }

    /// <summary>Writes the catalogue from the live NPC registry.  True on success.</summary>
    public static bool Write()
    {
        var catalog = new Catalog { gameVersion = UnityEngine.Application.version, writtenUtc = System.DateTime.UtcNow };
        int skipped = 0;
        // Template candidates: registry NPCs that are neither Personnel's own
        // (NpcRegistry) nor another mod's.
        var templates = new System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC>();
        try
        {
            // The first NPC with a given id wins; later case-insensitive duplicates are counted as
            // skipped and left out of the catalogue.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var mods = ModNpcIds();
            // The registry's Il2Cpp enumerator is driven by a while-MoveNext loop.
            var enumerator = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var npc = enumerator.Current;
                if (npc == null || string.IsNullOrWhiteSpace(npc.ID) || !seen.Add(npc.ID))
                {
                    skipped++;
                    continue;
                }
                // Example: "" + " " + "Smith" trims to "Smith"; when both names are empty the id
                // is used instead.
                string name = (npc.FirstName + " " + npc.LastName).Trim();
                bool personnel = Personnel.Registration.NpcRegistry.TryGet(npc.ID, out _);
                if (!personnel && !mods.Contains(npc.ID))
                {
                    templates.Add(npc);
                }
                catalog.npcs.Add(new Entry
                {
                    id = npc.ID,
                    name = name.Length > 0 ? name : npc.ID,
                    region = npc.Region.ToString(),
                    role = npc.GetComponent<Il2CppScheduleOne.Economy.Dealer>() != null ? "dealer"
                         : npc.GetComponent<Il2CppScheduleOne.Economy.Supplier>() != null ? "supplier"
                         : npc.GetComponent<Il2CppScheduleOne.Economy.Customer>() != null ? "customer" : "",
                    source = personnel ? "personnel" : (mods.Contains(npc.ID) ? "mod" : "vanilla"),
                });
            }
            // Sorted by display name so two catalogues can be compared line by line; the
            // registry's own order is not kept.
            catalog.npcs.Sort((a, b) => string.Compare(a.name, b.name, System.StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("npc catalog: reading the NPC registry failed (" + e.GetType().Name + ": " + e.Message + ").");
            return false;
        }
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(catalog, Formatting.Indented));
            Core.Log?.Msg($"npc catalog: {catalog.npcs.Count} NPC(s) written to {FilePath} ({skipped} skipped: empty or duplicate id).");
            // The overall result follows the template write, so true means both files were
            // written.
            return TemplateCatalog.Write(templates);
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("npc catalog could not be written (" + e.Message + ").");
            return false;
        }
    }

    /// <summary>
    /// Ids of third-party NPCs S1API knows about — live S1API NPC wrapper objects
    /// that came out of a concrete mod subclass.  Walking
    /// <see cref="S1API.Entities.NPC.All"/> live keeps this in sync with whatever is
    /// actually loaded this session.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> ModNpcIds()
    {
        var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var s1 in S1API.Entities.NPC.All)
        {
            try
            {
                // A wrapper whose runtime type is not S1API.Entities.NPC itself is a
                // concrete mod subclass; plain wrappers are skipped.
                if (s1 != null && s1.GetType() != typeof(S1API.Entities.NPC)
                    && !string.IsNullOrEmpty(s1.ID))
                {
                    ids.Add(s1.ID);
                }
            }
            catch (System.Exception e)
            {
                // A wrapper that throws is left out of the set, so its NPC is labelled vanilla and
                // may become a template.
                Core.Log?.Warning("npc catalog: reading a mod NPC wrapper failed (" + e.GetType().Name + ") - it counts as vanilla.");
            }
        }
        return ids;
    }
}
