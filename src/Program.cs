/*
 * Parses command-line options into an Updater, routes its status, file-count and byte-count
 * callbacks to the console, runs it, and turns the outcome into an exit code: 2 for a bad option,
 * 1 when Run throws, 0 otherwise.
 */
using System;

namespace CalneLia
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Updater u = new Updater();
            bool force = false;
            // An option that takes a value but comes last falls to the usage branch, so a lone
            // "--url" returns 2 before anything runs.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--force") force = true;
                else if (args[i] == "--url" && i + 1 < args.Length) u.ManifestUrl = args[++i];
                else if (args[i] == "--root" && i + 1 < args.Length) u.Root = args[++i];
                else if (args[i] == "--migrate-from" && i + 1 < args.Length) u.MigrateFrom = args[++i];
                else
                {
                    Console.Error.WriteLine("Uzycie: Updater [--url <adres manifestu>] [--root <folder klienta>] [--migrate-from <stary folder>] [--force]");
                    return 2;
                }
            }
            u.Status = delegate(string s) { Console.WriteLine(s); };
            u.Progress = delegate(int d, int t) { Console.WriteLine("Pliki: " + d + "/" + t); };
            u.Bytes = delegate(long b, long t) { Console.WriteLine("Bajty: " + b + "/" + t); };
            try
            {
                // The force flag is passed straight to Run; the tests use true to re-check
                // existing files by hash alone.
                u.Run(force);
            }
            catch (Exception e)
            {
                // Only the message is printed, with no stack trace, so the updater's messages are
                // what the user sees.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
