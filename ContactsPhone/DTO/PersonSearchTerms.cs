/*
 * Defines two shapes for a person's search terms: a mobile one with term name, value and category,
 * and a server one with ids, title and category. PersonSearchTermsServer groups the server shape
 * under one owner and fills it from local ContactFull rows through LoadFromContactFull.
 */
using System.Collections.Generic;
using ContactsPhone.DAL.Tables;

namespace ContactsPhone.DTO
{
    public class PersonSearchTermMobile
    {
        public long? Id { get; set; }
        public long? OwnerId { get; set; }

        public bool IsActive { get; set; }
        
        public string TermName { get; set; }
        public string TermValue { get; set; }
        public string CategoryName { get; set; }
    }

    public class PersonSearchTermServer
    {
        public long? Id { get; set; }
        public long? OwnerSearchTermId { get; set; }

        public string Title { get; set; }

        public bool IsActive { get; set; }

        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
    }

    public class PersonSearchTermsServer
    {
        public long OwnerId { get; set; }
        public List<PersonSearchTermServer> Terms { get; set; }
        public string ObjectType { get; set; }

        public PersonSearchTermsServer()
        {
            // Starts with an empty list so that LoadFromContactFull can add items without a null
            // check.
            Terms = new List<PersonSearchTermServer>();
        }

        /// <summary>
        /// A contact without a ServerId gives OwnerId 0. Each local term supplies only its ServerId
        /// and its active flag, where the integer 1 means active, so Title and the category stay
        /// unset. Terms is not cleared, so a second call appends again.
        /// </summary>
        public void LoadFromContactFull(ContactFull contact, List<ContactFull_SearchTerm> contactTerms)
        {
            OwnerId = contact.ServerId ?? 0;
            ObjectType = "person";

            foreach (var ct in contactTerms)
            {
                PersonSearchTermServer pst = new PersonSearchTermServer
                {
                    Id = ct.ServerId,
                    IsActive = (ct.IsActive == 1),
                    OwnerSearchTermId = null
                };
                Terms.Add(pst);
            }
        }
    }


    
}
