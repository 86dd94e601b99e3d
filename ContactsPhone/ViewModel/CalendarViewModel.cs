/*
 * Holds the state behind a month calendar page: a 6-by-7 grid of CalendarCell objects, the month
 * and day labels, the selected day's events and the search filters for user, regions, contact and
 * account. Bindings refresh a cell when a change is raised under the name built from
 * CELL_IDENTIFIER_TPL, so HighlightCell and DrawCells notify by that name. CalendarCells and
 * DayPointers are assigned from outside, and they must exist before any cell property or grid
 * method is used. Opening the search panel takes a snapshot of the filters, and
 * RevertSearchCriteria restores that snapshot.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ContactsPhone.ViewModel
{
    public class CalendarViewModel : BaseViewModel
    {
        /// <summary>
        /// Row index first, then column: row 2, column 3 gives "Cell23", which is the name of the
        /// shortcut property for that cell.
        /// </summary>
        public const string CELL_IDENTIFIER_TPL = "Cell{0}{1}";

        #region Delegates
        /// <summary>
        /// Signature for handlers that receive a user picker index.
        /// </summary>
        public delegate void PickerSelectionChanged(int selectedIndex);
        #endregion Delegates

        #region Events
        /// <summary>
        /// Raised by RevertSearchCriteria with the restored index, because SelectedUserIndex itself
        /// raises no change notification.
        /// </summary>
        public event PickerSelectionChanged OnSelectedUserChanged;
        #endregion Events

        #region Public Properties
        /// <summary>
        /// Jagged array indexed [row][col], with rows 0 to 5 and columns 0 to 6. The loops below
        /// and the Cell properties assume this size.
        /// </summary>
        public CalendarCell[][] CalendarCells;

        /// <summary>
        /// Maps a day-of-month number to the grid cell that shows that day. AddEvent finds its
        /// target cell through this map.
        /// </summary>
        public Dictionary<int, CalendarCell> DayPointers;

        private CalendarCell highlightedCell;
        /// <summary>
        /// Read-only from outside. It changes only through HighlightCell.
        /// </summary>
        public CalendarCell HighlightedCell
        {
            get { return highlightedCell; }
        }

        private string monthLabel;
        public string MonthLabel
        {
            get { return monthLabel; }
            set 
            { 
                monthLabel = value;
                OnPropertyChanged("MonthLabel");
            }
        }

        private DateTime currentMonth;
        public DateTime CurrentMonth
        {
            get { return currentMonth; }
            set
            {
                currentMonth = value; 
                // The month name is always formatted with the en-US culture, whatever the device
                // culture, followed by a space and the year. The MonthLabel setter raises the
                // notification. No change is raised for CurrentMonth itself.
                MonthLabel =  String.Format("{0} {1}", currentMonth.ToString("MMMM", new System.Globalization.CultureInfo("en-US")), currentMonth.Year);
            }
        }

        private DateTime currentDay;
        public DateTime CurrentDay
        {
            get { return currentDay; }
            set 
            { 
                currentDay = value; 
                // Only the derived label is announced, since the bindings display CurrentDayLabel
                // and not the raw date.
                OnPropertyChanged("CurrentDayLabel");
            }
        }

        public string CurrentDayLabel
        {
            get { return ContactsPhone.Classes.Utilities.DateToMMMDDYYYYDOW(currentDay); }
        }

        private List<CalendarEventDetail> dayEventsList;
        public List<CalendarEventDetail> DayEventsList
        {
            get { return dayEventsList; }
            set 
            { 
                dayEventsList = value;
                OnPropertyChanged("DayEventsList");
            }
        }

        private bool eventsVisible;
        public bool EventsVisible
        {
            get { return eventsVisible; }
            set 
            { 
                eventsVisible = value;
                OnPropertyChanged("EventsVisible");
            }
        }

        private bool calendarGridVisible= true;
        public bool CalendarGridVisible
        {
            get { return calendarGridVisible; }
            set 
            { 
                calendarGridVisible = value; 
                OnPropertyChanged("CalendarGridVisible");
            }
        }

        private bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set 
            { 
                isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public bool ScheduleFrameVisible
        {
            // Both frame flags are derived from mode, so the Mode setter must notify both of them.
            get { return mode == CalendarViewMode.Schedule; }
        }

        public bool HistoryFrameVisible
        {
            get { return mode == CalendarViewMode.History; }
        }

        private CalendarViewMode mode;
        public CalendarViewMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                OnPropertyChanged("ScheduleFrameVisible");
                OnPropertyChanged("HistoryFrameVisible");
            }
        }

        public List<CalendarEvent> CurrentEvents { get; set; }

        private bool searchPanelVisible;
        public bool SearchPanelVisible
        {
            get { return searchPanelVisible; }
            set 
            { 
                searchPanelVisible = value;
                // Opening the search panel hides the day's event list. Closing the panel does not
                // show it again.
                if (searchPanelVisible)
                    EventsVisible = false;

                // The snapshot is taken only when the panel opens, so edits made while it is open
                // can be undone by RevertSearchCriteria. Closing the panel leaves the snapshot
                // unchanged.
                if (searchPanelVisible == true)
                {
                    copyListToList(selectedRegionsList, originalSelectedRegionsList);
                    originalSelectedUserIndex = selectedUserIndex;
                    originalSelectedAccount = selectedAccount;
                    originalSelectedContact = selectedContact;
                }

                OnPropertyChanged("SearchPanelVisible");
                OnPropertyChanged("SearchPanelHidden");
            }
        }

        public bool SearchPanelHidden
        {
            get { return !searchPanelVisible; }
        }

        /// <summary>
        /// Copies into the existing target instance instead of assigning a new list, so any
        /// reference to the target list stays valid.
        /// </summary>
        private void copyListToList<T>(List<T> sourceList, List<T> targetList)
        {
            targetList.Clear();
            targetList.AddRange(sourceList);
        }

        /// <summary>
        /// Filled only when the search panel opens. It is the source of the restore in
        /// RevertSearchCriteria.
        /// </summary>
        List<Codelist> originalSelectedRegionsList = new List<Codelist>();
        public string SelectedRegions
        {
            get
            {
                if (selectedRegionsList != null)
                {
                    // Joins the region titles with a comma and a space: two regions titled A and B
                    // give "A, B". An empty list gives "".
                    return string.Join(", ", selectedRegionsList.Select(reg => reg.Title));
                }
                else
                    return "";
            }
        }

        List<Codelist> selectedRegionsList = new List<Codelist>();
        public List<Codelist> SelectedRegionsList
        {
            get { return selectedRegionsList; }
            // Replacing the list announces only SelectedRegions. Changes made in place do not
            // notify, so RevertSearchCriteria raises the notification itself.
            set 
            { 
                selectedRegionsList = value;
                OnPropertyChanged("SelectedRegions");
            }
        }

        private int originalSelectedUserIndex;
        private int selectedUserIndex;
        public int SelectedUserIndex
        {
            get { return selectedUserIndex; }
            set 
            { 
                // No change notification here: the page learns about a restored index only through
                // OnSelectedUserChanged.
                selectedUserIndex = value; 
            }
        }

        private ContactAccountSelection originalSelectedContact;
        private ContactAccountSelection selectedContact;
        public ContactAccountSelection SelectedContact
        {
            get { return selectedContact; }
            set 
            { 
                selectedContact = value;
                // Setting SelectedContactText raises the notification the contact label needs. A
                // null contact clears the text to "".
                if (selectedContact != null)
                    SelectedContactText = selectedContact.Title;
                else
                    SelectedContactText = "";
            }
        }

        private string selectedContactText;
        public string SelectedContactText
        {
            get { return selectedContactText; }
            set 
            { 
                selectedContactText = value; 
                OnPropertyChanged("SelectedContactText");
            }
        }

        private List<ContactAccountSelection> selectedContacts;
        public List<ContactAccountSelection> SelectedContacts
        {
            get { return selectedContacts; }
            set 
            { 
                selectedContacts = value;
                OnPropertyChanged("SelectedContacts");
                OnPropertyChanged("ContactsPickerHeight");
            }
        }

        public int ContactsPickerHeight
        {
            get 
            {
                if (selectedContacts == null)
                    return 0;
                // 40 units per contact, capped at 200: 3 contacts give 120. The cap of 200 is
                // reached at 5 contacts, and 6 or more also give 200.
                return selectedContacts.Count >= 6 ? 200 : Convert.ToInt32(selectedContacts.Count * 40);
            }
        }
         
        private bool expandContact = false;
        public bool ExpandContact
        {
            get { return expandContact; }
            set 
            { 
                expandContact = value;
                OnPropertyChanged("ExpandContact");
            }
        }

        private string originalSelectedAccount = "";
        private string selectedAccount;
        private long? selectedAccountServerId;
        public string SelectedAccount
        {
            get { return selectedAccount; }
            set
            {
                selectedAccount = value;
                // Resolves the server id by account name. When no account matches,
                // selectedAccountServerId keeps its previous value.
                AccountFull selectedAcc = App.ContactsDatabase.GetAccountByName(value);
                if (selectedAcc != null)
                    selectedAccountServerId = selectedAcc.ServerId;
                OnPropertyChanged("SelectedAccount");
            }
        }

        /// <summary>
        /// Read-only and raises no notification of its own. It is updated only through the
        /// SelectedAccount setter.
        /// </summary>
        public long? SelectedAccountServerId
        {
            get { return selectedAccountServerId; }
        }

        List<ContactAccountSelection> selectedAccounts;
        public List<ContactAccountSelection> SelectedAccounts
        {
            get { return selectedAccounts; }
            set
            {
                selectedAccounts = value;
                OnPropertyChanged("SelectedAccounts");
                OnPropertyChanged("AccountsPickerHeight");
            }
        }

        public int AccountsPickerHeight
        {
            get
            {
                if (selectedAccounts == null)
                    return 0;
                // Same sizing as ContactsPickerHeight: 40 per account, at most 200.
                return selectedAccounts.Count >= 6 ? 200 : Convert.ToInt32(selectedAccounts.Count * 40);
            }
        }

        private bool expandAccount = false;
        public bool ExpandAccount
        {
            get { return expandAccount; }
            set
            {
                expandAccount = value;
                OnPropertyChanged("ExpandAccount");
            }
        }
        #endregion Public Properties

        #region Constructor
        /// <summary>
        /// Only the event list is created here. CalendarCells and DayPointers stay null until they
        /// are assigned.
        /// </summary>
        public CalendarViewModel()
        {
            CurrentEvents = new List<CalendarEvent>();
            expandContact = false;
        }
        #endregion Constructor       

        #region Methods
        public void RevertSearchCriteria()
        {
            // Writes the field directly, so no property change is raised for the index.
            this.selectedUserIndex = originalSelectedUserIndex;
            // The event is invoked directly, so at least one handler must be subscribed before
            // this method is called.
            OnSelectedUserChanged(selectedUserIndex);
            // The regions are restored into the same list instance, which raises no notification.
            // The explicit SelectedRegions notification at the end refreshes the label.
            copyListToList(originalSelectedRegionsList, selectedRegionsList);
            this.SelectedContact = originalSelectedContact;
            // Goes through the setter, so the server id is looked up again for the restored
            // account name.
            this.SelectedAccount = originalSelectedAccount;
            OnPropertyChanged("SelectedRegions");
        }
        #endregion Methods

        #region Shortcuts to full matrix of cells
        // Shortcuts to the full matrix of cells for accessing
        // without using brackets
        // Column 0
        public CalendarCell Cell00
        {
            // The name's digits are row then column, matching CELL_IDENTIFIER_TPL. A change raised
            // as "Cell00" therefore makes the binding read this property again. The same scheme
            // applies to every Cell property below.
            get { return this.CalendarCells[0][0]; }
        }

        public CalendarCell Cell10
        {
            get { return this.CalendarCells[1][0]; }
        }

        public CalendarCell Cell20
        {
            get { return this.CalendarCells[2][0]; }
        }

        public CalendarCell Cell30
        {
            get { return this.CalendarCells[3][0]; }
        }

        public CalendarCell Cell40
        {
            get { return this.CalendarCells[4][0]; }
        }

        public CalendarCell Cell50
        {
            get { return this.CalendarCells[5][0]; }
        }


        // Column 1
        public CalendarCell Cell01
        {
            get { return this.CalendarCells[0][1]; }
        }

        public CalendarCell Cell11
        {
            get { return this.CalendarCells[1][1]; }
        }

        public CalendarCell Cell21
        {
            get { return this.CalendarCells[2][1]; }
        }

        public CalendarCell Cell31
        {
            get { return this.CalendarCells[3][1]; }
        }

        public CalendarCell Cell41
        {
            get { return this.CalendarCells[4][1]; }
        }

        public CalendarCell Cell51
        {
            get { return this.CalendarCells[5][1]; }
        }

        // Column 2
        public CalendarCell Cell02
        {
            get { return this.CalendarCells[0][2]; }
        }

        public CalendarCell Cell12
        {
            get { return this.CalendarCells[1][2]; }
        }

        public CalendarCell Cell22
        {
            get { return this.CalendarCells[2][2]; }
        }

        public CalendarCell Cell32
        {
            get { return this.CalendarCells[3][2]; }
        }

        public CalendarCell Cell42
        {
            get { return this.CalendarCells[4][2]; }
        }

        public CalendarCell Cell52
        {
            get { return this.CalendarCells[5][2]; }
        }

        // Column 3
        public CalendarCell Cell03
        {
            get { return this.CalendarCells[0][3]; }
        }

        public CalendarCell Cell13
        {
            get { return this.CalendarCells[1][3]; }
        }

        public CalendarCell Cell23
        {
            get { return this.CalendarCells[2][3]; }
        }

        public CalendarCell Cell33
        {
            get { return this.CalendarCells[3][3]; }
        }

        public CalendarCell Cell43
        {
            get { return this.CalendarCells[4][3]; }
        }

        public CalendarCell Cell53
        {
            get { return this.CalendarCells[5][3]; }
        }

        // Column 4
        public CalendarCell Cell04
        {
            get { return this.CalendarCells[0][4]; }
        }

        public CalendarCell Cell14
        {
            get { return this.CalendarCells[1][4]; }
        }

        public CalendarCell Cell24
        {
            get { return this.CalendarCells[2][4]; }
        }

        public CalendarCell Cell34
        {
            get { return this.CalendarCells[3][4]; }
        }

        public CalendarCell Cell44
        {
            get { return this.CalendarCells[4][4]; }
        }

        public CalendarCell Cell54
        {
            get { return this.CalendarCells[5][4]; }
        }

        // Column 5
        public CalendarCell Cell05
        {
            get { return this.CalendarCells[0][5]; }
        }

        public CalendarCell Cell15
        {
            get { return this.CalendarCells[1][5]; }
        }

        public CalendarCell Cell25
        {
            get { return this.CalendarCells[2][5]; }
        }

        public CalendarCell Cell35
        {
            get { return this.CalendarCells[3][5]; }
        }

        public CalendarCell Cell45
        {
            get { return this.CalendarCells[4][5]; }
        }

        public CalendarCell Cell55
        {
            get { return this.CalendarCells[5][5]; }
        }

        // Column 6

        public CalendarCell Cell06
        {
            get { return this.CalendarCells[0][6]; }
        }

        public CalendarCell Cell16
        {
            get { return this.CalendarCells[1][6]; }
        }

        public CalendarCell Cell26
        {
            get { return this.CalendarCells[2][6]; }
        }

        public CalendarCell Cell36
        {
            get { return this.CalendarCells[3][6]; }
        }

        public CalendarCell Cell46
        {
            get { return this.CalendarCells[4][6]; }
        }

        public CalendarCell Cell56
        {
            get { return this.CalendarCells[5][6]; }
        }
        #endregion Shortcuts to full matrix of cells
                
        public void SetCellTextAndColor(int row, int col, string text, Color textColor)
        {
            // Raises no change notification here. DrawCells, or a per-cell notification, tells the
            // bindings to read the new values.
            CalendarCell cell = this.CalendarCells[row][col];
            cell.Text = text;
            cell.TextColor = textColor;

        }

        public void HighlightCell(int row, int col)
        {
            // The previously highlighted cell is cleared to transparent and announced by its own
            // Row and Col, so exactly one cell stays highlighted. Example: moving from (1,2) to
            // (3,4) raises "Cell12" and then "Cell34".
            if (this.highlightedCell != null)
            {
                this.highlightedCell.BackgroundColor = Color.Transparent;
                this.OnPropertyChanged(String.Format(CELL_IDENTIFIER_TPL, this.highlightedCell.Row, this.highlightedCell.Col));
            }

            // The highlighted cell is remembered so the next call can clear it. Highlighting the
            // same cell again clears it and then sets it again.
            this.highlightedCell = this.CalendarCells[row][col];
            // Fixed background color of the highlighted cell.
            this.CalendarCells[row][col].BackgroundColor = Color.FromHex("8BC5EF");
            this.OnPropertyChanged(String.Format(CELL_IDENTIFIER_TPL, row, col));
        }

        public void AddEvent(CalendarEvent evt)
        {
            CalendarCell cell = null;
            // Only the day of the month is used: an event starting on day 15 of any month goes to
            // DayPointers[15]. When that day has no entry, the event is silently dropped.
            if (this.DayPointers.TryGetValue(evt.StartDate.Day, out cell))
            {
                cell.AddEvent(evt);
            }
        }

        /// <summary>
        /// Resets the cells back to their default state.
        /// </summary>
        public void ResetCells()
        {
            // Visits all 42 cells, 6 rows by 7 columns.
            for (int row = 0; row <= 5; row++)
            {
                for (int col = 0; col < 7; col++)
                {
                    this.CalendarCells[row][col].Reset();
                }
            }
        }

        public void ClearEventsInAllCells()
        {
            // Same 42-cell sweep as ResetCells, but it removes only each cell's events.
            for (int row = 0; row <= 5; row++)
            {
                for (int col = 0; col < 7; col++)
                {
                    this.CalendarCells[row][col].ClearEvents();
                }
            }
        }

        public void DrawCells()
        {

            // Raises a change for every cell name from "Cell00" to "Cell56", so all 42 bindings
            // read their cells again.
            for (int row = 0; row <= 5; row++)
            {
                for (int col = 0; col < 7; col++)
                {
                    this.OnPropertyChanged(String.Format(CELL_IDENTIFIER_TPL, row, col));
                }
            }
        }
    }

    /// <summary>
    /// One entry in the contact or account pickers of the search panel.
    /// </summary>
    public class ContactAccountSelection
    {
        public long LocalId { get; set; }
        public long? ServerId { get; set; }
        public string Title { get; set; }
        public bool IdIsServerId
        {
            get
            {
                // True only when ServerId has a value greater than zero. A null, zero or negative
                // ServerId gives false.
                return ServerId != null && ServerId > 0;
            }
        }
    }
}
