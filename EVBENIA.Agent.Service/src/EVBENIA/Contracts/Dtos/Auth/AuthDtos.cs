/*
 * Request and result shapes for checking the credentials of a directory user and of an OU admin;
 * both results inherit StatusDto.
 */
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.Auth;

public class ADUserAuthDto
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string OUDN { get; set; }
}

public class AdUserAuthenticateOutputDto : StatusDto
{
}

public class AuthRemoteOUAdminDto
{
    public string Username { get; set; }
    public string Password { get; set; }
}

public class AuthOUAdminOutputDto : StatusDto
{
    public Dictionary<string, string> UserDetails { get; set; }
}
