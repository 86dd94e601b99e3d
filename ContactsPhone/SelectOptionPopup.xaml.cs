using System;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.JmContacts;
using System.Collections.Generic;
using ContactsPhone.ViewModel;
using ContactsPhone.DAL.Tables;

using Plugin.Messaging;
using ContactsPhone.Resources;
using Xamarin.Essentials;
using ContactsPhone.Connector;
using Plugin.SimpleLogger;

namespace ContactsPhone
{
    // Code behind for the popup that appears when the choice among several phone numbers is available
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectOptionPopup : ContentPage
    {
        long contactId;
        bool contactIdIsServerId;
        string contactTitle;
        bool call;

        private SelectOptionPopupViewModel ViewModel => BindingContext as SelectOptionPopupViewModel;

        public SelectOptionPopup(string pageTitle, List<string> options, string buttonText, long contactId, bool contactIdIsServerId, string contactTitle, bool call)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnSelectOptionPopup"));
            InitializeComponent();
            BindingContext = new SelectOptionPopupViewModel(pageTitle, options, buttonText);
            this.contactId = contactId;
            this.contactIdIsServerId = contactIdIsServerId;
            this.contactTitle = contactTitle;
            this.call = call;
            ViewModel.PageTitle = pageTitle;
        }

        // Cancel button clicked
        void OnCancelBtnClick(object sender, EventArgs ea)
        {
            Navigation.PopModalAsync();
        }

        // One of the buttons with a phone number was clicked
        async void OnSelectedButtonClick(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnSelectedButtonClick"));
            try
            {
                string phoneNr = "";
                // The phone number is read from the Label beside the clicked button in the same
                // StackLayout; if several Labels exist, the last one wins.
                foreach (View childView in (((sender as Button).Parent as StackLayout).Children))
                {
                    if (childView is Label)
                    {
                        phoneNr = (childView as Label).Text;
                    }
                }

                // A missing or empty number does nothing and the popup stays open.
                if (!string.IsNullOrEmpty(phoneNr))
                {
                    // Spaces and dashes are stripped before dialing, so "012 345-67" becomes
                    // "01234567".
                    phoneNr = phoneNr.Replace(" ", "").Replace("-", "");
                    // The dialer or SMS app is opened only after the modal is popped, so this
                    // popup is not left on top when the user returns. The await resumes on the UI
                    // thread, and a failure reaches the catch below.
                    await Navigation.PopModalAsync();
                    if (call)
                    {
                        // Automatic calendar event for direct calls, but not for sending SMS
                        CalendarEvent.CreateAndSaveHistoryEvent("Call", contactId, Strings.AutomaticallyCreatedEvent, contactIdIsServerId, contactTitle);

                        var phoneDialer = CrossMessaging.Current.PhoneDialer;
                        phoneDialer.MakePhoneCall(phoneNr, null);
                    }
                    else
                    {
                        var smsMessenger = CrossMessaging.Current.SmsMessenger;
                        // The SMS is opened with an empty body; the user writes the text.
                        smsMessenger.SendSms(phoneNr, "");
                    }
                }


                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnSelectedButtonClick"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnSelectedButtonClick"), ex);
            }
        }
    }
}
