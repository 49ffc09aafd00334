/*
 * Contract for creating and updating users, looking them up by one or many identifiers, and
 * reading the flat user rows that export writes. CreateUser also takes an auth token and a
 * send-verification flag.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IUserDataService
{
    Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification);
    Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId);
    Task<User> GetUserByIdentifier(string identifier);
    Task<Dictionary<string, User>> GetUsersByIdentifiers(List<string> identifiers);
    Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived);
}
