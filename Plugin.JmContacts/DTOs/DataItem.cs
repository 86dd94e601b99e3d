namespace Plugin.JmContacts.DTOs
{
    /// <summary>
    /// DataItem represents each individual property to be represented by the final contact. 
    /// Contains the value and an internal property to determine whether the value has been updated since the contact 
    /// originally was loaded (and we need to update the device with the item at time of contact update).
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DataItem<T>
    {
        /// <summary>
        /// Becomes true on any Value assignment, even when the new value equals the old one, and
        /// nothing resets it.
        /// </summary>
        private bool isDirty;
        private T value;

        public bool IsDirty
        {
            get
            {
                return isDirty;

            }
        }

        public T Value
        {
            get
            {
                return value;
            }
            // Every write marks the item dirty, so assign only values that should be sent to the
            // device on update.
            set
            {
                isDirty = true;
                this.value = value;
            }
        }

        // since we always initialize the datatime with an actual value, set the flag to false
        public DataItem(T itemVal)
        {
            // Writes the field directly, bypassing the setter, so a freshly loaded item does not
            // count as edited.
            value = itemVal;
            isDirty = false;
        }
    }
}
