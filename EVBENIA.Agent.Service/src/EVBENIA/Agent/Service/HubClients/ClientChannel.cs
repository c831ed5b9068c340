/*
 * Registers the handlers that a SignalR hub connection calls by name, so that the hub can drive
 * directory operations on this agent remotely. Most handlers follow the same path: decrypt and
 * verify the request payload into a typed DTO, load the entity's stored configuration by
 * EntityGUID, map its DCConfiguration to a ConnectivityDto, build an ADManager from it, run one
 * operation and return the result through ReturnResponse tagged with the same GUID. Each call
 * makes its own DataAccessLayer and ADManager, so handlers share no state except the static
 * HubClient and ClientPublisher. Exceptions never escape a handler: they are logged through
 * ClientPublisher.LogException, and most data handlers also set an error code on the default
 * result so the hub still gets a failure reply.
 */
using EVBENIA.Agent.Service.Extension;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.Auth;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Dtos.EnrolledUsers;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Dtos.OU;
using EVBENIA.Contracts.Dtos.Shared;
using EVBENIA.Contracts.Dtos.Users;
using EVBENIA.Contracts.Repositories;
using EVBENIA.Core.Services;
using Microsoft.AspNetCore.SignalR.Client;
using EVBENIA.Contracts.Helpers;
using System;

namespace EVBENIA.Agent.Service.HubClients
{
    /// <summary>
    /// Holds no state of its own; its only member is the static registration method, which must run
    /// on a connection before the hub invokes any of these method names.
    /// </summary>
    public class ClientChannel
    {
        /// <summary>
        /// Handlers are attached by name to the given connection and stay bound for its lifetime.
        /// Calling this twice on the same connection registers a second handler for each name.
        /// Lambdas that return a value use the client-result form of On, so the returned object
        /// goes back to the hub as the invocation's result. The four lambdas that return nothing
        /// (DisconnectMediator, DisconnectAndRevokeMediator, RestartAgentService,
        /// SetEntityIsMaster) send no payload back.
        /// </summary>
        public static void AddListeners(HubConnection conn)
        {
            // Liveness probe with no arguments and no configuration lookup, so it succeeds
            // whenever the connection can dispatch calls.
            conn.On("Ping", () =>
            {
                // Unlike the other handlers, this StatusDto is returned as is and not passed
                // through ReturnResponse, because there is no EntityGUID to tag it with.
                return new StatusDto() { IsSuccess = true, ErrorDetails = "Server connected" };
            });

            // Tests domain controller connectivity for the entity named in the request, using the
            // stored configuration rather than anything supplied in the payload. This request is
            // not decrypted.
            conn.On("Connect", (RequestResponseModel model) =>
            {
                // Starts as a default StatusDto, which is what gets returned if the configuration
                // lookup reports failure or an exception is thrown, since neither path assigns
                // res.
                StatusDto res = new StatusDto();
                try
                {
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    // A fresh DataAccessLayer is created per call; the lookup is keyed only by the
                    // GUID carried on the request model.
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    
                    // Connect is the only configuration-based handler that checks IsSuccess before
                    // using DCConfiguration; on failure it skips the test and returns the default
                    // res.
                    if (configuration.IsSuccess)
                    {
                        // Map projects the stored DC configuration onto the ConnectivityDto shape
                        // that ADManager's constructor takes.
                        ConnectivityDto connectivity = configuration.DCConfiguration.Map<ConnectivityDto>();
                        ADManager rep = new ADManager(connectivity);
                        res = rep.TestDCConnectivity();
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message and object are logged; InputParams is left empty,
                    // so nothing from the request payload reaches the log. No error code is set
                    // here, unlike most of the data handlers below.
                    ClientPublisher.LogException(new ExceptionLogDto() {EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex,InputParams = "", SourceName = "ClientChannel", MethodName = "Connect" });
                }
                // Reached on success, on a failed lookup and after a caught exception alike, so
                // the hub always gets a reply tagged with the caller's EntityGUID.
                return res.ReturnResponse(model.EntityGUID);
            });

            // Drops this agent's hub connection when the hub asks it to. No reply is sent, and the
            // model argument is not read.
            conn.On("DisconnectMediator", (RequestResponseModel model) =>
            {
                try
                {
                    // This runs inside a handler on the very connection being closed, so whatever
                    // follows in this lambda runs as that connection shuts down.
                    HubClient.DisconnectFromHUB();
                }
                catch (Exception ex)
                {
                    // The log entry has no EntityName, because the model is not consulted in this
                    // handler.
                    ClientPublisher.LogException(new ExceptionLogDto() { ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DisconnectMediator" });
                }
            });

            // Disconnects first, then marks the entity's token as revoked in local storage.
            conn.On("DisconnectAndRevokeMediator", (RequestResponseModel model) =>
            {
                try
                {
                    // Order matters: if DisconnectFromHUB throws, control jumps to the catch and
                    // UpdateEntityTokenRevoked is never reached, so the token stays unrevoked.
                    HubClient.DisconnectFromHUB();
                    DataAccessLayer dataCon = new DataAccessLayer();

                    // The revoke is keyed by the request's EntityGUID and runs after the
                    // connection has been asked to close, so it does not depend on the hub still
                    // being reachable.
                    dataCon.UpdateEntityTokenRevoked(model.EntityGUID);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DisconnectAndRevokeMediator" });

                }
            });

            // Reports whether the domain controller is reachable for this entity. AgentADManager
            // is built from the GUID alone, so the configuration lookup happens inside that class
            // and not here.
            conn.On("VerifyDCCredential", (RequestResponseModel model) =>
            {
                // A default GeneralDto is returned if construction or the check throws, so a
                // failure reads as not connected rather than as an error reply.
                GeneralDto result = new GeneralDto();
                try
                {
                    AgentADManager manager = new AgentADManager(model.EntityGUID);
                    // Only the boolean outcome is passed back; no detail about why the check
                    // failed reaches the hub.
                    result.IsSuccess = manager.IsDCConnected();
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "VerifyDCCredential" });
                }
                return result.ReturnResponse(model.EntityGUID);
            });
            // Asks the host to restart the agent's own service by its fixed service name; no reply
            // is sent.
            conn.On("RestartAgentService", (RequestResponseModel model) =>
            {
                try
                {
                    // Because this restarts the process hosting this connection, the handler may
                    // not finish normally. A failure to start the restart is only logged.
                    ServiceHelper.RestartService("EVBENIAAgentService");

                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "RestartAgentService" });
                }
            });

            // OU
            conn.On("CreateADOrganization", (RequestResponseModel model) =>
            {
                // Default output, returned with the error code below if anything in the try block
                // throws.
                AddOUOutputDto result = new AddOUOutputDto();
                try
                {
                    // From here on the payload is encrypted. Each handler decrypts it into the DTO
                    // type it expects, and any exception from verification, decryption, the lookup
                    // or the AD call ends up in that handler's catch block.
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AddOUInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    // Unlike Connect, IsSuccess is not checked before DCConfiguration is used.
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // Overrides the configured root OU only when the caller names an OU. For
                    // example, OUDN "OU=Sales,DC=corp,DC=local" replaces RootOU before mapping,
                    // while "DC=corp,DC=local" or an empty value leaves the stored RootOU in
                    // place.
                    if (!string.IsNullOrEmpty(input.OUDN) && input.OUDN.ContainsEx("OU="))
                    {
                        // This change is made on the object just loaded for this call and must
                        // happen before Map runs, because the ConnectivityDto copies RootOU at
                        // that point.
                        configuration.DCConfiguration.RootOU = input.OUDN;
                    }
                    // ADManager receives the possibly overridden RootOU through the mapped
                    // ConnectivityDto, while CreateADOrganization gets the full decrypted input.
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.CreateADOrganization(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "CreateADOrganization" });
                    // Because result is the default instance at this point, the reply carries only
                    // this error code; the exception detail goes only to the log.
                    result.ErrorCode = "20100031";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            conn.On("AddUser", (RequestResponseModel model) =>
            {
                // StatusDto reply. On exception it carries the error code set below and nothing
                // else.
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<OUAdminDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ConnectivityDto connectivity = configuration.DCConfiguration.Map<ConnectivityDto>();
                    // The decrypted username is placed on the connectivity object, and the same
                    // object is given both to the ADManager constructor and to AddUser. The rest
                    // of its fields come from the stored DC configuration.
                    connectivity.Username = input.Username;
                    ADManager rep = new ADManager(connectivity);
                    result = rep.AddUser(connectivity);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "AddUser" });
                    // Same error code as the CreateADOrganization handler, so the code alone does
                    // not tell the two failures apart.
                    result.ErrorCode = "20100031";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Checks an end user's credentials against the directory for this entity.
            conn.On("EndUserAuthenticate", (RequestResponseModel model) =>
            {
                // Default output; if authentication throws, it goes back with the error code
                // below.
                AdUserAuthenticateOutputDto result = new AdUserAuthenticateOutputDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADUserAuthDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ConnectivityDto connectivity = configuration.DCConfiguration.Map<ConnectivityDto>();
                    // Admin, Password and RootOU on the mapped connectivity are replaced with the
                    // end user's username, password and OU. The ADManager is then built from the
                    // caller's credentials, not from the stored administrator account.
                    connectivity.Admin = input.Username;
                    connectivity.Password = input.Password;
                    // RootOU is replaced even when input.OUDN is empty or null; there is no "OU="
                    // guard here, unlike the tree handlers.
                    connectivity.RootOU = input.OUDN;
                    ADManager rep = new ADManager(connectivity);
                    result = rep.EndUserAuthenticate(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "EndUserAuthenticate" });
                    result.ErrorCode = "20100191";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Validates an OU administrator's credentials and, when they work, returns that user's
            // directory details.
            conn.On("AuthenticateOUAdmin", (RequestResponseModel model) =>
            {
                // The reply object. IsSuccess is set only on a successful connection, so a failed
                // bind or an exception leaves it in its default state without UserDetails.
                AuthOUAdminOutputDto result = new AuthOUAdminOutputDto();
                // Holds the connection attempt's status locally; it is not copied into the reply,
                // so the hub sees only IsSuccess and UserDetails.
                StatusDto connRes = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AuthRemoteOUAdminDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ConnectivityDto connectivity = configuration.DCConfiguration.Map<ConnectivityDto>();
                    // The mapped stored configuration keeps its DomainControllers, but its
                    // administrator credentials are swapped for the caller's, so Connect tests the
                    // caller's account.
                    connectivity.Admin = input.Username;
                    connectivity.Password = input.Password;
                    // Built with the parameterless constructor because the connectivity is passed
                    // to Connect and GetAllUserDetails explicitly instead of at construction.
                    ADManager rep = new ADManager();
                    connRes = rep.Connect(connectivity);
                    // Details are fetched only after the credentials have been shown to work, so a
                    // failed bind returns early with no user data.
                    if (connRes.IsSuccess)
                    {
                        // Inside this block, conn names this ConnectivityDto, not the
                        // HubConnection parameter. Only the username, credentials and
                        // DomainControllers are carried over; RootOU and other stored settings are
                        // not copied.
                        ConnectivityDto conn = new ConnectivityDto()
                        {
                            Username = input.Username,
                            Admin = connectivity.Admin,
                            Password = connectivity.Password,
                            DomainControllers = connectivity.DomainControllers
                        };
                        // The lookup reuses the caller's own credentials, so what it can read
                        // follows that account's rights rather than the stored administrator's.
                        result.UserDetails = rep.GetAllUserDetails(conn);
                        result.IsSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    // No error code is set here, unlike most handlers, so after an exception the
                    // reply is the default output with nothing filled in.
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "AuthenticateOUAdmin" });
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Asks ADManager whether the user described in the decrypted input exists, using the
            // entity's stored connectivity unchanged.
            conn.On("CheckUserExistance", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UserExistanceDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.CheckUserExistance(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "CheckUserExistance" });
                    // Set only when an exception is thrown; an ordinary "not found" outcome is
                    // whatever CheckUserExistance itself returns.
                    result.ErrorCode = "20200043";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Applies profile changes from the decrypted ADUserProfileDto through the stored
            // connectivity.
            conn.On("UpdateProfile", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADUserProfileDto>(model);

                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);

                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.UpdateProfile(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateProfile" });
                    // Code reported when decryption, the lookup or the update throws; the partial
                    // state of the update is not reported.
                    result.ErrorCode = "11100081";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Reads profile attribute values for the user described in the input.
            conn.On("GetADUserProfileValues", (RequestResponseModel model) =>
            {
                // The reply uses the same DTO type as the request, so a thrown exception returns
                // an empty profile carrying only the error code.
                ADUserProfileDto result = new ADUserProfileDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADUserProfileDto>(model);

                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.GetADUserProfileValues(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetADUserProfileValues" });
                    result.ErrorCode = "20200611";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Unlocks the account named by the decrypted user DN, through the stored connectivity.
            conn.On("UnlockUser", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UserDNDto>(model);

                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);

                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.UnlockUser(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UnlockUser" });
                    result.ErrorCode = "20100161";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Returns directory details for one user; the request and reply use separate input and
            // output DTO types.
            conn.On("GetUserDetails", (RequestResponseModel model) =>
            {
                AdUserDetailOutDto result = new AdUserDetailOutDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdUserDetailDto>(model);

                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetUserDetails(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetUserDetails" });
                    // This code is also used by the GetObjectDetails handler, so it does not say
                    // which of the two failed.
                    result.ErrorCode = "20201191";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Sets a user's password from an UpdatePasswordDto; ChangeADUserPassword below reaches
            // the same ADManager method after converting its own input.
            conn.On("UpdateUserPassword", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UpdatePasswordDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateUserPassword(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateUserPassword" });
                    result.ErrorCode = "20100081";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Deletes one directory object, passing its DN and whether it is an OU so ADManager
            // can treat the two cases differently.
            conn.On("DeleteADObject", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<DeleteADObjectDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    // Only OUDN and IsOU are taken from the input; any other fields on
                    // DeleteADObjectDto are not passed on.
                    result = rep.DeleteObject(input.OUDN, input.IsOU);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DeleteADObject" });
                    result.ErrorCode = "20100121";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Deletes a user by name. As with AddUser, the decrypted username is placed on the
            // connectivity, and that same object is given to both the constructor and DeleteUser.
            conn.On("DeleteUser", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<OUAdminDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ConnectivityDto connectivity = configuration.DCConfiguration.Map<ConnectivityDto>();
                    connectivity.Username = input.Username;
                    ADManager rep = new ADManager(connectivity);
                    result = rep.DeleteUser(connectivity);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DeleteADObject" });
                    // Same error code as the DeleteADObject handler.
                    result.ErrorCode = "20100121";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Returns the OU tree, either from the configured root or from an OU named by the
            // caller.
            conn.On("GetOUTree", (RequestResponseModel model) =>
            {
                // IsSuccess starts false, so a reply sent after an exception is clearly a failure
                // even though only ErrorCode is set in the catch.
                OUTreeListDto result = new OUTreeListDto() { IsSuccess = false };
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<OUInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // Stays true unless the caller names a specific OU; it tells GetOUTree whether
                    // to include the root itself.
                    bool fetchRoot = true;
                    // Example: OUDN "OU=HR,DC=corp,DC=local" sets RootOU to that DN and fetchRoot
                    // to false. "DC=corp,DC=local" leaves both as configured, and an empty OUDN
                    // takes the same path as the domain DN.
                    if (!string.IsNullOrEmpty(input.OUDN) && input.OUDN.ContainsEx("OU="))
                    {
                        fetchRoot = false;
                        configuration.DCConfiguration.RootOU = input.OUDN;
                    }
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    // SubOUSuffixes comes straight from the request; the start point and fetchRoot
                    // were fixed by the branch above.
                    result = rep.GetOUTree(input.SubOUSuffixes, fetchRoot);
                    // The mirror of the earlier test: for a non-empty DN without "OU=", such as a
                    // domain DN, the reply reports the configured RootOU as the tree's root. For
                    // an empty OUDN, neither branch runs and RootOUDN is whatever GetOUTree set.
                    if (!string.IsNullOrEmpty(input.OUDN) && !input.OUDN.ContainsEx("OU="))
                    {
                        // Reads the RootOU that was loaded for this call, which is unchanged in
                        // this branch because the override above did not run.
                        result.RootOUDN = configuration.DCConfiguration.RootOU;
                    }
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetOUTree" });
                    result.ErrorCode = "20201221";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

                conn.On("GetUpnTree", (RequestResponseModel model) =>
                {
                    // IsSuccess starts false and only becomes true after the suffix list has been
                    // assigned.
                    UpnTreeListDto result = new UpnTreeListDto() { IsSuccess = false };
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UpnTreeSearchDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // The RootOU override only affects the connectivity; GetUPNTreeSuffixes is
                    // passed the raw input.OUDN whether or not it contains "OU=".
                    if (!string.IsNullOrEmpty(input.OUDN) && input.OUDN.ContainsEx("OU="))
                    {
                        configuration.DCConfiguration.RootOU = input.OUDN;
                    }
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    // GetUPNTreeSuffixes returns only the list, so success is set here.
                    result.UpnSuffixes = rep.GetUPNTreeSuffixes(input.OUDN, false);
                    // If GetUPNTreeSuffixes throws, this line is skipped and the reply keeps
                    // IsSuccess false, with the error code from the catch.
                    result.IsSuccess = true;
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetUpnTree" });
                    result.ErrorCode = "20201231";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Lists objects under an OU, given by the search input or by the configured root.
            conn.On("GetObjectsTree", (RequestResponseModel model) =>
            {
                ObjectTreeListDto result = new ObjectTreeListDto() { IsSuccess = false };
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ObjectTreeSearchDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // Same guard as the OU tree: only a DN containing "OU=" replaces the stored
                    // RootOU, and the whole search input is still passed to
                    // GetOrganizationObjects.
                    if (!string.IsNullOrEmpty(input.OUDN) && input.OUDN.ContainsEx("OU="))
                    {
                        configuration.DCConfiguration.RootOU = input.OUDN;
                    }
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.GetOrganizationObjects(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetObjectsTree" });
                    result.ErrorCode = "20201241";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Creates a directory object described by the decrypted input, under the entity's
            // stored connectivity, with no RootOU override.
            conn.On("CreateADObject", (RequestResponseModel model) =>
            {
                CreateOutputADObjectDto result = new CreateOutputADObjectDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<CreateADObjectDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);

                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    result = rep.CreateADObject(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "CreateADObject" });
                    result.ErrorCode = "11100001";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Adds UPN suffixes at the OU given in the same request.
            conn.On("CreateUpnSuffix", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UPNSuffixDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());

                    // The list and the target OU are passed separately, so the stored RootOU is
                    // not changed for this call.
                    result = rep.CreateUpnSuffix(input.UPNSuffixes, input.OUDN);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "CreateUpnSuffix" });
                    result.ErrorCode = "20100131";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Changes the enabled state of the users listed in the input; the same
            // AdObjectsInputDto type also drives the multi-delete, move and membership updates.
            conn.On("ToggleADUserState", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectsInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.ToggleADUserState(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "ToggleADUserState" });
                    result.ErrorCode = "20201251";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Changes a user's password through the same ADManager method as UpdateUserPassword,
            // after converting the input to UpdatePasswordDto.
            conn.On("ChangeADUserPassword", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdUserPasswordDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    // Map copies the fields shared by the two DTO types.
                    var passObj = input.Map<UpdatePasswordDto>();
                    // UserDN is assigned explicitly from UserDn after mapping, so the target is
                    // filled no matter how Map handles the differently cased names.
                    passObj.UserDN = input.UserDn;
                    result = rep.UpdateUserPassword(passObj);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "ChangeADUserPassword" });
                    result.ErrorCode = "20201261";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Deletes every object listed in the input in one ADManager call; how a partial
            // failure is reported is up to DeleteMultipleADObjects.
            conn.On("DeleteMultipleADObjects", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectsInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.DeleteMultipleADObjects(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DeleteMultipleADObjects" });
                    result.ErrorCode = "20201271";
                }
                return result.ReturnResponse(model.EntityGUID);
            });
            // Removes UPN suffixes. Unlike CreateUpnSuffix, the whole decrypted input is passed
            // through instead of separate list and OU arguments.
            conn.On("DeleteUpnSuffix", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<UPNSuffixDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.DeleteUpnSuffix(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "DeleteUpnSuffix" });
                    result.ErrorCode = "20201281";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Moves the objects listed in the input into a target OU, using the entity's stored
            // connectivity.
            conn.On("MoveADObjectToOu", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectsInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.MoveADObjectToOu(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "MoveADObjectToOu" });
                    result.ErrorCode = "20201291";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Reads an object's general profile. The request type here is
            // ADGeneralProfileInputServiceDto, while UpdateGeneralProfile takes
            // ADGeneralProfileInputDto.
            conn.On("GetGeneralProfile", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADGeneralProfileInputServiceDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    // The declared StatusDto holds whatever GetObjectGeneralProfile returns; the
                    // reply is serialised from that object.
                    result = rep.GetObjectGeneralProfile(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetGeneralProfile" });
                    result.ErrorCode = "20201311";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Renames a directory object and returns a dedicated output DTO, which is left at its
            // default with only the error code if the call throws.
            conn.On("RenameADObject", (RequestResponseModel model) =>
            {
                RenameADObjectOutputDto result = new RenameADObjectOutputDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<RenameADObjectDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.RenameADObject(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "RenameADObject" });
                    result.ErrorCode = "11100111";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Writes general profile changes for an object through the stored connectivity.
            conn.On("UpdateGeneralProfile", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADGeneralProfileInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateObjectGeneralProfile(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateGeneralProfile" });
                    result.ErrorCode = "20201321";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Reads an account's expiry date. If the object DN contains "OU=", the override below
            // applies here too.
            conn.On("GetAccountExpiryDate", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADPropertiesGetInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // The RootOU override keys off ObjectDn rather than OUDN. A DN such as
                    // "CN=Ann,OU=Staff,DC=corp,DC=local" passes the "OU=" test, so the object's
                    // own DN becomes RootOU for this call.
                    if (!string.IsNullOrEmpty(input.ObjectDn) && input.ObjectDn.ContainsEx("OU="))
                    {
                        configuration.DCConfiguration.RootOU = input.ObjectDn;
                    }
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetAccountExpiryDate(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetAccountExpiryDate" });
                    result.ErrorCode = "20201111";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Sets an account's expiry date, with the same ObjectDn-based RootOU override as the
            // read handler above.
            conn.On("UpdateAccountExpiryDate", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADAccountExpiryDateInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    // Must run before the Map call below so that the ConnectivityDto sees the
                    // overridden RootOU.
                    if (!string.IsNullOrEmpty(input.ObjectDn) && input.ObjectDn.ContainsEx("OU="))
                    {
                        configuration.DCConfiguration.RootOU = input.ObjectDn;
                    }
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateAccountExpiryDate(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateAccountExpiryDate" });
                    result.ErrorCode = "20201121";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Lists the members of the group named in the input. The read handlers use
            // ADPropertiesGetInputDto, and their update handlers take AdObjectsInputDto.
            conn.On("GetGroupMembers", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADPropertiesGetInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetGroupMembers(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetGroupMembers" });
                    result.ErrorCode = "20201131";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Applies membership changes to a group from the list in AdObjectsInputDto.
            conn.On("UpdateGroupMembers", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectsInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateGroupMembers(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateGroupMembers" });
                    result.ErrorCode = "20201141";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Reads the administrator recorded on the group in the input.
            conn.On("GetGroupAdmin", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADPropertiesGetInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetGroupAdmin(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetGroupAdmin" });
                    result.ErrorCode = "20201151";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Sets a group's administrator from a GroupManagedByInputDto, the only handler that
            // uses this input type.
            conn.On("UpdateGroupAdmin", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<GroupManagedByInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateGroupAdmin(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateGroupAdmin" });
                    result.ErrorCode = "20201161";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Lists the groups the given object belongs to, the reverse of GetGroupMembers.
            conn.On("GetObjectMemberOf", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADPropertiesGetInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetObjectMemberOf(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetObjectMemberOf" });
                    result.ErrorCode = "20201171";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Changes which groups an object belongs to, using the same AdObjectsInputDto type as
            // UpdateGroupMembers.
            conn.On("UpdateObjectMemberOf", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectsInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateObjectMemberOf(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateObjectMemberOf" });
                    result.ErrorCode = "20201181";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Reads an object's detail attributes. It shares error code 20201191 with
            // GetUserDetails.
            conn.On("GetObjectDetails", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<ADPropertiesGetInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.GetObjectDetails(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "GetObjectDetails" });
                    result.ErrorCode = "20201191";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Writes an object's details from a single AdObjectInputDto, singular, unlike the
            // list-based AdObjectsInputDto used by the other updates.
            conn.On("UpdateObjectDetails", (RequestResponseModel model) =>
            {
                StatusDto result = new StatusDto();
                try
                {
                    var input = ClientEncryptionHelper.VerifyAndDecrypt<AdObjectInputDto>(model);
                    DataAccessLayer dataAccessLayer = new DataAccessLayer();
                    EntityConfDetailsModel configuration = dataAccessLayer.GetEntityDetailByGUID(model.EntityGUID);
                    ADManager rep = new ADManager(configuration.DCConfiguration.Map<ConnectivityDto>());
                    result = rep.UpdateObjectDetails(input);
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "UpdateObjectDetails" });
                    result.ErrorCode = "20201211";
                }
                return result.ReturnResponse(model.EntityGUID);
            });

            // Answers the hub's connectivity check. Unlike Ping, the reply goes through
            // ReturnResponse with the caller's EntityGUID.
            conn.On("IsClientConnected", (RequestResponseModel model) =>
            {
                GeneralDto result = new GeneralDto();
                try
                {
                    // Nothing is checked before reporting success: any invocation that reaches
                    // this handler counts as connected.
                    result.IsSuccess= true;
                    
                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "IsClientConnected" });
                }
                return result.ReturnResponse(model.EntityGUID);
            });
            // Marks the requesting entity as master in local storage. The lambda returns nothing,
            // so the hub gets no status for this change.
            conn.On("SetEntityIsMaster", (RequestResponseModel model) =>
            {
                GeneralDto result = new GeneralDto();
                try
                {
                    DataAccessLayer dataCon = new DataAccessLayer();

                    // The flag is always written as true; this handler offers no way to clear it.
                    // A failed update is only visible in the log.
                    dataCon.UpdateEntityIsMaster(model.EntityGUID,true);

                }
                catch (Exception ex)
                {
                    ClientPublisher.LogException(new ExceptionLogDto() { EntityName = model.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientChannel", MethodName = "SetEntityIsMaster" });
                }
            });
        }

    }

}
