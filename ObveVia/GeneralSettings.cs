/*
 * Stores the connection, calendar, proxy, scheduling and date-range settings and keeps them in a
 * Config subfolder beside the executing assembly. LoadGeneralSettings reads the file through
 * Serializer, or returns built-in defaults when the file does not exist, and Save writes it back.
 * The custom ISerializable pair, the SerializationInfo constructor and GetObjectData, decides what
 * goes into the file. It encrypts the three passwords with TDES under keys assembled from the
 * static keyparts table. Both methods call LoadKey before building any key, because the table is
 * empty until then.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using EncryptionService;

#endregion

namespace ObveVia
{
    [Serializable]
    public class GeneralSettings : ISerializable
    {
#pragma warning disable 169 // Remove pointless warning for next 15 lines
        /// <summary>
        /// Shared by every instance and filled only by LoadKey. The index combinations used for
        /// each password key must be identical in the deserialization constructor and in
        /// GetObjectData, or a saved password no longer decrypts.
        /// </summary>
        private static string[] keyparts = new string[19];

        private static void LoadKey()
        {
            keyparts[0]  = "<key-part-0>";
            keyparts[1]  = "<key-part-1>";
            keyparts[2]  = "<key-part-2>";
            keyparts[3]  = "<key-part-3>";
            keyparts[4]  = "<key-part-4>";
            keyparts[11] = "<key-part-11>";
            keyparts[12] = "<key-part-12>";
            keyparts[13] = "<key-part-13>";
            keyparts[14] = "<key-part-14>";
            keyparts[18] = "<key-part-18>";
            keyparts[17] = "<key-part-17>";
            keyparts[16] = "<key-part-16>";
            keyparts[15] = "<key-part-15>";
            keyparts[10] = "<key-part-10>";
            keyparts[9]  = "<key-part-9>";
            keyparts[8]  = "<key-part-8>";
            keyparts[7]  = "<key-part-7>";
            keyparts[6]  = "<key-part-6>";
            keyparts[5]  = "<key-part-5>";
        }
#pragma warning restore 169

        private readonly string    _gwUsername;
        private readonly string    _gwPassword;
        private readonly string    _gwServer;
        private readonly int       _gwPort;
        private readonly string    _gdUsername;
        private readonly string    _gdPassword;
        private string _pxUsername;
        private string _pxPassword;
        /// <summary>
        /// The constructor stores the caller's list instances without copying them, and the getters
        /// return the same references, so changes a caller makes to these lists alter the saved
        /// settings.
        /// </summary>
        private readonly List<string> _gwCalendars;
        private readonly List<string> _gdCalendars;
        private int _past;
        private int _future;

        private bool _scheduleEnabled;
        private bool _roamingEnabled;
        private string _roamingPath = "";

        public GeneralSettings(string gwusername, string gwpassword, string gwserver, int gwport, string gdusername,
                               string gdpassword, List<string> gwcalendars, List<string> gdcalendars,
                               bool scheduleEnabled, bool roamingEnabled, string roamingPath, string pxusername,
                               string pxpassword, int past, int future)
        {
            _gwUsername     = gwusername;
            _gwPassword     = gwpassword;
            _gwServer       = gwserver;
            _gwPort         = gwport;
            _gdUsername     = gdusername;
            _gdPassword     = gdpassword;
            _gwCalendars    = gwcalendars;
            _gdCalendars    = gdcalendars;
            _scheduleEnabled  = scheduleEnabled;
            _roamingEnabled   = roamingEnabled;
            _roamingPath      = roamingPath;
            _pxUsername       = pxusername;
            _pxPassword       = pxpassword;
            _past             = past;
            _future           = future;
        }

        private static string applicationPath()
        {
            return
                Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
        }

        public static GeneralSettings LoadGeneralSettings()
        {
            // Defaults returned when no settings file exists: port 1677, 1 past day and 5 future
            // days, with everything else empty or false.
            var gs = new GeneralSettings("", "", "", 1677, "", "", new List<string>(), new List<string>(), false, false, "", "", "", 1, 5);
            var path = applicationPath() + "\\Config\\GeneralSettings.sjg";
            try
            {
                gs = (GeneralSettings) Serializer.Deserialize(path);
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception exception)
            {
                // Any other failure, such as a corrupt file or a changed field type, is wrapped
                // with the path so the message shows which file failed.
                throw new SyncJobException(exception, "Unable to load file " + path + " (" + exception.Message + ")");
            }

            return gs;
        }

        public void Save(bool updateTask)
        {
            try
            {
                // The file is written before the task update below, so if UpdateTask throws, the
                // new settings are already on disk and the failure is still reported as a
                // SyncJobException.
                Serializer.Serialize(applicationPath() + "\\Config\\GeneralSettings.sjg", this);
                if (_scheduleEnabled)
                {
                    // The task is updated only when scheduling is enabled and the caller asks for
                    // it. Turning scheduling off therefore never calls UpdateTask from this
                    // method.
                    if (updateTask)
                    {
                        SettingsDialog.UpdateTask(this);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new SyncJobException(exception,
                                           "Error while saving settings to disk.\n\nFilename: " + applicationPath() + "\\Config\\GeneralSettings.sjg\n\nReason: " + exception.Message);
            }
        }

        public GeneralSettings(SerializationInfo info, StreamingContext ctxt)
        {
            // Must run before the TDESDecrypt calls below, which read keyparts entries.
            LoadKey();
            _gwUsername  = (string) info.GetValue("GwUsername", typeof (string));
            _gwServer    = (string) info.GetValue("GwServer", typeof (string));
            _gdUsername  = (string) info.GetValue("GdUsername", typeof (string));
            // Set before the optional proxy block, so a file without proxy entries leaves both
            // values empty rather than null.
            _pxUsername  = "";
            _pxPassword  = "";
            try
            {
                _gwPort = (int) info.GetValue("GwPort", typeof (int));
            }
            catch (SerializationException)
            {
                // Files that lack GwPort fall back to the same 1677 port used as the default in
                // LoadGeneralSettings.
                _gwPort = 1677;
            }
            _gwCalendars = (List<string>) info.GetValue("GwCalendars", typeof (List<string>));
            _gdCalendars = (List<string>) info.GetValue("GdCalendars", typeof (List<string>));

            var gwpw = (string) info.GetValue("GwPassword", typeof (string));
            var gdpw = (string) info.GetValue("GdPassword", typeof (string));

            // Each key is six keyparts entries followed by "calendar". The same sequence appears
            // in GetObjectData, and the two must stay in step.
            _gwPassword = gwpw.TDESDecrypt(keyparts[11] + keyparts[3] + keyparts[5] + keyparts[4] + keyparts[8] + keyparts[4] + "calendar");
            _gdPassword = gdpw.TDESDecrypt(keyparts[3] + keyparts[6] + keyparts[12] + keyparts[1] + keyparts[13] + keyparts[0] + "calendar");
            // A missing entry ends the block at that point. If scheduleEnabled is absent, both
            // flags stay false and roamingPath keeps its field initializer value of "". If only
            // roamingPath is absent, the two flags are still read.
            try
            {
                _scheduleEnabled = (bool) info.GetValue("scheduleEnabled", typeof (bool));
                _roamingEnabled  = (bool) info.GetValue("roamingEnabled", typeof (bool));
                _roamingPath     = (string) info.GetValue("roamingPath", typeof (string));
            }
            catch (SerializationException)
            {
            }
            try
            {
                // PxPassword is read before PxUsername, so if PxPassword is missing, the username
                // also stays "".
                var pxpw = (string) info.GetValue("PxPassword", typeof (string));
                _pxUsername = (string) info.GetValue("PxUsername", typeof (string));
                // An empty stored value is not decrypted, and the password stays "".
                if (pxpw.Length > 0)
                {
                    _pxPassword = pxpw.TDESDecrypt(keyparts[6] + keyparts[6] + keyparts[4] + keyparts[1] + keyparts[3] + keyparts[11] + "calendar");
                }
            }
            catch (SerializationException)
            {
            }
            try
            {
                _past   = (int) info.GetValue("pastdays", typeof (int));
                _future = (int) info.GetValue("futuredays", typeof (int));
                // A negative stored value is replaced separately for each field. For example,
                // stored -1 and 90 become 30 and 90.
                if (_past < 0)
                {
                    _past = 30;
                }
                if (_future < 0)
                {
                    _future = 180;
                }
            }
            catch (SerializationException)
            {
            }
            // Also covers files with no day entries at all, since both ints are then still 0. For
            // example, a missing pastdays and futuredays give 30 and 180. A file holding 10 and 0
            // keeps those values, because only the pair 0 and 0 is reset.
            if (_past == 0 && _future == 0)
            {
                _past   = 30;
                _future = 180;
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Needed because this can run on an instance created through the public constructor,
            // where LoadKey has not yet been called.
            LoadKey();
            // The entry names must match the strings read by the deserialization constructor
            // exactly. Only the three passwords are encrypted, and all other values are written as
            // they are.
            info.AddValue("GwUsername", _gwUsername);
            info.AddValue("GwServer", _gwServer);
            info.AddValue("GwPort", _gwPort);
            info.AddValue("GwCalendars", _gwCalendars);
            info.AddValue("GdUsername", _gdUsername);
            info.AddValue("GdCalendars", _gdCalendars);
            info.AddValue("PxUsername", _pxUsername);

            var gwpw = _gwPassword.TDESEncrypt(keyparts[11] + keyparts[3] + keyparts[5] + keyparts[4] + keyparts[8] + keyparts[4] + "calendar");
            var gdpw = _gdPassword.TDESEncrypt(keyparts[3] + keyparts[6] + keyparts[12] + keyparts[1] + keyparts[13] + keyparts[0] + "calendar");
            // The proxy password is always written encrypted, even when empty. On load, an empty
            // stored string is skipped rather than decrypted.
            var pxpw = _pxPassword.TDESEncrypt(keyparts[6] + keyparts[6] + keyparts[4] + keyparts[1] + keyparts[3] + keyparts[11] + "calendar");

            info.AddValue("GdPassword", gdpw);
            info.AddValue("GwPassword", gwpw);
            info.AddValue("PxPassword", pxpw);
            info.AddValue("scheduleEnabled", _scheduleEnabled);
            info.AddValue("roamingEnabled", _roamingEnabled);
            info.AddValue("roamingPath", _roamingPath);
            info.AddValue("pastdays", _past);
            info.AddValue("futuredays", _future);
        }

        /// <summary>
        /// The Gw and Gd values are readonly fields, so changing them means building a new instance
        /// through the constructor.
        /// </summary>
        public string GwUsername
        {
            get { return _gwUsername; }
        }

        public string GwPassword
        {
            get { return _gwPassword; }
        }

        public string GwServer
        {
            get { return _gwServer; }
        }

        public int GwPort
        {
            get { return _gwPort; }
        }

        public string GdUsername
        {
            get { return _gdUsername; }
        }

        public string GdPassword
        {
            get { return _gdPassword; }
        }

        public List<string> GwCalendars
        {
            get { return _gwCalendars; }
        }

        public List<string> GdCalendars
        {
            get { return _gdCalendars; }
        }

        public string ProxyUsername
        {
            get { return _pxUsername; } set { _pxUsername = value; }
        }

        public string ProxyPassword
        {
            get { return _pxPassword; } set { _pxPassword = value; }
        }

        public bool ScheduleEnabled
        {
            get { return _scheduleEnabled; } set { _scheduleEnabled = value; }
        }

        public bool RoamingEnabled
        {
            get { return _roamingEnabled; } set { _roamingEnabled = value; }
        }

        public string RoamingPath
        {
            get { return _roamingPath; } set { _roamingPath = value; }
        }

        /// <summary>
        /// The setters store any value. The corrections for negative values and for both values
        /// being 0 happen only when the settings are loaded from file.
        /// </summary>
        public int PastDays
        {
            get { return _past; } set { _past = value; }
        }

        public int FutureDays
        {
            get { return _future; } set { _future = value; }
        }
    }
}
