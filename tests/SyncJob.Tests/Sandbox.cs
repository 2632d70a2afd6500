/*
 * Each instance gets its own temp folder, filled with sample data by the shell scripts under
 * stubs/. It then points two environment variables at that folder, so this process's connectors
 * and programs launched through Run read the same data. The factory methods open a new connection
 * on every call with fixed credentials. The static helpers build appointments, contacts and change
 * lists. Dispose removes the whole folder. Parallel test runs are switched off for the assembly,
 * since two Sandboxes at once would overwrite each other's environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GoogleDataApi;
using GroupWiseApi;
using UnifiedClasses;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncJob.Tests
{
    /// <summary>
    /// A temporary folder with the stand-ins' sample data (stubs/sample-*.sh): GroupWise user jdoe
    /// (password secret) and Google account jdoe@example.com, signed in with its token in Config.
    /// The stand-ins' settings point at it, for this process and the programs it starts.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Found once per process by walking up from the test binaries to the folder holding
        /// SyncJob.slnx.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so every instance gets a distinct
        /// folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "syncjob-" + Guid.NewGuid().ToString("N"));

        public Sandbox()
        {
            // The scripts run with Root as their working directory so the relative stubs/ paths
            // resolve. Exec fails the test on any nonzero exit.
            Exec("sh", "stubs/sample-groupwise.sh " + Dir + "/groupwise", Root);
            Exec("sh", "stubs/sample-google.sh " + Dir + "/google", Root);
            // The sign-in script leaves a token in Config, which Google() later hands to
            // ConnectCalendar.
            Exec("sh", "stubs/google-signin.sh jdoe@example.com " + Config, Root);
            // The variables are set after the scripts have run. Child processes started without
            // the shell inherit them.
            Environment.SetEnvironmentVariable("GROUPWISE_STUB_DIR", Dir + "/groupwise");
            Environment.SetEnvironmentVariable("GOOGLE_STUB_DIR", Dir + "/google");
        }

        public string Config { get { return Dir + "/config"; } }

        /// <summary>Changes a stand-in's stored file (e.g. "groupwise/jdoe.json") before it is read.</summary>
        public void Edit(string file, string text, string replacement)
        {
            string path = Path.Combine(Dir, file);
            string content = File.ReadAllText(path);
            Assert.Contains(text, content);
            // Replace changes every occurrence of the text, not only the first.
            File.WriteAllText(path, content.Replace(text, replacement));
        }

        /// <summary>Runs a program of bin/ under Mono, as a user does, in the sandbox folder.</summary>
        public int Run(string exe, string args, out string output)
        {
            // The program's working directory is Dir, not Config, so runs must name their config
            // folder with -rdp.
            return Exec("mono", Path.Combine(Root, "bin", exe) + " " + args, Dir, out output);
        }

        public GroupwiseCalendarHandler GroupWise()
        {
            return new GroupwiseConnector().ConnectCalendar("localhost", 1677, "jdoe", "secret", true);
        }

        public GroupwiseContactHandler GroupWiseContacts()
        {
            return new GroupwiseConnector().ConnectContacts("localhost", "jdoe", "secret");
        }

        public GoogleCalendarHandler Google()
        {
            // The calendar connection reads its token from Config, while the contact connection
            // below signs in with a password. Both pass empty proxy credentials.
            return new GoogleDataConnector("", "").ConnectCalendar("jdoe@example.com", Config);
        }

        public GoogleContactHandler GoogleContacts()
        {
            return new GoogleDataConnector("", "").ConnectContacts("jdoe@example.com", "secret");
        }

        /// <summary>The items of a side in the trial window, by title.</summary>
        public static Dictionary<string, UnifiedCalendarItem> ByTitle(List<UnifiedItemBase> items)
        {
            Dictionary<string, UnifiedCalendarItem> result = new Dictionary<string, UnifiedCalendarItem>();
            foreach (UnifiedCalendarItem item in items)
                result[item.Title] = item;
            return result;
        }

        /// <summary>
        /// Returns local midnight, recomputed on every read, so a test crossing midnight sees the
        /// date move.
        /// </summary>
        public static DateTime Today { get { return DateTime.Now.Date; } }

        public static UnifiedCalendarItem Appointment(string title, DateTime start, string key)
        {
            // Builds a one-hour appointment in Room 2 with the description "Agenda", which the
            // prefix tests later recover through Normalized.
            return new UnifiedCalendarItem(start, start.AddHours(1), false, "Room 2", title, "Agenda", "jdoe@example.com",
                10, false, false, UnifiedCalendarItem.STATUS_ACCEPTED, false, new List<UnifiedAttendee>(), "", key,
                DateTime.Now, DateTime.Now);
        }

        public static UnifiedContactItem Contact(string first, string last, string mobile, string key)
        {
            // The e-mail is the lowercased first name at example.net, and new DateTime(0) fills
            // the date field.
            return new UnifiedContactItem(first, last, "", "", "", first.ToLower() + "@example.net", mobile, "", "", "", "",
                "", "", "", "", "", "", "", "", new DateTime(0), key, DateTime.Now, DateTime.Now);
        }

        /// <summary>A change list entry as the synchronizer hands it on: the item and its counterpart.</summary>
        public static List<UnifiedItemBase> Change(UnifiedItemBase item, UnifiedItemBase match)
        {
            // Sets Match on the item passed in rather than on a copy.
            item.Match = match;
            return new List<UnifiedItemBase> { item };
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static void Exec(string file, string args, string dir)
        {
            string output;
            Assert.True(Exec(file, args, dir, out output) == 0, output);
        }

        private static int Exec(string file, string args, string dir, out string output)
        {
            Directory.CreateDirectory(dir);
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            // Standard input is redirected and then closed right away, so a program reading input
            // gets end of stream instead of waiting.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process process = Process.Start(psi);
            process.StandardInput.Close();
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill up and stall the child. The output string is all of stdout followed by
            // all of stderr.
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return process.ExitCode;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds the file, GetDirectoryName eventually returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "SyncJob.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
