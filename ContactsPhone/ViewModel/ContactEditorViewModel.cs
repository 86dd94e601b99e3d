/*
 * Backs the contact editor: it holds the contact being edited, its lists of regions, referrals and
 * mailings, its owners text, its history and scheduled communications with their loading and error
 * states, and image names used as validation marks. Each property with a backing field raises its
 * own change, and the setters of source properties also announce the derived flags:
 * CreateEventsPossible, the error-visible flags and NotBusy. Selecting a search term publishes a
 * MessagingCenter message instead of a property change.
 */
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ContactsPhone.ViewModel
{
    public class ContactEditorViewModel:BaseViewModel
    {
        /// <summary>
        /// Starts as "" rather than null.
        /// </summary>
        string owners = "";

        ContactFull contact;
        public ContactFull Contact
        {
            get { return contact; }
            set
            {
                contact = value;
                OnPropertyChanged("Contact");
                // CreateEventsPossible is derived from the contact, so replacing the contact must
                // announce it too.
                OnPropertyChanged("CreateEventsPossible");
            }
        }

        /// <summary>
        /// Plain auto-property: assigning a new list raises no change notification. The same holds
        /// for ContactAddresses.
        /// </summary>
        public List<ContactFull_Phone> ContactPhones { get; set; }

        public List<ContactFull_Address> ContactAddresses { get; set; }


        List<ContactEditorSearchTerm> regions;
        public List<ContactEditorSearchTerm> Regions
        {
            get { return regions; }
            set 
            { 
                regions = value;
                OnPropertyChanged("Regions");
            }
        }

        List<ContactEditorSearchTerm> referrals;
        public List<ContactEditorSearchTerm> Referrals
        {
            get { return referrals; }
            set
            {
                referrals = value;
                OnPropertyChanged("Referrals");
            }
        }

        List<ContactEditorSearchTerm> mailings;
        public List<ContactEditorSearchTerm> Mailings
        {
            get { return mailings; }
            set
            {
                mailings = value;
                OnPropertyChanged("Mailings");
            }
        }

        public string Owners
        {
            get { return owners; }
            set 
            { 
                owners = value;
                OnPropertyChanged("Owners");
            }
        }

        List<ContactCommunicationHistoryDisplay> historyEvents;
        public List<ContactCommunicationHistoryDisplay> HistoryEvents
        {
            get { return historyEvents; }
            set
            {
                historyEvents = value;
                OnPropertyChanged("HistoryEvents");
            }
        }

        public bool CreateEventsPossible
        {
            // True only when a contact is set and its LocalId is positive. A null contact or a
            // LocalId of 0 gives false.
            get { return this.Contact != null && this.Contact.LocalId > 0; }
        }

        bool loadingHistoryEvents;
        public bool LoadingHistoryEvents
        {
            get { return loadingHistoryEvents; }
            set
            {
                loadingHistoryEvents = value;
                OnPropertyChanged("LoadingHistoryEvents");
            }
        }

        string historyErrorMessage;
        public string HistoryErrorMessage
        {
            get { return historyErrorMessage; }
            set 
            { 
                historyErrorMessage = value;
                OnPropertyChanged("HistoryErrorMessage");
                // The visibility flag depends on the message, so both names are raised together.
                OnPropertyChanged("HistoryErrorMessageVisible");
            }
        }

        public bool HistoryErrorMessageVisible
        {
            // Visible for any non-empty message. Null or "" hides it.
            get { return !String.IsNullOrEmpty(historyErrorMessage); }
        }

        List<ContactCommunicationScheduleDisplay> scheduledEvents;
        public List<ContactCommunicationScheduleDisplay> ScheduledEvents
        {
            get { return scheduledEvents; }
            set
            {
                scheduledEvents = value;
                OnPropertyChanged("ScheduledEvents");
            }
        }

        bool loadingScheduledEvents;
        public bool LoadingScheduledEvents
        {
            get { return loadingScheduledEvents; }
            set
            {
                loadingScheduledEvents = value;
                OnPropertyChanged("LoadingScheduledEvents");
            }
        }

        string scheduledErrorMessage;
        public string ScheduledErrorMessage
        {
            get { return scheduledErrorMessage; }
            set
            {
                scheduledErrorMessage = value;
                OnPropertyChanged("ScheduledErrorMessage");
                OnPropertyChanged("ScheduledErrorMessageVisible");
            }
        }

        public bool ScheduledErrorMessageVisible
        {
            // Same rule as the history error: shown only for a non-empty message.
            get { return !String.IsNullOrEmpty(scheduledErrorMessage); }
        }

        /// <summary>
        /// Holds an image name for the phones validation mark. The other validator image properties
        /// work the same way.
        /// </summary>
        string phonesValidatorImage;
        public string PhonesValidatorImage
        {
            get { return phonesValidatorImage; }
            set
            {
                phonesValidatorImage = value;
                OnPropertyChanged("PhonesValidatorImage");
            }
        }

        string addressesValidatorImage;
        public string AddressesValidatorImage
        {
            get { return addressesValidatorImage; }
            set
            {
                addressesValidatorImage = value;
                OnPropertyChanged("AddressesValidatorImage");
            }
        }

        string ownersValidatorImage;
        public string OwnersValidatorImage
        {
            get { return ownersValidatorImage; }
            set
            {
                ownersValidatorImage = value;
                OnPropertyChanged("OwnersValidatorImage");
            }
        }

        string regionsValidatorImage;
        public string RegionsValidatorImage
        {
            get { return regionsValidatorImage; }
            set
            {
                regionsValidatorImage = value;
                OnPropertyChanged("RegionsValidatorImage");
            }
        }

        string referralsValidatorImage;
        public string ReferralsValidatorImage
        {
            get { return referralsValidatorImage; }
            set
            {
                referralsValidatorImage = value;
                OnPropertyChanged("ReferralsValidatorImage");
            }
        }

        public void DrawContact()
        {
            // Re-announces the current contact without replacing it, so bindings read it again
            // after its fields were changed in place.
            OnPropertyChanged("Contact");
        }

        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged("IsBusy");
                // NotBusy is the negation of isBusy, so both names change together.
                OnPropertyChanged("NotBusy");
            }
        }

        public bool NotBusy
        {
            get { return !isBusy; }
        }
    }

    /// <summary>
    /// One selectable term, such as a region, referral or mailing, in the editor's term lists.
    /// </summary>
    public class ContactEditorSearchTerm
    {
        bool isSelected;

        public string TermName { get; set; }
        public bool IsSelected
        {
            get { return this.isSelected; }
            set 
            { 
                this.isSelected = value;
                // The message is sent on every assignment, even when the value does not change. It
                // is sent with the object type parameter, so subscribers must subscribe with that
                // type parameter to receive it.
                MessagingCenter.Send<object>(this, "SearchTermSelectionChanged");
            }
        }
        public long ServerId { get; set; }
    }
}
