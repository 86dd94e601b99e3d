/*
 * Code-behind for a month calendar page. It shows one user's calendar events in a grid of day
 * cells, six rows by seven columns, and lists the events of a tapped day with actions to call,
 * text, email, edit, delete or log history for each. The constructor builds the grid controls
 * once, fills in the day numbers for the current month and then loads events. Month navigation
 * repeats SetupControlsForMonth and then LoadEventsForMonth in that order, and applying the search
 * criteria repeats LoadEventsForMonth. LoadEventsForMonth first takes matching active events from
 * the local database, then merges in the server's answer on the main thread. ShowEventsInGrid then
 * filters the events by history or schedule mode and redraws. State is shared through the bound
 * CalendarViewModel and through a pageUpToDate flag that decides whether returning to the page
 * reloads it.
 */
using ContactsPhone.Classes;
using ContactsPhone.Connector;
using ContactsPhone.Controls;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Plugin.Messaging;
using Plugin.SimpleLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ContactsPhone
{
    public partial class CalendarPage : ContentPage
    {
        /// <summary>
        /// Guards the lazy creation of the Regions and Users caches, so concurrent first reads load
        /// each list only once.
        /// </summary>
        object locker = new object();
        /// <summary>
        /// Maps each day cell's dot image to the day label in the same cell, so a tap on the dot
        /// can read the day number from the label; filled once by SetupCalendarGrid.
        /// </summary>
        private Dictionary<Image, Label> imgLabelPairs;
        /// <summary>
        /// Set as the page's BindingContext; holds the cell array, current month, search criteria,
        /// loaded events and visibility flags that the handlers here read and change.
        /// </summary>
        private CalendarViewModel viewModel = new CalendarViewModel();
        /// <summary>
        /// Backing field of Regions; null until first read, then kept for the life of the page.
        /// </summary>
        private List<Codelist> regions = null;

        /// <summary>
        /// Starts true; set false before an editor page is pushed and back to true once
        /// ShowEventsInGrid has redrawn. OnAppearing acts on a false value only when auto sync is
        /// off.
        /// </summary>
        private bool pageUpToDate = true;
        /// <summary>
        /// Position of the logged-in user in Users and in the picker items, or -1 when that user is
        /// not in the list; OnClearSearchClicked restores the selection to it.
        /// </summary>
        private int loggedInUserIndex;
        /// <summary>
        /// Backing field of Users, cached after its first read.
        /// </summary>
        private List<User> users;

        public CalendarPage()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, "CalendarPage"));

            InitializeComponent();
            BindingContext = viewModel;
            imgLabelPairs = new Dictionary<Image, Label>();

            // Any day of the month works here, since the cell layout and the loading only use its
            // year and month.
            viewModel.CurrentMonth = DateTime.Today;

            // Order matters. The picker and the Users cache are filled first. SetupCalendarGrid
            // allocates CalendarCells, which SetupControlsForMonth then writes day numbers into.
            // Only after that can LoadEventsForMonth draw events onto the cells.
            this.PopulateSearchPickers();
            this.SetupCalendarGrid();
            this.SetupControlsForMonth(viewModel.CurrentMonth);
            this.LoadEventsForMonth();
        }

        protected override void OnAppearing()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, "CalendarPage.OnAppering"));

            base.OnAppearing();

            // With auto sync on, the page refreshes when the synchronizer reports calendar events
            // finished, and pageUpToDate is not consulted. The handler is removed again in
            // OnDisappearing, so a hidden page does not reload.
            if (App.GeneralDatabase.GetAutoSync())
            {
                QuickDataSynchronizer.Instance.OnCalendarEventsSyncFinished += Instance_OnCalendarEventsSyncFinished;
            }
            else
            {
                // Without auto sync, a reload happens only when an editor was opened from here
                // (pageUpToDate false) and no load is already running.
                if (!viewModel.IsBusy && !pageUpToDate)
                {
                    LoadEventsForMonth();
                }
            }
        }

        /// <summary>
        /// The success flag is ignored: the month is reloaded after every sync unless a load is
        /// still in progress.
        /// </summary>
        private void Instance_OnCalendarEventsSyncFinished(bool success)
        {
            if (!viewModel.IsBusy)
            {
                LoadEventsForMonth();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Mirrors the subscription in OnAppearing; the auto sync setting is read again here,
            // so the handler is only removed if the setting is still on.
            if (App.GeneralDatabase.GetAutoSync())
            {
                QuickDataSynchronizer.Instance.OnCalendarEventsSyncFinished -= Instance_OnCalendarEventsSyncFinished;
            }
        }

        /// <summary>
        /// Region codelist entries offered in the region selection page, read from the general
        /// database on first use.
        /// </summary>
        private List<Codelist> Regions
        {
            get
            {
                lock (locker)
                {
                    if (regions == null)
                    {
                        regions = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Region");
                    }
                    return regions;
                }
            }
        }

        /// <summary>
        /// All users sorted by UserName. PopulateSearchPickers adds the names in this same order,
        /// so a picker index is also an index into this list, which LoadEventsForMonth relies on.
        /// </summary>
        private List<User> Users
        {
            get
            {
                lock (locker)
                {
                    if (users == null)
                    {
                        users = App.GeneralDatabase.GetUsers().OrderBy(x => x.UserName).ToList();
                    }
                    return users;
                }
            }
        }

        /// <summary>
        /// Opens a modal multi-select page over the cached regions with the current selection
        /// preset. The chosen list replaces SelectedRegionsList only when that page raises
        /// OnSelectionCompleted. The push is not awaited, so the finished message is logged before
        /// navigation completes.
        /// </summary>
        private void OnSelectRegionBtnClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnSelectRegionBtnClicked entered.");

            try
            {
                SelectMultipleBasePage<Codelist> page = new SelectMultipleBasePage<Codelist>(this.Regions, this.viewModel.SelectedRegionsList, "Regions");
                page.Title = "Select Regions";
                page.OnSelectionCompleted += (selection) =>
                {
                    this.viewModel.SelectedRegionsList = selection;
                };
                Navigation.PushModalAsync(page, true);

                CrossSimpleLogger.Current.Debug("OnSelectRegionBtnClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnSelectRegionBtnClicked.", ex);
            }
        }
        /// <summary>
        /// Fills the user picker once. The Items.Count check makes any later call do nothing, which
        /// also keeps the OnSelectedUserChanged handler from being attached twice.
        /// </summary>
        private void PopulateSearchPickers()
        {
            CrossSimpleLogger.Current.Debug("PopulateSearchPickers entered.");

            try
            {
                if (pckUsers.Items.Count == 0)
                {
                    // Stays -1 if no user's ServerId equals the logged-in id, which leaves the
                    // picker without a selection.
                    this.loggedInUserIndex = -1;

                    int index = 0;

                    foreach (User user in this.Users)
                    {
                        // If several users share the logged-in id, the last one in sorted order
                        // wins.
                        if (user.ServerId == ApiConnector.Instance.LoggedinUserId)
                        {
                            loggedInUserIndex = index;
                        }
                        pckUsers.Items.Add(user.UserName);
                        index++;
                    }

                    pckUsers.SelectedIndex = loggedInUserIndex;

                    // Lets the view model push a user index back to the picker, keeping the two in
                    // step.
                    this.viewModel.OnSelectedUserChanged += (userIndex) => { pckUsers.SelectedIndex = userIndex; };
                }

                CrossSimpleLogger.Current.Debug("PopulateSearchPickers finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in .", ex);
            }
        }
        /// <summary>
        /// Copies the picker position into the view model; it takes effect on the next
        /// LoadEventsForMonth, for example after Apply.
        /// </summary>
        private void UserPickerSelectionChanged(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("UserPickerSelectionChanged entered.");

            try
            {
                viewModel.SelectedUserIndex = pckUsers.SelectedIndex;

                CrossSimpleLogger.Current.Debug("UserPickerSelectionChanged finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in UserPickerSelectionChanged.", ex);
            }
        }
        /// <summary>
        /// Builds the day grid once. Six rows cover any month, since a 31-day month starting on
        /// Saturday ends in the sixth row. Each cell gets a day label and a hidden dot image, both
        /// bound to the view model by path and both tappable.
        /// </summary>
        private void SetupCalendarGrid()
        {
            CrossSimpleLogger.Current.Debug("SetupCalendarGrid entered.");

            try
            {
                // Jagged array indexed as [row][column], with rows 0 to 5 and columns 0 to 6.
                // Columns follow DayOfWeek numbering, so column 0 is Sunday.
                viewModel.CalendarCells = new CalendarCell[6][];

                for (int i = 0; i < 6; i++)
                {
                    viewModel.CalendarCells[i] = new CalendarCell[7];
                }

                // Grid rows start at 1, so theGrid row rijNr holds CalendarCells row rijNr - 1;
                // grid row 0 is not filled here.
                for (int rijNr = 1; rijNr <= 6; rijNr++)
                {
                    for (int kolomNr = 0; kolomNr < 7; kolomNr++)
                    {
                        CalendarCell cell = new CalendarCell();

                        this.viewModel.CalendarCells[rijNr - 1][kolomNr] = cell;

                        cell.Row = rijNr - 1;
                        cell.Col = kolomNr;

                        Label lblDay = new Label();
                        lblDay.FontSize = 15;
                        lblDay.HorizontalTextAlignment = TextAlignment.Center;
                        lblDay.VerticalTextAlignment = TextAlignment.Center;
                        lblDay.HeightRequest = 40;
                        lblDay.Text = "";

                        lblDay.BindingContext = viewModel;

                        // Binding paths are built from the zero-based row and column, e.g. row 2
                        // and column 5 give "Cell25.Text", so the view model needs a matching
                        // property for each of the 42 cells.
                        lblDay.SetBinding(Label.TextProperty, string.Format("Cell{0}{1}.Text", (rijNr - 1), kolomNr));
                        lblDay.SetBinding(Label.BackgroundColorProperty, string.Format("Cell{0}{1}.BackgroundColor", rijNr - 1, kolomNr));
                        lblDay.SetBinding(Label.TextColorProperty, string.Format("Cell{0}{1}.TextColor", rijNr - 1, kolomNr));

                        // One recognizer is shared by the label and its dot, so a tap on either
                        // reaches CalendarCell_Tapped, which tells them apart by the sender type.
                        var tapGestureRecognizer = new TapGestureRecognizer();
                        tapGestureRecognizer.Tapped += CalendarCell_Tapped;
                        lblDay.GestureRecognizers.Add(tapGestureRecognizer);

                        cell.DayLabel = lblDay;

                        Image imgDot = new Image() { Source = "dot.png", IsVisible = false };

                        imgDot.SetBinding(Image.IsVisibleProperty, string.Format("Cell{0}{1}.DotImageVisible", (rijNr - 1), kolomNr));

                        imgDot.GestureRecognizers.Add(tapGestureRecognizer);
                        // Keys are the image instances themselves, so each dot maps to exactly one
                        // label.
                        imgLabelPairs.Add(imgDot, lblDay);

                        // Label and dot go into the same grid cell, and the dot, added second, is
                        // drawn over the label.
                        theGrid.Children.Add(lblDay, kolomNr, rijNr);
                        theGrid.Children.Add(imgDot, kolomNr, rijNr);
                    }
                }

                CrossSimpleLogger.Current.Debug("SetupCalendarGrid finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in SetupCalendarGrid.", ex);
            }
        }

        /// <summary>
        /// Resolves the tapped day number from the label text, or for a dot through imgLabelPairs.
        /// It then looks the number up in DayPointers to highlight that cell and list its events.
        /// </summary>
        private void CalendarCell_Tapped(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug("CalendardCell_Tapped entered.");

            try
            {
                string dayText = "";

                if (sender as Label != null)
                {
                    dayText = (sender as Label).Text;
                }
                else if (sender as Image != null)
                {
                    if (imgLabelPairs != null)
                    {
                        Image img = sender as Image;
                        Label lbl = null;

                        if (imgLabelPairs.TryGetValue(img, out lbl))
                        {
                            dayText = lbl.Text;
                        }
                    }
                }

                // A label whose text is not a number, such as the empty initial text, fails to
                // parse and the tap does nothing.
                int day = 0;

                if (int.TryParse(dayText, out day))
                {
                    CalendarCell calendarCell = null;

                    // DayPointers is rebuilt by SetupControlsForMonth for the shown month, so day
                    // 15 resolves to the cell where the 15th of that month is drawn.
                    if (this.viewModel.DayPointers.TryGetValue(day, out calendarCell))
                    {
                        this.viewModel.HighlightCell(calendarCell.Row, calendarCell.Col);
                        this.ShowEventsInList(calendarCell);
                    }
                }

                CrossSimpleLogger.Current.Debug("CalendardCell_Tapped finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in CalendardCell_Tapped.", ex);
            }
        }
        /// <summary>
        /// Switches to history mode and redraws from the events already loaded; no new load is
        /// started.
        /// </summary>
        private void OnHistoryImageClicked(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug("OnHistoryImageClicked entered.");

            try
            {
                viewModel.Mode = CalendarViewMode.History;
                ShowEventsInGrid();

                CrossSimpleLogger.Current.Debug("OnHistoryImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnHistoryImageClicked.", ex);
            }
        }
        /// <summary>
        /// Same as the history handler, but keeps only events whose IsSchedule is true.
        /// </summary>
        private void OnScheduleImageClicked(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug("OnScheduleImageClicked entered.");

            try
            {
                viewModel.Mode = CalendarViewMode.Schedule;
                ShowEventsInGrid();

                CrossSimpleLogger.Current.Debug("OnScheduleImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnScheduleImageClicked.", ex);
            }
        }
        /// <summary>
        /// Given a cell with events, it builds one display row per event and swaps the grid for the
        /// day list. Given null or an empty cell, it clears the list and shows the grid again,
        /// which is how OnBackToMonthViewClicked returns to the month.
        /// </summary>
        private void ShowEventsInList(CalendarCell cell)
        {
            CrossSimpleLogger.Current.Debug("ShowEventsInList entered.");

            try
            {
                if (cell != null
                    && cell.Events != null
                    && cell.Events.Count > 0)
                {
                    List<CalendarEventDetail> eventDetails = new List<CalendarEventDetail>();

                    foreach (CalendarEvent evt in cell.Events)
                    {
                        // The medium icon file comes from the lower-cased medium name, e.g. a
                        // MediumName of "Call" gives "call.png".
                        string communicationMedium = string.Format("{0}.png", evt.MediumName.ToLower());
                        string eventTime = Utilities.DateTimeToTimeString(evt.StartDate);
                        string eventDescription = evt.Title;

                        // Remarks are appended after a dash only when present, e.g. title
                        // "Meeting" with remarks "room 2" becomes "Meeting - room 2".
                        if (!string.IsNullOrEmpty(evt.Remarks))
                        {
                            eventDescription += string.Format(" - {0}", evt.Remarks);
                        }

                        eventDetails.Add(new CalendarEventDetail()
                        {
                            EventDescription = eventDescription,
                            CommunicationMedium = communicationMedium,
                            EventTime = eventTime,
                            EventObject = evt
                        });
                    }

                    // Setting EventsVisible and CalendarGridVisible together swaps the month grid
                    // for the day list.
                    viewModel.DayEventsList = eventDetails;
                    viewModel.EventsVisible = true;
                    // The day shown in the list view is taken from the first event's start date.
                    viewModel.CurrentDay = cell.Events[0].StartDate;
                    viewModel.CalendarGridVisible = false;
                }
                else
                {
                    // DayEventsList can still be null before any day was opened, hence the check.
                    if (viewModel.DayEventsList != null)
                    {
                        viewModel.DayEventsList.Clear();
                    }

                    viewModel.EventsVisible = false;
                    viewModel.CalendarGridVisible = true;
                }

                CrossSimpleLogger.Current.Debug("ShowEventsInList finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in ShowEventsInList.", ex);
            }
        }
        /// <summary>
        /// Rebuilds the cell contents from CurrentEvents: it clears every cell, re-adds the events
        /// of the shown month that fit the current mode, then redraws. It does not query any store
        /// itself.
        /// </summary>
        private void ShowEventsInGrid()
        {
            CrossSimpleLogger.Current.Debug("ShowEventsInGrid entered.");

            try
            {
                // Cells are cleared first, so switching mode never leaves events of the other mode
                // behind.
                viewModel.ClearEventsInAllCells();

                var start = new DateTime(viewModel.CurrentMonth.Year, viewModel.CurrentMonth.Month, 1);
                // The end is the last whole second of the month, e.g. for a 30-day month start is
                // day 1 at 00:00:00 and end is day 30 at 23:59:59.
                var end = start.AddMonths(1).AddSeconds(-1);

                foreach (CalendarEvent evt in this.viewModel.CurrentEvents)
                {
                    var eventDate = evt.StartDate;

                    if (eventDate >= start && eventDate <= end)
                    {
                        // History mode keeps events with IsSchedule false and Schedule mode keeps
                        // those with it true; in any other mode nothing is added.
                        if (this.viewModel.Mode == CalendarViewMode.History && !evt.IsSchedule)
                        {
                            this.viewModel.AddEvent(evt);
                        }
                        else
                        {
                            if (this.viewModel.Mode == CalendarViewMode.Schedule && evt.IsSchedule)
                            {
                                this.viewModel.AddEvent(evt);
                            }
                        }
                    }
                }

                this.viewModel.DrawCells();

                // Marks the page current, so OnAppearing will not reload it again until another
                // editor is opened.
                pageUpToDate = true;

                // If a day list was open, it is rebuilt from the highlighted cell, so it reflects
                // the freshly loaded events.
                if (this.viewModel.EventsVisible
                    && this.viewModel.HighlightedCell != null)
                {
                    ShowEventsInList(this.viewModel.HighlightedCell);
                }

                CrossSimpleLogger.Current.Debug("ShowEventsInGrid finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in ShowEventsInGrid.", ex);
            }
        }
        /// <summary>
        /// Steps one month back and lays out the day numbers before loading events, because loading
        /// draws into the cells laid out for the new month. AddMonths clamps the day, e.g. the 31st
        /// becomes the 30th or less, which is harmless because only year and month are used later.
        /// </summary>
        private void OnLeftImageClicked(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug("OnLeftImageClicked entered.");

            try
            {
                long start = DateTime.Now.Ticks;

                viewModel.CurrentMonth = viewModel.CurrentMonth.AddMonths(-1);
                SetupControlsForMonth(viewModel.CurrentMonth);
                LoadEventsForMonth();

                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - start);

                CrossSimpleLogger.Current.Debug("OnLeftImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnLeftImageClicked.", ex);
            }
        }
        /// <summary>
        /// Mirror of OnLeftImageClicked, one month forward.
        /// </summary>
        private void OnRightImageClicked(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug("OnRightImageClicked entered.");

            try
            {
                viewModel.CurrentMonth = viewModel.CurrentMonth.AddMonths(1);
                SetupControlsForMonth(viewModel.CurrentMonth);
                LoadEventsForMonth();

                CrossSimpleLogger.Current.Debug("OnRightImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnRightImageClicked.", ex);
            }
        }
        /// <summary>
        /// Lays out the day numbers of the given month. It finds how many days fall in the first
        /// row, maps each day to a row and a weekday column, colours the text and records each
        /// day's cell in DayPointers for tap lookup. The day part of month is ignored.
        /// </summary>
        private void SetupControlsForMonth(DateTime month)
        {
            CrossSimpleLogger.Current.Debug("SetupControlsForMonth entered.");

            try
            {
                DateTime currentMonth = new DateTime(month.Year, month.Month, 1);

                int restDays = 0;
                DayOfWeek startDay = currentMonth.DayOfWeek;

                // restDays is the number of days of the month in the first row, counted from the
                // first day up to and including Saturday, which is 7 minus the DayOfWeek number;
                // e.g. a Wednesday start gives 4.
                switch (startDay) // when does the first day of this month arrive.
                {
                    case DayOfWeek.Monday: restDays = 6; break;
                    case DayOfWeek.Tuesday: restDays = 5; break;
                    case DayOfWeek.Wednesday: restDays = 4; break;
                    case DayOfWeek.Thursday: restDays = 3; break;
                    case DayOfWeek.Friday: restDays = 2; break;
                    case DayOfWeek.Saturday: restDays = 1; break;
                    case DayOfWeek.Sunday: restDays = 7; break;
                    default: restDays = 7 - (int)startDay + 1; break;
                }

                // Clears the previous month's cells; DayPointers is replaced, so no entry of that
                // month survives.
                viewModel.ResetCells();
                viewModel.DayPointers = new Dictionary<int, CalendarCell>();

                int daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);

                for (int i = 1; i <= daysInMonth; i++)
                {
                    DateTime currentDay = currentMonth.AddDays(i - 1);
                    // The row is ceiling((day + 7 - restDays) / 7) - 1. With a Wednesday start
                    // (restDays 4), day 1 gives ceiling(4/7) - 1 = 0, day 4 (Saturday) gives 0 and
                    // day 5 (Sunday) gives ceiling(8/7) - 1 = 1, so each Sunday opens a new row.
                    int row = Convert.ToInt32(Math.Round(Math.Ceiling(Convert.ToDecimal(i + (7 - restDays)) / 7))) - 1;
                    Color textColor = Color.Black;

                    // Today is red, and that takes precedence over the grey used for Saturdays and
                    // Sundays; every other day is black.
                    if (currentDay.Date == DateTime.Today.Date)
                    {
                        textColor = Color.Red;
                    }
                    else if (currentDay.DayOfWeek == DayOfWeek.Sunday || currentDay.DayOfWeek == DayOfWeek.Saturday)
                    {
                        textColor = Color.Gray;
                    }

                    // The column is the weekday number, matching the Sunday-first column layout of
                    // CalendarCells.
                    this.viewModel.SetCellTextAndColor(row, (int)currentDay.DayOfWeek, i.ToString(), textColor);

                    this.viewModel.DayPointers.Add(i, this.viewModel.CalendarCells[row][(int)currentDay.DayOfWeek]);
                }

                // A newly laid out month always starts with the day list hidden.
                viewModel.EventsVisible = false;

                CrossSimpleLogger.Current.Debug("SetupControlsForMonth finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in SetupControlsForMonth.", ex);
            }
        }
        /// <summary>
        /// Loads the events of the shown month for the chosen user in two stages. Matching active
        /// events from the local database go into CurrentEvents at once. Then a server request for
        /// the same period and criteria is sent, and its answer is merged in on the main thread
        /// before the grid is redrawn. The method returns before the server answers.
        /// </summary>
        private void LoadEventsForMonth()
        {
            CrossSimpleLogger.Current.Debug("LoadEventsForMonth entered.");

            try
            {
                var start = new DateTime(viewModel.CurrentMonth.Year, viewModel.CurrentMonth.Month, 1);
                // Same month bounds as in ShowEventsInGrid, so the local filter, the request and
                // the redraw all cover one period.
                var end = start.AddMonths(1).AddSeconds(-1);

                // Set before the request and cleared only in the main-thread callback; while it is
                // true, sync notifications and OnAppearing skip reloading.
                viewModel.IsBusy = true;

                long userId = ApiConnector.Instance.LoggedinUserId;

                // A picker position below zero means no user was chosen, so the logged-in user is
                // used; otherwise the index is read against the sorted Users list.
                if (this.viewModel.SelectedUserIndex > -1)
                {
                    userId = this.Users[this.viewModel.SelectedUserIndex].ServerId;
                }

                // Without selected regions, an empty array is sent.
                long[] regionIds = new long[0];

                if (this.viewModel.SelectedRegionsList.Count > 0)
                {
                    regionIds = this.viewModel.SelectedRegionsList.Select(reg => reg.ServerId).ToArray();
                }

                // Contact and account ids are sent as text, left empty when nothing is chosen or
                // the choice has no server id.
                string contactId = "";

                if (this.viewModel.SelectedContact != null)
                {
                    if (this.viewModel.SelectedContact.ServerId.HasValue)
                    {
                        contactId = Convert.ToInt64(this.viewModel.SelectedContact.ServerId).ToString();
                    }
                }

                string accountId = "";

                if (!string.IsNullOrEmpty(this.viewModel.SelectedAccount))
                {
                    if (this.viewModel.SelectedAccountServerId.HasValue)
                    {
                        accountId = Convert.ToInt64(this.viewModel.SelectedAccountServerId).ToString();
                    }
                }

                // CurrentEvents is emptied first, so the results for the month and filter now in
                // force replace earlier ones rather than adding to them.
                this.viewModel.CurrentEvents.Clear();

                List<CalendarEvent> allLocalEvents = App.GeneralDatabase.GetCalendarEvents();
                // Only active events whose start falls inside the month are kept. The user filter
                // below is applied separately, and region, contact and account criteria are not
                // applied to local events.
                List<CalendarEvent> relevantLocalEvents = allLocalEvents.Where(evt => evt.StartDate >= start && evt.StartDate <= end && evt.IsActive == 1).ToList();

                if (relevantLocalEvents.Any())
                {
                    foreach (CalendarEvent relevantEvt in relevantLocalEvents)
                    {
                        // Local events of other users are left out; only the chosen user's events
                        // enter CurrentEvents.
                        if (relevantEvt.UserId == userId)
                        {
                            viewModel.CurrentEvents.Add(relevantEvt);
                        }
                    }
                }

                // Inactive local rows (IsActive 0) are used below to hold back server events with
                // the same ServerId.
                var deletedEvents = allLocalEvents.Where(evt => evt.IsActive == 0);

                ApiConnector.Instance.GetCalendarEvents(start, end, userId, regionIds, contactId, accountId).ContinueWith(t =>
                {
                    CrossSimpleLogger.Current.Debug(string.Format("GetCalendarEvents returned for period {0} to {1}.", start, end));

                    // The continuation can run off the UI thread, so all view model and UI changes
                    // are marshalled to the main thread.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        viewModel.IsBusy = false;

                        if (t.Result != null)
                        {
                            foreach (var evt in t.Result)
                            {
                                // Server events outside the month are skipped, matching the local
                                // filter.
                                if (evt.startDate >= start && evt.startDate <= end)
                                {
                                    // The server id comes from schedule_id for schedule events and
                                    // from history_id otherwise.
                                    long eventId = Convert.ToInt64(evt.isSchedule ? evt.schedule_id : evt.history_id);

                                    // Matching is done against all active local events of the
                                    // month, not only those of the chosen user; a match by
                                    // ServerId or ParentId means a local copy already stands for
                                    // this event.
                                    bool eventFoundLocally = relevantLocalEvents.Where(ce => (ce.ServerId == eventId || ce.ParentId == eventId)).Any();

                                    if (!eventFoundLocally) //Check if the event might have had the ParentId or ServerId updated, because it had been synchronized before
                                    {
                                        // In this field comparison, a missing server recurrence id
                                        // matches a local value of 0, and null or empty remarks on
                                        // both sides count as equal.
                                        eventFoundLocally = relevantLocalEvents.Where(ce => ce.MediumId == evt.medium_id
                                            && ce.OwnerId == evt.contact_id
                                            && (ce.ScheduleReoccurrenceTypeId == evt.schedule_reoccurrence_id || (ce.ScheduleReoccurrenceTypeId == 0 && evt.schedule_reoccurrence_id == null))
                                            && ce.StartDate == evt.startDate
                                            && ce.UserId == evt.communicator_id
                                            && (ce.Remarks == evt.remarks || (string.IsNullOrEmpty(ce.Remarks) && string.IsNullOrEmpty(evt.remarks)))).Any();
                                    }

                                    // An event whose id matches an inactive local row is left out,
                                    // even though the server still returns it.
                                    bool eventMarkedForRemoval = deletedEvents.Where(de => de.ServerId == eventId).Any();

                                    // Only events found neither locally nor among the inactive
                                    // rows are converted and added for display.
                                    if (!eventFoundLocally && !eventMarkedForRemoval)
                                    {
                                        CalendarEvent eventDb = CalendarEvent.LoadFromDTO(evt);

                                        this.viewModel.CurrentEvents.Add(eventDb);
                                    }
                                }
                            }

                            // Redrawing happens only in this callback, so the local events added
                            // above appear once the server answers, whether or not it returned
                            // data.
                            ShowEventsInGrid();
                        }
                        else
                        {
                            // Without a server answer the local events loaded above are still
                            // drawn.
                            ShowEventsInGrid();
                            // Also forces the grid visible; the non-null branch leaves visibility
                            // as it is.
                            viewModel.CalendarGridVisible = true;
                        }
                    });
                });

                // Logged once the request has been started, not when it returns.
                CrossSimpleLogger.Current.Debug("LoadEventsForMonth finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in LoadEventsForMonth.", ex);
            }
        }

        /// <summary>
        /// Opening search is refused with a warning while the contacts database is not ready; that
        /// alert is not awaited.
        /// </summary>
        private void OnSearchImageClicked(object sender, EventArgs ea)
        {
            if (!ContactsPhone.App.ContactsDatabaseReady)
            {
                this.DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.ContactsDatabaseNotReady, ContactsPhone.Resources.Strings.OK);
                return;
            }

            CrossSimpleLogger.Current.Debug("OnSearchImageClicked entered.");

            try
            {
                // The search panel replaces both the grid and the day list.
                viewModel.SearchPanelVisible = true;
                viewModel.CalendarGridVisible = false;
                viewModel.EventsVisible = false;

                CrossSimpleLogger.Current.Debug("OnSearchImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnSearchImageClicked.", ex);
            }
        }
        /// <summary>
        /// Marks the page stale before opening the new-event page, so returning reloads the month
        /// when auto sync is off.
        /// </summary>
        private async void OnAddImageClicked(object sender, EventArgs ea)
        {
            if (!ContactsPhone.App.ContactsDatabaseReady)
            {
                await this.DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.ContactsDatabaseNotReady, ContactsPhone.Resources.Strings.OK);
                return;
            }

            CrossSimpleLogger.Current.Debug("OnAddImageClicked entered.");

            try
            {
                pageUpToDate = false;
                await Navigation.PushAsync(new NewEventPage());

                CrossSimpleLogger.Current.Debug("OnAddImageClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnAddImageClicked.", ex);
            }
        }
        /// <summary>
        /// Hides the panel and reloads with the current criteria; this is the only search action
        /// here that starts a load.
        /// </summary>
        private void OnApplySearchClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnApplySearchClicked entered.");

            try
            {
                viewModel.SearchPanelVisible = false;
                viewModel.CalendarGridVisible = true;
                viewModel.EventsVisible = false;

                this.LoadEventsForMonth();

                CrossSimpleLogger.Current.Debug("OnApplySearchClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnApplySearchClicked.", ex);
            }
        }

        /// <summary>
        /// Closes the panel and lets the view model restore its earlier criteria; no reload
        /// follows, so the shown events stay as they were.
        /// </summary>
        private void OnCancelSearchClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnCancelSearchClicked entered.");

            try
            {
                viewModel.SearchPanelVisible = false;

                this.viewModel.RevertSearchCriteria();

                viewModel.CalendarGridVisible = true;
                viewModel.EventsVisible = false;

                CrossSimpleLogger.Current.Debug("OnCancelSearchClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnCancelSearchClicked.", ex);
            }
        }
        /// <summary>
        /// The suggestion list is expanded whenever the field has text and collapsed when the text
        /// is empty or null.
        /// </summary>
        private void txtContactShowHideTypeAhead(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                viewModel.ExpandContact = false;
            }
            else
            {
                viewModel.ExpandContact = true;
            }
        }
        /// <summary>
        /// Each non-empty change queries contacts starting with the text and lists them as "Last,
        /// First". Empty text only collapses the list and keeps the previous suggestions in
        /// SelectedContacts.
        /// </summary>
        private void txtContact_TextChanged(object sender, TextChangedEventArgs e)
        {
            string txt = txtContact.Text;

            if (!string.IsNullOrEmpty(txt))
            {
                var suggestionList = new List<ContactAccountSelection>();

                List<ContactFull> contacts = App.ContactsDatabase.GetContactsStartingWith(txt);

                foreach (ContactFull contact in contacts)
                {
                    suggestionList.Add(new ContactAccountSelection()
                    {
                        LocalId = contact.LocalId,
                        ServerId = contact.ServerId,
                        Title = string.Format("{0}, {1}", contact.LastName, contact.FirstName)
                    });
                }

                this.viewModel.SelectedContacts = suggestionList;
            }

            txtContactShowHideTypeAhead(txt);
        }
        /// <summary>
        /// Regaining focus with text present reopens the suggestions.
        /// </summary>
        private void txtContact_Focused(object sender, FocusEventArgs e)
        {
            txtContactShowHideTypeAhead(txtContact.Text);
        }
        /// <summary>
        /// A deselection, or an item of another type, yields null and clears the chosen contact.
        /// </summary>
        private void lvContacts_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            viewModel.SelectedContact = (e.SelectedItem as ContactAccountSelection);
            viewModel.ExpandContact = false;
        }

        private void txtAccountShowHideTypeAhead(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                viewModel.ExpandAccount = false;
            }
            else
            {
                viewModel.ExpandAccount = true;
            }
        }

        /// <summary>
        /// Same pattern as the contact field, with accounts titled by their Name.
        /// </summary>
        private void txtAccount_TextChanged(object sender, TextChangedEventArgs e)
        {
            string txt = txtAccount.Text;

            if (!string.IsNullOrEmpty(txt))
            {
                var suggestionList = new List<ContactAccountSelection>();

                List<AccountFull> accounts = App.ContactsDatabase.GetAccountsStartingWith(txt);

                foreach (AccountFull account in accounts)
                {
                    suggestionList.Add(new ContactAccountSelection()
                    {
                        LocalId = account.LocalId,
                        ServerId = account.ServerId,
                        Title = account.Name
                    });
                }

                this.viewModel.SelectedAccounts = suggestionList;
            }

            txtAccountShowHideTypeAhead(txt);
        }

        private void txtAccount_Focused(object sender, FocusEventArgs e)
        {
            txtAccountShowHideTypeAhead(txtAccount.Text);
        }

        /// <summary>
        /// Only the title of the chosen account is stored; a deselection sets it to empty, which
        /// LoadEventsForMonth treats as no account.
        /// </summary>
        private void lvAccounts_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                this.viewModel.SelectedAccount = (e.SelectedItem as ContactAccountSelection).Title;
            }
            else
            {
                this.viewModel.SelectedAccount = "";
            }

            viewModel.ExpandAccount = false;
        }

        /// <summary>
        /// Resets the criteria to their defaults: no regions, the logged-in user, no contact and no
        /// account. The shown events stay as they are until Apply reloads.
        /// </summary>
        private void OnClearSearchClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnClearSearchClicked entered.");

            try
            {
                this.viewModel.SelectedRegionsList = new List<Codelist>();

                viewModel.SelectedUserIndex = loggedInUserIndex;

                viewModel.SelectedContact = null;
                viewModel.SelectedAccount = "";

                pckUsers.SelectedIndex = loggedInUserIndex;

                CrossSimpleLogger.Current.Debug("OnClearSearchClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnClearSearchClicked.", ex);
            }
        }
        /// <summary>
        /// Context action on a listed event; the MenuItem's CommandParameter carries the
        /// CalendarEventDetail built by ShowEventsInList. A history entry is only opened from an
        /// event with a server id; null or 0 gives a warning instead.
        /// </summary>
        private async void OnCalendarEventCreateHistory(object sender, EventArgs ea)
        {
            if (!ContactsPhone.App.ContactsDatabaseReady)
            {
                await this.DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.ContactsDatabaseNotReady, ContactsPhone.Resources.Strings.OK);
                return;
            }

            CrossSimpleLogger.Current.Debug("OnCalendarEventCreateHistory entered.");

            try
            {
                var mi = ((MenuItem)sender);
                var evtDtl = (CalendarEventDetail)mi.CommandParameter;

                if (evtDtl.EventObject.ServerId == null || evtDtl.EventObject.ServerId == 0)
                {
                    await DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CantCreateHistoryEvent, ContactsPhone.Resources.Strings.OK);
                    return;
                }
                else
                {
                    // Set before navigating, so returning triggers a reload when auto sync is off.
                    pageUpToDate = false;

                    await Navigation.PushAsync(new NewEventPage(true, evtDtl.EventObject));
                }

                CrossSimpleLogger.Current.Debug("OnCalendarEventCreateHistory finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnCalendarEventCreateHistory.", ex);
            }
        }
        /// <summary>
        /// Opens the event in the editor, with the same stale marking as creating history.
        /// </summary>
        private async void OnCalendarEventEdit(object sender, EventArgs ea)
        {
            if (!ContactsPhone.App.ContactsDatabaseReady)
            {
                await this.DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.ContactsDatabaseNotReady, ContactsPhone.Resources.Strings.OK);
                return;
            }

            CrossSimpleLogger.Current.Debug("OnCalendarEventEdit entered.");

            try
            {
                var mi = ((MenuItem)sender);
                var evtDtl = (CalendarEventDetail)mi.CommandParameter;

                pageUpToDate = false;

                await Navigation.PushAsync(new NewEventPage(evtDtl.EventObject));

                CrossSimpleLogger.Current.Debug("OnCalendarEventEdit finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnCalendarEventEdit.", ex);
            }
        }

        /// <summary>
        /// Shared handler for the call, text and email context actions, with eventType choosing the
        /// branch. It finds the event's owner contact, then uses its phone numbers for call and
        /// text, or its address for email. An alert is shown instead when the service is
        /// unavailable or no number or address exists; these alerts are not awaited.
        /// </summary>
        private void CalendarEventCallText(object sender, string eventType)
        {
            CrossSimpleLogger.Current.Debug("CalendarEventCallText entered.");

            try
            {
                var mi = ((MenuItem)sender);
                var evtDtl = (CalendarEventDetail)mi.CommandParameter;
                var calEvent = evtDtl.EventObject;
                ContactFull contact = null;

                // OwnerId holds either a server id or a local id, as IsOwnerIdServerId says, so
                // the lookup uses the matching key.
                if (calEvent.IsOwnerIdServerId == 1)
                {
                    contact = App.ContactsDatabase.GetContactFullByServerId(calEvent.OwnerId);
                }
                else
                {
                    contact = App.ContactsDatabase.GetContactFull(calEvent.OwnerId);
                }
                
                if (contact == null)
                {
                    // Without a matching contact, none of the three actions can proceed.
                    DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CantCallTextEmail, ContactsPhone.Resources.Strings.OK);
                    return;
                }

                var ownerName = string.Format("{0} {1}", contact.FirstName, contact.LastName);

                if (eventType == "call")
                {
                    var phoneDialer = CrossMessaging.Current.PhoneDialer;

                    if (!phoneDialer.CanMakePhoneCall)
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CantDialOnDevice, ContactsPhone.Resources.Strings.OK);
                        return;
                    }

                    var phones = App.ContactsDatabase.GetContactFullPhonesByParent(contact.LocalId, true);
                    // History events use the contact's server id when it is positive, and its
                    // local id otherwise.
                    var ownerId = contact.ServerId == null || contact.ServerId <= 0 ? contact.LocalId : Convert.ToInt64(contact.ServerId);

                    if (phones.Count == 0)
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Info, ContactsPhone.Resources.Strings.NoPhonesAssignedToContact, ContactsPhone.Resources.Strings.OK);
                        return;
                    }

                    // A single number is dialled straight away after the call is logged. With
                    // several numbers, a popup is given the number list, owner id, id-kind flag
                    // and owner name so the user can pick one.
                    if (phones.Count == 1)
                    {
                        // Spaces and dashes are stripped, e.g. "012 345-678" becomes "012345678".
                        string number = phones[0].PhoneNumber.Replace(" ", "").Replace("-", "");

                        CalendarEvent.CreateAndSaveHistoryEvent("Call", ownerId, ContactsPhone.Resources.Strings.AutomaticallyCreatedEvent, calEvent.IsOwnerIdServerId == 1, ownerName);

                        phoneDialer.MakePhoneCall(number, null);
                    }
                    else
                    {
                        // The last argument is true here and false in the text branch; apart from
                        // the button text, that is the only difference between the two popups.
                        Navigation.PushModalAsync(new SelectOptionPopup(ContactsPhone.Resources.Strings.SelectPhoneNumber, phones.Select(p => p.PhoneNumber).ToList(), ContactsPhone.Resources.Strings.Dial, ownerId, calEvent.IsOwnerIdServerId == 1, ownerName, true));
                    }
                }
                else if (eventType == "text")
                {
                    var smsMessenger = CrossMessaging.Current.SmsMessenger;

                    if (!smsMessenger.CanSendSms)
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CantSendSms, ContactsPhone.Resources.Strings.OK);
                        return;
                    }

                    var phones = App.ContactsDatabase.GetContactFullPhonesByParent(contact.LocalId, true);

                    if (phones.Count == 0)
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Info, ContactsPhone.Resources.Strings.NoPhonesAssignedToContact, ContactsPhone.Resources.Strings.OK);
                        return;
                    }

                    if (phones.Count == 1)
                    {
                        string number = phones[0].PhoneNumber.Replace(" ", "").Replace("-", "");

                        // A single number opens the SMS composer with an empty body; unlike call
                        // and email, this branch creates no history event.
                        smsMessenger.SendSms(number, "");
                    }
                    else
                    {
                        var ownerId = contact.ServerId == null || contact.ServerId <= 0 ? contact.LocalId : Convert.ToInt64(contact.ServerId);
                        Navigation.PushModalAsync(new SelectOptionPopup(ContactsPhone.Resources.Strings.SelectPhoneNumber, phones.Select(p => p.PhoneNumber).ToList(), ContactsPhone.Resources.Strings.Text, ownerId, calEvent.IsOwnerIdServerId == 1, ownerName, false));
                    }
                }
                else if (eventType == "email")
                {
                    // An empty address stops here, before the email service is checked.
                    if (string.IsNullOrEmpty(contact.Email))
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Info, ContactsPhone.Resources.Strings.NoEmailAssignedToContact, ContactsPhone.Resources.Strings.OK);
                        return;
                    }

                    var emailMessenger = CrossMessaging.Current.EmailMessenger;

                    // The email history event is saved before the composer opens, so it is kept
                    // regardless of what happens in the composer.
                    if (emailMessenger.CanSendEmail)
                    {
                        var ownerId = contact.ServerId == null || contact.ServerId <= 0 ? contact.LocalId : Convert.ToInt64(contact.ServerId);

                        CalendarEvent.CreateAndSaveHistoryEvent("Email", ownerId, ContactsPhone.Resources.Strings.AutomaticallyCreatedEvent, calEvent.IsOwnerIdServerId == 1, ownerName);

                        var emailBuilder = new EmailMessageBuilder();
                        emailBuilder.To(contact.Email);
                        emailBuilder.Subject("");

                        emailMessenger.SendEmail(emailBuilder.Build());
                    }
                    else
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CannotSendEmail, ContactsPhone.Resources.Strings.OK);
                    }
                }

                CrossSimpleLogger.Current.Debug("CalendarEventCallText finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in CalendarEventCallText.", ex);
            }
        }

        /// <summary>
        /// These three handlers only select the branch of CalendarEventCallText.
        /// </summary>
        private void OnCalendarEventCall(object sender, EventArgs ea)
        {
            this.CalendarEventCallText(sender, "call");
        }

        private void OnCalendarEventText(object sender, EventArgs ea)
        {
            this.CalendarEventCallText(sender, "text");
        }

        private void OnCalendarEventEmail(object sender, EventArgs ea)
        {
            this.CalendarEventCallText(sender, "email");
        }

        /// <summary>
        /// Hands the event to the database for removal, reloads the month at once and then starts a
        /// sync. If the removal leaves the row inactive, LoadEventsForMonth drops it locally and
        /// holds back the server copy with the same ServerId.
        /// </summary>
        private void OnCalendarEventDelete(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnCalendarEventDelete entered.");

            try
            {
                var mi = ((MenuItem)sender);
                var evtDtl = (CalendarEventDetail)mi.CommandParameter;
                var calEvent = evtDtl.EventObject;

                App.GeneralDatabase.RequestCalendarEventRemoval(calEvent);
                LoadEventsForMonth();
                QuickDataSynchronizer.Instance.Synchronize(false);

                CrossSimpleLogger.Current.Debug("OnCalendarEventDelete finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnCalendarEventDelete.", ex);
            }
        }

        /// <summary>
        /// Passing null takes the empty branch of ShowEventsInList, which clears the day list and
        /// shows the grid.
        /// </summary>
        private void OnBackToMonthViewClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug("OnBackToMonthViewClicked entered.");

            try
            {
                ShowEventsInList(null);

                CrossSimpleLogger.Current.Debug("OnBackToMonthViewClicked finished.");
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("Exception in OnBackToMonthViewClicked.", ex);
            }
        }

        /// <summary>
        /// Runs for each event row's ViewCell and trims its context menu by position, so the
        /// indices depend on the order in which the actions are declared for the cell.
        /// </summary>
        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, "OnBindingContextChanged"));

            try
            {
                base.OnBindingContextChanged();

                if (BindingContext == null)
                    return;

                // A sender that is not a ViewCell throws here, and the catch logs it.
                var cell = (ViewCell)sender;

                if (cell != null)
                {
                    var evtDtl = cell.BindingContext as CalendarEventDetail;

                    if (evtDtl != null)
                    {

                        // Positions 5, 4 and 3 are removed from the highest down, so each removal
                        // leaves the lower positions unchanged.
                        if (!App.ContactsDatabaseReady)
                        {
                            cell.ContextActions.RemoveAt(5);
                            cell.ContextActions.RemoveAt(4);
                            cell.ContextActions.RemoveAt(3);
                        }

                        // Position 0 is removed last for non-schedule events, after the higher
                        // removals, so it still refers to the first declared action.
                        if (!evtDtl.EventObject.IsSchedule)
                        {
                            cell.ContextActions.RemoveAt(0);
                        }
                    }
                }

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, "OnBindingContextChanged"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, "OnBindingContextChanged"), ex);
            }
        }
    }
}
