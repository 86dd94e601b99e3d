using ContactsPhone.Connector;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Event to communicate with the RootPage object
        /// </summary>
        public event MenuItemSelectedHandler MenuItemSelected;

        MenuPageViewModel ViewModel => BindingContext as MenuPageViewModel;

        public MenuPage()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage)));

            InitializeComponent();

            BindingContext = new MenuPageViewModel();
        }

        /// <summary>
        /// Event handler for menu item clicked (login)
        /// </summary>
        private void btnLogin_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".btnLogin_Clicked"));

            MenuItemSelected?.Invoke("login");
        }

        /// <summary>
        /// Event handler for menu item clicked (logoff)
        /// </summary>
        private void btnLogoff_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".btnLogoff_Clicked"));

            MenuItemSelected?.Invoke("logoff");
        }

        /// <summary>
        /// Event handler for menu item clicked (open schedule)
        /// </summary>
        private void btnSchedule_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".bntSchedule_Clicked"));

            MenuItemSelected?.Invoke("calendar");
        }

        /// <summary>
        /// Event handler for menu item clicked (open contacts)
        /// </summary>
        private void btnContacts_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".btnContacts_Clicked"));

            MenuItemSelected?.Invoke("contacts");
        }

        /// <summary>
        /// Event handler for menu item clicked (open settings)
        /// </summary>
        private void btnSettings_Clicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".btnSettings_Clicked"));

            MenuItemSelected?.Invoke("settings");
        }

        /// <summary>
        /// Refresh the viewodel (display items based on login status)
        /// </summary>
        public void RefreshView()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(MenuPage) + ".RefreshView"));

            ViewModel.IsLoggedIn = (ApiConnector.Instance.LoggedinUserId > 0);
        }

        public delegate void MenuItemSelectedHandler(string actionName);
    }
}
