// Stand-in for the GData contacts library's Google.Contacts (ContactsRequest, Contact, Group): only the
// members GoogleContactHandler and GoogleDataConnector call. Instead of Google's server, each account's
// groups and contacts live in GOOGLE_STUB_DIR\<account>.json (account = the RequestSettings' username),
// read on every request and written back on change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Contacts
{
    public class Group
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>The system group's name (e.g. "Contacts"); null for groups the user made.</summary>
        public string SystemGroup { get; set; }
    }

    public class Contact
    {
        public string Id { get; set; }
        public DateTime Updated { get; set; }
        public Name Name { get; set; } = new Name();
        public ExtensionCollection<Organization> Organizations { get; set; } = new ExtensionCollection<Organization>();
        public ExtensionCollection<EMail> Emails { get; set; } = new ExtensionCollection<EMail>();
        public ExtensionCollection<PhoneNumber> Phonenumbers { get; set; } = new ExtensionCollection<PhoneNumber>();
        public ExtensionCollection<StructuredPostalAddress> PostalAddresses { get; set; } = new ExtensionCollection<StructuredPostalAddress>();
        public ExtensionCollection<GroupMembership> GroupMembership { get; set; } = new ExtensionCollection<GroupMembership>();
        public ContactEntry ContactEntry { get; set; } = new ContactEntry();
    }

    public class ContactsRequest
    {
        private string _account;

        /// <summary>
        /// The stand-in's clock keeps whole seconds, as the programs' last sync dates do.
        /// </summary>
        private static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        public ContactsRequest(RequestSettings settings)
        {
            // Only the username is kept, to pick the account's file; the password and other
            // settings are never checked, unlike the GData library, whose requests are
            // authenticated by Google's server.
            _account = settings.Username;
        }

        public Feed<Group> GetGroups()
        {
            return new Feed<Group>(ContactStore.Load(_account).Groups);
        }

        /// <summary>
        /// The account's contacts, only the members of query.Group when it is set.
        /// </summary>
        public Feed<T> Get<T>(ContactsQuery query) where T : Contact
        {
            IEnumerable<Contact> entries = ContactStore.Load(_account).Contacts
                .Where(c => query.Group == null || c.GroupMembership.Any(g => g.HRef == query.Group));
            if (query.NumberToRetrieve > 0)
                entries = entries.Take(query.NumberToRetrieve);
            return new Feed<T>(entries.Cast<T>().ToList());
        }

        public T Retrieve<T>(Uri uri) where T : Contact
        {
            return (T)ContactStore.Load(_account).Find(uri.AbsoluteUri);
        }

        public Contact Insert(Uri feedUri, Contact entry)
        {
            ContactStore store = ContactStore.Load(_account);
            // feedUri is ignored here, while the library posts the new entry to that feed URI and
            // takes its Id and Updated time from the server's reply; here both are made locally.
            entry.Id = "http://www.google.com/m8/feeds/contacts/" + Uri.EscapeDataString(_account) + "/base/" + Guid.NewGuid().ToString("N");
            entry.Updated = Now();
            store.Contacts.Add(entry);
            store.Save();
            return entry;
        }

        public Contact Update(Contact entry)
        {
            ContactStore store = ContactStore.Load(_account);
            int i = store.Contacts.IndexOf(store.Find(entry.Id));
            entry.Updated = Now();
            store.Contacts[i] = entry;
            store.Save();
            return entry;
        }

        public void Delete(Contact entry)
        {
            ContactStore store = ContactStore.Load(_account);
            store.Contacts.Remove(store.Find(entry.Id));
            store.Save();
        }
    }

    /// <summary>
    /// One account's file: {"Groups": [...], "Contacts": [...], ...}. Other keys (the calendar
    /// stand-in's "Calendars") are carried over unchanged.
    /// </summary>
    internal class ContactStore
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private string _path;

        public List<Group> Groups = new List<Group>();
        public List<Contact> Contacts = new List<Contact>();

        [JsonExtensionData]
        public IDictionary<string, JToken> Other;

        public static ContactStore Load(string account)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("GOOGLE_STUB_DIR"), account + ".json");
            if (!File.Exists(path))
                throw new GDataRequestException("Unknown account " + account);
            ContactStore store = JsonConvert.DeserializeObject<ContactStore>(File.ReadAllText(path), Settings);
            store._path = path;
            return store;
        }

        public void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Settings));
        }

        public Contact Find(string id)
        {
            Contact contact = Contacts.FirstOrDefault(c => new Uri(c.Id) == new Uri(id));
            if (contact == null)
                throw new GDataRequestException("Not found: " + id);
            return contact;
        }
    }
}
