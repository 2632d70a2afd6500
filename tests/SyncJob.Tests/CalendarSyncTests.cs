/*
 * End-to-end tests of synchronization between a GroupWise and a Google store kept by a Sandbox,
 * first through the SyncJobCalendar.exe command line and then through Program.Synchronize.
 * Settings builds a window from yesterday to five days ahead, and ReadGroupWise and ReadGoogle
 * read each side over that same window, keyed by title. The assertions show that Google starts
 * with Gym and GroupWise with Dentist, Project review and Team lunch. Counts under Master belong
 * to GroupWise and those under Slave to Google.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalendarSyncUtil;
using Information;
using Synchronizer;
using UnifiedClasses;
using Xunit;

namespace SyncJob.Tests
{
    public class CalendarSyncTests
    {
        /// <summary>
        /// The tests append sb.Config to -rdp and add a password when needed. The .dat file is
        /// expected directly in sb.Config under the GroupWise calendar name Calendar, which no
        /// argument sets.
        /// </summary>
        private const string Args = "-gwu=jdoe -gws=localhost -gdu=jdoe@example.com -gdc=Work -rdp=";

        [Fact]
        public void TheProgramSynchronizesBothWaysKeepsThePasswordAndCarriesDeletesAndChanges()
        {
            using (Sandbox sb = new Sandbox())
            {
                string output;
                Assert.True(sb.Run("SyncJobCalendar.exe", Args + sb.Config + " -gwp=secret -v", out output) == 0, output);
                Dictionary<string, UnifiedCalendarItem> google = ReadGoogle(sb);
                Assert.Equal(new[] { "Dentist", "Gym", "Project review", "Team lunch" }, new SortedSet<string>(google.Keys));
                Assert.True(ReadGroupWise(sb).ContainsKey("Gym"));

                string dat = Path.Combine(sb.Config, Program.CreateFileName("jdoe", "Calendar", "jdoe@example.com", "Work"));
                // The -gwp password is not kept as plain text, yet ReadConfigurationFile returns
                // it as entry 2. The second run below succeeds without -gwp.
                Assert.DoesNotContain("secret", File.ReadAllText(dat));
                Assert.Equal("secret", Program.ReadConfigurationFile(dat)[2]);

                // Last sync times are kept to whole seconds, so waiting one second puts the
                // following changes after the recorded time.
                System.Threading.Thread.Sleep(1000);
                sb.GroupWise().ProcessDeletes("Calendar", new List<UnifiedItemBase> { ReadGroupWise(sb)["Project review"] });
                UnifiedCalendarItem gym = google["Gym"];
                gym.Location = "Sports hall";
                // Dated a day back, yet the change still reaches GroupWise below, so this
                // client-set time does not decide it.
                gym.LastModified = DateTime.Now.AddDays(-1);
                sb.Google().ProcessChanges("Work", Sandbox.Change(Sandbox.Appointment("Gym", gym.StartDate, "gw1"), gym), false, false, false, false, false);

                Assert.True(sb.Run("SyncJobCalendar.exe", Args + sb.Config, out output) == 0, output);
                Assert.Contains("Last sync date/time", output);
                Assert.False(ReadGoogle(sb).ContainsKey("Project review"));
                Assert.Equal("Sports hall", ReadGroupWise(sb)["Gym"].Location);
            }
        }

        [Fact]
        public void TheProgramRefusesMissingSettingsWrongPasswordsAndUnlicensedOptions()
        {
            using (Sandbox sb = new Sandbox())
            {
                string output;
                // No server, config path or password is given, so the run exits with code 1 and
                // the usage text.
                Assert.Equal(1, sb.Run("SyncJobCalendar.exe", "-gwu=jdoe -gdu=jdoe@example.com -gdc=Work", out output));
                Assert.Contains("Usernames, Groupwise server hostname and Google Calendar name are non-optional settings.", output);
                Assert.Contains("Usage: syncjobcalendar.exe", output);

                Assert.Equal(1, sb.Run("SyncJobCalendar.exe", Args + sb.Config + " -gwp=wrong", out output));

                // -gwx needs a domain license. The last check shows that none of the three refused
                // runs wrote to Google.
                Assert.Equal(1, sb.Run("SyncJobCalendar.exe", Args + sb.Config + " -gwp=secret -gwx=someone", out output));
                Assert.Contains("Selected options require domain license", output);
                Assert.Equal(new[] { "Gym" }, new SortedSet<string>(ReadGoogle(sb).Keys));
            }
        }

        [Fact]
        public void ADryRunCountsTheCreatesOfBothSidesAndWritesNothing()
        {
            using (Sandbox sb = new Sandbox())
            {
                SynchronizationSettings settings = Settings(sb, new DateTime(1970, 1, 1));
                settings.DryRun = true;
                // The dry run reports the same counts as the real run below (one insert into
                // GroupWise, three into Google) but changes neither store.
                SynchronizationResult dry = Program.Synchronize(settings, null, false);
                Assert.Equal(new[] { 1, 3 }, new[] { dry.Master.Insert, dry.Slave.Insert });
                Assert.False(ReadGroupWise(sb).ContainsKey("Gym"));
                Assert.Equal(new[] { "Gym" }, new SortedSet<string>(ReadGoogle(sb).Keys));

                settings.DryRun = false;
                SynchronizationResult real = Program.Synchronize(settings, null, false);
                Assert.Equal(new[] { 1, 3 }, new[] { real.Master.Insert, real.Slave.Insert });
                Assert.Equal(settings.SyncScopeEnd, real.EndHorizon);
                Assert.True(ReadGroupWise(sb).ContainsKey("Gym"));
                Assert.Equal(4, ReadGoogle(sb).Count);
            }
        }

        [Fact]
        public void TheNewerSideWinsAnUpdate()
        {
            using (Sandbox sb = new Sandbox())
            {
                // The first sync with the 1970 date copies every item both ways, so later passes
                // start from matched pairs.
                Program.Synchronize(Settings(sb, new DateTime(1970, 1, 1)), null, false);
                DateTime lastsync = DateTime.Now;
                System.Threading.Thread.Sleep(1000);

                UnifiedCalendarItem dentist = ReadGroupWise(sb)["Dentist"];
                dentist.Location = "Clinic";
                dentist.LastModified = DateTime.Now.AddDays(-1);
                sb.GroupWise().ProcessChanges("Calendar", Sandbox.Change(dentist, Sandbox.Appointment("Dentist", dentist.StartDate, "g1")), true, false, false, false, false);
                // Both later runs use the same lastsync. The GroupWise edit reaches Google as a
                // Slave update, and the later Google edit comes back as a Master update.
                SynchronizationResult toGoogle = Program.Synchronize(Settings(sb, lastsync), null, false);
                Assert.Equal(new[] { 0, 1 }, new[] { toGoogle.Master.Update, toGoogle.Slave.Update });
                Assert.Equal("Clinic", ReadGoogle(sb)["Dentist"].Location);

                System.Threading.Thread.Sleep(1000);
                UnifiedCalendarItem copy = ReadGoogle(sb)["Dentist"];
                copy.Location = "Hospital";
                copy.LastModified = DateTime.Now.AddDays(-1);
                sb.Google().ProcessChanges("Work", Sandbox.Change(Sandbox.Appointment("Dentist", copy.StartDate, "gw1"), copy), false, false, false, false, false);
                SynchronizationResult toGroupWise = Program.Synchronize(Settings(sb, lastsync), null, false);
                Assert.Equal(new[] { 1, 0 }, new[] { toGroupWise.Master.Update, toGroupWise.Slave.Update });
                Assert.Equal("Hospital", ReadGroupWise(sb)["Dentist"].Location);
            }
        }

        [Fact]
        public void DeletesHappenOnlyForItemsInsideTheLastScope()
        {
            using (Sandbox sb = new Sandbox())
            {
                Program.Synchronize(Settings(sb, new DateTime(1970, 1, 1)), null, false);
                SynchronizationSettings next = Settings(sb, DateTime.Now);
                // The last scope now ends three days ahead while the window runs to five.
                // Dentist's Google copy is deleted (Slave.Delete 1). Team lunch's Google copy is
                // treated as new and inserted back into GroupWise (Master.Insert 1), as the test
                // name says deletes only apply inside the last scope.
                next.LastScopeEnd = Sandbox.Today.AddDays(3);

                Dictionary<string, UnifiedCalendarItem> gw = ReadGroupWise(sb);
                sb.GroupWise().ProcessDeletes("Calendar", new List<UnifiedItemBase> { gw["Dentist"], gw["Team lunch"] });
                SynchronizationResult result = Program.Synchronize(next, null, false);

                Assert.Equal(1, result.Slave.Delete);
                Assert.False(ReadGoogle(sb).ContainsKey("Dentist"));
                Assert.Equal(1, result.Master.Insert);
                Assert.True(ReadGroupWise(sb).ContainsKey("Team lunch"));
            }
        }

        /// <summary>
        /// The last scope equals the current window, so calls differ only in lastsync unless a test
        /// changes it afterwards.
        /// </summary>
        private static SynchronizationSettings Settings(Sandbox sb, DateTime lastsync)
        {
            SynchronizationSettings ss = new SynchronizationSettings();
            ss.SyncScopeStart = Sandbox.Today.AddDays(-1);
            ss.SyncScopeEnd = Sandbox.Today.AddDays(5);
            ss.LastSynchronization = lastsync;
            ss.LastScopeStart = ss.SyncScopeStart;
            ss.LastScopeEnd = ss.SyncScopeEnd;
            ss.GoogleUsername = "jdoe@example.com";
            ss.GoogleCalendar = "Work";
            ss.GrouwpiseUsername = "jdoe";
            ss.GrouwpisePassword = "secret";
            ss.GrouwpiseCalendar = "Calendar";
            ss.GrouwpiseServer = "localhost";
            ss.GrouwpisePort = 1677;
            ss.GrouwpiseMergeCalendars = true;
            ss.ProxyUsername = "";
            ss.ProxyPassword = "";
            ss.PermissionsPath = sb.Config;
            return ss;
        }

        private static Dictionary<string, UnifiedCalendarItem> ReadGroupWise(Sandbox sb)
        {
            return Sandbox.ByTitle(sb.GroupWise().GetItems("Calendar", Sandbox.Today.AddDays(-1), Sandbox.Today.AddDays(5), true, false));
        }

        private static Dictionary<string, UnifiedCalendarItem> ReadGoogle(Sandbox sb)
        {
            return Sandbox.ByTitle(sb.Google().GetItems("Work", Sandbox.Today.AddDays(-1), Sandbox.Today.AddDays(5), true, false));
        }
    }
}
