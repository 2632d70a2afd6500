/*
 * Numbers the kinds of data a field can hold; values start at 1, so zero matches no member.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.FieldTypeConstants")]
    public enum FieldTypeConstants
    {
        egwString = 1,
        egwNumeric = 2,
        egwDate = 3,
        egwBinary = 4,
        egwReserved = 5
    }
}
