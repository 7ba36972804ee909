using System;
using System.IO;

namespace PetCompanion.Example
{
    // dotnet run --project example [-- [--root DIR] [--name NAME] [--join HOST:PORT] [COMMANDS.txt]]
    // Reads commands one a line from the file or standard input and prints the plug-in's log and results.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string root = Path.Combine(Path.GetTempPath(), "petcompanion-example"), name = "Player", join = null, file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root") root = args[++i];
                else if (args[i] == "--name") name = args[++i];
                else if (args[i] == "--join") join = args[++i];
                else file = args[i];
            }
            TextReader input = file != null ? new StreamReader(file) : Console.In;
            using (var host = new Host(root, name, join))
            {
                foreach (string l in host.Log.ToArray()) Console.WriteLine(l);
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    string shown = line.Trim();
                    if (shown.Length > 0 && !shown.StartsWith("#")) Console.WriteLine("> " + shown);
                    Console.Write(host.Run(line));
                }
            }
            return 0;
        }
    }
}
