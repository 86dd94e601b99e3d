/*
 * Backs the general settings page: Setup hands it a shared SettingsViewModel and fills that model
 * with values read through App.GeneralDatabase, and the save handler writes them back as one
 * Settings record per key. Setup must run before saving, since both paths go through the ViewModel
 * field.
 */
using System;
using System.Diagnostics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.SimpleLogger;

using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using ContactsPhone.Resources;


namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage_General : ContentPage
    {
        /// <summary>
        /// Null until Setup runs; the save handler reads both URLs from it, so a save before Setup
        /// throws and is only logged.
        /// </summary>
        private SettingsViewModel ViewModel;

        public SettingsPage_General ()
        {
            InitializeComponent ();
        }
        public void Setup(SettingsViewModel vm)
        {
            ViewModel = vm;
            // Must follow the assignment above, because the load writes straight into the view
            // model.
            PopulateSettingsVmFromDb();
        }

        private void PopulateSettingsVmFromDb()
        {
            // General
            ViewModel.ApplicationUrl = App.GeneralDatabase.GetServerUrl();
            ViewModel.CheckConnection = App.GeneralDatabase.GetCheckConnection();
            ViewModel.AutoSync = App.GeneralDatabase.GetAutoSync();
            ViewModel.NearContactThreshold = App.GeneralDatabase.GetNearContactThreshold();
            ViewModel.ContactSyncInterval = App.GeneralDatabase.GetContactSyncInterval();
            ViewModel.MaintenanceUrl = App.GeneralDatabase.GetMaintenanceUrl();
        }
        /// <summary>
        /// Each value is stored as a string under its own LocalId; the URLs come from the view
        /// model, while the switches and sliders are read straight from the controls.
        /// </summary>
        private void SaveBtnClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "SettingsPage.SaveBtnClicked"));
            try
            {
                // General
                Settings setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_URL_ID;
                setting.Value = ViewModel.ApplicationUrl;
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_REMEMBERLOGIN_ID;
                // bool.ToString yields "True" or "False", so the switch states are stored as text.
                setting.Value = this.swRememberMe.IsToggled.ToString();
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_CHECK_CONNECTION_ID;
                setting.Value = this.swCheckConnection.IsToggled.ToString();
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_AUTOSYNC_ID;
                setting.Value = this.swSyncAutomatically.IsToggled.ToString();
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_NEARTHRESHOLD_ID;
                // Slider values are turned into text with "." passed as the separator argument.
                setting.Value = Classes.Utilities.DoubleToString(this.sldNearContactThreshold.Value, ".");
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_CONTACTSYNCINTERVAL;
                setting.Value = Classes.Utilities.DoubleToString(this.sldContactSyncInterval.Value, ".");
                App.GeneralDatabase.SaveSettings(setting);

                setting = new Settings();
                setting.LocalId = Classes.Constants.SETTINGS_MAINTENANCE_URL_ID;
                setting.Value = ViewModel.MaintenanceUrl;
                App.GeneralDatabase.SaveSettings(setting);
            }
            catch (Exception ex)
            {
                // A failure stops at the failing key; records already saved before it are not
                // undone here, and nothing is shown to the user.
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "SettingsPage.SaveBtnClicked"), ex);
            }
        }
    }
}
