/*
 * Implements the cross-platform contacts interface on Android by reading and writing the system
 * contacts content provider. Reads use CursorLoader queries. GetContacts walks the RawContacts
 * table and, for each row, runs one Data-table query per kind of detail, converting Android type
 * codes into the shared DTO enums through the private mapping methods. Writes collect
 * ContentProviderOperation objects into a list and submit them together through
 * ContentResolver.ApplyBatch against the "com.android.contacts" authority. Contact updates and
 * deletes, group-membership changes and group updates first call GetContacts or GetGroups to
 * confirm the target exists, and throw EContactsException if it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.JmContacts.Abstractions;
using Plugin.JmContacts.DTOs;

using Android.Content;
using Android.Accounts;
using Android.Database;
using Android.App;
using Android.Provider;
using System.Text;

namespace Plugin.JmContacts
{
	/// <summary>
	/// Cross platform JmContacts implemenations
	/// </summary>
	public class JmContactsImplementation : IJmContacts
	{
		#region Support Methods
		#region Processing Methods
		/// <summary>
		/// Builds one text block: the caption line, then a header of column names written once
		/// while the first row is read, then one tab-separated line per row. An empty cursor yields
		/// only the caption, with no header line. The cursor is read to its end but not closed, so
		/// the caller must close it, as Export does after each call.
		/// </summary>
		private string ProcessCursor (string caption, ICursor cursor)
		{
			var dataDump = new StringBuilder ();
			int count = 0;
			dataDump.AppendLine (caption);
			// Filled only while count is zero, so the header line appears once, above the first
			// data row.
			string fields = "";

			while (cursor.MoveToNext ()) {
				if (count == 0) {
					for (int i = 0; i < cursor.ColumnCount; i++) {
						fields += cursor.GetColumnName (i).Replace ("\n", " ") + "\t";
					}
					dataDump.AppendLine (fields);
				}
				count++;

				string item = "";
				for (int i = 0; i < cursor.ColumnCount; i++) {
					// Newlines and carriage returns inside values become spaces so each row stays
					// on one output line. A null column value skips the Replace and concatenates
					// as an empty cell, so the row keeps its column alignment.
					string newStr = cursor.GetString (i);
					if (!string.IsNullOrEmpty (newStr)) {
						newStr = newStr.Replace ("\n", " ").Replace ("\r", " ");
					}
					item += newStr + "\t";
				}
				dataDump.AppendLine (item);
			}

			return dataDump.ToString ();
		}

		/// <summary>
		/// Cached column lookup: an index below zero means "not looked up yet", and any value of
		/// zero or more is returned unchanged. GetColumnIndex gives -1 for an unknown column, so a
		/// missing column is looked up again on the next call.
		/// </summary>
		private void PopulateCursorColumnIndexByName (ICursor cursor, string columnName, ref int index)
		{
			if (index > -1) { // already gotten
				return;
			}
			index = cursor.GetColumnIndex (columnName);
		}

		/// <summary>
		/// Converts the shared phone type into the Android kind that is written to the data2
		/// column. Fax becomes FaxWork, and the reverse mapping turns FaxWork back into Fax, so a
		/// fax number keeps its type through a write and a later read. Values outside the listed
		/// cases are stored as Other.
		/// </summary>
		private Android.Provider.PhoneDataKind CommonPhoneTypeToAndroidPhoneType (PhoneType commonPhoneType)
		{
			switch (commonPhoneType) {
			case PhoneType.Fax:
				return Android.Provider.PhoneDataKind.FaxWork;
			case PhoneType.Mobile:
				return Android.Provider.PhoneDataKind.Mobile;
			case PhoneType.Home:
				return Android.Provider.PhoneDataKind.Home;
			case PhoneType.Other:
				return Android.Provider.PhoneDataKind.Other;
			case PhoneType.Pager:
				return Android.Provider.PhoneDataKind.Pager;
			case PhoneType.Work:
				return Android.Provider.PhoneDataKind.Work;
			default:
				return Android.Provider.PhoneDataKind.Other;
			}
		}

		/// <summary>
		/// Used when reading the data2 column cast to PhoneDataKind. Android kinds without a case
		/// here, such as a home fax or a custom type, read back as Other.
		/// </summary>
		private PhoneType AndroidPhoneTypeToCommonPhoneType (Android.Provider.PhoneDataKind androidPhoneType)
		{
			switch (androidPhoneType) {
			case Android.Provider.PhoneDataKind.FaxWork:
				return PhoneType.Fax;
			case Android.Provider.PhoneDataKind.Mobile:
				return PhoneType.Mobile;
			case Android.Provider.PhoneDataKind.Home:
				return PhoneType.Home;
			case Android.Provider.PhoneDataKind.Pager:
				return PhoneType.Pager;
			case Android.Provider.PhoneDataKind.Work:
				return PhoneType.Work;
			default:
				return PhoneType.Other;
			}
		}

		/// <summary>
		/// Home maps to Android's Home kind; any unlisted value becomes Other.
		/// </summary>
		private Android.Provider.EmailDataKind CommonEmailTypeToAndroidEmailType (Plugin.JmContacts.DTOs.EmailType commonEmailType)
		{
			switch (commonEmailType) {
			case Plugin.JmContacts.DTOs.EmailType.Home:
				return Android.Provider.EmailDataKind.Home;
			case Plugin.JmContacts.DTOs.EmailType.Work:
				return Android.Provider.EmailDataKind.Work;
			case Plugin.JmContacts.DTOs.EmailType.Other:
				return Android.Provider.EmailDataKind.Other;
			default:
				return Android.Provider.EmailDataKind.Other;
			}
		}

		/// <summary>
		/// Android's Home kind maps back to Home; every other kind becomes Other.
		/// </summary>
		private Plugin.JmContacts.DTOs.EmailType AndroidEmailTypeToCommonEmailType (Android.Provider.EmailDataKind androidEmailType)
		{
			switch (androidEmailType) {
			case Android.Provider.EmailDataKind.Home:
				return EmailType.Home;
			case Android.Provider.EmailDataKind.Work:
				return EmailType.Work;
			default:
				return EmailType.Other;
			}
		}

		/// <summary>
		/// Produces the Android kind written to data2 of a postal-address row. Values other than
		/// Home, Work and Other fall back to Other.
		/// </summary>
		private AddressDataKind CommonAddressTypeToAndroidAddressType (Plugin.JmContacts.DTOs.AddressType commonAddressType)
		{
			switch (commonAddressType) {
			case DTOs.AddressType.Home:
				return Android.Provider.AddressDataKind.Home;
			case DTOs.AddressType.Work:
				return Android.Provider.AddressDataKind.Work;
			case DTOs.AddressType.Other:
				return Android.Provider.AddressDataKind.Other;
			default:
				return Android.Provider.AddressDataKind.Other;
			}
		}

		/// <summary>
		/// Used when reading the address type column in GetContacts. Any Android kind other than
		/// Home or Work, including custom types, reads back as Other.
		/// </summary>
		private Plugin.JmContacts.DTOs.AddressType AndroidAddresTypeToCommonAddressType (Android.Provider.AddressDataKind androidAddressType)
		{
			switch (androidAddressType) {
			case Android.Provider.AddressDataKind.Home:
				return AddressType.Home;
			case Android.Provider.AddressDataKind.Work:
				return AddressType.Work;
			default:
				return AddressType.Other;
			}
		}
		#endregion
		#region Checkers
		/// <summary>
		/// Guards membership changes by checking both ids before any write. The contact lookup
		/// passes populateMetaData false, so only the RawContacts row is queried. Blocking on
		/// Result does not wait here, because GetContacts and GetGroups both return already
		/// completed tasks. The contact is checked first, so when both ids are missing the
		/// exception names the contact id.
		/// </summary>
		private void CheckGroupAndContactIds (string rawContactId, string groupId)
		{
			var exContact = GetContacts (rawContactId, false).Result;
			if (!exContact.Any ()) {
				throw new EContactsException (string.Format ("Contact of '{0}' id does not exist.", rawContactId));
			}

			var existingGroups = GetGroups ().Result;
			// Compares against the ids of every non-deleted group across all accounts, by plain
			// string equality.
			if (!existingGroups.Where (grp => grp.GroupId == groupId).Any ()) {
				throw new EContactsException (string.Format ("Group of '{0}' id does not exist.", groupId));
			}
		}
		#endregion
		#endregion

		#region Accounts
		/// <summary>
		/// Copies each device account from AccountManager into a DTO carrying only its name and
		/// type. CreateGroup uses this list to fill in a missing account type.
		/// </summary>
		public List<Plugin.JmContacts.DTOs.Account> GetAccounts ()
		{
			Context context = Application.Context;
			var accounts = new List<Plugin.JmContacts.DTOs.Account> ();
			foreach (Android.Accounts.Account a in AccountManager.Get (context).GetAccounts()) {
				accounts.Add (new Plugin.JmContacts.DTOs.Account {
					Name = a.Name,
					Type = a.Type,
				});
			}
			return accounts;
		}
		#endregion
		/// <summary>
		/// returns a 'debug' info string - in android it returns a dump of four tables - all in a string format
		/// </summary>
		/// <returns>The export.</returns>
		public Task<string> Export ()
		{
			// Runs four unfiltered queries (all columns, no selection) over RawContacts, Contacts,
			// Data and Groups, and appends their blocks in that order. LoadInBackground is called
			// directly, so each query runs on the calling thread and the returned task is already
			// complete.
			var context = Application.Context;
			var dataDump = "";
			ICursor cursor = (ICursor)new CursorLoader (context, ContactsContract.RawContacts.ContentUri, null, null, null, null).LoadInBackground ();
			dataDump += ProcessCursor ("RawContacts", cursor);
			// Each cursor is closed before the variable is reassigned to the next table's cursor.
			cursor.Close ();

			cursor = (ICursor)new CursorLoader (context, ContactsContract.Contacts.ContentUri, null, null, null, null).LoadInBackground ();
			dataDump += ProcessCursor ("Contacts", cursor);
			cursor.Close ();

			cursor = (ICursor)new CursorLoader (context, ContactsContract.Data.ContentUri, null, null, null, null).LoadInBackground ();
			dataDump += ProcessCursor ("Data", cursor);
			cursor.Close ();

			cursor = (ICursor)new CursorLoader (context, ContactsContract.Groups.ContentUri, null, null, null, null).LoadInBackground ();
			dataDump += ProcessCursor ("Groups", cursor);
			cursor.Close ();

			return Task.FromResult (dataDump);
		}

		#region Contacts Methods

		/// <summary>
		/// Loads the stored contact with full details and uses it as the baseline for detecting
		/// removed list items. Single-valued details (name, nickname, organization, SIP) are
		/// written as updates selected by raw_contact_id and mimetype, so they change only rows
		/// that already exist. For each list (emails, phones, websites, addresses), new items are
		/// inserted, dirty items are updated by row id, and stored items missing from the new list
		/// are deleted. All operations go to the provider in one ApplyBatch call.
		/// </summary>
		public void UpdateContact (Plugin.JmContacts.DTOs.Contact contact)
		{
			var exContacts = GetContacts (contact.RawContactId).Result; // preload
			if (exContacts.Count == 0) {
				throw new EContactsException (string.Format ("Contact of {0} id does not exist.", contact.RawContactId));
			}
			var exContact = exContacts.First ();
			Context context = Application.Context;
			// Declared outside the try so the finally block can dispose whichever builder op holds
			// when the batch finishes or throws.
			ContentProviderOperation.Builder op = null;
			try {
				var ops = new List<ContentProviderOperation> ();

				// update name
				op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
				// For the name mimetype, data2, data3, data4 and data6 are the columns that
				// GetContacts reads through the StructuredName given-name, family-name, prefix and
				// suffix constants.
				op.WithValue ("mimetype", "vnd.android.cursor.item/name");
				op.WithValue ("data3", contact.Surname);
				op.WithValue ("data2", contact.FirstName);
				op.WithValue ("data4", contact.Prefix);
				op.WithValue ("data6", contact.Suffix);
				op.WithSelection ("raw_contact_id=? AND mimetype=?", new string[] { contact.RawContactId.ToString (), "vnd.android.cursor.item/name" });
				ops.Add (op.Build ());

				// update nickname
				op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
				op.WithValue ("mimetype", "vnd.android.cursor.item/nickname");
				op.WithValue ("data1", contact.Nickname);
				op.WithSelection ("raw_contact_id=? AND mimetype=?", new string[] { contact.RawContactId.ToString (), "vnd.android.cursor.item/nickname" });
				ops.Add (op.Build ());

				// update organization
				op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
				op.WithValue ("mimetype", "vnd.android.cursor.item/organization");
				op.WithValue ("data1", contact.Company);
				op.WithValue ("data4", contact.Position);
				op.WithSelection ("raw_contact_id=? AND mimetype=?", new string[] { contact.RawContactId.ToString (), "vnd.android.cursor.item/organization" });
				ops.Add (op.Build ());

				// update SIP
				op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
				op.WithValue ("data1", contact.SIP);
				op.WithSelection ("raw_contact_id=? AND mimetype=?", new string[] { contact.RawContactId.ToString (), "vnd.android.cursor.item/sip_address" });
				ops.Add (op.Build ());

				// updating emails
				foreach (var email in contact.Emails) {
					// An empty DataId marks an item that has no row yet. Because the raw contact
					// already exists, its id is written directly rather than through a back
					// reference as in InsertContact.
					if (string.IsNullOrEmpty (email.DataId)) { // it is new email
						op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
						op.WithValue ("mimetype", "vnd.android.cursor.item/email_v2");
						op.WithValue ("data2", (int)CommonEmailTypeToAndroidEmailType (email.EmailType.Value));
						op.WithValue ("data1", email.EmailAddress.Value);
						op.WithValue ("raw_contact_id", contact.RawContactId);
						ops.Add (op.Build ());
					} else if (email.IsDirty ()) {
						op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
						if (email.EmailType.IsDirty) {
							op.WithValue ("data2", (int)CommonEmailTypeToAndroidEmailType (email.EmailType.Value));
						}
						if (email.EmailAddress.IsDirty) {
							op.WithValue ("data1", email.EmailAddress.Value);
						}
						op.WithSelection ("_id=?", new string[] { email.DataId });
						ops.Add (op.Build ());
					}
				}

				// need to update removed emails
				foreach (var existingContactEmail in exContact.Emails) {
					// Deletes each stored email whose DataId matches no item in the new list. For
					// example, if stored ids are 10 and 11 and the new list holds 11 plus one item
					// with an empty id, row 10 is deleted, row 11 is updated if dirty, and the new
					// item is inserted.
					if (contact.Emails.Where ((newContactEmail) => {
						return existingContactEmail.DataId == newContactEmail.DataId;
					}).Any () == false) {
						op = ContentProviderOperation.NewDelete (ContactsContract.Data.ContentUri);
						op.WithSelection ("_id=?", new string[] { existingContactEmail.DataId });
						ops.Add (op.Build ());
					}
				}

				// updating phones
				foreach (var phone in contact.Phones) {
					// Same insert, update and delete scheme as the emails. data1 holds the number
					// and data2 holds the mapped phone kind.
					if (string.IsNullOrEmpty (phone.DataId)) { // it is new phone
						op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
						op.WithValue ("raw_contact_id", contact.RawContactId);
						op.WithValue ("mimetype", "vnd.android.cursor.item/phone_v2");
						op.WithValue ("data2", (int)CommonPhoneTypeToAndroidPhoneType (phone.PhoneType.Value));
						op.WithValue ("data1", phone.Number.Value);
						ops.Add (op.Build ());
					} else if (phone.IsDirty ()) {
						op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
						if (phone.PhoneType.IsDirty) {
							op.WithValue ("data2", (int)CommonPhoneTypeToAndroidPhoneType (phone.PhoneType.Value));
						}
						if (phone.Number.IsDirty) {
							op.WithValue ("data1", phone.Number.Value);
						}
						op.WithSelection ("_id=?", new string[] { phone.DataId });
						ops.Add (op.Build ());
					}
				}

				// need to update removed phones
				foreach (var exPhone in exContact.Phones) {
					// A stored phone whose DataId appears in no incoming phone is removed by its
					// _id.
					if (contact.Phones.Where ((newContactPhone) => {
						return exPhone.DataId == newContactPhone.DataId;
					}).Any () == false) {
						op = ContentProviderOperation.NewDelete (ContactsContract.Data.ContentUri);
						op.WithSelection ("_id=?", new string[] { exPhone.DataId });
						ops.Add (op.Build ());
					}
				}

				// update website
				foreach (var web in contact.Websites) {
					// Websites carry only a URL in data1, so an update writes data1 only when the
					// Url field is dirty.
					if (string.IsNullOrEmpty (web.DataId)) { // it is new website
						op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
						op.WithValue ("raw_contact_id", contact.RawContactId);
						op.WithValue ("mimetype", "vnd.android.cursor.item/website");
						op.WithValue ("data1", web.Url.Value);
						ops.Add (op.Build ());
					} else if (web.IsDirty ()) {
						op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
						if (web.Url.IsDirty) {
							op.WithValue ("data1", web.Url.Value);
						}
						op.WithSelection ("_id=?", new string[] { web.DataId });
						ops.Add (op.Build ());
					}
				}

				// need to update removed websites
				foreach (var exWeb in exContact.Websites) {
					// A stored website whose DataId appears in no incoming website is removed by
					// its _id.
					if (contact.Websites.Where ((newContactWeb) => {
						return exWeb.DataId == newContactWeb.DataId;
					}).Any () == false) {
						op = ContentProviderOperation.NewDelete (ContactsContract.Data.ContentUri);
						op.WithSelection ("_id=?", new string[] { exWeb.DataId });
						ops.Add (op.Build ());
					}
				}

				// update adddress
				foreach (var address in contact.Addresses) {
					// For postal addresses, data4, data7, data9 and data10 are the street, city,
					// postcode and country columns that GetContacts reads through the
					// StructuredPostal constants, and data2 is the mapped address kind.
					if (string.IsNullOrEmpty (address.DataId)) { // it is new address
						op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
						op.WithValue ("raw_contact_id", contact.RawContactId);
						op.WithValue ("mimetype", "vnd.android.cursor.item/postal-address_v2");
						op.WithValue ("data2", (int)CommonAddressTypeToAndroidAddressType (address.AddressType.Value));
						op.WithValue ("data4", address.Street.Value);
						op.WithValue ("data7", address.City.Value);
						op.WithValue ("data9", address.Postcode.Value);
						op.WithValue ("data10", address.Country.Value);
						ops.Add (op.Build ());
					} else if (address.IsDirty ()) {
						op = ContentProviderOperation.NewUpdate (ContactsContract.Data.ContentUri);
						if (address.AddressType.IsDirty) {
							op.WithValue ("data2", (int)CommonAddressTypeToAndroidAddressType (address.AddressType.Value));
						}
						if (address.Street.IsDirty) {
							op.WithValue ("data4", address.Street.Value);
						}
						if (address.City.IsDirty) {
							op.WithValue ("data7", address.City.Value);
						}
						if (address.Postcode.IsDirty) {
							op.WithValue ("data9", address.Postcode.Value);
						}
						if (address.Country.IsDirty) {
							op.WithValue ("data10", address.Country.Value);
						}
						op.WithSelection ("_id=?", new string[] { address.DataId });
						ops.Add (op.Build ());
					}
				}

				// need to update removed address
				foreach (var exAddress in exContact.Addresses) {
					// A stored address whose DataId appears in no incoming address is removed by
					// its _id.
					if (contact.Addresses.Where ((newContactAddress) => {
						return exAddress.DataId == newContactAddress.DataId;
					}).Any () == false) {
						op = ContentProviderOperation.NewDelete (ContactsContract.Data.ContentUri);
						op.WithSelection ("_id=?", new string[] { exAddress.DataId });
						ops.Add (op.Build ());
					}
				}

				// apply the operations
				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			} finally {
				// Runs whether ApplyBatch succeeds or throws, and any exception still reaches the
				// caller after the builder is disposed.
				if (op != null) {
					op.Dispose ();
				}
			}
		}

		/// <summary>
		/// Treats contactId as a raw contact id. The existence check uses GetContacts without
		/// details, and GetContacts filters on deleted=0, so an id that is unknown or already
		/// marked deleted throws EContactsException before any write.
		/// </summary>
		public void DeleteContact (string contactId)
		{
			var exContacts = GetContacts (contactId, false).Result; // preload
			if (exContacts.Count == 0) {
				throw new EContactsException (string.Format ("Contact of {0} id does not exist.", contactId));
			}

			Context context = Application.Context;
			ContentProviderOperation.Builder op = null;
			try {
				var ops = new List<ContentProviderOperation> ();

				// delete record from RawContacts table; 'cascade' will do the rest
				op = ContentProviderOperation.NewDelete (ContactsContract.RawContacts.ContentUri);
				// Selects the single RawContacts row whose _id equals the given id.
				op.WithSelection ("_id=?", new string[] { contactId });
				ops.Add (op.Build ());

				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			} finally {
				if (op != null) {
					op.Dispose ();
				}
			}
		}

		/// <summary>
		/// Builds one batch in which the RawContacts insert is operation 0 and every Data insert
		/// after it refers back to that operation. A null contact throws ArgumentNullException
		/// before the provider is touched. Every list item becomes an insert whatever its DataId,
		/// and nothing is read back, so the new raw contact id is not returned.
		/// </summary>
		public void InsertContact (Plugin.JmContacts.DTOs.Contact contact)
		{
			if (contact == null) {
				throw new ArgumentNullException (nameof (contact));
			}
			Context context = Application.Context;
			ContentProviderOperation.Builder op = null;
			try {
				var ops = new List<ContentProviderOperation> ();

				// create raw contact
				op = ContentProviderOperation.NewInsert (ContactsContract.RawContacts.ContentUri);
				// The account type and name come straight from the DTO. They decide which account
				// owns the new raw contact.
				op.WithValue ("account_type", contact.AccountType);
				op.WithValue ("account_name", contact.AccountName);
				ops.Add (op.Build ());

				// create name
				op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
				// WithValueBackReference fills raw_contact_id with the id produced by operation
				// index 0 of this same batch. This is why the RawContacts insert must stay first
				// in ops: moving it would link the details to the wrong result.
				op.WithValueBackReference ("raw_contact_id", 0);
				op.WithValue ("mimetype", "vnd.android.cursor.item/name");
				op.WithValue ("data3", contact.Surname);
				op.WithValue ("data2", contact.FirstName);
				op.WithValue ("data4", contact.Prefix);
				op.WithValue ("data6", contact.Suffix);
				op.WithValue ("data1", contact.Nickname);
				ops.Add (op.Build ());

				// create nickname
				op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
				op.WithValueBackReference ("raw_contact_id", 0);
				op.WithValue ("mimetype", "vnd.android.cursor.item/nickname");
				op.WithValue ("data1", contact.Nickname);
				ops.Add (op.Build ());

				// create organization
				op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
				op.WithValueBackReference ("raw_contact_id", 0);
				op.WithValue ("mimetype", "vnd.android.cursor.item/organization");
				op.WithValue ("data1", contact.Company);
				op.WithValue ("data4", contact.Position);
				ops.Add (op.Build ());

				// create SIP
				op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
				op.WithValueBackReference ("raw_contact_id", 0);
				op.WithValue ("mimetype", "vnd.android.cursor.item/sip_address");
				op.WithValue ("data1", contact.SIP);
				ops.Add (op.Build ());

				// create all of their phones
				foreach (var phone in contact.Phones) {
					// One Data insert per phone, each tied to the new raw contact through the same
					// back reference to operation 0.
					op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
					op.WithValueBackReference ("raw_contact_id", 0);
					op.WithValue ("mimetype", "vnd.android.cursor.item/phone_v2");
					op.WithValue ("data1", phone.Number.Value);
					op.WithValue ("data2", (int)CommonPhoneTypeToAndroidPhoneType (phone.PhoneType.Value));
					ops.Add (op.Build ());
				}

				// create all of their emails
				foreach (var email in contact.Emails) {
					// One Data insert per email. data1 holds the address and data2 holds the
					// mapped email kind.
					op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
					op.WithValueBackReference ("raw_contact_id", 0);
					op.WithValue ("mimetype", "vnd.android.cursor.item/email_v2");
					op.WithValue ("data1", email.EmailAddress.Value);
					op.WithValue ("data2", (int)CommonEmailTypeToAndroidEmailType (email.EmailType.Value));
					ops.Add (op.Build ());
				}

				// create all of their websites
				foreach (var web in contact.Websites) {
					// One Data insert per website, with the URL stored in data1.
					op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
					op.WithValueBackReference ("raw_contact_id", 0);
					op.WithValue ("mimetype", "vnd.android.cursor.item/website");
					op.WithValue ("data1", web.Url.Value);
					ops.Add (op.Build ());
				}

				// create all of their addresses
				foreach (var address in contact.Addresses) {
					// One Data insert per postal address, using the same data columns as the
					// address branch of UpdateContact.
					op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
					op.WithValueBackReference ("raw_contact_id", 0);
					op.WithValue ("mimetype", "vnd.android.cursor.item/postal-address_v2");
					op.WithValue ("data4", address.Street.Value);
					op.WithValue ("data7", address.City.Value);
					op.WithValue ("data9", address.Postcode.Value);
					op.WithValue ("data10", address.Country.Value);
					op.WithValue ("data2", (int)CommonAddressTypeToAndroidAddressType (address.AddressType.Value));
					ops.Add (op.Build ());
				}

				// apply the operations
				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			} finally {
				if (op != null) {
					op.Dispose ();
				}
			}
		}

		/// <summary>
		/// Queries non-deleted raw contacts, either all of them or the one matching rawContactId,
		/// and builds a Contact from each row's id, account name and account type. When
		/// populateMetaData is true, up to eight further Data queries fill names, nickname, SIP,
		/// organization and the four lists. With a group filter, each raw contact costs one more
		/// query. For example, 50 contacts with details and a group filter need up to 451 queries,
		/// all run on the calling thread before the completed task is returned.
		/// </summary>
		public Task<List<Plugin.JmContacts.DTOs.Contact>> GetContacts (string rawContactId = null, bool populateMetaData = true, string groupIdOnly = "")
		{
			var contacts = new List<Plugin.JmContacts.DTOs.Contact> ();
			var context = Application.Context;
			CursorLoader loader = null;

			// A null or empty rawContactId selects every non-deleted raw contact. Any other value
			// adds an _id condition, so the result holds zero or one contact.
			if (string.IsNullOrEmpty (rawContactId)) {
				// Get a list of all the contacts
				loader = new CursorLoader (
					context, 
					ContactsContract.RawContacts.ContentUri,
					new string[] { ContactsContract.RawContacts.InterfaceConsts.Id, ContactsContract.RawContacts.InterfaceConsts.AccountName, ContactsContract.RawContacts.InterfaceConsts.AccountType },
					"deleted=?",
					new string[] { "0" },
					null
				);
			} else {
				// Get a list of all the contacts
				loader = new CursorLoader (
					context, 
					ContactsContract.RawContacts.ContentUri,
					new string[] { ContactsContract.RawContacts.InterfaceConsts.Id, ContactsContract.RawContacts.InterfaceConsts.AccountName, ContactsContract.RawContacts.InterfaceConsts.AccountType },
					"deleted=? AND _id=?",
					new string[] { "0", rawContactId },
					null
				);
			}
			ICursor allRawContactsCursor = (ICursor)loader.LoadInBackground ();

			while (allRawContactsCursor.MoveToNext ()) {
				ICursor cursor = null;
				// The default empty groupIdOnly means no filtering. Otherwise a contact is kept
				// only if it has a group_membership Data row whose data1 equals the group id.
				// Without such a row, the cursor is closed and the contact is skipped.
				if (!string.IsNullOrEmpty (groupIdOnly)) {
					// Get group membership for contact
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri,
						new string[] { "data1" },
						"raw_contact_id=? AND data1=? AND mimetype=?",
						new string[] { allRawContactsCursor.GetString (0), groupIdOnly, "vnd.android.cursor.item/group_membership" },
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();
					if (cursor.Count == 0) {
						cursor.Close ();
						continue;
					}
					cursor.Close ();
				}
				// Columns 0, 1 and 2 follow the projection order above: raw contact _id, account
				// name, account type.
				var c = new Plugin.JmContacts.DTOs.Contact (allRawContactsCursor.GetString (0), allRawContactsCursor.GetString (1), allRawContactsCursor.GetString (2));

				if (populateMetaData) {
					// Get names
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.CommonDataKinds.StructuredName.GivenName, ContactsContract.CommonDataKinds.StructuredName.FamilyName, ContactsContract.CommonDataKinds.StructuredName.Prefix, ContactsContract.CommonDataKinds.StructuredName.Suffix },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.StructuredName.ContentItemType },
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();

					// Single-valued details read only the first matching row, and properties stay
					// unset when no row exists.
					if (cursor.MoveToNext ()) {
						c.FirstName = cursor.GetString (0);
						c.Surname = cursor.GetString (1);
						c.Prefix = cursor.GetString (2);
						c.Suffix = cursor.GetString (3);
					}
					cursor.Close ();


					// Get nicknames
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.CommonDataKinds.Nickname.Name },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.Nickname.ContentItemType },
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();

					if (cursor.MoveToNext ()) {
						c.Nickname = cursor.GetString (0);
					}
					cursor.Close ();

					// Get SIP
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { "data1" },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.SipAddress.ContentItemType },
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();

					if (cursor.MoveToNext ()) {
						c.SIP = cursor.GetString (0);
					}
					cursor.Close ();



					// Get Organization
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.CommonDataKinds.Organization.Company, ContactsContract.CommonDataKinds.Organization.Title },
						"raw_contact_id=? AND mimetype=?", 
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.Organization.ContentItemType }, 
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();

					if (cursor.MoveToNext ()) {
						c.Company = cursor.GetString (0);
						c.Position = cursor.GetString (1);
					}
					cursor.Close ();

					// Get phone numbers
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.Data.InterfaceConsts.Id, ContactsContract.CommonDataKinds.Phone.Number, ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Type },
						"raw_contact_id=? AND mimetype=?", 
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.Phone.ContentItemType }, 
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();
					while (cursor.MoveToNext ()) {
						// The Data row _id becomes the phone's DataId, which UpdateContact later
						// uses to tell stored phones from new ones and to target updates and
						// deletes.
						c.Phones.Add (new Plugin.JmContacts.DTOs.Phone (cursor.GetString (0), cursor.GetString (1), AndroidPhoneTypeToCommonPhoneType ((Android.Provider.PhoneDataKind)cursor.GetInt (2))));
					}
					cursor.Close ();

					// Get websites
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.Data.InterfaceConsts.Id, ContactsContract.CommonDataKinds.Website.Url },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.Website.ContentItemType }, 
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();
					while (cursor.MoveToNext ()) {
						c.Websites.Add (new Plugin.JmContacts.DTOs.Website (cursor.GetString (0), cursor.GetString (1)));
					}
					cursor.Close ();

					// Get Emails
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.Data.InterfaceConsts.Id, ContactsContract.CommonDataKinds.Email.Address, ContactsContract.CommonDataKinds.Email.InterfaceConsts.Type },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.Email.ContentItemType }, 
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();
					while (cursor.MoveToNext ()) {
						// The email type column is read as an integer and cast to EmailDataKind
						// before mapping, and column 0 supplies the DataId.
						c.Emails.Add (new Plugin.JmContacts.DTOs.Email (cursor.GetString (0), cursor.GetString (1), AndroidEmailTypeToCommonEmailType ((Android.Provider.EmailDataKind)cursor.GetInt (2))));
					}
					cursor.Close ();

					// Get Addresses
					loader = new CursorLoader (
						context, 
						ContactsContract.Data.ContentUri, 
						new String[] { ContactsContract.Data.InterfaceConsts.Id, ContactsContract.CommonDataKinds.StructuredPostal.Street, ContactsContract.CommonDataKinds.StructuredPostal.City, ContactsContract.CommonDataKinds.StructuredPostal.Postcode, ContactsContract.CommonDataKinds.StructuredPostal.Country, ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Type },
						"raw_contact_id=? AND mimetype=?",
						new String[] { c.RawContactId, ContactsContract.CommonDataKinds.StructuredPostal.ContentItemType }, 
						null
					);
					cursor = (ICursor)loader.LoadInBackground ();
					while (cursor.MoveToNext ()) {
						// Arguments follow the projection order: row id, street, city, postcode,
						// country, then the type column at index 5.
						c.Addresses.Add (new Plugin.JmContacts.DTOs.PostalAddress (cursor.GetString (0), cursor.GetString (1), cursor.GetString (2), cursor.GetString (3), cursor.GetString (4), AndroidAddresTypeToCommonAddressType ((Android.Provider.AddressDataKind)cursor.GetInt (5))));
					}
					cursor.Close ();
				}
				contacts.Add (c);
			}
			allRawContactsCursor.Close ();

			// The list is fully built before the task is created, so callers using Result never
			// block.
			return Task.FromResult (contacts);
		}
		#endregion

		#region Group methods
		/// <summary>
		/// Deletes every membership row for this raw contact and group. If the contact is not a
		/// member, the delete matches no rows and completes without error.
		/// </summary>
		public void RemoveContactFromGroup (string rawContactId, string groupId)
		{
			// The checks run before the delete below and throw to the caller.
			CheckGroupAndContactIds (rawContactId, groupId); // may throw exception

			Context context = Application.Context;
			ContentProviderOperation.Builder op = null;
			try {
				var ops = new List<ContentProviderOperation> ();

				op = ContentProviderOperation.NewDelete (ContactsContract.Data.ContentUri);
				op.WithSelection ("mimetype=? AND raw_contact_id=? AND data1=?", new String[] { ContactsContract.CommonDataKinds.GroupMembership.ContentItemType, rawContactId, groupId });
				ops.Add (op.Build ());

				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			} finally {
				if (op != null) {
					op.Dispose ();
				}
			}
		}

		/// <summary>
		/// Adds membership by inserting a group_membership Data row whose data1 holds the group id.
		/// Because the contact was checked to exist, raw_contact_id is written directly.
		/// </summary>
		public void AddContactToGroup (string rawContactId, string groupId)
		{
			// The checks run before the membership insert below and throw to the caller.
			CheckGroupAndContactIds (rawContactId, groupId); // may throw exception

			Context context = Application.Context;
			ContentProviderOperation.Builder op = null;
			try {
				var ops = new List<ContentProviderOperation> ();

				op = ContentProviderOperation.NewInsert (ContactsContract.Data.ContentUri);
				op.WithValue ("mimetype", ContactsContract.CommonDataKinds.GroupMembership.ContentItemType);
				op.WithValue ("data1", groupId);
				op.WithValue ("raw_contact_id", rawContactId);
				ops.Add (op.Build ());

				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			} finally {
				if (op != null) {
					op.Dispose ();
				}
			}
		}

		/// <summary>
		/// Explicit interface implementation, so it can be called only through an IJmContacts
		/// reference. Account names are compared case-insensitively, and when the caller gives no
		/// account type, the type of the first matching device account is used. A title that
		/// matches any non-deleted group, ignoring case, throws EContactsException before the
		/// insert.
		/// </summary>
		async Task<int> IJmContacts.CreateGroup (string groupName, string accountName, string accountType)
		{			
			// do check to see if the account is valid
			var existingAccount = GetAccounts ().Where (acc => acc.Name.ToLower () == accountName.ToLower ());
			if (existingAccount.Any () && string.IsNullOrEmpty (accountType)) {
				accountType = existingAccount.First ().Type;
			}

			var existingGroups = await GetGroups ();
			if (existingGroups.Where ((exGroup) => {
				return string.Compare (exGroup.Title, groupName, true) == 0;
			}).Any ()) {
				throw new EContactsException (string.Format ("Group '{0}' already exists.", groupName));
			}

			Context context = Application.Context;
			using (ContentProviderOperation.Builder op = ContentProviderOperation.NewInsert (ContactsContract.Groups.ContentUri)) {
				var ops = new List<ContentProviderOperation> ();
				op.WithValue ("title", groupName);
				op.WithValue ("account_type", accountType);
				op.WithValue ("account_name", accountName);
				ops.Add (op.Build ());

				var results = context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
				if (results.Length > 0) {
					// The new group's id is the last segment of the inserted row's URI. For
					// example, a URI ending in groups/42 returns 42, and an empty result array
					// returns -1.
					return Convert.ToInt32 (results [0].Uri.LastPathSegment);
				} else {
					return -1;
				}
			}
		}

		/// <summary>
		/// Validates before writing: the GroupId must belong to a non-deleted group, and no other
		/// group may already use the title. The update then sets the title and the favorites flag
		/// on the row with that _id.
		/// </summary>
		public void UpdateGroup (Plugin.JmContacts.DTOs.Group theGroup)
		{
			if (theGroup == null) {
				throw new ArgumentNullException (nameof (theGroup));
			}

			var existingGroups = GetGroups ().Result;
			if (existingGroups.Where ((exGroup) => {
				return exGroup.GroupId == theGroup.GroupId;
			}).Any () == false) {
				throw new EContactsException (string.Format ("Group of {0} id does not exist.", theGroup.GroupId));
			}
			// The group being updated is excluded from the title check, so renaming it to a
			// different case of its own title passes. For example, with groups 1 "Family" and 2
			// "Work", renaming group 2 to "family" throws, while renaming group 1 to "FAMILY"
			// succeeds.
			if (existingGroups.Where ((exGroup) => {
				return string.Compare (exGroup.Title, theGroup.Title, true) == 0 && exGroup.GroupId != theGroup.GroupId;
			}).Any ()) {
				throw new EContactsException (string.Format ("Group '{0}' already exists.", theGroup.Title));
			}

			Context context = Application.Context;
			using (ContentProviderOperation.Builder op = ContentProviderOperation.NewUpdate (ContactsContract.Groups.ContentUri)) {
				var ops = new List<ContentProviderOperation> ();
				op.WithValue ("title", theGroup.Title);
				// The provider stores the favorites flag as an integer, so the boolean is written
				// as 1 or 0.
				op.WithValue ("favorites", theGroup.IsFavoritesGroup ? 1 : 0);
				op.WithSelection ("_id=?", new string[] { theGroup.GroupId });
				ops.Add (op.Build ());

				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			}
		}

		/// <summary>
		/// A null or empty id throws ArgumentNullException. No existence check is made, so an
		/// unknown id deletes no rows and raises no error.
		/// </summary>
		public void DeleteGroup (string groupId)
		{
			if (string.IsNullOrEmpty (groupId)) {
				throw new ArgumentNullException (nameof (groupId));
			}

			Context context = Application.Context;
			using (ContentProviderOperation.Builder op = ContentProviderOperation.NewDelete (ContactsContract.Groups.ContentUri)) {
				var ops = new List<ContentProviderOperation> ();
				op.WithSelection ("_id=?", new string[] { groupId });
				ops.Add (op.Build ());

				context.ContentResolver.ApplyBatch ("com.android.contacts", ops);
			}
		}

		/// <summary>
		/// Reads all non-deleted groups from every account. The Group constructor takes id, account
		/// name, read-only flag (column 4), favorites flag (column 3), title and account type, so
		/// its argument order differs from the projection order. A flag counts as true only when
		/// its column holds exactly 1.
		/// </summary>
		public Task<List<Group>> GetGroups ()
		{
			var groups = new List<Group> ();
			CursorLoader loader = new CursorLoader (
				Application.Context,
				ContactsContract.Groups.ContentUri,
				new String[] { 
					ContactsContract.Groups.InterfaceConsts.Id, 
					ContactsContract.Groups.InterfaceConsts.AccountName, 
					ContactsContract.Groups.InterfaceConsts.Title, 
					ContactsContract.Groups.InterfaceConsts.Favorites,
					ContactsContract.Groups.InterfaceConsts.GroupIsReadOnly,
					ContactsContract.Groups.InterfaceConsts.AccountType
				},
				"deleted=?",
				new String[] { "0" },
				null
			);
			ICursor groupsCursor = (ICursor)loader.LoadInBackground ();
			while (groupsCursor.MoveToNext ()) {
				groups.Add (new Group (
					groupsCursor.GetString (0),
					groupsCursor.GetString (1),
					groupsCursor.GetInt (4) == 1,
					groupsCursor.GetInt (3) == 1,
					groupsCursor.GetString (2),
					groupsCursor.GetString (5)
				));
			}
			groupsCursor.Close ();

			return Task.FromResult (groups);
		}
		#endregion
	}
}
