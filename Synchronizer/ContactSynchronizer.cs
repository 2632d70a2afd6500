/*
 * Pairs master and slave contact items for SynchronizerBase by trying three tests in order: full
 * name, then email, then mobile number. It never shields an unpaired contact from deletion on date
 * grounds.
 */
using System;
using Synchronizer;
using System.Collections.Generic;
using UnifiedClasses;

namespace Synchronizer
{
    /// <summary>
    /// This class takes a list with items from the Master side and a list
    /// with items from the slave side and synchronizes them.
    /// </summary>
    public class ContactSynchronizer : SynchronizerBase
    {
        public ContactSynchronizer(List<UnifiedItemBase> master, List<UnifiedItemBase> slave)
            : base(master, slave)
        { }

        /// <summary>
        /// Synchronization of contacts is based on
        /// 1. First name last name match     (8 times on average)
        /// 2. Email address match (one side may change its name!)
        /// 3. Mobile phone number match (small group only probably)
        /// </summary>
        /// <param name="uibm"></param>
        /// <param name="uibs"></param>
        /// <returns></returns>
        protected override bool IsSpecializedMatch(UnifiedItemBase uibm, UnifiedItemBase uibs)
        {
            // Both arguments must be UnifiedContactItem, or the casts throw InvalidCastException.
            UnifiedContactItem ucim = (UnifiedContactItem)uibm;
            UnifiedContactItem ucis = (UnifiedContactItem)uibs;
            bool isMatch = false;

           // The == comparison is ordinal and case-sensitive, so "Smith" and "smith" do not match
           // here. Two contacts whose names are both null also match on this test.
           if (ucim.FirstName == ucis.FirstName && ucim.LastName == ucis.LastName) {
                isMatch = true;
           }
           else
            if (ucim.Email == ucis.Email && ucim.Email.Length > 5) {
                isMatch = true;
           }
           else
            if (ucim.Mobile == ucis.Mobile && ucim.Mobile.Length >= 3) {
                isMatch = true;
           }

            return isMatch;
        }

        /// <summary>
        /// Contacts have no date window. An unpaired contact that was not created or modified since
        /// the last sync therefore always ends up in the delete list.
        /// </summary>
        protected override bool SpecializedDeleteExclusion(UnifiedItemBase uci, bool ismaster, DateTime lastsync, DateTime laststart, DateTime lasthorizon)
        {
            return false;
        }
    }

}
