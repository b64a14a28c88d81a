/*
 * Runs the start-up checks, then handles each command-line argument in turn. It checks whether the
 * argument is a valid URL or file URI, then prints and logs the decoded form or an "Invalid" line.
 * Each argument is handled inside a crash-marker scope and a lock named after it. Ctrl+C ends the
 * loop between arguments, and deleting the running marker at the end lets the next start see a
 * clean finish.
 */
using Pelteria;
using Pelteria.Diagnostics;
using Pelteria.PlagiarismAnalyzer.SearchEngines;
using System;
using System.IO;
using TorteZo.Infrastructure;

namespace Example
{
    /// <summary>
    /// Plays the host program's part: the start-up checks, one crash-marked task per argument,
    /// and the clean end.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Paths.Def.CheckAndCreateFolders();
            if (Paths.Def.CheckTerminatedAbruptly())
            {
                Logger.Warn("The last run ended abruptly");
                Console.WriteLine("The last run ended abruptly; its thread status was saved.");
            }
            Paths.CleanOldTempFiles();

            if (args.Length == 0)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <url or file URI> ...");
            }

            Console.CancelKeyPress += (sender, e) =>
            {
                // Stops the runtime from ending the process, so the loop can stop between
                // arguments and the clean end still runs.
                e.Cancel = true;
                AppLifetime.Stop();
            };

            foreach (var argument in args)
            {
                if (AppLifetime.Token.IsCancellationRequested) break;

                using (var scope = Logger.CrashMarker.BeginScope(argument))
                using (new NamedTimeLock(argument))
                {
                    if (UrlNormalizer.IsValid(argument, out bool isFile))
                    {
                        var line = (isFile ? "File: " : "URL: ") + argument + " -> " + UrlNormalizer.DecodeUrl(argument);
                        Console.WriteLine(line);
                        Logger.Info(line);
                    }
                    else
                    {
                        var line = "Invalid: " + argument;
                        Console.WriteLine(line);
                        Logger.Warn(line);
                        // Records the failure in this argument's crash-marker slot.
                        scope.MarkError(line);
                    }
                }
            }

            Paths.DeleteFileSafe(Path.Combine(Paths.Def.PelteriaDataFolderUser, "pelteria-running.tmp"));
            Console.WriteLine("Log: " + Logger.Default.FileName);
        }
    }
}
