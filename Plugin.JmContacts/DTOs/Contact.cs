/*
 * Holds one contact: name and work fields as plain strings, plus four lists of Phone, Email,
 * PostalAddress and Website records whose items track their own changes. Every constructor creates
 * the four lists empty, so ToString can loop over them even on a new contact. The raw contact id
 * and the account name and type can only be given through the constructors and stay null
 * otherwise.
 */
using System.Collections.Generic;

namespace Plugin.JmContacts.DTOs
{
    /// <summary>
    /// Contact represents the data sent to the InsertContact.
    /// </summary>
    public class Contact
    {
        // ReadOnly props data
        private string rawContactId;

        // properties exposed for gets / sets
        public string RawContactId
        {
            get
            {
                return this.rawContactId;
            }
        }

        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string Nickname { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }

        public string Company { get; set; }
        public string Position { get; set; }
        public string SIP { get; set; }

        // a list of all things related to a contact
      	public List<Phone> Phones { get; set; }
        public List<Email> Emails { get; set; }
        public List<PostalAddress> Addresses { get; set; }
        public List<Website> Websites { get; set; }

        // ReadOnly props 
        public string AccountName { get; }
        public string AccountType { get; }

        // All internal records - created new lists for everything
        private void CreateMemberObjects()
        {
            this.Emails = new List<Email>();
            this.Addresses = new List<PostalAddress>();
            this.Websites = new List<Website>();
            this.Phones = new List<Phone>();
        }

        public Contact()
        {
            CreateMemberObjects();
        }

        public Contact(string rawContactId)
        {
            CreateMemberObjects();
            this.rawContactId = rawContactId;
        }

        public Contact(string rawContactId, string accountName, string accountType)
        {
            CreateMemberObjects();
            this.rawContactId = rawContactId;
            this.AccountName = accountName;
            this.AccountType = accountType;
        }


        public override string ToString()
        {
            // build composite strings for phone, emails, urls and addressees
            string phones = "";
            string emails = "";
            string addresses = "";
            string website = "";

            // Each phone number is followed by a space, so numbers "123" and "456" give "123 456
            // ".
            foreach (Phone p in this.Phones)
                phones += p.Number.Value + " ";

            foreach (Email e in this.Emails)
                emails += e.EmailAddress.Value + " ";

            foreach (Website w in this.Websites)
                website += w.Url.Value + " ";

            // Street, City and Country are joined with no separator and Postcode is not included;
            // Street "1 Main", City "Leeds", Country "UK" gives "1 MainLeedsUK ".
            foreach (PostalAddress a in this.Addresses)
                addresses += a.Street.Value + a.City.Value + a.Country.Value + " ";


            // Index 12 puts RawContactId first, then indexes 0 to 11 follow in argument order, so
            // the result reads "# id - prefix first surname ... websites #"; null fields show as
            // empty text.
            return string.Format("# {12} - {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11} #",
                   Prefix, FirstName, Surname, Suffix, Position, Nickname, Company, SIP, 
                             phones, emails, addresses, website, this.RawContactId);
        }

    } 
}
