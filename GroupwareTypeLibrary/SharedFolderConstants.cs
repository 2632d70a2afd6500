/*
 * Tells whether a folder is shared and in which direction, with 0 meaning not shared.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.SharedFolderConstants")]
    public enum SharedFolderConstants
    {
        egwNotShared = 0,
        egwSharedOutgoing = 1,
        egwSharedIncoming = 2
    }
}
