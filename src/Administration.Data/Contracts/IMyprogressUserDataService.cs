/*
 * Contract for writing organisation rows, keyed by tenant, into the database that
 * MyprogressUserDataService reaches.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IMyprogressUserDataService
{
    Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId);
    Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId);
    Task DeleteOrganisationGroup(Guid id, string tenantId);
}
