/*
 * A list of contact items labelled by Key that copies the optional initial items in order; a null
 * list leaves it empty.
 */
using System.Collections.Generic;

namespace ContactsPhone.Classes
{
	public class ContatsListViewGroup : List<ContactListItem>
	{
		public string Key { get; private set; }
		public ContatsListViewGroup ( string key, List<ContactListItem> items = null )
		{
			Key = key;
			if ( items != null ) {
				foreach ( ContactListItem c in items ) {
					Add ( c );
				}
			}
		}
	}

}
