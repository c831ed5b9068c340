using EVBENIA.Data.Entities;

namespace Integrations;

/// <summary>
/// POCO shaping of AD-sourced event data into outbound integration payloads.
/// Pure: no DI, no I/O, no state — safe to unit-test in isolation.
/// </summary>
internal static class IntegrationPayloadBuilder
{
    /// <summary>
    /// Apply source→target field mappings (preferring mapped output over raw AD-derived values) and per-field
    /// transformation rules. Falls back to AD-derived fields when no mappings are configured.
    /// </summary>
    /// <remarks>
    /// Mappings are authoritative: when a mapping defines a target field name, that name replaces the source AD
    /// field name in the outbound payload (e.g. <c>sAMAccountName</c> → <c>userName</c>), so downstream systems
    /// never see the raw AD attribute name. In the fallback (no mappings) path the AD field names are passed
    /// through unchanged and <c>action</c> is always emitted.
    /// </remarks>
    public static Dictionary<string, string> Build(
        PortalDispatch message,
        IEnumerable<tblIntegrationSourceTargetMapping> mappings,
        IReadOnlyList<tblIntegrationValueTransformation> transformations)
    {
        // Rules are grouped by FieldId once, so each mapped field needs only one dictionary
        // lookup.
        var transformByFieldId = transformations
            .GroupBy(t => t.FieldId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<tblIntegrationValueTransformation>)g.ToList());

        var mappingList = mappings.ToList();
        // Case-insensitive keys make a target "UserName" and "username" the same entry.
        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Once any mapping exists, only mapped fields are sent; unmapped AD fields are dropped.
        if (mappingList.Count > 0)
        {
            foreach (var mapping in mappingList)
            {
                // A missing source field gives "", which is still written under the target name.
                var raw = GetAdDataValue(message.AdData, mapping.Field.FieldName);
                var value = ApplyTransformation(raw, mapping.FieldId, transformByFieldId);
                AssignTargetValue(payload, mapping.TargetFieldName, value);
            }

            return payload;
        }

        // The action key is skipped here and re-added below under the exact name "action", so
        // differently cased copies never both appear.
        foreach (var kvp in message.AdData.Where(kvp => !kvp.Key.Equals("action", StringComparison.OrdinalIgnoreCase)))
            payload[kvp.Key] = ApplyTransformationByFieldName(kvp.Value, kvp.Key, transformations);

        var adAction = GetActionFromAdData(message.AdData);
        // Falls back to the dispatch's ActionType when AdData has no action value, so "action" is
        // always present in this path.
        payload["action"] = string.IsNullOrEmpty(adAction) ? message.ActionType : adAction;

        return payload;
    }

    /// <summary>
    /// Attach a mapped value under its target field name. An existing non-blank value for the same target is kept.
    /// </summary>
    private static void AssignTargetValue(
        IDictionary<string, string> payload,
        string targetFieldName,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(targetFieldName))
            return;

        var normalizedValue = value ?? "";

        // First non-blank value wins: with two mappings on one target, a later blank value never
        // overwrites an earlier value.
        if (payload.TryGetValue(targetFieldName, out var existing) && !string.IsNullOrWhiteSpace(existing))
            return;

        payload[targetFieldName] = normalizedValue;
    }

    private static string? GetAdDataValue(IReadOnlyDictionary<string, string> adData, string fieldName)
    {
        if (fieldName.Equals("action", StringComparison.OrdinalIgnoreCase))
            return GetActionFromAdData(adData);

        return adData.TryGetValue(fieldName, out var v) ? v ?? "" : "";
    }

    private static string GetActionFromAdData(IReadOnlyDictionary<string, string> adData)
    {
        foreach (var kvp in adData)
        {
            if (kvp.Key.Equals("action", StringComparison.OrdinalIgnoreCase))
                return kvp.Value ?? "";
        }

        return "";
    }

    /// <summary>
    /// Null or empty values skip transformation, so a rule with a blank SourceValue never fires.
    /// </summary>
    private static string? ApplyTransformation(string? rawValue, int fieldId, IReadOnlyDictionary<int, IReadOnlyList<tblIntegrationValueTransformation>> rulesByFieldId)
    {
        if (string.IsNullOrEmpty(rawValue))
            return rawValue;

        if (!rulesByFieldId.TryGetValue(fieldId, out var fieldRules))
            return rawValue;

        // With several matching rules, the first in list order wins.
        var match = fieldRules.FirstOrDefault(r =>
            string.Equals(r.SourceValue, rawValue, StringComparison.OrdinalIgnoreCase));

        return match?.TargetValue ?? rawValue;
    }

    /// <summary>
    /// Apply transformation rules matched by field name.
    /// </summary>
    private static string? ApplyTransformationByFieldName(string? rawValue, string fieldName, IReadOnlyList<tblIntegrationValueTransformation> transformations)
    {
        if (string.IsNullOrEmpty(rawValue))
            return rawValue;

        // Rules without a loaded Field can never match by name and are ignored.
        var forField = transformations.Where(t =>
            t.Field is not null &&
            string.Equals(t.Field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));

        var match = forField.FirstOrDefault(t =>
            string.Equals(t.SourceValue, rawValue, StringComparison.OrdinalIgnoreCase));

        return match?.TargetValue ?? rawValue;
    }
}
