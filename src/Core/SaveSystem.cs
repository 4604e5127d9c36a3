using System;
using System.Collections.Generic;
using System.IO;
using Ancient.Career;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.Enemies;
using Ancient.Society;
using UnityEngine;

namespace Ancient.Core
{
    [Serializable]
    public class NpcSave
    {
        public int Id;
        public string Location;
    }

    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// JsonUtility keeps this default when the field is absent from the file.
        /// </summary>
        public int Version = 6;
        public int WorldSeed;
        public double TotalMinutes;
        public int Coins;
        public float Satiety, Energy, Health;
        public bool Sick;
        public float SickHoursLeft;
        public bool CarryingSack;
        public Vector3 PlayerPosition;
        public float PlayerYaw;
        public List<NpcSave> Npcs = new List<NpcSave>();
        public Estate Estate;
        public SocialState Social;
        public CareerState Career;
        public CrimeState Crime;
        public EnemyState Enemies;
    }

    /// <summary>
    /// A lightweight table of contents for the save sheet, enough to draw the buttons.
    /// Cached by file stamp, since the stamp only ever moves on a real write and the
    /// sheet is redrawn dozens of times.
    /// </summary>
    public class SlotInfo
    {
        public bool Empty = true;
        public bool Unreadable;
        public string Date;
        public int Coins;
        public int Banked;
        public string Office;
        public int DaysLived;
        public DateTime SavedAt;
    }

    public static class SaveSystem
    {
        /// <summary>How many lives can be kept at once.</summary>
        public const int SlotCount = 5;

        /// <summary>The life in use. It is set when the game is loaded or a new one begun, and consulted whenever its file is read, written or deleted.</summary>
        public static int CurrentSlot;

        /// <summary>
        /// Editor stand-in, for bare-Play scene testing only — set to null again before handing back. Slot 0 is the bare path,
        /// so a testing harness can still watch the same file; the others are numbered beside it.
        /// </summary>
        public static string OverridePath;

        // One-off: fold the pre-slots single life in before anything asks where a slot lives.
        private static bool _migrated;

        public static string PathFor(int slot)
        {
            // The override path skips migration entirely, so test runs never touch the real save
            // folder.
            if (OverridePath != null)
                return slot == 0 ? OverridePath : Path.ChangeExtension(OverridePath, null) + $"_slot{slot + 1}.json";
            MigrateLegacy();
            return Path.Combine(Application.persistentDataPath, $"life{slot + 1}.json");
        }

        /// <summary>The file the current life lives in.</summary>
        public static string SlotPath => PathFor(CurrentSlot);

        public static bool HasSave => HasSaveIn(CurrentSlot);
        public static bool HasSaveIn(int slot) => File.Exists(PathFor(slot));

        public static bool AnySave
        {
            get
            {
                for (int i = 0; i < SlotCount; i++)
                    if (HasSaveIn(i)) return true;
                return false;
            }
        }

        /// <summary>
        /// A single life used to be the whole save, and it is not worth a player's coins to lose to a change of layout. If a living file exists in the old spot,
        /// it becomes slot 1 on first use rather than being abandoned behind a 'save awaits' screen that no longer knows where to look.
        /// </summary>
        private static void MigrateLegacy()
        {
            if (_migrated) return;
            // Set before the attempt, so a failed move is tried once per run and not on every path
            // lookup.
            _migrated = true;
            try
            {
                string old = Path.Combine(Application.persistentDataPath, "life.json");
                string home = Path.Combine(Application.persistentDataPath, "life1.json");
                // An existing life1.json wins; the old file is then left where it is rather than
                // overwriting a slot.
                if (File.Exists(old) && !File.Exists(home)) File.Move(old, home);
            }
            catch (Exception e) { Debug.LogWarning("Could not move the old save into slot 1: " + e.Message); }
        }

        public static void Write(SaveData data) => Write(CurrentSlot, data);

        public static void Write(int slot, SaveData data)
        {
            string path = PathFor(slot);
            // Writing to a side file first means a crash mid-write leaves the previous life
            // intact; only the finished text is moved into place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
            // File.Move throws if the destination exists, so the old file must go first. Between
            // these two lines only the .tmp copy exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            // Drop the cached summary so the next Peek re-reads the new contents rather than
            // trusting a stamp that may not have moved.
            _peek.Remove(slot);
        }
        public static SaveData Read() => Read(CurrentSlot);

        public static SaveData Read(int slot)
        {
            string path = PathFor(slot);
            if (!File.Exists(path)) return null;
            // Any parse or read failure becomes null, the same as no save, so callers cannot tell
            // the two apart from this alone.
            try { return JsonUtility.FromJson<SaveData>(File.ReadAllText(path)); }
            catch (Exception e)
            {
                Debug.LogWarning("Save unreadable: " + e.Message);
                return null;
            }
        }
        public static void Delete() => Delete(CurrentSlot);

        public static void Delete(int slot)
        {
            string path = PathFor(slot);
            if (File.Exists(path)) File.Delete(path);
            _peek.Remove(slot);
        }

        /// <summary>
        /// Enough for a table of lives. Keyed on the file
        /// stamp as well as its path: the path is unchanged when a life is overwritten,
        /// and a stale blurb there would be worse than the small deserialisation it saves.
        /// </summary>
        public static SlotInfo Peek(int slot)
        {
            string path = PathFor(slot);
            // A missing file gives a fresh SlotInfo, which starts Empty, and clears any cached
            // entry so a later save is not shadowed.
            if (!File.Exists(path)) { _peek.Remove(slot); return new SlotInfo(); }
            DateTime stamp = File.GetLastWriteTime(path);
            // A hit needs both the same stamp and the same path, since changing OverridePath can
            // point the same slot at a different file.
            if (_peek.TryGetValue(slot, out var hit) && hit.Stamp == stamp && hit.Path == path) return hit.Info;

            var info = new SlotInfo { Empty = false, SavedAt = stamp };
            SaveData d = Read(slot);
            // A file that exists but will not parse is still cached, as Unreadable, so a broken
            // slot is not re-parsed on every redraw until its stamp changes.
            if (d == null) { info.Unreadable = true; }
            else
            {
                var clock = new GameClock(d.TotalMinutes);
                info.Date = clock.DateLabel;
                // DayIndex counts from zero, so a life on its first day shows 1 day lived.
                info.DaysLived = clock.DayIndex + 1;
                info.Coins = d.Coins;
                // Older or partial saves may lack an estate or bank; those show 0 banked.
                info.Banked = d.Estate?.Bank?.Deposit ?? 0;
                info.Office = d.Career != null && d.Career.Office != Office.None ? d.Career.OfficeLabel : null;
            }
            _peek[slot] = (stamp, path, info);
            return info;
        }

        private static readonly Dictionary<int, (DateTime Stamp, string Path, SlotInfo Info)> _peek
            = new Dictionary<int, (DateTime, string, SlotInfo)>();
    }
}
