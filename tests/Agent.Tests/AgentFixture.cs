using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using Microsoft.Win32;

namespace Agent.Tests;

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentFixture>
{
}

/// <summary>
/// Starts the hub stand-in on a free loopback port, stores an entity for it in a fresh local store
/// (DC settings pointing at the Samba DC that scripts/samba-dc.sh started), writes the install key
/// and connects the agent as AgentWorker does.
/// </summary>
public class AgentFixture : IDisposable
{
    public const string BaseDN = "DC=corp,DC=example";
    public static readonly string AdminPassword = Environment.GetEnvironmentVariable("SAMBA_ADMIN_PASSWORD") ?? "Passw0rd!Admin";
    public static readonly string Root = FindRoot();
    public readonly string EntityGUID = Guid.NewGuid().ToString();
    public readonly string HubUrl;
    public readonly string Token;
    private readonly Process _hub;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public AgentFixture()
    {
        var run = Path.Combine(Path.GetTempPath(), "agent-tests-" + EntityGUID);
        Directory.CreateDirectory(run);
        Environment.SetEnvironmentVariable("EVBENIA_AGENT_DB", Path.Combine(run, "agent.db"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(run, "registry"));
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVBENIA Portal\Agent"))
        {
            key.SetValue("InstallPath", Path.Combine(Root, "EVBENIA.Agent.Configuration"));
            key.SetValue("AppVersion", "1.0.0");
            key.SetValue("ReleaseDate", "2026-12-14");
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        HubUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _hub = Process.Start(new ProcessStartInfo("dotnet", $"\"{Root}/stubs/PortalHub/bin/Debug/net10.0/PortalHub.dll\" --urls {HubUrl}") { UseShellExecute = false });
        WaitFor(() => { try { return Received("auth") != null; } catch { return false; } });

        Token = Get($"/token?entityName=Tests&entityGuid={EntityGUID}&mediationServer=test-mediator&isMaster=true");
        EnsureConnected();
    }

    /// <summary>
    /// Connects the agent with the stored entity again when a test left it disconnected or revoked.
    /// </summary>
    public void EnsureConnected()
    {
        if (!HubClient.IsConnectedToHub)
        {
            StoreEntity();
            Assert.True(HubClient.ConnectToHub(true).IsSuccess);
        }
    }

    /// <summary>
    /// Stores the test entity with its token (not revoked) and the Samba DC's settings.
    /// </summary>
    public void StoreEntity()
    {
        new DataAccessLayer().SaveEntity(new EntityConfDetailsModel
        {
            EntityGUID = EntityGUID,
            EntityName = "Tests",
            MediationServerName = "test-mediator",
            AuthToken = Token,
            DCConfiguration = new DCConfigurationModel { DomainControllers = "127.0.0.1", Admin = @"CORP\Administrator", Password = AdminPassword, RootOU = BaseDN, SecurityType = "LDAP" }
        });
    }

    /// <summary>
    /// Calls the agent's handler through the stand-in, as the portal would, and gives the reply it
    /// decrypted (null for handlers that return nothing).
    /// </summary>
    public JsonElement Call(string method, object input = null)
    {
        EnsureConnected();
        var response = _http.PostAsync($"{HubUrl}/agents/{EntityGUID}/{method}", new StringContent(JsonSerializer.Serialize(input ?? new { }), Encoding.UTF8, "application/json")).Result;
        var body = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, body);
        return body.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(body);
    }

    /// <summary>
    /// What the stand-in received of a kind: auth, suffixes, exceptions or audit.
    /// </summary>
    public List<JsonElement> Received(string kind)
    {
        return JsonSerializer.Deserialize<List<JsonElement>>(Get("/received/" + kind));
    }

    public static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "Timed out waiting for a condition.");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        HubClient.DisconnectFromHUB();
        _hub.Kill();
    }

    private string Get(string path) => _http.GetStringAsync(HubUrl + path).Result;

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(AgentFixture).Assembly.Location));
        while (!File.Exists(Path.Combine(dir.FullName, "EVBENIA.sln")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
