/*
 * Runs one GroupWise-to-Google calendar synchronization from the command line. Main parses the
 * options and applies license-dependent limits to the date window. It then reads a per-link .dat
 * file holding the last sync time, the previous window and encrypted passwords, fills a
 * SynchronizationSettings object and hands it to Synchronize. Synchronize connects to both
 * services, reads items in the window, lets CalendarSynchronizer compute changes and deletes with
 * GroupWise as master, and applies them to both sides. Main overwrites the .dat file only after
 * Synchronize returns, so ReadConfigurationFile, UpdatePasswords and Main must agree on its line
 * order and on which keyparts combination encrypts each line.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.IO;
using System.Linq;
using System.Reflection;
using UnifiedClasses;
using EncryptionService;
using GoogleDataApi;
using GroupWiseApi;
using ConsoleWriter;
using System.Timers;
using Synchronizer;
using Information;

namespace CalendarSyncUtil
{
    /// <summary>
    /// Static only; Main, Synchronize and the file helpers share the keyparts array and the appid
    /// field.
    /// </summary>
    public class Program : SyncApplicationBase
    {
        /// <summary>
        /// Holds the 19 pieces from which the three encryption keys for the .dat file are built;
        /// every slot is null until LoadKey runs, so each method that encrypts or decrypts calls
        /// LoadKey first.
        /// </summary>
        private static string[] keyparts = new string[19];
        /// <summary>
        /// Appended to every encryption key and passed to the license checks; Main declares a local
        /// with the same value, while ReadConfigurationFile, UpdatePasswords and Synchronize read
        /// this field.
        /// </summary>
        public static string appid = "calendar";

       
        /// <summary>
        /// Assigns each of the 19 slots; the order of assignment does not matter, and repeated
        /// calls write the same values, so calling it from several entry points leaves the array
        /// unchanged.
        /// </summary>
        private static void LoadKey()
        {
            keyparts[0] = "KEYPART_00";
            keyparts[1] = "KEYPART_01";
            keyparts[2] = "KEYPART_02";
            keyparts[3] = "KEYPART_03";
            keyparts[4] = "KEYPART_04";
            keyparts[11] = "KEYPART_11";
            keyparts[12] = "KEYPART_12";
            keyparts[13] = "KEYPART_13";
            keyparts[14] = "KEYPART_14";
            keyparts[18] = "KEYPART_18";

            keyparts[17] = "KEYPART_17";
            keyparts[16] = "KEYPART_16";
            keyparts[15] = "KEYPART_15";
            keyparts[10] = "KEYPART_10";
            keyparts[9] = "KEYPART_09";
            keyparts[8] = "KEYPART_08";
            keyparts[7] = "KEYPART_07";
            keyparts[6] = "KEYPART_06";
            keyparts[5] = "KEYPART_05";
        }

        /// <summary>
        /// Returns 0 after a completed run. Returns 1 for missing required settings, a missing
        /// GroupWise password or any exception, which is caught at the end and logged with its full
        /// text.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // Shadows the static appid with the same value; the license calls inside Main use
                // this local.
                var appid = "calendar";

                LoadKey();

                string gw_username = "";
                string gw_password = "";
                string gw_server = "";
                // Default GroupWise port, kept when -gwq is absent or is not a valid integer.
                int gw_port = 1677;
                string gw_calendar = "Calendar";
                bool gw_mergecalendars = true;
                bool gw_includeinvites = false;

                string gd_username = "";
                string gd_calendar = "";

                string proxy_username = "";
                string proxy_password = "";

                string trustedname = "";
                string trustedkey = "";

                string datapath = "";

                string proxyuser = "";

                bool debugMode = false;
                bool savepasswords = true;
                bool gd_participants = false;

                bool enterpriseapps = false;

                // Unlicensed defaults: with past_days 5 and future_days 1, SCOPESTART is yesterday
                // at midnight and SCOPEEND is today plus 5 days at midnight.
                int past_days = 5;
                int future_days = 1;
                string fuStr = "";
                string psStr = "";

                DateTime SCOPESTART = DateTime.Now.Date - new TimeSpan(future_days, 0, 0, 0);
                DateTime SCOPEEND = DateTime.Now.Date + new TimeSpan(past_days, 0, 0, 0, 0);
                // First-sync defaults built from the epoch date: LASTSCOPEEND becomes 6 January
                // 1970 and LASTSCOPESTART 31 December 1969.
                DateTime LASTSYNC = new DateTime(1970, 1, 1);
                DateTime LASTSCOPEEND = LASTSYNC.Date + new TimeSpan(past_days, 0, 0, 0);
                DateTime LASTSCOPESTART = LASTSYNC - new TimeSpan(future_days, 0, 0, 0);

                ConsoleHeader(Assembly.GetExecutingAssembly(), "GW <-> Google Calendar Sync");

                // Holds -gwq as text so that a bad port can be reported instead of stopping the
                // run.
                string portParameter = "";
                
                // Every argument is handed to each option reader, so options may appear in any
                // order.
                foreach (string s in args)
                {
                    GetArgument(s, "gwu", ref gw_username);
                    GetArgument(s, "gwp", ref gw_password);
                    GetArgument(s, "gws", ref gw_server);
                    GetArgument( s, "gwc", ref gw_calendar );
                    GetArgument(s, "gwq", ref portParameter);
                    GetBoolArgument(s, "gwm", ref gw_mergecalendars);
                    GetBoolArgument(s, "sps", ref savepasswords);
                    GetBoolArgument(s, "gwi", ref gw_includeinvites);
                    GetBoolArgument(s, "gda", ref gd_participants );
                    GetArgument(s, "gdu", ref gd_username );
                    GetArgument(s, "gdc", ref gd_calendar );
                    GetArgument(s, "rdp", ref datapath);
                    GetArgument(s, "pxu", ref proxy_username);
                    GetArgument(s, "pxp", ref proxy_password);
                    GetArgument(s, "gwx", ref proxyuser);
                    GetArgument(s, "tid", ref trustedname);
                    GetArgument(s, "tky", ref trustedkey);
                    GetArgument(s, "pst", ref psStr);
                    GetArgument(s, "fut", ref fuStr);
                    GetBoolArgument(s, "cjd", ref debugMode);
                }

                // Only the GroupWise username, the server and the Google calendar name are checked
                // here; the help screen waits for a key press before exit code 1 is returned.
                if (gw_username.Length == 0 || gw_server.Length == 0 || gd_calendar.Length == 0 )
                {
                    CWriter.Write("Usernames, Groupwise server hostname and Google Calendar name are non-optional settings.");
                    ShowExplanation();
                    return 1;
                }

                // Values are trimmed first, so a whitespace-only -gwx or -tid does not count as
                // set.
                if (proxyuser.Trim().Length > 0)
                    enterpriseapps = true;

                if (trustedname.Trim().Length > 0)
                    enterpriseapps = true;

                // Proxy or trusted-application options require the delayed license check to pass;
                // otherwise the thrown exception reaches the outer catch and the run ends with 1.
                if (enterpriseapps)
                {
                    if (!IsDelayedLicensed(appid))
                    {
                        throw new Exception("Selected options require domain license");
                    }
                }

                CWriter.Write("Licensed to", "{0}", GetLicenseInfo(gw_username, appid));

                // Invitations depend on participant sync: with -gwi=true but -gda left false,
                // invites are switched off and a note is logged.
                if (!gd_participants)
                {
                    if (gw_includeinvites)
                    {
                        CWriter.Write("Disabling invitations (Due to not synchronizing participants) use -gda=True to synchronize participants");
                        gw_includeinvites = false;
                    }
                }

                // Any parse failure keeps port 1677; for example -gwq=abc logs the warning and the
                // run continues.
                if (portParameter.Length > 0)
                {
                    try
                    {
                        gw_port = Int32.Parse(portParameter);
                    }
                    catch (Exception)
                    {
                        CWriter.Write("Invalid port specified, assuming default");
                    }
                }

                if (debugMode) CWriter.Write("DEBUG", "Debug logging enabled.");

                // Licensed runs widen the window to 180 and 30 days before applying -fut and -pst;
                // the day counts change only inside this block, so unlicensed runs ignore both
                // options.
                if (IsLicensed(gw_username, appid) || IsDelayedLicensed(appid))
                {
                    past_days = 180;
                    future_days = 30;

                    try
                    {
                        // psStr comes from -pst. An empty or non-numeric value throws
                        // FormatException, which is swallowed. Zero or negative values are
                        // ignored. In all these cases the value stays 30.
                        if (int.Parse(psStr) > 0)
                            future_days = Int32.Parse(psStr);
                    }
                    catch (FormatException) { };
                    try
                    {
                        // fuStr comes from -fut and is accepted only between 1 and 1094; for
                        // example -fut=400 sets past_days to 400 and SCOPEEND to today plus 400
                        // days, while -fut=2000 keeps 180.
                        if (int.Parse(fuStr) > 0 && int.Parse(fuStr) < 1095)
                            past_days = Int32.Parse(fuStr);
                    }
                    catch (FormatException) { };

                    // Recomputed because the counts above may have changed; with the licensed
                    // defaults SCOPESTART is 30 days before today and SCOPEEND is 180 days after.
                    SCOPESTART = DateTime.Now.Date - new TimeSpan(future_days, 0, 0, 0);
                    SCOPEEND = DateTime.Now.Date + new TimeSpan(past_days, 0, 0, 0, 0);

                    // The previous-window defaults are also rebuilt from the 1970 date with the
                    // new counts, for use when the .dat file supplies no values.
                    LASTSCOPEEND = LASTSYNC.Date + new TimeSpan(past_days, 0, 0, 0);
                    LASTSCOPESTART = LASTSYNC - new TimeSpan(future_days, 0, 0, 0);
                }


                // application path
                string applicationPath = ApplicationPath();
                string filename;
                // A custom path is normalized to backslashes and given a trailing backslash, so
                // C:/sync/data becomes C:\sync\data\ before the file name is appended.
                if (datapath.Length > 0)
                {
                    datapath = datapath.Replace("/", "\\");
                    if (datapath.Substring(datapath.Length - 1, 1) != "\\")
                        datapath += "\\";
                    applicationPath = datapath;
                }
                else
                {
                    // Without -rdp the .dat file lives in a Config folder under the current
                    // working directory; the value from ApplicationPath is replaced in both
                    // branches.
                    applicationPath = Directory.GetCurrentDirectory() + "\\Config";
                }
                // dat file name
                filename = applicationPath + "\\" + CreateFileName(gw_username, gw_calendar, gd_username, gd_calendar);

                // Slots used below: 0 is the last sync, 1 the previous window end, 2 the decrypted
                // GroupWise password, 4 the previous window start and 8 the decrypted proxy
                // password; all are null when the file does not exist.
                string[] lastSettings = ReadConfigurationFile(filename);

                // Passwords given on the command line take precedence; stored ones only fill in
                // empty values.
                if (gw_password.Length == 0 && lastSettings[2] != null) gw_password = lastSettings[2];
                if (proxy_password.Length == 0 && lastSettings[8] != null) proxy_password = lastSettings[8];


                // Trusted-application access needs no user password, so a placeholder passes the
                // check below; Synchronize then connects with the trusted name and key instead.
                if (trustedname.Trim().Length > 0)
                    gw_password = ".";

                if (gw_password.Length == 0)
                {
                    CWriter.Write("Groupwise password is missing.");
                    ShowExplanation();
                    return 1;
                }
                else
                {
                    try
                    {
                        // On a first run lastSettings[0] is null and DateTime.Parse throws, so the
                        // catch keeps the 1970 defaults; a failure on a later line keeps any
                        // values already assigned above it.
                        LASTSYNC = DateTime.Parse(lastSettings[0]);
                        // The previous end defaults to the last sync date plus past_days and is
                        // then replaced by the stored end when one is present.
                        LASTSCOPEEND = LASTSYNC.Date + new TimeSpan(past_days, 0, 0, 0);
                        if (lastSettings[1] != null)
                            LASTSCOPEEND = DateTime.Parse(lastSettings[1]);


                        if (lastSettings[4] != null)
                            LASTSCOPESTART = DateTime.Parse(lastSettings[4]);

                        CWriter.Write("Last sync date/time: " + LASTSYNC.ToString());

                        if (debugMode)
                        {
                            CWriter.Write("DEBUG", "lastsync: {0}", LASTSYNC);
                            CWriter.Write("DEBUG", "lasthorizon: {0}", LASTSCOPEEND);
                            CWriter.Write("DEBUG", "laststart: {0}", LASTSCOPESTART);
                        }
                    }
                    catch (Exception)
                    {
                        CWriter.Write("Could not parse last sync data, assuming first sync.");
                    }
                    if (lastSettings[2] != null && gw_password.Length == 0)
                        gw_password = lastSettings[2];


                    // Everything Synchronize needs is copied into one settings object; the last
                    // sync time and the previous window are passed on to
                    // CalendarSynchronizer.Synchronize unchanged.
                    SynchronizationSettings ss = new SynchronizationSettings();

                    ss.SyncScopeStart = SCOPESTART;
                    ss.SyncScopeEnd = SCOPEEND;

                    ss.LastSynchronization = LASTSYNC;
                    ss.LastScopeStart = LASTSCOPESTART;
                    ss.LastScopeEnd = LASTSCOPEEND;

                    ss.GoogleUsername = gd_username;
                    ss.GoogleCalendar = gd_calendar;
                    ss.GoogleSyncParticipants = gd_participants;

                    ss.GrouwpiseUsername = gw_username;
                    ss.GrouwpisePassword = gw_password;
                    ss.GrouwpiseCalendar = gw_calendar;
                    ss.GrouwpiseServer = gw_server;
                    ss.GrouwpisePort = gw_port;
                    ss.GrouwpiseIncludeInvites = gw_includeinvites;
                    ss.GrouwpiseMergeCalendars = gw_mergecalendars;

                    ss.ProxyUsername = proxy_username;
                    ss.ProxyPassword = proxy_password;

                    ss.PermissionsPath = applicationPath;

                    // The proxy user is set only when the delayed license is valid; UseProxyUser
                    // makes Synchronize reopen the calendar through that user's account.
                    if( proxyuser.Trim().Length > 0)
                    {
						if( IsDelayedLicensed( appid ) )
						{
	                        ss.GroupwiseProxyUser = proxyuser.Trim();
	                        ss.UseProxyUser = true;
						}
						else
						{
							throw new Exception( "License not valid for -gwx parameter." );
						}
                    }

                    // The trusted key is stored only alongside a non-empty trusted name, because
                    // Synchronize chooses the trusted login by the name alone.
                    if (trustedname.Trim().Length > 0)
                    {
						if( IsDelayedLicensed( appid ) )
						{
							ss.GroupwiseTrustedName = trustedname.Trim();
							ss.GroupwiseTrustedKey = trustedkey.Trim();
						}
						else
						{
							throw new Exception( "License not valid for Trusted use." );
						}
                    }

                    // The .dat file is rewritten only after this returns, so a failed sync leaves
                    // the previous timestamp and window in place for the next attempt.
                    Synchronize(ss, debugMode);

                    // FileMode.Create empties an existing file. Lines are written in the order
                    // ReadConfigurationFile expects: timestamp, GroupWise password, second
                    // password slot, window end, window start, proxy password.
                    FileStream fs = new FileStream(filename, FileMode.Create);
                    fs.Position = 0;
                    System.IO.StreamWriter myFile = new System.IO.StreamWriter(fs);
                    // The sortable s format is read back by DateTime.Parse on the next run; the
                    // recorded time is when the sync finished, not when it started.
                    myFile.WriteLine(string.Format("{0:s}", DateTime.Now));

                    if (savepasswords)
                    {
                        CWriter.Write("Main", "Encrypting and writing passwords...");
                        myFile.WriteLine(Encryption.TDESEncrypt(gw_password, keyparts[10] + keyparts[3] + keyparts[5] + keyparts[6] + keyparts[8] + keyparts[4] + appid));
                        // An empty string is encrypted into the second password slot with its own
                        // key, so the line count stays fixed and UpdatePasswords can overwrite
                        // that line.
                        myFile.WriteLine(Encryption.TDESEncrypt("", keyparts[9] + keyparts[6] + keyparts[2] + keyparts[1] + keyparts[13] + keyparts[0] + appid));
                    }
                    else
                    {
                        // Two blank lines keep the later lines in place; ReadConfigurationFile
                        // skips blank password lines, so the next run needs -gwp again.
                        myFile.WriteLine();
                        myFile.WriteLine();
                        CWriter.Write("Main", "Not storing passwords.");
                    }
                    // The current window is stored so that it becomes the previous window on the
                    // next run.
                    myFile.WriteLine(string.Format("{0:s}", SCOPEEND));
                    myFile.WriteLine(string.Format("{0:s}", SCOPESTART));

                    // The proxy password is written encrypted whether or not -sps is set.
                    myFile.WriteLine(Encryption.TDESEncrypt(proxy_password, keyparts[7] + keyparts[9] + keyparts[12] + keyparts[10] + keyparts[1] + keyparts[0] + appid));
                    myFile.Close();

                    CWriter.Write("Main", "Done.");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                CWriter.Write("EXCEPTION", ex.Message);
                CWriter.Write("Logging exception: " + ex.ToString());
                CWriter.Write("Fatal Exception, exiting...");
                return 1;
            }
        }

        /// <summary>
        /// Reads Google items between the two dates; the two trailing flags are fixed at true and
        /// false for every call.
        /// </summary>
        private static List<UnifiedItemBase> GetGoogleCalendar(GoogleCalendarHandler gdclient, string calendar, DateTime syncstart, DateTime syncend)
        {
            return gdclient.GetItems(calendar, syncstart, syncend, true, false);
        }

        /// <summary>
        /// Passes the merge and include-invites settings straight through to the GroupWise handler.
        /// </summary>
        private static List<UnifiedItemBase> GetGroupwiseCalendar(GroupwiseCalendarHandler acc, string calendar, DateTime syncstart, DateTime syncend, bool merge, bool includeinvites)
        {
            return acc.GetItems(calendar, syncstart, syncend, merge, includeinvites);
        }

        
        /// <summary>
        /// Console form without progress reporting; the returned result is discarded.
        /// </summary>
        public static void Synchronize(SynchronizationSettings settings, bool debugMode)
        {
            Synchronize(settings, null, debugMode);
        }

        /// <summary>
        /// Synchronizes the GroupWise calendar (master) with the Google calendar (slave) within the
        /// settings' scope and reports what changed on each side.
        /// </summary>
        public static SynchronizationResult Synchronize(SynchronizationSettings settings, ProgressInformation progress, bool debugMode)
        {
            // Start time, used for the result's Date and Duration.
            DateTime started = DateTime.Now;
            if (progress != null)
            {
                // Eight steps, matching the eight upPbLevel calls below; adding a step means
                // changing both.
                progress.Maximum = 8;
                progress.Value = 0;
            }

            setStatus(progress, "Connecting to GroupWise...");
            GroupwiseConnector gwconnector = new GroupwiseConnector();
            GroupwiseCalendarHandler gwcal;
            // A non-empty trusted name selects the trusted-application login, with the name and
            // key in place of the password; otherwise the password is used and the last argument
            // is the inverse of IncludeInvites.
            if (settings.GroupwiseTrustedName != null && settings.GroupwiseTrustedName.Length > 0)
                gwcal = gwconnector.ConnectCalendar(settings.GrouwpiseServer, settings.GrouwpisePort, settings.GrouwpiseUsername, settings.GroupwiseTrustedName, settings.GroupwiseTrustedKey);
            else
                gwcal = gwconnector.ConnectCalendar(settings.GrouwpiseServer, settings.GrouwpisePort, settings.GrouwpiseUsername, settings.GrouwpisePassword, !settings.GrouwpiseIncludeInvites);
            // For a proxy user the handler is rebuilt around the account returned by Proxy, so all
            // later calls go through the proxied account.
            if (settings.UseProxyUser)
                gwcal = new GroupwiseCalendarHandler(gwcal.Account.Proxy(settings.GroupwiseProxyUser));
            upPbLevel(progress);

            setStatus(progress, "Connecting to Google Calendar...");
            // The Google proxy credentials and the permissions path, which is the .dat folder, are
            // passed to the connector.
            GoogleCalendarHandler gdcal = new GoogleDataConnector(settings.ProxyUsername, settings.ProxyPassword).ConnectCalendar(settings.GoogleUsername, settings.PermissionsPath);
            upPbLevel(progress);

            setStatus(progress, "Reading GroupWise calendar...");
            // Both sides are read over the same current window, so the comparison works on
            // matching date ranges.
            List<UnifiedItemBase> gwitems = GetGroupwiseCalendar(gwcal, settings.GrouwpiseCalendar, settings.SyncScopeStart, settings.SyncScopeEnd, settings.GrouwpiseMergeCalendars, settings.GrouwpiseIncludeInvites);
            upPbLevel(progress);

            setStatus(progress, "Reading Google calendar...");
            List<UnifiedItemBase> gditems = GetGoogleCalendar(gdcal, settings.GoogleCalendar, settings.SyncScopeStart, settings.SyncScopeEnd);
            upPbLevel(progress);

            setStatus(progress, "Comparing calendars...");
            // GroupWise items are passed first as the master list and Google items as the slave
            // list; the last sync time and the previous window are handed on unchanged.
            CalendarSynchronizer synchronizer = new CalendarSynchronizer(gwitems, gditems);
            synchronizer.Synchronize(settings.LastSynchronization, settings.LastScopeStart, settings.LastScopeEnd);
            if (debugMode)
                CWriter.Write("DEBUG", "changes: {0}, groupwise deletes: {1}, google deletes: {2}", synchronizer.MasterChanges.Count, synchronizer.MasterDeletes.Count, synchronizer.SlaveDeletes.Count);
            upPbLevel(progress);

            // Computed here from the static appid and passed to both ProcessChanges calls.
            bool islicensed = IsLicensed(settings.GrouwpiseUsername, appid) || IsDelayedLicensed(appid);

            setStatus(progress, "Updating GroupWise calendar...");
            // Both sides receive the same MasterChanges list; the third argument is true for
            // GroupWise and false for Google, and DryRun is passed through.
            Changelist master = gwcal.ProcessChanges(settings.GrouwpiseCalendar, synchronizer.MasterChanges, true, false, settings.GoogleSyncParticipants, islicensed, settings.DryRun);
            upPbLevel(progress);

            setStatus(progress, "Updating Google calendar...");
            Changelist slave = gdcal.ProcessChanges(settings.GoogleCalendar, synchronizer.MasterChanges, false, false, settings.GoogleSyncParticipants, islicensed, settings.DryRun);
            upPbLevel(progress);

            setStatus(progress, "Deleting removed appointments...");
            // In a dry run nothing is deleted, yet the delete counts below are still reported from
            // the synchronizer lists.
            if (!settings.DryRun)
            {
                gwcal.ProcessDeletes(settings.GrouwpiseCalendar, synchronizer.MasterDeletes);
                gdcal.ProcessDeletes(settings.GoogleCalendar, synchronizer.SlaveDeletes);
            }
            // Delete counts come from the synchronizer's delete lists.
            master.Delete = synchronizer.MasterDeletes.Count;
            slave.Delete = synchronizer.SlaveDeletes.Count;
            upPbLevel(progress);

            setStatus(progress, "Synchronization done.");
            SynchronizationResult result = new SynchronizationResult();
            result.Master = master;
            result.Slave = slave;
            result.Date = started;
            result.Duration = DateTime.Now - started;
            // The result records the current window, not the previous one.
            result.StartHorizon = settings.SyncScopeStart;
            result.EndHorizon = settings.SyncScopeEnd;
            return result;
        }

        /// <summary>
        /// Every step is logged; the progress status gets the same text with a trailing newline.
        /// </summary>
        private static void setStatus(ProgressInformation pb, string message)
        {
            CWriter.Write("Sync", message);
            if (pb != null)
                pb.Status.Write(message + "\n");
        }

        /// <summary>
        /// Returns 11 slots: 0 is the last sync, 1 the window end, 2 the GroupWise password, 3 the
        /// second password, 4 the window start and 8 the proxy password. Slots 5, 6 and 7 hold the
        /// raw encrypted lines, and 9 and 10 any extra lines. A missing file or a missing line
        /// leaves null.
        /// </summary>
        public static string[] ReadConfigurationFile(string filename)
        {
            string[] result = new string[11];
            if (System.IO.File.Exists(filename))
            {
                FileStream fs = null;
                try
                {
                    // Keys must be loaded before decrypting, because this public method can be
                    // called without Main having run.
                    LoadKey();
                    fs = new FileStream(filename, FileMode.OpenOrCreate);

                    StreamReader myFile = new StreamReader(fs);
                    // Reading order follows the writing order in Main: the first line goes to slot
                    // 0, the second to 5, the third to 6, the fourth to 1, the fifth to 4 and the
                    // sixth to 7.
                    result[0] = myFile.ReadLine();
                    result[5] = myFile.ReadLine();
                    result[6] = myFile.ReadLine();
                    result[1] = myFile.ReadLine();
                    result[4] = myFile.ReadLine();
                    result[7] = myFile.ReadLine();
                    result[9] = myFile.ReadLine();
                    result[10] = myFile.ReadLine();

                    // Each decryption uses the same keyparts combination as the matching write in
                    // Main and UpdatePasswords; blank lines are skipped, so an unsaved password
                    // stays null.
                    if (result[5] != null && result[5].Trim().Length > 0)
                        result[2] = Encryption.TDESDecrypt(result[5].Trim(), keyparts[10] + keyparts[3] + keyparts[5] + keyparts[6] + keyparts[8] + keyparts[4] + appid);

                    if (result[6] != null && result[6].Trim().Length > 0)
                        result[3] = Encryption.TDESDecrypt(result[6].Trim(), keyparts[9] + keyparts[6] + keyparts[2] + keyparts[1] + keyparts[13] + keyparts[0] + appid);

                    if (result[7] != null && result[7].Trim().Length > 0)
                        result[8] = Encryption.TDESDecrypt(result[7].Trim(), keyparts[7] + keyparts[9] + keyparts[12] + keyparts[10] + keyparts[1] + keyparts[0] + appid);
                }
                catch (IOException)
                {
                    // Any read error is rethrown with a message about folder access.
                    throw new IOException("Date/timestamp could not be used. Do you have access to the current execution folder?");
                }
                catch (NullReferenceException)
                {
                    // The message is logged, and the slots filled so far are returned.
                    CWriter.Write("Invalid .dat file. Could not read (all) saved settings.");
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    throw ex;
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Advances the progress by one of its eight steps.
        /// </summary>
        private static void upPbLevel(ProgressInformation pb)
        {
            if (pb != null)
                pb.Increase(1.0f);
        }

        /// <summary>
        /// Rewrites only the three password lines and copies the rest of the first eight lines. A
        /// missing file is created, and its absent lines are written as empty lines.
        /// </summary>
        public static void UpdatePasswords(string filename, string gwPassword, string gdPassword, string pxPassword )
        {
            LoadKey();
            FileStream fs2 = new FileStream(filename, FileMode.OpenOrCreate);
            fs2.Position = 0;
            System.IO.StreamReader myFile2 = new System.IO.StreamReader(fs2);
            // Eight lines cover the six lines Main writes plus the two extra slots
            // ReadConfigurationFile reads.
            int recordcount = 8;
            string[] records = new string[recordcount];
            for (int i = 0; i < recordcount; i++)
            {
                records[i] = myFile2.ReadLine();
            }
            fs2.Close();
            // Reopened with Truncate, which needs an existing file; the OpenOrCreate above ensures
            // that one exists.
            fs2 = new FileStream(filename, FileMode.Truncate);
            fs2.Position = 0;
            StreamWriter myFile = new StreamWriter(fs2);
            for (int i = 0; i < recordcount; i++)
            {
                if (i == 1) myFile.WriteLine(Encryption.TDESEncrypt(gwPassword, keyparts[10] + keyparts[3] + keyparts[5] + keyparts[6] + keyparts[8] + keyparts[4] + appid));
                else if (i == 2) myFile.WriteLine(Encryption.TDESEncrypt(gdPassword, keyparts[9] + keyparts[6] + keyparts[2] + keyparts[1] + keyparts[13] + keyparts[0] + appid));
                else if (i == 5) myFile.WriteLine(Encryption.TDESEncrypt(pxPassword, keyparts[7] + keyparts[9] + keyparts[12] + keyparts[10] + keyparts[1] + keyparts[0] + appid));
                else myFile.WriteLine(records[i]);
            }
            myFile.Close();
            fs2.Close();
        }

        /// <summary>
        /// Joins the four names into one file name. In the calendar names, spaces become
        /// underscores and colons and slashes are removed; usernames are used as given. So user1,
        /// My Cal, user2 and Work:Home give calendar_user1_My_Cal_user2_WorkHome.dat.
        /// </summary>
        public static string CreateFileName(string gwUsername, string gwCalendar, string gdUsername, string gdCalendar)
        {
            return "calendar_" + gwUsername + "_" + gwCalendar.Replace(" ", "_").Replace(":", "").Replace("\\", "").Replace("/", "") + "_" + gdUsername + "_" + gdCalendar.Replace(" ", "_").Replace(":", "").Replace("\\", "").Replace("/", "") + ".dat";
        }

        /// <summary>
        /// Blocks on Console.ReadKey before returning.
        /// </summary>
        protected static void ShowExplanation()
        {
            CWriter.Write( "Showing help screen" );
            Console.WriteLine("Usage: syncjobcalendar.exe [Options]");
            Console.WriteLine(" -gwu=[GroupWise Username]   Username of GroupWise user without domain.");
            Console.WriteLine(" -gwp=[GroupWise Password]   Password of GroupWise user");
            Console.WriteLine(" -gws=[GroupWise Server]     Hostname of GroupWise server");
            Console.WriteLine(" -gwq=[GroupWise Server]     Optional, port of GroupWise server");
            Console.WriteLine(" -gwc=[GroupWise Calendar]   Optional, name of Goupwise calendar. default: 'Calendar'");
            Console.WriteLine(" -gwm=[true|false]           Optional, include GroupWise subcalendars, default: true");
            Console.WriteLine(" -gwi=[true|false]           Optional, include pending appointments/invites, disables MultiLogin! default: false");
            Console.WriteLine(" -gdu=[Google Username]      Google username, typically xxx@gmail.com");
            Console.WriteLine(" -gdc=[Google Calendar]      Name of Google calendar");
            Console.WriteLine(" -gda=[true|false]           Optional, synchronize participants to Google Calendar. Required for -gwi. default: false");
            Console.WriteLine(" -sps=[true|false]           Optional, enable storage of password, default: true");
            Console.WriteLine(" -rdp=[Path]                 Optional, roaming data path, alternative location for DAT files");
            Console.WriteLine(" -pxu=[Proxy Username]       Optional, Username to use to authenticate with proxy server - When set, it will use Windows/IE proxy settings");
            Console.WriteLine(" -pxp=[Proxy Password]       Optional, Password to use to authenticate with proxy server");
            Console.WriteLine(" -pst=[days]                 Optional, days to synchronize in the past (ignored when no license found)");
            Console.WriteLine(" -fut=[days]                 Optional, days to synchronize in the future (ignored when no license found)");
            Console.WriteLine("");
            Console.WriteLine("When -sps=true, password has to be specified once. After this, the password will be read from file (TripleDES encrypted).");
            Console.WriteLine("");
            Console.WriteLine("The following parameters require a bulk synchronization license");
            Console.WriteLine(" -gwx=[Groupwise Username]   Synchronize with a proxied Groupwise User, requires proxy read/write access.");
            Console.WriteLine(" -tid=[Trusted App Name]     Set Trusted application name for accessing mailboxes without password.");
            Console.WriteLine(" -tky=[Trusted App Key]      Set Trusted application key.");
            Console.WriteLine("");
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
        }

		/// <summary>
		/// Returns the shared static array itself, so a caller that changes it also changes the
		/// keys used here.
		/// </summary>
		public static string[] GetKey()
		{
			LoadKey();
			return keyparts;
		}
    }
}
