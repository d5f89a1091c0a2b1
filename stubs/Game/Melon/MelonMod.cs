// Stand-in for MelonLoader's mod base, info attributes, logger and environment (the real loader can't be had here).
using System;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is accepted but dropped in this stub, whereas MelonLoader's
        /// MelonInfoAttribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;

        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    // One line per message on standard output: "[HH:mm:ss.fff] [Name] [LEVEL] text".
    internal static class LogOutput
    {
        private static readonly object Gate = new object();

        internal static void Write(string name, string level, string text)
        {
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] " + (name != null ? $"[{name}] " : "") + (level != null ? $"[{level}] " : "") + text;
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            /// <summary>
            /// Writes only to standard output, unlike MelonLoader's logger, which also writes the
            /// loader's log file.
            /// </summary>
            public void Msg(string txt) => LogOutput.Write(_name, null, txt);
            public void Warning(string txt) => LogOutput.Write(_name, "WARNING", txt);
            public void Error(string txt) => LogOutput.Write(_name, "ERROR", txt);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string _userData;

        // Both settable by the host; UserData defaults to <game>/UserData.
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory
        {
            get => _userData ?? Path.Combine(GameRootDirectory, "UserData");
            set => _userData = value;
        }
    }
}
