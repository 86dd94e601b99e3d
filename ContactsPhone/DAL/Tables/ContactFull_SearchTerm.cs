/*
 * Holds a search term and its category linked to a parent contact, filled from the server's
 * PersonSearchTermMobile object.
 */
using ContactsPhone.Abstractions;
using ContactsPhone.DTO;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class ContactFull_SearchTerm : SyncedObject
    {
        public long ParentId { get; set; }
        public string TermName { get; set; }
        public string CategoryName { get; set; }

        /// <summary>
        /// Copies the server id, the names and the active flag as 1 or 0, marks the row clean, and
        /// leaves ParentId unset.
        /// </summary>
        public static ContactFull_SearchTerm LoadFromDTO(PersonSearchTermMobile serverTerm)
        {
            var termObj = new ContactFull_SearchTerm()
            {
                IsActive = serverTerm.IsActive ? 1 : 0,
                IsDirty = 0,
                CategoryName = serverTerm.CategoryName,
                ServerId = serverTerm.Id,
                TermName = serverTerm.TermName
            };
            return termObj;
        }
    }
}
