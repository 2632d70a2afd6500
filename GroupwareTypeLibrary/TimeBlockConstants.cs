/*
 * Block kinds take implicit values 0 to 3 in declaration order, so reordering the members changes
 * their values.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.TimeBlockConstants")]
    public enum TimeBlockConstants
    {
        egwFree,
        egwBlocked,
        egwOutOfOffice,
        egwTentative
    }
}
