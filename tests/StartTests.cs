/*
 * Boots the host through Runner against a fresh game folder and checks what the mod did, capturing
 * log output while the runner starts and advances frames. The first test adds a two-NPC pack,
 * loads save 1 and checks the registry, scene, save path and status lines. The second sends
 * console lines and checks which ones the mod handles and which reach the game.
 */
using System;
using System.IO;
using Il2CppScheduleOne.Persistence;
using MelonLoader.Utils;
using Personnel.Host;
using Personnel.Registration;

namespace Personnel.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsTheModItsPacksAndTheSave()
        {
            var game = Support.NewGame();
            Support.Pack("town", "{\"name\":\"Town\",\"npcs\":[{\"id\":\"ann\",\"name\":\"Ann\"},{\"id\":\"bo\",\"name\":\"Bo\"}]}");
            var runner = new Runner(game, "--save", "1");

            var log = Support.Log(() =>
            {
                runner.Start();
                Assert.True(runner.RunUntil(() => LoadManager.Instance.IsGameLoaded, 120));
                // Sixty more frames after the load gives work that runs after loading time to run,
                // so its log lines are captured.
                runner.RunFrames(60);
            });

            Assert.IsType<Core>(runner.Mod);
            Assert.True(NpcRegistry.TryGet("ann", out var ann) && ann.Source == "town");
            // The pack declared "bo", so finding "BO" shows registry lookups ignore case.
            Assert.True(NpcRegistry.TryGet("BO", out _));
            Assert.Contains("Pack 'town' (Town): 2 NPC(s) loaded.", log);
            Assert.Equal("Main", runner.SceneName);
            Assert.Equal(Path.Combine(game, "Saves", "SaveGame_1"), LoadManager.Instance.LoadedGameFolderPath);
            Assert.Contains("[replace] no pack replaces a vanilla NPC.", log);
            Assert.Contains("NPC Vault: not connected.", log);
        }

        [Fact]
        public void ConsoleLinesGoToTheModOrToTheGame()
        {
            var runner = new Runner(Support.NewGame());

            var log = Support.Log(() =>
            {
                runner.Start();
                runner.Submit("personnel");
                runner.Submit("settimescale 2");
                runner.RunFrames(1);
            });

            Assert.Contains("[Personnel] Usage: personnel connect", log);
            // The mod handles the 'personnel' line itself, so the game console never reports
            // running it.
            Assert.DoesNotContain("'personnel'", log);
            Assert.Contains("Console: ran 'settimescale 2'", log);
            Assert.Equal(2f, UnityEngine.Time.timeScale);
            // No --save argument was given, so the runner stays on the menu scene.
            Assert.Equal("Menu", runner.SceneName);
        }
    }
}
