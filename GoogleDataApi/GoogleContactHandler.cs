/*
 * Reads the contacts in one user-defined Google Contacts group and turns them into
 * UnifiedContactItem objects, and writes created, changed and deleted items back through one
 * shared ContactsRequest. GetItems finds the group by title, queries the default feed filtered to
 * that group, and flattens each entry into fixed fields. Phone numbers and addresses are picked by
 * relation suffix, and only the first organization and email are read. CreateInstance and
 * UpdateInstance override base-class hooks; the explicit ProcessChanges forwards straight to the
 * base implementation. Deletes and updates look up the stored contact by treating the item's Key
 * as the entry URI, while GetItems passes entry.Id into each item it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using UnifiedClasses;
using Information;
using ConsoleWriter;

namespace GoogleDataApi
{
  public class GoogleContactHandler : UnifiedDataHandlerBase, IUnifiedDataHandler
  {
    /// <summary>
    /// Source tag passed to every CWriter.Write call in this class, so console lines from this
    /// handler are labelled alike.
    /// </summary>
    private const string originprefix = "GoogleData";
    /// <summary>
    /// The one connection used by every read and write here; it is set only in the constructor.
    /// </summary>
    private ContactsRequest _contacts;

    /// <summary>
    ///   Create a handle for data exchange against Google Contacts
    /// </summary>
    /// <param name = "contacts">Connection to Google</param>
    public GoogleContactHandler(ContactsRequest contacts)
    {
      _contacts = contacts;
    }

    /// <summary>
    /// Returns the first non-system group whose title equals groupname ignoring case, or null when
    /// none matches. Groups with a non-null SystemGroup are skipped, so a user group is never
    /// confused with a built-in one. The group feed is fetched again on every call.
    /// </summary>
    private Group GetGroup(string groupname)
    {
      Group group = null;
      foreach (Group g in _contacts.GetGroups().Entries)
      {
        if (g.SystemGroup == null && g.Title.ToLower() == groupname.ToLower())
        {
          group = g;
          break;
        }
      }
      return group;
    }

    /// <summary>
    ///   Get items of type Contact from Google source
    /// </summary>
    public List<UnifiedItemBase> GetItems(string bookname)
    {
      // The longer overload never reads from, to, merge or includepending, so the values passed
      // here have no effect.
      return GetItems(bookname, DateTime.Now, DateTime.Now, false, false);
    }
    public List<UnifiedItemBase> GetItems(string bookname, DateTime from, DateTime to, bool merge, bool includepending)
    {
      CWriter.Write(originprefix, "Retrieving Contacts ({0})", bookname);
      // Precondition: a user group titled bookname must exist; otherwise GetGroup returns null and
      // reading Id throws.
      var groupId = GetGroup(bookname).Id;

      var unifiedContactItems = new List<UnifiedItemBase>();

      // Queries the authenticated user's own feed, restricted to the group. Only one request is
      // made, so at most 9999 contacts are returned per group.
      var query = new ContactsQuery(ContactsQuery.CreateContactsUri("default"));
      query.NumberToRetrieve = 9999;
      query.Group = groupId;

      var feed = _contacts.Get<Contact>(query);
      CWriter.Write(originprefix, "Number of contacts: {0}", feed.Entries.Count());

      foreach (var entry in feed.Entries)
      {
        // When no address has the wanted relation, GetAddress returns one filled with empty
        // strings, so the field reads below never hit a null address object.
        var homestuff = GetAddress(entry.PostalAddresses, "#home");
        var workstuff = GetAddress(entry.PostalAddresses, "#work");

        // A null or empty birthday becomes new DateTime(0), which CreateInstance and
        // UpdateInstance treat as "no birthday" through their "> new DateTime(0)" checks.
        // entry.Updated is passed for two arguments.
        unifiedContactItems.Add(
            new UnifiedContactItem(
                  ifnull(entry.Name.GivenName)
                , ifnull(entry.Name.FamilyName)

                , entry.Organizations.Count > 0 ? ifnull(entry.Organizations[0].Name) : ""
                , entry.Organizations.Count > 0 ? ifnull(entry.Organizations[0].Department) : ""
                , entry.Organizations.Count > 0 ? ifnull(entry.Organizations[0].Title) : ""

                , entry.Emails.Count > 0 ? entry.Emails[0].Address : ""
                , GetNumber(entry.Phonenumbers, "#mobile")
                , GetNumber(entry.Phonenumbers, "#home")
                , GetNumber(entry.Phonenumbers, "#home_fax")
                , ifnull(homestuff.Street)
                , ifnull(homestuff.Postcode)
                , ifnull(homestuff.City)
                , ifnull(homestuff.Country)
                , GetNumber(entry.Phonenumbers, "#work")
                , GetNumber(entry.Phonenumbers, "#work_fax")
                , ifnull(workstuff.Street)
                , ifnull(workstuff.Postcode)
                , ifnull(workstuff.City)
                , ifnull(workstuff.Country)
            
                , (ifnull(entry.ContactEntry.Birthday).Length > 0) ? DateTime.Parse(entry.ContactEntry.Birthday) : new DateTime(0)

                , entry.Id
                , entry.Updated
                , entry.Updated
            )
        );
      }

      return unifiedContactItems;
    }

    /// <summary>
    /// Returns the first address whose Rel ends with relation, otherwise a new address with four
    /// empty fields and no Rel. On a match the contact's own address object is returned, so
    /// changing the result changes the entry.
    /// </summary>
    private StructuredPostalAddress GetAddress(ExtensionCollection<StructuredPostalAddress> addresses, string relation)
    {
      var address = new StructuredPostalAddress();
      address.Street = "";
      address.Postcode = "";
      address.City = "";
      address.Country = "";
      foreach(var ad in addresses) {
        // Relations are matched by suffix, so "#home" matches any relation ending in that text.
        // The first match wins; an address with a custom label has no relation.
        if (ad.Rel != null && ad.Rel.EndsWith(relation))
        {
          address = ad;
          break;
        }
      }
      return address;
    }

    /// <summary>
    /// Returns the Value of the first number whose Rel ends with relation, or "" when none does;
    /// numbers with a null Rel (custom label) are skipped. Matching by suffix keeps fax and voice
    /// apart: a relation ending "#home_fax" does not end with "#home", so searching "#home" never
    /// picks a fax number.
    /// </summary>
    private string GetNumber(ExtensionCollection<PhoneNumber> pns, string relation)
    {
      var result = "";
      foreach (var pn in pns)
      {
        if (pn.Rel != null && pn.Rel.EndsWith(relation))
        {
          result = pn.Value;
          break;
        }
      }
      return result;
    }

    /// <summary>
    ///   Delete items
    /// </summary>
    public void ProcessDeletes(string bookName, List<UnifiedItemBase> thedeletes)
    {
      // Each item is cast to UnifiedContactItem, so any other item type throws
      // InvalidCastException. Every delete is its own request, and an exception stops the
      // remaining deletes.
      foreach (UnifiedContactItem uci in thedeletes)
      {
        var entry = FindContactItem(bookName, uci.Key);
        CWriter.Write(originprefix, "Deleting instance {0}", uci.ToString());
        _contacts.Delete(entry);
      }
    }

    /// <summary>
    /// The key must be an absolute URI or new Uri throws UriFormatException. bookName is not used,
    /// and every call fetches a fresh copy of the entry.
    /// </summary>
    private Contact FindContactItem(string bookName, string key)
    {
      return _contacts.Retrieve<Contact>(new Uri(key));
    }

    /// <summary>
    /// includeparticipants and islicensed are not used by this handler.
    /// </summary>
    protected override void CreateInstance(string bookName, UnifiedItemBase ucib, bool includeparticipants, bool islicensed)
    {
      var uci = (UnifiedContactItem)ucib;

      // Items rejected by ShouldCreateContact are logged and skipped before any request goes to
      // Google.
      if (!ShouldCreateContact(uci))
      {
        CWriter.Write(originprefix, "Ignorning instance " + uci.ToString());
        return;
      }

      CWriter.Write(originprefix, "Creating instance " + uci.ToString());
      // The group must exist: its Id becomes the new contact's group membership below. Without
      // that membership the contact would not fall inside the group filter GetItems uses.
      var group = GetGroup(bookName);

      Contact newContact = new Contact();
      newContact.Name.FamilyName = uci.LastName;
      newContact.Name.GivenName = uci.FirstName;
      var org = new Organization();
      // The organization is added only when company, department or title has non-whitespace text.
      // Trim requires these item properties to be non-null, which holds for every Trim check in
      // this class.
      if (uci.Company.Trim().Length > 0 || uci.Department.Trim().Length > 0 || uci.JobTitle.Trim().Length > 0)
      {
        org.Name = uci.Company;
        org.Department = uci.Department;
        org.Title = uci.JobTitle;
        org.Rel = ContactsRelationships.IsWork;
        org.Primary = true;
        newContact.Organizations.Add(org);
      }
      if (uci.Email.Trim().Length > 0)
      {
        var email = new EMail(uci.Email);
        email.Primary = true;
        email.Rel = ContactsRelationships.IsWork;
        newContact.Emails.Add(email);
      }
      // Each phone number is added only when non-blank, and its untrimmed value is stored.
      if (uci.Mobile.Trim().Length > 0)
      {
        var tel = new PhoneNumber(uci.Mobile);
        tel.Rel = ContactsRelationships.IsMobile;
        newContact.Phonenumbers.Add(tel);
      }
      if (uci.HomePhone.Trim().Length > 0)
      {
        var tel = new PhoneNumber(uci.HomePhone);
        tel.Rel = ContactsRelationships.IsHome;
        newContact.Phonenumbers.Add(tel);
      }
      if (uci.HomeFax.Trim().Length > 0)
      {
        var tel = new PhoneNumber(uci.HomeFax);
        tel.Rel = ContactsRelationships.IsHomeFax;
        newContact.Phonenumbers.Add(tel);
      }
      if (uci.CompanyPhone.Trim().Length > 0)
      {
        var tel = new PhoneNumber(uci.CompanyPhone);
        tel.Rel = ContactsRelationships.IsWork;
        newContact.Phonenumbers.Add(tel);
      }
      if (uci.CompanyFax.Trim().Length > 0)
      {
        var tel = new PhoneNumber(uci.CompanyFax);
        tel.Rel = ContactsRelationships.IsWorkFax;
        newContact.Phonenumbers.Add(tel);
      }
      // Home and work addresses are both added even when every field is empty. UpdateInstance, by
      // contrast, adds a missing address only when one of its fields has text.
      var homePostalAddress = new StructuredPostalAddress();
      homePostalAddress.Street = uci.HomeStreet;
      homePostalAddress.Postcode = uci.HomeZip;
      homePostalAddress.City = uci.HomeCity;
      homePostalAddress.Country = uci.HomeCountry;
      homePostalAddress.Rel = ContactsRelationships.IsHome;
      var workPostalAddress = new StructuredPostalAddress();
      workPostalAddress.Street = uci.CompanyStreet;
      workPostalAddress.Postcode = uci.CompanyZip;
      workPostalAddress.City = uci.CompanyCity;
      workPostalAddress.Country = uci.CompanyCountry;
      workPostalAddress.Rel = ContactsRelationships.IsWork;
      newContact.PostalAddresses.Add(homePostalAddress);
      newContact.PostalAddresses.Add(workPostalAddress);

      var group_membership = new GroupMembership();
      group_membership.HRef = group.Id;
      newContact.GroupMembership.Add(group_membership);

      // Only dates later than the DateTime(0) marker are written, formatted as yyyy-MM-dd, for
      // example 1980-03-07.
      if (uci.Birthday > new DateTime(0))
      {
        newContact.ContactEntry.Birthday = uci.Birthday.ToString("yyyy-MM-dd");
      }

      // The insert goes to the user's default feed; placement in the group comes only from the
      // membership set above.
      Uri feedUri = new Uri(ContactsQuery.CreateContactsUri("default"));

      _contacts.Insert(feedUri, newContact);
    }

    /// <summary>
    /// Fetches the current entry, changes the mapped fields in place and sends it back with Update.
    /// Data this class does not map, such as extra emails or custom-labelled numbers, is kept.
    /// </summary>
    protected override void UpdateInstance(string bookName, UnifiedItemBase ucib)
    {
      var uci = (UnifiedContactItem)ucib;
      CWriter.Write(originprefix, "Updating instance " + uci.ToString());
      var entry = FindContactItem(bookName, uci.Key);

      entry.Name.FamilyName = uci.LastName;
      entry.Name.GivenName = uci.FirstName;
      // When the item has no organization data, an existing organization is left as is rather than
      // cleared. If one exists, only the first is overwritten and its Primary flag stays
      // unchanged.
      if (uci.Company.Trim().Length > 0 || uci.Department.Trim().Length > 0 || uci.JobTitle.Trim().Length > 0)
      {
        if (entry.Organizations.Count > 0) {
          entry.Organizations[0].Name = uci.Company;
          entry.Organizations[0].Department = uci.Department;
          entry.Organizations[0].Title = uci.JobTitle;
          entry.Organizations[0].Rel = ContactsRelationships.IsWork;
        }
        else
        {
          var newOrg = new Organization();
          newOrg.Name = uci.Company;
          newOrg.Department = uci.Department;
          newOrg.Title = uci.JobTitle;
          newOrg.Rel = ContactsRelationships.IsWork;
          newOrg.Primary = true;
          entry.Organizations.Add(newOrg);
        }
      }
      // The first email with the work relation gets the new address. Failing that, a work email is
      // added, marked primary only if no existing email was primary. Example: emails [home,
      // primary] give a new work email with Primary false; no emails give Primary true. A blank
      // item email leaves all emails untouched.
      var exists = false;
      if (uci.Email.Trim().Length > 0)
      {
        var primarySeen = false;
        foreach (EMail email in entry.Emails)
        {
          if (email.Rel == ContactsRelationships.IsWork)
          {
            email.Address = uci.Email;
            exists = true;
            break;
          }
          primarySeen = email.Primary ? true : primarySeen;
        }
        if (!exists)
        {
          EMail newMail = new EMail(uci.Email);
          newMail.Primary = primarySeen ? false : true;
          newMail.Rel = ContactsRelationships.IsWork;
          entry.Emails.Add(newMail);
        }
      }
      // Slots 0 to 4 record whether a mobile, home, home fax, work or work fax number already
      // exists; the sixth slot is never read. The loop does not stop at a match, so every number
      // with a given relation is overwritten. A blank item value sets that number to "" instead of
      // removing it. Relations are compared here by equality, not by the suffix match GetItems
      // uses.
      var existing = new bool[6];
      foreach (PhoneNumber pn in entry.Phonenumbers)
      {
        if (pn.Rel == ContactsRelationships.IsMobile)
        {
          existing[0] = true;
          pn.Value = uci.Mobile.Trim();
        }
        if (pn.Rel == ContactsRelationships.IsHome)
        {
          existing[1] = true;
          pn.Value = uci.HomePhone.Trim();
        }
        if (pn.Rel == ContactsRelationships.IsHomeFax)
        {
          existing[2] = true;
          pn.Value = uci.HomeFax.Trim();
        }
        if (pn.Rel == ContactsRelationships.IsWork)
        {
          existing[3] = true;
          pn.Value = uci.CompanyPhone.Trim();
        }
        if (pn.Rel == ContactsRelationships.IsWorkFax)
        {
          existing[4] = true;
          pn.Value = uci.CompanyFax.Trim();
        }
      }
      // Relations not found above are added only with non-blank values, stored untrimmed, unlike
      // the trimmed overwrites above.
      if (uci.Mobile.Trim().Length > 0 && !existing[0])
      {
        var tel = new PhoneNumber(uci.Mobile);
        tel.Rel = ContactsRelationships.IsMobile;
        entry.Phonenumbers.Add(tel);
      }
      if (uci.HomePhone.Trim().Length > 0 && !existing[1])
      {
        var tel = new PhoneNumber(uci.HomePhone);
        tel.Rel = ContactsRelationships.IsHome;
        entry.Phonenumbers.Add(tel);
      }
      if (uci.HomeFax.Trim().Length > 0 && !existing[2])
      {
        var tel = new PhoneNumber(uci.HomeFax);
        tel.Rel = ContactsRelationships.IsHomeFax;
        entry.Phonenumbers.Add(tel);
      }
      if (uci.CompanyPhone.Trim().Length > 0 && !existing[3])
      {
        var tel = new PhoneNumber(uci.CompanyPhone);
        tel.Rel = ContactsRelationships.IsWork;
        entry.Phonenumbers.Add(tel);
      }
      if (uci.CompanyFax.Trim().Length > 0 && !existing[4])
      {
        var tel = new PhoneNumber(uci.CompanyFax);
        tel.Rel = ContactsRelationships.IsWorkFax;
        entry.Phonenumbers.Add(tel);
      }
      // Existing home and work addresses are overwritten even with empty strings. Missing ones are
      // added only when a field is non-empty; these checks use Length without Trim, so a field
      // holding only spaces still counts.
      var existingAddress = new bool[2];
      foreach (StructuredPostalAddress pa in entry.PostalAddresses)
      {
        if (pa.Rel == ContactsRelationships.IsHome)
        {
          existingAddress[0] = true;
          pa.Street = uci.HomeStreet;
          pa.Postcode = uci.HomeZip;
          pa.City = uci.HomeCity;
          pa.Country = uci.HomeCountry;
        }
        if (pa.Rel == ContactsRelationships.IsWork)
        {
          existingAddress[1] = true;
          pa.Street = uci.CompanyStreet;
          pa.Postcode = uci.CompanyZip;
          pa.City = uci.CompanyCity;
          pa.Country = uci.CompanyCountry;
        }
      }
      if (!existingAddress[0])
      {
        if (uci.HomeStreet.Length > 0 || uci.HomeZip.Length > 0 || uci.HomeCity.Length > 0 || uci.HomeCountry.Length > 0)
        {
          var homePostalAddress = new StructuredPostalAddress();
          homePostalAddress.Street = uci.HomeStreet;
          homePostalAddress.Postcode = uci.HomeZip;
          homePostalAddress.City = uci.HomeCity;
          homePostalAddress.Country = uci.HomeCountry;
          homePostalAddress.Rel = ContactsRelationships.IsHome;
          entry.PostalAddresses.Add(homePostalAddress);
        }
      }
      if (!existingAddress[1])
      {
        if (uci.CompanyStreet.Length > 0 || uci.CompanyZip.Length > 0 || uci.CompanyCity.Length > 0 || uci.CompanyCountry.Length > 0)
        {
          var workPostalAddress = new StructuredPostalAddress();
          workPostalAddress.Street = uci.CompanyStreet;
          workPostalAddress.Postcode = uci.CompanyZip;
          workPostalAddress.City = uci.CompanyCity;
          workPostalAddress.Country = uci.CompanyCountry;
          workPostalAddress.Rel = ContactsRelationships.IsWork;
          entry.PostalAddresses.Add(workPostalAddress);
        }
      }

      // An item carrying the DateTime(0) marker leaves any stored birthday in place rather than
      // clearing it.
      if (uci.Birthday > new DateTime(0))
      {
        entry.ContactEntry.Birthday = uci.Birthday.ToString("yyyy-MM-dd");
      }

      _contacts.Update(entry);
    }

    /// <summary>
    /// Always returns an empty list.
    /// </summary>
    public List<string> GetItemCatalog()
    {
      return new List<string>();
    }

    /// <summary>
    /// Explicit interface implementation that passes every argument unchanged to the base
    /// ProcessChanges.
    /// </summary>
    Changelist IUnifiedDataHandler.ProcessChanges(string bookName, List<UnifiedItemBase> list, bool ismaster, bool force, bool includeparticipants, bool islicensed, bool isdryrun)
    {
      return base.ProcessChanges(bookName, list, ismaster, force, includeparticipants, islicensed, isdryrun);
    }
  }
}
