/*
 * Names four message box kinds numbered 1 to 4, so a zero value matches none of them.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.MessageBoxTypeConstants")]
    public enum MessageBoxTypeConstants
    {
        egwIncoming = 1,
        egwOutgoing = 2,
        egwPersonal = 3,
        egwDraft = 4
    }
}
