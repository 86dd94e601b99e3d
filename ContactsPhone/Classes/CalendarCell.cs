/*
 * Holds the display state of one calendar grid cell: its day text, colours, grid position, border
 * and the events on that day. Adding an event creates the list on demand and turns on the dot
 * marker, while Reset and ClearEvents empty the list and turn the marker off again. A cell without
 * text reports a transparent background whatever colour was stored.
 */
using System.Collections.Generic;
using ContactsPhone.DAL.Tables;
using Xamarin.Forms;

namespace ContactsPhone.Classes
{
    public class CalendarCell
    {
        private Color backgroundColor = Color.Transparent;
        public string Text { get; set; }
        public Color BackgroundColor
        {
            get
            {
                // An empty or null Text hides the stored colour without discarding it, so setting
                // Text again brings that colour back.
                if (string.IsNullOrEmpty(Text))
                {
                    return Color.Transparent;
                }
                return this.backgroundColor;
            }
            set
            {
                this.backgroundColor = value;
            }
        }
        public Color TextColor { get; set; } = Color.Black;
        public bool DotImageVisible { get; set; }
        public Label DayLabel { get; set; }
        public List<CalendarEvent> Events { get; set; }
        public int BorderWidth { get; set; }
        public void AddEvent(CalendarEvent evt)
        {
            if (this.Events == null)
            {
                this.Events = new List<CalendarEvent>();
            }

            this.Events.Add(evt);
            this.DotImageVisible = true;
        }

        public int Row { get; set; }
        public int Col { get; set; }

        public CalendarCell()
        {
            this.DotImageVisible = false;
        }

        public void Reset()
        {
            this.Text = "";
            this.BackgroundColor = Color.Transparent;
            this.ClearEvents();
        }

        public void ClearEvents()
        {
            if (this.Events != null)
            {
                this.Events.Clear();
            }
            this.DotImageVisible = false;
        }
    }
}
