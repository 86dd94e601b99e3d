/*
 * Holds the login form's state for binding: server address, credentials, a remember-me choice, a
 * busy flag and an error message. Every setter stores the value and raises a notification under
 * its own property name. The setters do not check for an unchanged value and do no validation.
 */
using ContactsPhone.DAL.Tables;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ContactsPhone.ViewModel
{
    public class LoginPageViewModel : BaseViewModel
    {
        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        private bool isBusy;
        /// <summary>
        /// Raises only its own notification; this view model has no inverse NotBusy property.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private string username;
        public string Username
        {
            get { return username; }
            set
            {
                username = value;
                OnPropertyChanged("Username");
            }
        }

        private string apiServerUrl;
        public string ApiServerUrl
        {
            get { return apiServerUrl; }
            set
            {
                apiServerUrl = value;
                OnPropertyChanged("ApiServerUrl");
            }
        }

        private string password;
        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged("Password");
            }
        }

        private bool rememberMe;
        public bool RememberMe
        {
            get { return rememberMe; }
            set
            {
                rememberMe = value;
                OnPropertyChanged("RememberMe");
            }
        }
    }
}
