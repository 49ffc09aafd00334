using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupTypeDataService
{
    Task<List<GroupType>> GetAllGroupTypes();
    Task<List<GroupType>> GetGroupTypes(Guid organisationId);
    Task<List<GroupType>> GetAllGroupTypesNonHierarchichal();
    Task<GroupType> GetGroupTypeById(Guid groupTypeId);
    Task<GroupType> GetGroupTypeByReferenceAndOrg(string reference, Guid organisationId);
    Task<GroupType> GetGroupTypeByIdAndOrg(Guid id, Guid organisationId);
}
