/*
 * Runs the contact search screen in three modes: a simple phrase search, an advanced field filter
 * and a near-me search by distance. Each search reads rows from App.ContactsDatabase and ends in
 * DisplaySearchResults, which groups the rows by last-name letter into ContactsList and sets
 * InfoText. SwitchSearchMode resets the form and results, and when it leaves near-me mode it
 * raises a cancel flag that RunNearMeSearch checks between its steps. The cancel and running flags
 * share one lock.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;

namespace ContactsPhone.ViewModel
{
    public class ContactsViewModel : BaseViewModel
    {
        private SearchMode _searchMode;
        /// <summary>
        /// Every assignment, even of the same mode, raises the three visibility notifications,
        /// shows the search form and clears the current results, so old results never stay on
        /// screen after a switch.
        /// </summary>
        private SearchMode searchMode
        {
            get => _searchMode; set
            {
                _searchMode = value;
                OnPropertyChanged("SimpleSearchVisible");
                OnPropertyChanged("AdvancedSearchVisible");
                OnPropertyChanged("NearmeSearchVisible");
                SearchFormVisible = true;
                ContactsList = null;
            }
        }

        /// <summary>
        /// Read-only for bindings; the setter raises no notification under this name, only under
        /// the three *Visible names.
        /// </summary>
        public SearchMode SearchMode
        {
            get { return searchMode; }
        }

        public bool AdvancedSearchVisible
        {
            get => _searchMode == SearchMode.Advanced;
        }

        public bool SimpleSearchVisible
        {
            get => _searchMode == SearchMode.Simple;
        }

        public bool NearmeSearchVisible
        {
            get => _searchMode == SearchMode.NearMe;
        }

        private bool searchFormVisible = true;
        public bool SearchFormVisible
        {
            get => searchFormVisible; set
            {
                searchFormVisible = value;
                OnPropertyChanged("SearchFormVisible");
            }
        }

        private string infoText;
        public string InfoText
        {
            get => infoText; set
            {
                infoText = value;
                OnPropertyChanged("InfoText");
            }
        }

        /// <summary>
        /// Both near-me flag properties take this lock in their getters and setters, so the flags
        /// can be read and written from more than one thread.
        /// </summary>
        private volatile object lockobject = new object();

        public ContactsViewModel()
        {
            // Goes through the private setter so the first mode also raises the visibility
            // notifications and starts with a visible, empty form.
            searchMode = SearchMode.Simple;

        }

        private List<ContatsListViewGroup> contactsList;
        public List<ContatsListViewGroup> ContactsList
        {
            get => contactsList;
            set
            {
                contactsList = value;
                OnPropertyChanged("ContactsList");
            }
        }

        public List<string> AccountsList;

        #region Nearme search variables
        bool nearmeSearchCancelled;
        /// <summary>
        /// Setting true also clears NearmeSearchRunning while holding the same lock, so both flags
        /// change together. The flag stays set until the finally block of a RunNearMeSearch call
        /// resets it.
        /// </summary>
        public bool NearmeSearchCancelled
        {
            get
            {
                lock (lockobject)
                {
                    return nearmeSearchCancelled;
                }
            }
            set
            {
                lock (lockobject)
                {
                    nearmeSearchCancelled = value;
                    if (value == true)
                    {
                        NearmeSearchRunning = false;
                    }
                }
            }
        }

        bool nearmeSearchRunning;
        public bool NearmeSearchRunning
        {
            get
            {
                lock (lockobject)
                {
                    return nearmeSearchRunning;
                }
            }
            set
            {
                lock (lockobject)
                {
                    nearmeSearchRunning = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts a new group whenever a row's letter differs from the previous row's, so input
        /// order decides the grouping. "Adams", "Allen", "Baker" give groups A (2) and B (1); in
        /// distance order "Adams", "Baker", "Allen" give A, B and a second A.
        /// </summary>
        private void DisplaySearchResults(List<ContactFullWithPhonesCnt> found)
        {
            Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, nameof(DisplaySearchResults)));
            List<ContatsListViewGroup> items = new List<ContatsListViewGroup>();
            ContatsListViewGroup currentLetter = null;
            foreach (ContactFullWithPhonesCnt item in found)
            {
                // A contact with a null or empty last name goes under "#".
                string startChar = "#";
                if (!string.IsNullOrEmpty(item.LastName))
                {
                    startChar = item.LastName[0].ToString().ToUpper();
                }
                if (currentLetter == null || startChar != currentLetter.Key)
                {
                    currentLetter = new ContatsListViewGroup(startChar, null);
                    items.Add(currentLetter);
                }
                currentLetter.Add(new ContactListItem()
                {
                    Title = string.Format("{0}, {1}", item.LastName, item.FirstName),
                    LocalId = item.LocalId,
                    ServerId = item.ServerId,
                    HasEmail = !string.IsNullOrEmpty(item.Email),
                    HasPhoneNumber = item.PhonesCnt > 0
                });
            }

            // Replacing the whole list raises one ContactsList notification. An empty result shows
            // the no-contact text, and any other result clears InfoText.
            ContactsList = items;
            if (ContactsList.Count == 0)
            {
                InfoText = Strings.NoContactFound;
            }
            else
            {
                InfoText = "";
            }
            Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, nameof(DisplaySearchResults)));
        }

        public void RunSimpleSearch(string phrase)
        {
            // A phrase of zero or one character is ignored, and the previous results and InfoText
            // stay as they were.
            if (phrase.Length > 1)
            {
                var foundList = App.ContactsDatabase.GetContactsContaining(phrase);
                DisplaySearchResults(foundList);
            }
        }

        public void RunAdvancedSearch(string firstname, string surname, string city, long accountLocalId, long regionServerId, long referralServerId, string stateName, long ownerId)
        {
            // The filters pass unchanged to the database query.
            var foundList = App.ContactsDatabase.GetContactsAdvanced(firstname, surname, city, accountLocalId, regionServerId, referralServerId, stateName, ownerId);
            DisplaySearchResults(foundList);
        }

        public void SwitchSearchMode(SearchMode targetMode)
        {
            searchMode = targetMode;
            InfoText = "";
            // Leaving near-me mode cancels a near-me search that is still running. Switching into
            // near-me mode leaves the flag as it is.
            if (targetMode != SearchMode.NearMe)
            {
                NearmeSearchCancelled = true;
            }
        }

        public void ShowSearchForm(bool doShow)
        {
            SearchFormVisible = doShow;
        }

        /// <summary>
        /// Loads every contact that has a location and keeps those at or below the stored distance
        /// threshold from position, nearest first. The cancel flag is checked before the database
        /// reads, after them and after the distance loop, so a mode switch stops the search before
        /// results are shown. The finally block resets both flags however the method exits.
        /// </summary>
        public void RunNearMeSearch(Location position)
        {
            Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug("Getting contacts for near me search...");
            try
            {
                if (NearmeSearchCancelled)
                {
                    return;
                }
                InfoText = Strings.SearchingContactsAroundMe;
                var distanceThreshold = App.GeneralDatabase.GetNearContactThreshold();
                var allContacts = App.ContactsDatabase.GetContactsWithLocation();
                if (NearmeSearchCancelled)
                {
                    return;
                }
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug("Contacts for near me search retreived.");
                var found = new List<ContactFullWithPhonesCnt>();
                foreach (var contact in allContacts)
                {
                    // A row missing either coordinate is skipped and gets no Distance.
                    if (contact.Latitude.HasValue && contact.Longitude.HasValue)
                    {
                        contact.Distance = GpsLocator.GetDistance(position, new Location()
                        {
                            Latitude = System.Convert.ToDouble(contact.Latitude),
                            Longitude = System.Convert.ToDouble(contact.Longitude)
                        });
                        if (contact.Distance <= distanceThreshold)
                        {
                            // Keeps only the first row for each LocalId, so a contact returned
                            // more than once by the query is listed once.
                            if (!found.Where(nc => nc.LocalId == contact.LocalId).Any())
                            {
                                found.Add(contact);
                            }
                        }
                    }
                }
                if (NearmeSearchCancelled)
                {
                    return;
                }
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug("Distance calculated for all contacts.");
                // Ascending by Distance, so the nearest contact comes first; DisplaySearchResults
                // then groups by last-name letter in this order.
                var sorted = found.OrderBy(x => x.Distance).ToList();
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Debug("Contacts sorted by distance descending.");
                DisplaySearchResults(sorted);
            }
            finally
            {
                NearmeSearchCancelled = false;
                NearmeSearchRunning = false;
            }
        }
    }
}
