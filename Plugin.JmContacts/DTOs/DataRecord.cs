/*
 * Base for contact detail records: stores the device data id once, and subclasses define IsDirty
 * from their items.
 */
namespace Plugin.JmContacts.DTOs
{
    public abstract class DataRecord
    {
        private string dataId;

        public abstract bool IsDirty();

        public string DataId
        {
            get
            {
                return dataId;
            }
        }

        public DataRecord(string dataId)
        {
            this.dataId = dataId;

        }
    }
}
