/*
 * Creates, updates and reads groups in the Administration database. Each write passes the whole
 * group as JSON to a stored procedure and then reads the group back through vw_Group_Get, so
 * callers get the stored row rather than their input. After a write, the change is also sent to
 * IMyusersUserDataService when the tenant's HasMyShowcase flag is true, and failures there do not
 * fail the write. Lookups by reference match the SystemId column.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Administration.Data.Services;

public class GroupDataService : IGroupDataService
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;
    private readonly IMyusersUserDataService _myusersUserDataService;
    private readonly ITenantDataService _tenantDataService;
    private const string GroupCreateSP = "sp_GroupCreate";
    private const string GroupUpdateSP = "sp_GroupUpdate";

    public GroupDataService(
        IConnectionProvider connectionProvider,
        JsonSerializerOptions jsonSerializerOptions,
        ILogger<GroupDataService> log,
        IMyusersUserDataService myusersUserDataService,
        ITenantDataService tenantDataService)
    {
        _connectionProvider = connectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = log;
        _myusersUserDataService = myusersUserDataService;
        _tenantDataService = tenantDataService;
    }

    public async Task<Group> CreateGroup(Group group, string tenantId, string createdBy)
    {
        var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);

        // The procedure receives the group as a single JSON parameter and returns the new id as a
        // scalar.
        var groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(GroupCreateSP, new SqlParameter("group", json));

        // A null id, from no row or a NULL value, leaves nothing to read back, so null is returned
        // and the second store is not touched.
        if (groupId == null)
        {
            return null;
        }

        var createdGroup = await GetGroupById(groupId.Value);
        // Every exception in this block is caught and logged, including those from parsing
        // tenantId and loading the tenant, so the created group is still returned.
        try
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase == true)
            {
                await _myusersUserDataService.CreateGroup(groupId.Value, createdGroup.OrganisationId, createdBy, createdGroup, tenantId);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error creating myusers group {groupId}");
        }

        return createdGroup;
    }

    public async Task<Group> UpdateGroup(Guid groupId, Group group, string tenantId)
    {
        var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);

        await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP, new SqlParameter("groupId", groupId), new SqlParameter("group", json));

        // The update procedure returns nothing, so the group is read back by its id.
        var updatedGroup = await GetGroupById(groupId);
        try
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase == true)
            {
                await _myusersUserDataService.UpdateGroup(groupId, updatedGroup.OrganisationId, updatedGroup, tenantId);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error updating myusers group {groupId}");
        }

        return updatedGroup;
    }

    /// <summary>
    /// WITHOUT_ARRAY_WRAPPER yields a single JSON object for ExecuteQueryAsync&lt;Group&gt;; when
    /// no row matches, the result is null.
    /// </summary>
    private const string GetGroupByIdSQL = @"
select * 
from [dbo].[vw_Group_Get]
where GroupId = @GroupId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    public async Task<Group> GetGroupById(Guid groupId)
    {
        return await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter("groupId", groupId));
    }

    private const string GetGroupIdByReferenceSQL = @"
select [GroupId]
from [dbo].[Groups]
where SystemId = @GroupReference
";

    public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
    {
        // When several groups share a SystemId, ExecuteScalar returns the first row's id; when
        // none match, it returns null.
        return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetGroupIdByReferenceSQL, new SqlParameter("groupReference", reference));
    }

    private const string GetGroupsByReferencesSQL = @"
select vwGG.* 
from [dbo].[vw_Group_Get] as vwGG
inner join @References as r on vwGG.SystemId = r.String
FOR JSON PATH
";

    public async Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references)
    {
        var groups = await _connectionProvider.ExecuteListQueryAsync<Group>(GetGroupsByReferencesSQL, Sql.StringListParameter("references", references));
        // ToDictionary keys by SystemId with case-sensitive comparison and throws
        // ArgumentException if two returned rows share a SystemId. References that match no group
        // are absent from the result.
        return groups.ToDictionary(g => g.SystemId);
    }

    private const string GetGroupsForBulkExportSQL = @"
select g.[SystemId] as [GroupIdentifier], JSON_QUERY(g.[Name]) as [Name], JSON_QUERY(g.[Description]) as [Description], o.[SystemId] as [OrgReference],
    (select top 1 [value] from OPENJSON(gt.[Name])) as [GroupTypeName],
    convert(nvarchar(35), g.[StartDate], 127) as [StartDate], convert(nvarchar(35), g.[EndDate], 127) as [EndDate], g.[Integrated]
from [dbo].[Groups] as g
left join [dbo].[Organisations] as o on o.[OrganisationId] = g.[OrganisationId]
left join [dbo].[GroupTypes] as gt on gt.[GroupTypeId] = g.[GroupTypeId]
where g.[OrganisationId] = @OrganisationId and (@IncludeArchived = 1 or g.[Archived] = 0)
FOR JSON PATH
";

    public async Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived)
    {
        return await _connectionProvider.ExecuteListQueryAsync<GroupRecord>(GetGroupsForBulkExportSQL, new SqlParameter("organisationId", organisationId), new SqlParameter("includeArchived", includeArchived));
    }
}
