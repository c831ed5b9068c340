using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.Users;

public class UserExistanceDto
{
    public string Username { get; set; }
}

/// <summary>
/// A user's profile attributes by LDAP name; an empty value clears the attribute on update.
/// </summary>
public class ADUserProfileDto : StatusDto
{
    public string UserDN { get; set; }
    public Dictionary<string, string> Attributes { get; set; }
}

public class UpdatePasswordDto
{
    public string UserDN { get; set; }
    public string NewPassword { get; set; }
}

public class AdUserPasswordDto
{
    public string UserDn { get; set; }
    public string NewPassword { get; set; }
}

public class UserDNDto
{
    public string UserDN { get; set; }
}
