/*
 * Holds one account organization with its optional id and active flag.
 */
using ContactsPhone.Classes;

namespace ContactsPhone.DTO
{
    public class Organization
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}
