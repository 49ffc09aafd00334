using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IUserStatusDataService
{
    Task<List<UserStatus>> GetUserStatuses(Guid organisationId);
}
