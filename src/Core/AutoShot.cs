/*
 * Drives an unattended screenshot run. A load-time hook looks for -autoshot <dir> on the command
 * line, redirects saves to a temp file and spawns this component. Its Start coroutine starts a new
 * life and stages farm plots, property and a murder scene. Then, for each entry in Shots, it sets
 * the clock, NPCs, player pose and camera pitch, and renders the camera to a PNG. With -inkdebug,
 * the first shot is rendered once per ink-wash debug mode and the loop stops there. It finishes
 * with the map, then quits the application.
 */
using System;
using System.Collections;
using System.IO;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Core
{
    /// <summary>
    /// Visual self-test: runs only when launched with -autoshot &lt;dir&gt;, and exits
    /// on its own. Rolls a fresh life, sets up a sample scene, walks a camera through
    /// every district and writes one PNG per shot, named after the shot, to &lt;dir&gt;.
    /// </summary>
    public class AutoShot : MonoBehaviour
    {
        /// <summary>
        /// One camera stop. Name becomes the PNG file name, Pos and Yaw go to the player teleport,
        /// and Pitch goes to the camera pivot's x rotation. Hour is the time of day in hours, so
        /// 17.6 is 17:36.
        /// </summary>
        struct Shot
        {
            public string Name;
            public Vector3 Pos;
            public float Yaw, Pitch, Hour;
            public Shot(string n, Vector3 p, float yaw, float pitch, float hour)
            { Name = n; Pos = p; Yaw = yaw; Pitch = pitch; Hour = hour; }
        }
        /// <summary>
        /// Shots are taken in array order, not by the number at the front of each name; that number
        /// only shapes the file name.
        /// </summary>
        static readonly Shot[] Shots = {
            new Shot("1_temple_dawn",   new Vector3(56, 0.1f, -1.5f),     -90, 2,  6.6f),
            new Shot("2_market_noon",   new Vector3(-2, 0.1f, -2.5f),   -100, 0, 12f),
            new Shot("3_bun_stall",     new Vector3(-8, 0.1f, -2.4f),    180, 18, 9f),
            new Shot("4_docks",         new Vector3(-4, 0.1f, 30f),      -20, 3, 15f),
            new Shot("5_dusk_street",   new Vector3(30, 0.1f, 0f),       -90, 0, 17.6f),
            new Shot("6_night",         new Vector3(-30, 0.1f, 1f),       90, 0, 22f),
            new Shot("7_paddies",       new Vector3(-2, 0.1f, -34f),    200, 14f, 10f),
            new Shot("8_granary",       new Vector3(4, 0.1f, 1.5f),     125, 6, 11f),
            new Shot("9_broker",        new Vector3(-9, 0.1f, 0.5f),   -125, 6, 11f),
            new Shot("10_cottage",      new Vector3(49, 0.1f, 1f),      165, 4, 15f),
            new Shot("11_trader",       new Vector3(1.5f, 0.1f, 38.5f),  -10, 4, 9f),
            new Shot("12_yamen",        new Vector3(15, 0.1f, -26.5f),   95, 4, 10f),
            new Shot("13_yamen_court",  new Vector3(22.5f, 0.1f, -24f), 120, 6, 10.5f),
            new Shot("14_school",       new Vector3(-23, 0.1f, -1.5f), -35, 4, 11f),
            new Shot("15_bookshop",     new Vector3(23, 0.1f, -1.5f),   35, 4, 11f),
            new Shot("21_bank",         new Vector3(-11, 0.1f, -1.5f), -35, 4, 11f),
            new Shot("16_crime_scene",  new Vector3(-32.5f, 0.1f, -2.2f),-100, 28, 18.4f),
            new Shot("17_fence",        new Vector3(-14.5f, 0.3f, 44.6f),-95, 6, 21f),
            new Shot("18_drum",         new Vector3(24, 0.1f, -19.5f),  120, 2, 10f),
            new Shot("22_night_market", new Vector3(-1, 0.1f, -0.6f),  180, 10, 20.5f),
            new Shot("23_gambling_den", new Vector3(-49, 0.1f, -1.5f), -148, 6, 23f),
            new Shot("24_fishing_dawn", new Vector3(23, 0.3f, 38.5f),   10, 2, 6.2f),
            new Shot("25_watch_gong",   new Vector3(-70, 0.1f, -1.5f), -110, 4, 21f),
        };
        /// <summary>
        /// Output folder, set by Init before Start runs; Start creates it if it does not exist.
        /// </summary>
        string _dir;
        /// <summary>
        /// Ink debug modes rendered at each position; the default single 0 gives one final image
        /// per shot.
        /// </summary>
        int[] _debugModes = { 0 };

        /// <summary>
        /// Runs after the first scene loads on every launch, but only adds the component when
        /// -autoshot is present, so a normal launch gets nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; a trailing -autoshot with
            // no folder after it is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-autoshot") continue;
                // Sets the save override before the component exists, so it is already in place
                // when Start begins the new life.
                SaveSystem.OverridePath = Path.Combine(Path.GetTempPath(), "ancient_test_life.json");
                var go = new GameObject("AutoShot");
                var a = go.AddComponent<AutoShot>();
                a._dir = args[i + 1];
                // -inkdebug is found anywhere in the argument list, not just after the folder.
                if (Array.IndexOf(args, "-inkdebug") >= 0)
                    // modes: 0 final · 1 silhouettes · 2 edges · 3 paper · -1 no-ink baseline
                    a._debugModes = new[] { 0, -1, 1, 2, 3 };
                // Only the first -autoshot creates a component.
                return;
            }
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            yield return null; // one real frame so scene + cameras are up
            var gm = GameManager.Instance;
            gm.StartNewLife();
            Showcase(gm);
            foreach (var s in Shots)
            {
                // Keeps the current day and replaces the time of day: on day 3 with Hour 12 that
                // gives 3*1440 + 720 = 5040 minutes. Writing TotalMinutes directly bypasses
                // Advance, so no HourPassed or DayPassed events fire, and TickHour is called by
                // hand for the new hour instead.
                gm.Clock.TotalMinutes = gm.Clock.DayIndex * GameClock.MinutesPerDay + s.Hour * 60f;
                gm.Npcs.TickHour(gm.Clock.DayIndex, gm.Clock.Hour);
                gm.Controller.Teleport(s.Pos, s.Yaw);
                gm.Controller.CameraPivot.localRotation = Quaternion.Euler(s.Pitch, 0, 0);
                // Locks input so player controls cannot turn the camera during the wait frames.
                gm.Controller.InputLocked = true;
                // Clears and rebuilds speech bubbles for the new position and hour.
                gm.Bubble.DespawnAll();
                gm.Bubble.Refresh();
                // Waits 30 frames for the scene to settle at the new pose before capturing.
                for (int i = 0; i < 30; i++) yield return null;
                // Pitch is applied again after the wait, so the capture uses the shot's pitch even
                // if the pivot changed during those frames.
                gm.Controller.CameraPivot.localRotation = Quaternion.Euler(s.Pitch, 0, 0);
                var ink = gm.Camera.GetComponent<Rendering.InkWashRenderer>();
                foreach (int mode in _debugModes)
                {
                    // A negative mode turns the ink pass off for a baseline; any other mode
                    // enables it with that debug mode. One frame then passes so the change is
                    // rendered.
                    if (mode < 0) ink.enabled = false;
                    else { ink.enabled = true; ink.DebugMode = mode; }
                    yield return null;
                    // Mode 0 keeps the plain name, -1 adds _noink, and 2 adds _debug2, for example
                    // 1_temple_dawn_debug2.png.
                    string tag = mode == 0 ? "" : mode < 0 ? "_noink" : "_debug" + mode;
                    Capture(gm.Camera, Path.Combine(_dir, s.Name + tag + ".png"));
                }
                // Restores the normal ink pass so later shots and the map render in final mode.
                ink.enabled = true; ink.DebugMode = 0;
                // In debug runs only the first shot is taken.
                if (_debugModes.Length > 1) break; // single-position comparison
            }
            // map smoke-test: both the offscreen render and the real overlay
            gm.Map.Render();
            // The as-cast gives null if Picture is not a RenderTexture, and SaveRT then writes
            // nothing.
            SaveRT(gm.Map.Picture as RenderTexture, Path.Combine(_dir, "20_map_raw.png"));
            // The on-screen capture needs a real display, so it is skipped in batch mode.
            if (!Application.isBatchMode)
            {
                gm.OpenMap();
                for (int i = 0; i < 10; i++) yield return null;
                // CaptureScreenshot writes at the end of a frame, so frames are waited before it,
                // to let the map open, and after it, before the menu closes.
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, "21_map_screen.png"));
                for (int i = 0; i < 10; i++) yield return null;
                gm.CloseMenu();
            }
            Debug.Log($"AutoShot: wrote {Shots.Length} images to {_dir}");
            Application.Quit(0);
        }

        // a life part-way in, to show the living economy in the picture
        static void Showcase(GameManager gm)
        {
            var est = gm.Estate;
            // A separate wallet, not the player's, pays for all the staged leases, seeds and
            // purchases.
            var wallet = new Wallet(100000);
            gm.Clock.TotalMinutes = 3 * 1560.0;
            // Leases and plants the first ten plots, so Plots needs at least ten. DaysGrown runs
            // 0, 3, … 27 to stagger growth, and plots 8 and 9 are forced to Ripe.
            for (int i = 0; i < 10; i++)
            {
                var p = est.Plots[i];
                est.LeasePlot(p, wallet, 3);
                est.Plant(p, wallet, 3, Season.Spring);
                p.DaysGrown = i * 3; // staggered growth, some ripe
                if (i >= 8) p.Stage = CropStage.Ripe;
            }
            var lot = est.Prop("lot_east");
            est.BuyProperty(lot, wallet, 3);
            est.StartBuilding(lot, wallet, 3);
            // Finishes the cottage at once by setting full progress and the built flags rather
            // than going through labour.
            lot.BuildProgress = Balance.CottageWork; lot.UnderConstruction = false; lot.Built = true;
            est.BuyProperty(est.Prop("shop_east"), wallet, 3);

            // a murder scene on market street for the crime-scene shot
            var law = gm.Crimes;
            // Takes the first Townsfolk NPC as the victim; one must exist, because victim is used
            // right after.
            var victim = gm.Npcs.All.Find(r => r.Role == NpcRole.Townsfolk);
            var c = Justice.Open(law, CrimeKind.Murder, -1, victim.Id,
                gm.Clock.DayIndex, 0, "market_street", "market street", 0, false);
            Justice.AddEvidence(law, c, "body", "the body of " + victim.Name, "market_street",
                new Vector3(-36, 0.03f, -1.5f), -2, 0f, false);
            Justice.AddEvidence(law, c, "blood", "a pool of blood", "market_street",
                new Vector3(-35.2f, 0.03f, -2.1f), -2, 0f, false);
            Justice.AddEvidence(law, c, "cloth", "a straw sandal", "market_street",
                new Vector3(-34.8f, 0.03f, -0.8f), -1, 0.4f, false);
            // Called after the case and all its evidence are added, so the views are rebuilt from
            // the finished case.
            gm.Law.RebuildViews();
        }

        static void SaveRT(RenderTexture rt, string path)
        {
            // ReadPixels copies from the active RenderTexture, so rt is made active for the read,
            // and the previous one is restored before writing. The CPU-side copy is destroyed
            // afterwards.
            if (rt == null) return;
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Destroy(tex);
        }

        static void Capture(Camera cam, string path)
        {
            // Renders the camera once into a temporary 1600x900 target, whatever the window size,
            // then reads it back the same way as SaveRT.
            const int W = 1600, H = 900;
            var rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32);
            var prevTarget = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            // Restores the camera's own target so later frames draw where they did before.
            cam.targetTexture = prevTarget;
            File.WriteAllBytes(path, tex.EncodeToPNG());
            // Both textures are freed for every capture, since one pair is made per image.
            Destroy(tex); rt.Release(); Destroy(rt);
        }
    }
}
