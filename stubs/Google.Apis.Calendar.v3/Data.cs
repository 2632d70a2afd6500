// Stand-in for the data classes of the Google Calendar v3 client library (Google.Apis.Calendar.v3.Data):
// only the members GoogleCalendarHandler uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public string Transparency { get; set; }
        public string Visibility { get; set; }
        public string RecurringEventId { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Updated { get; set; }
        public CreatorData Creator { get; set; }
        public OrganizerData Organizer { get; set; }
        public IList<EventAttendee> Attendees { get; set; }
        public RemindersData Reminders { get; set; }

        public class CreatorData
        {
            public string DisplayName { get; set; }
            public string Email { get; set; }
        }

        public class OrganizerData
        {
            public string Email { get; set; }
        }

        public class RemindersData
        {
            public bool? UseDefault { get; set; }
            public IList<EventReminder> Overrides { get; set; }
        }
    }

    public class EventAttendee
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string ResponseStatus { get; set; }
        public bool? Self { get; set; }
        public bool? Organizer { get; set; }
        public bool? Optional { get; set; }
    }

    public class EventReminder
    {
        public int? Minutes { get; set; }
        public string Method { get; set; }
    }

    /// <summary>
    /// A timed value is kept once, as DateTimeRaw (ISO 8601 with offset); DateTime reads and writes it
    /// in local time. All-day values have only Date ("yyyy-MM-dd").
    /// </summary>
    public class EventDateTime
    {
        /// <summary>
        /// In this stub's store file the value is saved under the key DateTimeRaw and the all-day
        /// value under Date. The real class maps them to the API's dateTime and date fields.
        /// </summary>
        public string DateTimeRaw { get; set; }
        public string Date { get; set; }

        [JsonIgnore]
        public System.DateTime? DateTime
        {
            get { return DateTimeRaw == null ? (System.DateTime?)null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture).LocalDateTime; }
            set { DateTimeRaw = value == null ? null : new DateTimeOffset(value.Value).ToString("o"); }
        }
    }
}
