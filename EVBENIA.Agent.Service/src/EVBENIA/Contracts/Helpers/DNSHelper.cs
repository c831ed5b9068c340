/*
 * Small static helpers: the local host name, a GUID as 32 hex digits with no hyphens, and the
 * current UTC time.
 */
using System.Net;

namespace EVBENIA.Contracts.Helpers;

public static class DNSHelper
{
    public static string GetMachineName()
    {
        return Dns.GetHostName();
    }
}

public static class DateHelper
{
    public static string GetUniqueValue()
    {
        return Guid.NewGuid().ToString("N");
    }

    public static DateTime GetUTCCurrentDateTime()
    {
        return DateTime.UtcNow;
    }
}
