/*
 * Button preset whose only change is a font size of 14.
 */
using Xamarin.Forms;

namespace ContactsPhone.Controls
{
    public class SmallButton : Button
    {
        public SmallButton()
        {
            FontSize = 14;
        }
    }
}
