/*
 * Shows sync status and lets the user start synchronisation jobs from a settings page. While the
 * page is visible it listens to the quick and slow synchronizer singletons. Quick-sync completion
 * refreshes the pending-item counts. Slow-sync progress, alerts and completion drive the progress
 * bar, the enabled state of the controls and an optional jump to the calendar. Every handler that
 * touches the view model runs on the main thread, because synchronizer events may arrive from
 * elsewhere.
 */
using System.Linq;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage_Sync : ContentPage
    {
        /// <summary>
        /// Must be assigned through Setup before the page appears, because OnAppearing and the
        /// handlers use it without a null check.
        /// </summary>
        private SettingsViewModel ViewModel;
        /// <summary>
        /// One-shot flag. It starts a contact download on appearing, hides the routine "updated"
        /// alert and enables the calendar prompt, and it is cleared after the next slow sync
        /// finishes.
        /// </summary>
        private bool triggerDownload;

        public SettingsPage_Sync()
        {
            InitializeComponent();
        }

        public void Setup(SettingsViewModel vm, bool triggerDownload = false)
        {
            ViewModel = vm;
            this.triggerDownload = triggerDownload;
        }

        protected override void OnAppearing()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "SettingsPage.OnAppearing"));
            base.OnAppearing();

            // These subscriptions are paired with the removals in OnDisappearing, so each handler
            // is attached only once while the page is shown and the singletons stop calling into a
            // hidden page.
            QuickDataSynchronizer.Instance.OnSynchronizationFinished += QuickSyncFinished;
            QuickDataSynchronizer.Instance.OnSynchronizationProgress += QuickSyncProgress;

            SlowDataSynchronizer.Instance.OnSynchronizationFinished += SlowSyncFinished;
            SlowDataSynchronizer.Instance.OnSynchronizationProgress += SlowSyncProgress;
            SlowDataSynchronizer.Instance.OnAlertRequested += SlowSyncAlert;

            UpdateViewModelData();

            // Controls stay disabled if a slow sync was already running before the page appeared.
            ViewModel.UIEnabled = !SlowDataSynchronizer.Instance.IsBusy;

            // Skips the download while a slow sync is busy, so reopening the page mid-download
            // does not start a second one.
            if (triggerDownload && !SlowDataSynchronizer.Instance.IsBusy)
            {
                PullDownContacts();
            }
        }

        protected override void OnDisappearing()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "SettingsPage.OnDisappearing"));
            base.OnDisappearing();

            QuickDataSynchronizer.Instance.OnSynchronizationFinished -= QuickSyncFinished;
            QuickDataSynchronizer.Instance.OnSynchronizationProgress -= QuickSyncProgress;

            SlowDataSynchronizer.Instance.OnSynchronizationFinished -= SlowSyncFinished;
            SlowDataSynchronizer.Instance.OnSynchronizationProgress -= SlowSyncProgress;
            SlowDataSynchronizer.Instance.OnAlertRequested -= SlowSyncAlert;
        }


        private void SlowSyncAlert(string title, string message, string buttonLabel)
        {
            // While this page's own download runs, its completion is reported by the prompt in
            // SlowSyncFinished instead of this alert.
            if (triggerDownload && message == Strings.AccountsAndContactsUpdated)
            {
                return; //skip this message in case of we are downloading contacts
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayAlert(title, message, buttonLabel);
            });
        }

        private void QuickSyncProgress(double percentage, string messagse)
        {
        }

        /// <summary>
        /// Recounts pending items after a quick sync, since that sync may have pushed some of them.
        /// </summary>
        private void QuickSyncFinished(bool success)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateViewModelData();
            });
        }

        private void SlowSyncProgress(double percentage, string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The synchronizer reports 0–100, while the view model takes a 0–1 fraction; for
                // example, 45 becomes 0.45.
                ViewModel.Progress = percentage / 100.0;
                ViewModel.ProgressText = message;
            });
        }

        private void SlowSyncFinished(bool success)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Uses IsBusy rather than a plain true, so the controls stay disabled if another
                // slow sync is still running.
                ViewModel.UIEnabled = !SlowDataSynchronizer.Instance.IsBusy;
                ViewModel.RefreshLastUpdateDate();

                ViewModel.Progress = 0;
                ViewModel.ProgressText = "";

                // The calendar prompt appears only when this page started the download and it
                // succeeded.
                if (triggerDownload && success)
                {
                    var shuldNavigate = await DisplayAlert(Strings.DownloadFinished, Strings.NavigateToCalendar, Strings.Yes, Strings.No);

                    if (shuldNavigate)
                    {
                        // An existing main page is replaced in place by setting its Detail.
                        // Without one, a new RootPage is created with the calendar as its detail.
                        if (Application.Current.MainPage != null)
                        {
                            ((Application.Current.MainPage) as RootPage).Detail = new NavigationPage(new CalendarPage());
                        }
                        else
                        {
                            Application.Current.MainPage = new RootPage() { Detail = new NavigationPage(new CalendarPage()) };
                        }
                    }
                }

                // Cleared whether or not the download succeeded, so later slow syncs show their
                // normal alerts and no prompt.
                triggerDownload = false; //one time enabled only
            });
        }

        private void PushUnsavedWorkBtnClicked(object sender, System.EventArgs ea)
        {
            // The pending counts are refreshed when QuickSyncFinished fires.
            QuickDataSynchronizer.Instance.Synchronize(true);
        }

        private void PullDownContactsBtnClicked(object sender, System.EventArgs ea)
        {
            PullDownContacts();
        }

        private void PushUpContactsBtnClicked(object sender, System.EventArgs ea)
        {
            // The contact picker needs the contacts database, so the user gets a warning and a log
            // entry instead.
            if (!App.ContactsDatabaseReady)
            {
                DisplayAlert(Strings.Warning, Strings.ContactsDatabaseNotReady, Strings.OK);
                CrossSimpleLogger.Current.Warning("Contacts Database not ready in PushUpContactsBtnClicked.");
                return;
            }

            Navigation.PushAsync(new DeviceContactsPicker());
        }

        private void ShowSyncLogsBtnClicked(object sender, System.EventArgs ea)
        {
            Navigation.PushAsync(new SyncLogPage());
        }

        /// <summary>
        /// Counts top-level calendar events, meaning those with ParentId null or 0; for ParentIds
        /// null, 0 and 7 that gives 2. It also counts dirty contacts, or 0 if that database is not
        /// ready. Exceptions are logged and swallowed, so the counts keep their earlier values.
        /// </summary>
        private void UpdateViewModelData()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "UpdateViewModelData"));

            try
            {
                var events = App.GeneralDatabase.GetCalendarEvents();
                ViewModel.PendingCalendarEvents = events.Where(e => e.ParentId == null || e.ParentId == 0).Count();

                if (App.ContactsDatabaseReady)
                {
                    ViewModel.PendingContacts = App.ContactsDatabase.GetDirtyContacts().Count();
                }
                else
                {
                    ViewModel.PendingContacts = 0;
                }

                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "UpdateViewModelData"));
            }
            catch (System.Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "UpdateViewModelData"), ex);
            }
        }

        private void PullDownContacts()
        {
            // The controls are disabled before the download starts. SlowSyncFinished re-enables
            // them.
            ViewModel.ProgressText = Strings.DownloadingContacts;
            ViewModel.UIEnabled = false;

            SlowDataSynchronizer.Instance.DownloadContacts();
        }
    }
}
