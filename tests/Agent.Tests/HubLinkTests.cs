/*
 * Exercises the agent's hub link end to end against the shared agent fixture: authentication, the
 * worker's connect loop, token revocation, hub-invoked handlers, payload verification and the
 * outbound publisher. Each test starts from the constructor's EnsureConnected. It reads what the
 * fixture's hub side received through Received and invokes agent handlers through Call. Several
 * tests disconnect, revoke or repoint the store, and each later test runs EnsureConnected again
 * before its body. Sharing the "agent" collection keeps these tests from running in parallel with
 * other agent tests.
 */
using EVBENIA.Agent.Service;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Dtos.Hub.Entity;
using EVBENIA.Contracts.Dtos.OU;
using EVBENIA.Contracts.Helpers;
using Microsoft.Extensions.Logging;

namespace Agent.Tests;

[Collection("agent")]
public class HubLinkTests
{
    private readonly AgentFixture _fixture;

    public HubLinkTests(AgentFixture fixture)
    {
        _fixture = fixture;
        _fixture.EnsureConnected();
    }

    [Fact]
    public void ConnectsAuthenticatesAndStoresTheMasterFlag()
    {
        // Earlier tests may have authenticated this entity more than once, so only the latest auth
        // record for its GUID is checked.
        var auth = _fixture.Received("auth").Last(a => a.GetProperty("EntityGUID").GetString() == _fixture.EntityGUID);
        Assert.False(auth.GetProperty("IsUtility").GetBoolean());
        Assert.Equal(DNSHelper.GetMachineName(), auth.GetProperty("AgentMachine").GetString());
        // The build number and release date the agent reports are compared with fixed values.
        Assert.Equal("1.0.0", auth.GetProperty("BuildNo").GetString());
        Assert.Equal("2026-12-14", auth.GetProperty("ReleaseDate").GetString());
        // Reading through a fresh DataAccessLayer shows the master flag was persisted to the local
        // store, not only held in memory.
        Assert.True(new DataAccessLayer().GetEntityDetailByGUID(_fixture.EntityGUID).IsMaster);
    }

    [Fact]
    public void WorkerLogsTheStartOnceAndRetriesFailuresEveryTwoSeconds()
    {
        // A five-second run of a healthy worker must log the start message exactly once, so
        // starting is not repeated on each loop.
        Assert.Equal(1, RunWorker(5).Count(m => m.StartsWith("ADSSP client started")));

        // Disconnecting first makes the worker connect anew from the store it is about to be
        // pointed at.
        HubClient.DisconnectFromHUB();
        var store = Environment.GetEnvironmentVariable("EVBENIA_AGENT_DB");
        // Pointing the store variable at a sibling path gives the worker a separate store holding
        // only the broken entity, while store keeps the old value for restoring.
        Environment.SetEnvironmentVariable("EVBENIA_AGENT_DB", store + ".down");
        try
        {
            var down = TokenHelper.DecodeEntityToken(_fixture.Token);
            // Only the hub URL changes, to a loopback port where the connect is expected to fail;
            // the rest of the decoded token stays intact.
            down.HubURL = "http://127.0.0.1:9/hub";
            // The token is rebuilt as base64 of the UTF-8 JSON of the changed object, the shape
            // DecodeEntityToken just read, and saved under the same entity GUID.
            new DataAccessLayer().SaveEntity(new EntityConfDetailsModel { EntityGUID = down.EntityGUID, AuthToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(down))) });
            var messages = RunWorker(5);
            // Retrying every two seconds within a five-second run leaves room for at least two
            // failed attempts, which is what this count checks.
            Assert.True(messages.Count(m => m.StartsWith("Error occured while connecting to ADSSP HUB")) >= 2);
            Assert.Contains(messages, m => m.Contains("Unable to connect to hub server."));
        }
        finally
        {
            // Restored in finally so later tests in the collection use the real store even if an
            // assert above fails.
            Environment.SetEnvironmentVariable("EVBENIA_AGENT_DB", store);
        }
    }

    [Fact]
    public void RevokedOrUndecodableTokensOpenNoConnection()
    {
        HubClient.DisconnectFromHUB();
        // A string that does not decode as a token must fail before any connection is made.
        Assert.False(HubClient.ConnectToHub("not a token", false).Result.IsSuccess);
        // After the stored token is marked revoked, the synchronous overload must refuse with an
        // error mentioning revocation and leave the client disconnected.
        new DataAccessLayer().UpdateEntityTokenRevoked(_fixture.EntityGUID);
        var status = HubClient.ConnectToHub(true);
        Assert.False(status.IsSuccess);
        Assert.Contains("revoked", status.ErrorDetails);
        Assert.False(HubClient.IsConnectedToHub);
    }

    [Fact]
    public void HandlersWithoutDirectoryWorkAnswer()
    {
        // Ping and IsClientConnected answer without touching the directory.
        Assert.True(_fixture.Call("Ping").GetProperty("IsSuccess").GetBoolean());
        Assert.True(_fixture.Call("IsClientConnected").GetProperty("IsSuccess").GetBoolean());

        var dal = new DataAccessLayer();
        // Clearing the flag first makes the effect of SetEntityIsMaster observable; WaitFor is
        // used because the write lands after the call returns.
        dal.UpdateEntityIsMaster(_fixture.EntityGUID, false);
        _fixture.Call("SetEntityIsMaster");
        AgentFixture.WaitFor(() => dal.GetEntityDetailByGUID(_fixture.EntityGUID).IsMaster);

        // The restart is observed only through an exceptions record naming RestartAgentService
        // that reaches the hub.
        _fixture.Call("RestartAgentService");
        AgentFixture.WaitFor(() => _fixture.Received("exceptions").Any(e => e.GetProperty("MethodName").GetString() == "RestartAgentService"));

        // A plain disconnect leaves the token unrevoked, so reconnecting right after must succeed.
        _fixture.Call("DisconnectMediator");
        AgentFixture.WaitFor(() => !HubClient.IsConnectedToHub);
        Assert.False(dal.IsTokenRevoked(_fixture.Token));
        Assert.True(HubClient.ConnectToHub(true).IsSuccess);

        // The revoking variant must both mark the token revoked in the store and drop the
        // connection.
        _fixture.Call("DisconnectAndRevokeMediator");
        AgentFixture.WaitFor(() => dal.IsTokenRevoked(_fixture.Token));
        Assert.False(HubClient.IsConnectedToHub);
    }

    [Fact]
    public void VerifyAndDecryptTakesOnlyRequestsHashedWithTheEntityKey()
    {
        // ReceiverKey from the decoded token is the entity key the request is encrypted and hashed
        // with.
        var key = TokenHelper.DecodeEntityToken(_fixture.Token).ReceiverKey;
        var request = new RequestResponseModel { EntityGUID = _fixture.EntityGUID, EntityName = "Tests" }.EncryptPayload(new OUAdminDto { Username = "jdoe" }, key);
        Assert.Equal("jdoe", ClientEncryptionHelper.VerifyAndDecrypt<OUAdminDto>(request).Username);

        // A cached key pair for the entity GUID takes part in verification, and with a different
        // key the same request must come back null.
        CacheHelper.SetCache(_fixture.EntityGUID, new EncryptionCacheDto { PublicKey = "another key", PrivateKey = "another key" });
        try
        {
            Assert.Null(ClientEncryptionHelper.VerifyAndDecrypt<OUAdminDto>(request));
        }
        finally
        {
            // Cleared in finally so later verification for this entity no longer sees the foreign
            // key.
            CacheHelper.ClearCache(_fixture.EntityGUID);
        }

        // Tampering with the hash alone must also give null, and the failure is reported to the
        // hub as an exceptions record with a fixed message.
        request.HashedData = "wrong";
        Assert.Null(ClientEncryptionHelper.VerifyAndDecrypt<OUAdminDto>(request));
        AgentFixture.WaitFor(() => _fixture.Received("exceptions").Any(e => e.GetProperty("ExceptionMsg").GetString() == "Unable to verify data on client."));
    }

    [Fact]
    public void PublisherCallsReachTheHub()
    {
        Assert.True(ClientPublisher.UpdateAuthSuffixes(new UpdateAuthSuffixDto { EntityGUID = _fixture.EntityGUID, AuthSuffixes = new List<string> { "corp.example" } }).Result.IsSuccess);
        Assert.Contains(_fixture.Received("suffixes"), s => s.GetProperty("AuthSuffixes")[0].GetString() == "corp.example");

        // Logged exceptions must arrive at the hub stamped with Origin "Agent".
        ClientPublisher.LogException(new ExceptionLogDto { ExceptionMsg = "published", MethodName = "Test" });
        AgentFixture.WaitFor(() => _fixture.Received("exceptions").Any(e => e.GetProperty("ExceptionMsg").GetString() == "published" && e.GetProperty("Origin").GetString() == "Agent"));

        // With the link dropped and the connection field cleared, the audit entry must still reach
        // the hub, so AddEntityAuditLog cannot rely on an existing connection.
        HubClient.DisconnectFromHUB();
        HubClient.connection = null;
        ClientPublisher.AddEntityAuditLog(new EntityAuditLogDto { ActionName = "AuditedWithoutConnection", EntityGUID = _fixture.EntityGUID });
        AgentFixture.WaitFor(() => _fixture.Received("audit").Any(a => a.GetProperty("ActionName").GetString() == "AuditedWithoutConnection"));
    }

    /// <summary>
    /// Runs a real AgentWorker for the given number of seconds, stops it, and returns every
    /// formatted log message.
    /// </summary>
    private static List<string> RunWorker(int seconds)
    {
        var logger = new ListLogger();
        var worker = new AgentWorker(logger);
        // Wait blocks here so the sleep measures time the worker is actually running.
        worker.StartAsync(CancellationToken.None).Wait();
        Thread.Sleep(seconds * 1000);
        worker.StopAsync(CancellationToken.None).Wait();
        return logger.Messages;
    }

    /// <summary>
    /// Captures messages at every log level as formatted text and ignores scopes.
    /// </summary>
    private class ListLogger : ILogger<AgentWorker>
    {
        public readonly List<string> Messages = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Messages.Add(formatter(state, exception));
    }
}
