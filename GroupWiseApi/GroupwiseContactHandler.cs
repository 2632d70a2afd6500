/*
 * Reads contacts from a named GroupWise address book into UnifiedContactItem objects and writes
 * contact changes back to it. GetItems collects the fields of each user-type entry, and CreateUCI
 * maps field names to contact properties, taking the key from "PABGuid" or else "GUID". On the
 * write side, CreateInstance and UpdateInstance override base-class hooks and both fill the entry
 * through SetFields, while ProcessDeletes removes entries. Update and delete find the entry again
 * by key through FindContactItem, which reloads the book first. Field reads go through GetStrItem
 * and GetNumItem, which fall back to a default when the lookup throws, and writes go through
 * UpdateField.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ConsoleWriter;
using UnifiedClasses;
using System.Globalization;


namespace GroupWiseApi
{
    /// <summary>
    /// Holds only the account; address books are looked up by name on every call, so no book or
    /// entry is cached between calls.
    /// </summary>
    public class GroupwiseContactHandler : UnifiedDataHandlerBase, IUnifiedDataHandler
    {
        const string originprefix = "GroupWise";
        /// <summary>
        /// Account whose AddressBooks collection every lookup scans; assigned once in the
        /// constructor.
        /// </summary>
        private GroupwareTypeLibrary.Account _account;

        public GroupwiseContactHandler(GroupwareTypeLibrary.Account account)
        {
            this._account = account;
        }

        public GroupwareTypeLibrary.Account Account
        {
            get { return _account; }
        }

        /// <summary>
        /// Scans every book without stopping at a match, so if two books share a name the last one
        /// in collection order wins; returns null when none matches.
        /// </summary>
        public GroupwareTypeLibrary.AddressBook4 GetAddressBook(string name)
        {
            GroupwareTypeLibrary.AddressBook4 addressbook = null;

            foreach (GroupwareTypeLibrary.AddressBook4 addr in _account.AddressBooks)
            {
                if (addr.Name == name) 
                {
                    addressbook = addr;
                }
            }

            return addressbook;
        }

        /// <summary>
        /// Delegates to the full overload with the current time as both range ends and both flags
        /// false.
        /// </summary>
        public List<UnifiedItemBase> GetItems(String addressbookname)
        {
            return GetItems(addressbookname, DateTime.Now, DateTime.Now, false, false);
        }

        public List<UnifiedItemBase> GetItems(String addressbookname, DateTime from, DateTime to, bool merge, bool includepending)
        {
            CWriter.Write(originprefix, "Retrieving Contact Data ({0})", addressbookname);
 	
            GroupwareTypeLibrary.AddressBook4 ab = GetAddressBook(addressbookname);
            // A missing book is an error here, unlike GetAddressBook, which returns null.
            if (ab == null) throw new Exception("Address book " + addressbookname + " not found.");
            List<UnifiedItemBase> items = new List<UnifiedItemBase>();

            Hashtable people = new Hashtable();
            CWriter.Write(originprefix, "Number of contacts: {0}", ab.AddressBookEntries.Count);

            // Fields are copied into a list per entry first, then converted in a second pass.
            foreach (GroupwareTypeLibrary.AddressBookEntry abe in ab.AddressBookEntries)
            {
                // Entries of any other object type are skipped and never reach CreateUCI.
                if (abe.ObjType == GroupwareTypeLibrary.AddressTypeConstants.egwUser)
                {

                    List<GroupwareTypeLibrary.Field2> pairs = new List<GroupwareTypeLibrary.Field2>();
                    foreach (GroupwareTypeLibrary.Field2 f2 in abe.Fields)
                    {
                        pairs.Add(f2);
                    }

                    people.Add(abe, pairs);
                }
            }


            // Hashtable enumeration order is unspecified, so the returned items need not follow
            // the address book's order.
            foreach (DictionaryEntry person in people)
            {
                items.Add(CreateUCI((GroupwareTypeLibrary.AddressBookEntry)person.Key, (List<GroupwareTypeLibrary.Field2>)person.Value));
            }


            return items;
        }

        /// <summary>
        /// Leaves the target unchanged when the name differs, so calling it once per field with a
        /// fixed name keeps the value of the last field that matches.
        /// </summary>
        private void AssignField(GroupwareTypeLibrary.Field2 fd, string field, ref string attribute)
        {
            if (fd.Name == field)
            {
                attribute = fd.Value;
            }
        }
        
        /// <summary>
        /// Any exception, such as an absent field, yields an empty string; callers treat a zero
        /// length as "no value".
        /// </summary>
        private string GetStrItem(GroupwareTypeLibrary.Fields f, string name)
        {
            string ret = "";
            try
            {
                ret = (string)((GroupwareTypeLibrary.DIGWFields)f).Item(name, GroupwareTypeLibrary.FieldTypeConstants.egwString).Value;
            }
            catch (Exception)  { }

            return ret;
        }

        /// <summary>
        /// Failures of the lookup or the cast are passed on to the caller instead of being replaced
        /// by a default.
        /// </summary>
        private DateTime GetDateItem(GroupwareTypeLibrary.Fields f, string name)
        {
            DateTime ret = DateTime.Now;
            try
            {
                ret = (DateTime)((GroupwareTypeLibrary.DIGWFields)f).Item(name, GroupwareTypeLibrary.FieldTypeConstants.egwDate).Value;
            }
            catch (Exception fe) 
            {
                throw fe;
            }

            return ret;
        }

        /// <summary>
        /// Returns 0 when the lookup throws or the value is not an int.
        /// </summary>
        private int GetNumItem(GroupwareTypeLibrary.Fields f, string name)
        {
            int ret = 0;
            try
            {
                ret = (int)((GroupwareTypeLibrary.DIGWFields)f).Item(name, GroupwareTypeLibrary.FieldTypeConstants.egwNumeric).Value;
            }
            catch (Exception)
            { }

            return ret;
        }

        /// <summary>
        /// Every item is cast to UnifiedContactItem, so any other item type throws
        /// InvalidCastException. Each delete refreshes and rescans the book through
        /// FindContactItem.
        /// </summary>
        public void ProcessDeletes(string addressbookName, List<UnifiedClasses.UnifiedItemBase> thedeletes)
        {
            foreach (UnifiedContactItem uci in thedeletes)
            {
                GroupwareTypeLibrary.AddressBookEntry abe = FindContactItem(addressbookName, uci.Key);

                CWriter.Write(originprefix, "Deleting instance {0}", uci.ToString());
                abe.Delete();
            }
        }
        
        /// <summary>
        /// Refreshes the book so entries added or changed since the last read are seen, then
        /// returns the first user entry whose key matches, or null.
        /// </summary>
        private GroupwareTypeLibrary.AddressBookEntry FindContactItem(string addressbookName, string key)
        {
            GroupwareTypeLibrary.AddressBookEntry abe = null;

            GroupwareTypeLibrary.AddressBook4 MyAB = GetAddressBook(addressbookName);
            MyAB.Refresh();

            foreach ( GroupwareTypeLibrary.AddressBookEntry ab in MyAB.AddressBookEntries ) 
            {
                if (ab.ObjType == GroupwareTypeLibrary.AddressTypeConstants.egwUser)
                {
                    // The key is read as CreateUCI reads it: "PABGuid", else "GUID".
                    string abkey = GetStrItem(ab.Fields, "PABGuid");
                    if (abkey.Length == 0) abkey = GetStrItem(ab.Fields, "GUID");
                    if (abkey == key)
                    {
                        abe = ab;
                        break;
                    }
                }
            }

            return abe;
        }

        /// <summary>
        /// Changes the existing entry in place; no new entry is created.
        /// </summary>
        protected override void UpdateInstance(string bookName, UnifiedItemBase ucib )
        {
            UnifiedContactItem uci = (UnifiedContactItem)ucib;
            CWriter.Write(originprefix, "Updating instance " + uci.ToString());
            
            GroupwareTypeLibrary.AddressBookEntry abe = FindContactItem(bookName, uci.Key);
            SetFields(ref abe, uci);
        }

        /// <summary>
        /// UpdateField overwrites fields that exist, even with empty values, but only creates
        /// missing fields for non-empty values. Email goes to the entry's EMailAddress property
        /// instead of a field.
        /// </summary>
        private void SetFields(ref GroupwareTypeLibrary.AddressBookEntry abe, UnifiedContactItem uci)
        {
            CultureInfo cultureinfo = System.Globalization.CultureInfo.InvariantCulture;

            // Update values
            this.UpdateField(abe, "First Name", uci.FirstName);
            this.UpdateField(abe, "Last Name", uci.LastName);
            this.UpdateField(abe, "Organization", uci.Company);
            abe.EMailAddress = uci.Email;
            this.UpdateField(abe, "Department", uci.Department);
            this.UpdateField(abe, "Title", uci.JobTitle);
            this.UpdateField(abe, "Cellular Phone Number", uci.Mobile);
            // CreateUCI prefers a filled "Mobile" field, so it gets the number as well.
            if (GetStrItem(abe.Fields, "Mobile").Length > 0) this.UpdateField(abe, "Mobile", uci.Mobile);
            this.UpdateField(abe, "Home Phone Number", uci.HomePhone);
            this.UpdateField(abe, "Home Fax Number", uci.HomeFax);
            this.UpdateField(abe, "Home Address", uci.HomeStreet);
            this.UpdateField(abe, "Home ZIP", uci.HomeZip);
            this.UpdateField(abe, "Home City", uci.HomeCity);
            this.UpdateField(abe, "Home Country", uci.HomeCountry);
            this.UpdateField(abe, "Office Phone Number", uci.CompanyPhone);
            this.UpdateField(abe, "Office Fax Number", uci.CompanyFax);
            // CreateUCI reads "Fax Number" before "Office Fax Number", so an existing "Fax Number"
            // gets the company fax too.
            if (GetStrItem(abe.Fields, "Fax Number").Length > 0) this.UpdateField(abe, "Fax Number", uci.CompanyFax);
            this.UpdateField(abe, "ZIP Code", uci.CompanyZip);
            this.UpdateField(abe, "City", uci.CompanyCity);
            this.UpdateField(abe, "Country", uci.CompanyCountry);
            this.UpdateField(abe, "Address", uci.CompanyStreet);
            // new DateTime(0) is the "no birthday" value CreateUCI produces. The invariant
            // MM/dd/yyyy format matches CreateUCI's ParseExact, e.g. 5 March 1980 becomes
            // "03/05/1980".
            if (uci.Birthday > new DateTime(0))
            {
                this.UpdateField(abe, "Birthday", String.Format(cultureinfo, "{0:MM/dd/yyyy}", uci.Birthday));
            }
        }

        /// <summary>
        /// ShouldCreateContact from the base class decides whether the contact is created at all.
        /// </summary>
        protected override void CreateInstance(string bookName, UnifiedItemBase ucib, bool includeparticipants, bool islicensed)
        {
            UnifiedContactItem uci = (UnifiedContactItem)ucib;
            if (!this.ShouldCreateContact(uci))
            {
                CWriter.Write(originprefix, "Ignorning instance " + uci.ToString());
                return;
            }

            CWriter.Write(originprefix, "Creating instance " + uci.ToString());
            // The entry is created with the display name "First Last" and the email, with the
            // other arguments left as Type.Missing; SetFields then fills the remaining fields.
            GroupwareTypeLibrary.AddressBookEntry abe = GetAddressBook(bookName).AddressBookEntries.Add(uci.FirstName + " " + uci.LastName, uci.Email, Type.Missing, Type.Missing);
            SetFields(ref abe, uci);
        }


        /// <summary>
        /// A field counts as existing when the typed Item lookup does not throw. If it is absent
        /// and the value is empty, nothing is added.
        /// </summary>
        private void UpdateField(GroupwareTypeLibrary.AddressBookEntry abe, string fieldname, string value)
        {
            bool fieldexists = false;
            try
            {
                var fd = ((GroupwareTypeLibrary.DIGWFields)abe.Fields).Item(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwString);
                fieldexists = fd != null;
                fieldexists = true;
            }
            catch (Exception) { };

            if (!fieldexists)
            {
                if (value.Length > 0)
                {
                    abe.Fields.Add(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwString, value);
                }
            }
            else
            {
                ((GroupwareTypeLibrary.DIGWFields)abe.Fields).Item(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwString).Value = value;
            }
        }

        /// <summary>
        /// Same probe-then-add-or-set pattern as UpdateField, but a missing field is added even
        /// when the value is empty.
        /// </summary>
        private void UpdateDateField(GroupwareTypeLibrary.AddressBookEntry abe, string fieldname, string value)
        {
            bool fieldexists = false;
            try
            {
                var fd = ((GroupwareTypeLibrary.DIGWFields)abe.Fields).Item(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwReserved);
                fieldexists = (fd != null);
                fieldexists = true;
            }
            catch (Exception) { };


            if (!fieldexists)
            {
                abe.Fields.Add(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwReserved, value);
            }
            else
            {
                ((GroupwareTypeLibrary.DIGWFields)abe.Fields).Item(fieldname, GroupwareTypeLibrary.FieldTypeConstants.egwDate).Value = value;
            }
        }



        /// <summary>
        /// Every field is passed through all AssignField calls. For most properties the last
        /// matching field wins. For mobile, with fields Cellular "111" then Mobile "222", s_mobile
        /// becomes "111" and then "222". In the reverse order it stays "222", because the Cellular
        /// fallback runs only while s_mobile is empty.
        /// </summary>
        protected UnifiedContactItem CreateUCI(GroupwareTypeLibrary.AddressBookEntry abe, List<GroupwareTypeLibrary.Field2> fieldlist)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string firstname = "";
            string lastname = "";
            string s_company = "";
            string s_title = "";
            string s_department = "";
            string s_email = "";
            string s_mobile = "";
            string s_homephone = "";
            string s_homefax = "";
            string s_homestreet = "";
            string s_homezip = "";
            string s_homecity = "";
            string s_homecountry = "";
            string s_workphone = "";
            string s_workfax = "";
            string s_workstreet = "";
            string s_workzip = "";
            string s_workcity = "";
            string s_workcountry = "";
            string s_BirthDay = "";
            string s_key = "";
            


            foreach (GroupwareTypeLibrary.Field2 fd in fieldlist)
            {
                AssignField(fd, "First Name", ref firstname);
                AssignField(fd, "Last Name", ref lastname);
                AssignField(fd, "Organization", ref s_company);
                AssignField(fd, "Department", ref s_department);
                AssignField(fd, "Title", ref s_title);

                AssignField(fd, "Mobile", ref s_mobile);
                if (s_mobile.Length == 0)
                {
                    AssignField(fd, "Cellular Phone Number", ref s_mobile);
                }


                AssignField(fd, "Home Phone Number", ref s_homephone);
                AssignField(fd, "Home Fax Number", ref s_homefax);
                AssignField(fd, "Home Address", ref s_homestreet);
                AssignField(fd, "Home ZIP", ref s_homezip);
                AssignField(fd, "Home City", ref s_homecity);
                AssignField(fd, "Home Country", ref s_homecountry);
                AssignField(fd, "Office Phone Number", ref s_workphone);

                AssignField(fd, "Fax Number", ref s_workfax);
                if (s_workfax.Length == 0)
                {
                    AssignField(fd, "Office Fax Number", ref s_workfax);
                }

                AssignField(fd, "ZIP Code", ref s_workzip);
                AssignField(fd, "City", ref s_workcity);
                AssignField(fd, "Country", ref s_workcountry);
                AssignField(fd, "Address", ref s_workstreet);
                AssignField(fd, "Birthday", ref s_BirthDay);

                // "PABGuid" is preferred and "GUID" is the fallback, as in FindContactItem.
                AssignField(fd, "PABGuid", ref s_key);
                if (s_key.Length == 0)
                {
                    AssignField(fd, "GUID", ref s_key);
                }

            }

            // Stays at new DateTime(0) when no Birthday field was found, which SetFields then
            // skips writing back.
            DateTime birthday = new DateTime(0);
            if (s_BirthDay.Length > 0)
            {
                // Throws FormatException for any text not in MM/dd/yyyy form, which aborts the
                // whole GetItems call.
                birthday = DateTime.ParseExact(s_BirthDay, "MM/dd/yyyy", ci);
            }

            // Without a key, FindContactItem could never locate the entry again, so keyless
            // contacts stop the read.
            if (s_key.Length == 0) throw new Exception("GroupWise: contact " + firstname + " " + lastname + " has no key!");


            // CreateDate and LastModificationDate must parse as invariant "MM/dd/yyyy hh:mm:ss
            // tt", e.g. "03/05/2020 02:15:00 PM". If either field is absent, GetStrItem returns ""
            // and ParseExact throws FormatException. Last name and email pass through ifnull.
            return new UnifiedContactItem(firstname, ifnull(lastname), s_company, s_department, s_title, 
                ifnull(abe.EMailAddress), s_mobile, s_homephone, s_homefax, s_homestreet, s_homezip, s_homecity, s_homecountry, 
                s_workphone, s_workfax, s_workstreet, s_workzip, s_workcity, s_workcountry, 
                birthday, s_key, DateTime.ParseExact(GetStrItem(abe.Fields, "CreateDate"), "MM/dd/yyyy hh:mm:ss tt", ci), 
                DateTime.ParseExact(GetStrItem(abe.Fields, "LastModificationDate"), "MM/dd/yyyy hh:mm:ss tt", ci));
        }

        /// <summary>
        /// Returns a new empty list on each call.
        /// </summary>
        public List<string> GetItemCatalog()
        {
            return new List<string>();
        }

        /// <summary>
        /// Explicit interface implementation that passes every argument unchanged to the base
        /// ProcessChanges and returns its change list.
        /// </summary>
        Information.Changelist IUnifiedDataHandler.ProcessChanges(string source, List<UnifiedItemBase> changes, bool ismaster, bool force, bool includeparticipants, bool islicensed, bool isdryrun)
        {
            return base.ProcessChanges(source, changes, ismaster, force, includeparticipants, islicensed, isdryrun);
        }


    }
}
