using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using Personnel.Cards;

namespace Personnel.Tests
{
    /// <summary>What several test classes share: a fresh UserData folder, cards and packs on disk.</summary>
    internal static class Support
    {
        public static string NewUserData()
        {
            var dir = Path.Combine(Path.GetTempPath(), "personnel-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            MelonEnvironment.UserDataDirectory = dir;
            return dir;
        }

        /// <summary>A fresh game folder; the mod's UserData is its UserData folder, where Pack writes.</summary>
        public static string NewGame()
        {
            var game = NewUserData();
            MelonEnvironment.UserDataDirectory = Path.Combine(game, "UserData");
            return game;
        }

        /// <summary>What the host and the mod print on standard output while <paramref name="run"/> runs.</summary>
        public static string Log(Action run, StringWriter into = null)
        {
            var old = Console.Out;
            var log = into ?? new StringWriter();
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>A small card PNG carrying the given npc.json (and optionally meta, portrait, layers).</summary>
        public static byte[] Card(string npcJson, string metaJson = null, byte[] portrait = null, Dictionary<string, byte[]> layers = null)
        {
            var rgba = new byte[40 * 40 * 4];
            new Random(npcJson.Length).NextBytes(rgba);
            var contents = new CardContents { NpcJson = npcJson, MetaJson = metaJson, Portrait = portrait };
            foreach (var layer in layers ?? new Dictionary<string, byte[]>()) contents.Layers[layer.Key] = layer.Value;
            return CardCodec.Write(rgba, 40, 40, contents);
        }

        /// <summary>Writes UserData/Personnel/Packs/&lt;folder&gt;/manifest.json.</summary>
        public static string Pack(string folder, string manifestJson)
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Packs", folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifestJson);
            return dir;
        }
    }
}
