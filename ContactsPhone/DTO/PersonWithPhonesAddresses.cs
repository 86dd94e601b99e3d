/*
 * Bundles a Person with its phones and addresses. The two subclasses differ only in their search
 * terms: a flat list for mobile, and the grouped PersonSearchTermsServer for the server.
 */
using System.Collections.Generic;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Services;

namespace ContactsPhone.DTO
{
    public abstract class PersonWithPhonesAddressesBase
    {
        public Person Person { get; set; }
        public List<PersonPhone> Phones { get; set; }
        public List<PersonAddress> Addresses { get; set; }
    }

    public class PersonWithPhonesAddressesMobile : PersonWithPhonesAddressesBase
    {
        public List<PersonSearchTermMobile> SearchTerms { get; set; }
    }

    public class PersonWithPhonesAddressesServer : PersonWithPhonesAddressesBase
    {
        public PersonSearchTermsServer SearchTerms { get; set; }
    }
}
