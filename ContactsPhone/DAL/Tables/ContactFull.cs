/*
 * Local synced row for a contact, mapped to and from the server's Person record. Owner ids are
 * kept as one comma-separated string, which LoadFromDTO builds and SaveToDTO splits back into a
 * list. The account link can be held as a local id, a server id or both.
 */
using System.Collections.Generic;
using ContactsPhone.Abstractions;
using SQLite;
using System;

namespace ContactsPhone.DAL.Tables
{
    public class ContactFull : SyncedObject
    {
        [MaxLength(255)]
        [Indexed]
        public string FirstName { get; set; }

        [MaxLength(255)]
        [Indexed]
        public string LastName { get; set; }

        [MaxLength(255)]
        public string Email { get; set; }

        [MaxLength(255)]
        public string Salutation { get; set; }

        [MaxLength(100)]
        public string NativeDeviceId { get; set; }

        [Indexed]
        public string Title { get; set; }

        public long? AccountLocalId { get; set; }

        public long? AccountServerId { get; set; }

        public string OwnersIds { get; set; }

        /// <summary>
        /// Fills only fields known to the server, leaving LocalId, AccountLocalId and
        /// NativeDeviceId unset. Owners [3, 8] become "3,8".
        /// </summary>
        public static ContactFull LoadFromDTO(DTO.Person dto)
        {
            return new ContactFull()
            {
                ServerId = dto.Id,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                Email = dto.Email,
                Salutation = dto.Salutation,
                IsActive = dto.IsActive ? 1 : 0,
                AccountServerId = dto.AccountId,
                OwnersIds = string.Join(",", dto.Owners)
            };
        }

        /// <summary>
        /// A null or empty OwnersIds gives an empty owner list; otherwise each token is parsed with
        /// Convert.ToInt64. A null Email is sent as an empty string, and doOwnerUpdate is always
        /// true.
        /// </summary>
        public DTO.Person SaveToDTO()
        {
            var owners = new List<long>();
            if (!string.IsNullOrEmpty(this.OwnersIds))
            {
                foreach (var ownerId in this.OwnersIds.Split(','))
                {
                    owners.Add(Convert.ToInt64(ownerId));
                }
            }

            return new DTO.Person()
            {
                Id = this.ServerId,
                Email = this.Email == null ? "" : this.Email,
                FirstName = this.FirstName,
                IsActive = this.IsActive == 1 ? true : false,
                LastName = this.LastName,
                Salutation = this.Salutation,
                AccountId = this.AccountServerId,
                Owners = owners,
                doOwnerUpdate = true
            };
        }
    }
}
