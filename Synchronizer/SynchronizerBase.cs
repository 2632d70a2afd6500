/*
 * Runs one master-to-slave reconciliation. First, items that are equal by Equals are removed from
 * both sides. Next, the remaining items are paired through the subclass hook IsSpecializedMatch,
 * and each pair is resolved so the newer side's content wins. Finally, the leftovers on each side
 * are sorted by last-sync date and SpecializedDeleteExclusion into create entries or deletes.
 * Results are exposed through MasterChanges, MasterDeletes and SlaveDeletes; Synchronize must run
 * first.
 */
using System;
using System.Collections.Generic;
using ConsoleWriter;
using UnifiedClasses;

namespace Synchronizer
{
    /// <summary>
    /// Specialized classes that subclass this base will provide
    /// synchronization logic
    /// </summary>
    public abstract class SynchronizerBase
    {
        #region protected members

        /// <summary>
        /// Holds matched pairs, and after Synchronize also the create entries. Each entry's Match
        /// points to its counterpart.
        /// </summary>
        protected List<UnifiedItemBase> _masterChanges;
        protected List<UnifiedItemBase> _masterDeletes;
        protected List<UnifiedItemBase> _slaveDeletes;
        /// <summary>
        /// After the first pass of Synchronize, these two lists hold only the unpaired items, and
        /// pairing keeps shrinking them.
        /// </summary>
        protected List<UnifiedItemBase> _master;
        protected List<UnifiedItemBase> _slave;

        #endregion
        #region private members

        /// <summary>
        /// Guards every diagnostic CWriter call in DeleteCreateItemsSinceLastSync.
        /// </summary>
        private bool _isDebug = false;

        #endregion

        #region construction

        /// <summary>
        /// Decides whether two items with different keys are the same logical item. It is called
        /// only for items that are not yet paired.
        /// </summary>
        protected abstract bool IsSpecializedMatch(UnifiedItemBase ucim, UnifiedItemBase ucis);
        /// <summary>
        /// Returning true keeps an unpaired, unchanged item and turns it into a create entry rather
        /// than a delete.
        /// </summary>
        protected abstract bool SpecializedDeleteExclusion(UnifiedItemBase uci, bool ismaster, DateTime lastsync, DateTime laststart, DateTime horizon);

       /// <summary>
       /// The lists passed in are stored by reference until Synchronize replaces them with new
       /// lists.
       /// </summary>
       public SynchronizerBase(List<UnifiedItemBase> master, List<UnifiedItemBase> slave)
        {
            _masterChanges = new List<UnifiedItemBase>();
            _masterDeletes = new List <UnifiedItemBase>();
            _slaveDeletes = new List<UnifiedItemBase> ();
            _master = master;
            _slave = slave;
        }

        /// <summary>
        /// Leaves every list null, so a subclass using this constructor must set them before
        /// calling Synchronize.
        /// </summary>
        protected SynchronizerBase()
        {

        }

        #endregion

        #region Public methods

        /// <summary>
        /// Synchronization is about scoping the items that lie within the sync scope and then processing them to
        /// determine if they match. If so, it figures out whether to update the sides or not.
        /// </summary>
        /// <param name="lastsync"></param>
        /// <param name="laststart"></param>
        /// <param name="lasthorizon"></param>
        public void Synchronize(DateTime lastsync, DateTime laststart, DateTime lasthorizon)
        {
            // temporary lists to store items before processing
            List<UnifiedItemBase> master = new List<UnifiedClasses.UnifiedItemBase>(_master);
            // Working copies shrink as pairs are removed, while the loops iterate over the fields.
            List<UnifiedItemBase> slave = new List<UnifiedClasses.UnifiedItemBase>(_slave);
            
            // First process all contacts that are already matched (had the same Key property). Remove
            // them from both sets.
            foreach (UnifiedItemBase ucim in _master)
            {
                // Iterates over _slave rather than the shrinking copy. The break stops at the
                // first equal slave, so each master item removes at most one slave.
                foreach (UnifiedItemBase ucis in _slave)
                {
                     if (ucim.Equals(ucis))
                        {
                            // List.Remove drops the first element that is equal by Equals, not
                            // necessarily this instance.
                            master.Remove(ucim);
                            slave.Remove(ucis);
                            break;
                        }
                }
            }
            // The fields become new lists, because RegisterMatchedButNeedsUpdate removes from them
            // while the loops below enumerate the local copies. Removing from the list being
            // enumerated would throw InvalidOperationException.
            _master = new List<UnifiedItemBase>(master);
            _slave = new List<UnifiedItemBase>(slave);

            // Match items based on other rules in IsMatch
            foreach (UnifiedItemBase ucim in master)
            {
                foreach (UnifiedItemBase ucis in slave)
                {
                    // The null checks allow each item to pair only once. The first slave in list
                    // order that satisfies IsSpecializedMatch wins.
                    if (ucim.Match == null && ucis.Match == null && IsSpecializedMatch(ucim, ucis) == true)
                        RegisterMatchedButNeedsUpdate(ucim, ucis);
                }
            }

            // Sync modified items
            _masterChanges = SyncMatchedButChangedItems(_masterChanges);
            // First item in Changelog is the item that changed on the slave side, the match is the item on the master side.

            // include deletes only
            _masterDeletes = DeleteCreateItemsSinceLastSync(_master, true, lastsync, laststart, lasthorizon); // the master deletes
            // The master pass runs before the slave pass. Both append create entries to
            // _masterChanges after it was rebuilt from the matched pairs, so those entries skip
            // the newer-side logic.
            _slaveDeletes = DeleteCreateItemsSinceLastSync(_slave, false, lastsync, laststart, lasthorizon); // the slave deletes

        }

        #endregion

        #region comparisons and setting match properties / updating items

        /// <summary>
        /// Set the match to the item for all matched but slightly changed items. We do this to
        /// make auto syncing easier.
        /// </summary>
        /// <param name="theChanged"></param>
        private List<UnifiedItemBase> SyncMatchedButChangedItems(List<UnifiedItemBase> theChanged)
        {
            // Builds a new list of resolved pairs. Each entry keeps the master item's key, and its
            // Match carries the slave item's key.
            List<UnifiedItemBase> result = new List<UnifiedItemBase>();

            foreach (UnifiedItemBase ucim in theChanged)
            {
                // Ties go to the else branch, so the master content wins when both times are
                // equal. For example, master modified at 10:00 and slave at 11:00 gives the
                // slave's content.
                if (ucim.Match.LastModified > ucim.LastModified)
                {
                    // slave changed w.r.t. master
                    UnifiedItemBase x = ucim.Match.Copy();

                    // The slave content takes the master's key and dates, so the entry still
                    // identifies the master record.
                    x.SetKey(ucim.Key);
                    x.Match = ucim.Match;
                    x.LastModified = ucim.LastModified;
                    x.SetCreated(ucim.Created);
                    result.Add(x);
                }
                else
                {
                    // master changed w.r.t. slave
                    string theKey = ucim.Match.Key;
                    // The slave's key and dates must be read before Match is overwritten on the
                    // next line, or they would be lost.
                    DateTime theCreated = ucim.Match.Created;
                    DateTime theModified = ucim.Match.LastModified;
                    // switch master and slave around
                    ucim.Match = ucim.Copy();
                    // Match now holds the master content under the slave's key. The original slave
                    // object still points back to ucim.
                    ucim.Match.SetKey(theKey);
                    // adjust for new slave
                    ucim.Match.LastModified = theModified;  // we update our last modified date
                    ucim.Match.SetCreated(theCreated);
                    result.Add(ucim);
                }
            }
            // Every input pair yields exactly one entry.
            return result;
        }

        /// <summary>
        /// Based on the logging of deleted items in the scripts each Groupwise Item can be delete since no
        /// change is logged. Additionally, some items should be ignored since they are outside the sync scope
        /// </summary>
        /// <param name="theDeletes"></param>
        private List<UnifiedItemBase> DeleteCreateItemsSinceLastSync(List<UnifiedItemBase> theDeletes, bool ismaster, DateTime lastsync, DateTime laststart, DateTime lasthorizon)
        {
            // Collects the items to delete. Kept items are not returned; they are appended to
            // _masterChanges instead.
            List<UnifiedItemBase> result = new List<UnifiedItemBase>();

            // need to account for some time difference on server
            TimeSpan epsilon = new TimeSpan(0, 0, 0);

            // The header lines are printed only when there is at least one candidate.
            if (_isDebug && theDeletes.Count > 0)
            {
                CWriter.Write("SyncBase", "Processing deletion candidates. IsMaster is set to {0}", ismaster);
                CWriter.Write("SyncBase", "LastSync   : {0}", lastsync);
                CWriter.Write("SyncBase", "Epsilon    : {0}", epsilon);
                CWriter.Write("SyncBase", "LastStart  : {0}", laststart);
                CWriter.Write("SyncBase", "LastHorizon: {0}", lasthorizon);
            }

            // Candidates are the unpaired leftovers, so each is either recreated on the other side
            // or deleted.
            foreach (UnifiedItemBase uci in theDeletes)
            {
                if (_isDebug)
                {
                    CWriter.Write("SyncBase", "/Key     : {0}", uci.Key);
                    CWriter.Write("SyncBase", "|Created : {0}", uci.Created);
                    CWriter.Write("SyncBase", "|Modified: {0}", uci.LastModified);
                }
                // Epsilon is zero, so the comparison is strictly after lastsync. For example, with
                // lastsync at 09:00, an item modified at 09:30 is kept, while one last modified at
                // 08:00 is deleted unless the subclass excludes it.
                if (uci.Created > lastsync + epsilon || uci.LastModified > lastsync + epsilon || SpecializedDeleteExclusion(uci, ismaster, lastsync, laststart, lasthorizon) == true)
                {
                    // Keep track of the fact that the item was modified after the last sync
                    // Keep track of hte fact that the item starts after or ends before the boundaries
                    if (_isDebug)
                        CWriter.Write("SyncBase", "\\Decided to KEEP and CREATE", uci.LastModified);
                    // Both halves are independent copies, so setting a key on one does not touch
                    // the source item.
                    UnifiedItemBase ucil = uci.Copy();
                    ucil.Match = uci.Copy();

                    // The copy representing the side that does not yet hold the item gets its key
                    // set to an empty string: the Match for master items, and the item itself for
                    // slave items.
                    if (ismaster)
                        ucil.Match.SetKey("");
                    else
                        ucil.SetKey("");
                    _masterChanges.Add(ucil);
                    continue;
                }
                else
                {
                    if (_isDebug)
                        CWriter.Write("SyncBase", "\\Decided to DELETE", uci.LastModified);
                    // The original item is returned, not a copy.
                    result.Add(uci);
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Links the pair both ways, which makes the Match checks in Synchronize skip both items
        /// afterwards. Removing them from the unpaired pools keeps them out of the delete
        /// candidates.
        /// </summary>
        private void RegisterMatchedButNeedsUpdate(UnifiedItemBase ucim, UnifiedItemBase ucis)
        {
            ucim.Match = ucis;
            ucis.Match = ucim;
            _masterChanges.Add(ucim);
            _master.Remove(ucim);
            _slave.Remove(ucis);
        }

        /// <summary>
        /// Adds every item still in _slave to the slave deletes without any date check.
        /// </summary>
        private void RegisterMissingSlaves()
        {
            foreach (UnifiedItemBase ucis in _slave)
            {
                _slaveDeletes.Add(ucis);
            }
        }

        #region properties

        /// <summary>
        /// Returns the live list. It is empty before Synchronize when the public constructor was
        /// used, and null with the parameterless one.
        /// </summary>
        public List<UnifiedItemBase> MasterChanges
        {
            get { return _masterChanges; }
        }

        public List <UnifiedItemBase> MasterDeletes
        {
            get { return _masterDeletes; }
        }

        public List <UnifiedItemBase> SlaveDeletes
        {
            get { return _slaveDeletes; }
        }
        #endregion




    }
}
