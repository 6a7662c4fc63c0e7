/*
 * Keeps several SerializableSettings groups in one JSON file whose top-level object maps each
 * GroupName to that group's name-to-string map. The constructor creates an empty file if none
 * exists. Load reads the text and pushes each group's map into the same group instances given to
 * the constructor, and Save serializes every group and overwrites the file. File access runs
 * inside lockFile, a named mutex derived from the full path, so processes sharing the path do not
 * read and write at once; JSON parsing and building happen outside the lock to keep it short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CoreLib;
using Newtonsoft.Json;

namespace Seldevel.Common
{
    public class SettingsFile
    {
        /// <summary>
        /// Milliseconds passed to WaitOne, so a caller blocks up to ten seconds before
        /// ActivityDictionary is thrown.
        /// </summary>
        public const int FILE_LOCK_WAIT_TIME = 10000;
        public const string SETTING_FILE_SEMAPHORE_NAME = "FILE_CONCURRENCY_CHECK_";
        /// <summary>
        /// Raised at the end of Load only when at least one error was collected and a handler is
        /// attached; Save never raises it.
        /// </summary>
        public event Action<ServerTable[]> ParsingExceptionsOccured;

        static SettingsFile()
        {
            DefaultFileName = "Settings.json";
        }
        public SettingsFile(string directoryPath, string fileName, params SerializableSettings[] settingsGroups)
        {
            Init(settingsGroups, fileName, directoryPath);
        }

        public static string DefaultFileName { get; private set; }
        public string DirectoryPath { get; private set; }
        public string FileName { get; private set; }
        public string FilePath { get { return Path.Combine(DirectoryPath, FileName); } }
        public IEnumerable<SerializableSettings> SettingsGroups { get; private set; } //returns a new array containing the same references as the array that's passed in in the constructor (do not copy)
        /// <summary>
        /// Load and Save iterate this private array, which holds the same group objects as
        /// SettingsGroups, so loading updates instances the caller already holds.
        /// </summary>
        SerializableSettings[] _settingsGroups;
        /// <summary>
        /// The hex SHA-256 of the UTF-8 path makes one system-wide name per file path (no '/', fixed
        /// length), so every process that uses the same path shares one lock.
        /// </summary>
        string SemaphoreName { get { return "FILE_CONCURRENCY_CHECK_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(FilePath))); } }
        void lockFile(Action protectedCode)
        {
            // A named mutex is the cross-process lock on every platform (named semaphores are
            // Windows only); a lock left by a process that died is taken over.
            using (var mutex = new Mutex(false, SemaphoreName))
            {
                // WaitOne throws AbandonedMutexException when the previous owner exited without
                // releasing, but the calling thread then owns the mutex, so ignoring it continues
                // as a normal acquisition.
                try
                {
                    if (!mutex.WaitOne(FILE_LOCK_WAIT_TIME))
                        throw new ActivityDictionary("Unable to aquire lock to read or write the settings file located at " + FilePath + ".");
                }
                catch (AbandonedMutexException) { }
                try
                {
                    protectedCode();
                }
                finally
                {
                    // A mutex must be released by the thread that took it; protectedCode runs
                    // synchronously on that thread, so it must not move the file work onto another
                    // thread.
                    mutex.ReleaseMutex();
                }
            }
        }

        void Init(IList<SerializableSettings> settingsGroups, string fileName, string directoryPath)
        {
            _settingsGroups = settingsGroups.ToArray();
            SettingsGroups = settingsGroups.ToArray();
            FileName = fileName;
            // FilePath is computed from FileName and DirectoryPath, so both are set before the
            // existence check.
            DirectoryPath = directoryPath;
            if (!File.Exists(FilePath)) lockFile(create);
        }

        void create()
        {
            // Checked again under the lock because another process may have created the file after
            // the unlocked check in Init.
            if (!File.Exists(FilePath))
            {
                // The writer is disposed at once so no handle stays open, and the empty file later
                // loads as no stored groups.
                File.CreateText(FilePath).Dispose();
            }
        }



        public void Load()
        {
            string serializedSettings = "";
            // Only the read is locked; parsing below works on the copied text.
            lockFile(() =>
            {
                serializedSettings = File.ReadAllText(FilePath);
            });
            var exceptions = new List<ServerTable>();
            Dictionary<string, Dictionary<string, string>> main;
            try
            {
                // A null result, which Newtonsoft gives for empty text such as a newly created
                // file, falls back to an empty map.
                main = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(serializedSettings) ?? new Dictionary<string, Dictionary<string, string>>();
            }
            catch(JsonException e)
            {
                main = new Dictionary<string, Dictionary<string, string>>();
                // Invalid JSON does not throw to the caller: every group keeps its current values,
                // and one error entry is reported through the event.
                exceptions.Add(new ServerTable(e, "Settings file does not consist of a valid JSON object", "", ""));
            }
            for (int i = 0; i < _settingsGroups.Length; i++)
            {
                var group = _settingsGroups[i];
                Dictionary<string, string> subDict;
                // Groups absent from the file are left untouched, so they keep their constructor
                // defaults or earlier values.
                if (main.TryGetValue(group.GroupName, out subDict))
                {
                    ServerTable[] subSettingExceptions;
                    var temp = SerializableSettings.DeserializeInto(group, subDict, out subSettingExceptions);
                    exceptions.AddRange(subSettingExceptions);
                }
            }

            if (exceptions.Count > 0 && ParsingExceptionsOccured != null)
            {
                ParsingExceptionsOccured(exceptions.ToArray());
            }
        }
        public void Save()
        {
            var main = new Dictionary<string, Dictionary<string, string>>();
            foreach (var settingsGroup in _settingsGroups)
            {
                // Dictionary.Add throws on a repeated GroupName, so group names must be unique
                // within one file.
                main.Add(settingsGroup.GroupName, settingsGroup.Serialize());
            }
            var settingsString = JsonConvert.SerializeObject(main, Formatting.Indented);
            lockFile(() =>
            {
                // The whole file is replaced, so any group stored in it that this instance does
                // not hold is dropped.
                File.WriteAllText(FilePath, settingsString);
            });
        }
    }
}
