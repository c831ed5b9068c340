using System.DirectoryServices;
using System.Text;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.Auth;
using EVBENIA.Contracts.Dtos.EnrolledUsers;
using EVBENIA.Contracts.Dtos.Shared;
using EVBENIA.Contracts.Dtos.Users;
using EVBENIA.Contracts.Repositories;

namespace EVBENIA.Core.Services;

/// <summary>
/// The directory work the portal asks for, on AgentADManager's connection and helpers.
/// Directory errors are not caught here: they reach ClientChannel, which sets the handler's
/// error code.
/// </summary>
public partial class ADManager : AgentADManager, IADRepository
{
    public ADManager()
    {
    }

    public ADManager(ConnectivityDto dcInfo) : base(dcInfo)
    {
    }

    /// <summary>
    /// Takes the connection settings and binds to the first domain controller that accepts them.
    /// </summary>
    public StatusDto Connect(ConnectivityDto dcInfo)
    {
        _adAdmin = dcInfo.Admin;
        _adPassword = dcInfo.Password;
        _rootOUDN = dcInfo.RootOU;
        foreach (var server in dcInfo.DomainControllers.Split(','))
        {
            _adServer = server;
            if (Connect(_rootOUDN))
            {
                return new StatusDto { IsSuccess = true };
            }
        }
        _adServer = null;
        return new StatusDto { ErrorDetails = "Unable to bind to a domain controller" };
    }

    public StatusDto TestDCConnectivity()
    {
        var isConnected = Connect(_rootOUDN);
        return new StatusDto { IsSuccess = isConnected, ErrorDetails = isConnected ? null : "Unable to bind to the domain controller" };
    }

    /// <summary>
    /// Creates an enabled user named connectivity.Username under the root OU.
    /// </summary>
    public StatusDto AddUser(ConnectivityDto connectivity)
    {
        if (CheckObjectExistsInAd("cn", connectivity.Username, _rootOUDN))
        {
            return new StatusDto { ErrorDetails = $"User '{connectivity.Username}' already exists" };
        }
        using var parent = BuildDirectoryEntry(_rootOUDN);
        // The new entry shares the parent's connection, which disposing the parent closes.
        var user = parent.Children.Add("CN=" + connectivity.Username, "user");
        user.Properties[ObjectClass].Value = "user";
        user.Properties["sAMAccountName"].Value = GetAvailableSAMName(connectivity.Username);
        user.CommitChanges();
        user.RefreshCache();
        SetDefaultUserAccount(user.Properties[DistinguishedName].Value.ToString());
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// Deletes the user AddUser creates: CN=Username directly under the root OU.
    /// </summary>
    public StatusDto DeleteUser(ConnectivityDto connectivity)
    {
        using var user = BuildDirectoryEntry($"CN={connectivity.Username},{_rootOUDN}");
        user.DeleteTree();
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto CheckUserExistance(UserExistanceDto input)
    {
        var exists = CheckObjectExists(Contracts.Enums.objectClass.User, input.Username, _rootOUDN ?? "");
        return new StatusDto { IsSuccess = exists, ErrorCode = exists ? null : Error };
    }

    /// <summary>
    /// The credentials are the end user's own (ClientChannel puts them in the connection), so a
    /// bind tells whether they are right.
    /// </summary>
    public AdUserAuthenticateOutputDto EndUserAuthenticate(ADUserAuthDto input)
    {
        var isAuthenticated = Connect(_rootOUDN);
        return new AdUserAuthenticateOutputDto { IsSuccess = isAuthenticated, ErrorDetails = isAuthenticated ? null : "Invalid username or password" };
    }

    /// <summary>
    /// Every attribute of the user, first value as text; null when the user is not found.
    /// </summary>
    public Dictionary<string, string> GetAllUserDetails(ConnectivityDto connectivity)
    {
        var sr = FindUser(connectivity.Username);
        return sr?.Properties.PropertyNames.Cast<string>().ToDictionary(p => p, p => GetSRPropertyStr(sr, p));
    }

    public AdUserDetailOutDto GetUserDetails(AdUserDetailDto input)
    {
        var sr = FindUser(input.Username);
        if (sr == null)
        {
            return new AdUserDetailOutDto { ErrorDetails = $"User '{input.Username}' not found" };
        }
        return new AdUserDetailOutDto
        {
            IsSuccess = true,
            UserDN = GetSRPropertyStr(sr, DistinguishedName),
            DisplayName = GetSRPropertyStr(sr, "displayName"),
            Email = GetSRPropertyStr(sr, Mail),
            UserPrincipalName = GetSRPropertyStr(sr, Upn)
        };
    }

    /// <summary>
    /// Reads the attributes named by input.Attributes' keys.
    /// </summary>
    public ADUserProfileDto GetADUserProfileValues(ADUserProfileDto input)
    {
        using var user = BuildDirectoryEntry(input.UserDN);
        var values = input.Attributes.Keys.ToDictionary(k => k, k => user.Properties[k].Value?.ToString());
        return new ADUserProfileDto { IsSuccess = true, UserDN = input.UserDN, Attributes = values };
    }

    public StatusDto UpdateProfile(ADUserProfileDto input)
    {
        using var user = BuildDirectoryEntry(input.UserDN);
        foreach (var attribute in input.Attributes)
        {
            user.Properties[attribute.Key].Value = string.IsNullOrEmpty(attribute.Value) ? null : attribute.Value;
        }
        user.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// Resets the password as the admin. unicodePwd takes the UTF-16LE bytes of the quoted
    /// password, passed as a string of those byte values.
    /// </summary>
    public StatusDto UpdateUserPassword(UpdatePasswordDto input)
    {
        using var user = BuildDirectoryEntry(input.UserDN);
        user.Properties["unicodePwd"].Value = new string(Encoding.Unicode.GetBytes("\"" + input.NewPassword + "\"").Select(b => (char)b).ToArray());
        user.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto UnlockUser(UserDNDto input)
    {
        using var user = BuildDirectoryEntry(input.UserDN);
        user.Properties["lockoutTime"].Value = "0";
        user.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// Flips ACCOUNTDISABLE (0x2) in userAccountControl: a disabled user is enabled and the other
    /// way round.
    /// </summary>
    public StatusDto ToggleADUserState(AdObjectsInputDto input)
    {
        using var user = BuildDirectoryEntry(input.ObjectDn);
        var userAccountControl = Convert.ToInt32(user.Properties["userAccountControl"].Value);
        user.Properties["userAccountControl"].Value = (userAccountControl ^ 0x2).ToString();
        user.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    public AccountExpiryDateOutputDto GetAccountExpiryDate(ADPropertiesGetInputDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        using var searcher = new AgentDirectorySearcher(entry, "(objectClass=*)", new[] { "accountExpires" }, SearchScope.Base);
        var sr = searcher.FindOne();
        return new AccountExpiryDateOutputDto { IsSuccess = true, AccountExpiryDate = GetSRPropertyDateTime(sr, "accountExpires") };
    }

    /// <summary>
    /// Writes the date as a UTC file time; no date writes the "never expires" value.
    /// </summary>
    public StatusDto UpdateAccountExpiryDate(ADAccountExpiryDateInputDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        entry.Properties["accountExpires"].Value = (input.AccountExpiryDate?.ToFileTimeUtc() ?? long.MaxValue).ToString();
        entry.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// Finds a user in the domain by "DOMAIN\sam", sAMAccountName or userPrincipalName.
    /// </summary>
    private SearchResult FindUser(string username)
    {
        var sam = EscapeLdapFilterValue(username.Split('\\').Last());
        using var domain = BuildDirectoryEntry(GetADDomainDN());
        using var searcher = new AgentDirectorySearcher(domain, $"(&(objectClass=user)(|(sAMAccountName={sam})(userPrincipalName={EscapeLdapFilterValue(username)})))");
        return searcher.FindOne();
    }
}
