// The host stand-in's entry (for MelonLoader and the game's executable): arguments, standard input, the real-time loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Personnel.Host;

internal static class Program
{
    // The folder the first host was started in. LaunchMarker.RestartGame relaunches this executable with the
    // same arguments from the executable's folder; the child inherits the variable, so a relative --game-dir
    // lands in the same game folder.
    private const string StartFolderVariable = "PERSONNEL_HOST_CWD";

    private static int Main(string[] args)
    {
        var startFolder = Environment.GetEnvironmentVariable(StartFolderVariable);
        if (string.IsNullOrEmpty(startFolder))
            Environment.SetEnvironmentVariable(StartFolderVariable, startFolder = Directory.GetCurrentDirectory());

        var rest = new List<string>(args);
        var at = rest.IndexOf("--game-dir");
        if (at < 0 || at + 1 >= rest.Count) return Usage("--game-dir DIR is required.");
        var gameDir = Path.GetFullPath(rest[at + 1], startFolder);
        rest.RemoveRange(at, 2);

        Runner runner;
        try { runner = new Runner(gameDir, rest.ToArray()); }
        catch (ArgumentException e) { return Usage(e.Message); }

        runner.Start();
        // Lines are read off the main thread and handed over in the frame loop. A closed input (a host started
        // in the background) ends only the reading; the host runs on until 'quit' or the game quits.
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) runner.Submit(line);
        }) { IsBackground = true, Name = "stdin" }.Start();
        runner.Run();
        return 0;
    }

    private static int Usage(string problem)
    {
        System.Console.Error.WriteLine(problem);
        System.Console.Error.WriteLine("usage: Host --game-dir DIR [--save N] [--lobby ID [--lobby-host]]");
        return 2;
    }
}
