/*
 * Tracks login state for the menu; IsLoggedOff is the inverse of IsLoggedIn, and setting
 * IsLoggedIn notifies both so bindings on either stay current.
 */
namespace ContactsPhone.ViewModel
{
    public class MenuPageViewModel : BaseViewModel
    {
        private bool isLoggedIn;
        public bool IsLoggedIn
        {
            get => isLoggedIn;
            set
            {
                isLoggedIn = value;
                OnPropertyChanged("IsLoggedIn");
                OnPropertyChanged("IsLoggedOff");
            }
        }
        public bool IsLoggedOff
        {
            get => !isLoggedIn;
        }
    }
}
