/*
 * Holds the program's tempo settings as process-wide static state and persists them as JSON at
 * SettingsPath. Each settable property compares the new value with the stored one and sets IsDirty
 * only on a real change, so callers can tell when SaveSettings is needed. LoadSettings should run
 * first: it makes sure the settings folder exists, may move files over from another folder, then
 * copies the file's values in through the same setters, or writes a fresh file when none can be
 * read. SaveSettings snapshots every persisted property into a TempoSettingsModel, writes it and
 * clears IsDirty.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NLog;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Core
{
    public static class TempoSettings
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Default library folder, in effect until LoadSettings assigns a value; the same path is
        /// reapplied whenever the settings file is missing or unreadable.
        /// </summary>
        private static string libraryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "Tempo Library");

        private static RemoteType defaultRemote = RemoteType.None;

        private static string defaultControllerName;

        private static double defaultSkipLength;
        private static bool isAudioEnabled = true;
        private static bool isOverlayEnabled;
        private static int monitorIndex;

        private static int defaultOverlayDuration;

        /// <summary>
        /// A public mutable field rather than a property, so changing it never marks the settings
        /// dirty; LoadSettings and SaveSettings both read it at call time, and its folder is
        /// created on demand.
        /// </summary>
        public static string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalvaVex","temposettings.json");

        public static string LibraryPath
        {
            get => libraryPath;
            set
            {
                // Every persisted setter follows this pattern: assigning the current value again
                // leaves IsDirty untouched, so only real changes call for a save.
                if (value != libraryPath)
                {
                    libraryPath = value;
                    IsDirty = true;
                }
            }
        }

        public static RemoteType DefaultRemote
        {
            get => defaultRemote;
            set
            {
                if (value != defaultRemote)
                {
                    defaultRemote = value;
                    IsDirty = true;
                }
            }
        }

        public static double DefaultSkipLength
        {
            get => defaultSkipLength;
            set
            {
                // Compared by exact double equality, so 2.5 then 2.5 stays clean while 2.5 then
                // 2.50001 marks the settings dirty.
                if (value != defaultSkipLength)
                {
                    defaultSkipLength = value;
                    IsDirty = true;
                }
            }
        }

        public static bool IsAudioEnabled
        {
            get => isAudioEnabled;
            set
            {
                if (value != isAudioEnabled)
                {
                    isAudioEnabled = value;
                    IsDirty = true;
                }
            }
        }

        public static int MonitorIndex
        {
            get => monitorIndex;
            set
            {
                if (value != monitorIndex)
                {
                    monitorIndex = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Not part of TempoSettingsModel, so it is neither written to disk nor tracked by IsDirty.
        /// </summary>
        public static UserModel User { get; set; }

        public static bool IsOverlayEnabled
        {
            get => isOverlayEnabled;
            set
            {
                if (value != isOverlayEnabled)
                {
                    isOverlayEnabled = value;
                    IsDirty = true;
                }
            }
        }

        public static int DefaultOverlayDuration
        {
            get => defaultOverlayDuration;
            set
            {
                if (value != defaultOverlayDuration)
                {
                    defaultOverlayDuration = value;
                    IsDirty = true;
                }
            }
        }

        public static string DefaultControllerName
        {
            get => defaultControllerName;
            set
            {
                if (value != defaultControllerName)
                {
                    defaultControllerName = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Set by the property setters and cleared only after SaveSettings writes the file
        /// successfully.
        /// </summary>
        public static bool IsDirty { get; set; }
        /// <summary>
        /// A plain auto-property without dirty tracking, yet it is still loaded and saved with the
        /// other values.
        /// </summary>
        public static bool HasMigrated { get; set; }

        public static event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public static void LoadSettings()
        {
            var path = Path.GetDirectoryName(SettingsPath);

            // A failure here is logged and rethrown, so LoadSettings stops before reading
            // anything.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    throw;
                }
            }

            try
            {
                // Runs only when SettingsPath points outside the LocalApplicationData ZalvaVex
                // folder, that folder exists, and no settings file exists at the new location;
                // with the default SettingsPath both folders are the same and the block is
                // skipped.
                if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex")) &&
                    path != Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex") &&
                    !File.Exists(SettingsPath))
                {
                    if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", "temposettings.json")))
                    {
                        File.Move(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", "temposettings.json"), SettingsPath);
                    }
                    if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", "tempocolumns.json")))
                    {
                        File.Move(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", "tempocolumns.json"),
                                Path.Combine(Path.GetDirectoryName(SettingsPath), "tempocolumns.json"));
                    }
                    // Deletes the old folder recursively after the moves, taking any other files
                    // still in it.
                    Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex"),
                                true);
                }
            }
            catch (Exception e)
            {
                // Errors from moving or deleting are logged and swallowed, so loading goes on with
                // whatever now sits at SettingsPath.
                Logger.Error(e);
            }
            
            
            if (File.Exists(SettingsPath))
            {
                try
                {
                    var settings = JsonConvert.DeserializeObject<TempoSettingsModel>(File.ReadAllText(SettingsPath));
                    // DeserializeObject yields null for an empty or literal null file; in that
                    // case the in-memory values stay as they were and nothing is rewritten.
                    if (settings != null)
                    {
                        // Assigning through the setters sets IsDirty whenever a stored value
                        // differs from the current one, and LoadSettings does not clear it
                        // afterwards.
                        LibraryPath = settings.LibraryPath;
                        DefaultRemote = settings.DefaultRemote;
                        DefaultSkipLength = settings.DefaultSkipLength;
                        IsAudioEnabled = settings.IsAudioEnabled;
                        MonitorIndex = settings.MonitorIndex;
                        DefaultOverlayDuration = settings.DefaultOverlayDuration;
                        IsOverlayEnabled = settings.IsOverlayEnabled;
                        HasMigrated = settings.HasMigrated;
                        DefaultControllerName = settings.DefaultControllerName;
                    }
                    else
                    {
                        Logger.Warn(
                            "JsonConvert error converting the raw settings file to a TempoSettings class. Check that it was serialized correctly.");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    // For an unreadable or malformed file only LibraryPath is reset; other
                    // settings keep their current values, and saving replaces the bad file with
                    // them.
                    LibraryPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Tempo Library");
                    SaveSettings();
                }
            }
            else
            {
                // No settings file yet: store the default library path and create the file so
                // later loads find it.
                LibraryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Tempo Library");
                SaveSettings();
            }
        }

        public static void SaveSettings()
        {
            // Snapshot of every persisted property; User is left out.
            var settings = new TempoSettingsModel
            {
                LibraryPath = LibraryPath,
                DefaultRemote = DefaultRemote,
                DefaultSkipLength = DefaultSkipLength,
                IsAudioEnabled = IsAudioEnabled,
                MonitorIndex = MonitorIndex,
                IsOverlayEnabled = IsOverlayEnabled,
                DefaultOverlayDuration = DefaultOverlayDuration,
                HasMigrated = HasMigrated,
                DefaultControllerName = DefaultControllerName
            };

            var path = Path.GetDirectoryName(SettingsPath);

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error creating the settings directory.");
                    throw;
                }
            }


            try
            {
                // Overwrites the whole file; on failure the error is rethrown and IsDirty stays
                // set.
                File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error saving the settings locally to file");
                throw;
            }

            // Cleared only after a successful write, so a failed save still reports unsaved
            // changes.
            IsDirty = false;
        }
    }
}
