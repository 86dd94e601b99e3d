/*
 * Builds the model for a popup that lists text options under a page title, each option carrying
 * the same button text.
 */
using System.Collections.Generic;

namespace ContactsPhone.ViewModel
{
    public class SelectOption
    {
        public string Text { get; set; }
        public string ButtonText { get; set; }
    }

    public class SelectOptionPopupViewModel : BaseViewModel
    {
        private string pageTitle;
        public string PageTitle
        {
            get { return pageTitle; }
            set { pageTitle = value; OnPropertyChanged("PageTitle"); }
        }

        private List<SelectOption> options;
        public List<SelectOption> Options
        {
            get { return options; }
            set { options = value; OnPropertyChanged("Options"); }
        }

        /// <summary>
        /// Wraps each string in opts with the shared buttonText and keeps their order. When opts is
        /// null, Options stays null rather than becoming an empty list.
        /// </summary>
        public SelectOptionPopupViewModel(string _pageTitle, List<string> opts, string buttonText)
        {
            List<SelectOption> items = new List<SelectOption>();
            if (opts != null)
            {
                foreach (string option in opts)
                {
                    items.Add(new SelectOption() { Text = option, ButtonText = buttonText });
                }
                Options = items;
            }
            PageTitle = _pageTitle;
        }
    }
}
