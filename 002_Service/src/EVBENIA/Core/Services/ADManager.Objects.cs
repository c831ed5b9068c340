using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.OU;
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Core.Services;

/// <summary>
/// OUs, objects, groups and UPN suffixes.
/// </summary>
public partial class ADManager
{
    public AddOUOutputDto CreateADOrganization(AddOUInputDto input) => throw new NotImplementedException();
    public OUTreeListDto GetOUTree(List<string> subOUSuffixes, bool fetchRoot) => throw new NotImplementedException();
    public StatusDto DeleteObject(string dn, bool isOU) => throw new NotImplementedException();
    public StatusDto CreateUpnSuffix(List<string> suffixes, string ouDN) => throw new NotImplementedException();
    public List<string> GetUPNTreeSuffixes(string ouDN, bool fetchRoot) => throw new NotImplementedException();
    public StatusDto DeleteUpnSuffix(UPNSuffixDto input) => throw new NotImplementedException();
    public CreateOutputADObjectDto CreateADObject(CreateADObjectDto input) => throw new NotImplementedException();
    public ObjectTreeListDto GetOrganizationObjects(ObjectTreeSearchDto input) => throw new NotImplementedException();
    public RenameADObjectOutputDto RenameADObject(RenameADObjectDto input) => throw new NotImplementedException();
    public StatusDto MoveADObjectToOu(AdObjectsInputDto input) => throw new NotImplementedException();
    public StatusDto DeleteMultipleADObjects(AdObjectsInputDto input) => throw new NotImplementedException();
    public StatusDto GetObjectGeneralProfile(ADGeneralProfileInputServiceDto input) => throw new NotImplementedException();
    public StatusDto UpdateObjectGeneralProfile(ADGeneralProfileInputDto input) => throw new NotImplementedException();
    public StatusDto GetObjectDetails(ADPropertiesGetInputDto input) => throw new NotImplementedException();
    public StatusDto UpdateObjectDetails(AdObjectInputDto input) => throw new NotImplementedException();
    public StatusDto GetGroupMembers(ADPropertiesGetInputDto input) => throw new NotImplementedException();
    public StatusDto UpdateGroupMembers(AdObjectsInputDto input) => throw new NotImplementedException();
    public StatusDto GetGroupAdmin(ADPropertiesGetInputDto input) => throw new NotImplementedException();
    public StatusDto UpdateGroupAdmin(GroupManagedByInputDto input) => throw new NotImplementedException();
    public StatusDto GetObjectMemberOf(ADPropertiesGetInputDto input) => throw new NotImplementedException();
    public StatusDto UpdateObjectMemberOf(AdObjectsInputDto input) => throw new NotImplementedException();
}
