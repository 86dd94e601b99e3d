/*
 * Builds a selectable list of the phone's contacts, greys out the ones whose raw device id is
 * already stored in the local contacts database, and uploads the chosen ones. The constructor sets
 * a fresh view model as the binding context and then fills it. The upload button gathers the
 * selected entries and passes them to the synchronizer. The SyncMgr handlers move progress,
 * completion and alert callbacks onto the main thread, and completion reloads the list so newly
 * uploaded contacts show as greyed. Every handler logs entry and exit and logs exceptions instead
 * of rethrowing them.
 */
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Plugin.JmContacts;
using Plugin.JmContacts.DTOs;
using Plugin.SimpleLogger;
using Syncfusion.SfAutoComplete.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class DeviceContactsPicker : ContentPage
    {
        /// <summary>
        /// Returns null if the binding context is anything other than this view model type, so each
        /// handler depends on the constructor having set it.
        /// </summary>
        DeviceContactsPickerViewModel ViewModel => BindingContext as DeviceContactsPickerViewModel;

        public DeviceContactsPicker()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(DeviceContactsPicker)));

            InitializeComponent();
            // This must be set before PopulateViewModel, because that method reaches the view
            // model through the ViewModel cast of BindingContext.
            BindingContext = new DeviceContactsPickerViewModel();
            // PopulateViewModel is async void, so the constructor returns before the list is
            // filled and its exceptions only reach the method's own catch.
            PopulateViewModel();
        }

        private async void PopulateViewModel()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(PopulateViewModel)));

            try
            {
                // A throwaway Label supplies the platform's default text colour, which becomes the
                // description colour of contacts that can still be uploaded.
                var label = new Label();
                var defaultColor = label.TextColor;
                var uploadedContacts = App.ContactsDatabase.GetContactsWithNativeDeviceId();
                // The await lets the whole device list load before any entry is built; if this or
                // the database read throws, the catch logs it and the previous DeviceContacts
                // value stays.
                var deviceContacts = await CrossJmContacts.Current.GetContacts(null, true, "");
                var viewModelContactList = new List<DeviceContact>();
                foreach (var contact in deviceContacts)
                {
                    //Check if already uploaded
                    string phone = "";
                    string email = "";
                    // Only the first phone and first email appear in the description, and a
                    // missing one leaves an empty string, so a contact with phone 555 and no email
                    // shows "555, ".
                    var firstPhone = contact.Phones.FirstOrDefault();
                    if (firstPhone != null)
                    {
                        phone = firstPhone.Number.Value;
                    }
                    var firstEmail = contact.Emails.FirstOrDefault();
                    if (firstEmail != null)
                    {
                        email = firstEmail.EmailAddress.Value;
                    }
                    bool alreadyUploaded = false;
                    // A contact counts as uploaded when any stored row's NativeDeviceId equals its
                    // RawContactId; one match is enough.
                    var isUploaded = uploadedContacts.Where(uc => uc.NativeDeviceId == contact.RawContactId);
                    if (isUploaded.Any())
                    {
                        alreadyUploaded = true;
                    }
                    // Uploaded contacts get grey title and description and Uploadable false, while
                    // the rest get a blue title and the default description colour; the title
                    // reads "Surname, FirstName".
                    var viewModelContact = new DeviceContact {
                        ContactTitle = $"{contact.Surname}, {contact.FirstName}",
                        ContactDescription = $"{phone}, {email}",
                        ContactObject = contact,
                        Uploadable = !alreadyUploaded,
                        TitleColor = alreadyUploaded ? Color.FromHex("A0A0A0") : Color.FromHex("006DF0"),
                        DescColor = alreadyUploaded ? Color.FromHex("A0A0A0") : defaultColor
                    };
                    viewModelContactList.Add(viewModelContact);
                }
                // The list is assigned once, after it is complete, so the view model receives a
                // whole new list instead of item-by-item changes.
                ViewModel.DeviceContacts = viewModelContactList;

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(PopulateViewModel)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(PopulateViewModel)), ex);
            }
        }

        private void UploadContacts_Clicked(object sender, EventArgs ea)
        {
            // This check runs before the entry log, so a call made while the database is not ready
            // produces only the alert and a warning.
            if (App.ContactsDatabaseReady == false)
            {
                DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.ContactsDatabaseNotReady, ContactsPhone.Resources.Strings.OK);
                CrossSimpleLogger.Current.Warning("Contacts Database not ready in UploadContacts.");
                return;
            }

            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(UploadContacts_Clicked)));

            try
            {
                List<Contact> selection = new List<Contact>();
                // Selection is decided by IsSelected alone, and each entry contributes its
                // original device contact object.
                foreach (var dc in ViewModel.DeviceContacts)
                {
                    if (dc.IsSelected)
                    {
                        selection.Add(dc.ContactObject);
                    }
                }
                if (selection.Count==0)
                {
                    DisplayAlert(ContactsPhone.Resources.Strings.Info, ContactsPhone.Resources.Strings.NoDeviceContactSelectedForUpload, ContactsPhone.Resources.Strings.OK);
                    return;
                }
                // Busy stays true only while the synchronous UploadContacts call runs, and the
                // finally clears it even when that call throws; the exception then goes to the
                // outer catch and the success alert is skipped.
                ViewModel.Busy = true;
                try
                {
                    QuickDataSynchronizer.Instance.UploadContacts(selection);
                    DisplayAlert(ContactsPhone.Resources.Strings.Success, ContactsPhone.Resources.Strings.DeviceContactsSyncFinished, ContactsPhone.Resources.Strings.OK);
                }
                finally
                {
                    ViewModel.Busy = false;
                }

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(UploadContacts_Clicked)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(UploadContacts_Clicked)), ex);
            }
        }

        private void SyncMgr_OnSynchronizationFinished()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(SyncMgr_OnSynchronizationFinished)));

            try
            {
                // The try covers only queuing this work on the main thread, so the finished log
                // comes before the reset runs and exceptions inside the lambda are not caught
                // here.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ViewModel.Progress = 0;
                    ViewModel.ProgressText = "";
                    // The reload recolours newly uploaded contacts. Busy is cleared right after it
                    // starts, without waiting for the async reload to finish.
                    PopulateViewModel();
                    ViewModel.Busy = false;
                });

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(SyncMgr_OnSynchronizationFinished)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(SyncMgr_OnSynchronizationFinished)), ex);
            }
        }

        private void SyncMgr_OnProgress(double i, double total)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(SyncMgr_OnProgress)));

            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Progress is a fraction, so callback 3 of 12 gives 0.25. With a total of
                    // zero, double division yields NaN or infinity rather than throwing.
                    ViewModel.Progress = i / total;
                    ViewModel.ProgressText = string.Format(ContactsPhone.Resources.Strings.ProcessingContact, i, total);
                });

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(SyncMgr_OnProgress)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(SyncMgr_OnProgress)), ex);
            }
        }

        private void SyncMgr_OnAlertRequested(string title, string message, string buttonLabel)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(SyncMgr_OnAlertRequested)));

            try
            {
                // DisplayAlert is queued on the main thread because the synchronizer may raise
                // this callback from another thread.
                Device.BeginInvokeOnMainThread(()=> {
                    DisplayAlert(title, message, buttonLabel);
                });

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(SyncMgr_OnAlertRequested)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(SyncMgr_OnAlertRequested)), ex);
            }
        }

        private void SelectAll_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(SelectAll_Clicked)));

            try
            {
                ViewModel.SelectAll();

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(SelectAll_Clicked)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(SelectAll_Clicked)), ex);
            }
        }

        private void DeselectAll_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(DeselectAll_Clicked)));

            try
            {
                ViewModel.DeselectAll();

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(DeselectAll_Clicked)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(DeselectAll_Clicked)), ex);
            }
        }
    }
}
