/*
 * User row keyed by a caller-set LocalId, with a display Title that mirrors UserName and is not
 * stored.
 */
using ContactsPhone.Abstractions;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class User : IDBObject
    {
        [PrimaryKey]
        public long LocalId { get; set; }
        public long ServerId { get; set; }
        [MaxLength(255)]
        public string UserName { get; set; }

        [Ignore]
        public string Title
        {
            get { return UserName; }
        }

        public static User LoadFromDTO(DTO.User dtoUser)
        {
            // The server id fills both LocalId and ServerId, so the local and server keys match.
            return new User { LocalId = dtoUser.Id,ServerId = dtoUser.Id, UserName = dtoUser.UserName };
        }
    }
}
