/*
 * Runs one calendar synchronization for a configuration set and returns its result.
 * SynchronizeConfigurationSet picks the sync window and reads the previous run's dates from a file
 * in the config folder. It fills SynchronizationSettings and hands them to a SyncRunner on a new
 * foreground thread. The calling thread polls every 50 ms, copies the worker's
 * VirtualProgressInformation into the caller's progress object, and rethrows any SyncJobException
 * the worker captured. Except on a dry run, WriteLastDates then rewrites the same file so the next
 * run knows this run's time and window.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using Synchronizer;

using ConsoleWriter;
using System.Threading;

using Information;

namespace ObveVia
{
    class Synchronize
    {

        /// <summary>
        /// Carries one Synchronize call onto a worker thread. After Start returns, Result or
        /// Exception has been set, and the polling loop in SynchronizeConfigurationSet reads them.
        /// </summary>
        class SyncRunner
        {
            private SynchronizationSettings ss;
            private ProgressInformation progress;
            private bool isDebugMode;

            private SyncJobException sjeReturn;
            private SynchronizationResult sr;

            public SyncRunner(SynchronizationSettings settings, ProgressInformation info, bool isDebug)
            {
                this.ss = settings;
                this.progress = info;
                this.isDebugMode = isDebug;
            }

            public void Start()
            {
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                // A foreground thread keeps the process alive until the synchronization ends, even
                // if the calling thread exits first.
                Thread.CurrentThread.IsBackground = false;
                try
                {
                    sr = CalendarSyncUtil.Program.Synchronize(ss, progress, isDebugMode);
                } catch (Exception e)
                {
                    // Nothing is rethrown here. The constructor logs the error at once, and the
                    // caller rethrows this object after the thread stops.
                    sjeReturn = new SyncJobException(e, "Exception occurred in Synchronizer Thread!");
                }
            }

            public Exception Exception
            {
                get { return sjeReturn; }
            }

            public SynchronizationResult Result
            {
                get { return sr; }
            }
        }

        public static SynchronizationResult SynchronizeConfigurationSet(GeneralSettings gs, ConfigurationSet cs, ProgressInformation progress, bool dryRun)
        {
            CWriter.Write("UI", "Starting synchronization.");

            // Default window: one day back and five ahead, counted from today's midnight. A run on
            // day D covers D-1 00:00 up to D+5 00:00.
            int futureDays = 5;
            int pastDays = 1;
            DateTime syncStartDate = DateTime.Now.Date - new TimeSpan(pastDays, 0, 0, 0);
            DateTime syncEndDate = DateTime.Now.Date + new TimeSpan(futureDays, 0, 0, 0, 0);
            // Used when the file yields no date; the last scope is then derived from this fixed
            // day.
            DateTime lastSyncDate = new DateTime(1970, 1, 1);
            DateTime lastScopeStartDate = lastSyncDate - new TimeSpan(pastDays, 0, 0, 0);
            DateTime lastScopeEndDate = lastSyncDate.Date + new TimeSpan(futureDays, 0, 0, 0);

            string configFolder = MainWindow.ApplicationPath();
            // With roaming, the folder is per GroupWise user under the roaming path; otherwise it
            // is a Config folder beside the application. The same folder is read, written and
            // passed as PermissionsPath.
            if (gs.RoamingEnabled)
            {
                configFolder = gs.RoamingPath + "\\" + gs.GwUsername;
            }
            else
            {
                configFolder = configFolder + "\\Config";
            }

            // Entries 0, 1 and 4 are read below as last sync time, last scope end and last scope
            // start.
            string[] lastSettings = CalendarSyncUtil.Program.ReadConfigurationFile(configFolder + "\\" + CalendarSyncUtil.Program.CreateFileName(gs.GwUsername, cs.GwCalendar, gs.GdUsername, cs.GdCalendar));
            // Only a licensed user or application gets the configured window. The last-scope
            // fallbacks are recomputed with it but still start from the 1970 date.
            if (Synchronizer.SyncApplicationBase.IsLicensed(gs.GwUsername, CalendarSyncUtil.Program.appid)
                || Synchronizer.SyncApplicationBase.IsDelayedLicensed((CalendarSyncUtil.Program.appid)))
            {
                futureDays = gs.FutureDays;
                pastDays = gs.PastDays;
                syncStartDate = DateTime.Now.Date - new TimeSpan(pastDays, 0, 0, 0);
                syncEndDate = DateTime.Now.Date + new TimeSpan(futureDays, 0, 0, 0, 0);

                lastScopeEndDate = lastSyncDate.Date + new TimeSpan(futureDays, 0, 0, 0);
                lastScopeStartDate = lastSyncDate - new TimeSpan(pastDays, 0, 0, 0);
            }

            // Any failure, such as an array too short or an unparsable entry, is swallowed and
            // keeps what was assigned before it. For example, a valid entry 0 with a bad entry 1
            // keeps the parsed sync time and a scope end of that day plus futureDays, while the
            // last scope start stays 1970-based.
            try
            {
                lastSyncDate = DateTime.Parse(lastSettings[0]);
                // This is the scope end when entry 1 is null. The last scope start is replaced
                // only by entry 4 and is never rederived from the parsed date.
                lastScopeEndDate = lastSyncDate.Date + new TimeSpan(futureDays, 0, 0, 0);
                if (lastSettings[1] != null)
                    lastScopeEndDate = DateTime.Parse(lastSettings[1]);
                if (lastSettings[4] != null)
                    lastScopeStartDate = DateTime.Parse(lastSettings[4]);
            }
            catch (Exception)
            {
            }
            CWriter.Write("Last sync date/time: " + lastSyncDate.ToString());

            SynchronizationSettings sSettings = new SynchronizationSettings();
            sSettings.SyncScopeStart = syncStartDate;
            sSettings.SyncScopeEnd = syncEndDate;
            sSettings.LastSynchronization = lastSyncDate;
            sSettings.LastScopeStart = lastScopeStartDate;
            sSettings.LastScopeEnd = lastScopeEndDate;

            sSettings.GoogleUsername = gs.GdUsername;
            sSettings.GoogleCalendar = cs.GdCalendar;
            sSettings.GoogleSyncParticipants = cs.GdSyncParticipants;

            sSettings.GrouwpiseUsername = gs.GwUsername;
            sSettings.GrouwpisePassword = gs.GwPassword;
            sSettings.GrouwpiseCalendar = cs.GwCalendar;
            sSettings.GrouwpiseServer = gs.GwServer;
            sSettings.GrouwpisePort = gs.GwPort;
            sSettings.GrouwpiseIncludeInvites = cs.GwIncludeInvites;
            sSettings.GrouwpiseMergeCalendars = cs.GwMerge;

            sSettings.ProxyUsername = gs.ProxyUsername;
            sSettings.ProxyPassword = gs.ProxyPassword;
            sSettings.DryRun = dryRun;

            sSettings.PermissionsPath = configFolder;

            // The worker reports into this StringBuilder-backed object, not the caller's, so only
            // this thread writes to progress.
            StringBuilder sb = new StringBuilder();
            VirtualProgressInformation virtualProgress = new VirtualProgressInformation(sb);

            SyncRunner syncRunner = new SyncRunner(sSettings, virtualProgress, false);
            ThreadStart syncThreadStart = new ThreadStart(syncRunner.Start);
            Thread syncThread = new Thread(syncThreadStart);
            syncThread.Start();

            // Result stays null when Synchronize throws, so the loop then ends through the Stopped
            // state. Join(50) both waits and sets how often progress is copied.
            while (syncRunner.Result == null)
            {
                if (syncThread.ThreadState == System.Threading.ThreadState.Stopped
                    || syncThread.ThreadState == System.Threading.ThreadState.Aborted)
                    break;
                syncThread.Join(50);

                progress.Maximum = virtualProgress.Maximum;
                progress.Value = virtualProgress.Value;
                // The cast requires Status to be a StringWriter; otherwise InvalidCastException is
                // thrown on this thread.
                progress.SetStatus((StringWriter)virtualProgress.Status);
            }

            // Copied once more because the worker may have advanced after the last copy in the
            // loop.
            progress.Maximum = virtualProgress.Maximum;
            progress.Value = virtualProgress.Value;
            progress.SetStatus((StringWriter)virtualProgress.Status);

            // Rethrown on the caller's thread, so the stack trace starts here; the worker's full
            // exception text is in Source.
            if (syncRunner.Exception != null)
                throw syncRunner.Exception;

            SynchronizationResult syncResult = syncRunner.Result;
            syncResult.Name = cs.Name;

            if (!dryRun)
            {
                // DateTime.Now is taken after the worker has ended, and this run's window becomes
                // the next run's last scope.
                WriteLastDates(configFolder + "\\" + CalendarSyncUtil.Program.CreateFileName(gs.GwUsername, cs.GwCalendar, gs.GdUsername, cs.GdCalendar),
                DateTime.Now, syncStartDate, syncEndDate, gs.GwPassword, gs.GdPassword, pastDays, futureDays);
            }
            CWriter.Write("UI", "Finished synchronization.");
            return syncResult;
        }

        /// <summary>
        /// Rewrites the file in a fixed order: sync time, old entries 5 and 6, window end, window
        /// start, old entry 7, past days, future days. Dates use the "s" format
        /// (yyyy-MM-ddTHH:mm:ss), which drops fractions of a second.
        /// </summary>
        private static void WriteLastDates(string filename, DateTime lastsync, DateTime start, DateTime horizon, string gwPassword, string gdPassword, int past, int future)
        {
            CalendarSyncUtil.Program.GetKey();
            // Read before FileMode.Create truncates the file, because entries 5 to 7 are carried
            // over from it.
            var lines = CalendarSyncUtil.Program.ReadConfigurationFile(filename);

            var outFile = new FileStream(filename, FileMode.Create);
            outFile.Position = 0;
            var writer = new StreamWriter(outFile);
            writer.WriteLine(String.Format("{0:s}", lastsync));
            writer.WriteLine(lines[5]);
            writer.WriteLine(lines[6]);
            writer.WriteLine(String.Format("{0:s}", horizon));
            writer.WriteLine(String.Format("{0:s}", start));
            writer.WriteLine(lines[7]);

            writer.WriteLine(past.ToString());
            writer.WriteLine(future.ToString());
            writer.Close();
        }
    }

    /// <summary>
    /// Keeps the friendly text only in FriendlyMessage; it is not passed to the base constructor,
    /// so Message stays the default Exception text. Constructing one logs both texts through
    /// CWriter.
    /// </summary>
    class SyncJobException : Exception
    {
        private string _friendlymessage;

        public SyncJobException(Exception e, string message)
        {
            this._friendlymessage = message;
            this.Source = e.ToString();
            CWriter.Write("EXCEPTION", message);
            CWriter.Write(e.ToString());
        }

        public string FriendlyMessage
        {
            get { return _friendlymessage; }
        }

        /// <summary>
        /// Shows a modal error box with error as its caption and blocks until OK is clicked.
        /// </summary>
        public void ShowException(string error)
        {
            MessageBox.Show(_friendlymessage + "\n\nPlease see sync.log for additional exception information.", error, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
