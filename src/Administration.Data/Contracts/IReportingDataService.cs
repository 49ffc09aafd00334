/*
 * Contract that receives organisation changes: a new child under a parent, a rename passed as a
 * string, a move to a new parent, and a deletion.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IReportingDataService
{
    Task CreateChildOrganisation(Guid parentId, Organisation model, string tenantId);
    Task UpdateOrganisationAsync(Guid organisationId, string organisation, string tenantId);
    Task ReparentOrganisation(Guid organisationId, Guid parentId);
    Task DeleteOrganisationById(Guid organisationId, string tenantId);
}
