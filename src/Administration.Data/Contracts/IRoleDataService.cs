/*
 * Contract for reading roles: one by id within an organisation, several by reference, per tenant,
 * or all.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IRoleDataService
{
    Task<Role> GetRoleById(Guid roleId, string organisationId);
    Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId);
    Task<List<Role>> GetRoles(Guid tenantId);
    Task<List<Role>> GetAllRoles();
}
