/*
 * Parses the command line into HostOptions and a script path, starts a Host, then feeds it the
 * script or standard input line by line until the input ends or a quit command returns false.
 */
using System;
using System.Globalization;
using System.IO;

namespace ExampleHost
{
    // Usage: ExampleHost [script] [--wav DIR] [--fusion host|join PORT] [--at X Y Z]
    // Reads commands from the script, or from standard input when none is named.
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options = new HostOptions();
            string script = null;
            // Each flag consumes the arguments after it; a flag missing its values throws
            // IndexOutOfRangeException, which nothing here catches. Any other argument is the
            // script, and the last one wins.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--wav": options.WavFolder = args[++i]; break;
                    case "--fusion":
                        // Any word other than host joins.
                        options.FusionHost = args[++i] == "host";
                        options.FusionPort = int.Parse(args[++i], CultureInfo.InvariantCulture);
                        break;
                    case "--at":
                        options.Start = new UnityEngine.Vector3(Num(args[++i]), Num(args[++i]), Num(args[++i]));
                        break;
                    default: script = args[i]; break;
                }
            }

            Host host = new Host(options);
            host.Start();
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            // Returns 0 whether the input ended or the script quit.
            while ((line = input.ReadLine()) != null && host.Execute(line)) { }
            return 0;
        }

        private static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
