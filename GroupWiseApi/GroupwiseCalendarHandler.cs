using System;
using System.Collections.Generic;
using ConsoleWriter;
using UnifiedClasses;


namespace GroupWiseApi
{
    /// <summary>
    /// Reads the appointments of a GroupWise calendar folder into UnifiedCalendarItem and writes
    /// creates, updates and deletes back by appointment key.
    /// </summary>
    public class GroupwiseCalendarHandler : UnifiedDataHandlerBase, IUnifiedDataHandler
    {
        const string originprefix = "GroupWise";
        private GroupwareTypeLibrary.Account _account;

        public GroupwiseCalendarHandler(GroupwareTypeLibrary.Account account)
        {
            this._account = account;
        }

        public GroupwareTypeLibrary.Account Account
        {
            get { return _account; }
        }

        /// <summary>
        /// The calendar folders of the account, sub-calendars included, in folder order.
        /// </summary>
        private List<GroupwareTypeLibrary.Folder> GetCalendars(List<GroupwareTypeLibrary.Folder> folders)
        {
            List<GroupwareTypeLibrary.Folder> calendars = new List<GroupwareTypeLibrary.Folder>();
            foreach (GroupwareTypeLibrary.Folder folder in folders)
            {
                if (folder.FolderType == GroupwareTypeLibrary.FolderTypeConstants.egwCalendar ||
                    folder.FolderType == GroupwareTypeLibrary.FolderTypeConstants.egwSubCalendar)
                {
                    calendars.Add(folder);
                }
                calendars.AddRange(GetCalendars(folder.Folders));
            }
            return calendars;
        }

        /// <summary>
        /// As with address books, the last calendar with the name wins. Throws when none has it.
        /// </summary>
        public GroupwareTypeLibrary.Folder GetCalendar(string name)
        {
            GroupwareTypeLibrary.Folder calendar = null;
            foreach (GroupwareTypeLibrary.Folder folder in GetCalendars(_account.Folders))
            {
                if (folder.Name == name)
                {
                    calendar = folder;
                }
            }
            if (calendar == null) throw new Exception("Calendar " + name + " not found.");

            return calendar;
        }

        /// <summary>
        /// The named calendar, followed, when merge is set, by its sub-calendars.
        /// </summary>
        private List<GroupwareTypeLibrary.Folder> GetCalendarFolders(string name, bool merge)
        {
            GroupwareTypeLibrary.Folder calendar = GetCalendar(name);
            List<GroupwareTypeLibrary.Folder> folders = new List<GroupwareTypeLibrary.Folder>();
            folders.Add(calendar);
            if (merge)
            {
                foreach (GroupwareTypeLibrary.Folder sub in calendar.Folders)
                {
                    if (sub.FolderType == GroupwareTypeLibrary.FolderTypeConstants.egwSubCalendar)
                    {
                        folders.Add(sub);
                    }
                }
            }
            return folders;
        }

        /// <summary>
        /// Appointments that overlap [from, to]. Invitations the user has not answered yet are
        /// left out unless includepending is set.
        /// </summary>
        public List<UnifiedItemBase> GetItems(String calendarname, DateTime from, DateTime to, bool merge, bool includepending)
        {
            CWriter.Write(originprefix, "Retrieving Calendar Data ({0})", calendarname);
            List<UnifiedItemBase> items = new List<UnifiedItemBase>();

            foreach (GroupwareTypeLibrary.Folder folder in GetCalendarFolders(calendarname, merge))
            {
                foreach (GroupwareTypeLibrary.Appointment appt in folder.Appointments)
                {
                    if (appt.StartDate > to || appt.EndDate < from)
                    {
                        continue;
                    }
                    int status = GetStatusForUser(appt);
                    if (!includepending && appt.BoxType == GroupwareTypeLibrary.MessageBoxTypeConstants.egwIncoming &&
                        status == UnifiedCalendarItem.STATUS_PENDING)
                    {
                        continue;
                    }
                    items.Add(CreateUCI(appt, status));
                }
            }
            CWriter.Write(originprefix, "Number of appointments: {0}", items.Count);

            return items;
        }

        private UnifiedCalendarItem CreateUCI(GroupwareTypeLibrary.Appointment appt, int status)
        {
            // The organizer is the sender, so no attendee is marked organizer.
            List<UnifiedAttendee> attendees = new List<UnifiedAttendee>();
            foreach (GroupwareTypeLibrary.Recipient r in appt.Recipients)
            {
                attendees.Add(new UnifiedAttendee(r.DisplayName, r.EMailAddress, false, ConvertStatus(r.Status), IsMe(r)));
            }

            return new UnifiedCalendarItem(appt.StartDate, appt.EndDate, appt.AllDayEvent, appt.Place, appt.Subject,
                ifnull(appt.Body), appt.From, appt.AlarmMinutes,
                appt.TimeBlock == GroupwareTypeLibrary.TimeBlockConstants.egwFree, appt.Private,
                status, appt.Recipients.Count > 0, attendees, "",
                appt.Id, appt.CreateDate, appt.ModifiedDate);
        }

        private bool IsMe(GroupwareTypeLibrary.Recipient r)
        {
            return String.Equals(r.EMailAddress, _account.EMailAddress, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The user's own reply: that of the recipient who is the user, or accepted when the user
        /// is not among the recipients (own appointments).
        /// </summary>
        private int GetStatusForUser(GroupwareTypeLibrary.Appointment appt)
        {
            int result = UnifiedCalendarItem.STATUS_ACCEPTED;
            foreach (GroupwareTypeLibrary.Recipient r in appt.Recipients)
            {
                if (IsMe(r))
                {
                    result = ConvertStatus(r.Status);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Accepted and completed count as accepted, declined as declined, anything else (not
        /// answered yet) as pending.
        /// </summary>
        private int ConvertStatus(GroupwareTypeLibrary.RecipientStatusConstants status)
        {
            int result = UnifiedCalendarItem.STATUS_PENDING;
            if (status == GroupwareTypeLibrary.RecipientStatusConstants.egwRecipientAccepted ||
                status == GroupwareTypeLibrary.RecipientStatusConstants.egwRecipientCompleted)
                result = UnifiedCalendarItem.STATUS_ACCEPTED;
            else if (status == GroupwareTypeLibrary.RecipientStatusConstants.egwRecipientDeclined)
                result = UnifiedCalendarItem.STATUS_DECLINED;
            return result;
        }

        /// <summary>
        /// Looks in the named calendar and its sub-calendars, as merged items come from those.
        /// Stays null when no appointment carries the key.
        /// </summary>
        private GroupwareTypeLibrary.Appointment FindCalendarItem(string calendarName, string key)
        {
            GroupwareTypeLibrary.Appointment appointment = null;
            foreach (GroupwareTypeLibrary.Folder folder in GetCalendarFolders(calendarName, true))
            {
                foreach (GroupwareTypeLibrary.Appointment appt in folder.Appointments)
                {
                    if (appt.Id == key)
                    {
                        appointment = appt;
                    }
                }
            }
            return appointment;
        }

        public void ProcessDeletes(string calendarName, List<UnifiedItemBase> thedeletes)
        {
            foreach (UnifiedCalendarItem uci in thedeletes)
            {
                GroupwareTypeLibrary.Appointment appt = FindCalendarItem(calendarName, uci.Key);

                CWriter.Write(originprefix, "Deleting instance {0}", uci.ToString());
                appt.Delete();
            }
        }

        private void SetFields(GroupwareTypeLibrary.Appointment appt, UnifiedCalendarItem uci)
        {
            appt.StartDate = uci.StartDate;
            appt.EndDate = uci.EndDate;
            appt.AllDayEvent = uci.AllDay;
            appt.Place = uci.Location;
            appt.Subject = uci.Title;
            appt.AlarmMinutes = uci.Reminder;
            appt.TimeBlock = uci.Available ? GroupwareTypeLibrary.TimeBlockConstants.egwFree : GroupwareTypeLibrary.TimeBlockConstants.egwBlocked;
            appt.Private = uci.IsPrivate;
        }

        /// <summary>
        /// Participants are not written: a personal appointment has no recipients.
        /// </summary>
        protected override void CreateInstance(string calendarName, UnifiedItemBase ucib, bool includeparticipants, bool islicensed)
        {
            UnifiedCalendarItem uci = (UnifiedCalendarItem)ucib;
            CWriter.Write(originprefix, "Creating instance " + uci.ToString());

            GroupwareTypeLibrary.Appointment appt = GetCalendar(calendarName).Appointments.Add(GroupwareTypeLibrary.MessageBoxTypeConstants.egwPersonal);
            SetFields(appt, uci);
            appt.Body = getNag(islicensed) + ifnull(uci.Description);
            appt.Save();
        }

        /// <summary>
        /// Besides the appointment's fields, an accept or decline from the other side becomes the
        /// user's own reply when the user is among the recipients.
        /// </summary>
        protected override void UpdateInstance(string calendarName, UnifiedItemBase ucib)
        {
            UnifiedCalendarItem uci = (UnifiedCalendarItem)ucib;
            CWriter.Write(originprefix, "Updating instance " + uci.ToString());

            GroupwareTypeLibrary.Appointment appt = FindCalendarItem(calendarName, uci.Key);
            SetFields(appt, uci);
            appt.Body = ifnull(uci.Description);
            foreach (GroupwareTypeLibrary.Recipient r in appt.Recipients)
            {
                if (IsMe(r) && ConvertStatus(r.Status) != uci.Status)
                {
                    if (uci.Status == UnifiedCalendarItem.STATUS_ACCEPTED)
                        r.Status = GroupwareTypeLibrary.RecipientStatusConstants.egwRecipientAccepted;
                    else if (uci.Status == UnifiedCalendarItem.STATUS_DECLINED)
                        r.Status = GroupwareTypeLibrary.RecipientStatusConstants.egwRecipientDeclined;
                }
            }
            appt.Save();
        }

        /// <summary>
        /// Names of the account's calendar folders, sub-calendars included.
        /// </summary>
        public List<string> GetItemCatalog()
        {
            List<string> result = new List<string>();
            foreach (GroupwareTypeLibrary.Folder folder in GetCalendars(_account.Folders))
            {
                result.Add(folder.Name);
            }
            return result;
        }
    }
}
