/*
 * Declares the callback for a modified calendar event and the schedule-versus-history view modes.
 */
using ContactsPhone.DAL.Tables;

namespace ContactsPhone
{
	public delegate void EventModified(CalendarEvent theEvent);
}

namespace ContactsPhone.ViewModel
{
	#region Support classes/enums

	public enum CalendarViewMode { Schedule, History }
	#endregion
}
