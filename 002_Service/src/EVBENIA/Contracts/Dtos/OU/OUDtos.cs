using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.OU;

public class OUAdminDto
{
    public string Username { get; set; }
}

public class AddOUInputDto
{
    public string OUDN { get; set; }
}

public class AddOUOutputDto : StatusDto
{
}

public class OUInputDto
{
    public string OUDN { get; set; }
    public List<string> SubOUSuffixes { get; set; }
}

public class OUTreeListDto : StatusDto
{
    public string RootOUDN { get; set; }
}

public class DeleteADObjectDto
{
    public string OUDN { get; set; }
    public bool IsOU { get; set; }
}
