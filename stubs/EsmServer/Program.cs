// Stand-in for the eSM web service: command-line start (`--urls URL`, `--seed FILE`); runs until
// Ctrl+C or SIGTERM.
using System;
using System.Threading.Tasks;

namespace EsmServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var url = Option(args, "--urls") ?? StubServer.DefaultUrl;
            await using (var server = await StubServer.StartAsync(url, Option(args, "--seed")))
            {
                Console.WriteLine("eSM stand-in listening on " + string.Join(", ", server.Urls) + " (Ctrl+C stops it)");
                await server.WaitForShutdownAsync();
            }
        }

        /// <summary>Value of "--name value" or "--name=value", else null.</summary>
        private static string Option(string[] args, string name)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == name && i + 1 < args.Length) return args[i + 1];
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal)) return args[i].Substring(name.Length + 1);
            }

            return null;
        }
    }
}
