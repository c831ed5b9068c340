using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.OU;

public class OUAdminDto
{
    public string Username { get; set; }
}

public class AddOUInputDto
{
    /// <summary>
    /// The parent OU; empty or not an OU DN means the configured root.
    /// </summary>
    public string OUDN { get; set; }
    public string OUName { get; set; }
}

public class AddOUOutputDto : StatusDto
{
    /// <summary>
    /// The DN of the new OU.
    /// </summary>
    public string OUDN { get; set; }
}

public class OUInputDto
{
    public string OUDN { get; set; }
    public List<string> SubOUSuffixes { get; set; }
}

public class OUTreeListDto : StatusDto
{
    public string RootOUDN { get; set; }
    public List<OUTreeItemDto> OUs { get; set; }
}

public class OUTreeItemDto
{
    public string Name { get; set; }
    public string OUDN { get; set; }
}

public class DeleteADObjectDto
{
    public string OUDN { get; set; }
    public bool IsOU { get; set; }
}
