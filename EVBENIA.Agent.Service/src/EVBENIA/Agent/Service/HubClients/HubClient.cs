/*
 * Holds the agent's single SignalR hub connection and its state in static members shared across
 * the process. ConnectToHub reads the stored entity token, checks that it is not revoked, and
 * decodes it to get the hub URL and entity details. It then builds and starts the connection, and
 * in service mode authenticates the token with the server. IsConnectedToHub guards repeat
 * connects, and the Closed handler, the catch blocks and DisconnectFromHUB clear it. Authenticate
 * needs an already connected hub and saves the server's master flag locally.
 */
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.Events;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Dtos.Hub.Entity;
using EVBENIA.Contracts.Dtos.Shared;
using EVBENIA.Contracts.Helpers;
using Microsoft.AspNetCore.SignalR.Client;

namespace EVBENIA.Agent.Service.HubClients;

public static class HubClient
{
    public static HubConnection connection { get; set; }

    public static string EntityName { get; set; }

    public static string MediationServerName { get; set; }

    public static string HubURL { get; set; }

    public static bool IsTokenValid { get; set; }

    public static bool IsConnectedToHub { get; set; }


    /// <summary>
    /// Blocks on the async overload through .Result. Authentication only runs when isService is
    /// true, so a call with false leaves the connection connected but unauthenticated.
    /// </summary>
    public static StatusDto ConnectToHub(bool isService = true)
    {
        StatusDto status = new();
        if (IsConnectedToHub)
        {
            status.IsSuccess = true;
            return status;

        }
        DataAccessLayer objDB = new(false);
        // If no token is stored, nothing is tried and the status comes back as freshly
        // constructed.
        var authtoken = objDB.GetEntityToken(0);
        if (!string.IsNullOrEmpty(authtoken))
        {
            status = ConnectToHub(authtoken, isService).Result;
            if (status.IsSuccess && isService)
            {
                status = Authenticate(authtoken, isService).Result;

            }
        }


        return status;
    }

    public static async Task<StatusDto> ConnectToHub(string authToken, bool isService = false)
    {
        StatusDto status = new();

        try
        {
            if (IsConnectedToHub)
            {
                status.IsSuccess = true;
                return status;

            }

            DataAccessLayer objDB = new(false);
            if (objDB.IsTokenRevoked(authToken))
            {
                LoggerHelper.LogClientMessage("Security token is revoked. Please contact technical support to get a new token.", IsError: true, ClearString: true, ActionName: "ConnectToHub");

                status.ErrorDetails = "Security token is revoked. Please contact technical support to get a new token.";
                return status;
            }
            var tokenResponse = TokenHelper.DecodeEntityToken(authToken);
            if (!tokenResponse.IsSuccess)
            {
                LoggerHelper.LogClientMessage("Error occured while validating Auth Token. ", IsError: false, ClearString: true, ActionName: "ConnectToHub");
                return status;
            }

            HubURL = tokenResponse.HubURL;
            MediationServerName = tokenResponse.MediationServerName;
            EntityName = tokenResponse.EntityName;

            // The token is sent twice, in the ACCESS_TOKEN query string and as a Bearer
            // Authorization header.
            connection = new HubConnectionBuilder()
        .WithUrl(HubURL + "?ACCESS_TOKEN=" + authToken, options =>
        {
            options.Headers.Add("Authorization", "Bearer " + authToken);
            options.HttpMessageHandlerFactory = message =>
            {
                // The server certificate is accepted only when the TLS check reports
                // SslPolicyErrors.None.
                if (message is HttpClientHandler clientHandler)
                    clientHandler.ServerCertificateCustomValidationCallback +=
                        (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
                return message;
            };
        })
.Build();

            // Listeners are attached before StartAsync, so handlers are in place once the
            // connection starts receiving.
            ClientChannel.AddListeners(connection);
            // If the server sends nothing for 10 minutes, the client treats the connection as lost
            // and raises Closed.
            connection.ServerTimeout = TimeSpan.FromMinutes(10);
            connection.Closed += Connection_Closed;
            connection.StartAsync().Wait();
            // IsConnectedToHub and success are set only when the state after start is Connected;
            // otherwise the status stays unset.
            if (connection.State.Equals(HubConnectionState.Connected))
            { IsConnectedToHub = true; status.IsSuccess = true; Console.WriteLine("Connected to server"); }
        }
        catch (Exception ex)
        {
            // On any failure the half-built connection is stopped and the flag cleared, so a later
            // call rebuilds from scratch.
            connection?.StopAsync().Wait();
            IsConnectedToHub = false;

            status.ErrorDetails = "Unable to connect to hub server. ";
            Console.WriteLine($"Exception occured while connecting to hub => {status.ErrorDetails} {ex.Message} \n HUB Url => {HubURL}");
        }
        return status;
    }

    public static async Task<EntityHubDto> Authenticate(string authToken, bool isService = false)
    {
        EntityHubDto status = new();
        try
        {
            // UpdateAuthResponse is the only method shown that sets this back to true.
            TokenValidationDto.IsUpdated = false;

            if (!IsConnectedToHub)
            {
                status.IsSuccess = false;
                status.ErrorDetails = "Hub not connected. Please try again.";
                return status;
            }
            var authRes = TokenHelper.DecodeEntityToken(authToken);
            if (!authRes.IsSuccess)
            {
                status.ErrorDetails = "Error occured while validating Auth Token.  " + authRes.ErrorDetails;
                return status;
            }
            // Holds the token's entity error for the catch block: if the server call throws, this
            // text is appended to the generic message. A normal reply replaces the whole status
            // object.
            status.ErrorDetails = authRes.EntityErrorMessage;

            var authDto = new AuthenticationDto
            {
                EntityName = authRes.EntityName,
                EntityGUID = authRes.EntityGUID,
                MediatorName = authRes.MediationServerName,
                AuthToken = authToken,
                IsUtility = !isService
            };
            var regInfo = RegistryHelper.GetRegData("SOFTWARE\\EVBENIA Portal\\Agent");
            // Build number and release date are sent only when the registry read succeeds.
            if (regInfo.IsSuccess)
            {
                authDto.BuildNo = regInfo.AppVersion;
                authDto.ReleaseDate = regInfo.ReleaseDate;
            }
            authDto.AgentMachine = DNSHelper.GetMachineName();
            status = await ClientPublisher.AuthenticateToken(authDto, false);
            if (status.IsSuccess)
            {
                DataAccessLayer objDB = new(false);

                objDB.UpdateEntityIsMaster(status.EntityGUID, status.IsMaster);
            }
            // On rejection the hub is disconnected and the server's error text is replaced by a
            // fixed message.
            if (!status.IsSuccess)
            {
                DisconnectFromHUB();
                status.IsSuccess = false;
                status.ErrorDetails = "Error occured while authenticating Auth Token. ";
                Console.WriteLine(status.ErrorDetails);
            }

        }
        catch (Exception)
        {
            connection?.StopAsync().Wait();
            IsConnectedToHub = false;
            status.ErrorDetails = "Error occured while authenticating Auth Token. " + status.ErrorDetails;
            Console.WriteLine("Exception occured while authenticating token => " + status.ErrorDetails);
        }

        return status;
    }
    /// <summary>
    /// ex is null when the connection closed without an error, hence the null-conditional.
    /// </summary>
    static async Task<bool> Connection_Closed(Exception ex)
    {
        Console.WriteLine("Connection_Closed. Exception: " + ex?.Message);
        IsConnectedToHub = false;
        return true;
    }

    public static HubConnection GetHubConnection()
    {
        return connection;
    }




    public static void UpdateAuthResponse(AuthenticationDto response)
    {
        TokenValidationDto.IsUpdated = true;
        TokenValidationDto.IsSuccess = response.IsSuccess;
        TokenValidationDto.IsDisabled = response.IsDisabled;
        TokenValidationDto.ErrorDetails = response.ErrorDetails;
    }

    /// <summary>
    /// Returns false only when StopAsync throws. In that case IsConnectedToHub keeps its old value.
    /// </summary>
    public static bool DisconnectFromHUB()
    {
        try
        {
            if (connection != null)
                connection.StopAsync().Wait();
            IsConnectedToHub = false;
            Console.WriteLine("Disconnected");
            return true;

        }
        catch
        {
        }
        return false;
    }

}
