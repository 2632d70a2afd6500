/*
 * Lists folder kinds numbered from 0 for an unknown folder through 19, with no gaps. The explicit
 * values must stay as they are, because they cross the COM boundary as plain integers and are
 * matched by number, not by name.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.FolderTypeConstants")]
    public enum FolderTypeConstants
    {
        egwUnknownFolder = 0,
        egwMailbox = 1,
        egwRoot = 2,
        egwQuery = 3,
        egwPersonalFolder = 4,
        egwCabinet = 5,
        egwCalendar = 6,
        egwWork = 7,
        egwDocuments = 8,
        egwIMap = 9,
        egwNNTPNewsGroup = 10,
        egwNNTPServer = 11,
        egwSentItems = 12,
        egwChecklist = 13,
        egwContacts = 14,
        egwSubCalendar = 15,
        egwUserContacts = 16,
        egwCalendarSubscribe = 17,
        egwRSS = 18,
        egwClientFind = 19
    }
}
