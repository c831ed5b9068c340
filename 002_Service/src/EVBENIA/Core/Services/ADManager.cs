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
/// </summary>
public partial class ADManager : AgentADManager, IADRepository
{
    public ADManager()
    {
    }

    public ADManager(ConnectivityDto dcInfo) : base(dcInfo)
    {
    }

    public StatusDto Connect(ConnectivityDto dcInfo) => throw new NotImplementedException();
    public StatusDto TestDCConnectivity() => throw new NotImplementedException();
    public StatusDto AddUser(ConnectivityDto connectivity) => throw new NotImplementedException();
    public StatusDto DeleteUser(ConnectivityDto connectivity) => throw new NotImplementedException();
    public StatusDto CheckUserExistance(UserExistanceDto input) => throw new NotImplementedException();
    public AdUserAuthenticateOutputDto EndUserAuthenticate(ADUserAuthDto input) => throw new NotImplementedException();
    public Dictionary<string, string> GetAllUserDetails(ConnectivityDto connectivity) => throw new NotImplementedException();
    public AdUserDetailOutDto GetUserDetails(AdUserDetailDto input) => throw new NotImplementedException();
    public ADUserProfileDto GetADUserProfileValues(ADUserProfileDto input) => throw new NotImplementedException();
    public StatusDto UpdateProfile(ADUserProfileDto input) => throw new NotImplementedException();
    public StatusDto UpdateUserPassword(UpdatePasswordDto input) => throw new NotImplementedException();
    public StatusDto UnlockUser(UserDNDto input) => throw new NotImplementedException();
    public StatusDto ToggleADUserState(AdObjectsInputDto input) => throw new NotImplementedException();
    public StatusDto GetAccountExpiryDate(ADPropertiesGetInputDto input) => throw new NotImplementedException();
    public StatusDto UpdateAccountExpiryDate(ADAccountExpiryDateInputDto input) => throw new NotImplementedException();
}
