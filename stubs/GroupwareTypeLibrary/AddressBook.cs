// Stand-in for the GroupWise client's object API (GroupwareTypeLibrary): address books, their
// entries and the entries' named fields, as GroupwiseContactHandler uses them. Fields are kept as
// name/value strings; Add sets the PABGuid, CreateDate and LastModificationDate fields
// ("MM/dd/yyyy hh:mm:ss tt", invariant culture) and every change bumps LastModificationDate and
// writes the mailbox file (see Account). DIGWFields.Item throws when the field is missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace GroupwareTypeLibrary
{
    public enum AddressTypeConstants
    {
        egwUser = 1
    }

    public class AddressBook4
    {
        public string Name { get; set; }
        public AddressBookEntries AddressBookEntries { get; set; } = new AddressBookEntries();

        /// <summary>
        /// Nothing to do: the stand-in keeps the book in memory and writes every change at once.
        /// </summary>
        public void Refresh()
        {
        }
    }

    public class AddressBookEntries : List<AddressBookEntry>
    {
        internal Account _account;

        internal void Bind(Account account)
        {
            _account = account;
            foreach (AddressBookEntry entry in this)
            {
                entry._owner = this;
            }
        }

        public AddressBookEntry Add(string displayName, string emailAddress, object reserved1, object reserved2)
        {
            string now = AddressBookEntry.Now();
            AddressBookEntry entry = new AddressBookEntry();
            entry.DisplayName = displayName;
            entry.EMailAddress = emailAddress;
            entry.Values["PABGuid"] = Guid.NewGuid().ToString();
            entry.Values["CreateDate"] = now;
            entry.Values["LastModificationDate"] = now;
            entry._owner = this;
            Add(entry);
            _account.Save();
            return entry;
        }
    }

    public class AddressBookEntry
    {
        internal AddressBookEntries _owner;
        private string _email;

        public string DisplayName { get; set; }

        public string EMailAddress
        {
            get { return _email; }
            set { _email = value; Changed(); }
        }

        [JsonProperty("Fields")]
        internal Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        [JsonIgnore]
        public AddressTypeConstants ObjType
        {
            get { return AddressTypeConstants.egwUser; }
        }

        [JsonIgnore]
        public Fields Fields
        {
            get { return new Fields(this); }
        }

        public void Delete()
        {
            _owner.Remove(this);
            _owner._account.Save();
        }

        internal void Changed()
        {
            // Not yet in a book (being read from the file or being added): nothing to write.
            if (_owner == null) return;
            Values["LastModificationDate"] = Now();
            _owner._account.Save();
        }

        internal static string Now()
        {
            return DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
        }
    }

    public interface DIGWFields
    {
        Field2 Item(string name, FieldTypeConstants type);
    }

    public class Fields : DIGWFields, IEnumerable
    {
        private readonly AddressBookEntry _entry;

        internal Fields(AddressBookEntry entry)
        {
            _entry = entry;
        }

        public void Add(string name, FieldTypeConstants type, object value)
        {
            _entry.Values[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            _entry.Changed();
        }

        public Field2 Item(string name, FieldTypeConstants type)
        {
            if (!_entry.Values.ContainsKey(name))
            {
                throw new COMException("GroupWise: no field " + name);
            }
            return new Field2(_entry, name);
        }

        public IEnumerator GetEnumerator()
        {
            List<Field2> fields = new List<Field2>();
            foreach (string name in _entry.Values.Keys)
            {
                fields.Add(new Field2(_entry, name));
            }
            return fields.GetEnumerator();
        }
    }

    public class Field2
    {
        private readonly AddressBookEntry _entry;

        internal Field2(AddressBookEntry entry, string name)
        {
            _entry = entry;
            Name = name;
        }

        public string Name { get; }

        public dynamic Value
        {
            get { return _entry.Values[Name]; }
            set { _entry.Values[Name] = Convert.ToString((object)value, CultureInfo.InvariantCulture); _entry.Changed(); }
        }
    }
}
