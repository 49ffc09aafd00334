/*
 * Reads roles from the administration database through the shared connection provider, and each
 * query ends in FOR JSON so the provider receives JSON. Lookups by id or by reference are scoped
 * by the hierarchyid tree: a role is returned only if the organisation that owns it is the given
 * organisation or one of its ancestors, because IsDescendantOf counts a node as its own
 * descendant. GetRoles filters by tenant through OrganisationProperties, while GetAllRoles applies
 * no filter.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services;

public class RoleDataService : IRoleDataService
{
    private readonly IConnectionProvider _connectionProvider;

    public RoleDataService(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    private const string GetRoleByIdSQL = @"
select r.[RoleId], r.[Reference], r.[Visibility]
from [dbo].[Roles] as r
inner join [dbo].[Organisations] as ro on ro.[OrganisationId] = r.[OrganisationId]
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(ro.[OrganisationHierarchy]) = 1 and o.[OrganisationId] = @OrganisationId
where r.[RoleId] = @RoleId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    /// <summary>
    /// Guid.Parse throws FormatException before any query runs when organisationId is not a GUID.
    /// For example, if a role is owned by organisation A and B is a child of A, asking with B's id
    /// finds it, but asking with A's id for a role owned by B finds nothing.
    /// </summary>
    public async Task<Role> GetRoleById(Guid roleId, string organisationId)
    {
        return await _connectionProvider.ExecuteQueryAsync<Role>(GetRoleByIdSQL, new SqlParameter("roleId", roleId), new SqlParameter("organisationId", Guid.Parse(organisationId)));
    }

    private const string GetRolesByReferencesSQL = @"
select r.[RoleId], r.[Reference], r.[Visibility]
from [dbo].[Roles] as r
inner join @References as refs on refs.[String] = r.[Reference]
inner join [dbo].[Organisations] as ro on ro.[OrganisationId] = r.[OrganisationId]
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(ro.[OrganisationHierarchy]) = 1 and o.[OrganisationId] = @OrganisationId
FOR JSON PATH
";

    public async Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<Role>(GetRolesByReferencesSQL,
            Sql.StringListParameter("references", references), new SqlParameter("organisationId", Guid.Parse(organisationId)));
    }

    private const string GetRolesSQL = @"
select r.[RoleId], r.[Reference], r.[Visibility]
from [dbo].[Roles] as r
inner join [dbo].[OrganisationProperties] as op on op.[OrganisationId] = r.[OrganisationId]
where op.[TenantId] = @TenantId
FOR JSON PATH
";

    public async Task<List<Role>> GetRoles(Guid tenantId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<Role>(GetRolesSQL, new SqlParameter("tenantId", tenantId));
    }

    private const string GetAllRolesSQL = @"
select [RoleId], [Reference], [Visibility]
from [dbo].[Roles]
FOR JSON PATH
";

    public async Task<List<Role>> GetAllRoles()
    {
        return await _connectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);
    }
}
