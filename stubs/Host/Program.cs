// The program's start (what the phone's launcher does): dotnet run --project stubs/Host -- [data folder] [Key=Value ...]
// The settings are written to the app's Preferences before it starts (e.g. ClientServiceUrl,
// AuthServiceUrl, ProvisioningServiceUrl, W3WServiceUrl); then one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvaNex.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 && !args[0].Contains('=') ? args[0] : null;
            var settings = new Dictionary<string, string>();
            foreach (string[] pair in args.Skip(folder == null ? 0 : 1).Select(a => a.Split('=', 2)))
            {
                // a setting given twice: the last value wins
                settings[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            var screen = new Screen();
            Console.Write(screen.Start(folder, settings));
            string line;
            while (screen.IsRunning && (line = Console.ReadLine()) != null)
            {
                Console.Write(screen.Run(line));
            }
            screen.Stop();
        }
    }
}
