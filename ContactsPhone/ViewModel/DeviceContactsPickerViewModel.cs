/*
 * Backs a picker over device contacts, shown as DeviceContact rows with selection and upload
 * flags, along with progress and busy state for a long operation. Bulk selection builds a new list
 * from the same rows and sets DeviceContacts again, so bindings get one change notification.
 */
using Plugin.JmContacts.DTOs;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ContactsPhone.ViewModel
{
    /// <summary>
    /// One picker row. It raises no property notifications, so changes to its fields reach the view
    /// only when the list is set again.
    /// </summary>
    public class DeviceContact
    {
        public string ContactTitle { get; set; }
        public string ContactDescription { get; set; }
        public bool IsSelected { get; set; }
        public bool Uploadable { get; set; }
        public Contact ContactObject { get; set; }
        public Color TitleColor { get; set; }
        public Color DescColor { get; set; }
    }

    public class DeviceContactsPickerViewModel : BaseViewModel
    {
        private List<DeviceContact> deviceContacts;
        public List<DeviceContact> DeviceContacts
        {
            get => deviceContacts; set
            {
                deviceContacts = value;
                OnPropertyChanged("DeviceContacts");
            }
        }

        /// <summary>
        /// Only Uploadable rows become selected; the other rows keep the IsSelected they had. The
        /// same row objects go into a new list, so the setter gets a new reference and notifies.
        /// DeviceContacts must be set before this is called.
        /// </summary>
        public void SelectAll()
        {
            var contacts = DeviceContacts;
            var newContacts = new List<DeviceContact>();
            foreach (var contact in contacts)
            {
                newContacts.Add(contact);
                if (contact.Uploadable)
                {
                    contact.IsSelected = true;
                }
            }
            DeviceContacts = newContacts;
        }

        /// <summary>
        /// Unlike SelectAll, this clears every row whether or not it is Uploadable, and
        /// DeviceContacts must likewise be set first.
        /// </summary>
        public void DeselectAll()
        {
            var contacts = DeviceContacts;
            var newContacts = new List<DeviceContact>();
            foreach (var contact in contacts)
            {
                newContacts.Add(contact);
                contact.IsSelected = false;
            }
            DeviceContacts = newContacts;
        }

        private double progress;
        public double Progress
        {
            get => progress; set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private string progressText;
        public string ProgressText
        {
            get => progressText; set
            {
                progressText = value;
                OnPropertyChanged("ProgressText");
            }
        }

        private bool busy;
        public bool Busy
        {
            get => busy; set
            {
                busy = value;
                OnPropertyChanged("Busy");
                OnPropertyChanged("NotBusy");
            }
        }

        /// <summary>
        /// Derived from busy; the Busy setter raises the notification for this property.
        /// </summary>
        public bool NotBusy
        {
            get => !busy;
        }
    }
}
