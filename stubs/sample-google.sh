#!/bin/sh
# Writes DIR/jdoe@example.com.json, the sample account "jdoe@example.com" for the Google stand-ins
# (stubs/Google.Apis.Calendar.v3 and stubs/GData, read from the folder named by GOOGLE_STUB_DIR):
# calendars "jdoe@example.com" (primary) and "Work" with a "Gym" event in two days 16:00-17:00, the
# system group "My Contacts" and the contact group "Friends" holding "Carl Brown" with a mobile number.
# Usage: sample-google.sh DIR
set -e
export LC_ALL=C
dir="$1"
[ -n "$dir" ] || { echo "usage: $0 DIR" >&2; exit 1; }
mkdir -p "$dir"

d() { date -d "$1" +%Y-%m-%dT%H:%M:%S%:z; }
base="http://www.google.com/m8/feeds"
acc="jdoe%40example.com"

cat > "$dir/jdoe@example.com.json" <<JSON
{
  "Calendars": [
    {
      "Id": "jdoe@example.com",
      "Summary": "jdoe@example.com",
      "Events": []
    },
    {
      "Id": "work0001@group.calendar.google.com",
      "Summary": "Work",
      "Events": [
        {
          "Id": "gym0001",
          "Summary": "Gym",
          "Description": "",
          "Location": "Sports centre",
          "Start": { "DateTimeRaw": "$(d '2 days 16:00')" },
          "End": { "DateTimeRaw": "$(d '2 days 17:00')" },
          "Transparency": "opaque",
          "Visibility": "default",
          "Created": "$(d '7 days ago 09:00')",
          "Updated": "$(d '3 days ago 09:00')",
          "Creator": { "DisplayName": "jdoe@example.com", "Email": "jdoe@example.com" }
        }
      ]
    }
  ],
  "Groups": [
    { "Id": "$base/groups/$acc/base/6", "Title": "My Contacts", "SystemGroup": "Contacts" },
    { "Id": "$base/groups/$acc/base/friends01", "Title": "Friends" }
  ],
  "Contacts": [
    {
      "Id": "$base/contacts/$acc/base/carl01",
      "Updated": "$(d '5 days ago 12:00')",
      "Name": { "GivenName": "Carl", "FamilyName": "Brown" },
      "Organizations": [],
      "Emails": [ { "Address": "carl.brown@example.org", "Rel": "http://schemas.google.com/g/2005#home", "Primary": true } ],
      "Phonenumbers": [ { "Value": "+1 555 0142", "Rel": "http://schemas.google.com/g/2005#mobile" } ],
      "PostalAddresses": [],
      "GroupMembership": [ { "HRef": "$base/groups/$acc/base/6" }, { "HRef": "$base/groups/$acc/base/friends01" } ],
      "ContactEntry": {}
    }
  ]
}
JSON
