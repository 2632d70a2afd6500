// Stand-in for the GData client libraries' types (Google.GData.Client, Google.GData.Extensions,
// Google.GData.Contacts): only the members GoogleContactHandler, GoogleDataConnector,
// GoogleCalendarHandler and ObveVia's main window use.
using System;
using System.Collections.Generic;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        internal string Username;

        /// <summary>
        /// applicationName and password are ignored in this stub, so no credentials are checked,
        /// unlike the real RequestSettings, which uses them to authenticate.
        /// </summary>
        public RequestSettings(string applicationName, string username, string password)
        {
            Username = username;
        }
    }

    public class GDataRequestException : Exception
    {
        public GDataRequestException(string message) : base(message)
        {
            ResponseString = message;
        }

        public string ResponseString { get; private set; }
    }

    public class Feed<T>
    {
        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; private set; }
    }

    public class ExtensionCollection<T> : List<T>
    {
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }

    public class Organization
    {
        public string Name { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
        public string Rel { get; set; }
        public bool Primary { get; set; }
    }

    public class EMail
    {
        public EMail(string address)
        {
            Address = address;
        }

        public string Address { get; set; }
        public string Rel { get; set; }
        public bool Primary { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumber(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
        public string Rel { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string Street { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Rel { get; set; }
    }

    public class GroupMembership
    {
        public string HRef { get; set; }
    }
}

namespace Google.GData.Contacts
{
    public class ContactsRelationships
    {
        public const string IsHome = "http://schemas.google.com/g/2005#home";
        public const string IsWork = "http://schemas.google.com/g/2005#work";
        public const string IsMobile = "http://schemas.google.com/g/2005#mobile";
        public const string IsHomeFax = "http://schemas.google.com/g/2005#home_fax";
        public const string IsWorkFax = "http://schemas.google.com/g/2005#work_fax";
    }

    public class ContactEntry
    {
        public string Birthday { get; set; }
    }

    public class ContactsQuery
    {
        /// <summary>
        /// The uri is ignored in this stub; the real ContactsQuery uses it as the feed address.
        /// </summary>
        public ContactsQuery(string uri)
        {
        }

        public static string CreateContactsUri(string user)
        {
            return "https://www.google.com/m8/feeds/contacts/" + user + "/full";
        }

        public int NumberToRetrieve { get; set; }
        /// <summary>Id of the group whose members are returned; null for all contacts.</summary>
        public string Group { get; set; }
    }
}
