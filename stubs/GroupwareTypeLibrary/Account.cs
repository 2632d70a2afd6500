// Stand-in for the GroupWise client's object API (GroupwareTypeLibrary): a user's mailbox. Each
// mailbox is the JSON file <user>.json (user lower-cased) in the folder named by the environment
// variable GROUPWISE_STUB_DIR. It is read at login (and by Proxy) and written back whenever an
// address book entry or an appointment is added, changed or deleted, so a later run sees the work
// of an earlier one. An unknown user throws COMException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GroupwareTypeLibrary
{
    public class Account
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        private string _path;

        public string User { get; set; }
        public string Password { get; set; }
        public string EMailAddress { get; set; }
        public List<Folder> Folders { get; set; } = new List<Folder>();
        public List<AddressBook4> AddressBooks { get; set; } = new List<AddressBook4>();

        /// <summary>
        /// The mailbox of another user, opened without a password (proxy access).
        /// </summary>
        public Account Proxy(string username)
        {
            return Open(username);
        }

        internal static Account Open(string user)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("GROUPWISE_STUB_DIR"), user.ToLower() + ".json");
            if (!File.Exists(path))
            {
                throw new COMException("GroupWise: unknown user " + user);
            }
            Account account = JsonConvert.DeserializeObject<Account>(File.ReadAllText(path), settings);
            account._path = path;
            foreach (AddressBook4 book in account.AddressBooks)
            {
                book.AddressBookEntries.Bind(account);
            }
            account.Bind(account.Folders);
            return account;
        }

        private void Bind(List<Folder> folders)
        {
            foreach (Folder folder in folders)
            {
                folder.Appointments.Bind(this);
                Bind(folder.Folders);
            }
        }

        internal void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, settings));
        }
    }
}
