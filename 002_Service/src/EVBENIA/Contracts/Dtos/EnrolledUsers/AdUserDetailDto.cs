using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.EnrolledUsers;

public class AdUserDetailDto
{
}

public class AdUserDetailOutDto : StatusDto
{
}
