/*
 * Runs contact searches in three modes (a simple phrase, an advanced filter form and a GPS-based
 * near-me search) and handles the per-contact context actions: open, remove, call, text, email and
 * create event. The constructor loads accounts, users and codelists from the local databases into
 * fields, and RunAdvancedSearch later uses them to turn the selected picker text back into ids.
 * Search inputs go to ContactsViewModel, which is the page's BindingContext and holds the search
 * mode, the info text and the results. Pushing an editor page sets refreshSearchOnShow, so
 * OnAppearing reruns the current search once the user returns.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Plugin.Messaging;
using Plugin.SimpleLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    public partial class ContactsPage : ContentPage
    {
        /// <summary>
        /// Reads BindingContext through an "as" cast, so it is null if BindingContext is not a
        /// ContactsViewModel. The constructor sets BindingContext before any call that uses this
        /// property.
        /// </summary>
        private ContactsViewModel ViewModel => BindingContext as ContactsViewModel;

        /// <summary>
        /// Filled by PopulatePickers. Each picker has a placeholder at index 0, so picker item i +
        /// 1 shows the Title of element i. Advanced search matches on that Title text, not on the
        /// index.
        /// </summary>
        private List<Codelist> regions;
        private List<Codelist> referrals;
        /// <summary>
        /// Supplies the names for the account autocomplete and lets RunAdvancedSearch map a typed
        /// name back to its LocalId.
        /// </summary>
        private List<AccountFull> accounts;
        private List<Codelist> states;
        /// <summary>
        /// Set just before an editor page is pushed and cleared by OnAppearing, so the search
        /// reruns once per return from the editor.
        /// </summary>
        private bool refreshSearchOnShow;
        /// <summary>
        /// Backs the owner picker. RunAdvancedSearch maps the selected UserName to its ServerId.
        /// </summary>
        private List<User> users;

        public ContactsPage()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "ContactsPage"));
            // InitializeComponent must run first, because it creates the pickers and text boxes
            // that PopulatePickers and SetupControls fill and resize.
            InitializeComponent();
            BindingContext = new ContactsViewModel();
            PopulatePickers();
            SetupControls();
            ViewModel.SwitchSearchMode(SearchMode.Simple);
        }

        protected override void OnAppearing()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnAppearing"));
            base.OnAppearing();
            // The flag is cleared before the search starts. In NearMe mode neither branch matches,
            // so nothing reruns, but the flag is still consumed.
            if (refreshSearchOnShow)
            {
                refreshSearchOnShow = false;
                if (ViewModel.SearchMode== SearchMode.Simple)
                {
                    RunSimpleSearch();
                }
                else if (ViewModel.SearchMode==SearchMode.Advanced)
                {
                    RunAdvancedSearch();
                }
            }
        }

        private void SetupControls()
        {
            // Only the autocomplete account picker gets platform-specific sizes. Any other
            // platform keeps the control's defaults.
            if (Device.OS == TargetPlatform.Android)
            {
                pckAccounts.TextSize = 18;
                pckAccounts.DropDownTextSize =10;
                pckAccounts.DropDownItemHeight = 10;
            }
            else if (Device.OS == TargetPlatform.iOS)
            {
                pckAccounts.TextSize = 24;
                pckAccounts.DropDownTextSize =18;
                pckAccounts.DropDownItemHeight = 26;
            }
        }

        private void PopulatePickers()
        {
            accounts = App.ContactsDatabase.GetAccountsFull();
            pckAccounts.AutoCompleteSource = accounts.Select(a => a.Name).ToList();
            
            pckOwner.Items.Clear();
            users = App.GeneralDatabase.GetUsers();
            // The placeholder takes index 0 in every picker. Advanced search treats SelectedIndex
            // <= 0 as "no filter".
            pckOwner.Items.Add(Strings.SelectOwner);
            foreach (var user in users)
            {
                pckOwner.Items.Add(user.UserName);
            }

            pckRegion.Items.Clear();
            // Regions and referral types both come from the "SearchTerms" codelist, split by
            // category. States are queried by codelist name alone.
            regions = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Region");
            pckRegion.Items.Add(Strings.SelectRegion);
            foreach (var region in regions)
            {
                pckRegion.Items.Add(region.Title);
            }


            pckReferral.Items.Clear();
            referrals = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Referral Type");
            pckReferral.Items.Add(Strings.SelectReferral);
            foreach (var referral in referrals)
            {
                pckReferral.Items.Add(referral.Title);
            }

            pckState.Items.Clear();
            states = App.GeneralDatabase.GetCodelistByName("State");
            pckState.Items.Add(Strings.SelectState);
            foreach (var state in states)
            {
                pckState.Items.Add(state.Title);
            }

            // Index 0 makes each picker show its placeholder, which is the same state
            // ClearBtnClicked restores.
            pckReferral.SelectedIndex = 0;
            pckRegion.SelectedIndex = 0;
            pckState.SelectedIndex = 0;
            pckOwner.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true only when a search was handed to the view model. For example, "a" (length
        /// 1) returns false and "ab" starts a search. A null Text throws, the catch logs it, and
        /// the method returns false, which the search button reports as the minimum-length message.
        /// The success path returns before the "finished" log line.
        /// </summary>
        private bool RunSimpleSearch()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "RunSimpleSearch"));
            try
            {
                var phrase = txtPhrase.Text;
                if (phrase.Length > 1)
                {
                    ViewModel.InfoText = Strings.SearchingContacts;
                    ViewModel.RunSimpleSearch(phrase);
                    return true;
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "RunSimpleSearch"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "RunSimpleSearch"), ex);
            }
            return false;
        }

        /// <summary>
        /// Returns false only when every field is empty or left on its placeholder. If an exception
        /// occurs, the method still returns true after showing its own alert, so
        /// AdvancedSearchBtnClicked hides the form in that case as well.
        /// </summary>
        private bool RunAdvancedSearch()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "RunAdvancedSearch"));
            try
            {
                // Needs an exact name match. Partially typed text matches no account, and
                // FirstOrDefault then gives 0, which counts as "no account filter".
                long accountId = accounts.Where(acc => acc.Name==pckAccounts.Text).Select(acc => acc.LocalId).FirstOrDefault();
                if (string.IsNullOrEmpty(txtCity.Text) 
                    && string.IsNullOrEmpty(txtFirstname.Text) 
                    && string.IsNullOrEmpty(txtSurname.Text) 
                    && accountId==0 
                    && pckReferral.SelectedIndex<=0 
                    && pckRegion.SelectedIndex<=0 
                    && pckState.SelectedIndex<=0 
                    && pckOwner.SelectedIndex<=0)
                {
                    return false;
                }
                // The selected picker text is looked up by Title. The placeholder normally matches
                // nothing, so FirstOrDefault yields 0. If several codelist entries share a Title,
                // the first one's ServerId wins.
                long referralid = referrals.Where(r => r.Title == pckReferral.Items[pckReferral.SelectedIndex]).Select(r => r.ServerId).FirstOrDefault();
                long regionid = regions.Where(r => r.Title == pckRegion.Items[pckRegion.SelectedIndex]).Select(r => r.ServerId).FirstOrDefault();
                // The state filter is passed as its Title text rather than an id. The placeholder
                // text is turned into an empty string, which means "any state".
                var state = pckState.Items[pckState.SelectedIndex];
                if (state == Strings.SelectState) state = "";
                // The owner is resolved by UserName. If two users share a name, the first user's
                // ServerId is used.
                long ownerid = users.Where(u => u.UserName == pckOwner.Items[pckOwner.SelectedIndex]).Select(u => u.ServerId).FirstOrDefault();

                // The info text is set before the view model runs the search, so the user sees the
                // "searching" message while it works.
                ViewModel.InfoText = Strings.SearchingContacts;
                ViewModel.RunAdvancedSearch(txtFirstname.Text, txtSurname.Text, txtCity.Text,accountId,regionid,referralid,state,ownerid);
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "RunAdvancedSearch"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "RunAdvancedSearch"), ex);
                DisplayAlert(Strings.Info, Strings.ErrorOnAdvancedSearch, Strings.OK);
            }
            return true;
        }

        /// <summary>
        /// NearmeSearchRunning blocks a second GPS request while one is in progress. The cancel
        /// flag is reset at the start so an earlier cancel does not affect this run.
        /// </summary>
        private async Task RunNearMeSearch()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "mnuNearMeClicked"));
            try
            {
                if (ViewModel.NearmeSearchRunning)
                {
                    return;
                }

                ViewModel.NearmeSearchRunning = true;
                ViewModel.NearmeSearchCancelled = false;
                // Switches to NearMe mode before the position await, so the UI changes mode
                // immediately while the position is still being fetched.
                ViewModel.SwitchSearchMode(SearchMode.NearMe);
                ViewModel.InfoText = Strings.GettingPosition;

                GpsLocatorResult result = await GpsLocator.GetPosition();
                // If the search was cancelled while the position was awaited, the result is thrown
                // away and only the cancel flag is reset.
                if (!ViewModel.NearmeSearchCancelled)
                    ProceedWithNearMeSearch(result);
                else ViewModel.NearmeSearchCancelled = false;
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "mnuNearMeClicked"), ex);
                // Cleared so the user can retry after the error.
                ViewModel.NearmeSearchRunning = false;
                await DisplayAlert(Strings.Error, Strings.ErrorSearchingNearMe, Strings.OK);
            }
        }

        /// <summary>
        /// On GpsResult.OK the view model runs the search with the position. Any other result shows
        /// a failure message and clears the running flag so the user can try again.
        /// </summary>
        private void ProceedWithNearMeSearch(GpsLocatorResult result)
        {
            if (result.Result == GpsResult.OK)
            {
                ViewModel.RunNearMeSearch(result.Position);
            }
            else
            {
                ViewModel.InfoText = Strings.FailedToGetPosition;
                ViewModel.NearmeSearchRunning = false;
            }
        }

        /// <summary>
        /// A false result from RunSimpleSearch is always reported as "too few characters", even
        /// when the real cause was an exception.
        /// </summary>
        private void SearchBtnClicked(object sender, EventArgs ea)
        {
            if (!RunSimpleSearch())
            {
                DisplayAlert(Strings.Info, Strings.SearchContactsMinChars, Strings.OK);
            }
        }

        private void mnuAddNewClick(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "AddBtnClicked"));
            try
            {
                // Passing null to ContactEditorPage opens it for a new contact. Setting the flag
                // first makes the list refresh when the editor is popped.
                refreshSearchOnShow = true;
                Navigation.PushAsync(new ContactEditorPage(null));
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "AddBtnClicked"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "AddBtnClicked"), ex);
            }
        }

        private async void mnuNearMeClicked(object sender, EventArgs ea)
        {
            // This is an async void event handler. RunNearMeSearch catches its own exceptions, so
            // none escape from here.
            await RunNearMeSearch();
        }

        private void mnuSimpleSearchClicked(object sender, EventArgs ea)
        {
            ViewModel.SwitchSearchMode(SearchMode.Simple);
        }

        private void mnuAdvancedSearchClicked(object sender, EventArgs ea)
        {
            ViewModel.SwitchSearchMode(SearchMode.Advanced);
        }

        private void OnContactDetail(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactDetail"));
            try
            {
                // The context-menu MenuItem carries the tapped ContactListItem in its
                // CommandParameter.
                var item = (ContactListItem)((MenuItem)sender).CommandParameter;
                if (item != null)
                {
                    // The full record is loaded by LocalId, converted to int because that is what
                    // the lookup takes.
                    var contactFull = App.ContactsDatabase.GetContactFull(Convert.ToInt32(item.LocalId));
                    refreshSearchOnShow = true;
                    Navigation.PushAsync(new ContactEditorPage(contactFull));
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactDetail"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactDetail"), ex);
            }
        }

        private async void OnContactRemove(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactRemove"));
            // Nothing is changed until the user confirms. Answering No returns at once.
            var confirmation = await DisplayAlert(Strings.Confirmation, Strings.ConfirmContactRemoval, Strings.Yes, Strings.No);
            if (!confirmation) return;
            var item = (ContactListItem)((MenuItem)sender).CommandParameter;
            if (item != null)
            {
                // The contact is loaded outside the try block, so a failure at this point is not
                // followed by a rollback or an error alert.
                var cf = App.ContactsDatabase.GetContactFull(Convert.ToInt32(item.LocalId));
                try
                {
                    App.ContactsDatabase.BeginTransaction();
                    // A contact that has a ServerId above 0 is soft-deleted. The contact, its
                    // addresses and its phones are all marked inactive and dirty, so the
                    // synchronizer can carry the removal to the server.
                    if (cf.ServerId != null && cf.ServerId>0)
                    {
                        // Okay, so we're removing a database contact. Set it to inactive and let the synchronizer remove it to the server.
                        cf.IsActive = 0;
                        cf.IsDirty = 1;
                        App.ContactsDatabase.SaveContactFull(cf);
                        var addresses=App.ContactsDatabase.GetContactFullAddressesByParent(cf.LocalId, true);
                        var phones=App.ContactsDatabase.GetContactFullPhonesByParent(cf.LocalId, true);

                        foreach (var address in addresses)
                        {
                            address.IsActive = 0;
                            address.IsDirty = 1;
                            App.ContactsDatabase.SaveContactFull_Address(address);
                        }
                        foreach (var phone in phones)
                        {
                            phone.IsDirty = 1;
                            phone.IsActive =0;
                            App.ContactsDatabase.SaveContactFull_Phone(phone);
                        }

                    }
                    else
                    {
                        // This contact only exists locally. Just remove it locally...
                        var localid = Convert.ToInt32(cf.LocalId);
                        // A local-only contact is deleted outright, along with its child address
                        // and phone rows, all keyed by its LocalId.
                        App.ContactsDatabase.DeleteContactFull(localid);
                        App.ContactsDatabase.DeleteContactFull_Addresses_ByParent(localid);
                        App.ContactsDatabase.DeleteContactFull_Phones_ByParent(localid);

                        // Also remove events that was connected to this contact.
                        var events = App.GeneralDatabase.GetCalendarEvents().Where(x => x.OwnerId == cf.LocalId && x.IsOwnerIdServerId == 0).ToList();
                        // The events selected are those whose OwnerId is this contact's LocalId
                        // and whose IsOwnerIdServerId flag is 0. They are removed one by one
                        // through the general database.
                        if (events.Count>0) { 
                            foreach (var ev in events)
                            {
                                App.GeneralDatabase.DeleteCalendarEvent(Convert.ToInt32(ev.LocalId));
                            }
                        }
                    }
                    // After the commit, the list is refreshed with the current phrase and a
                    // synchronization runs with false, so soft-deleted contacts reach the server.
                    App.ContactsDatabase.CommitTransaction();
                    RunSimpleSearch();
                    Connector.QuickDataSynchronizer.Instance.Synchronize(false);
                    CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactRemove"));
                }
                catch (Exception ex)
                {
                    CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactRemove"), ex);
                    // Rolls back the contact-database transaction, then shows the exception
                    // message to the user.
                    App.ContactsDatabase.RollbackTransaction();
                    await DisplayAlert(Strings.Error, string.Format(Strings.ErrorDeletingContact, ex.Message), Strings.OK);
                }
            }
        }

        private void OnContactCall(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactCall"));
            try
            {
                IPhoneCallTask phoneDialer = CrossMessaging.Current.PhoneDialer;
                // This only warns. The method goes on to load numbers and may still call
                // MakePhoneCall.
                if (!phoneDialer.CanMakePhoneCall)
                {
                    DisplayAlert(Strings.Warning, Strings.CantDialOnDevice, Strings.OK);
                }
                var item = (ContactListItem)((MenuItem)sender).CommandParameter;
                var phonenumbers = App.ContactsDatabase.GetContactFullPhonesByParent(Convert.ToInt32(item.LocalId), true);
                // The history event and popup get the ServerId when it is above 0 and the LocalId
                // otherwise. The boolean passed with it tells which kind of id it is.
                var contactid = item.ServerId > 0 ? Convert.ToInt64(item.ServerId) : item.LocalId;

                // With exactly one number, the call is placed directly. With zero or several
                // numbers, a picker popup opens instead.
                if (phonenumbers.Count == 1)
                {
                    // Spaces and hyphens are removed before dialling, so "555 12-34" becomes
                    // "5551234". A "Call" history event is saved before the dialer opens.
                    string number = phonenumbers[0].PhoneNumber.Replace(" ", "").Replace("-", "");
                    CalendarEvent.CreateAndSaveHistoryEvent("Call", contactid, Strings.AutomaticallyCreatedEvent, (item.ServerId > 0), item.Title);

                    phoneDialer.MakePhoneCall(number);
                }
                else
                {
                    // The final true asks the popup to dial. OnContactText passes false for the
                    // same popup to send a text instead.
                    Navigation.PushModalAsync(new SelectOptionPopup(Strings.SelectPhoneNumber, phonenumbers.Select(p => p.PhoneNumber).ToList(), Strings.Dial,contactid,(item.ServerId>0),item.Title,true));
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactCall"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactCall"), ex);
            }
        }

        private void OnContactText(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactText"));
            try
            {
                var smsMessenger = CrossMessaging.Current.SmsMessenger;
                // Like the call action, this only warns and then goes on to try sending.
                if (!smsMessenger.CanSendSms)
                {
                    DisplayAlert(Strings.Warning, Strings.CantSendSms, Strings.OK);
                }
                var item = (ContactListItem)((MenuItem)sender).CommandParameter;
                var phonenumbers = App.ContactsDatabase.GetContactFullPhonesByParent(Convert.ToInt32(item.LocalId), true);
                var contactid = item.ServerId > 0 ? Convert.ToInt64(item.ServerId) : item.LocalId;

                if (phonenumbers.Count == 1)
                {
                    string number = phonenumbers[0].PhoneNumber.Replace(" ", "").Replace("-", "");
                    // Sends an SMS with an empty body to the single number. No history event is
                    // saved here, unlike the call and email actions.
                    smsMessenger.SendSms(number, "");
                }
                else
                {
                    Navigation.PushModalAsync(new SelectOptionPopup(Strings.SelectPhoneNumber, phonenumbers.Select(p => p.PhoneNumber).ToList(), Strings.Text, contactid, (item.ServerId > 0), item.Title,false));
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactText"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactText"), ex);
            }
        }

        private void OnContactEmail(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactEmail"));
            try
            {
                var item = (ContactListItem)((MenuItem)sender).CommandParameter;
                var contactFull = App.ContactsDatabase.GetContactFull(Convert.ToInt32(item.LocalId));

                IEmailTask emailer = CrossMessaging.Current.EmailMessenger;
                // An "Email" history event is saved before the composer opens, using the same
                // ServerId-or-LocalId rule as calls.
                if (emailer.CanSendEmail)
                {
                    // This inner catch logs a send failure separately, so a failure here does not
                    // reach the outer method-level error log.
                    try
                    {
                        var id = item.ServerId > 0 ? Convert.ToInt64(item.ServerId) : item.LocalId;
                        CalendarEvent.CreateAndSaveHistoryEvent("Email", id, Strings.AutomaticallyCreatedEvent, (item.ServerId > 0), item.Title);

                        var email = new EmailMessageBuilder();
                        // Addresses the message to the contact's stored Email with an empty
                        // subject. The user finishes it in the platform composer.
                        email.To(contactFull.Email);
                        email.Subject("");
                        emailer.SendEmail(email.Build());
                    }
                    catch (Exception ex)
                    {
                        CrossSimpleLogger.Current.Error("Error sending email to Contact.", ex);
                    }
                }
                else
                {
                    DisplayAlert(Strings.Warning, Strings.CannotSendEmail, Strings.OK);
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactEmail"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactEmail"), ex);
            }
        }

        private void OnContactEvent(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnContactEvent"));
            try
            {
                var item = (ContactListItem)((MenuItem)sender).CommandParameter;
                var contactFull = App.ContactsDatabase.GetContactFull(Convert.ToInt32(item.LocalId));
                // Events can only be created for contacts that have a ServerId. A local-only
                // contact gets a warning instead.
                if (contactFull.ServerId==null || contactFull.ServerId == 0)
                {
                    DisplayAlert(Strings.Warning, Strings.CanCreateEventForLocalContact, Strings.OK);
                }
                else
                {
                    if (contactFull != null)
                    {
                        // Opens NewEventPage for this contact, passing true as the second
                        // argument.
                        Navigation.PushAsync(new NewEventPage(contactFull,true));
                    }
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnContactEvent"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnContactEvent"), ex);
            }
        }

        /// <summary>
        /// Runs for each list cell and removes context actions the contact cannot use. The null
        /// check reads the page's BindingContext, not the cell's.
        /// </summary>
        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnBindingContextChanged"));
            try
            {
                base.OnBindingContextChanged();
                if (BindingContext == null) return;

                // If the sender is not a TextCell, this cast throws and the outer catch logs it.
                TextCell cell = (TextCell)sender;
                if (cell != null)
                {
                    var item = cell.BindingContext as ContactListItem;
                    if (item != null) {
                        // Removal depends on the order of ContextActions, where indexes 2 and 3
                        // are the phone actions and index 4 is email. Removing from the highest
                        // index down keeps the lower indexes valid. With five actions, a contact
                        // with no email and no phone loses 4, then 3, then 2, leaving 0 and 1.
                        // Removing 2 first would move the old 3 and 4 down, so the later removals
                        // would hit the wrong actions.
                        if (!item.HasEmail)
                        {
                            cell.ContextActions.RemoveAt(4);
                        }
                        if (!item.HasPhoneNumber)
                        {
                            cell.ContextActions.RemoveAt(3);
                            cell.ContextActions.RemoveAt(2);
                        }
                    }
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnBindingContextChanged"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnBindingContextChanged"), ex);
            }
        }

        /// <summary>
        /// Restores every filter to its empty or placeholder state, clears the results and shows
        /// the search form again.
        /// </summary>
        private void ClearBtnClicked(object sender, EventArgs e)
        {
            txtCity.Text = "";
            txtFirstname.Text = "";
            txtSurname.Text = "";
            pckAccounts.Text = "";
            pckReferral.SelectedIndex = 0;
            pckRegion.SelectedIndex = 0;
            pckState.SelectedIndex = 0;
            pckOwner.SelectedIndex = 0;
            ViewModel.ContactsList = null;
            ViewModel.ShowSearchForm(true);
        }

        /// <summary>
        /// The form is hidden whenever RunAdvancedSearch returns true. That includes the exception
        /// path, where an error alert has already been shown.
        /// </summary>
        private void AdvancedSearchBtnClicked(object sender, EventArgs e)
        {
            if (!RunAdvancedSearch())
            {
                DisplayAlert(Strings.Info, Strings.AdvancedSearchInputError, Strings.OK);
            } else
            {
                ViewModel.ShowSearchForm(false);
            }
        }

        /// <summary>
        /// Shows the form again without clearing inputs, so the previous filters can be edited and
        /// rerun.
        /// </summary>
        private void FormBtnClicked(object sender, EventArgs e)
        {
            ViewModel.ShowSearchForm(true);
        }
    }
}
