using System.DirectoryServices;
using EVBENIA.Agent.Service.Extension;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.OU;
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Core.Services;

/// <summary>
/// OUs, objects, groups and UPN suffixes. A failure is left to throw, so ClientChannel's catch
/// sets the handler's error code.
/// </summary>
public partial class ADManager
{
    protected const string UpnSuffixesProp = "uPNSuffixes";
    protected const string MemberProp = "member";

    /// <summary>
    /// Creates the OU under the root OU, which ClientChannel sets to the given OUDN when it names an OU.
    /// </summary>
    public AddOUOutputDto CreateADOrganization(AddOUInputDto input)
    {
        using var parent = BuildDirectoryEntry(_rootOUDN);
        // The new entry shares the parent's connection, which disposing the parent closes.
        var ou = parent.Children.Add("OU=" + input.OUName, "organizationalUnit");
        ou.Properties[ObjectClass].Value = "organizationalUnit";
        ou.CommitChanges();
        ou.RefreshCache();
        return new AddOUOutputDto { IsSuccess = true, OUDN = ou.Properties[DistinguishedName].Value.ToString() };
    }

    /// <summary>
    /// The OUs below the root OU, with the root itself first when fetchRoot is set. Given
    /// subOUSuffixes, only OUs whose DN ends with one of them are listed.
    /// </summary>
    public OUTreeListDto GetOUTree(List<string> subOUSuffixes, bool fetchRoot)
    {
        var result = new OUTreeListDto { IsSuccess = true, RootOUDN = _rootOUDN, OUs = new List<OUTreeItemDto>() };
        using var root = BuildDirectoryEntry(_rootOUDN);
        if (fetchRoot)
        {
            result.OUs.Add(new OUTreeItemDto { Name = root.Properties[Name].Value?.ToString(), OUDN = _rootOUDN });
        }
        using var searcher = new AgentDirectorySearcher(root, "(objectClass=organizationalUnit)", new[] { Name, DistinguishedName }, SearchScope.Subtree);
        foreach (SearchResult sr in searcher.FindAll())
        {
            var dn = GetSRPropertyStr(sr, DistinguishedName);
            if (dn.Equals(_rootOUDN, StringComparison.OrdinalIgnoreCase)) continue;
            if (subOUSuffixes?.Count > 0 && !subOUSuffixes.Any(suffix => dn.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))) continue;
            result.OUs.Add(new OUTreeItemDto { Name = GetSRPropertyStr(sr, Name), OUDN = dn });
        }
        return result;
    }

    /// <summary>
    /// Deletes the object, or the OU with everything below it.
    /// </summary>
    public StatusDto DeleteObject(string dn, bool isOU)
    {
        var dns = new List<string> { dn };
        if (isOU)
        {
            // DeleteTree removes only leaf entries under mono, so the subtree goes entry by entry,
            // longest DN (deepest) first; the OU itself comes last.
            using var ou = BuildDirectoryEntry(dn);
            using var searcher = new AgentDirectorySearcher(ou, "(objectClass=*)", new[] { DistinguishedName }, SearchScope.Subtree);
            dns = searcher.FindAll().Cast<SearchResult>().Select(sr => GetSRPropertyStr(sr, DistinguishedName)).OrderByDescending(d => d.Length).ToList();
        }
        foreach (var entryDn in dns)
        {
            using var entry = BuildDirectoryEntry(entryDn);
            entry.DeleteTree();
        }
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto CreateUpnSuffix(List<string> suffixes, string ouDN)
    {
        using var holder = BuildDirectoryEntry(GetUpnSuffixHolder(ouDN));
        foreach (var suffix in suffixes)
        {
            holder.Properties[UpnSuffixesProp].Add(suffix);
        }
        holder.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// The suffixes of the OU that ouDN names, or the forest's; fetchRoot adds the forest's to an OU's.
    /// </summary>
    public List<string> GetUPNTreeSuffixes(string ouDN, bool fetchRoot)
    {
        var suffixes = GetValues(GetUpnSuffixHolder(ouDN), UpnSuffixesProp);
        if (fetchRoot)
        {
            suffixes = suffixes.Union(GetValues(GetUpnSuffixHolder(null), UpnSuffixesProp)).ToList();
        }
        return suffixes;
    }

    public StatusDto DeleteUpnSuffix(UPNSuffixDto input)
    {
        using var holder = BuildDirectoryEntry(GetUpnSuffixHolder(input.OUDN));
        foreach (var suffix in input.UPNSuffixes)
        {
            holder.Properties[UpnSuffixesProp].Remove(suffix);
        }
        holder.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// Creates a user, group, contact or computer in input.OUDN, or in the root OU. Users, groups
    /// and computers get a free sAMAccountName from their name; users are left disabled with no
    /// password.
    /// </summary>
    public CreateOutputADObjectDto CreateADObject(CreateADObjectDto input)
    {
        var objectClass = input.ObjectType.ToLowerInvariant();
        using var parent = BuildDirectoryEntry(string.IsNullOrEmpty(input.OUDN) ? _rootOUDN : input.OUDN);
        // The new entry shares the parent's connection, which disposing the parent closes.
        var entry = parent.Children.Add("CN=" + input.Name, objectClass);
        entry.Properties[ObjectClass].Value = objectClass;
        string samName = null;
        if (!IsContact(objectClass))
        {
            samName = GetAvailableSAMName(input.Name);
        }
        if (IsGroup(objectClass))
        {
            entry.Properties[GroupTypeProp].Value = ((int)GetGroupType(input.GroupType)).ToString();
        }
        if (objectClass == "computer")
        {
            // WORKSTATION_TRUST_ACCOUNT; a computer's account name ends with $.
            samName += "$";
            entry.Properties["userAccountControl"].Value = "4096";
        }
        if (samName != null)
        {
            entry.Properties["sAMAccountName"].Value = samName;
        }
        entry.CommitChanges();
        entry.RefreshCache();
        return new CreateOutputADObjectDto { IsSuccess = true, ObjectDn = entry.Properties[DistinguishedName].Value.ToString(), SAMAccountName = samName };
    }

    /// <summary>
    /// The users, computers, groups and contacts directly in input.OUDN, or in the root OU.
    /// </summary>
    public ObjectTreeListDto GetOrganizationObjects(ObjectTreeSearchDto input)
    {
        var result = new ObjectTreeListDto { IsSuccess = true, Objects = new List<ADObjectDto>() };
        using var container = BuildDirectoryEntry(string.IsNullOrEmpty(input.OUDN) ? _rootOUDN : input.OUDN);
        using var searcher = new AgentDirectorySearcher(container, "(|(objectClass=user)(objectClass=group)(objectClass=contact))",
            new[] { Name, DistinguishedName, ObjectClass }, SearchScope.OneLevel);
        foreach (SearchResult sr in searcher.FindAll())
        {
            // objectClass lists the classes from top down, so the last one is the object's own.
            var classes = sr.Properties[ObjectClass];
            result.Objects.Add(new ADObjectDto { Name = GetSRPropertyStr(sr, Name), ObjectDn = GetSRPropertyStr(sr, DistinguishedName), ObjectType = classes[classes.Count - 1].ToString() });
        }
        return result;
    }

    /// <summary>
    /// Gives the object a new name, keeping its naming attribute (CN= or OU=).
    /// </summary>
    public RenameADObjectOutputDto RenameADObject(RenameADObjectDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        entry.Rename(input.ObjectDn.Substring(0, input.ObjectDn.IndexOf('=') + 1) + input.NewName);
        entry.RefreshCache();
        return new RenameADObjectOutputDto { IsSuccess = true, ObjectDn = entry.Properties[DistinguishedName].Value.ToString() };
    }

    /// <summary>
    /// Moves each of input.ObjectDns into the OU input.ObjectDn.
    /// </summary>
    public StatusDto MoveADObjectToOu(AdObjectsInputDto input)
    {
        using var ou = BuildDirectoryEntry(input.ObjectDn);
        foreach (var dn in input.ObjectDns)
        {
            using var entry = BuildDirectoryEntry(dn);
            entry.MoveTo(ou);
        }
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto DeleteMultipleADObjects(AdObjectsInputDto input)
    {
        foreach (var dn in input.ObjectDns)
        {
            DeleteObject(dn, false);
        }
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto GetObjectGeneralProfile(ADGeneralProfileInputServiceDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        return new ADGeneralProfileOutputDto
        {
            IsSuccess = true,
            FirstName = entry.Properties["givenName"].Value?.ToString(),
            LastName = entry.Properties["sn"].Value?.ToString(),
            DisplayName = entry.Properties["displayName"].Value?.ToString(),
            Description = entry.Properties[Description].Value?.ToString(),
            Email = entry.Properties[Mail].Value?.ToString(),
            Telephone = entry.Properties["telephoneNumber"].Value?.ToString()
        };
    }

    public StatusDto UpdateObjectGeneralProfile(ADGeneralProfileInputDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        SetProperty(entry, "givenName", input.FirstName);
        SetProperty(entry, "sn", input.LastName);
        SetProperty(entry, "displayName", input.DisplayName);
        SetProperty(entry, Description, input.Description);
        SetProperty(entry, Mail, input.Email);
        SetProperty(entry, "telephoneNumber", input.Telephone);
        entry.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// All attributes the directory returns for the object (names in lower case under mono).
    /// </summary>
    public StatusDto GetObjectDetails(ADPropertiesGetInputDto input)
    {
        var result = new ObjectDetailsOutputDto { IsSuccess = true, Properties = new Dictionary<string, string>() };
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        foreach (string name in entry.Properties.PropertyNames)
        {
            result.Properties[name] = string.Join("; ", entry.Properties[name].Cast<object>());
        }
        return result;
    }

    public StatusDto UpdateObjectDetails(AdObjectInputDto input)
    {
        using var entry = BuildDirectoryEntry(input.ObjectDn);
        foreach (var property in input.Properties)
        {
            SetProperty(entry, property.Key, property.Value);
        }
        entry.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto GetGroupMembers(ADPropertiesGetInputDto input)
    {
        return new ObjectDnsOutputDto { IsSuccess = true, ObjectDns = GetValues(input.ObjectDn, MemberProp) };
    }

    /// <summary>
    /// input.ObjectDns becomes the group's whole member list.
    /// </summary>
    public StatusDto UpdateGroupMembers(AdObjectsInputDto input)
    {
        using var group = BuildDirectoryEntry(input.ObjectDn);
        // An array value throws under mono, so the list is cleared and refilled in one change.
        group.Properties[MemberProp].Value = null;
        foreach (var dn in input.ObjectDns)
        {
            group.Properties[MemberProp].Add(dn);
        }
        group.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto GetGroupAdmin(ADPropertiesGetInputDto input)
    {
        using var group = BuildDirectoryEntry(input.ObjectDn);
        return new GroupAdminOutputDto { IsSuccess = true, ManagedBy = group.Properties["managedBy"].Value?.ToString() };
    }

    public StatusDto UpdateGroupAdmin(GroupManagedByInputDto input)
    {
        using var group = BuildDirectoryEntry(input.ObjectDn);
        SetProperty(group, "managedBy", input.ManagedBy ?? "");
        group.CommitChanges();
        return new StatusDto { IsSuccess = true };
    }

    public StatusDto GetObjectMemberOf(ADPropertiesGetInputDto input)
    {
        return new ObjectDnsOutputDto { IsSuccess = true, ObjectDns = GetValues(input.ObjectDn, "memberOf") };
    }

    /// <summary>
    /// input.ObjectDns becomes the object's whole group list. memberOf is kept by the directory, so
    /// the object is added to or removed from each group's member list.
    /// </summary>
    public StatusDto UpdateObjectMemberOf(AdObjectsInputDto input)
    {
        var current = GetValues(input.ObjectDn, "memberOf");
        foreach (var groupDn in current.Union(input.ObjectDns, StringComparer.OrdinalIgnoreCase))
        {
            bool isWanted = input.ObjectDns.Contains(groupDn, StringComparer.OrdinalIgnoreCase);
            if (isWanted == current.Contains(groupDn, StringComparer.OrdinalIgnoreCase)) continue;
            using var group = BuildDirectoryEntry(groupDn);
            if (isWanted)
            {
                group.Properties[MemberProp].Add(input.ObjectDn);
            }
            else
            {
                group.Properties[MemberProp].Remove(input.ObjectDn);
            }
            group.CommitChanges();
        }
        return new StatusDto { IsSuccess = true };
    }

    /// <summary>
    /// An OU keeps its own UPN suffixes; anything else means the forest's, on the Partitions
    /// container. The server path alone reads the RootDSE under mono.
    /// </summary>
    protected string GetUpnSuffixHolder(string ouDN)
    {
        if (!string.IsNullOrEmpty(ouDN) && ouDN.ContainsEx("OU="))
        {
            return ouDN;
        }
        using var rootDse = BuildDirectoryEntry();
        return "CN=Partitions," + rootDse.Properties["configurationNamingContext"].Value;
    }

    protected List<string> GetValues(string dn, string attribute)
    {
        using var entry = BuildDirectoryEntry(dn);
        return entry.Properties[attribute].Cast<object>().Select(value => value.ToString()).ToList();
    }

    /// <summary>
    /// A null value leaves the attribute as it is; an empty one removes it (Clear() does nothing
    /// under mono).
    /// </summary>
    protected static void SetProperty(DirectoryEntry entry, string name, string value)
    {
        if (value != null)
        {
            entry.Properties[name].Value = value == "" ? null : value;
        }
    }
}
