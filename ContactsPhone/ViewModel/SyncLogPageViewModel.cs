/*
 * Holds the sync log entries for display; each SyncLogItem is a stored SyncLog row with its
 * EventDate also available as formatted text for binding.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using System.Collections.Generic;

namespace ContactsPhone.ViewModel
{
    public class SyncLogItem : SyncLog
    {
        public string EventDateStr => Utilities.DateTimeToSlashed_MMDDHHSS(EventDate);
    }

    public class SyncLogPageViewModel : BaseViewModel
    {
        private List<SyncLogItem> items;
        public List<SyncLogItem> Items
        {
            get => items;
            set
            {
                items = value;
                OnPropertyChanged("Items");
            }
        }
    }
}
