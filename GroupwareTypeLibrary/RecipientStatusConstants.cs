/*
 * Enumerates the delivery and handling states a recipient can report, numbered 1 to 23 with no
 * gaps. Each value is fixed, because COM callers exchange these states as integers.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.RecipientStatusConstants")]
    public enum RecipientStatusConstants
    {
        egwRecipientAccepted = 1,
        egwRecipientCompleted = 2,
        egwRecipientDeclined = 3,
        egwRecipientDelegated = 4,
        egwRecipientDeleted = 5,
        egwRecipientDelivered = 6,
        egwRecipientDownloaded = 7,
        egwRecipientForwarded = 8,
        egwRecipientIncomplete = 9,
        egwRecipientPending = 10,
        egwRecipientPurged = 11,
        egwRecipientRead = 12,
        egwRecipientReplied = 13,
        egwRecipientRetracted = 14,
        egwRecipientRetractRequested = 15,
        egwRecipientStarted = 16,
        egwRecipientTransferred = 17,
        egwRecipientTransferDelayed = 18,
        egwRecipientTransferFailed = 19,
        egwThirdPartyDownloaded = 20,
        egwRecipientUndeleted = 21,
        egwRecipientUndeliverable = 22,
        /// <summary>
        /// This is the highest value. Casting a number outside 1 to 23 into this enum raises no
        /// error, so callers must range-check it themselves.
        /// </summary>
        egwRecipientUnknownStatus = 23
    }
}
