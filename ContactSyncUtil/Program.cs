/*
 * Runs one GroupWise address book to Google contact group synchronization from the command line.
 * Main reads the options and connects to both services. It then lets ContactSynchronizer compare
 * all items with GroupWise as master and applies changes and then deletes to both sides. The .dat
 * file holds only the finish time of the last completed run; it is read at the start of a run and
 * written at the end.
 */
using System;
using System.IO;
using System.Reflection;
using GoogleDataApi;
using GroupWiseApi;
using ConsoleWriter;
using Synchronizer;

namespace ContactSyncUtil
{
    /// <summary>
    /// Synchronizes a GroupWise address book (master) with a Google contact group (slave). The
    /// date of the last synchronization is kept per link, so contacts deleted on one side are
    /// deleted on the other side on the next run.
    /// </summary>
    public class Program : SyncApplicationBase
    {
        /// <summary>
        /// Passed to the license checks.
        /// </summary>
        public static string appid = "contacts";

        static int Main(string[] args)
        {
            try
            {
                string gw_username = "";
                string gw_password = "";
                string gw_server = "";
                string gw_book = "";
                string gd_username = "";
                string gd_password = "";
                string gd_group = "";
                string datapath = "";

                ConsoleHeader(Assembly.GetExecutingAssembly(), "GW <-> Google Contacts Sync");

                foreach (string s in args)
                {
                    GetArgument(s, "gwu", ref gw_username);
                    GetArgument(s, "gwp", ref gw_password);
                    GetArgument(s, "gws", ref gw_server);
                    GetArgument(s, "gwc", ref gw_book);
                    GetArgument(s, "gdu", ref gd_username);
                    GetArgument(s, "gdp", ref gd_password);
                    GetArgument(s, "gdc", ref gd_group);
                    GetArgument(s, "rdp", ref datapath);
                }

                // All five of these are required; the Google password is not checked.
                if (gw_username.Length == 0 || gw_server.Length == 0 || gw_book.Length == 0 || gd_username.Length == 0 || gd_group.Length == 0)
                {
                    CWriter.Write("Usernames, Groupwise server hostname, address book and Google contact group are non-optional settings.");
                    ShowExplanation();
                    return 1;
                }

                CWriter.Write("Licensed to", "{0}", GetLicenseInfo(gw_username, appid));

                // A custom path only has slashes turned into backslashes; CreateDirectory does
                // nothing if the folder already exists.
                string applicationPath = datapath.Length > 0 ? datapath.Replace("/", "\\") : Directory.GetCurrentDirectory() + "\\Config";
                Directory.CreateDirectory(applicationPath);
                // Only spaces are replaced in the book and group names, so a book named Main Book
                // gives contacts_user1_Main_Book_ followed by the Google names.
                string filename = applicationPath + "\\contacts_" + gw_username + "_" + gw_book.Replace(" ", "_") + "_" + gd_username + "_" + gd_group.Replace(" ", "_") + ".dat";

                // Without a file the epoch date is used, as on a first run; an unparsable file
                // throws and ends the run with 1.
                DateTime lastsync = new DateTime(1970, 1, 1);
                if (File.Exists(filename))
                    lastsync = DateTime.Parse(File.ReadAllText(filename).Trim());
                CWriter.Write("Last sync date/time: " + lastsync.ToString());

                GroupwiseContactHandler gw = new GroupwiseConnector().ConnectContacts(gw_server, gw_username, gw_password);
                GoogleContactHandler gd = new GoogleDataConnector("", "").ConnectContacts(gd_username, gd_password);

                ContactSynchronizer synchronizer = new ContactSynchronizer(gw.GetItems(gw_book), gd.GetItems(gd_group));
                // MinValue and MaxValue pass the widest possible range as the previous window.
                synchronizer.Synchronize(lastsync, DateTime.MinValue, DateTime.MaxValue);

                bool islicensed = IsLicensed(gw_username, appid) || IsDelayedLicensed(appid);
                // Both sides get the same MasterChanges list, and the last argument is false, so
                // changes are applied rather than simulated.
                gw.ProcessChanges(gw_book, synchronizer.MasterChanges, true, false, false, islicensed, false);
                gd.ProcessChanges(gd_group, synchronizer.MasterChanges, false, false, false, islicensed, false);
                // Deletes run after the changes on both sides.
                gw.ProcessDeletes(gw_book, synchronizer.MasterDeletes);
                gd.ProcessDeletes(gd_group, synchronizer.SlaveDeletes);

                // Written only after all updates succeed, so a failed run is retried with the
                // older date.
                File.WriteAllText(filename, string.Format("{0:s}", DateTime.Now));
                CWriter.Write("Main", "Done.");
                return 0;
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
        /// Unlike the calendar help, this one does not wait for a key press.
        /// </summary>
        protected static void ShowExplanation()
        {
            CWriter.Write("Showing help screen");
            Console.WriteLine("Usage: syncjobcontacts.exe [Options]");
            Console.WriteLine(" -gwu=[GroupWise Username]     Username of GroupWise user without domain.");
            Console.WriteLine(" -gwp=[GroupWise Password]     Password of GroupWise user");
            Console.WriteLine(" -gws=[GroupWise Server]       Hostname of GroupWise server");
            Console.WriteLine(" -gwc=[GroupWise Address Book] Name of GroupWise address book");
            Console.WriteLine(" -gdu=[Google Username]        Google username, typically xxx@gmail.com");
            Console.WriteLine(" -gdp=[Google Password]        Google password");
            Console.WriteLine(" -gdc=[Google Contact Group]   Name of Google contact group");
            Console.WriteLine(" -rdp=[Path]                   Optional, roaming data path, alternative location for DAT files");
        }
    }
}
