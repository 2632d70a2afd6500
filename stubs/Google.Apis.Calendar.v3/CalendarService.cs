// Stand-in for the Google Calendar v3 client library (Google.Apis.Calendar.v3): only the members
// GoogleCalendarHandler and GoogleDataConnector call. Instead of Google's server, each account's
// calendars live in GOOGLE_STUB_DIR\<account>.json (account = the credential's UserId), read on every
// request and written back on change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public CalendarService(BaseClientService.Initializer initializer)
        {
            HttpClientInitializer = initializer.HttpClientInitializer;
            Events = new EventsResource(this);
            CalendarList = new CalendarListResource(this);
        }

        public IConfigurableHttpClientInitializer HttpClientInitializer { get; private set; }
        public EventsResource Events { get; private set; }
        public CalendarListResource CalendarList { get; private set; }

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        internal string Account
        {
            get { return ((UserCredential)HttpClientInitializer).UserId; }
        }
    }

    public class CalendarListResource
    {
        private CalendarService _service;

        internal CalendarListResource(CalendarService service)
        {
            _service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class ListRequest
        {
            private CalendarService _service;

            internal ListRequest(CalendarService service)
            {
                _service = service;
            }

            public Data.CalendarList Execute()
            {
                AccountStore store = AccountStore.Load(_service.Account);
                return new Data.CalendarList { Items = store.Calendars.Select(c => new CalendarListEntry { Id = c.Id, Summary = c.Summary }).ToList() };
            }
        }
    }

    public class EventsResource
    {
        private CalendarService _service;

        internal EventsResource(CalendarService service)
        {
            _service = service;
        }

        public ListRequest List(string calendarId)
        {
            return new ListRequest(_service, calendarId);
        }

        public GetRequest Get(string calendarId, string eventId)
        {
            return new GetRequest(_service, calendarId, eventId);
        }

        public InsertRequest Insert(Event body, string calendarId)
        {
            return new InsertRequest(_service, body, calendarId);
        }

        public UpdateRequest Update(Event body, string calendarId, string eventId)
        {
            return new UpdateRequest(_service, body, calendarId, eventId);
        }

        public DeleteRequest Delete(string calendarId, string eventId)
        {
            return new DeleteRequest(_service, calendarId, eventId);
        }

        public class ListRequest
        {
            private CalendarService _service;
            private string _calendarId;

            internal ListRequest(CalendarService service, string calendarId)
            {
                _service = service;
                _calendarId = calendarId;
            }

            public enum OrderByEnum { StartTime }

            public OrderByEnum? OrderBy { get; set; }
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public int? MaxResults { get; set; }
            public bool? SingleEvents { get; set; }
            public bool? AlwaysIncludeEmail { get; set; }

            /// <summary>
            /// The events overlapping [TimeMin, TimeMax], ordered by start.
            /// </summary>
            public Events Execute()
            {
                StoredCalendar cal = AccountStore.Load(_service.Account).Calendar(_calendarId);
                IEnumerable<Event> items = cal.Events
                    .Where(e => (TimeMin == null || AccountStore.When(e.End) > TimeMin) && (TimeMax == null || AccountStore.When(e.Start) < TimeMax))
                    .OrderBy(e => AccountStore.When(e.Start));
                if (MaxResults != null)
                    items = items.Take(MaxResults.Value);
                return new Events { Items = items.ToList() };
            }
        }

        public class GetRequest
        {
            private CalendarService _service;
            private string _calendarId;
            private string _eventId;

            internal GetRequest(CalendarService service, string calendarId, string eventId)
            {
                _service = service;
                _calendarId = calendarId;
                _eventId = eventId;
            }

            public Event Execute()
            {
                return AccountStore.Load(_service.Account).Calendar(_calendarId).Find(_eventId);
            }
        }

        public class InsertRequest
        {
            private CalendarService _service;
            private Event _body;
            private string _calendarId;

            internal InsertRequest(CalendarService service, Event body, string calendarId)
            {
                _service = service;
                _body = body;
                _calendarId = calendarId;
            }

            public Event Execute()
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(_calendarId);
                _body.Id = Guid.NewGuid().ToString("N");
                _body.Created = AccountStore.Now();
                _body.Updated = _body.Created;
                _body.Creator = new Event.CreatorData { DisplayName = _service.Account, Email = _service.Account };
                cal.Events.Add(_body);
                store.Save();
                return _body;
            }
        }

        public class UpdateRequest
        {
            private CalendarService _service;
            private Event _body;
            private string _calendarId;
            private string _eventId;

            internal UpdateRequest(CalendarService service, Event body, string calendarId, string eventId)
            {
                _service = service;
                _body = body;
                _calendarId = calendarId;
                _eventId = eventId;
            }

            /// <summary>
            /// Replaces the stored event; Id, Created and Creator stay the server's.
            /// </summary>
            public Event Execute()
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(_calendarId);
                Event old = cal.Find(_eventId);
                _body.Id = old.Id;
                _body.Created = old.Created;
                _body.Creator = old.Creator;
                _body.Updated = AccountStore.Now();
                // As the server does, an emptied reminder list is not kept.
                if (_body.Reminders != null && _body.Reminders.Overrides != null && _body.Reminders.Overrides.Count == 0)
                    _body.Reminders.Overrides = null;
                cal.Events[cal.Events.FindIndex(e => e.Id == _eventId)] = _body;
                store.Save();
                return _body;
            }
        }

        public class DeleteRequest
        {
            private CalendarService _service;
            private string _calendarId;
            private string _eventId;

            internal DeleteRequest(CalendarService service, string calendarId, string eventId)
            {
                _service = service;
                _calendarId = calendarId;
                _eventId = eventId;
            }

            public string Execute()
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(_calendarId);
                cal.Events.Remove(cal.Find(_eventId));
                store.Save();
                return "";
            }
        }
    }

    /// <summary>
    /// One account's file: {"Calendars": [{"Id", "Summary", "Events": [...]}], ...}. Other keys
    /// (the contact stand-in's "Groups" and "Contacts") are carried over unchanged.
    /// </summary>
    internal class AccountStore
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private string _path;

        public List<StoredCalendar> Calendars = new List<StoredCalendar>();

        /// <summary>
        /// The stand-in's clock keeps whole seconds, as the programs' last sync dates do.
        /// </summary>
        internal static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other;

        public static AccountStore Load(string account)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("GOOGLE_STUB_DIR"), account + ".json");
            if (!File.Exists(path))
                throw new GoogleApiException("calendar", "Unknown account " + account) { HttpStatusCode = HttpStatusCode.Unauthorized };
            AccountStore store = JsonConvert.DeserializeObject<AccountStore>(File.ReadAllText(path), Settings);
            store._path = path;
            return store;
        }

        public void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Settings));
        }

        public StoredCalendar Calendar(string calendarId)
        {
            StoredCalendar cal = Calendars.FirstOrDefault(c => c.Id == calendarId);
            if (cal == null)
                throw NotFound("calendar " + calendarId);
            return cal;
        }

        public static GoogleApiException NotFound(string what)
        {
            return new GoogleApiException("calendar", "Not Found: " + what) { HttpStatusCode = HttpStatusCode.NotFound };
        }

        /// <summary>
        /// The moment of a start or end: the timed value, or midnight of an all-day date.
        /// </summary>
        public static DateTime When(EventDateTime edt)
        {
            return edt.DateTime ?? DateTime.ParseExact(edt.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal class StoredCalendar
    {
        public string Id;
        public string Summary;
        public List<Event> Events = new List<Event>();

        public Event Find(string eventId)
        {
            Event ev = Events.FirstOrDefault(e => e.Id == eventId);
            if (ev == null)
                throw AccountStore.NotFound("event " + eventId);
            return ev;
        }
    }
}
