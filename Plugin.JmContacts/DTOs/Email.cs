/*
 * An email record with address and type, each wrapped in a DataItem that starts clean; IsDirty
 * turns true once either Value is assigned, even to the same value.
 */
namespace Plugin.JmContacts.DTOs
{
    public class Email : DataRecord
    {
        public DataItem<EmailType> EmailType { get; set; }
        public DataItem<string> EmailAddress { get; set; }
        public override bool IsDirty()
        {
            return this.EmailType.IsDirty || EmailAddress.IsDirty;
        }

        public Email(string dataId, string emailAddress, EmailType emailType) : base(dataId)
        {
            EmailAddress = new DataItem<string>(emailAddress);
            this.EmailType = new DataItem<EmailType>(emailType);
        }

    }
}
