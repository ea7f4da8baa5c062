/*
 * Keeps each user's achievements and int and float statistics in memory, loading the user's file
 * lazily through Storage and writing it back when it changes. GetRecord creates a record and
 * queues its load the first time a valid user is touched. The setters change the record, mark it
 * dirty and notify every IProgressionAddon. Update runs once a frame: it merges each finished
 * load, then queues at most one save per user. It never saves while that user's load is still
 * outstanding or a previous save is unfinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CS.Platform.Systems.Storage;
using CS.Platform.Systems.User;
using CS.Platform.Utils;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Keeps each local user's achievements and statistics, and stores them in the file
    /// "Progression" + user id through Storage. A user's file is read when the user is first
    /// seen; values changed before it is read win over the read ones. Changes are written on
    /// the next Update. Every change is passed to the IProgressionAddons.
    /// </summary>
    public class MultiUserProgression : IProgressionManager
    {
        /// <summary>
        /// One user's values plus the storage tasks in flight; dirty means memory differs from what
        /// was last queued for saving.
        /// </summary>
        private class Record
        {
            public readonly HashSet<string> achievements = new HashSet<string>();
            public readonly Dictionary<string, int> intStatistics = new Dictionary<string, int>();
            public readonly Dictionary<string, float> floatStatistics = new Dictionary<string, float>();
            public SingleStorageTask loadTask;
            public SingleStorageTask saveTask;
            public bool dirty;
        }

        /// <summary>
        /// Entries are keyed by user and never removed here, so each user's file is loaded once.
        /// </summary>
        private readonly Dictionary<LocalID, Record> _records = new Dictionary<LocalID, Record>();

        public bool IsAchievementUnlocked(LocalID user, string code)
        {
            Record record = GetRecord(user);
            return record != null && record.achievements.Contains(code);
        }

        public void SetAchievement(LocalID user, string code, bool unlocked)
        {
            Record record = GetRecord(user);
            if (record == null)
            {
                return;
            }
            // Only a real change counts: unlocking an unlocked achievement, or clearing one that
            // is not set, marks nothing dirty and notifies no addon.
            if (unlocked ? record.achievements.Add(code) : record.achievements.Remove(code))
            {
                record.dirty = true;
                foreach (IProgressionAddon addon in Core.GetAddons<IProgressionAddon>())
                {
                    addon.AchievementChanged(user, code, unlocked);
                }
            }
        }

        public void SetStatistic(LocalID user, string code, int value)
        {
            Record record = GetRecord(user);
            if (record == null)
            {
                return;
            }
            // The record is marked dirty and addons are notified even when the value is unchanged.
            record.intStatistics[code] = value;
            record.dirty = true;
            foreach (IProgressionAddon addon in Core.GetAddons<IProgressionAddon>())
            {
                addon.StatisticChanged(user, code, value);
            }
        }

        public void SetStatistic(LocalID user, string code, float value)
        {
            Record record = GetRecord(user);
            if (record == null)
            {
                return;
            }
            // Float statistics live in their own dictionary, so the same code can hold an int
            // value and a float value independently.
            record.floatStatistics[code] = value;
            record.dirty = true;
            foreach (IProgressionAddon addon in Core.GetAddons<IProgressionAddon>())
            {
                addon.StatisticChanged(user, code, value);
            }
        }

        public void IncreaseStatistic(LocalID user, string code, int increase)
        {
            Record record = GetRecord(user);
            if (record != null)
            {
                // A missing statistic starts at 0, so no value plus 3 stores 3 and an existing 5
                // plus 3 stores 8. The sum goes through SetStatistic, so addons see the new total.
                record.intStatistics.TryGetValue(code, out int value);
                SetStatistic(user, code, value + increase);
            }
        }

        public void IncreaseStatistic(LocalID user, string code, float increase)
        {
            Record record = GetRecord(user);
            if (record != null)
            {
                record.floatStatistics.TryGetValue(code, out float value);
                SetStatistic(user, code, value + increase);
            }
        }

        public void IncreaseStatisticMask(LocalID user, string code, int mask)
        {
            Record record = GetRecord(user);
            if (record != null)
            {
                // ORs bits in: 5 (0101) with mask 2 (0010) stores 7 (0111). Bits already set stay
                // set, and none are cleared.
                record.intStatistics.TryGetValue(code, out int value);
                SetStatistic(user, code, value | mask);
            }
        }

        public void Update()
        {
            foreach (KeyValuePair<LocalID, Record> pair in _records)
            {
                Record record = pair.Value;
                if (record.loadTask != null)
                {
                    // The whole record is skipped while its load is outstanding. That also holds
                    // back saves, so the file is not overwritten before its stored values are
                    // merged.
                    if (!record.loadTask.IsComplete)
                    {
                        continue;
                    }
                    SingleStorageTask loaded = record.loadTask;
                    // Cleared before reading, so an unreadable file is not tried again on later
                    // frames.
                    record.loadTask = null;
                    // A failed load, such as a missing file, adds nothing; the record keeps only
                    // the values set in this session.
                    if (loaded.IsSuccessful)
                    {
                        try
                        {
                            Read(record, loaded.Data);
                        }
                        catch (Exception exception) when (exception is IOException || exception is FormatException)
                        {
                            // An unreadable file counts as a missing one: the record starts empty and is written afresh.
                            Debug.LogErro("[PROGRESSION] Update: Unreadable file | File: {0} | Error: {1}", loaded.File, exception.Message);
                            record.dirty = true;
                        }
                    }
                }
                // One save at a time per user: changes made while a save runs keep dirty set and
                // go out together in the next save.
                if (record.dirty && (record.saveTask == null || record.saveTask.IsComplete))
                {
                    // Cleared before the data is written out, so any later change queues another
                    // save.
                    record.dirty = false;
                    // Data is a snapshot taken now; later edits to the record do not change this
                    // save.
                    record.saveTask = new SingleStorageTask { File = FileName(pair.Key), LocalID = pair.Key, Data = Write(record) };
                    CS.Platform.Storage.Save(record.saveTask);
                }
            }
        }

        /// <summary>
        /// The record of a valid user, made and its file read on first use; null for no user.
        /// </summary>
        private Record GetRecord(LocalID user)
        {
            // Invalid users get no record, so every setter ignores them and queries return false.
            if (!user.IsValid())
            {
                return null;
            }
            if (!_records.TryGetValue(user, out Record record))
            {
                record = new Record();
                record.loadTask = new SingleStorageTask { File = FileName(user), LocalID = user };
                // The load is queued before the first change is applied. Update holds back saving
                // until the load completes, and Read lets those early values win.
                CS.Platform.Storage.Load(record.loadTask);
                _records.Add(user, record);
            }
            return record;
        }

        private static string FileName(LocalID user)
        {
            // The user's string form follows the prefix, so each user has a separate file.
            return "Progression" + user;
        }

        /// <summary>
        /// Layout: achievement count and codes; int statistic count and (code, value) pairs;
        /// float statistic count and (code, value) pairs.
        /// </summary>
        private static byte[] Write(Record record)
        {
            // BinaryWriter puts a length before each string, which Read's ReadString relies on;
            // each section starts with an Int32 count.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(record.achievements.Count);
                foreach (string code in record.achievements)
                {
                    writer.Write(code);
                }
                writer.Write(record.intStatistics.Count);
                foreach (KeyValuePair<string, int> statistic in record.intStatistics)
                {
                    writer.Write(statistic.Key);
                    writer.Write(statistic.Value);
                }
                writer.Write(record.floatStatistics.Count);
                foreach (KeyValuePair<string, float> statistic in record.floatStatistics)
                {
                    writer.Write(statistic.Key);
                    writer.Write(statistic.Value);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Adds the values of a whole file to record (the ones already set win); a file that ends
        /// early or is malformed throws before anything is added.
        /// </summary>
        private static void Read(Record record, byte[] data)
        {
            // Parsed into a scratch record first, so a throw part-way through leaves the live
            // record untouched.
            Record stored = new Record();
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // A file cut short throws EndOfStreamException, which is an IOException and is
                // caught by Update; a count of zero or less reads nothing.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    stored.achievements.Add(reader.ReadString());
                }
                count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    stored.intStatistics[reader.ReadString()] = reader.ReadInt32();
                }
                count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    stored.floatStatistics[reader.ReadString()] = reader.ReadSingle();
                }
            }
            // Achievements are merged as a union. For statistics, TryAdd adds a stored value only
            // when the code is absent, so a stored 10 does not replace a current 4.
            record.achievements.UnionWith(stored.achievements);
            foreach (KeyValuePair<string, int> statistic in stored.intStatistics)
            {
                record.intStatistics.TryAdd(statistic.Key, statistic.Value);
            }
            foreach (KeyValuePair<string, float> statistic in stored.floatStatistics)
            {
                record.floatStatistics.TryAdd(statistic.Key, statistic.Value);
            }
        }
    }
}
