/*
 * Returns the custom properties that apply to an organisation, read by one FOR JSON query through
 * the connection provider.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services;

public class CustomPropertyService : ICustomPropertyService
{
    private readonly IConnectionProvider _connectionProvider;

    public CustomPropertyService(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    /// <summary>
    /// IsDescendantOf is true for a node and every node beneath it, so this query returns
    /// properties on the organisation and on each of its ancestors. For C under B under A,
    /// properties on A and C are returned, but not those on a sibling of C. JSON_QUERY keeps Name
    /// and Description as nested JSON.
    /// </summary>
    private const string GetUserCustomPropertiesSQL = @"
select cp.[CustomPropertyId], cp.[RoleId], cp.[UserEditable], cp.[UserMandatory], cp.[DataType], cp.[ValidationRegex], cp.[Default], cp.[Mandatory],
    cp.[Reference], JSON_QUERY(cp.[Name]) as [Name], JSON_QUERY(cp.[Description]) as [Description], cp.[DateCreated], cp.[DateUpdated]
from [dbo].[CustomProperties] as cp
inner join [dbo].[Organisations] as co on co.[OrganisationId] = cp.[OrganisationId]
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(co.[OrganisationHierarchy]) = 1 and o.[OrganisationId] = @OrganisationId
FOR JSON PATH
";

    public async Task<List<UserCustomProperty>> GetUserCustomProperties(Guid organisationId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<UserCustomProperty>(GetUserCustomPropertiesSQL, new SqlParameter("organisationId", organisationId));
    }
}
