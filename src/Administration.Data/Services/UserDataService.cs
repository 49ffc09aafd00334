/*
 * Creates, updates and reads users. For tenants whose HasMyShowcase is true, it also mirrors
 * creates and updates into a second user store. Writes go through stored procedures that receive
 * the user as serialized JSON, and the user is then reread from vw_User_Get, so callers get the
 * stored state rather than the object they passed in. Mirroring runs only after the database
 * write, and its errors are logged and swallowed, so a failed mirror leaves the database change in
 * place.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Administration.Data.Services;

public class UserDataService : IUserDataService
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;
    private readonly IMyusersUserDataService _myusersUserDataService;
    private readonly ITenantDataService _tenantDataService;
    private const string UserCreateSP = "sp_UserCreate";
    private const string UserUpdateSP = "sp_UserUpdate";

    public UserDataService(
        IConnectionProvider connectionProvider,
        JsonSerializerOptions jsonSerializerOptions,
        ILogger<UserDataService> log,
        IMyusersUserDataService myusersUserDataService,
        ITenantDataService tenantDataService)
    {
        _connectionProvider = connectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = log;
        _myusersUserDataService = myusersUserDataService;
        _tenantDataService = tenantDataService;
    }

    /// <summary>
    /// tenantId is converted with new Guid before the procedure call, so a malformed id throws
    /// FormatException and nothing is written. A null id from the procedure returns null and skips
    /// both the reread and the mirror. The created user's email is passed as both the fourth and
    /// fifth mirror arguments.
    /// </summary>
    public async Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification)
    {
        var json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        var userId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(UserCreateSP, new SqlParameter("tenantId", new Guid(tenantId)), new SqlParameter("user", json));

        if (userId == null)
        {
            return null;
        }

        var createdUser = await GetUserById(userId.Value);
        try
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase == true)
            {
                await _myusersUserDataService.CreateUser(createdUser, userId.Value, createdUser.OrganisationId.ToString(), createdUser.Email, createdUser.Email, tenantId);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error creating myusers user {userId}");
        }

        return createdUser;
    }

    /// <summary>
    /// Unlike CreateUser, this method has no null check, and the mirror receives the organisationId
    /// argument rather than the reread user's organisation. The tenant id is parsed inside the try,
    /// so a malformed tenantId is only logged, after the update has already been written.
    /// </summary>
    public async Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId)
    {
        var json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP, new SqlParameter("userId", userId), new SqlParameter("user", json));

        var updatedUser = await GetUserById(userId);
        try
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase == true)
            {
                await _myusersUserDataService.UpdateUser(updatedUser, userId, organisationId.ToString(), tenantId);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error updating myusers user {userId}");
        }

        return updatedUser;
    }

    private const string GetUserByIdSQL = @"
select * 
from [dbo].[vw_User_Get]
where UserId = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    private async Task<User> GetUserById(Guid userId)
    {
        return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter("userId", userId));
    }

    private const string GetUserByIdentifierSQL = @"
select top 1 * 
from [dbo].[vw_User_Get]
where cast(UserId as nvarchar(36)) = @Identifier or Email = @Identifier
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    /// <summary>
    /// Accepts either a user id string or an email. The id is compared as its nvarchar(36) text,
    /// and top 1 returns a single row even if the id and the email match different users.
    /// </summary>
    public async Task<User> GetUserByIdentifier(string identifier)
    {
        return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdentifierSQL, new SqlParameter("identifier", identifier));
    }

    private const string GetUsersByIdentifiersSQL = @"
select vwUG.* 
from [dbo].[vw_User_Get] as vwUG
where cast(vwUG.UserId as nvarchar(36)) in (select [String] from @Identifiers)
or vwUG.Email in (select [String] from @Identifiers)
FOR JSON PATH
";

    /// <summary>
    /// Each user is keyed under both its id string and its email, so callers can look up by
    /// whichever form they sent. The comparer ignores case because Guid.ToString() yields lowercase
    /// while a caller may send the uppercase form. If two returned users share an email, the later
    /// one overwrites that key.
    /// </summary>
    public async Task<Dictionary<string, User>> GetUsersByIdentifiers(List<string> identifiers)
    {
        var users = await _connectionProvider.ExecuteListQueryAsync<User>(GetUsersByIdentifiersSQL, Sql.StringListParameter("identifiers", identifiers));

        var usersByIdentifier = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in users)
        {
            usersByIdentifier[user.UserId.ToString()] = user;
            usersByIdentifier[user.Email] = user;
        }

        return usersByIdentifier;
    }

    private const string GetUsersForBulkExportSQL = @"
select cast(u.[UserId] as nvarchar(36)) as [UserIdentifier], u.[Email], JSON_QUERY(u.[FirstName]) as [FirstName], JSON_QUERY(u.[LastName]) as [LastName],
    r.[Reference] as [MainRole], o.[SystemId] as [OrgReference], u.[Reference], u.[ExternalIdentifier],
    (select top 1 [value] from OPENJSON(us.[Name])) as [UserStatusName], u.[ProfileImagePath], u.[Archived], u.[Verified], u.[TermsAccepted], u.[Integrated],
    JSON_QUERY((
        select v.[CustomPropertyId], JSON_QUERY(v.[Value]) as [Value]
        from [dbo].[UserCustomPropertyValues] as v
        where v.[UserId] = u.[UserId]
        FOR JSON PATH
    )) as [CustomProperties],
    JSON_QUERY((
        select e.[TechnicalProfileId], e.[SSOIdentifier]
        from [dbo].[UserExternalAuthentications] as e
        where e.[UserId] = u.[UserId]
        FOR JSON PATH
    )) as [UserExternalAuthentications],
    JSON_QUERY((
        select '{' + STRING_AGG('""' + STRING_ESCAPE(g.[SystemId], 'json') + '"":""' + STRING_ESCAPE(isnull(gr.[Reference], ''), 'json') + '""', ',') + '}'
        from [dbo].[GroupUsers] as gu
        inner join [dbo].[Groups] as g on g.[GroupId] = gu.[GroupId]
        left join [dbo].[Roles] as gr on gr.[RoleId] = gu.[RoleId]
        where gu.[UserId] = u.[UserId]
    )) as [GroupRoleDictionary]
from [dbo].[Users] as u
left join [dbo].[Roles] as r on r.[RoleId] = u.[RoleId]
left join [dbo].[Organisations] as o on o.[OrganisationId] = u.[OrganisationId]
left join [dbo].[UserStatuses] as us on us.[UserStatusId] = u.[UserStatusId]
where u.[OrganisationId] = @OrganisationId and (@IncludeArchived = 1 or u.[Archived] = 0)
FOR JSON PATH
";

    /// <summary>
    /// Builds one JSON record per user in the organisation, with nested arrays of custom property
    /// values and external authentications. GroupRoleDictionary is assembled with STRING_AGG into
    /// an object that maps each group's SystemId to its role reference, or to an empty string when
    /// no role is set. For a user with no groups the concatenation is NULL, and FOR JSON then
    /// leaves the property out. JSON_QUERY keeps these values, FirstName and LastName nested as
    /// JSON rather than quoted strings.
    /// </summary>
    public async Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived)
    {
        return await _connectionProvider.ExecuteListQueryAsync<UserRecord>(GetUsersForBulkExportSQL, new SqlParameter("organisationId", organisationId), new SqlParameter("includeArchived", includeArchived));
    }
}
