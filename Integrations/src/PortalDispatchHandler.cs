/*
 * Delivers one PortalDispatch message to a webhook. A fresh DI scope supplies the repository,
 * which loads the webhook's field mappings and value transformations. The payload is then built,
 * serialized and sent over HTTP to the integration's target URL, with optional auth, custom and
 * signature headers. Each outcome (success, non-success status, timeout, other error) is stored as
 * a delivery log with attempt number, latency and a request log that masks sensitive header
 * values. Timeouts are rethrown as TaskCanceledException so the retry policy on PortalDispatch
 * applies. Non-success statuses and other errors end the handler normally.
 */
using System.Net;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVBENIA.Contracts.Legacy.Helpers;
using EVBENIA.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wolverine;

namespace Integrations;

public sealed class PortalDispatchHandler
{
    private readonly HttpClient _http;
    private readonly ILogger<PortalDispatchHandler> _logger;

    public PortalDispatchHandler(HttpClient http, ILogger<PortalDispatchHandler> logger)
    {
        _logger = logger;
        _http = http;
    }

    /// <summary>
    /// Attempt comes from the envelope, so each retry logs its own attempt number. Only timeouts
    /// and outbox cancellation propagate; other failures are logged and swallowed.
    /// </summary>
    public async Task Handle(PortalDispatch message, IMessageContext context, IServiceScopeFactory scopeFactory, CancellationToken cancellationToken)
    {
        // The repository comes from this async scope, which is disposed only when the method
        // exits, after every SaveLog call below.
        await using var scope = scopeFactory.CreateAsyncScope();

        var repo = scope.ServiceProvider.GetRequiredService<IIntegrationsRepository>();
        var sw = Stopwatch.StartNew();
        // Attempts comes from the Wolverine envelope; when there is no envelope the log records
        // attempt 1.
        var attempt = context.Envelope?.Attempts ?? 1;

        var mappings = await repo.GetMappingsByWebhookAndEventAsync(message.WebhookId, message.EventId);
        var valueTransformations = await repo.GetValueTransformationsByWebhookAndEventAsync(message.WebhookId, message.EventId);
        var mappedPayload = IntegrationPayloadBuilder.Build(message, mappings, valueTransformations);
        // bodyJson is the exact string that is sent, signed and logged, so the signature and the
        // log always describe the same bytes.
        var bodyJson = JsonSerializer.Serialize(mappedPayload);

        var integration = await repo.GetIntegrationByIdAsync(message.WebhookId);
        // A missing webhook or blank URL throws here, outside the try block, so no delivery log is
        // written for it.
        if (integration is null)
        {
            throw new InvalidOperationException($"Webhook {message.WebhookId} not found.");
        }

        var url = integration.TargetUrl?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException($"TargetUrl not set for WebhookId {message.WebhookId}.");
        }

        // A null method defaults to POST; any other stored string is passed to HttpMethod
        // unchanged.
        var httpMethod = integration.HttpMethod ?? "POST";
        _logger.LogInformation("Posting event {ActionType} to {Url} (WebhookId={WebhookId})", message.ActionType, url, message.WebhookId);

        HttpStatusCode? statusCode = null;
        string? reasonPhrase = null;
        string? responseBody = null;

        using var request = new HttpRequestMessage(new HttpMethod(httpMethod), url);
        request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

        // Auth is added before custom headers, so a custom header with the same name is added
        // alongside the auth value rather than replacing it.
        if (ShouldApplyAuthHeader(integration))
        {
            ApplySendAsHeader(request.Headers, integration.SendAs, integration.Token);
        }

        // CustomHeaders stored as JSON array: [{"headerName":"X-Foo","Value":"bar"}]
        if (!string.IsNullOrWhiteSpace(integration.CustomHeaders))
        {
            // Property matching is case-insensitive, so "headerName" binds to HeaderName. A JSON
            // null becomes an empty list. Malformed JSON throws before the try block and is not
            // logged as a delivery.
            var customHeaders = JsonSerializer.Deserialize<List<CustomRequestHeadersDto>>(
                integration.CustomHeaders,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? [];
            foreach (var ch in customHeaders)
            {
                if (!string.IsNullOrWhiteSpace(ch.HeaderName))
                {
                    // Entries with a blank name are skipped, and a null value is sent as an empty
                    // header.
                    request.Headers.TryAddWithoutValidation(ch.HeaderName, ch.Value ?? "");
                }
            }
        }

        if (ShouldSignPayload(integration))
        {
            // A blank configured name falls back to SigningHashMechanisms.DefaultHeaderName;
            // otherwise the trimmed name is used.
            var signatureHeaderName = string.IsNullOrWhiteSpace(integration.SigningHeaderName)
                ? SigningHashMechanisms.DefaultHeaderName
                : integration.SigningHeaderName.Trim();
            // The mechanism defaults to HMAC when unset. An empty or null signature adds no header
            // rather than an empty one.
            var signature = PayloadSignature.Compute(integration.SigningHashMechanism ?? SigningHashMechanisms.Hmac, bodyJson, integration.SigningSecret);
            if (!string.IsNullOrEmpty(signature))
            {
                request.Headers.TryAddWithoutValidation(signatureHeaderName, signature);
            }
        }

        // "30" has no 's' suffix and parses to 30 > 0, so every attempt gets a 30-second limit.
        var requestTimeout = ParseRequestTimeout("30");

        try
        {
            // Honor outbox cancellation while still enforcing a hard HTTP timeout.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires either when the outbox token cancels or after 30 s. The catch
            // filters below tell the two apart by checking only the outer token.
            attemptCts.CancelAfter(requestTimeout);

            using var response = await _http.SendAsync(request, attemptCts.Token);
            // Reading the body uses the same token, so a slow response body counts against the
            // same 30 seconds.
            responseBody = await response.Content.ReadAsStringAsync(attemptCts.Token);
            statusCode = response.StatusCode;
            reasonPhrase = response.ReasonPhrase;

            var statusText = $"{(int)statusCode} {reasonPhrase}";
            _logger.LogInformation("Response from {Url}: {StatusText} | Body: {Body}",
                url, statusText, responseBody);

            // A non-success status such as "404 Not Found" is logged and the method returns
            // normally, so it is not retried.
            if (!response.IsSuccessStatusCode)
            {
                sw.Stop();
                _logger.LogWarning("HTTP failure from {Url}: {StatusText}", url, statusText);
                SaveLog(repo, statusText, message, attempt, sw.ElapsedMilliseconds,
                    GetRequestLogJson(responseStatus: statusText, respBody: responseBody));
                return;
            }

            sw.Stop();
            _logger.LogInformation("Event {ActionType} accepted ({StatusText})", message.ActionType, statusText);
            SaveLog(repo, statusText, message, attempt, sw.ElapsedMilliseconds,
                GetRequestLogJson(responseStatus: statusText, respBody: responseBody));
            return;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            const string statusText = "Timeout";
            var err = "Request timeout.";
            SaveLog(repo, statusText, message, attempt, sw.ElapsedMilliseconds,
                GetRequestLogJson(err: err, responseStatus: null, respBody: responseBody));
            // Rethrowing keeps the TaskCanceledException type that the RetryNow attribute on
            // PortalDispatch matches.
            throw;
        }
        catch (HttpRequestException ex)
        {
            sw.Stop();
            // statusCode is assigned only after the body has been read. A null value therefore
            // means no complete response arrived, which is logged as "Timeout" and wrapped as
            // TaskCanceledException so it gets the same retry as a real timeout.
            if (statusCode is null)
            {
                const string timeoutStatus = "Timeout";
                var err = "Request timeout.";
                SaveLog(repo, timeoutStatus, message, attempt, sw.ElapsedMilliseconds,
                    GetRequestLogJson(err: err, responseStatus: null, respBody: responseBody));
                throw new TaskCanceledException(err, ex);
            }
            var statusText = $"{(int)statusCode} {reasonPhrase}";
            SaveLog(repo, statusText, message, attempt, sw.ElapsedMilliseconds,
                GetRequestLogJson(err: ex.Message, responseStatus: statusText, respBody: responseBody));
            return;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            const string statusText = "0 Unknown Error";
            SaveLog(repo, statusText, message, attempt, sw.ElapsedMilliseconds,
                GetRequestLogJson(err: ex.Message, responseStatus: null, respBody: responseBody));
            return;
        }

        // Captures request, integration, url and bodyJson from the enclosing method. A header
        // value is replaced by "***" when its name looks sensitive or appears inside SendAs. For
        // example, with SendAs "API Key | X-Api-Token", the header X-Api-Token is masked. Content
        // headers are not listed; only the content type is passed separately.
        string GetRequestLogJson(string? err = null, string? responseStatus = null, string? respBody = null)
        {
            var loggedHeaders = request.Headers.Select(h => new KeyValuePair<string, IEnumerable<string>>(
                h.Key,
                IsSensitiveHeader(h.Key) || integration.SendAs.Contains(h.Key, StringComparison.OrdinalIgnoreCase) ? new[] { "***" } : h.Value));

            return DeliveryRequestLogBuilder.Build(
                httpMethod,
                url,
                loggedHeaders,
                request.Content?.Headers.ContentType?.ToString(),
                bodyJson,
                err,
                respBody,
                responseStatus);
        }

        // Accepts a whole number of seconds with or without an 's' suffix: " 45S " becomes "45s",
        // then 45 s. Blank, zero, negative or non-numeric input falls back to 30 s.
        static TimeSpan ParseRequestTimeout(string? value)
        {
            const int defaultSeconds = 30;
            if (string.IsNullOrWhiteSpace(value))
            {
                return TimeSpan.FromSeconds(defaultSeconds);
            }

            var normalized = value.Trim().ToLowerInvariant();
            // normalized[..^1] drops the trailing 's', so "45s" parses as "45".
            if (normalized.EndsWith('s') && int.TryParse(normalized[..^1], out var secondsWithSuffix) && secondsWithSuffix > 0)
            {
                return TimeSpan.FromSeconds(secondsWithSuffix);
            }

            if (int.TryParse(normalized, out var seconds) && seconds > 0)
            {
                return TimeSpan.FromSeconds(seconds);
            }

            return TimeSpan.FromSeconds(defaultSeconds);
        }
    }

    /// <summary>
    /// Writes one delivery-log row through the repository. Latency is cast from long milliseconds
    /// to int, and the timestamp is UTC at the moment of logging.
    /// </summary>
    private static void SaveLog(
        IIntegrationsRepository repo,
        string status,
        PortalDispatch message,
        int attempt,
        long latencyMs,
        string requestLogJson)
    {
        repo.AddDeliveryLog(new EVBENIA.Data.Entities.tblIntegrationDeliveryLog
        {
            WebhookId = message.WebhookId,
            EventName = message.ActionType,
            Status = status,
            AttemptCount = attempt,
            Latency = (int)latencyMs,
            TimeStamp = DateTime.UtcNow,
            PayLoad = requestLogJson,
            Username = message.Username
        });
    }

    /// <summary>
    /// Signing needs both the enabled flag and a non-blank secret; either one alone does nothing.
    /// </summary>
    private static bool ShouldSignPayload(EVBENIA.Data.Entities.tblIntegration integration)
    {
        return integration.IsSigningEnabled
            && !string.IsNullOrWhiteSpace(integration.SigningSecret);
    }

    /// <summary>
    /// An auth header is applied only when SendAs is set, is not "No Auth" (case-insensitive) and a
    /// token is present.
    /// </summary>
    private static bool ShouldApplyAuthHeader(EVBENIA.Data.Entities.tblIntegration integration)
    {
        return !string.IsNullOrWhiteSpace(integration.SendAs)
               && !integration.SendAs.Equals("No Auth", StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(integration.Token);
    }

    /// <summary>
    /// Substring match, so "Authorization", "X-API-Key" and "X-Token-Id" are all masked.
    /// </summary>
    private static bool IsSensitiveHeader(string name)
    {
        return name.Contains("auth", StringComparison.OrdinalIgnoreCase)
               || name.Contains("key", StringComparison.OrdinalIgnoreCase)
               || name.Contains("token", StringComparison.OrdinalIgnoreCase)
               || name.Contains("secret", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SendAs takes one of two forms. "API Key[ | HeaderName]" sends the raw token under that
    /// header. Otherwise it is a "Name: value" template in which {token} is replaced.
    /// </summary>
    private static void ApplySendAsHeader(System.Net.Http.Headers.HttpRequestHeaders headers, string sendAs, string token)
    {
        // Token in DB may be encrypted by EVBENIA (CryptoHelper); decrypt for outbound header.
        var tokenValue = CryptoHelper.IsEncrypted(token) ? CryptoHelper.Decrypt(token) : token;

        if (sendAs.StartsWith("API Key", StringComparison.OrdinalIgnoreCase))
        {
            // Parse optional 'API Key | HeaderName' format; default header is X-API-Key
            var headerName = "X-API-Key";
            var pipeIndex = sendAs.IndexOf('|');
            // "API Key | X-Custom" sends X-Custom. "API Key" or "API Key|" keeps X-API-Key,
            // because there is no pipe or nothing follows it.
            if (pipeIndex > 0 && pipeIndex < sendAs.Length - 1)
            {
                headerName = sendAs[(pipeIndex + 1)..].Trim();
            }

            // A pipe followed only by spaces trims to an empty name, and then no header is added.
            if (!string.IsNullOrWhiteSpace(headerName))
            {
                headers.TryAddWithoutValidation(headerName, tokenValue);
            }

            return;
        }

        // Standard format: "Authorization: Bearer {token}"
        var resolved = sendAs.Replace("{token}", tokenValue, StringComparison.OrdinalIgnoreCase);
        var colonIndex = resolved.IndexOf(':');
        // A template with no colon, or one starting with a colon, adds no header and raises no
        // error.
        if (colonIndex <= 0)
        {
            return;
        }

        var name = resolved[..colonIndex].Trim();
        var value = resolved[(colonIndex + 1)..].Trim();
        if (name.Length > 0)
        {
            headers.TryAddWithoutValidation(name, value);
        }
    }
}
