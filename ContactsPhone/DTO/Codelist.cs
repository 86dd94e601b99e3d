/*
 * Holds one named codelist and its items; Content starts as an empty list, not null.
 */
using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    public class Codelist
    {
        public string Identifier { get; set; }
        public List<GenericCodelistItem> Content { get; set; }

        public Codelist()
        {
            Content = new List<GenericCodelistItem>();
        }
    }
}
