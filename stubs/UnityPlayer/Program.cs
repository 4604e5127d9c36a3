// Stand-in of the Unity player, not the real thing: loads the game library, boots it on the
// engine stand-in and runs frames until the game quits. Headless; a person or a test plays it
// through commands on standard input, one per line:
//   click <label>     press the GUI button with that label in the next frame
//   type <text>       the next frame's GUI.TextField returns this text
//   key <KeyCode>     one IMGUI KeyDown event in the next frame (e.g. key Return)
//   press <Key>       an input-system key pressed for one frame (e.g. press E)
//   hold <Key>        keep a key down; release <Key> lets it go
//   gui               print what the last frame drew, after a line "--- screen ---"
//   wait <seconds>    hold back the next command until this much game time has passed
//   quit              stop now
// With -batchmode frames run back to back at a fixed 1/30 s; otherwise in real time at up to
// 30 frames per second.

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Key = UnityEngine.InputSystem.Key;

namespace UnityPlayer
{
    /// <summary>The player's entry point and frame loop.</summary>
    public static class Program
    {
        const float FixedStep = 1f / 30f;
        // The engine clamps a long hitch to a third of a second so one slow frame cannot throw
        // timers and physics far ahead.
        const double MaxDeltaTime = 1.0 / 3.0;

        static readonly ConcurrentQueue<string> s_Commands = new ConcurrentQueue<string>();
        static float s_WaitUntil = float.NegativeInfinity;
        static bool s_QuitCommand;

        /// <summary>Runs the game; the exit code is the one passed to Application.Quit (0 for a quit command).</summary>
        public static int Main(string[] args)
        {
            Assembly game;
            try
            {
                game = Assembly.Load("Ancient");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("UnityPlayer: cannot load the game assembly 'Ancient': " + ex.Message);
                return 2;
            }

            if (!StdinIsDevNull())
            {
                var reader = new Thread(ReadCommands) { IsBackground = true, Name = "stdin commands" };
                reader.Start();
            }

            Host.Boot(game);

            bool batch = Application.isBatchMode;
            var clock = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds;
            while (!Host.QuitRequested)
            {
                ApplyCommands();
                if (s_QuitCommand)
                {
                    break;
                }
                float dt;
                if (batch)
                {
                    dt = FixedStep;
                }
                else
                {
                    double wait = last + FixedStep - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                    double now = clock.Elapsed.TotalSeconds;
                    dt = (float)Math.Min(now - last, MaxDeltaTime);
                    last = now;
                }
                Host.Frame(dt);
            }
            Console.Out.Flush();
            return Host.ExitCode;
        }

        // Reading /dev/null would only give an immediate end of file; it is skipped so a detached
        // run has no reader thread at all.
        static bool StdinIsDevNull()
        {
            try
            {
                string target = new FileInfo("/proc/self/fd/0").LinkTarget;
                return target == "/dev/null";
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void ReadCommands()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        s_Commands.Enqueue(line.Trim());
                    }
                }
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine("UnityPlayer: standard input failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies queued commands between frames. At most one command that feeds the game
        /// (click, type, key, press, hold, release) is applied per frame, so each is seen on its
        /// own frame, as a person's would be.
        /// </summary>
        static void ApplyCommands()
        {
            while (Time.time >= s_WaitUntil && s_Commands.TryDequeue(out string line))
            {
                int sp = line.IndexOf(' ');
                string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                switch (verb)
                {
                    case "click":
                        Host.Click(rest);
                        return;
                    case "type":
                        Host.Type(rest);
                        return;
                    case "key":
                        if (Enum.TryParse(rest, true, out KeyCode code))
                        {
                            Host.KeyDown(code);
                            return;
                        }
                        Console.Error.WriteLine("UnityPlayer: unknown KeyCode '" + rest + "'");
                        break;
                    case "press":
                    case "hold":
                    case "release":
                        if (!Enum.TryParse(rest, true, out Key key))
                        {
                            Console.Error.WriteLine("UnityPlayer: unknown Key '" + rest + "'");
                            break;
                        }
                        if (verb == "press")
                        {
                            Host.Press(key);
                        }
                        else
                        {
                            Host.Hold(key, verb == "hold");
                        }
                        return;
                    case "click-mouse":
                        Host.MouseClick();
                        return;
                    case "look":
                        string[] d = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (d.Length == 2 && float.TryParse(d[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                            && float.TryParse(d[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                        {
                            Host.MouseMove(new Vector2(dx, dy));
                            return;
                        }
                        Console.Error.WriteLine("UnityPlayer: bad look '" + rest + "'");
                        break;
                    case "gui":
                        Console.Out.WriteLine("--- screen ---");
                        foreach (string s in Host.GuiText)
                        {
                            Console.Out.WriteLine(s);
                        }
                        Console.Out.Flush();
                        break;
                    case "wait":
                        if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float secs) && secs >= 0f)
                        {
                            s_WaitUntil = Time.time + secs;
                        }
                        else
                        {
                            Console.Error.WriteLine("UnityPlayer: bad wait '" + rest + "'");
                        }
                        break;
                    case "quit":
                        s_QuitCommand = true;
                        return;
                    default:
                        Console.Error.WriteLine("UnityPlayer: unknown command '" + line + "'");
                        break;
                }
            }
        }
    }
}
