using System.Text.Json;
using System.Text.Json.Nodes;

namespace Integrations;

/// <summary>
/// Builds the <c>tblintegrationsdeliverylog.PayLoad</c> JSON stored alongside each outbound delivery.
/// Captures the full outbound HTTP envelope — method, URL, request headers, and the serialized body — so the
/// delivery log can display what was actually sent rather than the inbound event payload.
/// </summary>
internal static class DeliveryRequestLogBuilder
{
    /// <summary>
    /// Response and error sections are added only when they carry a non-blank value, so a
    /// successful send with no response logs just the request envelope.
    /// </summary>
    public static string Build(
        string method,
        string url,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> requestHeaders,
        string? contentType,
        string bodyJson,
        string? error,
        string? responseBody = null,
        string? responseStatus = null)
    {
        var headers = new JsonObject();
        foreach (var h in requestHeaders)
        {
            // Multi-valued headers collapse into one comma-separated string; the redaction check
            // below then runs on the header name alone.
            var joined = string.Join(", ", h.Value);
            headers[h.Key] = RedactHeaderValue(h.Key, joined);
        }

        // Content headers travel separately from request headers, so Content-Type is added here
        // and overwrites any same-named request header.
        if (!string.IsNullOrWhiteSpace(contentType))
            headers["Content-Type"] = contentType;

        JsonNode? bodyNode;
        try
        {
            // A body that is not valid JSON is stored as a plain string node instead of failing
            // the log write.
            bodyNode = JsonNode.Parse(bodyJson);
        }
        catch
        {
            bodyNode = bodyJson;
        }

        var root = new JsonObject
        {
            ["method"] = method,
            ["url"] = url,
            ["headers"] = headers,
            ["body"] = bodyNode
        };

        if (!string.IsNullOrWhiteSpace(responseStatus) || !string.IsNullOrWhiteSpace(responseBody))
        {
            JsonNode? responseNode;
            // An empty or missing response body fails to parse and is kept as its raw value, which
            // may be null.
            try { responseNode = JsonNode.Parse(responseBody ?? ""); } catch { responseNode = responseBody; }
            root["response"] = new JsonObject { ["status"] = responseStatus, ["body"] = responseNode };
        }

        if (!string.IsNullOrWhiteSpace(error))
            root["error"] = error;

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so any header whose name contains "token",
    /// such as X-Api-Token, is masked too.
    /// </summary>
    private static string RedactHeaderValue(string name, string value)
    {
        // Defensive: don't echo bearer tokens or webhook signatures into the log.
        if (name.Contains("Authorization", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Signature", StringComparison.OrdinalIgnoreCase)
            || name.Contains("token", StringComparison.OrdinalIgnoreCase))
            return "***";

        return value;
    }
}
