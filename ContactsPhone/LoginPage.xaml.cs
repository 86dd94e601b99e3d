/*
 * Handles login against a configurable API server and stores or clears the remembered credentials.
 * Each time the page appears it loads the remember flag, server URL and any saved username and
 * password into the view model, and logs in automatically when all of them are present. A login
 * from either that path or the button sets the API host, awaits the connector, and on success
 * writes the settings and raises OnLoggedIn for the page's owner.
 */
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    /// <summary>
    /// LoginPage, simple username password login and remember me.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class LoginPage : ContentPage
    {
        public delegate void LoggedInEvent();
        public event LoggedInEvent OnLoggedIn;
        /// <summary>
        /// Kept as a field, unlike the cast used on the other pages, and assigned once in the
        /// constructor as the binding context.
        /// </summary>
        LoginPageViewModel ViewModel;

        public LoginPage()
        {            
            InitializeComponent();

            ViewModel = new LoginPageViewModel();
            BindingContext = ViewModel;
        }

        /// <summary>
        /// On appearing, pre-fill and login if RememberMe is enabled.
        /// </summary>
        protected override void OnAppearing()
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, "LoginPage.OnAppearing"));

            try
            {
                //Get remember me
                bool remember = true;
                // If no setting is stored, remember defaults to true. A stored value that is not a
                // boolean string makes Convert.ToBoolean throw, and the catch then skips the rest
                // of the method.
                var setting = App.GeneralDatabase.GetSetting(Classes.Constants.SETTINGS_REMEMBERLOGIN_ID);
                if (setting != null)
                {
                    remember = Convert.ToBoolean(setting.Value);
                }
                ViewModel.RememberMe = remember;

                //Get URL
                var url = App.GeneralDatabase.GetServerUrl();
                ViewModel.ApiServerUrl = url;

                //Get Username and Password
                ViewModel.Username = "";
                ViewModel.Password = "";
                // Credentials are cleared first and only reloaded when remember is on, so turning
                // it off leaves both fields empty on the next appearance.
                if (ViewModel.RememberMe)
                {
                    ViewModel.Username = App.GeneralDatabase.GetUsername();
                    ViewModel.Password = App.GeneralDatabase.GetPassword();
                }

                //Login
                if (!string.IsNullOrEmpty(ViewModel.Username) && !string.IsNullOrEmpty(ViewModel.Password) && !string.IsNullOrEmpty(ViewModel.ApiServerUrl) && ViewModel.RememberMe)
                {
                    ViewModel.RememberMe = true;
                    // This runs on every appearance that has complete stored data. DoLogin is
                    // async void, so OnAppearing finishes before the login result arrives.
                    DoLogin(ViewModel.ApiServerUrl, ViewModel.Username, ViewModel.Password);
                }

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, "LoginPage.OnAppearing"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, "LoginPage.OnAppearing"), ex);
            }
        }

        /// <summary>
        /// Calls the DoLogin on the ApiConnector.
        /// Checks for server, username en password, report error when not valide.
        /// </summary>
        /// <param name="apiServerUrl"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        private async void DoLogin(string apiServerUrl, string username, string password)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(DoLogin)));

            try
            {
                // The host must be set before Login is awaited, because the connector uses it for
                // that request.
                ApiConnector.Instance.SetApiServerHostname(apiServerUrl);
                ViewModel.IsBusy = true;
                ViewModel.ErrorMessage = "";
                // An empty result means success, and any non-empty string is an error message
                // shown through ErrorMessage.
                var result = "";
                try
                {
                    result = await ApiConnector.Instance.Login(username, password);
                    if (!string.IsNullOrEmpty(result))
                    {
                        ViewModel.ErrorMessage = result;
                    }
                }
                finally
                {
                    // IsBusy is cleared even if Login throws. The exception then goes to the outer
                    // catch, so no settings are saved and OnLoggedIn is not raised.
                    ViewModel.IsBusy = false;
                }
                if (string.IsNullOrEmpty(result))
                {
                    //Save settings
                    App.GeneralDatabase.SaveSettings(new Settings
                    {
                        LocalId = Classes.Constants.SETTINGS_URL_ID
                        , Value = txtUrl.Text
                    });
                    // What gets saved comes from the entry controls and the switch, not from the
                    // method's parameters.
                    if (swRememberMe.IsToggled)
                    {
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_USERNAME_ID
                            , Value = txtUsername.Text
                        });
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_PASSWORD_ID
                            , Value = txtPassword.Text
                        });
                        //Save RememberMe
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_REMEMBERLOGIN_ID
                            , Value = true.ToString()
                        });
                    }
                    else
                    {
                        // When remember is off, username and password are overwritten with empty
                        // strings, which stops the next appearance from logging in automatically.
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_USERNAME_ID
                            , Value = ""
                        });
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_PASSWORD_ID
                            , Value = ""
                        });
                        //Save RememberMe
                        App.GeneralDatabase.SaveSettings(new Settings
                        {
                            LocalId = Classes.Constants.SETTINGS_REMEMBERLOGIN_ID
                            , Value = false.ToString()
                        });
                    }

                    // The property is read only for its getter's effect and the value is
                    // discarded, which happens before OnLoggedIn listeners run.
                    _ = App.ContactsDatabase;

                    //Execute OnLoggedIn
                    OnLoggedIn?.Invoke();
                }

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(DoLogin)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(DoLogin)), ex);
            }
        }

        /// <summary>
        /// Login button click. Login when login fields are filled.
        /// </summary>
        private void LoginBtnClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodEntered, nameof(LoginBtnClicked)));

            try
            {
                // All three fields must be non-empty. Otherwise only the missing-credentials
                // message is set and no request is made.
                if (!string.IsNullOrEmpty(txtUsername.Text) && !string.IsNullOrEmpty(txtPassword.Text) && !string.IsNullOrEmpty(txtUrl.Text))
                {
                    DoLogin(txtUrl.Text, txtUsername.Text, txtPassword.Text);
                }
                else
                {
                    ViewModel.ErrorMessage = ContactsPhone.Resources.Strings.MissingUsernameOrPassword;
                }

                CrossSimpleLogger.Current.Debug(string.Format(ContactsPhone.Resources.Strings.MethodFinished, nameof(LoginBtnClicked)));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(ContactsPhone.Resources.Strings.MethodException, nameof(LoginBtnClicked)), ex);
            }
        }
    }
}
