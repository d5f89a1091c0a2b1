// Stand-in for Unity's runtime services: Time (with the host's frame driver), Application, Debug, WaitForSeconds.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        // Host driver, once per frame: advances the clocks by deltaSeconds of real time, then runs the game's Update().
        public static void AdvanceFrame(float deltaSeconds)
        {
            unscaledDeltaTime = deltaSeconds;
            unscaledTime += unscaledDeltaTime;
            time += deltaSeconds * timeScale;
            frameCount++;
            MonoBehaviour.RunUpdates();
        }
    }

    public static class Application
    {
        public static string version { get; } = "0.4.0";

        // Set by Quit; the host's frame loop ends when it sees it (and a new host run clears it).
        public static bool QuitRequested { get; set; }

        public static void Quit() => QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => MelonLoader.LogOutput.Write("Game", null, message?.ToString());
        public static void LogWarning(object message) => MelonLoader.LogOutput.Write("Game", "WARNING", message?.ToString());
        public static void LogError(object message) => MelonLoader.LogOutput.Write("Game", "ERROR", message?.ToString());
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
