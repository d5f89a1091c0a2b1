// Stand-in for the game's console, singletons and save loading (the game itself can't be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// Only teleport and settimescale are known here. Any other command that the game's console
    /// would run is logged as unknown and does nothing.
    /// </summary>
    public static class Console
    {
        // The game's commands by first word; each gets the whole word list.
        public static readonly Dictionary<string, Action<List<string>>> Commands = new Dictionary<string, Action<List<string>>>(StringComparer.OrdinalIgnoreCase)
        {
            ["teleport"] = Teleport,
            ["settimescale"] = SetTimeScale,
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(Il2CppSystem.Collections.Generic.List<string> args)
        {
            if (args == null || args.Count == 0) return;
            var words = new List<string>();
            for (var i = 0; i < args.Count; i++) words.Add(args[i]);
            if (!Commands.TryGetValue(words[0], out var run))
            {
                Debug.Log($"Console: unknown command '{words[0]}'");
                return;
            }
            Debug.Log($"Console: ran '{string.Join(" ", words)}'");
            run(words);
        }

        private static void Teleport(List<string> words)
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (words.Count < 4 || movement == null
                || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                Debug.LogWarning("Console: usage 'teleport x y z' (needs a local player)");
                return;
            }
            movement.Teleport(new Vector3(x, y, z), movement.transform.rotation, false);
        }

        private static void SetTimeScale(List<string> words)
        {
            if (words.Count > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale >= 0f)
                Time.timeScale = scale;
            else Debug.LogWarning("Console: usage 'settimescale value'");
        }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // The live instance of T: set when it wakes, cleared when it is destroyed.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;

        protected override void Awake() => Instance = (T)this;

        protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; protected set; }

        protected override void Awake() => Instance = (T)this;

        protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class SaveInfo : Il2CppSystem.Object
    {
        public SaveInfo(string savePath, int saveSlotNumber, string organisationName)
        {
            SavePath = savePath;
            SaveSlotNumber = saveSlotNumber;
            OrganisationName = organisationName;
        }

        public string SavePath { get; }
        public int SaveSlotNumber { get; }
        public string OrganisationName { get; }
    }

    public sealed class LoadManager : Singleton<LoadManager>
    {
        // Host settings: the folder holding SaveGame_N/ (each with an optional Game.json naming the
        // organisation), and the hook StartGame hands a save to so the host loads Main with it.
        public static string SavesFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Saves");
        public static Action<SaveInfo> StartGameRequested;

        public static Il2CppReferenceArray<SaveInfo> SaveGames { get; private set; } = new SaveInfo[0];

        public bool IsGameLoaded { get; set; }
        public bool IsLoading { get; set; }
        public string LoadedGameFolderPath { get; set; }

        public void RefreshSaveInfo()
        {
            var saves = new List<SaveInfo>();
            if (Directory.Exists(SavesFolder))
                foreach (var dir in Directory.GetDirectories(SavesFolder, "SaveGame_*"))
                    if (int.TryParse(Path.GetFileName(dir).Substring("SaveGame_".Length), out var slot))
                        saves.Add(new SaveInfo(dir, slot, OrganisationOf(dir)));
            saves.Sort((a, b) => a.SaveSlotNumber.CompareTo(b.SaveSlotNumber));
            SaveGames = saves.ToArray();
        }

        private static string OrganisationOf(string dir)
        {
            var file = Path.Combine(dir, "Game.json");
            try
            {
                if (!File.Exists(file)) return "";
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                return doc.RootElement.TryGetProperty("OrganisationName", out var name) ? name.GetString() ?? "" : "";
            }
            catch (JsonException) { return ""; }
        }

        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSaveDuringLoad = true)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            // Loading is handed to StartGameRequested, and the call throws when no hook is set.
            // The game's LoadManager loads the save and its scene itself.
            if (StartGameRequested == null) throw new InvalidOperationException("nothing is set up to load a save");
            if (IsLoading && !allowLoadStacking) throw new InvalidOperationException("a save is already loading");
            LoadedGameFolderPath = info.SavePath;
            IsGameLoaded = false;
            IsLoading = true;
            Debug.Log($"Loading save {info.SaveSlotNumber} ('{info.OrganisationName}') from {info.SavePath}");
            StartGameRequested(info);
        }
    }
}
