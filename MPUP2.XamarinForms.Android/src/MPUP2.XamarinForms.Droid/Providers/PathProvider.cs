/*
 * Builds the app's storage paths under the Personal special folder. The settings JSON and the
 * database file sit directly in that folder, while the current, archived and merged log files
 * share a "logs" subfolder. Each property recombines its path from the readonly file names below
 * on every read.
 */
using System;
using System.IO;
using MPUP2.XamarinForms.Providers;

namespace MPUP2.XamarinForms.Droid.Providers
{
    public class PathProvider : IPathProvider
    {
        public string LocalFolder => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), _SettingsFileName);

        public string DatabasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), _LocalDatabaseFileName);

        /// <summary>
        /// Path.Combine only builds the string; nothing here creates the logs folder.
        /// </summary>
        public string LogFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs", _LogFileName);
        
        public string ArchiveLogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs", _ArchiveLogName);

        public string MergedLogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs", _MergedLogName);


        private readonly string _SettingsFileName= "settings.json";
        private readonly string _LocalDatabaseFileName = "local.litedb";
        private readonly string _LogFileName = "nlog.txt";
        private readonly string _ArchiveLogName = "logArchive.txt";
        private readonly string _MergedLogName = "mergedLog.txt";
    }
}
