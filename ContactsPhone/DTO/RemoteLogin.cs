/*
 * Holds the ticket, user id and user name of a remote login.
 */
namespace ContactsPhone.DTO
{
    internal class RemoteLogin
    {
        public string Ticket { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
    }
}
