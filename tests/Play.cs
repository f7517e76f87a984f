using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SteveSurvivor.Tests
{
    // Runs the example host (the start) in its own process on a fresh game folder, as a player would
    // run it with a script, and gives back what it printed. Every run starts with the engine's random
    // numbers seeded (crits, drops, AI), so a run goes the same way each time.
    public static class Play
    {
        // Config lines written before the start ("[Section]" / "Key = value"); the default turns the
        // stage's random blocks and mobs off so a job sees only what its script does.
        public const string Quiet = "[Mundo]\nGerarBlocos = false\n[Mobs]\nAtivar = false\n";

        public static string Run(string script, string config = Quiet, string args = "", string game = null)
        {
            game = Game(config, game);
            var file = Path.Combine(game, "script.txt");
            File.WriteAllText(file, "seed 1\n" + script.Replace("; ", "\n") + "\nquit\n");
            using var p = Start(game, args + " \"" + file + "\"", false);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(output); }
            return output + err.Result;
        }

        // The game folder (a fresh one unless given) with the config written unless one is there.
        public static string Game(string config, string game = null)
        {
            game ??= Path.Combine(Path.GetTempPath(), "steve-" + Guid.NewGuid().ToString("N"));
            var cfgDir = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(cfgDir);
            var cfg = Path.Combine(cfgDir, "com.local.stevesurvivor.cfg");
            if (config != null && !File.Exists(cfg)) File.WriteAllText(cfg, config);
            return game;
        }

        // The example host on that folder; it reads the script named in args, or standard input.
        public static Process Start(string game, string args, bool stdin)
        {
            var dir = Path.GetDirectoryName(typeof(Play).Assembly.Location);
            return Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Example.dll") + "\" --game \"" + game + "\" " + args)
            {
                RedirectStandardInput = stdin, RedirectStandardOutput = true, RedirectStandardError = !stdin, UseShellExecute = false, WorkingDirectory = dir
            });
        }

        // Quiet config with the start kit.
        public static string Kit(string kit, string more = "") => Quiet + "[Inventario]\nKitInicial = " + kit + "\n" + more;

        // What each `state` of a run printed.
        public static string[] States(string output) => output.Split("> state").Skip(1).ToArray();

        // What the last run of a command printed, to the end.
        public static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command));
    }
}
