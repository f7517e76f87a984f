/*
 * Parses the command-line options, starts an ExampleHost writing to the console, and feeds it
 * commands one line at a time from a script file or standard input. Blank lines and lines starting
 * with # are skipped; every other line is echoed with "> " before it runs. Reading stops at the
 * end of the input or when quit sets Done.
 */
using System;
using System.IO;

namespace Example
{
    // Usage: Example [--survivor NAME] [--game DIR] [--no-riskofoptions] [script]
    // Commands come one per line from the script file, or from standard input; `quit` ends.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Defaults: the Steve survivor, a "game" folder under the working directory, and input
            // from stdin.
            string survivor = "Steve", game = Path.Combine(Directory.GetCurrentDirectory(), "game"), script = null;
            bool riskOfOptions = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // A flag without a following value falls to default and, since it starts with
                    // --, produces the usage error.
                    case "--survivor" when i + 1 < args.Length: survivor = args[++i]; break;
                    case "--game" when i + 1 < args.Length: game = Path.GetFullPath(args[++i]); break;
                    case "--no-riskofoptions": riskOfOptions = false; break;
                    default:
                        // An unknown flag or a second script path exits with code 2.
                        if (args[i].StartsWith("--") || script != null)
                        {
                            Console.Error.WriteLine("usage: Example [--survivor NAME] [--game DIR] [--no-riskofoptions] [script]");
                            return 2;
                        }
                        script = args[i];
                        break;
                }
            }
            var host = new ExampleHost(game, survivor, riskOfOptions, Console.Out);
            host.Start();
            // Disposing the reader at the end also closes Console.In when that is the input.
            using (var input = script != null ? new StreamReader(script) : Console.In)
            {
                string line;
                while (!host.Done && (line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    Console.Out.WriteLine("> " + line);
                    host.Run(line);
                }
            }
            Console.Out.Flush();
            return 0;
        }
    }
}
