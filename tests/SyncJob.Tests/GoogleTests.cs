/*
 * Checks the Google handlers against the sample account. The tests cover reading calendar events
 * within a date window, creating, updating and deleting events and contacts, proxy credentials for
 * contacts, and failure on an unknown calendar. Edits to the stored JSON are made before any
 * handler reads the data. Every check opens a new connection through Sandbox, so each assert reads
 * back what was actually stored.
 */
using System;
using System.Collections.Generic;
using GoogleDataApi;
using UnifiedClasses;
using Xunit;

namespace SyncJob.Tests
{
    public class GoogleTests
    {
        [Fact]
        public void GetItemsReturnsTheEventsInRangeOnly()
        {
            using (Sandbox sb = new Sandbox())
            {
                // Attendees as the server sends them to one who is not the organizer: no organizer flag.
                sb.Edit("google/jdoe@example.com.json", "\"Transparency\": \"opaque\",",
                    "\"Transparency\": \"opaque\", \"Attendees\": [ { \"Email\": \"ann@example.com\", \"ResponseStatus\": \"accepted\" }, { \"Email\": \"bob@example.com\" } ],");
                GoogleCalendarHandler google = sb.Google();
                List<UnifiedItemBase> items = google.GetItems("Work", Sandbox.Today, Sandbox.Today.AddDays(7), true, false);
                // Only one event falls within the first seven days.
                Assert.Equal(new[] { "Gym" }, GroupWiseTests.Titles(items));
                List<UnifiedAttendee> attendees = ((UnifiedCalendarItem)items[0]).Attendees;
                Assert.Equal(2, attendees.Count);
                // No attendee is marked as organizer because the stored data carries no organizer
                // flag.
                Assert.DoesNotContain(attendees, a => a.IsOrganizer);
                // A window starting on day three returns nothing, so that single event lies before
                // day three.
                Assert.Empty(google.GetItems("Work", Sandbox.Today.AddDays(3), Sandbox.Today.AddDays(7), true, false));
                // The catalog lists the account's own calendar, named by its address, followed by
                // Work.
                Assert.Equal(new[] { "jdoe@example.com", "Work" }, google.GetItemCatalog());
            }
        }

        [Fact]
        public void EventsAreCreatedWithTheNoticeUpdatedAndDeleted()
        {
            using (Sandbox sb = new Sandbox())
            {
                DateTime start = Sandbox.Today.AddDays(1).AddHours(15);
                UnifiedCalendarItem retro = Sandbox.Appointment("Retro", start, "");
                // For an insert, the item has an empty key and its match carries the GroupWise
                // key. Insert counts the one event created.
                Assert.Equal(1, sb.Google().ProcessChanges("Work", Sandbox.Change(retro, Sandbox.Appointment("Retro", start, "gw1")), true, false, false, false, false).Insert);

                UnifiedCalendarItem created = Read(sb)["Retro"];
                // A created event gets the getNag(false) text placed before its description.
                // Normalized strips it back to "Agenda", and Equals still holds against the
                // unprefixed original.
                Assert.StartsWith(UnifiedDataHandlerBase.getNag(false), created.Description);
                Assert.Equal("Agenda", UnifiedItemBase.Normalized(created.Description));
                Assert.True(created.Equals(retro));

                UnifiedCalendarItem changed = Sandbox.Appointment("Retro", start.AddHours(1), created.Key);
                changed.LastModified = DateTime.Now.AddDays(-1);
                // For this update the new start time travels in the match, which holds the Google
                // key. The item carries the old time and the GroupWise key.
                Assert.Equal(1, sb.Google().ProcessChanges("Work", Sandbox.Change(Sandbox.Appointment("Retro", start, "gw1"), changed), false, false, false, false, false).Update);
                Assert.Equal(start.AddHours(1), Read(sb)["Retro"].StartDate);

                sb.Google().ProcessDeletes("Work", new List<UnifiedItemBase> { created });
                Assert.False(Read(sb).ContainsKey("Retro"));
            }
        }

        [Fact]
        public void ContactsAreCreatedUpdatedAndDeletedInTheGroup()
        {
            using (Sandbox sb = new Sandbox())
            {
                // A number and an address with a custom label carry no relation.
                sb.Edit("google/jdoe@example.com.json", "\"Phonenumbers\": [", "\"Phonenumbers\": [ { \"Value\": \"+1 555 0199\", \"Label\": \"Boat\" },");
                sb.Edit("google/jdoe@example.com.json", "\"PostalAddresses\": []", "\"PostalAddresses\": [ { \"Street\": \"Pier 1\", \"Label\": \"Boat\" } ]");
                Assert.Equal(new[] { "Carl" }, GroupWiseTests.FirstNames(sb.GoogleContacts().GetItems("Friends")));
                Assert.Equal("+1 555 0142", GroupWiseTests.Find(sb.GoogleContacts().GetItems("Friends"), "Carl").Mobile);

                // An authenticating proxy's credentials are applied for contacts as well.
                new GoogleDataConnector("proxyuser", "proxypass").ConnectContacts("jdoe@example.com", "secret");
                Assert.Equal("proxyuser", (System.Net.WebRequest.DefaultWebProxy.Credentials as System.Net.NetworkCredential)?.UserName);

                sb.GoogleContacts().ProcessChanges("Friends", Sandbox.Change(Sandbox.Contact("Dora", "Green", "0633", "gw1"), Sandbox.Contact("Dora", "Green", "0633", "")), false, false, false, false, false);
                UnifiedContactItem dora = GroupWiseTests.Find(sb.GoogleContacts().GetItems("Friends"), "Dora");
                Assert.Equal("0633", dora.Mobile);
                // A newly created contact's key is an absolute URI.
                Assert.True(Uri.IsWellFormedUriString(dora.Key, UriKind.Absolute));

                UnifiedContactItem changed = Sandbox.Contact("Dora", "Green", "0644", dora.Key);
                changed.LastModified = DateTime.Now.AddDays(-1);
                sb.GoogleContacts().ProcessChanges("Friends", Sandbox.Change(Sandbox.Contact("Dora", "Green", "0644", "gw1"), changed), false, false, false, false, false);
                Assert.Equal("0644", GroupWiseTests.Find(sb.GoogleContacts().GetItems("Friends"), "Dora").Mobile);

                // Deleting with the object read back removes it, leaving only the contact from the
                // sample data.
                sb.GoogleContacts().ProcessDeletes("Friends", new List<UnifiedItemBase> { dora });
                Assert.Equal(new[] { "Carl" }, GroupWiseTests.FirstNames(sb.GoogleContacts().GetItems("Friends")));
            }
        }

        [Fact]
        public void AnUnknownCalendarNameFails()
        {
            using (Sandbox sb = new Sandbox())
            {
                // ThrowsAny accepts any exception type, including derived ones.
                Assert.ThrowsAny<Exception>(() => sb.Google().GetItems("Holidays", Sandbox.Today, Sandbox.Today.AddDays(5), true, false));
            }
        }

        private static Dictionary<string, UnifiedCalendarItem> Read(Sandbox sb)
        {
            // Reads today through day five with both GetItems flags as passed, keyed by title.
            return Sandbox.ByTitle(sb.Google().GetItems("Work", Sandbox.Today, Sandbox.Today.AddDays(5), true, false));
        }
    }
}
