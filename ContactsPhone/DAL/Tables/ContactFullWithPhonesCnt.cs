/*
 * Extends ContactFull with a phone count, nullable coordinates and a distance value.
 */
using ContactsPhone.Abstractions;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class ContactFullWithPhonesCnt : ContactFull
    {
        public int PhonesCnt { get; set; }
        public float? Latitude { get; set; }
        public float? Longitude { get; set; }
        public double Distance { get; set; }
    }
}
