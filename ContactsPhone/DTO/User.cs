/*
 * Holds a user's numeric id and user name.
 */
namespace ContactsPhone.DTO
{
    public class User
    {
        public long Id { get; set; }
        public string UserName { get; set; }
    }
}
