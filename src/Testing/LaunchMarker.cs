using HarmonyLib;
using Newtonsoft.Json;

namespace Personnel.Testing;

/// <summary>
/// The handoff of the in-game test suite across a game restart.
/// <para>
/// <see cref="Write"/> leaves a marker (save slot + NPC id); <see cref="RestartGame"/>
/// starts a fresh game instance and quits this one; <see cref="OnSceneInitialized"/>
/// consumes the marker once the main menu is up, loads that save (the vanilla
/// <c>LoadManager.StartGame</c> path) and — when an NPC is named — places the player
/// beside that NPC once the save has settled.
/// </para>
/// </summary>
public static class LaunchMarker
{
    // A marker that somehow outlived a crashed run must not yank the next manual start
    // into a save — ignore anything older than this.
    private static readonly System.TimeSpan MaxAge = System.TimeSpan.FromMinutes(10);

    /// <summary>
    /// Field names are the JSON keys of launch.json; renaming one makes markers written before the
    /// change read back as default values.
    /// </summary>
    public sealed class Marker
    {
        public int saveSlot;
        /// <summary>
        /// Null is stored as "" so the reader only has to test for blank.
        /// </summary>
        public string npcId; // "" = load only, no scenario
        public System.DateTime createdUtc;
    }

    /// <summary>The one file the whole handoff runs through.</summary>
    public static string FilePath =>
        System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory,
            "Personnel", "launch.json");

    /// <summary>
    /// Leaves the marker the next menu start acts on.
    /// </summary>
    public static bool Write(int saveSlot, string npcId)
    {
        try
        {
            // The Personnel folder may not exist on a first run; WriteAllText does not create
            // directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            var marker = new Marker { saveSlot = saveSlot, npcId = npcId ?? "", createdUtc = System.DateTime.UtcNow };
            System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(marker, Formatting.Indented));
            Core.Log?.Msg($"launch marker written: save {saveSlot}, npc '{npcId}' -> {FilePath}");
            return true;
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("launch marker could not be written (" + e.Message + ").");
            return false;
        }
    }

    /// <summary>
    /// Starts a fresh instance of this game — the same executable with the same
    /// arguments — and then quits this one.
    /// </summary>
    public static bool RestartGame()
    {
        try
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var exe = process.MainModule?.FileName;
            if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe))
            {
                Core.Log?.Error("restart: own executable not found ('" + exe + "').");
                return false;
            }
            // Only the game's own arguments — the path is the new argv[0].
            var args = System.Environment.GetCommandLineArgs();
            // argv[0] is the executable itself and is dropped. Each other argument is handed on
            // whole, so one containing a space arrives as one; the joined text is only logged.
            var rest = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "";
            var started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, System.Linq.Enumerable.Skip(args, 1))
            {
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                UseShellExecute = false,
            });
            if (started == null)
            {
                Core.Log?.Error("restart: the new game process did not start.");
                return false;
            }
            Core.Log?.Msg($"restart: pid {started.Id} started from pid {process.Id}: '{exe}' {rest}");
            // Quit comes only after the new process has started, so a failed start leaves this
            // game running.
            UnityEngine.Application.Quit();
            return true;
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("restart failed (" + e.GetType().Name + ": " + e.Message + ").");
            return false;
        }
    }

    /// <summary>The fresh game's end of the handoff.</summary>
    internal static void OnSceneInitialized(string sceneName)
    {
        // Only the menu scene acts, and _running keeps a second menu load during a run from
        // starting a second coroutine.
        if (sceneName != "Menu" || _running)
        {
            return;
        }
        if (!System.IO.File.Exists(FilePath))
        {
            return;
        }
        Marker marker;
        try
        {
            marker = JsonConvert.DeserializeObject<Marker>(System.IO.File.ReadAllText(FilePath));
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("launch marker unreadable (" + e.Message + ") - deleted.");
            TryDelete();
            return;
        }
        // Deleted before the checks below, so a rejected or stale marker can never fire on a later
        // start either.
        TryDelete(); // consumed exactly once — the next start is a normal start
        // Slot 0, or a marker whose JSON lacks saveSlot (which deserializes to 0), is treated as
        // no slot.
        if (marker == null || marker.saveSlot <= 0)
        {
            Core.Log?.Warning("launch marker has no save slot - ignored.");
            return;
        }
        // Example: a marker written at 12:00 is still honoured at 12:09 and ignored at 12:11.
        if (System.DateTime.UtcNow - marker.createdUtc > MaxAge)
        {
            Core.Log?.Warning($"launch marker from {marker.createdUtc:u} is older than {MaxAge.TotalMinutes} min - ignored.");
            return;
        }
        // Set before the coroutine starts; every exit path of Run clears it again.
        _running = true;
        MelonLoader.MelonCoroutines.Start(Run(marker));
    }

    private static bool _running;

    private static System.Collections.IEnumerator Run(Marker m)
    {
        // The menu's save list settles after startup.
        Il2CppScheduleOne.Persistence.SaveInfo save = null;
        // Up to 30 s of 0.5 s polls (about 60 tries) for the slot to appear in the save list.
        float until = UnityEngine.Time.realtimeSinceStartup + 30f;
        while (save == null && UnityEngine.Time.realtimeSinceStartup < until)
        {
            yield return new UnityEngine.WaitForSeconds(0.5f);
            save = FindSave(m.saveSlot);
        }
        if (save == null)
        {
            Core.Log?.Error($"launch: save slot {m.saveSlot} not found - staying in the menu.");
            _running = false;
            yield break;
        }
        Core.Log?.Msg($"launch: loading save {m.saveSlot} ('{save.OrganisationName}').");
        try
        {
            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>
                .Instance.StartGame(save, false, true);
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("launch: StartGame failed (" + e.Message + ").");
            _running = false;
            yield break;
        }
        if (string.IsNullOrWhiteSpace(m.npcId))
        {
            // Nothing more runs after the load, so the flag is released here.
            _running = false; // a load-only launch — the player wanted the save, not a scenario
            yield break;
        }
        // Wait for the loaded world and the local player, then find the named NPC.
        until = UnityEngine.Time.realtimeSinceStartup + 180f;
        // Both conditions must hold: the load flag alone can be true before the local player
        // exists. After 180 s the NPC search runs anyway.
        while (UnityEngine.Time.realtimeSinceStartup < until && (
                   !Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>
                       .Instance.IsGameLoaded
                   || Il2CppScheduleOne.PlayerScripts.Player.Local == null))
        {
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }
        Il2CppScheduleOne.NPCs.NPC npc = null;
        until = UnityEngine.Time.realtimeSinceStartup + 60f;
        while (npc == null && UnityEngine.Time.realtimeSinceStartup < until)
        {
            npc = FindNpc(m.npcId);
            if (npc == null)
            {
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }
        }
        // Cleared before the settle wait, so a new menu start can take a fresh marker even while
        // this teleport is still pending.
        _running = false;
        if (npc == null)
        {
            Core.Log?.Error("launch: NPC '" + m.npcId + "' is not in the world - player stays at the save position.");
            yield break; // nothing to stand next to
        }
        // Wait until the NPC's position is away from the world origin and has stopped
        // changing, then place the player next to where the NPC really is.
        var last = npc.transform.position;
        float stableSince = -1f;
        until = UnityEngine.Time.realtimeSinceStartup + 45f;
        while (UnityEngine.Time.realtimeSinceStartup < until)
        {
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // Unity's overloaded == reports a destroyed NPC as null even though the reference is
            // held.
            if (npc == null)
            {
                Core.Log?.Error("launch: NPC '" + m.npcId + "' vanished before the teleport.");
                yield break;
            }
            var now = npc.transform.position;
            // 25 = 5 m squared away from the origin; 4 = under 2 m of movement per 0.5 s poll.
            // Example: (3,0,4) has sqrMagnitude 25 and still counts as at the origin.
            if (now.sqrMagnitude > 25f && (now - last).sqrMagnitude < 4f)
            {
                if (stableSince < 0f)
                {
                    stableSince = UnityEngine.Time.realtimeSinceStartup;
                }
                else if (UnityEngine.Time.realtimeSinceStartup - stableSince >= 1f)
                {
                    // Needs at least two stable polls about 1 s apart.
                    break; // off the origin and standing still
                }
            }
            else
            {
                // Any jump or return toward the origin restarts the 1 s stability window.
                stableSince = -1f; // still at the origin, or still settling
            }
            last = now;
        }
        if (npc.transform.position.sqrMagnitude <= 25f)
        {
            Core.Log?.Warning("launch: NPC '" + m.npcId + "' is still at the world origin after 45 s - teleporting anyway.");
        }
        TeleportNextTo(npc);
    }

    private static void TeleportNextTo(Il2CppScheduleOne.NPCs.NPC npc)
    {
        try
        {
            var movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
            if (movement == null || Il2CppScheduleOne.PlayerScripts.Player.Local == null)
            {
                Core.Log?.Error("launch: no local player to move.");
                return;
            }
            // 2 m in front of the NPC, facing it.
            var at = npc.transform;
            // 0.1 m lift keeps the player from being placed into the ground.
            var target = at.position + at.forward * 2f + UnityEngine.Vector3.up * 0.1f;
            var toNpc = at.position - target;
            toNpc.y = 0f;
            // Height is flattened so the player only turns horizontally; a near-zero vector would
            // make LookRotation degenerate, so identity is used instead.
            var facing = toNpc.sqrMagnitude > 0.01f ? UnityEngine.Quaternion.LookRotation(toNpc) : UnityEngine.Quaternion.identity;
            movement.Teleport(target, facing, false);
            Core.Log?.Msg($"launch: player placed next to '{npc.ID}' at {target}.");
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("launch: teleport failed (" + e.Message + ").");
        }
    }

    private static Il2CppScheduleOne.Persistence.SaveInfo FindSave(int slot)
    {
        try
        {
            if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.InstanceExists)
            {
                return null;
            }
            // The save list is refreshed on every poll, so saves that appear later are still
            // found.
            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.RefreshSaveInfo();
            var games = Il2CppScheduleOne.Persistence.LoadManager.SaveGames;
            if (games == null)
            {
                return null;
            }
            foreach (var g in games)
            {
                if (g != null && g.SaveSlotNumber == slot)
                {
                    return g;
                }
            }
        }
        catch (System.Exception e)
        {
            Core.Log?.Warning("launch: reading the save list failed (" + e.Message + ") - retrying.");
        }
        return null;
    }

    private static Il2CppScheduleOne.NPCs.NPC FindNpc(string id)
    {
        // The registry's Il2Cpp enumerator is driven by hand.
        var e = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.GetEnumerator();
        while (e.MoveNext())
        {
            var npc = e.Current;
            // Ids match case-insensitively, the same as in the catalogue.
            if (npc != null && string.Equals(npc.ID, id, System.StringComparison.OrdinalIgnoreCase))
            {
                return npc;
            }
        }
        return null;
    }

    private static void TryDelete()
    {
        try
        {
            System.IO.File.Delete(FilePath);
        }
        catch (System.Exception e)
        {
            Core.Log?.Warning("launch marker could not be deleted (" + e.Message + ").");
        }
    }
}
