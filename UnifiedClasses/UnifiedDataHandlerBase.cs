/*
 * Defines the contract for a store of items grouped by name, and a base class that applies a list
 * of paired items to that store. ProcessChanges looks at each item and its Match. It chooses to
 * create or update from empty keys and LastModified times, then calls the subclass's
 * CreateInstance or UpdateInstance. On a dry run it only counts. ShouldCreateContact reads the
 * CreateNonPhonenumber flag.
 */
using System.Collections.Generic;
using Information;
namespace UnifiedClasses
{
    public interface IUnifiedDataHandler
    {
        List<UnifiedItemBase> GetItems(string name, System.DateTime from, System.DateTime to, bool mergesubs, bool includepending);
        Changelist ProcessChanges(string calendarName, List<UnifiedItemBase> changelist, bool ismaster, bool force, bool includeparticipants, bool islicensed, bool isdryrun);
        void ProcessDeletes(string calendarName, List<UnifiedItemBase> deletelist);
        List<string> GetItemCatalog();
    }
    public abstract class UnifiedDataHandlerBase
    {
        protected bool _createNonPhonenumber;
        protected bool _mergeContacts;
      
        protected abstract void CreateInstance(string name, UnifiedItemBase uci, bool includeparticipants, bool islicensed);
        protected abstract void UpdateInstance(string name, UnifiedItemBase uci);
        /// <summary>
        /// ismaster picks the side that gets written: the item itself as master, otherwise its
        /// Match. An empty Key means that side does not exist in the store yet. With force, keyless
        /// items are skipped in master mode, and in non-master mode Match is updated whatever the
        /// times.
        /// </summary>
        public Changelist ProcessChanges(string bookName,List<UnifiedItemBase> thechanges, bool ismaster, bool force,
            bool includeparticipants, bool islicensed, bool isdryrun)
        {
           
           int created = 0;
            int modified=0;
            foreach (UnifiedItemBase uix in thechanges)
            {
                if (uix.Key.Length == 0 && ismaster && !force)
                {
                    // Counts rise on a dry run too, so the result previews a real run.
                    if (!isdryrun)
                        CreateInstance(bookName, uix, includeparticipants, islicensed);
                    created++;
                }
                else if (uix.Match.Key.Length == 0 && !ismaster)
                {
                    if (!isdryrun)
                        CreateInstance(bookName, uix.Match, includeparticipants, islicensed);
                    created++;
                }
                else if (uix.Key.Length != 0 && uix.Match.Key.Length != 0)
                {
                    if (ismaster)
                    {
                        // Example: item 10:00 and Match 10:05 gives one update, but none with
                        // force.
                        if (uix.LastModified < uix.Match.LastModified && !force)
                        {
                            if (!isdryrun)
                                UpdateInstance(bookName, uix);
                            modified++;
                        }
                    }
                    else
                    {
                        // Equal times without force leave Match unchanged.
                        if (uix.LastModified > uix.Match.LastModified || force)
                        {
                            if (!isdryrun)
                                UpdateInstance(bookName, uix.Match);
                            modified++;
                        }
                    }


                }
            }
            // Deletes are not handled here, so the third count is zero.
            return new Changelist (created, modified,0);
        }
        protected string ifnull(string arg)
        {
            string theresult = "";
            if (arg != null)
                theresult = arg;
            return theresult;
        }
        public bool CreateNonPhonenumber
        {
            get { return _createNonPhonenumber; }
            set { _createNonPhonenumber = value; }
        }

        public bool MergeContacts
        {
            get { return _mergeContacts; }
            set { _mergeContacts = value; }
        }
        /// <summary>
        /// Email alone does not count: a contact with only an email and the flag off gives false.
        /// </summary>
        protected bool ShouldCreateContact(UnifiedContactItem uci)
        {
            return _createNonPhonenumber ||
                uci.Mobile.Length > 0 ||
                uci.HomePhone.Length > 0 ||
                uci.CompanyPhone.Length > 0;
        }
        /// <summary>
        /// Normalized removes this same text, so added notices do not register as edits.
        /// </summary>
        public static string getNag(bool islicensed)
        {
            string thenag = "";
            if (!islicensed)
            {
                thenag = "## This appointment has been synchronized\n" +
                     "## using the free edition of\n" +
                     "## ValnoVan Calendar (www.valnovan.example)\n\n";
            }

            return thenag;
        }
    }
}
