/*
 * Drives the webhook integration library through a real Wolverine host, EF Core on PostgreSQL and
 * an in-process HTTP receiver. InitializeAsync truncates the integration and delivery-log tables
 * and starts a fresh host per test. Tests seed webhooks, subscriptions, mappings and value
 * transformations through their own DbContext, then call the static IntegrationFireService methods
 * with the host's service provider. Until then polls until the receiver's queue and the
 * delivery-log table reach the expected counts. Receiver records each request's path, headers and
 * body, and delays or fails some paths to provoke timeouts and errors. LogSink collects warnings,
 * and most comparisons sort canonical strings so that delivery order does not matter.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EVBENIA.Data;
using EVBENIA.Data.Entities;
using EVBENIA.Data.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Wolverine;
using Xunit;

namespace Integrations.Tests;

/// <summary>
/// Runs the library as examples/Integrations.Example wires it, against the PostgreSQL of scripts/postgres.sh
/// (INTEGRATIONS_DB overrides the connection string) and an HttpListener on 127.0.0.1.
/// </summary>
public sealed class IntegrationsTests : IAsyncLifetime
{
    /// <summary>
    /// The default is used unless INTEGRATIONS_DB is set.
    /// </summary>
    private static readonly string Cs = Environment.GetEnvironmentVariable("INTEGRATIONS_DB")
        ?? "Host=127.0.0.1;Port=5433;Database=integrations;Username=postgres";
    private const string Upn = "alice@corp.example";
    /// <summary>
    /// Every public field of IntegrationEvents is read as a string, so each event constant is
    /// covered; a field of another type would make the cast throw.
    /// </summary>
    private static readonly string[] AllEvents = typeof(IntegrationEvents).GetFields().Select(f => (string)f.GetValue(null)!).ToArray();
    private readonly Receiver _rx = new();
    private readonly LogSink _logs = new();
    private IHost _host = null!;

    public async Task InitializeAsync()
    {
        // Must match the key Encrypt hashes, so tokens and secrets the test encrypts decrypt
        // inside the library.
        Environment.SetEnvironmentVariable("EVBENIA_CRYPTO_KEY", "test-key");
        await using (var db = Db())
            await db.Database.ExecuteSqlRawAsync("truncate tblintegrations, tblintegrationsdeliverylog restart identity cascade");
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.AddProvider(_logs);
        // Handler discovery is extended to the assembly that holds PortalDispatchHandler.
        builder.UseWolverine(opts => opts.Discovery.IncludeAssembly(typeof(PortalDispatchHandler).Assembly));
        builder.Services.AddDbContext<IntegrationsDbContext>(o => o.UseNpgsql(Cs));
        builder.Services.AddScoped<IIntegrationsRepository, IntegrationsRepository>();
        builder.Services.AddScoped<IIntegrationDispatchService, IntegrationDispatchService>();
        // The two-second timeout is what the /slow path outlasts in the retry test.
        builder.Services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(2) });
        _host = builder.Build();
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        _rx.Dispose();
    }

    [Fact]
    public async Task EachFireMethod_ReachesEverySubscriberOnce_WithBuiltPayload_AndLogsEachAttempt()
    {
        const string cp = IntegrationEvents.UserChangePassword;
        // Hook a sends a bearer token and gets the field mappings below; hook b sends the default
        // payload; both subscribe to every event.
        var a = await AddWebhook(new() { TargetUrl = _rx.Prefix + "a", SendAs = "Authorization: Bearer {token}", Token = "tok-a" }, AllEvents);
        var b = await AddWebhook(new() { TargetUrl = _rx.Prefix + "b" }, AllEvents);
        await using (var db = Db())
        {
            var cpId = (await db.Events.SingleAsync(e => e.EventName == cp)).Id;
            var f = await db.Fields.ToDictionaryAsync(x => x.FieldName, x => x.Id);
            // The mappings apply to hook a only for the change-password event, renaming the user
            // UPN to userName and the entity name to who.
            db.Mappings.AddRange(
                new() { WebhookId = a, EventId = cpId, FieldId = f["userupn"], TargetFieldName = "userName" },
                new() { WebhookId = a, EventId = cpId, FieldId = f["entityname"], TargetFieldName = "who" });
            // The source values differ only in case from the fired EntityName and OuName, yet
            // Expected requires A1 and S, so matching must ignore case; each transformation is
            // scoped to one hook and one event.
            db.ValueTransformations.AddRange(
                new() { WebhookId = a, EventId = cpId, FieldId = f["entityname"], SourceValue = "alice", TargetValue = "A1" },
                new() { WebhookId = b, EventId = cpId, FieldId = f["ouname"], SourceValue = "staff", TargetValue = "S" });
            await db.SaveChangesAsync();
        }

        var sp = _host.Services;
        // Local factory that fills the fields every event type shares.
        T D<T>() where T : BaseEventData, new() => new() { UserUPN = Upn, UserDn = "CN=Alice", EntityName = "Alice", OuName = "Staff" };
        IntegrationFireService.FireUserChangePassword(sp, D<UserChangePasswordEventData>());
        IntegrationFireService.FireUserResetPassword(sp, D<UserResetPasswordEventData>());
        IntegrationFireService.FireUserUpdateProfile(sp, D<UserUpdateProfileEventData>());
        IntegrationFireService.FireUserAccountUnlock(sp, D<UserAccountUnlockEventData>());
        IntegrationFireService.FireNewEnrollment(sp, D<UserNewEnrollmentEventData>());
        IntegrationFireService.FireUpdateEnrollment(sp, D<UserUpdateEnrollmentEventData>());
        // Object events also carry a CN and a type, which appear in their payloads.
        var c = D<CreateObjectEventData>(); c.ObjectCn = "Bob"; c.ObjectType = "user";
        var u = D<UpdateObjectEventData>(); u.ObjectCn = "Bob"; u.ObjectType = "user";
        var d = D<DeleteObjectEventData>(); d.ObjectCn = "Bob"; d.ObjectType = "user";
        IntegrationFireService.FireCreateObject(sp, c);
        IntegrationFireService.FireUpdateObject(sp, u);
        IntegrationFireService.FireDeleteObject(sp, d);

        // Builds the body each hook should receive for an event. Hook a on change password gets
        // only the mapped fields. Otherwise the body is the default lower-case payload with
        // action, with hook b's OU name transformed on change password and object fields added for
        // events under the object prefix.
        string Expected(string hook, string ev)
        {
            if (hook == "a" && ev == cp) return $"userName={Upn};who=A1";
            var p = new JsonObject { ["action"] = ev, ["userupn"] = Upn, ["userdn"] = "CN=Alice", ["entityname"] = "Alice",
                ["ouname"] = hook == "b" && ev == cp ? "S" : "Staff" };
            if (ev.StartsWith("ADSSP.OBJECT.")) { p["objectcn"] = "Bob"; p["objecttype"] = "user"; }
            return Canon(p);
        }
        // Every event is paired with both hooks: nine fired events times two hooks gives the 18
        // deliveries awaited below.
        var expected = AllEvents.SelectMany(e => new (string Hook, string Event)[] { ("a", e), ("b", e) }).Select(x => (x.Hook, x.Event, Body: Expected(x.Hook, x.Event))).ToList();

        // Waits on both the receiver and the delivery log, treating 18 as a lower bound; exact
        // equality is checked after the pause.
        await Until(async () => _rx.Requests.Count >= 18 && (await Logs()).Count >= 18);
        await Task.Delay(1000); // room for a duplicate delivery to show up
        // Both sides are reduced to sorted "path body" strings, so arrival order is irrelevant,
        // and any missing or extra delivery fails.
        Assert.Equal(expected.Select(x => $"/{x.Hook} {x.Body}").Order(),
            _rx.Requests.Select(r => $"{r.Path} {Canon(JsonNode.Parse(r.Body)!)}").Order());

        var logs = await Logs();
        // Each log entry records a single successful attempt, with the user UPN as Username.
        Assert.All(logs, l => Assert.Equal(("200 OK", 1, Upn), (l.Status, l.AttemptCount, l.Username)));
        var payloads = logs.Select(l => (l, p: JsonNode.Parse(l.PayLoad)!)).ToList();
        // The logged payload keeps url, method, headers and body; its path, event and body must
        // match the deliveries one to one.
        Assert.Equal(expected.Select(x => $"/{x.Hook} {x.Event} {x.Body}").Order(), payloads.Select(x => $"{new Uri((string)x.p["url"]!).AbsolutePath} {x.l.EventName} {Canon(x.p["body"]!)}").Order());
        // Hook a's Authorization header is masked as *** in the logs, and the raw token must
        // appear nowhere in any payload.
        Assert.All(payloads.Where(x => x.l.WebhookId == a), x => Assert.Equal("***", (string?)x.p["headers"]!["Authorization"]));
        Assert.All(payloads, x => Assert.Equal("POST", (string?)x.p["method"]));
        Assert.DoesNotContain("tok-a", string.Concat(logs.Select(l => l.PayLoad)));
    }

    [Fact]
    public async Task Headers_SendAsModes_EncryptedAndPlainTokens_CustomHeaders_Signing()
    {
        const string ev = IntegrationEvents.UserAccountUnlock;
        // The token is stored encrypted and must arrive decrypted in a bearer header.
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "bearer", SendAs = "Authorization: Bearer {token}", Token = Encrypt("tok-1") }, ev);
        // "API Key | X-Custom" names the header that carries the token, and custom headers come
        // from the JSON list.
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "apikey", SendAs = "API Key | X-Custom", Token = "tok-2",
            CustomHeaders = """[{"headerName":"X-Foo","Value":"bar"}]""" }, ev);
        // Signing with defaults: a plain secret and the X-Hash-Header header.
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "signed", IsSigningEnabled = true, SigningSecret = "sign-secret" }, ev);
        // Encrypted token and secret, API-key mode without a header name, and a named signature
        // header using SHA-256.
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "signed-enc", SendAs = "API Key", Token = Encrypt("tok-3"), IsSigningEnabled = true,
            SigningSecret = Encrypt("sign-secret"), SigningHeaderName = "X-Sig", SigningHashMechanism = SigningHashMechanisms.Sha256 }, ev);

        IntegrationFireService.FireUserAccountUnlock(_host.Services, new() { UserUPN = Upn });
        // The counts are exactly four because each hook subscribes only to the unlock event.
        await Until(async () => _rx.Requests.Count == 4 && (await Logs()).Count == 4);

        var r = _rx.Requests.ToDictionary(x => x.Path, x => x.Headers);
        // Expected signature: the lower-case hex HMAC-SHA256 of the exact body received, keyed by
        // the plain secret.
        string Hmac(string path) => Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("sign-secret"), Encoding.UTF8.GetBytes(_rx.Requests.Single(x => x.Path == path).Body)));
        Assert.Equal("Bearer tok-1", r["/bearer"]["Authorization"]);
        // The API key goes in X-Custom, the custom header is passed through, and no Authorization
        // header is added.
        Assert.Equal(("tok-2", "bar", null), (r["/apikey"]["X-Custom"], r["/apikey"]["X-Foo"], r["/apikey"]["Authorization"]));
        Assert.Equal(Hmac("/signed"), r["/signed"]["X-Hash-Header"]);
        // Without a header name, the API key goes in X-API-Key, and the encrypted secret signs the
        // same way as the plain one.
        Assert.Equal((Hmac("/signed-enc"), "tok-3"), (r["/signed-enc"]["X-Sig"], r["/signed-enc"]["X-API-Key"]));
        // The NameValueCollection indexer returns null for an absent header, so this shows an
        // unsigned hook sends no signature header.
        Assert.Null(r["/bearer"]["X-Hash-Header"]);

        var logs = string.Concat((await Logs()).Select(l => l.PayLoad));
        // No token, stored encrypted or plain, reaches the logs; matching on "tok-" covers all
        // three.
        Assert.DoesNotContain("tok-", logs);
        // The API-key header is masked while ordinary custom headers are logged as sent; the
        // spacing matches indented JSON.
        Assert.Contains("\"X-Custom\": \"***\"", logs);
        Assert.Contains("\"X-Foo\": \"bar\"", logs);
    }

    [Fact]
    public async Task UnknownOrUnsubscribedSendNothing_FailureIsNotRetried_TimeoutIsRetried_CancellationPropagates()
    {
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "fail" }, IntegrationEvents.UserResetPassword);
        await AddWebhook(new() { TargetUrl = _rx.Prefix + "slow" }, IntegrationEvents.DeleteObject);
        var sp = _host.Services;

        // An unknown event name and an event with no subscribers each end in a warning and no
        // request.
        await sp.GetRequiredService<IIntegrationDispatchService>().DispatchEventAsync("NO.SUCH.EVENT", new() { ["action"] = "NO.SUCH.EVENT" });
        IntegrationFireService.FireUserAccountUnlock(sp, new() { UserUPN = Upn });
        await Until(() => Task.FromResult(_logs.Warnings.Contains("Event 'NO.SUCH.EVENT' not found in DB.")
            && _logs.Warnings.Contains("No webhooks subscribed to event 'ADSSP.USER.ACCOUNT.UNLOCK'.")));

        // /fail answers 500; /slow outlasts the 2 s HttpClient timeout once, and Wolverine retries it after its 60 s cooldown.
        IntegrationFireService.FireUserResetPassword(sp, new() { UserUPN = Upn });
        IntegrationFireService.FireDeleteObject(sp, new() { UserUPN = Upn });
        // 100 seconds instead of the default 20 covers the cooldown before the slow hook's second
        // attempt.
        await Until(async () => (await Logs()).Count == 3, 100);

        var logs = await Logs();
        Assert.Equal("500 Internal Server Error", Assert.Single(logs, l => l.EventName == IntegrationEvents.UserResetPassword).Status);
        var slow = logs.Where(l => l.EventName == IntegrationEvents.DeleteObject).ToList();
        // Logs ordered by LogId show the timed-out first attempt, then the successful retry
        // numbered 2.
        Assert.Equal([("Timeout", 1), ("200 OK", 2)], slow.Select(l => (l.Status, l.AttemptCount)));
        // The timeout entry's payload carries an error text.
        Assert.Equal("Request timeout.", (string?)JsonNode.Parse(slow[0].PayLoad)!["error"]);
        // /fail appears once, so the 500 was not retried, while /slow was sent twice.
        Assert.Equal(["/fail", "/slow", "/slow"], _rx.Requests.Select(x => x.Path).Order());

        // The outbox cancelling a send (host shutdown) propagates, so the message is not completed as handled.
        var hang = await AddWebhook(new() { TargetUrl = _rx.Prefix + "hang" });
        // The token cancels after 500 ms while /hang holds its response for 5 s, so cancellation
        // hits mid-send.
        using var cts = new CancellationTokenSource(500);
        await using var scope = sp.CreateAsyncScope();
        // The handler is built directly and called with an explicit token, outside the Wolverine
        // pipeline, so the exception reaches the assert.
        var handler = ActivatorUtilities.CreateInstance<PortalDispatchHandler>(sp);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => handler.Handle(new(IntegrationEvents.DeleteObject, hang, 0, [], Upn),
            scope.ServiceProvider.GetRequiredService<IMessageContext>(), sp.GetRequiredService<IServiceScopeFactory>(), cts.Token));
    }

    /// <summary>
    /// A context outside the host's DI, on the same connection string, used for seeding and
    /// reading.
    /// </summary>
    private static IntegrationsDbContext Db() => new(new DbContextOptionsBuilder<IntegrationsDbContext>().UseNpgsql(Cs).Options);

    private static async Task<List<tblIntegrationDeliveryLog>> Logs()
    {
        await using var db = Db();
        // Ordered by LogId so that retries of one webhook appear in attempt order.
        return await db.DeliveryLogs.OrderBy(l => l.LogId).ToListAsync();
    }

    private static async Task<int> AddWebhook(tblIntegration webhook, params string[] events)
    {
        await using var db = Db();
        db.Integrations.Add(webhook);
        // The first save assigns webhook.Id, which the subscription rows need.
        await db.SaveChangesAsync();
        foreach (var e in events)
            db.WebhookEvents.Add(new() { WebhookId = webhook.Id, EventId = (await db.Events.SingleAsync(x => x.EventName == e)).Id });
        await db.SaveChangesAsync();
        return webhook.Id;
    }

    /// <summary>
    /// Checks the condition first, then fails with "timed out waiting" once the deadline has
    /// passed, otherwise polling every 100 ms.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Joins key=value pairs, sorted, with ';', so property order in the JSON does not affect
    /// comparisons.
    /// </summary>
    private static string Canon(JsonNode body) => string.Join(";", body.AsObject().Select(p => $"{p.Key}={p.Value}").Order());

    /// <summary>CryptoHelper's format: "enc:" + base64(IV + AES-256-CBC), key SHA-256 of EVBENIA_CRYPTO_KEY.</summary>
    private static string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("test-key"));
        // Aes.Create supplies a random IV that is prepended to the ciphertext as the format
        // requires, and the 32-byte SHA-256 key selects AES-256.
        return "enc:" + Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)]);
    }

    private sealed class Receiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly ConcurrentQueue<(string Path, NameValueCollection Headers, string Body)> Requests = new();
        public string Prefix { get; }

        public Receiver()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            // The accept loop serves each request on its own task so a delayed response does not
            // hold up others; closing the listener makes GetContextAsync throw and ends the loop.
            _ = Task.Run(async () =>
            {
                try { while (true) { var c = await _listener.GetContextAsync(); _ = Task.Run(() => Serve(c)); } }
                catch (Exception) { } // closed
            });
        }

        private async Task Serve(HttpListenerContext c)
        {
            var path = c.Request.Url!.AbsolutePath;
            // The request is queued before any delay, so a sender that times out is still
            // recorded.
            Requests.Enqueue((path, c.Request.Headers, await new StreamReader(c.Request.InputStream).ReadToEndAsync()));
            // && binds tighter than ||: /hang always waits 5 s, but /slow waits only on its first
            // request (count 1 after enqueue), so its retry gets a quick 200.
            if (path == "/hang" || path == "/slow" && Requests.Count(r => r.Path == path) == 1)
                await Task.Delay(5000);
            // Only /fail answers 500; every other path answers 200.
            c.Response.StatusCode = path == "/fail" ? 500 : 200;
            try { c.Response.Close(); } catch (Exception) { } // the client may have given up
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// One instance serves as both provider and logger for every category, and keeps only
    /// warning-level messages, already formatted.
    /// </summary>
    private sealed class LogSink : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Warnings = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            if (level == LogLevel.Warning) Warnings.Enqueue(format(state, ex));
        }
        public void Dispose() { }
    }
}
