/*
 * Button preset with a 2-unit blue border, bold text, and 10-unit margins on every side except the
 * bottom.
 */
using Xamarin.Forms;

namespace ContactsPhone.Controls
{
    public class MenuButton : Button
    {
        public MenuButton()
        {
            BorderColor = Color.FromRgb(51, 122, 183);
            BorderWidth = 2;
            FontAttributes = FontAttributes.Bold;
            Margin = new Thickness(10, 10, 10, 0);
        }
    }
}
