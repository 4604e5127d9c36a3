// A stand-in for the Ollama server, not a language model: this entry point only reads --port and
// runs OllamaServer until the process is killed.
using System;
using System.Threading;

namespace Ollama.StandIn
{
    /// <summary>Command line entry: <c>--port N</c> (default 11434).</summary>
    public static class Program
    {
        /// <summary>Starts the server, prints the ready line and serves until killed.</summary>
        public static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--port");
            var server = new OllamaServer(i >= 0 ? int.Parse(args[i + 1]) : 11434);
            server.Start();
            Console.WriteLine("ollama stand-in listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
