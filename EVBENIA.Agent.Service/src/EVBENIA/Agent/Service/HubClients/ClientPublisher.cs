/*
 * Static helpers that send agent calls to the hub over the shared HubClient.connection. The two
 * service methods await a typed reply from the server. The two logging methods send one-way with
 * no reply, and do nothing while no connection object exists.
 */
using EVBENIA.Agent.Service.Extension;
using EVBENIA.Contracts.Dtos;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Dtos.Hub.Entity;
using EVBENIA.Contracts.Dtos.Shared;
using EVBENIA.Contracts.Enums;
using EVBENIA.Contracts.Exceptions;
using EVBENIA.Core.Models;
using Microsoft.AspNetCore.SignalR.Client;


namespace EVBENIA.Agent.Service.HubClients;

public class ClientPublisher
{

    #region Service
    public static async Task<EntityHubDto> AuthenticateToken(AuthenticationDto authDto, bool encrypt)
    {
        return await HubClient.connection.InvokeCoreEx<EntityHubDto>("AuthenticateToken", authDto, encrypt, default);
    }
    public static async Task<StatusDto> UpdateAuthSuffixes(UpdateAuthSuffixDto suffixDto)
    {
        return await HubClient.connection.InvokeCoreEx<StatusDto>("UpdateAuthSuffixes", suffixDto, true, default);
    }


    #endregion


    public static void LogException(ExceptionLogDto exceptionLog)
    {
        // An empty or null Origin is filled with "Agent" before sending, so every logged exception
        // carries an origin.
        if (string.IsNullOrEmpty(exceptionLog.Origin))
        {
            exceptionLog.Origin = "Agent";
        }
        if (HubClient.connection != null)
            HubClient.connection.SendEx("LogEntityException", exceptionLog, false, default);
    }

    public static void AddEntityAuditLog(EntityAuditLogDto auditLog)
    {
        // With no connection, this first calls ConnectToHub(false), which uses the stored token to
        // connect but skips authentication; if no token is stored, the audit log is not sent.
        if (HubClient.connection == null) HubClient.ConnectToHub(false);
        if (HubClient.connection != null)
            HubClient.connection.SendEx("AddEntityAuditLog", auditLog, false, default);
    }
}
