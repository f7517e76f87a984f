using System;
using System.Diagnostics;
using System.IO;

namespace SteveSurvivor.Tests
{
    // Runs the example host (the start) in its own process on a fresh game folder, as a player would
    // run it with a script, and gives back what it printed.
    public static class Play
    {
        // Config lines written before the start ("[Section]" / "Key = value"); the default turns the
        // stage's random blocks and mobs off so a job sees only what its script does.
        public const string Quiet = "[Mundo]\nGerarBlocos = false\n[Mobs]\nAtivar = false\n";

        public static string Run(string script, string config = Quiet, string args = "", string game = null)
        {
            game ??= Path.Combine(Path.GetTempPath(), "steve-" + Guid.NewGuid().ToString("N"));
            var cfgDir = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(cfgDir);
            var cfg = Path.Combine(cfgDir, "com.local.stevesurvivor.cfg");
            if (config != null && !File.Exists(cfg)) File.WriteAllText(cfg, config);
            var file = Path.Combine(game, "script.txt");
            File.WriteAllText(file, script.Replace("; ", "\n") + "\nquit\n");
            var dir = Path.GetDirectoryName(typeof(Play).Assembly.Location);
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Example.dll") + "\" --game \"" + game + "\" " + args + " \"" + file + "\"")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir
            };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(output); }
            return output + err.Result;
        }
    }
}
