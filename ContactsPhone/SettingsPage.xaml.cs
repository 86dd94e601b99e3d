using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ContactsPhone.ViewModel;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using Plugin.Connectivity;
using ContactsPhone.Connector;
using ContactsPhone.Classes;

namespace ContactsPhone
{
    //The tabbed main settings page
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : TabbedPage
    {
        protected SettingsViewModel ViewModel => BindingContext as SettingsViewModel;

        //Parameter only to be called when opening it from hamburger menu: triggerContactsDatabaseDownload
        public SettingsPage(bool triggerContactsDatabaseDownload = false)
        {
            InitializeComponent();

            //Remember me
            bool rememberMe = true;
            Settings setting = App.GeneralDatabase.GetSetting(Constants.SETTINGS_REMEMBERLOGIN_ID);
            if (setting != null)
            {
                // Convert.ToBoolean accepts only "True"/"False" in any case; other stored text
                // throws.
                rememberMe = Convert.ToBoolean(setting.Value);
            }

            BindingContext = new SettingsViewModel(
                 App.GeneralDatabase.GetServerUrl(),
                 rememberMe,
                 App.GeneralDatabase.GetMaintenanceUrl());

            //Show the sub pages
            pageGeneral.Setup(ViewModel);
            // Only the Sync tab receives the download flag; the other tabs get just the shared
            // view model.
            pageSync.Setup(ViewModel, triggerContactsDatabaseDownload);
            pageSupport.Setup(ViewModel);

            //Select the Sync tab if this page was accessed to download for the first time
            if (triggerContactsDatabaseDownload)
            {
                CurrentPage = pageSync;
            }
        }
    }
}
