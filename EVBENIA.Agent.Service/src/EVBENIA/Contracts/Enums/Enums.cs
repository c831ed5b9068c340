/*
 * Directory group-type flag bits, and the kinds of object a lookup can target.
 */
namespace EVBENIA.Contracts.Enums;

[Flags]
public enum ADS_GROUP_TYPE_ENUM
{
    ADS_GROUP_TYPE_GLOBAL_GROUP = 0x2,
    ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = 0x4,
    ADS_GROUP_TYPE_UNIVERSAL_GROUP = 0x8,
    /// <summary>
    /// unchecked lets 0x80000000, beyond int's range, become the sign bit.
    /// </summary>
    ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000)
}

public enum objectClass
{
    User,
    Group,
    Computer,
    ByDN
}
