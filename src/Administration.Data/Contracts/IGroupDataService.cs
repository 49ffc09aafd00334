/*
 * Contract for creating, updating and reading groups by id or reference, and for reading the flat
 * group rows that export writes. The shown implementation keys reference lookups by SystemId.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupDataService
{
    Task<Group> CreateGroup(Group group, string tenantId, string createdBy);
    Task<Group> UpdateGroup(Guid groupId, Group group, string tenantId);
    Task<Group> GetGroupById(Guid groupId);
    Task<Guid?> GetGroupIdByReferenceAsync(string reference);
    Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references);
    Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived);
}
