using System;
using System.IO;
using System.Linq;
using Ancient.Core;
using Ancient.Dialogue;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// The game lives in the engine's one scene, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ancient.Tests
{
    /// <summary>
    /// Boots the game on the engine stand-in as the player does, and plays it as a person would:
    /// the screen's buttons, the keys, and E or F on what the crosshair is on.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const float Dt = 1f / 30f;

        public GameManager Gm => GameManager.Instance;

        /// <summary>Boots to the title screen and, unless told not to, begins a life in slot 1.</summary>
        public Rig(bool newLife = true)
        {
            Host.Reset();
            SaveSystem.OverridePath = Path.Combine(Path.GetTempPath(), "ancient_tests_" + Environment.ProcessId + ".json");
            for (int s = 0; s < SaveSystem.SlotCount; s++) SaveSystem.Delete(s);
            // Rule replies, unless a test points Talk at the model stand-in itself.
            Talk.ForceOffline = true;
            Host.Boot(typeof(GameManager).Assembly);
            Frames(2);
            if (newLife) Assert.True(Click("Begin a new life"), Screen);
        }

        public void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) Host.Frame(Dt);
        }

        public bool Until(Func<bool> done, int maxFrames = 900) => Host.RunUntil(done, maxFrames, Dt);

        /// <summary>What the last frame drew: labels, "[buttons]" and "&lt;text fields&gt;".</summary>
        public string Screen => string.Join("\n", Host.GuiText);

        /// <summary>Presses a button on the screen; false when no enabled button of that label is shown.</summary>
        public bool Click(string label)
        {
            if (!Host.GuiText.Any(t => t == "[" + label + "]")) return false;
            Host.Click(label);
            Frames(2);
            return true;
        }

        /// <summary>A key down for one frame, then a frame to show what it did.</summary>
        public void Key(Key key)
        {
            Host.Press(key);
            Frames(2);
        }

        /// <summary>Types a line into the talk panel and sends it with Enter.</summary>
        public void Say(string text)
        {
            Host.Type(text);
            Host.KeyDown(KeyCode.Return);
            Frames(2);
        }

        /// <summary>Moves the clock forward to the given hour (today, or tomorrow if it has passed).</summary>
        public void SetHour(float hour)
        {
            double day = Math.Floor(Gm.Clock.TotalMinutes / 1440.0);
            double t = day * 1440 + hour * 60;
            if (t < Gm.Clock.TotalMinutes) t += 1440;
            Gm.Clock.TotalMinutes = t;
            Frames(1);
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        /// <summary>
        /// Walks round the target until the crosshair rests on it: the player stands a pace or two
        /// off, faces it and tilts the view with the mouse. True once the interactor has it.
        /// </summary>
        public bool Aim(Component target)
        {
            Vector3 at = target.transform.position;
            Host.MouseClick();
            Frames(1);
            foreach (float d in new[] { 1.6f, 2.4f, 1.0f })
                for (int a = 0; a < 360; a += 30)
                    foreach (float pitch in new[] { 10f, 30f, 0f, 50f, -15f })
                    {
                        var dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                        Gm.Controller.Teleport(new Vector3(at.x - dir.x * d, 0.1f, at.z - dir.z * d), a);
                        // Down to the stop at 80 degrees, then back up to the wanted tilt.
                        float k = Gm.Controller.LookSensitivity;
                        Host.MouseMove(new Vector2(0f, -400f / k));
                        Frames(1);
                        Host.MouseMove(new Vector2(0f, (80f - pitch) / k));
                        Frames(2);
                        var i = Gm.Interactor;
                        if (ReferenceEquals(i.Current, target) || ReferenceEquals(i.CurrentDark, target)) return true;
                    }
            return false;
        }

        /// <summary>E on the target: its Interact, as the player reaches it.</summary>
        public void Use(Component target) => Reach(target, UnityEngine.InputSystem.Key.E);

        /// <summary>F on the target: its dark deed.</summary>
        public void Dark(Component target) => Reach(target, UnityEngine.InputSystem.Key.F);

        /// <summary>
        /// Aims and presses the key until it lands on the target: a passer-by who steps into the
        /// crosshair in that frame gets it instead (and a talk, which is left), so aim again.
        /// </summary>
        private void Reach(Component target, Key key)
        {
            for (int n = 0; n < 5; n++)
            {
                if (Gm.Talk.Active) Key(UnityEngine.InputSystem.Key.Escape);
                Assert.True(Aim(target), "could not aim at " + target.name);
                Host.Press(key);
                Frames(1);
                var i = Gm.Interactor;
                bool reached = ReferenceEquals(key == UnityEngine.InputSystem.Key.E ? i.Current : i.CurrentDark, target);
                Frames(1);
                if (reached) return;
            }
            Assert.Fail("could not reach " + target.name);
        }

        public void Dispose()
        {
            Host.Reset();
            for (int s = 0; s < SaveSystem.SlotCount; s++) SaveSystem.Delete(s);
        }
    }
}
