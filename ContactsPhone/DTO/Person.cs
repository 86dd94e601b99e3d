/*
 * Represents a contact person for sync, with a list of owner ids. It can also be built from a
 * device contact from the JmContacts plugin.
 */
using Plugin.JmContacts.DTOs;
using System.Collections.Generic;
using System.Linq;

namespace ContactsPhone.DTO
{
    public class Person
    {
        public long? Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Salutation { get; set; }
        public bool IsActive { get; set; }
        public long? AccountId { get; set; }
        public List<long> Owners { get; set; }
        public bool doOwnerUpdate { get; set; } //only set on db objects where the employee has changed the owner list!

        public Person()
        {
            // Owners starts as an empty list rather than null, so ids can be added at once.
            Owners = new List<long>(); //owner assignment
        }

        public static Person LoadFromDeviceContact(Contact deviceContact)
        {

            var emailAddress = "";
            // Only the first device email is kept. With no emails, Email stays an empty string.
            var loopEmail = deviceContact.Emails.FirstOrDefault();
            if (loopEmail!=null) { emailAddress = loopEmail.EmailAddress.Value; }

            // Id and AccountId stay null and Owners stays empty, so the new person has no server
            // id yet. Every person built here is marked active.
            var personToPersist = new Person()
            {
                Email = emailAddress,
                FirstName = deviceContact.FirstName,
                LastName = deviceContact.Surname,
                IsActive = true,
                Salutation = deviceContact.Prefix,
            };
            return personToPersist;
        }
    }
}
