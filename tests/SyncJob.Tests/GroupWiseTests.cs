/*
 * Checks the GroupWise handlers against the sample user. The tests show how the two bool flags of
 * GetItems add sub-calendar items and invitations, and that inserted, updated and deleted
 * appointments and contacts are seen through a new login. They also check that a wrong password is
 * refused. The internal helpers Titles, FirstNames and Find are shared with the other test
 * classes, which compare results as sorted lists of names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GroupWiseApi;
using UnifiedClasses;
using Xunit;

namespace SyncJob.Tests
{
    public class GroupWiseTests
    {
        [Fact]
        public void GetItemsKeepsTheRangeAndMergesSubCalendarsAndInvitationsOnRequest()
        {
            using (Sandbox sb = new Sandbox())
            {
                GroupwiseCalendarHandler gw = sb.GroupWise();
                DateTime from = Sandbox.Today.AddDays(-1), to = Sandbox.Today.AddDays(5);

                // With both flags false, only the main calendar's own items are returned within
                // the window.
                Assert.Equal(new[] { "Dentist", "Project review" }, Titles(gw.GetItems("Calendar", from, to, false, false)));
                // Setting the first flag adds the item from the Team sub-calendar.
                Assert.Equal(new[] { "Dentist", "Project review", "Team lunch" }, Titles(gw.GetItems("Calendar", from, to, true, false)));
                // Setting the second flag instead adds the pending invitation.
                Assert.Equal(new[] { "Budget meeting", "Dentist", "Project review" }, Titles(gw.GetItems("Calendar", from, to, false, true)));
                // A window ten to twenty days out is empty even with both flags set.
                Assert.Empty(gw.GetItems("Calendar", Sandbox.Today.AddDays(10), Sandbox.Today.AddDays(20), true, true));

                UnifiedCalendarItem invitation = Sandbox.ByTitle(gw.GetItems("Calendar", from, to, false, true))["Budget meeting"];
                Assert.Equal(UnifiedCalendarItem.STATUS_PENDING, invitation.Status);
                // The user's own attendee entry is pending while another attendee has declined.
                // The invitation's status follows the user's entry.
                Assert.Contains(invitation.Attendees, a => a.IsMe && a.Status == UnifiedCalendarItem.STATUS_PENDING);
                Assert.Contains(invitation.Attendees, a => !a.IsMe && a.Status == UnifiedCalendarItem.STATUS_DECLINED);
                Assert.Equal(new[] { "Calendar", "Team" }, gw.GetItemCatalog());
            }
        }

        [Fact]
        public void AppointmentsAreCreatedUpdatedAndDeletedAndSeenByTheNextLogin()
        {
            using (Sandbox sb = new Sandbox())
            {
                DateTime start = Sandbox.Today.AddDays(1).AddHours(15);
                Assert.Equal(1, sb.GroupWise().ProcessChanges("Calendar", Sandbox.Change(Sandbox.Appointment("Retro", start, ""), Sandbox.Appointment("Retro", start, "g1")), true, false, false, false, false).Insert);

                UnifiedCalendarItem created = Read(sb)["Retro"];
                // Besides the prefixed description, the location from Sandbox.Appointment is kept.
                Assert.StartsWith(UnifiedDataHandlerBase.getNag(false), created.Description);
                Assert.Equal("Room 2", created.Location);

                UnifiedCalendarItem changed = Sandbox.Appointment("Retro", start.AddHours(1), created.Key);
                changed.LastModified = DateTime.Now.AddDays(-1);
                // Unlike the Google handler, the GroupWise handler takes the new start from the
                // item carrying the GroupWise key. The match holds the Google key and the old
                // time.
                Assert.Equal(1, sb.GroupWise().ProcessChanges("Calendar", Sandbox.Change(changed, Sandbox.Appointment("Retro", start, "g1")), true, false, false, false, false).Update);
                Assert.Equal(start.AddHours(1), Read(sb)["Retro"].StartDate);

                sb.GroupWise().ProcessDeletes("Calendar", new List<UnifiedItemBase> { created });
                Assert.False(Read(sb).ContainsKey("Retro"));
            }
        }

        [Fact]
        public void ContactsAreCreatedUpdatedAndDeletedAndSeenByTheNextLogin()
        {
            using (Sandbox sb = new Sandbox())
            {
                Assert.Equal(new[] { "Ann", "Bob" }, FirstNames(sb.GroupWiseContacts().GetItems("Personal")));

                sb.GroupWiseContacts().ProcessChanges("Personal", Sandbox.Change(Sandbox.Contact("Carol", "White", "0611", ""), Sandbox.Contact("Carol", "White", "0611", "g1")), true, false, false, false, false);
                UnifiedContactItem carol = Find(sb.GroupWiseContacts().GetItems("Personal"), "Carol");
                Assert.Equal("0611", carol.Mobile);
                // Sandbox.Contact builds the e-mail from the lowercased first name at example.net,
                // and GroupWise stores it unchanged.
                Assert.Equal("carol@example.net", carol.Email);

                UnifiedContactItem changed = Sandbox.Contact("Carol", "White", "0622", carol.Key);
                changed.LastModified = DateTime.Now.AddDays(-1);
                sb.GroupWiseContacts().ProcessChanges("Personal", Sandbox.Change(changed, Sandbox.Contact("Carol", "White", "0622", "g1")), true, false, false, false, false);
                Assert.Equal("0622", Find(sb.GroupWiseContacts().GetItems("Personal"), "Carol").Mobile);

                // The object read before the update still deletes the contact, because its key has
                // not changed.
                sb.GroupWiseContacts().ProcessDeletes("Personal", new List<UnifiedItemBase> { carol });
                Assert.Equal(new[] { "Ann", "Bob" }, FirstNames(sb.GroupWiseContacts().GetItems("Personal")));
            }
        }

        [Fact]
        public void LoginWithAWrongPasswordFails()
        {
            using (Sandbox sb = new Sandbox())
            {
                // Both connect methods raise COMException for a wrong password.
                Assert.Throws<COMException>(() => new GroupwiseConnector().ConnectCalendar("localhost", 1677, "jdoe", "wrong", true));
                Assert.Throws<COMException>(() => new GroupwiseConnector().ConnectContacts("localhost", "jdoe", "wrong"));
            }
        }

        private static Dictionary<string, UnifiedCalendarItem> Read(Sandbox sb)
        {
            // Reads today through day five with sub-calendars merged and invitations left out.
            return Sandbox.ByTitle(sb.GroupWise().GetItems("Calendar", Sandbox.Today, Sandbox.Today.AddDays(5), true, false));
        }

        internal static List<string> Titles(List<UnifiedItemBase> items)
        {
            // ByTitle keeps one item per title, so duplicate titles collapse before sorting.
            List<string> titles = new List<string>(Sandbox.ByTitle(items).Keys);
            titles.Sort();
            return titles;
        }

        internal static List<string> FirstNames(List<UnifiedItemBase> items)
        {
            List<string> names = new List<string>();
            // Each item is cast to UnifiedContactItem, so a calendar item in the list throws
            // InvalidCastException.
            foreach (UnifiedContactItem item in items)
                names.Add(item.FirstName);
            names.Sort();
            return names;
        }

        internal static UnifiedContactItem Find(List<UnifiedItemBase> items, string firstname)
        {
            // Returns the first contact with that first name, or null when there is none.
            return (UnifiedContactItem)items.Find(i => ((UnifiedContactItem)i).FirstName == firstname);
        }
    }
}
