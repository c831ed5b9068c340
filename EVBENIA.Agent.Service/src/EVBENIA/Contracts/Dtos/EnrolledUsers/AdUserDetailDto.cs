/*
 * Looks up a directory user by Username; the result adds the user's DN, display name, email and
 * UPN.
 */
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.EnrolledUsers;

public class AdUserDetailDto
{
    public string Username { get; set; }
}

public class AdUserDetailOutDto : StatusDto
{
    public string UserDN { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string UserPrincipalName { get; set; }
}
