/*
 * Tests the command-line programs end to end and the contact synchronizer in memory. Each
 * end-to-end test builds a fresh Sandbox and writes link lines into its config folder. It then
 * runs SyncJobRunner.exe or SyncJobContacts.exe through Sandbox.Run and reads both sides back
 * through new connections to see what moved. The shared Contacts format string lets a test swap in
 * a wrong password. The last test calls ContactSynchronizer directly to see how one master contact
 * pairs with duplicate copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnifiedClasses;
using Xunit;

namespace SyncJob.Tests
{
    public class ContactsAndRunnerTests
    {
        /// <summary>
        /// Doubled braces are string.Format escapes, so the formatted line begins with "{{sjco}}".
        /// The single placeholder {0} receives the GroupWise password.
        /// </summary>
        private const string Contacts = "{{{{sjco}}}} -gwu=\"jdoe\" -gwp={0} -gws=localhost -gwc=\"Personal\" -gdu=\"jdoe@example.com\" -gdp=secret -gdc=\"Friends\"";

        [Fact]
        public void TheRunnerRunsTheCalendarAndContactLinesOfTheUsersFile()
        {
            using (Sandbox sb = new Sandbox())
            {
                // The calendar line as ObveVia writes it on closing, with the password kept beside it.
                CalendarSyncUtil.Program.UpdatePasswords(Path.Combine(sb.Config, CalendarSyncUtil.Program.CreateFileName("jdoe", "Calendar", "jdoe@example.com", "Work")), "secret", "", "");
                // The blank line between the two links means the runner must pass over empty lines
                // and still run both.
                File.WriteAllLines(Path.Combine(sb.Config, "jdoe.sjcl"), new[] {
                    "{{sjca}} -gwu=\"jdoe\" -gws=localhost -gwq=1677 -gwc=\"Calendar\" -gwm=True -gdu=\"jdoe@example.com\" -gdc=\"Work\" -gwi=False -gda=False -fut=180 -pst=30",
                    "",
                    string.Format(Contacts, "secret") });
                string output;
                // The run must exit with 0. Otherwise the program's combined output becomes the
                // assertion message.
                Assert.True(sb.Run("SyncJobRunner.exe", "-rdp=" + sb.Config + " -usr=jdoe", out output) == 0, output);

                // A GroupWise appointment found in the Google calendar proves the calendar line
                // ran. A Google contact found in GroupWise, plus the .dat file named from both
                // accounts and groups, proves the contact line ran.
                Assert.Contains("Project review", GroupWiseTests.Titles(sb.Google().GetItems("Work", Sandbox.Today, Sandbox.Today.AddDays(5), true, false)));
                Assert.Contains("Carl", GroupWiseTests.FirstNames(sb.GroupWiseContacts().GetItems("Personal")));
                Assert.True(File.Exists(Path.Combine(sb.Config, "contacts_jdoe_Personal_jdoe@example.com_Friends.dat")));
            }
        }

        [Fact]
        public void TheRunnerScansSubFoldersPassesOnAFailureAndShowsItsUsage()
        {
            using (Sandbox sb = new Sandbox())
            {
                // The links file sits in a per-user sub folder, which only -sub=true reaches. The
                // .dat state file is then expected next to that links file, not in the root.
                string jdoe = Path.Combine(sb.Config, "jdoe");
                Directory.CreateDirectory(jdoe);
                File.WriteAllText(Path.Combine(jdoe, "links.sjcl"), string.Format(Contacts, "secret"));
                string output;
                Assert.True(sb.Run("SyncJobRunner.exe", "-rdp=" + sb.Config + " -sub=true", out output) == 0, output);
                Assert.Contains("Carl", GroupWiseTests.FirstNames(sb.GroupWiseContacts().GetItems("Personal")));
                Assert.True(File.Exists(Path.Combine(jdoe, "contacts_jdoe_Personal_jdoe@example.com_Friends.dat")));

                // Rewriting the same link with a wrong password makes the run for that user exit
                // with 1.
                File.WriteAllText(Path.Combine(jdoe, "links.sjcl"), string.Format(Contacts, "wrong"));
                Assert.Equal(1, sb.Run("SyncJobRunner.exe", "-rdp=" + sb.Config + " -usr=jdoe", out output));

                // With neither -usr nor -sub, the runner prints its usage and still exits with 0.
                Assert.Equal(0, sb.Run("SyncJobRunner.exe", "-rdp=" + sb.Config, out output));
                Assert.Contains("Usage: syncjobrunner.exe", output);
            }
        }

        [Fact]
        public void TheContactProgramCreatesBothWaysCarriesDeletesAndSkipsContactsWithoutPhone()
        {
            using (Sandbox sb = new Sandbox())
            {
                string args = "-gwu=jdoe -gwp=secret -gws=localhost -gwc=Personal -gdu=jdoe@example.com -gdp=secret -gdc=Friends -rdp=" + sb.Config;
                // Bob has no e-mail address; Ann's key is in the older "GUID" field.
                sb.Edit("groupwise/jdoe.json", "\"EMailAddress\": \"bob.jones@example.com\",\n          \"Fields\"", "\"Fields\"");
                sb.Edit("groupwise/jdoe.json", "\"PABGuid\": \"4f1c2a9e-0001", "\"GUID\": \"4f1c2a9e-0001");
                GroupWiseApi.GroupwiseContactHandler book = sb.GroupWiseContacts();
                // The flag lets the handler create the next contact, whose mobile number is empty.
                // That contact never reaches Google, as the assert after the first run shows.
                book.CreateNonPhonenumber = true;
                book.ProcessChanges("Personal", Sandbox.Change(Sandbox.Contact("Dan", "Gray", "", ""), Sandbox.Contact("Dan", "Gray", "", "g1")), true, false, false, false, false);
                string output;
                Assert.True(sb.Run("SyncJobContacts.exe", args, out output) == 0, output);
                Assert.Equal(new[] { "Ann", "Bob", "Carl" }, GroupWiseTests.FirstNames(sb.GoogleContacts().GetItems("Friends")));
                // The contact without an e-mail address arrives on Google with an empty string.
                Assert.Equal("", GroupWiseTests.Find(sb.GoogleContacts().GetItems("Friends"), "Bob").Email);
                Assert.Equal(new[] { "Ann", "Bob", "Carl", "Dan" }, GroupWiseTests.FirstNames(sb.GroupWiseContacts().GetItems("Personal")));

                // The pause keeps the deletes below at least a second later than the first run's
                // time stamps.
                System.Threading.Thread.Sleep(1000);
                sb.GoogleContacts().ProcessDeletes("Friends", new List<UnifiedItemBase> { GroupWiseTests.Find(sb.GoogleContacts().GetItems("Friends"), "Ann") });
                sb.GroupWiseContacts().ProcessDeletes("Personal", new List<UnifiedItemBase> { GroupWiseTests.Find(sb.GroupWiseContacts().GetItems("Personal"), "Carl") });
                // A contact deleted on either side is removed from the other. Google ends with one
                // contact, because the contact without a phone was never copied there.
                Assert.True(sb.Run("SyncJobContacts.exe", args, out output) == 0, output);
                Assert.Equal(new[] { "Bob" }, GroupWiseTests.FirstNames(sb.GoogleContacts().GetItems("Friends")));
                Assert.DoesNotContain("Ann", GroupWiseTests.FirstNames(sb.GroupWiseContacts().GetItems("Personal")));
            }
        }

        [Fact]
        public void AMasterContactIsMatchedToOneCopyOnlyAndAMissingEmailCompares()
        {
            // All three contacts share a name and differ only in mobile number and key. The master
            // has key gw1 and the two copies have g1 and g2.
            UnifiedContactItem ann = Sandbox.Contact("Ann", "Smith", "0601", "gw1");
            UnifiedContactItem first = Sandbox.Contact("Ann", "Smith", "0602", "g1");
            UnifiedContactItem second = Sandbox.Contact("Ann", "Smith", "0603", "g2");
            Synchronizer.ContactSynchronizer sync = new Synchronizer.ContactSynchronizer(new List<UnifiedItemBase> { ann }, new List<UnifiedItemBase> { first, second });
            sync.Synchronize(DateTime.Now.AddDays(1), DateTime.Now.AddDays(-1), DateTime.Now.AddDays(5));
            // Only the first copy, g1, is paired as a change. The second copy is listed for
            // deletion on the slave side.
            Assert.Single(sync.MasterChanges);
            Assert.Equal("g1", sync.MasterChanges[0].Match.Key);
            Assert.Equal(new[] { second }, sync.SlaveDeletes);

            UnifiedContactItem nomail = Sandbox.Contact("Eve", "Black", "0611", "gw2");
            // With the e-mail null on one side and set on the other, Equals returns false rather
            // than throwing.
            nomail.Email = null;
            Assert.False(nomail.Equals(Sandbox.Contact("Eve", "Black", "0611", "g3")));
        }
    }
}
