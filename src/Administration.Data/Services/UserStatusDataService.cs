/*
 * Lists the user statuses visible to an organisation: those defined by the organisation itself or
 * by any of its ancestors in the hierarchyid tree. Name goes through JSON_QUERY so the stored JSON
 * stays nested instead of being quoted.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services;

public class UserStatusDataService : IUserStatusDataService
{
    private readonly IConnectionProvider _connectionProvider;

    public UserStatusDataService(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    private const string GetUserStatusesSQL = @"
select us.[UserStatusId], JSON_QUERY(us.[Name]) as [Name]
from [dbo].[UserStatuses] as us
inner join [dbo].[Organisations] as so on so.[OrganisationId] = us.[OrganisationId]
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(so.[OrganisationHierarchy]) = 1 and o.[OrganisationId] = @OrganisationId
FOR JSON PATH
";

    public async Task<List<UserStatus>> GetUserStatuses(Guid organisationId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<UserStatus>(GetUserStatusesSQL, new SqlParameter("organisationId", organisationId));
    }
}
