/*
 * Records audit events for the configuration utility and publishes them to the hub through
 * ClientPublisher. ApplicationStart must run first, because it fills the static session id, IP
 * address and user name that every later CommitLog copies into its EntityAuditLogDto. Entity name,
 * GUID and mediator come from the Configurations form's EntityDetails at the moment of each call.
 * Exceptions while building or publishing an entry are swallowed, so logging never reaches the
 * caller.
 */
namespace EVBENIA.Agent.Configuration.Helpers;

using System;
using System.DirectoryServices.ActiveDirectory;
using System.Net;
using System.Security.Principal;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Contracts.Dtos.Hub.Entity;
using EVBENIA.Contracts.Helpers;
using EVBENIA.Entity.ConfigUtility;

public static class AuditLogHelper
{
    /// <summary>
    /// Set once by ApplicationStart and reused by each CommitLog, so entries logged before it carry
    /// null for these values.
    /// </summary>
    private static string _sessionId { get; set; }
    private static string _userName { get; set; }
    private static string _entityName { get; set; }
    private static string _ipAddress { get; set; }
    private static string _methodName { get; set; }
    private static DateTime _actionStartTime { get; set; }

    public static bool ApplicationStart()
    {
        _ipAddress = GetIPAddress();
        _sessionId = DateHelper.GetUniqueValue();
        _userName = WindowsIdentity.GetCurrent().Name;
        // The start event is committed only after the session values are set, so it already
        // carries them.
        CommitLog("ApplicationStarted", status: "Success");
        return true;
    }

    public static bool ApplicationClosed(bool closeConn)
    {
        CommitLog("ApplicationClosed", status: "Success");
        // Passing false logs the close but leaves the hub connection open.
        if (closeConn)
        {
            HubClient.DisconnectFromHUB();
        }
        return true;
    }

    public static void CommitLog(string methodName, bool isSuccess)
    {
        // Maps the flag to "Success" or "Failed" and sends no data.
        CommitLog(methodName, status: isSuccess ? "Success" : "Failed", data: null);
    }

    public static void CommitLog(string methodName, string status, dynamic data = null)
    {
        try
        {
            var auditLog = new EntityAuditLogDto()
            {

                SessionId = _sessionId,
                IPAddress = _ipAddress,
                Username = _userName,
                ActionName = methodName,
                Timestamp = DateHelper.GetUTCCurrentDateTime(),
                EntityName = Configurations.EntityConfigurationForm.EntityDetails.EntityName,
                EntityGUID = Configurations.EntityConfigurationForm.EntityDetails.EntityGUID,
                Mediator = Configurations.EntityConfigurationForm.EntityDetails.MediationServerName,
                Response = status
            };

            // Data is assigned only when supplied, otherwise the DTO keeps its default.
            if (data != null)
            {
                auditLog.Data = data;
            }

            ClientPublisher.AddEntityAuditLog(auditLog);
        }
        catch
        {
            // ignored
        }
    }

    private static string GetIPAddress()
    {
        try
        {
            // Looks up a domain controller for a fixed domain and records its address,
            // round-tripped through IPAddress.Parse; any lookup or parse failure falls back to the
            // IPv6 loopback text.
            var domainController = DomainController.FindOne(new DirectoryContext(DirectoryContextType.Domain, "corp.example"));
            return IPAddress.Parse(domainController.IPAddress).ToString();
        }
        catch
        {
        }

        return "::1";
    }
}
