/*
 * Decides when a master and a slave calendar item are the same event, and which unpaired items are
 * kept instead of deleted. Both rules plug into the shared pass in SynchronizerBase.
 */
using UnifiedClasses;
using System;
using System.Collections.Generic;

namespace Synchronizer
{
    public class CalendarSynchronizer : SynchronizerBase
    {
        public CalendarSynchronizer(List<UnifiedItemBase> master, List<UnifiedItemBase> slave) 
            : base(master, slave)
        { }

        /// <summary>
        /// Both arguments must be UnifiedCalendarItem, or the casts throw InvalidCastException.
        /// Equal start times imply equal start days, so the result is true exactly when the
        /// normalized titles agree and both items start on the same calendar day. For example, a
        /// meeting moved from 10:00 to 14:00 on the same day still matches.
        /// </summary>
        protected override bool IsSpecializedMatch(UnifiedItemBase uibm, UnifiedItemBase uibs)
        {
            UnifiedCalendarItem ucim = (UnifiedCalendarItem)uibm;
            UnifiedCalendarItem ucis = (UnifiedCalendarItem)uibs;
            bool isMatch = false;

            if (ucim .StartDate == ucis.StartDate && ucim.EndDate == ucis.EndDate && UnifiedItemBase.Normalized(ucim.Title) == UnifiedItemBase.Normalized(ucis.Title))
            {
                isMatch = true;
            }
            else
                if (UnifiedItemBase.Normalized(ucim.Title) == UnifiedItemBase.Normalized(ucis.Title) && ucim.StartDate.Date == ucis.StartDate.Date)
                    isMatch = true;

            return isMatch;
        }


        /// <summary>
        /// Keeps an item that starts at or after horizon, or ends at or before laststart, because
        /// it lies outside the previous sync window. For example, with laststart on day 1 and
        /// horizon on day 30, an item that starts on day 31 is kept and turned into a create entry
        /// rather than a delete.
        /// </summary>
        protected override bool SpecializedDeleteExclusion (UnifiedItemBase uci, bool ismaster, DateTime lastsync, DateTime laststart, DateTime horizon)
        {
            return ((UnifiedCalendarItem)uci).StartDate >= horizon || ((UnifiedCalendarItem)uci).EndDate <= laststart;
        }
    }
}
