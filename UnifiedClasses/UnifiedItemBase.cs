/*
 * Holds the store-neutral records that are synchronized: contacts, calendar entries and their
 * attendees, all sharing a base with a key, timestamps and a paired Match item. Copy and Equals
 * are abstract on the base, so each kind decides what is duplicated and which fields count as a
 * difference. Normalized strips the notice text that the data handler adds to unlicensed entries,
 * and removes line breaks. As a result, text that differs only in those ways still compares equal.
 */
using System;
using System.Collections.Generic;

namespace UnifiedClasses
{
    /// <summary>
    /// Key stays read-only through the property and changes only through SetKey. An empty key marks
    /// an item that does not yet exist in its store, which is how ProcessChanges decides to create
    /// it.
    /// </summary>
    public abstract class UnifiedItemBase
    {
        #region Calendar
        protected string _key;
        protected DateTime _lastmodified;
	protected DateTime _created;
        /// <summary>
        /// The counterpart of this item in the other store. ProcessChanges reads its Key and
        /// LastModified.
        /// </summary>
        protected UnifiedItemBase _matchitem;
        #endregion

        /// <summary>
        /// Neither override passes _matchitem to the new object, so a copy starts with Match null.
        /// </summary>
        public abstract UnifiedItemBase Copy();
        public string Key
        {
            get { return _key; }
        }
        public DateTime LastModified
        {
            get { return _lastmodified; }
	    set { _lastmodified = value; }
        }
        public DateTime Created
        {
            get { return _created; }
        }
        public UnifiedItemBase Match 
        {
            get { return _matchitem; }
            set { _matchitem = value; }
        }
        public void SetKey(string theKey)
        {
            _key = theKey;
        }
        public void SetCreated(DateTime cdate)
        {
            _created = cdate;
        }
        /// <summary>
        /// The notice is removed in both LF and CRLF form before line breaks are stripped, because
        /// it contains line breaks itself and would no longer match afterwards. Example:
        /// "Lunch\r\n" and "Lunch" both become "Lunch". A null input gives "".
        /// </summary>
        public static string Normalized(string thestring)
        {
            if (thestring == null)
                thestring = "";
            thestring = thestring.Replace(UnifiedDataHandlerBase.getNag(false), "");
            thestring = thestring.Replace(UnifiedDataHandlerBase.getNag(false).Replace("\n","\r\n"), "");

            return thestring.Replace("\n", "").Replace("\r", "").Trim();
        }
        /// <summary>
        /// Each override casts its argument to its own type, so passing the other kind of item
        /// throws InvalidCastException.
        /// </summary>
        public abstract bool Equals(UnifiedItemBase uib);
    }

    /// <summary>
    /// The birthday is a plain DateTime, so an unset one is DateTime.MinValue.
    /// </summary>
    public class UnifiedContactItem : UnifiedItemBase
    {
        private string _firstname;
        private string _lastname;
        private string _email;
        private string _company;
        private string _department;
        private string _jobtitle;
        private string _companyphone;
        private string _homephone;
        private string _mobile;
        private string _homefax;
        private string _companyfax;
        private string _homestreet;
        private string _homecity;
        private string _homezip;
        private string _homecountry;
        private string _companystreet;
        private string _companycity;
        private string _companyzip;
        private string _companycountry;
        private DateTime _birthday;
        /// <summary>
        /// Leaves every string field null and every date at DateTime.MinValue.
        /// </summary>
        public UnifiedContactItem()
        {

        }
       
        /// <summary>
        /// Unlike the calendar constructor, this one stores a null key or null fields exactly as
        /// given.
        /// </summary>
        public UnifiedContactItem(string firstname, string lastname, string company, string department,
            string jobtitle, string email, string mobile, string homephone, string homefax, string homestreet,
            string homezip, string homecity, string homecountry, string companyphone, string companyfax,
            string companystreet, string companyzip, string companycity, string companycountry, DateTime birthday,
            string key, DateTime created, DateTime lastmodified)
        {
            _firstname = firstname;
            _lastname = lastname;
            _company = company;
            _department = department;
            _jobtitle = jobtitle;
            _email = email;
            _mobile = mobile;
            _homephone = homephone;
            _homefax = homefax;
            _homestreet = homestreet;
            _homezip = homezip;
            _homecity = homecity;
            _homecountry = homecountry;
            _companyphone = companyphone;
            _companyfax = companyfax;
            _companystreet = companystreet;
            _companyzip = companyzip;
            _companycity = companycity;
            _companycountry = companycountry;
            _key = key;
            _created = created;
            _birthday = birthday;
            _lastmodified = lastmodified;
        }
        /// <summary>
        /// Passes the same string references, which is enough because strings are immutable.
        /// </summary>
        public override UnifiedItemBase Copy()
        {
            return new UnifiedContactItem(_firstname, _lastname, _company, _department,
            _jobtitle, _email, _mobile, _homephone, _homefax, _homestreet,
            _homezip, _homecity, _homecountry, _companyphone, _companyfax,
            _companystreet, _companyzip, _companycity, _companycountry, _birthday,
            _key, _created, _lastmodified);
        }
        public string FirstName
        {
            get { return _firstname; }
            set { _firstname = value; }
        }
        public string LastName
        {
            get { return _lastname; }
            set { _lastname = value; }
        }
        public string Company
        {
            get { return _company; }
            set { _company = value; }
        }
        public string Department
        {
            get { return _department; }
            set { _department = value; }
        }
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        public string Mobile
        {
            get { return _mobile; }
            set { _mobile = value; }
        }
        public string HomePhone
        {
            get { return _homephone; }
            set { _homephone = value; }
        }
        public string HomeFax
        {
            get { return _homefax; }
            set { _homefax = value; }
        }
        public string HomeStreet
        {
            get { return _homestreet; }
            set { _homestreet = value; }
        }
        public string HomeZip
        {
            get { return _homezip; }
            set { _homezip = value; }
        }
        public string HomeCity
        {
            get { return _homecity; }
            set { _homecity = value; }
        }
        public string HomeCountry
        {
            get { return _homecountry; }
            set { _homecountry = value; }
        }
        public string CompanyPhone
        {
            get { return _companyphone; }
            set { _companyphone = value; }
        }
        public string CompanyFax
        {
            get { return _companyfax; }
            set { _companyfax = value; }
        }
        public string CompanyStreet
        {
            get { return _companystreet; }
            set { _companystreet = value; }
        }
        public string CompanyZip
        {
            get { return _companyzip; }
            set { _companyzip = value; }
        }
        public string CompanyCity
        {
            get { return _companycity; }
            set { _companycity = value; }
        }
        public string CompanyCountry
        {
            get { return _companycountry; }
            set { _companycountry = value; }
        }
        public string JobTitle
        {
            get { return _jobtitle; }
            set { _jobtitle = value; }
        }
        public DateTime Birthday
        {
            get { return _birthday; }
            set { _birthday = value; }
        }
        /// <summary>
        /// Department is not compared, so a change to it alone is never seen as a difference. Email
        /// is compared without regard to case, and a null email counts as empty.
        /// </summary>
        public override bool Equals(UnifiedItemBase uib)
        {
            // Strings use ordinal ==, so apart from email a null and an empty value count as
            // different. Birthday must match to the tick.
            UnifiedContactItem uci = (UnifiedContactItem)uib;
            return _firstname == uci.FirstName &&
                _lastname == uci.LastName &&
                _homestreet == uci.HomeStreet &&
                _homezip == uci.HomeZip &&
                _homecity == uci.HomeCity &&
                _homecountry == uci.HomeCountry &&
                _companystreet == uci.CompanyStreet &&
                _companyzip == uci.CompanyZip &&
                _companycity == uci.CompanyCity &&
                _companycountry == uci.CompanyCountry &&
                _company == uci.Company &&
                _jobtitle == uci.JobTitle &&
                _homephone == uci.HomePhone &&
                _homefax == uci.HomeFax &&
                _companyphone == uci.CompanyPhone &&
                _companyfax == uci.CompanyFax &&
                _mobile == uci.Mobile &&
                _birthday == uci.Birthday &&
                (_email ?? "").ToLower() == (uci.Email ?? "").ToLower();

        }
        /// <summary>
        /// Because this hides object.ToString with new rather than overriding it, the method runs
        /// only when the static type is UnifiedContactItem. Calls through object or a base
        /// reference give the default type name.
        /// </summary>
        public new string ToString()
        {
            return _firstname + " " + _lastname + " (" + _email + ")";
        }

    }
    /// <summary>
    /// Start, end and all-day describe the time span. Status takes one of the STATUS constants
    /// defined at the end of the class.
    /// </summary>
    public class UnifiedCalendarItem : UnifiedItemBase
    {
        private DateTime _start;
        private DateTime _end;
        private string _title;
        private string _description;
        private string _location;
        private bool _allday;
        private int _reminder;
        private bool _available;
        private bool _isprivate;
        private string _sender;
        private string _recurrenceref;
        private int _status;
        private bool _hasattendees;
        private List<UnifiedAttendee> _attendees;
        private UnifiedCalendarItem _match;

        /// <summary>
        /// Leaves all strings null and Attendees null.
        /// </summary>
        public UnifiedCalendarItem() { }
       
        public UnifiedCalendarItem(DateTime start, DateTime end, bool allday, string location, string title,
            string description, string sender, int reminder, bool available, bool isprivate, int status, bool hasattendees,
            List<UnifiedAttendee> attendees, string recurrenceref,
            string key, DateTime created, DateTime lastmodified)
        {
            _start = start;
            _end = end;
            _allday = allday;
            // Location, title, sender and key become "" when null. Description and recurrence
            // reference keep a null.
            _location = location == null ? "" : location;
            _title = title == null ? "" : title;
            _description = description;
            _sender = sender == null ? "" : sender;
            _reminder = reminder;
            _available = available;
            _isprivate = isprivate;
            _status = status;
            _hasattendees = hasattendees;
            // The list is stored by reference, so changes the caller makes to it later show
            // through Attendees.
            _attendees = attendees;
            _recurrenceref = recurrenceref;
            _key = key == null ? "" : key;
            _created = created;
            _lastmodified = lastmodified;
        }
      
        public DateTime StartDate
        {
            get { return _start; }
            set {_start = value; }
        }
        public DateTime EndDate
        {
            get { return _end; }
            set { _end = value; }
        }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }
        public string Sender
        {
            get { return _sender; }
            set { _sender = value; }
        }
        public bool AllDay
        {
            get { return _allday; }
            set { _allday = value; }
        }
        public bool IsPrivate
        {
            get { return _isprivate; }
            set { _isprivate = value; }
        }
        public bool Available
        {
            get { return _available; }
            set { _available = value; }
        }
        public int Reminder
        {
            get { return _reminder; }
            set { _reminder = value; }
        }
        public string RecurrenceReference
        {
            get { return _recurrenceref; }
            set { _recurrenceref = value; }
        }
        
        public int Status
        {
            get { return _status; }
        } 
        public bool HasAttendees
        {
            get { return _hasattendees; }
        }
        public List<UnifiedAttendee> Attendees
        {
            get { return _attendees; }
        }
        /// <summary>
        /// The attendee list is shared with the source, not duplicated, so adding to one item's
        /// Attendees changes the copy as well.
        /// </summary>
        public override UnifiedItemBase Copy()
        {
            return new UnifiedCalendarItem(_start, _end, _allday, _location, _title, _description,
                _sender, _reminder, _available, _isprivate, _status, _hasattendees, _attendees, _recurrenceref, _key, _created, _lastmodified);
        }

        public override bool Equals(UnifiedItemBase uib)
        {
            UnifiedCalendarItem uci = (UnifiedCalendarItem)uib;
            // The start must match exactly, and the end must match unless both items are all-day.
            // Example: two all-day items on the same start day with different end times count as
            // equal.
            if (_start == uci.StartDate)
            {
                if (_end == uci.EndDate || (_allday && uci.AllDay))
                {
                        // Title and description go through Normalized, so the notice and line
                        // breaks are ignored. Location is compared raw. Sender, attendees,
                        // attendee flag and recurrence reference are not compared at all.
                        if (Normalized(_title) == Normalized(uci.Title) &&
                             Normalized(_description) == Normalized(uci.Description) &&
                _location == uci.Location &&
                _allday == uci.AllDay &&
                _isprivate == uci.IsPrivate &&
                _available == uci.Available &&
                _reminder == uci.Reminder &&
                _status == uci.Status)
                            return true;
                }
            }
            return false;

        }
        /// <summary>
        /// Hides object.ToString in the same way as the contact item. It prints the start in the
        /// current culture's date format.
        /// </summary>
        public new string ToString()
        {
            return _title + " (" + _start + ")";
        }
        /// <summary>
        /// These are the values Status takes: pending 0, accepted 1, tentative 2, declined -1, and
        /// -2 for no status.
        /// </summary>
        public const int STATUS_PENDING = 0;
        public const int STATUS_ACCEPTED = 1;
        public const int STATUS_DECLINED = -1;
        public const int STATUS_TENTATIVE = 2;
        public const int STATUS_NULL = -2;
    }
    
    /// <summary>
    /// One participant of a calendar item. All values are fixed at construction except the email,
    /// which ChangeEmail can replace.
    /// </summary>
    public class UnifiedAttendee
    {
        private string _name;
        private string _email;
        private bool _isorganizer;
        /// <summary>
        /// Compared against the STATUS constants of UnifiedCalendarItem.
        /// </summary>
        private int _status;
        private bool _isme;
        public UnifiedAttendee(string name, string email, bool isorganizer, int status, bool isme)
        {
            _name = name;
            _email = email;
            _isorganizer = isorganizer;
            _status = status;
            _isme = isme;
        }
        public void ChangeEmail(string email)
        {
            _email = email;
        }
        public string Name
        {
            get { return _name; }
        }
        public string Email
        {
            get { return _email; }
        }
        public bool IsOrganizer
        {
            get { return _isorganizer; }
        }
        public int Status
        {
            get { return _status; }
        }
        public bool IsMe
        {
            get { return _isme; }
        }
    }
}
