// Stand-in for the GroupWise client's object API (GroupwareTypeLibrary): the mailbox's calendar
// folders and their appointments, as GroupwiseCalendarHandler uses them. A folder has a type
// (egwCalendar, or egwSubCalendar for a calendar inside another) and may hold sub-folders.
// Appointments.Add creates an appointment sent by the mailbox owner; Save bumps its
// ModifiedDate and Delete removes it, and both write the mailbox file (see Account). Recipients
// are the people invited, each with their reply status.
using System;
using System.Collections.Generic;

namespace GroupwareTypeLibrary
{
    public class Folder
    {
        public string Name { get; set; }
        public FolderTypeConstants FolderType { get; set; }
        public List<Folder> Folders { get; set; } = new List<Folder>();
        public Appointments Appointments { get; set; } = new Appointments();
    }

    public class Appointments : List<Appointment>
    {
        internal Account _account;

        /// <summary>
        /// The stand-in's clock keeps whole seconds, as the programs' last sync dates do.
        /// </summary>
        internal static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        internal void Bind(Account account)
        {
            _account = account;
            foreach (Appointment appointment in this)
            {
                appointment._owner = this;
            }
        }

        public Appointment Add(MessageBoxTypeConstants boxType)
        {
            Appointment appointment = new Appointment();
            appointment.Id = Guid.NewGuid().ToString();
            appointment.BoxType = boxType;
            appointment.From = _account.EMailAddress;
            appointment.CreateDate = Now();
            appointment.ModifiedDate = appointment.CreateDate;
            appointment._owner = this;
            Add(appointment);
            _account.Save();
            return appointment;
        }
    }

    public class Appointment
    {
        internal Appointments _owner;

        public string Id { get; set; }
        public MessageBoxTypeConstants BoxType { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Place { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool AllDayEvent { get; set; }
        public int AlarmMinutes { get; set; }
        public TimeBlockConstants TimeBlock { get; set; }
        public bool Private { get; set; }
        public string From { get; set; }
        public List<Recipient> Recipients { get; set; } = new List<Recipient>();
        public DateTime CreateDate { get; set; }
        public DateTime ModifiedDate { get; set; }

        public void Save()
        {
            ModifiedDate = Appointments.Now();
            _owner._account.Save();
        }

        public void Delete()
        {
            _owner.Remove(this);
            _owner._account.Save();
        }
    }

    public class Recipient
    {
        public string DisplayName { get; set; }
        public string EMailAddress { get; set; }
        public RecipientStatusConstants Status { get; set; }
    }
}
