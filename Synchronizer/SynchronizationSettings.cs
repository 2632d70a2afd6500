/*
 * A plain settings holder with no validation or logic. Every property keeps its C# default until
 * set: DateTime.MinValue for dates, null for strings, 0 for the port and false for the flags.
 */
using System;

namespace Synchronizer
{
    /// <summary>
    /// holds all the setting gathered from the commandline and .config file
    /// </summary>
    public class SynchronizationSettings
    {
            
            public DateTime  SyncScopeStart { get; set; }
            public DateTime  SyncScopeEnd { get; set; }
            /// <summary>
            /// These three dates stay at DateTime.MinValue unless assigned.
            /// </summary>
            public DateTime  LastSynchronization { get; set; }
            public DateTime  LastScopeStart { get; set; }
            public DateTime LastScopeEnd {get; set;}
     
            public String GoogleUsername { get; set; }
            public String GoogleCalendar {get;set;}

        /// <summary>
        /// Toggle synchronization of participant list items ON or OFF
        /// </summary>
            public bool   GoogleSyncParticipants { get; set;}

            public String GrouwpiseUsername { get; set; }
            public String GrouwpisePassword { get; set; }
            public String GrouwpiseCalendar { get; set; }
            public String GrouwpiseServer {  get; set; }
            /// <summary>
            /// Remains 0 until assigned; nothing here supplies a standard port.
            /// </summary>
            public int    GrouwpisePort { get; set; }
            public bool   GrouwpiseIncludeInvites {get;set;}
            public bool   GrouwpiseMergeCalendars { get;set;}

            public String ProxyUsername { get; set; }
            public String ProxyPassword { get; set; }
            public bool   UseProxyUser { get; set; }

            public String GroupwiseProxyUser { get; set; }

            public String GroupwiseTrustedName {get;set;}
            public String GroupwiseTrustedKey {get;set;}
            /// <summary>
            /// Defaults to false. The flag is only stored here; nothing in this class acts on it.
            /// </summary>
            public bool DryRun {get;set;}

            public String PermissionsPath { get; set; }

    }
}
