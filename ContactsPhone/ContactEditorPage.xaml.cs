/*
 * Edits a contact in a tabbed page whose basics, schedule and history tabs share one view model
 * and each receive the optional contact. Saving validates the basics tab, writes it inside a
 * database transaction, starts a synchronization and closes the page. Any exception rolls back and
 * shows an alert. A small type holds a display title taken from a username or a User.
 */
using System;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using Xamarin.Forms;

namespace ContactsPhone
{
	public partial class ContactEditorPage : TabbedPage
	{
		private ContactEditorViewModel ViewModel => BindingContext as ContactEditorViewModel;

		public ContactEditorPage(ContactFull theContact = null)
		{
			CrossSimpleLogger.Current.Debug("ContactEditorPage entered.");

			InitializeComponent();

			BindingContext = new ContactEditorViewModel();

			pageBasics.BindingContext = ViewModel;
			pageBasics.SetupPage(theContact);

			pageSchedule.BindingContext = ViewModel;
			pageSchedule.LoadContactEvents(theContact);

			pageHistory.BindingContext = ViewModel;
			pageHistory.LoadContactEvents(theContact);
		}

		void mnuSaveClicked(object sender, EventArgs e)
		{
			// IsBusy blocks a second save while one runs; the finally block clears it on every
			// exit, including the return after failed validation.
			if (ViewModel.IsBusy)
			{
				return;
			}

			ViewModel.IsBusy = true;

			try
			{
				if (!pageBasics.Validate())
				{
					CurrentPage = pageBasics;

					return;
				}

				App.ContactsDatabase.BeginTransaction();

				pageBasics.Save();

				App.ContactsDatabase.CommitTransaction();

				QuickDataSynchronizer.Instance.Synchronize(false);

				Navigation.PopAsync();
			}
			catch (Exception exception)
			{
				CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, nameof(mnuSaveClicked)), exception);

				// Undoes whatever pageBasics.Save wrote before the exception.
				App.ContactsDatabase.RollbackTransaction();

				DisplayAlert(Strings.Error, string.Format(Strings.ErrorSavingContact, exception.Message), Strings.OK);
			}
			finally
			{
				ViewModel.IsBusy = false;
			}
		}

		void mnuCancelClicked(object sender, EventArgs e)
		{
			if (ViewModel.IsBusy)
			{
				return;
			}

			Navigation.PopAsync();
		}
	}

	public class OwnerUser
	{
		public string Title { get; set; }

		public static OwnerUser FromString(string username) => new OwnerUser { Title = username };

		public static OwnerUser FromUserObject(User theUser) => new OwnerUser { Title = theUser.UserName };
	}
}
