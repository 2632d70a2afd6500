using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using CalendarSyncUtil;
using Information;
using System.Text.RegularExpressions;

namespace ObveVia
{
    /// <summary>
    /// Represents a set of configuration parameters
    /// </summary>
    [Serializable]
    internal class ConfigurationSet : ISerializable
    {
        /// <summary>
        /// Display name of the configuration set
        /// </summary>
        private string _name;

        /// <summary>
        /// Groupwise calendar/address book that gets synchronized
        /// </summary>
        private string _gwCalendarName;

        /// <summary>
        /// Google Calendar/contact list that gets synchronized
        /// </summary>
        private string _gdCalendarName;
        /// <summary>
        /// True to copy called participants; stays false for sets stored without this entry.
        /// </summary>
        private bool _gdSyncParticipants;

        /// <summary>
        /// True to merge entries from all GroupWise calendars
        /// </summary>
        private bool _gwMerge;

        /// <summary>
        /// True to include invites in GroupWise Synchronization
        /// </summary>
        private bool _gwIncludeInvites;

        /// <summary>
        /// True if this configuration set has been configured to run periodically.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Initializes a new instance with the given properties
        /// </summary>
        /// <param name="name"></param>
        /// <param name="gwcalname"></param>
        /// <param name="gwmerge"></param>
        /// <param name="gwinclinvites"></param>
        /// <param name="gdcalname"></param>
        /// <param name="gdsyncparticipants"></param>
        /// <param name="isactive"></param>
        public ConfigurationSet(string name, string gwcalname, bool gwmerge, bool gwinclinvites,
            string gdcalname, bool gdsyncparticipants, bool isactive)
        {
            _name = name;
            _gwCalendarName = gwcalname;
            _gwMerge = gwmerge;
            _gwIncludeInvites = gwinclinvites;
            _gdCalendarName = gdcalname;
            _gdSyncParticipants = gdsyncparticipants;
            _isActive = isactive;
        }

        /// <summary>
        /// Initializes a new instance without configuration parameters
        /// </summary>
        /// <param name="name"></param>
        public ConfigurationSet(string name)
        {
            // The other settings keep their defaults: strings null and flags false.
            _name = name;
        }

        /// <summary>
        /// Loads the specified configuration set
        /// </summary>
        /// <param name="name">Name of the configuration set</param>
        /// <returns>A new configuration set if there is no 
        /// configuration set with the given name, otherwise 
        /// the existing configuration set is returned</returns>
        public static ConfigurationSet LoadConfigurationSet(string name)
        {
            try
            {
                ConfigurationSet config = new ConfigurationSet(name);
                ConfigurationSet oldConfig = null;
                // The file name comes from ProperFilename, so names that differ only in invalid
                // characters, such as "a:b" and "a?b", share the file "a_b.sjc".
                if (File.Exists(applicationPath() 
                    + @"\Config\" + ProperFilename(name) + ".sjc"))
                    oldConfig = (ConfigurationSet)
                        Serializer.Deserialize(applicationPath()
                        + @"\Config\" + ProperFilename(name) + ".sjc");
                // With no file, the new set keeps only its name; its strings stay null and its
                // flags false.
                if (oldConfig != null)
                {
                    config = oldConfig;
                    // The name is never written by GetObjectData, so a loaded set has no name
                    // until it is set here from the argument.
                    config.Name = name;
                }
                return config;
            }
            catch (Exception ex)
            {
                throw new SyncJobException(ex, "Error while loading configuration set "
                    + applicationPath() + @"\Config\" + ProperFilename(name) + ".sjc");
            }
        }

        /// <summary>
        /// Deletes a config set
        /// </summary>
        /// <param name="name"></param>
        public static void DeleteConfigurationSet(string name)
        {
            try
            {
                // File.Delete does not throw when the file is missing, so deleting an unknown set
                // passes silently.
                File.Delete(applicationPath()
                    + @"\Config\" + ProperFilename(name) + ".sjc");
            }
            catch (Exception ex)
            {
                throw new SyncJobException(ex, "Problem while deleting file: "
                    + applicationPath()
                    + @"\Config\" + ProperFilename(name) + ".sjc");
            }
        }

        /// <summary>
        /// Determines if there is a configuration set with specified name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool Exists(string name)
        {
            // A null name would reach ProperFilename, where Regex.Replace throws
            // ArgumentNullException.
            if (name == null)
                return false;
            else
                return File.Exists(applicationPath()
                    + @"\Config\" + ProperFilename(name) + ".sjc");
        }

        public static void CreateConfigurationSet(string name)
        {
            // File.Create makes a zero-length file and truncates any existing set with the same
            // cleaned name.
            FileStream fStream = File.Create(applicationPath()
                + @"\Config\" + ProperFilename(name) + ".sjc");
            fStream.Close();
        }

        public static List<string> GetConfigurationSets()
        {
            List<string> configList = new List<string>();
            // GetFiles throws DirectoryNotFoundException when the Config folder is missing.
            DirectoryInfo dirInfo = new DirectoryInfo(applicationPath() + @"\Config");
            foreach (FileInfo fileInfo in dirInfo.GetFiles("*.sjc"))
            {
                // The extension is cut off, so this returns the cleaned file name, not the display
                // name: "a:b" is listed as "a_b".
                configList.Add(fileInfo.Name.Substring(0,
                    fileInfo.Name.Length - fileInfo.Extension.Length));
            }
            return configList;
        }

        /// <summary>
        /// Saves current configuration set to the file
        /// </summary>
        public void Save()
        {
            // The name is kept only in the file name, so renaming a set and saving writes a new
            // file and leaves the old one.
            Serializer.Serialize(applicationPath()
                + @"\Config\" + ProperFilename(_name) + ".sjc", this);
        }

        //Serializing methods
        public ConfigurationSet(SerializationInfo info, StreamingContext ctxt)
        {
            _isActive = (bool) info.GetValue("IsActive", typeof(bool));
            _gwCalendarName = (string)info.GetValue("GwCalendarName", typeof(string));
            _gwIncludeInvites = (bool)info.GetValue("GwIncludeInvites", typeof(bool));
            _gwMerge = (bool)info.GetValue("GwMerge", typeof(bool));
            _gdCalendarName = (string)info.GetValue("GdCalendarName", typeof(string));
            // A stored set may lack this entry, and GetValue throws for a missing name, so it is
            // looked up first; when absent the field stays false.
            if (ContainsSyncParticipants(info))
            {
                _gdSyncParticipants = (bool)info.GetValue("GdSyncParticipants", typeof(bool));
            }
        }

        private bool ContainsSyncParticipants(SerializationInfo info)
        {
            foreach (SerializationEntry val in info)
            {
                if (val.Name == "GdSyncParticipants")
                    return true;
            }
            return false;
        }
            

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Keys must match those read in the serialization constructor; the order does not
            // matter.
            info.AddValue("GwCalendarName", _gwCalendarName);
            info.AddValue("GwIncludeInvites", _gwIncludeInvites);
            info.AddValue("GwMerge", _gwMerge);
            info.AddValue("GdCalendarName", _gdCalendarName);
            info.AddValue("GdSyncParticipants", _gdSyncParticipants);
            info.AddValue("IsActive", _isActive);
        }

        /// <summary>
        /// Strips invalid characters from a filename
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ProperFilename(string name)
        {
            // Both sets are joined into one character class; duplicate characters do no harm.
            string invalidChars =
                new string(System.IO.Path.GetInvalidFileNameChars()) +
                new string(System.IO.Path.GetInvalidPathChars());

            // The characters are escaped so that ones like '\\' and '|' are matched literally
            // inside the brackets. Each invalid character becomes '_', for example "Work:Cal?"
            // gives "Work_Cal_".
            Regex r = new Regex(
              String.Format("[{0}]", Regex.Escape(invalidChars)));
            return r.Replace(name, "_");
        }

        //Public properites

        /// <summary>
        /// Name of the GroupWise calendar or address book to sync from.
        /// </summary>
        public string GwCalendar
        {
            get { return _gwCalendarName; }
        }

        /// <summary>
        /// True to include invitations as all day events in GrouWise Synchronization.
        /// </summary>
        public bool GwIncludeInvites
        {
            get { return _gwIncludeInvites; }
        }

        /// <summary>
        /// True to merge calendar entries from all calendars to sync.
        /// </summary>
        public bool GwMerge
        {
            get { return _gwMerge; }
        }

        /// <summary>
        /// Name of the Google Calendar or Contact List to sync to.
        /// </summary>
        public string GdCalendar
        {
            get { return _gdCalendarName; }
        }

        /// <summary>
        /// True if this configuration set is synced periodically.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Display name of this configuration set
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Whether to synchronize called participants
        /// </summary>
        public bool GdSyncParticipants
        {
            get { return _gdSyncParticipants; }
        }
        
        /// <summary>
        /// Gets the directory of the currently executing assembly
        /// </summary>
        /// <returns></returns>
        private static string applicationPath()
        {
            // Config paths are rooted at the assembly folder, so they do not depend on the current
            // directory of the process.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
