/*
 * Reads, creates, updates and deletes events in a Google Calendar through the Calendar v3 service,
 * converting them to and from UnifiedCalendarItem objects. Calendars are addressed by display
 * name: each operation first resolves the name to an id by listing the account's calendars, then
 * calls the Events resource with that id. GetItems turns each event into a unified item with
 * attendees, reminder and status, and CreateInstance and UpdateInstance do the reverse mapping.
 * The paired convertStatus overloads translate attendee response strings and unified status codes
 * in both directions. The signed-in user's id, read from the service's credential, decides which
 * attendee counts as the current user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnifiedClasses;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Calendar.v3;

namespace GoogleDataApi
{
    /// <summary>
    /// Wraps one CalendarService and runs every request synchronously through Execute;
    /// CreateInstance and UpdateInstance override members declared by UnifiedDataHandlerBase.
    /// </summary>
    public class GoogleCalendarHandler : UnifiedDataHandlerBase, IUnifiedDataHandler
    {
        private const String originprefix = "GoogleData";
        private const String CALENDAR_URL = "https://www.google.com/calendar/feeds/default/owncalendars/full";
        /// <summary>
        /// Authenticated service used by all calls. Its HttpClientInitializer is cast to
        /// UserCredential to read the current user id, so it must be built with a UserCredential,
        /// as GoogleDataConnector does.
        /// </summary>
        CalendarService _calendars;

        private Boolean _isDebug;
        private String _pxUsername;
        private String _pxPassword;

        public GoogleCalendarHandler(CalendarService calendars, String proxyUsername, String proxyPassword)
        {
            // Debug logging is switched on unconditionally, so every LogIfDebug message is
            // written.
            this._isDebug = true;
            
            this._calendars = calendars;
            this._pxUsername = proxyUsername;
            this._pxPassword = proxyPassword;
        }

        /// <summary>
        /// Returns the events of the named calendar whose end lies after from, one item per
        /// occurrence. All-day events are recognised by an end given as a date only.
        /// </summary>
        public List<UnifiedItemBase> GetItems(String calendarname, DateTime from, DateTime to, Boolean mergesubs, Boolean includepending)
        {
            ConsoleWriter.CWriter.Write(originprefix, "Retrieving Calendar Data ({0})", calendarname);
            // With the credential from GoogleDataConnector, this is the username passed to
            // AuthorizeAsync; it is compared against attendee emails below.
            String ourselves = ((UserCredential)this._calendars.HttpClientInitializer).UserId;
            // Yields an empty id when no calendar has this display name, which is reported below.
            String calid = this.GetCalendarId(calendarname);
            List<UnifiedItemBase> result = new List<UnifiedItemBase>();
            var calquery = this._calendars.Events.List(calid);
            // An unknown name leaves calid empty, so the request is never executed and the call
            // fails with this exception.
            if (calquery == null || calid.Length == 0) throw new Exception("Calendar " + calendarname + " not found.");
            
            // The API accepts ordering by start time only together with SingleEvents, which is set
            // below. SingleEvents also expands recurring series into individual instances, each
            // carrying its series id in RecurringEventId.
            calquery.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
            calquery.TimeMin = from;
            calquery.TimeMax = to.Date;
            calquery.MaxResults = 9999;

            calquery.SingleEvents = true;
            calquery.AlwaysIncludeEmail = true;
            Events feed = calquery.Execute();

            // Decimal so that the percentage below is computed without integer division.
            Decimal i = 0;

            foreach (Event ev in feed.Items)
            {
                i++;
                
                // Keeps events that end after from. For all-day events End.DateTime is null, so
                // the lifted comparison is false and the date-only End.Date string is parsed
                // instead.
                if( (ev.End.DateTime > from ) ||  ((ev.End.DateTime == null) && (DateTime.Parse(ev.End.Date) > from)) ) {
                    
                    List<UnifiedAttendee> veAttendees = new List<UnifiedAttendee>();

                    if (ev.Attendees != null)
                    {
                        // Handling attendees
                        foreach (EventAttendee ea in ev.Attendees)
                        {
                            Boolean isme = true;

                            // The API's Self flag wins when present; otherwise the attendee is the
                            // current user only if its email equals the credential's user id.
                            if (ea.Self != null)
                                isme = ea.Self.Value;
                            else isme = (ea.Email == ourselves);

                            int status = this.convertStatus(ea.ResponseStatus);
                            // When Organizer is not set the attendee is not the organizer.
                            UnifiedAttendee thea = new UnifiedAttendee(ea.DisplayName, ea.Email, ea.Organizer != null ? ea.Organizer.Value : false, status, isme);
                            // Non-organizers are always kept. An organizer is dropped only when it
                            // has no response status, which convertStatus maps to STATUS_NULL.
                            if ((!thea.IsOrganizer) ||
                                (thea.Status != UnifiedCalendarItem.STATUS_NULL))
                            {
                                veAttendees.Add(thea);
                            }
                        }
                    }
                    // The item's status is the current user's own response, or accepted when the
                    // user is not among the attendees.
                    int basestat = getStatusForUser(ev, ourselves);


                    // Progress is printed only when console input is not the null reader and the
                    // output goes to a console; the cursor is reset so the next percentage
                    // overwrites this one, e.g. item 3 of 12 prints "25%".
                    if (System.Console.In != System.IO.StreamReader.Null && !System.Console.IsOutputRedirected)
                    {
                        System.Console.Write("{0:0}%", (i / feed.Items.Count) * 100);
                        System.Console.CursorLeft = 0;
                    }
                    int reminder = 0;
                    // Only the first override's minutes are carried over; an event using default
                    // reminders keeps reminder 0.
                    if( ev.Reminders != null && ev.Reminders.Overrides != null )
                    {
                        reminder = ev.Reminders.Overrides[0].Minutes.Value;
                    }
                    // Start and end fall back to the date-only fields, and the all-day flag is
                    // true exactly when the end has no time part. Transparent maps to the
                    // available flag and private visibility to the private flag, the same pairing
                    // CreateInstance and UpdateInstance write back. Non-recurring events get an
                    // empty RecurringEventId, and ev.Id becomes the item key later used by
                    // ProcessDeletes and UpdateInstance.
                    result.Add(new UnifiedCalendarItem(ev.Start.DateTime == null ? DateTime.Parse(ev.Start.Date) : ev.Start.DateTime.Value,
                        ev.End.DateTime == null ? DateTime.Parse(ev.End.Date) : ev.End.DateTime.Value,
                        ev.End.DateTime == null,
                        ev.Location,
                        ev.Summary,
                        ev.Description,
                        ev.Creator.DisplayName,
                        reminder,
                        ev.Transparency == "transparent",
                        ev.Visibility == "private",
                        basestat,
                        ev.Attendees != null,
                        veAttendees,
                        ev.RecurringEventId == null ? "": ev.RecurringEventId,
                        ev.Id,
                        ev.Created.Value,
                        ev.Updated.Value));
                }
            }
            return result;
        }

        private Events GetCalendarEntry(String calendarname)
        {
            EventsResource.ListRequest query = this._calendars.Events.List(calendarname);
            query.SingleEvents = true;
            query.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

            Events result = query.Execute();


            return result;

        }
        /// <summary>
        /// Lists all calendars of the account on every call and matches Summary exactly. If several
        /// calendars share the name, the last one listed wins; no match returns an empty string.
        /// </summary>
        private String GetCalendarId(String calendarname)
        {
            String id = "";

            CalendarList calendarList = this._calendars.CalendarList.List().Execute();
            foreach (CalendarListEntry cle in calendarList.Items)
            {
                if (cle.Summary == calendarname)
                    id = cle.Id;

            }
            return id;
        }


        /// <summary>
        /// Deletes each item by its Key, the event id read by GetItems. The calendar id is resolved
        /// again for every item, so each delete costs an extra calendar-list request. Every element
        /// must be a UnifiedCalendarItem, or the foreach cast throws.
        /// </summary>
        public void ProcessDeletes(String calendarDisplayName, List<UnifiedItemBase> thedeletes)
        {
            String calid;

            foreach (UnifiedCalendarItem evit in thedeletes)
            {
                ConsoleWriter.CWriter.Write(originprefix, "Deleting instance {0}", evit.ToString());
                calid = this.GetCalendarId(calendarDisplayName);
                this._calendars.Events.Delete(calid, evit.Key).Execute();
            }
        }


        /// <summary>
        /// Fetches the current server copy of the event, so UpdateInstance can modify it and send
        /// it back with its other fields preserved.
        /// </summary>
        private Event FindCalendarItem(String calendarId, String key)
        {
            Event item = this._calendars.Events.Get(calendarId,key).Execute();

            if (item == null)
            {
                throw new Exception("zero or multiple instances found when looking for unique instance");
            }

            return item;
        }


        #region Create/Update
        
        /// <summary>
        /// Builds a new event from the unified item and inserts it into the named calendar. Null
        /// characters are stripped from title, description and location before sending. Attendees
        /// are written only when the item has attendees and includeparticipants is true.
        /// </summary>
        protected override void CreateInstance(String calendarDisplayName, UnifiedItemBase ucib, bool includeparticipants, bool islicensed)
        {
            UnifiedCalendarItem evit = (UnifiedCalendarItem)ucib;
            ConsoleWriter.CWriter.Write(originprefix, "Creating instance " + evit.ToString());
            String calid = GetCalendarId(calendarDisplayName);


            Event thecalendaritem = new Event();
            thecalendaritem.Summary = evit.Title.Replace('\0'.ToString(), "");

            LogIfDebug("HasAttendees: " + evit.HasAttendees.ToString());
            if (evit.HasAttendees)
            {
                if (includeparticipants)
                {
                    bool senderParticipates = false;

                    foreach (UnifiedAttendee anatt in evit.Attendees)
                    {
                        // The current user's attendee entry is rewritten to the credential's user
                        // id, so the event lists the signed-in account.
                        if (anatt.IsMe)
                            anatt.ChangeEmail(((UserCredential)this._calendars.HttpClientInitializer).UserId);

                        if (anatt.IsOrganizer) 
                            senderParticipates = true;
                        
                        LogIfDebug("Participant: " + anatt.Name + " (" + anatt.Email + "), isMe:" + anatt.IsMe);
                        EventAttendee person = this.createPerson(anatt.Name, anatt.Email, anatt.IsOrganizer, this.convertStatus(anatt.Status));
                        
                        if (thecalendaritem.Attendees == null) thecalendaritem.Attendees = new List<EventAttendee>();
                        
                        thecalendaritem.Attendees.Add(person);
                    }

                    // When no attendee is marked as organizer, the sender is added as organizer.
                    // createPerson gets a null status for it, which makes that entry optional with
                    // no response status.
                    if (!senderParticipates)
                    {
                        LogIfDebug("SenderParticpates: NO");
                        LogIfDebug("Sender: " + evit.Sender);
                        EventAttendee me = this.createPerson(evit.Sender, evit.Sender, true, null);

                        if (thecalendaritem.Attendees == null) thecalendaritem.Attendees = new List<EventAttendee>();
                        thecalendaritem.Attendees.Add(me);
                    }
                }
            }

            LogIfDebug("Start: " + evit.StartDate);
            LogIfDebug("End: " + evit.EndDate);
            EventDateTime start = new EventDateTime();
            EventDateTime end = new EventDateTime();


            // Start and end are treated as local times. Each is paired with the local UTC offset
            // at that instant, so a daylight-saving change between start and end is honoured, and
            // written in round-trip format. For example, 09:00 local at offset +01:00 gives a
            // value ending in T09:00:00.0000000+01:00.
            TimeZone tz = TimeZone.CurrentTimeZone;
            DateTimeOffset astart = new DateTimeOffset(evit.StartDate, tz.GetUtcOffset(evit.StartDate));

            start.DateTimeRaw = astart.ToString("o");

            DateTimeOffset aend = new DateTimeOffset(evit.EndDate, tz.GetUtcOffset(evit.EndDate));
            end.DateTimeRaw = aend.ToString("o");

            LogIfDebug("Allday: " + evit.AllDay.ToString());
            // All-day events carry only the date fields, so the timed values are cleared and the
            // local dates are written as yyyy-MM-dd.
            if (evit.AllDay)
            {
                end.DateTime = null;
                start.DateTime = null;

                start.DateTimeRaw = null;
                end.DateTimeRaw = null;

                end.Date = aend.ToString("yyyy-MM-dd");
                start.Date = astart.ToString("yyyy-MM-dd");

            }
            
            thecalendaritem.Start = start;
            thecalendaritem.End = end;

            LogIfDebug("Description contains char(0)): " + evit.Description.IndexOf('\0'));
            // The text getNag returns for the license flag is placed in front of the description.
            thecalendaritem.Description = UnifiedDataHandlerBase.getNag(islicensed) + evit.Description.Replace('\0'.ToString(), "");
            LogIfDebug("Location: " + evit.Location);
            thecalendaritem.Location = evit.Location.Replace('\0'.ToString(), "");


            Event.OrganizerData sender = new Event.OrganizerData();
            sender.Email = evit.Sender;
            thecalendaritem.Organizer = sender;

            LogIfDebug("Reminder: " + evit.Reminder);
            // A positive reminder becomes a single popup override that replaces the calendar
            // default; zero or less leaves reminders unset.
            if (evit.Reminder > 0)
            {
                var reminder = new Event.RemindersData();
                var reminders = new List<EventReminder>();
                var override1 = new EventReminder();
                override1.Minutes = evit.Reminder;
                override1.Method = "popup";
                reminder.UseDefault = false;
                reminders.Add(override1);
                reminder.Overrides = reminders;
                thecalendaritem.Reminders = reminder;
            }
            thecalendaritem.Visibility = (evit.IsPrivate ? "private" : "default");
            // Available maps to transparent, the inverse of the reading in GetItems.
            thecalendaritem.Transparency = (evit.Available ? "transparent" : "opaque");

            try
            {
                this._calendars.Events.Insert(thecalendaritem, calid).Execute();
                LogIfDebug("Written record.");
                // After each successful insert the thread sleeps 75 ms, so inserts issued one
                // after another are spaced at least that far apart.
                int setoff = 75;
                LogIfDebug("Delaying for " + setoff + "ms");
                System.Threading.Thread.Sleep(setoff);
            }
            catch (Google.GData.Client.GDataRequestException exc)
            {
                // Both handlers log the failure and rethrow it wrapped in an exception naming the
                // title and start time.
                string error = "Error while inserting appointment '" + evit.Title + "' (" + evit.StartDate.ToString() + ")";
                ConsoleWriter.CWriter.Write("ERROR", error + " -> " + exc.ResponseString);
                throw new Exception(error, exc);
            }
            catch (Exception exc)
            {
                string error = "Error while inserting appointment '" + evit.Title + "' (" + evit.StartDate.ToString() + ")";
                ConsoleWriter.CWriter.Write("ERROR", error + " -> " + exc.ToString());
                throw new Exception(error, exc);
            }
        }

        /// <summary>
        /// Loads the stored event by key and overwrites times, title, description, location,
        /// reminder, visibility and availability from the unified item. It then sends the whole
        /// event back with Update. Fields not touched here, such as other attendees' responses,
        /// keep their server values.
        /// </summary>
        protected override void UpdateInstance(String calendarDisplayName, UnifiedItemBase ucib)
        {
            UnifiedCalendarItem evit = (UnifiedCalendarItem)ucib;
            string mygmail = ((UserCredential)this._calendars.HttpClientInitializer).UserId;
            ConsoleWriter.CWriter.Write(originprefix, "Updating instance " + evit.ToString());
            String calid = this.GetCalendarId(calendarDisplayName);

            Event thecalendaritem = this.FindCalendarItem(calid, evit.Key);


            // Only the current user's own response is changed, and only when it differs from the
            // item's status.
            if (getStatusForUser(thecalendaritem, mygmail) != evit.Status)
            {
                this.updateStatusForUser(thecalendaritem, mygmail, evit.Status);
            }
            LogIfDebug("Updating times... ");
            thecalendaritem.Start = new EventDateTime();
            thecalendaritem.End = new EventDateTime();

            TimeZone tz = TimeZone.CurrentTimeZone;
            DateTimeOffset astart = new DateTimeOffset(evit.StartDate, tz.GetUtcOffset(evit.StartDate));

            thecalendaritem.Start.DateTimeRaw = astart.ToString("o");

            DateTimeOffset aend = new DateTimeOffset(evit.EndDate, tz.GetUtcOffset(evit.EndDate));
            thecalendaritem.End.DateTimeRaw = aend.ToString("o");

            // For all-day items the timed values set above are discarded by replacing Start and
            // End with fresh objects that carry only dates.
            if (evit.AllDay)
            {
                thecalendaritem.Start = new EventDateTime();
                thecalendaritem.End = new EventDateTime();

                thecalendaritem.End.Date = aend.ToString("yyyy-MM-dd");
                thecalendaritem.Start.Date = astart.ToString("yyyy-MM-dd");

            }

            LogIfDebug("Updating location.");
            thecalendaritem.Location = evit.Location;

            thecalendaritem.Summary = evit.Title;
            thecalendaritem.Description = evit.Description;

            LogIfDebug("Updating reminder: " + evit.Reminder);
            // With existing overrides, a positive reminder changes just the first override's
            // minutes; otherwise all overrides are removed and the default is used. Without
            // overrides, a positive reminder creates a single popup override. With neither, an
            // existing reminder block falls back to the default.
            if (thecalendaritem.Reminders != null && thecalendaritem.Reminders.Overrides != null)
            {
                if (evit.Reminder > 0)
                {
                    thecalendaritem.Reminders.Overrides[0].Minutes = evit.Reminder;
                }
                else
                {
                    thecalendaritem.Reminders.Overrides.Clear();
                    thecalendaritem.Reminders.UseDefault = true;
                }
            }
            else if (evit.Reminder > 0)
            {
                var reminders = new List<EventReminder>();
                var override1 = new EventReminder();
                override1.Minutes = evit.Reminder;
                override1.Method = "popup";
                reminders.Add(override1);
                if (thecalendaritem.Reminders == null) thecalendaritem.Reminders = new Event.RemindersData();
                thecalendaritem.Reminders.UseDefault = false;
                thecalendaritem.Reminders.Overrides = reminders;
            }
            else
            {
                if (thecalendaritem.Reminders != null)
                    thecalendaritem.Reminders.UseDefault = true;
            }
            thecalendaritem.Visibility = (evit.IsPrivate ? "private" : "default");
            thecalendaritem.Transparency = (evit.Available ? "transparent" : "opaque");
            

            try
            {
                LogIfDebug("Updating appontment: " + thecalendaritem.Start.DateTimeRaw + " " + thecalendaritem.End.DateTimeRaw);
                this._calendars.Events.Update(thecalendaritem,calid,evit.Key).Execute();
            }
            catch( Google.GoogleApiException gaexc )
            {
                // A 403 response means the account may not edit this event. It is logged as a
                // warning and the method returns normally instead of throwing.
                if (gaexc.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // skip this update
                    ConsoleWriter.CWriter.Write("WARNING", "Not allowed to update appointment '" + evit.Title + "' (" + evit.StartDate.ToString() + ") -> Skipping.");
                }
                else
                {
                    // Any other API error is logged and rethrown, wrapped with the title and start
                    // time.
                    string error = "Error while updating appointment '" + evit.Title + "' (" + evit.StartDate.ToString() + ")";
                    ConsoleWriter.CWriter.Write("ERROR", error + " -> " + gaexc.Message);
                    throw new Exception(error, gaexc);
                }
            }
            catch (Exception exc)
            {
                string error = "Error while inserting appointment '" + evit.Title + "' (" + evit.StartDate.ToString() + ")";
                ConsoleWriter.CWriter.Write("ERROR", error + " -> " + exc.ToString());
                throw new Exception(error, exc);
            }

        }

        #endregion


        /// <summary>
        /// Maps unified event codes to API event status strings: -1 gives cancelled, 0 gives
        /// tentative, and any other value gives confirmed.
        /// </summary>
        private String convertEventStatus(int unifiedStatus)
        {
            String result = "confirmed";

            if (unifiedStatus == -1)
                result = "cancelled";
            else if (unifiedStatus == 0)
                result = "tentative";

            return result;
        }
        /// <summary>
        /// Reverse of the overload above: cancelled gives -1, tentative gives 0, and any other
        /// string, null included, gives 1.
        /// </summary>
        private int convertEventStatus(String googleStatus)
        {
            int result = 1;

            if (googleStatus == "cancelled")
                result = -1;
            else if (googleStatus == "tentative")
                result = 0;

            return result;
        }

        /// <summary>
        /// Returns the converted response of the first attendee whose email equals the given one.
        /// With no attendees or no match, the user is assumed to have accepted; a match without a
        /// response status yields STATUS_NULL.
        /// </summary>
        private int getStatusForUser(Event ee, String email)
        {
            int result = UnifiedCalendarItem.STATUS_ACCEPTED;

            if (ee.Attendees != null)
            {
                foreach (EventAttendee attendee in ee.Attendees)
                {
                    if (attendee.Email == email)
                    {
                        result = this.convertStatus(attendee.ResponseStatus);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Changes, in place on the event object, the response of the first attendee with a
        /// matching email. If the user is not an attendee, nothing changes and the later Update
        /// sends the old status.
        /// </summary>
        private void updateStatusForUser(Event ee, String email, int uStatus)
        {
            if (ee.Attendees != null)
            {
               foreach (EventAttendee attendee in ee.Attendees)
                {
                    if (attendee.Email == email)
                    {
                        attendee.ResponseStatus = this.convertStatus(uStatus);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A null status marks the attendee as optional. Addresses without an @ are logged and
        /// replaced by a fixed placeholder address.
        /// </summary>
        private EventAttendee createPerson(String name, String email, Boolean isOrganizer, String status)
        {
            EventAttendee result = new EventAttendee();
            
            result.Optional = (status == null);
                
            result.ResponseStatus = status;
            result.Email = email;
            if (email.IndexOf("@") > -1)
            {
                result.Email = email;
            }
            else
            {
                LogIfDebug("Email address does not contain @ (skipped) " + email);
                result.Email = "unknown@unknown.com";

            }
            result.DisplayName = name;

            return result;
        }

        /// <summary>
        /// Any code other than pending, declined or tentative, STATUS_NULL included, becomes
        /// accepted.
        /// </summary>
        private String convertStatus(int unifiedStatus)
        {
            String result = "accepted";
            if (unifiedStatus == UnifiedCalendarItem.STATUS_PENDING)
                result = "needsAction";
            else if (unifiedStatus == UnifiedCalendarItem.STATUS_DECLINED)
                result = "declined";
            else if (unifiedStatus == UnifiedCalendarItem.STATUS_TENTATIVE)
                result = "tentative";
            return result;
        }

        /// <summary>
        /// Null gives STATUS_NULL, and an unrecognised string is treated as pending.
        /// </summary>
        private int convertStatus(String googleStatus)
        {
            int result = UnifiedCalendarItem.STATUS_NULL;
            if (googleStatus != null)
            {
                switch (googleStatus)
                {
                    case "needsAction": result = UnifiedCalendarItem.STATUS_PENDING; break;
                    case "declined": result = UnifiedCalendarItem.STATUS_DECLINED; break;
                    case "tentative": result = UnifiedCalendarItem.STATUS_TENTATIVE; break;
                    case "accepted": result = UnifiedCalendarItem.STATUS_ACCEPTED; break;
                    default: result = UnifiedCalendarItem.STATUS_PENDING; break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the display names of the account's calendars, the same names GetCalendarId
        /// matches. Calendars without a name are skipped and only logged.
        /// </summary>
        public List<String> GetItemCatalog()
        {
            List<String> result = new List<String>();

            
            CalendarList calendarList = this._calendars.CalendarList.List().Execute ();
            foreach (CalendarListEntry entry in calendarList.Items)
            {
                if (entry.Summary != null)
                {
                    result.Add(entry.Summary);
                }
                else
                {
                    LogIfDebug("No name for calendar");
                }
            }
            return result;
        }

        /// <summary>
        /// Writes through ConsoleWriter under the GoogleData prefix, but only while _isDebug is
        /// set.
        /// </summary>
        private void LogIfDebug(String message)
        {
            if (this._isDebug)
            {
                ConsoleWriter.CWriter.Write(originprefix, "DEBUG: {0}", message);
            }
        }
    }
}
