using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.Users;

public class UserExistanceDto
{
}

public class ADUserProfileDto : StatusDto
{
}

public class UpdatePasswordDto
{
    public string UserDN { get; set; }
}

public class AdUserPasswordDto
{
    public string UserDn { get; set; }
}

public class UserDNDto
{
}
