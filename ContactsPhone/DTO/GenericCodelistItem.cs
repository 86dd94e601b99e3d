/*
 * Represents one codelist entry with a string Id and a Title, optionally tied to a category.
 */
namespace ContactsPhone.DTO
{
    public class GenericCodelistItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }

        public GenericCodelistItem()
        {

        }

        public GenericCodelistItem(string id, string title)
        {
            Id = id;
            Title = title;
        }

        /// <summary>
        /// Numeric ids are stored as text, so 42 becomes "42".
        /// </summary>
        public GenericCodelistItem(long id, string title)
        {
            Id = id.ToString();
            Title = title;
        }

        /// <summary>
        /// Id and Title both take the same value.
        /// </summary>
        public GenericCodelistItem(string idAndTitle)
        {
            Id = idAndTitle;
            Title = idAndTitle;
        }
    }
}
