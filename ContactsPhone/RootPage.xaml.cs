/*
 * Acts as the app's master-detail shell: selections on the menu page and the login page's
 * logged-in event each end by placing a new NavigationPage in Detail and closing the menu. After
 * login it refreshes the menu and static content, starts both synchronizers, and offers the
 * contacts database download at most once, using a flag kept in the general database. Logoff
 * clears the stored username and password and shows the same login page again.
 */
using ContactsPhone;
using ContactsPhone.Resources;
using ContactsPhone.Classes;
using Plugin.SimpleLogger;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootPage : MasterDetailPage
    {
        public RootPage()
        {
            InitializeComponent();

            // menuPage and loginPage come from the XAML, so these handlers can only be attached
            // after InitializeComponent has created them.
            menuPage.MenuItemSelected += MenuPage_MenuItemSelected;

            loginPage.OnLoggedIn += LoginPage_OnLoggedIn;

        }       

        private async void LoginPage_OnLoggedIn()
        {
            menuPage.RefreshView();
            App.GeneralDatabase.RefreshStaticContent();

            //Start to synch user data, including contacts if chosen in settings. Needed only on first run, afterwards continuous.
            Connector.QuickDataSynchronizer.Instance.Synchronize(false);

            //Start to synch basic contact data automatically, never download contacts before that has happened
            Connector.SlowDataSynchronizer.Instance.CheckContactAutoSync();

            //Offer the contacts database download only once, and only if the contact database is not ready locally
            bool isDisplayed = App.GeneralDatabase.DownloadPromptDisplayed;
            // The prompt is skipped when the database is already local or the flag says it was
            // offered before; either way the user lands on the calendar.
            if (App.ContactsDatabaseReady || isDisplayed)
            {
                Detail = new NavigationPage(new CalendarPage());
                IsPresented = false;
            } 
            else
            {
                // The flag is stored before the dialog is shown, so the offer counts as made
                // whether the user answers Yes or No.
                App.GeneralDatabase.DownloadPromptDisplayed = true;
                bool doDownload = await DisplayAlert(Strings.ContactsDatabase, Strings.ConfirmContactsDatabaseDownload, Strings.Yes, Strings.No);

                //Change to Setting Sync tab and then download
                if (doDownload)
                {
                    // Passing true makes SettingsPage open on its Sync tab and hands the download
                    // trigger to that tab's setup.
                    Detail = new NavigationPage(new SettingsPage(true));
                } else
                {
                    Detail = new NavigationPage(new CalendarPage());
                }

                IsPresented = false;
            }
        }

        private void MenuPage_MenuItemSelected(string actionName)
        {
            Page page = null;
                // An action name not matched below leaves page null, so Detail stays as it is.
                if (actionName == "calendar")
                {                
                    page = new CalendarPage();
                }
                else if (actionName == "contacts")
                {
                    if (!App.ContactsDatabaseReady)
                    {
                        // The alert is not awaited, and page stays null, so the current Detail
                        // page remains.
                        DisplayAlert(Strings.Warning, Strings.ContactsDatabaseNotReady, Strings.OK);
                    } else
                    {
                        page = new ContactsPage();
                    }
                }
                else if (actionName == "settings")
                {
                    page = new SettingsPage();
                }
                else if (actionName == "login")
                {
                    // The constructor's instance is reused, so its OnLoggedIn subscription still
                    // holds.
                    page = loginPage;
                }
                else if (actionName == "logoff")
                {
                    Connector.ApiConnector.Instance.Logoff();
                    App.GeneralDatabase.SaveSettings(new DAL.Tables.Settings() { LocalId = Constants.SETTINGS_USERNAME_ID, Value = "" });
                    App.GeneralDatabase.SaveSettings(new DAL.Tables.Settings() { LocalId = Constants.SETTINGS_PASSWORD_ID, Value = "" });
                    menuPage.RefreshView();
                    page = loginPage;
                }

                //If an action is selected, go to that page
                if (page != null)
                {
                    Detail = new NavigationPage(page);
                    IsPresented = false;
                }          
        }
    }
}
