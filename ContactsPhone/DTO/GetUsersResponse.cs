using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed users response; data hides the base object with user entries.
    /// </summary>
    public class GetUsersResponse : JsonResponse
    {
        new public List<User> data { get; set; }
    }
}
