using System;
using System.Diagnostics;
using System.IO;
using Ollama.StandIn;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>
    /// The launch modes, run as a user starts them: the player program with its switches, in a
    /// process of its own.
    /// </summary>
    public class LaunchTests
    {
        /// <summary>Runs the player with the given switches; its output and exit code.</summary>
        static (string output, int code) Play(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            psi.ArgumentList.Add("-batchmode");
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(300_000), "the run did not end by itself");
            return (output + err.Result, p.ExitCode);
        }

        /// <summary>The game's own smoke test of a whole life, with the model stand-in answering.</summary>
        [Fact]
        public void SmokeTest_AllPassed()
        {
            using var ollama = new OllamaServer(0);
            ollama.Start();
            var (output, code) = Play("-smoketest", "-ollama", ollama.Url);
            // The ambush check rolls 4% every 0.3 s for 45 s, so about one life in a hundred draws
            // no ambush at all; a second life tells that luck apart from a fault.
            if (!output.Contains("SMOKE RESULT: ALL PASSED")) (output, code) = Play("-smoketest", "-ollama", ollama.Url);
            Assert.Contains("SMOKE RESULT: ALL PASSED", output);
            Assert.DoesNotContain("SMOKE FAIL", output);
            Assert.DoesNotContain("LLM check skipped", output);
            Assert.Equal(0, code);
        }

        /// <summary>
        /// The talk demo voiced by the model stand-in (-ollama, -llm), and the picture run
        /// (-autoshot with -inkdebug).
        /// </summary>
        [Fact]
        public void TalkDemoAndAutoShot_EndByThemselves()
        {
            using (var ollama = new OllamaServer(0))
            {
                ollama.Start();
                var (talk, talkCode) = Play("-talkdemo", "-ollama", ollama.Url, "-llm", "tiny");
                Assert.Contains("TALKDEMO", talk);
                Assert.Contains("=== Off-topic trap", talk);
                Assert.DoesNotContain("[fixed]", talk);
                Assert.Equal(0, talkCode);
            }

            string dir = Path.Combine(Path.GetTempPath(), "ancient_autoshot_" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var (shots, shotCode) = Play("-autoshot", dir, "-inkdebug", "-nollm");
            Assert.Contains("AutoShot: wrote", shots);
            Assert.Equal(0, shotCode);
            Assert.True(File.Exists(Path.Combine(dir, "20_map_raw.png")));
            // -inkdebug takes the first shot once per render mode.
            Assert.True(File.Exists(Path.Combine(dir, "1_temple_dawn_noink.png")));
            Assert.True(File.Exists(Path.Combine(dir, "1_temple_dawn_debug3.png")));
            Directory.Delete(dir, true);
        }
    }
}
