namespace ContactsPhone.DTO
{
    public abstract class GenericEvent
    {
        /// <summary>
        /// Both a ServerId of 0 and a null ServerId give null, so callers can test one value for a
        /// server-side event.
        /// </summary>
        public long? Id
        {
            //Local events have server id = 0, but they have a local db id.
            get
            {
                if (ServerId == 0)
                {
                    return null;
                }
                else
                {
                    return ServerId;
                }
            }
        }
        public long? ServerId { get; set; }
        public long UserId { get; set; }
        public string User { get; set; } //The full name of this event's participant.
        public long OwnerId { get; set; }
        public bool IsActive { get; set; }
    }
}
