/*
 * ServiceSettingsEngine holds the current ServiceSettings, either fresh defaults from
 * CreateDefault or those Load reads from ServiceSettings.xml in the folder that SettingsLocation
 * yields. XmlSerializer sets only the elements present in the file, so every other field keeps the
 * initial value written in ServiceSettings or Account.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using BackupAgent.Known.Objects.Framework;

namespace BackupAgent.Common.Entities.Settings
{
    public class ServiceSettingsEngine
    {
        public bool IsReadOnly;
        public bool UseDefault;
        public Function<Function<string>> SettingsLocation;
        public ServiceSettings Settings;

        public void CreateDefault()
        {
            Settings = new ServiceSettings();
        }

        public void Load()
        {
            // SettingsLocation returns a function, so both calls are needed to reach the folder.
            // OpenRead throws FileNotFoundException when the file is missing, and Deserialize
            // throws InvalidOperationException on malformed XML.
            string file = Path.Combine(SettingsLocation()(), "ServiceSettings.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(ServiceSettings));
            using (FileStream stream = File.OpenRead(file))
            {
                Settings = (ServiceSettings)serializer.Deserialize(stream);
            }
        }
    }

    public class ServiceSettings
    {
        public Account Account = new Account();
        public bool SendBackupStatusReport;
        public bool SendRestoreStatusReport;
        public string ComputerName;
        public int ServiceTimeOut = 100000;
        public string TrackLogsFolder = "TrackLogs";
        public bool TrackServerResponse;
        public string TempDirectory;
        public string TempDirectoryPath;
        public string webref;
        public string Language = "en";
        public string Diagnostics = "Diagnostics.log";

        public void SetComputerName(string name)
        {
            ComputerName = name;
        }
    }

    public class Account
    {
        public string UserName;
        public string Password;
        /// <summary>
        /// A null SecretKey makes backup and restore move file contents unencrypted.
        /// </summary>
        public string SecretKey;
    }

    public class SettingsNotFoundException : Exception
    {
        public SettingsNotFoundException() : base("Settings not found.")
        {
        }
    }

    public class SettingsIncorrectException : Exception
    {
        public SettingsIncorrectException(string name) : base("Setting " + name + " is incorrect.")
        {
        }
    }
}
