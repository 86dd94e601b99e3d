using Xamarin.Forms;

namespace ContactsPhone.Controls
{
    /// <summary>
    /// Used for contacts list display with indicator "Has phone numbers attached" (to reflect off-line status)
    /// </summary>
    public class ContactsItemCell : TextCell
    {
        /// <summary>
        /// Renders as a plain TextCell; HasPhoneNumber is only a settable flag with no bound view.
        /// </summary>
        public ContactsItemCell()
        {
        }

        /// <summary>
        /// If no phones attached, indicator will not shown
        /// </summary>
        public bool HasPhoneNumber { get; set; }
    }
}
