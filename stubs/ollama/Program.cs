// A stand-in for the Ollama server, not a language model: this entry point only parses --port
// and runs OllamaServer until the process is killed.
using System;
using System.Globalization;
using System.Threading;

namespace Ollama.StandIn
{
    /// <summary>Command line entry: <c>--port N</c> (default 11434, 0 picks a free port).</summary>
    public static class Program
    {
        /// <summary>Starts the server, prints the ready line and serves until killed.</summary>
        public static int Main(string[] args)
        {
            int port = 11434;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string value = null;
                if (a == "--port" && i + 1 < args.Length) value = args[++i];
                else if (a.StartsWith("--port=", StringComparison.Ordinal)) value = a.Substring(7);
                else if (a == "--port")
                {
                    Console.Error.WriteLine("--port needs a number");
                    return 2;
                }
                else
                {
                    Console.Error.WriteLine("unknown argument: " + a + " (usage: --port N)");
                    return 2;
                }
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > 65535)
                {
                    Console.Error.WriteLine("bad port: " + value);
                    return 2;
                }
            }

            using var server = new OllamaServer(port);
            try
            {
                server.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ollama stand-in could not listen on 127.0.0.1:" + port + ": " + e.Message);
                return 1;
            }

            // Killing the process (Ctrl+C or SIGTERM) releases the wait so the listener closes cleanly.
            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();

            Console.WriteLine("ollama stand-in listening on http://127.0.0.1:" + server.Port);
            Console.Out.Flush();
            stop.Wait();
            return 0;
        }
    }
}
