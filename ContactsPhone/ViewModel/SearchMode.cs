/*
 * Declares a parameterless change callback and the three search modes.
 */
namespace ContactsPhone.ViewModel
{
	public delegate void Changed();
	public enum SearchMode { Simple, Advanced, NearMe }
}
