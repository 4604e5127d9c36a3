// Stand-in of the Unity engine, not the real thing: the host that does the engine's own part of a
// run. It boots the game (the [RuntimeInitializeOnLoadMethod] entry points) and runs frames in the
// engine's order. The player executable and the tests drive everything through this one class.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine.StandIn
{
    /// <summary>Boots the game and runs its frames; the only entry point for the player and the tests.</summary>
    public static class Host
    {
        /// <summary>Set by Application.Quit; the player stops after the current frame.</summary>
        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        internal static void RequestQuit(int exitCode)
        {
            QuitRequested = true;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Runs every static method marked [RuntimeInitializeOnLoadMethod] in the given assemblies:
        /// all BeforeSceneLoad ones first, then AfterSceneLoad (which is also what the attribute
        /// without an argument means). Inside a phase the order is by type full name, then method
        /// name. The game uses no earlier phase.
        /// </summary>
        public static void Boot(params Assembly[] game)
        {
            if (Application.productName == "Game")
            {
                Application.productName = game[0].GetName().Name;
            }
            var found = new List<(RuntimeInitializeLoadType phase, string type, string method, MethodInfo mi)>();
            foreach (Assembly asm in game)
            {
                foreach (Type t in asm.GetTypes())
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr != null)
                        {
                            found.Add((attr.loadType, t.FullName, m.Name, m));
                        }
                    }
                }
            }
            foreach (RuntimeInitializeLoadType phase in new[] { RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
            {
                foreach (var entry in found.Where(f => f.phase == phase)
                             .OrderBy(f => f.type, StringComparer.Ordinal)
                             .ThenBy(f => f.method, StringComparer.Ordinal))
                {
                    try
                    {
                        entry.mi.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// One frame of deltaTime seconds: time and input begin the frame; Start runs for new
        /// behaviours (an IEnumerator Start becomes a coroutine); Update; agents walk; coroutines
        /// step; the OnGUI passes; then the destroys queued during the frame happen. The game has
        /// no LateUpdate, so none is sent.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            InputState.BeginFrame();
            RunStarts();
            foreach (MonoBehaviour mb in Scene.Behaviours.ToArray())
            {
                if (mb.m_Live && mb.m_Started && !mb.m_Destroyed)
                {
                    Messages.Send(mb, Messages.Update);
                }
            }
            NavMeshAgent.StepAll(Time.deltaTime);
            Coroutines.StepAll();
            GuiState.RunFrame(CallAllOnGui);
            Scene.FlushDestroys();
        }

        // Start runs once per behaviour, just before its first Update. Behaviours created by a
        // Start are started in the same frame, so the loop repeats until none is left.
        static void RunStarts()
        {
            for (int round = 0; round < 16; round++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Scene.Behaviours.ToArray())
                {
                    if (mb.m_Started || !mb.m_Live || mb.m_Destroyed)
                    {
                        continue;
                    }
                    any = true;
                    mb.m_Started = true;
                    if (Messages.Send(mb, Messages.Start) is IEnumerator routine && mb.m_Live && !mb.m_Destroyed)
                    {
                        Coroutines.Start(mb, routine);
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        static void CallAllOnGui()
        {
            foreach (MonoBehaviour mb in Scene.Behaviours.ToArray())
            {
                if (mb.m_Live && !mb.m_Destroyed)
                {
                    Messages.Send(mb, Messages.OnGUI);
                }
            }
        }

        /// <summary>Frames until pred() is true or maxFrames ran; returns pred().</summary>
        public static bool RunUntil(Func<bool> pred, int maxFrames, float deltaTime = 1f / 30f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (pred())
                {
                    return true;
                }
                Frame(deltaTime);
            }
            return pred();
        }

        /// <summary>
        /// Destroys every object at once and clears the engine's static state (scene, coroutines,
        /// agents, input, GUI queues, quit flag). Time keeps running. For tests that boot again.
        /// </summary>
        public static void Reset()
        {
            Coroutines.Clear();
            Scene.Clear();
            Coroutines.Clear();
            NavMeshAgent.Clear();
            InputState.Reset();
            GuiState.Reset();
            QuitRequested = false;
            ExitCode = 0;
            Application.ResetDataPath();
        }

        /// <summary>The key counts as pressed during the next frame only.</summary>
        public static void Press(UnityEngine.InputSystem.Key key) => InputState.Press(key);

        /// <summary>Holds the key down (or releases it) from the next frame on.</summary>
        public static void Hold(UnityEngine.InputSystem.Key key, bool down) => InputState.Hold(key, down);

        public static void MouseClick() => InputState.MouseClick();

        /// <summary>Moves the mouse by delta pixels during the next frame (looking about).</summary>
        public static void MouseMove(Vector2 delta) => InputState.MouseMove(delta);

        /// <summary>Labels, buttons ("[label]", disabled "[label]*") and text fields ("&lt;text&gt;") drawn in the last frame's Repaint pass, in order.</summary>
        public static IReadOnlyList<string> GuiText => GuiState.Text;

        /// <summary>Next frame: the first enabled GUI.Button with this label returns true.</summary>
        public static void Click(string buttonLabel) => GuiState.Click(buttonLabel);

        /// <summary>Next frame: GUI.TextField returns this text.</summary>
        public static void Type(string text) => GuiState.Type(text);

        /// <summary>Next frame: one KeyDown event pass with this key.</summary>
        public static void KeyDown(KeyCode key) => GuiState.KeyDown(key);
    }
}
