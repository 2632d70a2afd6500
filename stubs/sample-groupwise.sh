#!/bin/sh
# Writes DIR/jdoe.json, a sample mailbox for the GroupWise stand-in (stubs/GroupwareTypeLibrary,
# read from the folder named by GROUPWISE_STUB_DIR): user jdoe, password secret, a "Calendar"
# with a sub-calendar "Team" holding appointments between tomorrow and three days ahead (one an
# invitation not answered yet), and a "Personal" address book with two contacts.
# Usage: sample-groupwise.sh DIR
set -e
export LC_ALL=C
dir="$1"
[ -n "$dir" ] || { echo "usage: $0 DIR" >&2; exit 1; }
mkdir -p "$dir"

d() { date -d "$1" +%Y-%m-%dT%H:%M:%S; }
past() { date -d "$1" "+%m/%d/%Y %I:%M:%S %p"; }

cat > "$dir/jdoe.json" <<JSON
{
  "User": "jdoe",
  "Password": "secret",
  "EMailAddress": "jdoe@example.com",
  "Folders": [
    {
      "Name": "Calendar",
      "FolderType": "egwCalendar",
      "Appointments": [
        {
          "Id": "gw-appt-0001",
          "BoxType": "egwPersonal",
          "Subject": "Project review",
          "Body": "Quarterly project review.",
          "Place": "Room 1",
          "StartDate": "$(d 'tomorrow 09:00')",
          "EndDate": "$(d 'tomorrow 10:00')",
          "AllDayEvent": false,
          "AlarmMinutes": 15,
          "TimeBlock": "egwBlocked",
          "Private": false,
          "From": "jdoe@example.com",
          "Recipients": [],
          "CreateDate": "$(d '10 days ago 08:00')",
          "ModifiedDate": "$(d '10 days ago 08:00')"
        },
        {
          "Id": "gw-appt-0002",
          "BoxType": "egwPersonal",
          "Subject": "Dentist",
          "Body": "",
          "Place": "Main Street 5",
          "StartDate": "$(d '2 days 14:00')",
          "EndDate": "$(d '2 days 15:00')",
          "AllDayEvent": false,
          "AlarmMinutes": 0,
          "TimeBlock": "egwOutOfOffice",
          "Private": true,
          "From": "jdoe@example.com",
          "Recipients": [],
          "CreateDate": "$(d '9 days ago 08:00')",
          "ModifiedDate": "$(d '9 days ago 08:00')"
        },
        {
          "Id": "gw-appt-0003",
          "BoxType": "egwIncoming",
          "Subject": "Budget meeting",
          "Body": "Budget for next year.",
          "Place": "Room 2",
          "StartDate": "$(d '2 days 11:00')",
          "EndDate": "$(d '2 days 12:00')",
          "AllDayEvent": false,
          "AlarmMinutes": 10,
          "TimeBlock": "egwTentative",
          "Private": false,
          "From": "mary.boss@example.com",
          "Recipients": [
            { "DisplayName": "John Doe", "EMailAddress": "jdoe@example.com", "Status": "egwRecipientPending" },
            { "DisplayName": "Ann Smith", "EMailAddress": "ann.smith@example.com", "Status": "egwRecipientAccepted" },
            { "DisplayName": "Bob Jones", "EMailAddress": "bob.jones@example.com", "Status": "egwRecipientDeclined" }
          ],
          "CreateDate": "$(d '3 days ago 16:00')",
          "ModifiedDate": "$(d '3 days ago 16:00')"
        }
      ],
      "Folders": [
        {
          "Name": "Team",
          "FolderType": "egwSubCalendar",
          "Appointments": [
            {
              "Id": "gw-appt-0004",
              "BoxType": "egwPersonal",
              "Subject": "Team lunch",
              "Body": "",
              "Place": "Canteen",
              "StartDate": "$(d '3 days 12:00')",
              "EndDate": "$(d '3 days 13:00')",
              "AllDayEvent": false,
              "AlarmMinutes": 0,
              "TimeBlock": "egwBlocked",
              "Private": false,
              "From": "jdoe@example.com",
              "Recipients": [],
              "CreateDate": "$(d '8 days ago 08:00')",
              "ModifiedDate": "$(d '8 days ago 08:00')"
            }
          ],
          "Folders": []
        }
      ]
    }
  ],
  "AddressBooks": [
    {
      "Name": "Personal",
      "AddressBookEntries": [
        {
          "DisplayName": "Ann Smith",
          "EMailAddress": "ann.smith@example.com",
          "Fields": {
            "First Name": "Ann",
            "Last Name": "Smith",
            "Cellular Phone Number": "+1 555 0101",
            "PABGuid": "4f1c2a9e-0001-4d6b-9a7e-5b0c1d2e3f01",
            "CreateDate": "$(past '30 days ago 10:00')",
            "LastModificationDate": "$(past '20 days ago 10:00')"
          }
        },
        {
          "DisplayName": "Bob Jones",
          "EMailAddress": "bob.jones@example.com",
          "Fields": {
            "First Name": "Bob",
            "Last Name": "Jones",
            "Organization": "Example Corp",
            "Office Phone Number": "+1 555 0202",
            "PABGuid": "4f1c2a9e-0002-4d6b-9a7e-5b0c1d2e3f02",
            "CreateDate": "$(past '30 days ago 11:00')",
            "LastModificationDate": "$(past '25 days ago 15:30')"
          }
        }
      ]
    }
  ]
}
JSON
