/*
 * Contract for organisations. It creates a child under a parent, updates, reparents and deletes
 * organisations, and reads one or many by id, by reference, by a member user, or by name or
 * description within a tenant. Some reads have both synchronous and asynchronous forms. The
 * existence checks return a bool instead of an object.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IOrganisationDataService
{
    Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId, string userId);
    Task DeleteOrganisationById(Guid id, string tenantId);
    Task<List<Organisation>> GetOrganisations();
    Task<Organisation> GetOrganisationByIdAsync(Guid id);
    Task<Organisation> GetOrganisationByIdAsyncNonHierarchy(Guid id);
    Task<Organisation> GetOrganisationByReferenceAsync(string reference);
    Task<Guid?> GetOrganisationIdByReferenceAsync(string reference);
    Task<Dictionary<string, Organisation>> GetOrganisationsByReferencesAsync(List<string> references);
    Organisation GetOrganisationById(Guid id);
    Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId);
    Organisation UpdateOrganisation(Guid id, Organisation model);
    Task<bool> ReparentOrganisation(Guid id, Guid parentId);
    Task<Organisation> GetOrganisationByUserId(Guid userId);
    Task<Guid> GetOrganisationIdByUserId(Guid userId);
    Task<bool> OrganisationExists(Guid id);
    Task<bool> ReferenceExists(string reference);
    Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId);
    Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId);
    Task<List<Organisation>> GetOrganisationsByDescriptionAndTenant(string description, string tenantId);
}
