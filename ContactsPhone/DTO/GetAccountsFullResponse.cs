using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed accounts response; data hides the base object with organizations.
    /// </summary>
    public class GetAccountsFullResponse : JsonResponse
    {
        new public List<Organization> data { get; set; }
    }
}
