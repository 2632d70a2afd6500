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

    /// <summary>
    /// A request that does its work on the store when executed.
    /// </summary>
    public class Request<T>
    {
        private Func<T> _execute;

        internal Request(Func<T> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Runs the store work synchronously in-process on each call, where the real library sends
        /// an HTTP request to the service.
        /// </summary>
        public T Execute()
        {
            return _execute();
        }
    }

    public class CalendarListResource
    {
        private CalendarService _service;

        internal CalendarListResource(CalendarService service)
        {
            _service = service;
        }

        public Request<Data.CalendarList> List()
        {
            return new Request<Data.CalendarList>(() => new Data.CalendarList
            {
                Items = AccountStore.Load(_service.Account).Calendars.Select(c => new CalendarListEntry { Id = c.Id, Summary = c.Summary }).ToList()
            });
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
            return new GetRequest(() => AccountStore.Load(_service.Account).Calendar(calendarId).Find(eventId));
        }

        /// <summary>
        /// The stub always assigns a fresh Id and overwrites any Id the caller set, whereas the
        /// real service accepts a client-supplied event id.
        /// </summary>
        public Request<Event> Insert(Event body, string calendarId)
        {
            return new Request<Event>(() =>
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(calendarId);
                body.Id = Guid.NewGuid().ToString("N");
                body.Created = AccountStore.Now();
                body.Updated = body.Created;
                body.Creator = new Event.CreatorData { DisplayName = _service.Account, Email = _service.Account };
                cal.Events.Add(body);
                store.Save();
                return body;
            });
        }

        /// <summary>
        /// Replaces the stored event; Id, Created and Creator stay the server's.
        /// </summary>
        public Request<Event> Update(Event body, string calendarId, string eventId)
        {
            return new Request<Event>(() =>
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(calendarId);
                Event old = cal.Find(eventId);
                body.Id = old.Id;
                body.Created = old.Created;
                body.Creator = old.Creator;
                body.Updated = AccountStore.Now();
                // As the server does, an emptied reminder list is not kept.
                if (body.Reminders != null && body.Reminders.Overrides != null && body.Reminders.Overrides.Count == 0)
                    body.Reminders.Overrides = null;
                cal.Events[cal.Events.IndexOf(old)] = body;
                store.Save();
                return body;
            });
        }

        public Request<string> Delete(string calendarId, string eventId)
        {
            return new Request<string>(() =>
            {
                AccountStore store = AccountStore.Load(_service.Account);
                StoredCalendar cal = store.Calendar(calendarId);
                cal.Events.Remove(cal.Find(eventId));
                store.Save();
                return "";
            });
        }

        public class GetRequest : Request<Event>
        {
            internal GetRequest(Func<Event> execute) : base(execute)
            {
            }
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
                // OrderBy, SingleEvents and AlwaysIncludeEmail are ignored here. Results are
                // always sorted by start, and recurring events are never expanded into instances
                // as the real service does with SingleEvents true. MaxResults simply cuts the
                // list, with no page token for the rest.
                StoredCalendar cal = AccountStore.Load(_service.Account).Calendar(_calendarId);
                IEnumerable<Event> items = cal.Events
                    .Where(e => (TimeMin == null || AccountStore.When(e.End) > TimeMin) && (TimeMax == null || AccountStore.When(e.Start) < TimeMax))
                    .OrderBy(e => AccountStore.When(e.Start));
                if (MaxResults != null)
                    items = items.Take(MaxResults.Value);
                return new Events { Items = items.ToList() };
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
