using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed codelists response; data hides the base object with codelists.
    /// </summary>
    public class GetCodelistsResponse : JsonResponse
    {
        new public List<Codelist> data { get; set; }
    }
}
