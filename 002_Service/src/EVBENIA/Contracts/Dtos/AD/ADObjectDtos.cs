using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.AD;

public class ADPropertiesGetInputDto
{
    public string ObjectDn { get; set; }
}

public class AdObjectsInputDto
{
    public string ObjectDn { get; set; }
    public List<string> ObjectDns { get; set; }
}

public class AdObjectInputDto
{
}

public class GroupManagedByInputDto
{
}

public class RenameADObjectDto
{
}

public class RenameADObjectOutputDto : StatusDto
{
}

public class ADGeneralProfileInputDto
{
}

public class ADGeneralProfileInputServiceDto
{
}

public class ObjectTreeSearchDto
{
    public string OUDN { get; set; }
}

public class ObjectTreeListDto : StatusDto
{
}

public class UpnTreeSearchDto
{
    public string OUDN { get; set; }
}

public class UpnTreeListDto : StatusDto
{
    public List<string> UpnSuffixes { get; set; }
}

public class UPNSuffixDto
{
    public List<string> UPNSuffixes { get; set; }
    public string OUDN { get; set; }
}

public class CreateADObjectDto
{
}

public class CreateOutputADObjectDto : StatusDto
{
}
