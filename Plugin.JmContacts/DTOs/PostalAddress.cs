/*
 * A postal address record with a type and four text parts, each in a DataItem that starts clean;
 * IsDirty is true once any of the five Values is assigned.
 */
namespace Plugin.JmContacts.DTOs
{
    public class PostalAddress : DataRecord
    {
        public DataItem<AddressType> AddressType { get; set; }
        public DataItem<string> Street { get; set; }
        public DataItem<string> City { get; set; }
        public DataItem<string> Postcode { get; set; }
        public DataItem<string> Country { get; set; }

        public override bool IsDirty()
        {
            return this.AddressType.IsDirty || Street.IsDirty || City.IsDirty || Postcode.IsDirty || Country.IsDirty;
        }

        /// <summary>
        /// The four strings share one type, so a swapped argument order still compiles; keep
        /// street, city, postcode, country.
        /// </summary>
        public PostalAddress(string dataId, string street, string city, string postcode, string country, AddressType addressType) : base(dataId)
        {
            this.AddressType = new DataItem<AddressType>(addressType);
            Street = new DataItem<string>(street);
           City = new DataItem<string>(city);
            Postcode = new DataItem<string>(postcode);
            Country = new DataItem<string>(country);
        }


    }
}
