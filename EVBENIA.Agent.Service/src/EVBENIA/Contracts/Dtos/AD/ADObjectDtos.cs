using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.AD;

public class ADPropertiesGetInputDto
{
    public string ObjectDn { get; set; }
}

/// <summary>
/// For group members: ObjectDn is the group, ObjectDns its members. For memberOf: ObjectDn is the
/// object, ObjectDns its groups. For a move: ObjectDn is the target OU, ObjectDns the objects.
/// </summary>
public class AdObjectsInputDto
{
    public string ObjectDn { get; set; }
    public List<string> ObjectDns { get; set; }
}

/// <summary>
/// Attributes to write by LDAP name; an empty value removes the attribute, a null one is left.
/// </summary>
public class AdObjectInputDto
{
    public string ObjectDn { get; set; }
    public Dictionary<string, string> Properties { get; set; }
}

public class ObjectDetailsOutputDto : StatusDto
{
    /// <summary>
    /// Attribute name to value; several values are joined with "; ".
    /// </summary>
    public Dictionary<string, string> Properties { get; set; }
}

public class ObjectDnsOutputDto : StatusDto
{
    public List<string> ObjectDns { get; set; }
}

/// <summary>
/// ManagedBy is the DN of the group's admin; empty clears it.
/// </summary>
public class GroupManagedByInputDto
{
    public string ObjectDn { get; set; }
    public string ManagedBy { get; set; }
}

public class GroupAdminOutputDto : StatusDto
{
    public string ManagedBy { get; set; }
}

public class RenameADObjectDto
{
    public string ObjectDn { get; set; }
    public string NewName { get; set; }
}

public class RenameADObjectOutputDto : StatusDto
{
    public string ObjectDn { get; set; }
}

/// <summary>
/// A null field is left as it is; an empty one is cleared.
/// </summary>
public class ADGeneralProfileInputDto
{
    public string ObjectDn { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string Email { get; set; }
    public string Telephone { get; set; }
}

public class ADGeneralProfileInputServiceDto
{
    public string ObjectDn { get; set; }
}

public class ADGeneralProfileOutputDto : StatusDto
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string Email { get; set; }
    public string Telephone { get; set; }
}

/// <summary>
/// OUDN is the container whose direct objects are listed; empty means the configured root.
/// </summary>
public class ObjectTreeSearchDto
{
    public string OUDN { get; set; }
}

public class ObjectTreeListDto : StatusDto
{
    public List<ADObjectDto> Objects { get; set; }
}

public class ADObjectDto
{
    public string Name { get; set; }
    public string ObjectDn { get; set; }
    /// <summary>
    /// The most specific objectClass: user, computer, group or contact.
    /// </summary>
    public string ObjectType { get; set; }
}

public class UpnTreeSearchDto
{
    public string OUDN { get; set; }
}

public class UpnTreeListDto : StatusDto
{
    public List<string> UpnSuffixes { get; set; }
}

/// <summary>
/// OUDN names the OU whose suffixes are meant; empty or not an OU DN means the forest's suffixes.
/// </summary>
public class UPNSuffixDto
{
    public List<string> UPNSuffixes { get; set; }
    public string OUDN { get; set; }
}

public class CreateADObjectDto
{
    /// <summary>
    /// The container to create in; empty means the configured root.
    /// </summary>
    public string OUDN { get; set; }
    /// <summary>
    /// User, Group, Contact or Computer.
    /// </summary>
    public string ObjectType { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Security or Distribution, for groups.
    /// </summary>
    public string GroupType { get; set; }
}

public class CreateOutputADObjectDto : StatusDto
{
    public string ObjectDn { get; set; }
    public string SAMAccountName { get; set; }
}
