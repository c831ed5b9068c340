namespace EVBENIA.Core.Helper;

public static class StringHelpers
{
    public static bool CISComparison(string string1, string string2)
    {
        return string.Equals(string1 ?? "", string2 ?? "", StringComparison.OrdinalIgnoreCase);
    }

    // .NET Framework has no Split(string, StringSplitOptions).
    public static string[] Split(this string value, string separator, StringSplitOptions options)
    {
        return value.Split(new[] { separator }, options);
    }
}

public static class ADHelpers
{
    /// <summary>
    /// LDAP://server/dn, or LDAP://server alone for the server root or an empty DN.
    /// </summary>
    public static string FormatObjectPath(string server, string dn, bool isRootDirectory = false)
    {
        return isRootDirectory || string.IsNullOrEmpty(dn) ? "LDAP://" + server : "LDAP://" + server + "/" + dn;
    }
}
