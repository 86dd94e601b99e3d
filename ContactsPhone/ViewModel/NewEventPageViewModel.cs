/*
 * Holds the state of an event page: history and schedule toggles, create-versus-edit mode, a busy
 * flag, and the contact selection with its validity icon. Several properties are derived from
 * others, so a setter also raises the notifications of the values that depend on it. For example,
 * ScheduleToggled and InCreateMode both refresh EditingScheduledEvent, and SelectedContacts
 * refreshes ContactsPickerHeight.
 */
using System;
using System.Collections.Generic;

namespace ContactsPhone.ViewModel
{
    class NewEventPageViewModel : BaseViewModel
    {
        private bool historyToggled;
        public bool HistoryToggled
        {
            get => historyToggled; set
            {
                historyToggled = value;
                OnPropertyChanged("HistoryToggled");
            }
        }

        private bool scheduleToggled;
        public bool ScheduleToggled
        {
            get => scheduleToggled; set
            {
                scheduleToggled = value;
                OnPropertyChanged("ScheduleToggled");
                OnPropertyChanged("EditingScheduledEvent");
            }
        }

        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy; set
            {
                isBusy = value;
                OnPropertyChanged("IsBusy");
                OnPropertyChanged("NotBusy");
            }
        }

        public bool NotBusy { get => !isBusy; }

        bool inCreateMode;
        public bool InCreateMode
        {
            get => inCreateMode;
            set
            {
                inCreateMode = value;
                OnPropertyChanged("InCreateMode");
                OnPropertyChanged("EditingScheduledEvent");
            }
        }

        /// <summary>
        /// True only when the page is not in create mode and the schedule toggle is on.
        /// </summary>
        public bool EditingScheduledEvent { get => !inCreateMode && scheduleToggled; }

        List<ContactAccountSelection> selectedContacts;
        public List<ContactAccountSelection> SelectedContacts
        {
            get => selectedContacts; set
            {
                selectedContacts = value;
                OnPropertyChanged("SelectedContacts");
                OnPropertyChanged("ContactsPickerHeight");
            }
        }

        /// <summary>
        /// Gives 40 for each selected contact, capped at 240 from six contacts up. Three contacts
        /// give 120, six or more give 240, and null or an empty list gives 0.
        /// </summary>
        public int ContactsPickerHeight
        {
            get
            {
                if (selectedContacts == null)
                {
                    return 0;
                }
                else
                {
                    if (selectedContacts.Count >= 6)
                    {
                        return 240;
                    }
                    else
                    {
                        return Convert.ToInt32(selectedContacts.Count * 40);
                    }
                }
            }
        }

        private string contactText;
        public string ContactText
        {
            get => contactText; set
            {
                contactText = value;
                OnPropertyChanged("ContactText");
            }
        }

        private bool isContactValid;
        /// <summary>
        /// The setter raises only ContactValidImgSource, the value that depends on it, and not
        /// IsContactValid.
        /// </summary>
        public bool IsContactValid
        {
            get => isContactValid; set
            {
                isContactValid = value;
                OnPropertyChanged("ContactValidImgSource");
            }
        }

        private ContactAccountSelection selectedContact;
        public ContactAccountSelection SelectedContact
        {
            get => selectedContact;
            // Assigning a contact copies its Title into ContactText and marks the contact valid.
            // Assigning null clears the text and marks it invalid, which switches the icon to
            // error.png.
            set
            {
                selectedContact = value;
                if (selectedContact != null)
                {
                    ContactText = selectedContact.Title;
                }
                else
                {
                    ContactText = "";
                }
                IsContactValid = selectedContact != null;
            }
        }

        public NewEventPageViewModel()
        {
            // The fields are set directly, so no notifications fire during construction; the page
            // starts in create mode with the contact section collapsed.
            expandContact = false;
            inCreateMode = true;
        }

        public string ContactValidImgSource
        {
            get
            {
                if (isContactValid)
                {
                    return "success.png";
                }
                else
                {
                    return "error.png";
                }
            }
        }

        private bool expandContact;
        public bool ExpandContact
        {
            get => expandContact; set
            {
                expandContact = value;
                OnPropertyChanged("ExpandContact");
            }
        }

    }
}
