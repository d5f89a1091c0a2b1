// The host stand-in's loop (for MelonLoader and the game): loads the mod, plays the Menu and Main scenes, runs frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Threading;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Personnel.Host;

/// <summary>
/// One run of the game with the mod. <see cref="Start"/> loads the mod and the menu (and the save of --save);
/// <see cref="Run"/> plays frames at real-time pace, <see cref="RunFrames"/> and <see cref="RunUntil"/> play
/// them without waiting (for tests). A new Runner's Start ends the previous one's scenes.
/// </summary>
public sealed class Runner
{
    public const float FrameSeconds = 1f / 60f;

    // Frames between the NPCs' initialization and the save counting as loaded.
    private const int LoadFrames = 10;

    // The loader's own lines, as MelonLoader prints them.
    private static readonly MelonLogger.Instance Log = new("MelonLoader");
    private static readonly HashSet<Assembly> Patched = new();
    private static Runner _current;

    private readonly ConcurrentQueue<string> _input = new();
    private readonly List<GameObject> _persistent = new();
    private Scene _scene;
    private Town _town;
    private SaveInfo _requested, _loading;
    private int _initializeAt = -1, _loadedAt = -1;

    /// <summary>A run in <paramref name="gameDir"/>; args: --save N, --lobby ID, --lobby-host.</summary>
    public Runner(string gameDir, params string[] args)
    {
        GameDir = Path.GetFullPath(gameDir);
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--save" && int.TryParse(value, out var slot)) { Save = slot; i++; }
            else if (args[i] == "--lobby" && ulong.TryParse(value, out var lobby)) { LobbyId = lobby; i++; }
            else if (args[i] == "--lobby-host") LobbyHost = true;
            else throw new ArgumentException($"Unknown or incomplete argument '{args[i]}'.");
        }
    }

    public string GameDir { get; }
    public int? Save { get; }
    public ulong? LobbyId { get; }
    public bool LobbyHost { get; }
    public MelonMod Mod { get; private set; }
    public string SceneName => _scene.isLoaded ? _scene.name : null;
    public bool Stopped { get; private set; }

    public void Start()
    {
        _current?.Shutdown();
        _current = this;
        Application.QuitRequested = false;
        Time.timeScale = 1f;
        InstanceFinder.IsServer = true;
        MelonEnvironment.GameRootDirectory = GameDir;
        MelonEnvironment.UserDataDirectory = Path.Combine(GameDir, "UserData");
        LoadManager.SavesFolder = Path.Combine(GameDir, "Saves");
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        EnsureSave();
        Log.Msg("Game folder: " + GameDir);
        Town.RegisterAssets();
        LoadMod();
        LoadMenu();
        if (Save is { } slot) StartSave(slot);
    }

    /// <summary>A console line; it reaches the game console at the start of the next frame (any thread).</summary>
    public void Submit(string line) => _input.Enqueue(line);

    public void RunFrames(int frames)
    {
        for (var i = 0; i < frames && !Stopped; i++) Frame(FrameSeconds);
    }

    /// <summary>Plays frames until <paramref name="done"/> holds; false when it still does not after maxFrames.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames = 3600)
    {
        for (var i = 0; i < maxFrames && !Stopped && !done(); i++) Frame(FrameSeconds);
        return done();
    }

    /// <summary>Frames at real-time pace (about 60 a second) until 'quit' or the game quits.</summary>
    public void Run()
    {
        var clock = Stopwatch.StartNew();
        var last = -1.0;
        while (!Stopped)
        {
            var start = clock.Elapsed.TotalSeconds;
            Frame(last < 0 ? FrameSeconds : (float)Math.Min(start - last, 1.0 / 3.0));
            last = start;
            var rest = FrameSeconds - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
    }

    internal static void Call(Action action)
    {
        try { action(); }
        catch (Exception e) { Log.Error(e.ToString()); }
    }

    private void Frame(float seconds)
    {
        while (!Stopped && _input.TryDequeue(out var line)) Command(line);
        if (Stopped) return;
        Time.AdvanceFrame(seconds);
        MelonCoroutines.Pump();
        Call(Mod.OnUpdate);
        AdvanceLoad();
        if (Application.QuitRequested) Stop("the game quit");
    }

    // The game console gets the line as its native word list, so the mod's Harmony prefix sees it first.
    private void Command(string line)
    {
        var words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (words.Length == 1 && string.Equals(words[0], "quit", StringComparison.OrdinalIgnoreCase))
        {
            Stop("quit typed");
            return;
        }
        var args = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var word in words) args.Add(word);
        Call(() => Il2CppScheduleOne.Console.SubmitCommand(args));
    }

    private void Stop(string reason)
    {
        Stopped = true;
        Log.Msg("Host stopping: " + reason + ".");
    }

    /// <summary>Ends the run: its scenes and persistent objects go (the next Runner's Start does this too).</summary>
    public void Shutdown()
    {
        if (_current == this) _current = null;
        Stopped = true;
        if (_scene.isLoaded) SceneManager.UnloadScene(_scene);
        foreach (var go in _persistent) Object.Destroy(go);
        LoadManager.StartGameRequested = null;
    }

    // A fresh game folder gets one save so --save 1 works.
    private static void EnsureSave()
    {
        Directory.CreateDirectory(LoadManager.SavesFolder);
        if (Directory.GetDirectories(LoadManager.SavesFolder, "SaveGame_*").Length > 0) return;
        var first = Directory.CreateDirectory(Path.Combine(LoadManager.SavesFolder, "SaveGame_1")).FullName;
        File.WriteAllText(Path.Combine(first, "Game.json"), "{\n  \"GameVersion\": \"" + Application.version + "\",\n  \"OrganisationName\": \"Westside Supply\"\n}\n");
    }

    // As MelonLoader does: the assembly in the host's folder that carries a MelonInfo is the mod; its Harmony
    // patches are applied (once per process), then it is initialized.
    private void LoadMod()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            if (!HasMelonInfo(file)) continue;
            var assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Log.Msg($"Loading mod '{info.Name}' v{info.Version} by {info.Author} ({Path.GetFileName(file)})");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            if (Patched.Add(assembly)) new Harmony(assembly.FullName).PatchAll(assembly);
            Call(Mod.OnInitializeMelon);
            return;
        }
        throw new InvalidOperationException("No assembly with a MelonInfo in " + AppContext.BaseDirectory);
    }

    // Reads the assembly attributes from the file's metadata, so other assemblies are never loaded.
    private static bool HasMelonInfo(string file)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(file));
            if (!pe.HasMetadata) return false;
            var md = pe.GetMetadataReader();
            if (!md.IsAssembly) return false;
            foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
            {
                var ctor = md.GetCustomAttribute(handle).Constructor;
                if (ctor.Kind != HandleKind.MemberReference) continue;
                var type = md.GetMemberReference((MemberReferenceHandle)ctor).Parent;
                if (type.Kind == HandleKind.TypeReference
                    && md.GetString(md.GetTypeReference((TypeReferenceHandle)type).Name) == nameof(MelonInfoAttribute)) return true;
            }
        }
        catch (BadImageFormatException) { }
        return false;
    }

    // The menu: the persistent managers (saves, lobby, network) and the menu's own objects.
    private void LoadMenu()
    {
        _scene = SceneManager.CreateScene("Menu");
        SceneManager.SetActiveScene(_scene);
        var load = Persistent("@LoadManager").AddComponent<LoadManager>();
        var lobby = Persistent("@Lobby").AddComponent<Lobby>();
        Persistent("@NetworkManager").AddComponent<NetworkManager>();
        new GameObject("MainMenu");
        LoadManager.StartGameRequested = save => _requested = save;
        load.RefreshSaveInfo();
        Debug.Log($"Menu: {LoadManager.SaveGames.Length} save(s) in {LoadManager.SavesFolder}");
        if (LobbyId is { } id)
        {
            lobby.JoinSteamLobby(id, LobbyHost);
            Debug.Log($"Steam lobby {id} joined as {(LobbyHost ? "host" : "client")}");
        }
        Call(() => Mod.OnSceneWasLoaded(0, "Menu"));
        Call(() => Mod.OnSceneWasInitialized(0, "Menu"));
    }

    private GameObject Persistent(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        _persistent.Add(go);
        return go;
    }

    private static void StartSave(int slot)
    {
        foreach (var save in LoadManager.SaveGames)
            if (save.SaveSlotNumber == slot)
            {
                Call(() => LoadManager.Instance.StartGame(save));
                return;
            }
        Log.Error($"--save {slot}: no SaveGame_{slot} in {LoadManager.SavesFolder}; staying in the menu.");
    }

    // StartGame's save loads over the next frames: the Main scene and its town, then initialization and the
    // NPCs' data, then (a few frames later) the loaded flag.
    private void AdvanceLoad()
    {
        if (_requested != null)
        {
            _loading = _requested;
            _requested = null;
            SceneManager.UnloadScene(_scene);
            _scene = SceneManager.CreateScene("Main");
            SceneManager.SetActiveScene(_scene);
            _town = Town.Build();
            Debug.Log($"Scene 'Main' loaded: {_town.Npcs.Count} NPC(s)");
            Call(() => Mod.OnSceneWasLoaded(1, "Main"));
            _initializeAt = Time.frameCount + 1;
            _loadedAt = -1;
        }
        else if (_initializeAt >= 0 && Time.frameCount >= _initializeAt)
        {
            _initializeAt = -1;
            Call(() => Mod.OnSceneWasInitialized(1, "Main"));
            _town.InitializeNpcs();
            _loadedAt = Time.frameCount + LoadFrames;
        }
        else if (_loadedAt >= 0 && Time.frameCount >= _loadedAt)
        {
            _loadedAt = -1;
            var load = LoadManager.Instance;
            load.IsLoading = false;
            load.IsGameLoaded = true;
            load.LoadedGameFolderPath = _loading.SavePath;
            Debug.Log($"Save {_loading.SaveSlotNumber} loaded");
        }
    }
}
