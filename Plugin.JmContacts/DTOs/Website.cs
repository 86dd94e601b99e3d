/*
 * A single URL record; IsDirty follows only its Url item, which turns dirty once Value is
 * assigned.
 */
namespace Plugin.JmContacts.DTOs
{
    public class Website : DataRecord
    {
        public DataItem<string> Url { get; set; }

        public override bool IsDirty()
        {
            return Url.IsDirty;
        }

        public Website(string dataId, string website) : base(dataId)
        {
            Url = new DataItem<string>(website);
        }
    }
}
