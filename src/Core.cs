/*
 * Entry point that MelonLoader calls. Initialization sets the shared logger first, since every
 * later step logs through Core.Log. It then loads preferences, imports dropped cards, loads the
 * packs, tells the card library the packs are in and starts the vault client. Scene events are
 * passed on to the police, replacement, spawn, catalog and marker hooks, and every frame pumps the
 * vault client, pack sync and hostile behaviour.
 */
using MelonLoader;
using Personnel.Cards;
using Personnel.Config;
using Personnel.Content;
using Personnel.Police;
using Personnel.Replacements;
using Personnel.Spawn;
using Personnel.Testing;

[assembly: MelonInfo(typeof(Personnel.Core), "Personnel", "2.7.0", "Personnel")]

namespace Personnel;

/// <summary>The mod's start: loads the packs at initialize and wires the scene hooks and per-frame ticks.</summary>
public sealed class Core : MelonMod
{
    public static MelonLogger.Instance Log { get; private set; }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Preferences.Load();
        CardLibrary.ImportDropFolder();
        PackLoader.LoadAll();
        CardLibrary.MarkPacksLoaded();
        VaultClient.Initialize();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        PoliceRoster.OnSceneLoaded(sceneName);
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        VanillaReplacer.OnSceneInitialized(sceneName);
        PoliceRoster.OnSceneInitialized(sceneName);
        NpcSpawner.OnSceneInitialized(sceneName);
        NpcCatalog.OnSceneInitialized(sceneName);
        LaunchMarker.OnSceneInitialized(sceneName);
    }

    public override void OnUpdate()
    {
        VaultClient.Pump();
        PackSync.Tick();
        HostileBrain.Tick();
    }
}
