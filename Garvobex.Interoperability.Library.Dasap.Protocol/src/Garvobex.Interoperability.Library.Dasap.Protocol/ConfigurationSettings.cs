/*
 * Reads and writes string settings held in an XML configuration file that sits next to the running
 * program, or next to the file named by UseExternalApplicationConfigFileFilePath. Each uncached
 * lookup resolves and loads the file, then selects
 * /configuration/applicationSettings/<name>.Properties.Settings/setting[@name=key]/value, where
 * <name> is the program or external file name without its extension. Values found, and every value
 * set, go into a static cache that later reads return without touching the file. SetSetting
 * updates the cache first and then rewrites the file, creating the setting element when needed.
 * The program path comes from GetModuleFileName on Windows and Windows CE, and from the entry
 * assembly location on Unix.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;


namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Reads system configuration settings to the machine as defined in the file App.config stored in the drictory App/Bin together with the application.
    /// </summary>
    public class ConfigurationSettings
    {
        /// <summary>
        /// Keyed by setting name and never cleared, so edits made to the file after a key has been
        /// cached are not seen.
        /// </summary>
        private static Dictionary<string, string> cachedSettings = new Dictionary<string, string>();

        /// <summary>
        /// When set, its file name without extension selects the settings section, and its
        /// directory is searched for candidate files. Example: "/opt/x/Tool.exe" tries
        /// "/opt/x/Tool.exe.config", then "/opt/x/App.config", then any *.config file in that
        /// directory.
        /// </summary>
        public static string UseExternalApplicationConfigFileFilePath = null; // Used if we want to read setting from an xml-file not related to the executable

        /// <summary>
        /// Resolves the directory once and keeps it; an empty string marks it as not yet computed.
        /// The module path is read into a buffer of 255 characters.
        /// </summary>
        public static string GetExecutingApplicationDirectoryPath()
        {
            if (_executingApplicationDirectoryPath == "")
            {
                StringBuilder path = new StringBuilder(255);
                GetModuleFileName(IntPtr.Zero, path, path.Capacity);
                _executingApplicationDirectoryPath = System.IO.Path.GetDirectoryName(path.ToString());
            }

            return _executingApplicationDirectoryPath;
        }

        /// <summary>
        /// Member names are used directly as setting keys: GetSetting(Setting2.LogLevel) looks up
        /// the key "LogLevel".
        /// </summary>
        public enum Setting2
        {
            CMID,
            BroadcastPort,
            ListeningPort,
            AllowSystemTimeUpdate,
            MaxAllowedTimeDiffFromGatewayInSeconds,
            MachineSerialNumber,
            MachineName,
            PersistenceTimesBeforeRewrite,
            EnableBroadcastPing,
            ArtiqInstance,
            GatewaySyncedTimeTimestamp,
            MaxNumberOfOtaMessagesInEachPutRequest,
            CommunicationSessionTimoutMillisec,
            MinMillisecondsBetweenSynchronization,
            MinMillisecondsBetweenSynchronizationIfNewData,
            UnitInRangeTimeOutMillisec,
            NicRebindIntervalMillisec,
            PingBroadcastIntervalMillisec,
            OnlineMachineRegisters,
            PipeInactiveMaxTime,
            WLANHandlingEnabled,
            WLANDHCPEnabled,
            WLANIP,
            WLANSubnetMask,
            WLANAdHocEnabled,
            WLANAdHocButtonText,
            WLANAdHocDefaultChannel,
            WLANAdHocSSID,
            WLANAdHocAuthenticationMode,
            WLANAdHocKey,
            WLANAdHocWepIndex,
            WLANInfrastructureEnabled,
            WLANInfrastructureButtonText,
            WLANInfrastructureDHCPEnabled,
            WLANInfrastructureIP,
            WLANInfrastructureSubnetMask,
            WLANInfrastructureSSID,
            WLANInfrastructureAuthenticationMode,
            WLANInfrastructureKey,
            WLANInfrastructureWepIndex,
            RasDialUpConnectionEnabled,
            RasMaxTimeBetweenDials,
            RasMinTimeBetweenDials,
            RasMessageCountTreshold,
            RasMaxTimeoutBeforeDialIfHaveMessagesLessThanThreshold,
            RasMaxTimeToBeConnected,
            RasConnectionName,
            RasRetryLowTimout,
            RasRetryHighTimout,
            RasUserName,
            RasPassword,
            RasGWPhoneNumber,
            TimeOffset,
            LogLevel,
            LogFile,
            LogTelnetPort,
            CommissioningRootPath,
            SyncStationEnabled,
            SyncStationIP,
            SyncStationPort,
            CommissioningServerPath
        }

        private static string _executingApplicationDirectoryPath = "";

        /// <summary>
        /// Both are built once, from the application name of the first lookup, and are reused by
        /// all later lookups even if the name changes.
        /// </summary>
        private static string _searchPattern = null;
        private static string _settingsRootNode = null;

        #region P/Invoke code for XP and Compact Framework

        /// <summary>
        /// Only one pair of these is called at run time; GetModuleFileName below picks it by
        /// platform.
        /// </summary>
        [DllImport("CoreDll.dll", EntryPoint = "GetModuleHandle", SetLastError = true)]
        private static extern IntPtr CE_GetModuleHandle(IntPtr moduleName);
        [DllImport("CoreDll.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        private static extern int CE_GetModuleFileName(IntPtr hModule, StringBuilder moduleName, int cch);
        [DllImport("Kernel32.dll", EntryPoint = "GetModuleHandle", SetLastError = true)]
        private static extern IntPtr XP_GetModuleHandle(IntPtr moduleName);
        [DllImport("Kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        private static extern int XP_GetModuleFileName(IntPtr hModule, StringBuilder moduleName, int cch);

        #endregion

        #region config file handling

        /// <summary>
        /// Finds and loads the settings file. Candidates are tried in order: the program or
        /// external path plus ".config", then App.config in the same directory, then the first
        /// *.config file that Directory.GetFiles returns.
        /// </summary>
        private static bool getSettingsDocument(out string filePath, out XmlDocument doc, out string applicationName)
        {
            doc = null;
            filePath = string.Empty;
            applicationName = string.Empty;
            try
            {

                StringBuilder path = new StringBuilder(255);
                if (UseExternalApplicationConfigFileFilePath == null)
                {
                    GetModuleFileName(IntPtr.Zero, path, path.Capacity);
                    applicationName = Path.GetFileNameWithoutExtension(path.ToString());
                }
                else
                {
                    applicationName = Path.GetFileNameWithoutExtension(UseExternalApplicationConfigFileFilePath);
                    path.Append(UseExternalApplicationConfigFileFilePath);
                }
                // The directory is taken before ".config" is appended, so all candidates share the
                // directory of the program or external file.
                string directoryPath = Path.GetDirectoryName(path.ToString());
                string appConfigFilePath = Path.Combine(directoryPath, "App.config");
                path.Append(".config");
                filePath = path.ToString();
                if (!File.Exists(filePath))
                {
                    filePath = appConfigFilePath;

                    if (!File.Exists(filePath))
                    {
                        string[] possibleFiles = Directory.GetFiles(directoryPath, "*.config");
                        if (possibleFiles.Length > 0)
                            filePath = possibleFiles[0];
                        else
                            return false;
                    }
                }

                doc = new XmlDocument();
                doc.Load(filePath);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including a missing directory or malformed XML, reports false, and
                // callers then treat the settings as absent.
                return false;
            }
        }

        private static string getSearchPattern(string applicationName)
        {
            if (_searchPattern == null)
            {
                _settingsRootNode = "/configuration/applicationSettings/" + applicationName + ".Properties.Settings";
                _searchPattern = _settingsRootNode + "/setting[@name='{0}']/value";
            }
            return _searchPattern;
        }

        /// <summary>
        /// Returns the path that resolution reached, even when no document could be loaded.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            string filePath;
            XmlDocument doc;
            string applicationName;

            getSettingsDocument(out filePath, out doc, out applicationName);
            return filePath;
        }


        /// <summary>
        /// Enum.ToObject(...).ToString() yields the member name, which is then used as the string
        /// key.
        /// </summary>
        public static string GetSetting(Enum key)
        {
            return ConfigurationSettings.GetSetting(Enum.ToObject(key.GetType(), key).ToString());
        }

        public static string GetSetting(string key)
        {
            if (cachedSettings.ContainsKey(key))
                return cachedSettings[key];

            XmlDocument doc;
            string filepath, applicationName;
            if (getSettingsDocument(out filepath, out doc, out applicationName))
            {

                // ".vshost" is removed from the name, so "Gateway.vshost" reads the same section
                // as "Gateway".
                string xpath = string.Format(getSearchPattern(applicationName.Replace(".vshost", "")), key);

                XmlNode node = doc.SelectSingleNode(xpath);
                if (node != null)
                {
                    // Only keys that are found are cached. An absent key reloads the file on every
                    // call, and it returns an empty string just as an empty value does.
                    cachedSettings.Add(key, node.InnerText);
                    return (node.InnerText);
                }
            }

            return (string.Empty);
        }

        public static string GetSetting(Enum key, string defaultValue)
        {
            return GetSetting( Enum.ToObject(key.GetType(), key).ToString(), defaultValue);
        }

        public static string GetSetting(string key, string defaultValue)
        {
            // The default is used only when the stored value is empty and the default itself is
            // non-empty. A warning is then logged, and the default is written to the cache and the
            // file.
            string val = GetSetting(key);
            if (val.Length == 0 && defaultValue.Length > 0)
            {
                ApplicationLog.WriteWarning(string.Format("Can't read configuration data! Key='{0}'", key));
                SetSetting(key, defaultValue);
                return defaultValue;
            }
            return val;
        }


        public static void SetSetting(Enum key, string value)
        {
            SetSetting(Enum.ToObject(key.GetType(), key).ToString(), value);
        }

        public static void SetSetting(string key, string value)
        {
            // The cache is updated before the file is touched, so the new value is returned by
            // GetSetting even when the file cannot be written.
            if (cachedSettings.ContainsKey(key))
                cachedSettings[key] = value;
            else
                cachedSettings.Add(key, value);

            XmlDocument doc;
            string filepath, applicationName;
            if (getSettingsDocument(out filepath, out doc, out applicationName))
            {
                // This call also sets _settingsRootNode, which the fallback lookups below depend
                // on.
                string xpath = string.Format(getSearchPattern(applicationName.Replace(".vshost", "")), key);

                XmlNode node = doc.SelectSingleNode(xpath);
                if (node != null)
                {
                    node.InnerText = value;
                }
                else
                {
                    XmlElement valueElement = doc.CreateElement("value");
                    valueElement.InnerText = value;

                    // This handles a setting element that exists but has no value child, by
                    // appending the new value element to it.
                    xpath = string.Format(_settingsRootNode + "/setting[@name='{0}']", key);
                    node = doc.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        node.AppendChild(valueElement);
                    }
                    else
                    {
                        xpath = _settingsRootNode;
                        // If even the settings section is missing, nothing is saved, although the
                        // cache keeps the value.
                        node = doc.SelectSingleNode(xpath);
                        if (node != null)
                        {
                            XmlElement element = doc.CreateElement("setting");
                            XmlAttribute nameAttribute = doc.CreateAttribute("name");
                            nameAttribute.Value = key;

                            XmlAttribute serializeAsAttribute = doc.CreateAttribute("serializeAs");
                            serializeAsAttribute.Value = "String";

                            element.Attributes.Append(nameAttribute);
                            element.Attributes.Append(serializeAsAttribute);
                            element.AppendChild(valueElement);

                            node.AppendChild(element);

                        }
                        else
                            return;
                    }
                }

                // Writes back to whichever candidate file was loaded, which may be App.config or
                // the first *.config file found.
                doc.Save(filepath);
            }
        }

        #endregion config file handling

        /// <summary>
        /// Fills moduleName with the path of the running program. With hModule set to IntPtr.Zero,
        /// the Win32 call reports the executable of the current process. A MissingMethodException
        /// from an unavailable native entry point is logged, and -1 is returned.
        /// </summary>
        private static int GetModuleFileName(IntPtr hModule, StringBuilder moduleName, int cch)
        {
            try
            {
                if (System.Environment.OSVersion.Platform == PlatformID.WinCE)
                    return CE_GetModuleFileName(hModule, moduleName, cch);

                if (System.Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // On Unix, hModule and cch are ignored; the entry assembly location is
                    // appended, and the new builder length is returned.
                    return moduleName.Append(System.Reflection.Assembly.GetEntryAssembly().Location).Length;                    
                }
                else
                    return XP_GetModuleFileName(hModule, moduleName, cch);
            }
            catch (MissingMethodException ex)
            {
                ApplicationLog.WriteError(ex);
            }
            return -1;
        }
    }
}
