/*
 * Reads and writes organisation records in a SQL database and passes creates, updates and deletes
 * on to the progress, users and reporting services. Reads run inline SQL against the
 * vw_Organisation_Get view with FOR JSON, and a connection provider turns the JSON into
 * Organisation objects. Writes serialize an Organisation to JSON and hand it to a stored
 * procedure. Two providers are held: the default one and a NoHierachyRLSConnectionProvider, which
 * some lookups use instead. After a database write, the other services are called one after
 * another, and the users service is called only when the tenant's HasMyShowcase is true.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using System.Text.Json;
using Administration.Data.Utility;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services;

public class OrganisationDataService : IOrganisationDataService
{
    /// <summary>
    /// Default provider used by most queries and by every stored procedure call here.
    /// </summary>
    private readonly IConnectionProvider _connectionProvider;
    /// <summary>
    /// Second provider, used only by GetOrganisationByIdAsyncNonHierarchy, ReferenceExists and the
    /// name and description lookups by tenant.
    /// </summary>
    private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
    private const string OrganisationCreateSP = "sp_OrganisationCreate";
    private const string OrganisationUpdateSP = "sp_OrganisationUpdate";
    private const string OrganisationDeleteSP = "sp_OrganisationDelete";
    private const string OrganisationReParentSP = "sp_OrganisationReparent";
    /// <summary>
    /// Shared options for serializing an Organisation into the JSON string that the create and
    /// update procedures receive.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly IMyprogressUserDataService _myprogressUserDataService;
    private readonly IMyusersUserDataService _myusersUserDataService;
    private readonly ILogger _logger;
    private readonly IReportingDataService _reportingDataService;
    private readonly ITenantDataService _tenantDataService;

    public OrganisationDataService(
        IConnectionProvider connectionProvider,
        NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
        JsonSerializerOptions jsonSerializerOptions,
        ILogger<OrganisationDataService> log,
        IMyprogressUserDataService myprogressUserDataService,
        IReportingDataService reportingDataService,
        IMyusersUserDataService myusersUserDataService, 
        ITenantDataService tenantDataService)
    {
        _connectionProvider = connectionProvider;
        _noHierachyConnectionProvider = noHierachyConnectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = log;
        _myprogressUserDataService = myprogressUserDataService;
        _reportingDataService = reportingDataService;
        _myusersUserDataService = myusersUserDataService;
        _tenantDataService = tenantDataService;
    }

    /// <summary>
    /// Creates the row through the create procedure, then re-reads it and sends it to each
    /// follow-on service; returns null, with no follow-on calls, when the procedure yields no id.
    /// </summary>
    public async Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId, string userId)
    {
        var json = JsonSerializer.Serialize(model, _jsonSerializerOptions);

        // The procedure returns the new organisation id as a scalar; a null result is handled
        // below by returning null.
        var orgId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(OrganisationCreateSP, new SqlParameter("parentId", parentId), new SqlParameter("organisation", json));

        if (orgId.HasValue)
        {
            // The caller's model is replaced by the stored row, so the follow-on services and the
            // caller get the saved values, including the new id.
            model = await GetOrganisationByIdAsync(orgId.Value);
            // Each follow-on call has its own try block, so a failure is logged and the remaining
            // services are still called; the database row is kept either way.
            try
            {
                await _myprogressUserDataService.CreateOrganisation(orgId.Value, parentId, model, tenantId);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error creating myprogress org {orgId}");
            }

            try
            {
                // new Guid throws if tenantId is null or not a GUID; the catch below then logs it
                // and only the users call is skipped.
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                // Comparing with true means a tenant lookup that returns null, or a flag that is
                // not true, skips the users service.
                if (tenant != null && tenant.HasMyShowcase == true)
                {
                    await _myusersUserDataService.CreateOrganisation(orgId.Value, parentId, tenantId, userId, model, tenantId);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error creating myusers org {orgId}");
            }

            try
            {
                // Reporting receives the parent id and the re-read model, not the caller's
                // original model.
                await _reportingDataService.CreateChildOrganisation(parentId, model, tenantId);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error creating reporting org {orgId}");
            }

            return model;
        }

        return null;
    }

    /// <summary>
    /// Deletes the database row first; if that throws, nothing else runs. After that, each
    /// follow-on delete is tried on its own and its failures are only logged.
    /// </summary>
    public async Task DeleteOrganisationById(Guid id, string tenantId)
    {
        await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationDeleteSP, new SqlParameter("organisationId", id));
        try
        {
            await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error deleting myprogress org {id}");
        }

        try
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));

            if (tenant != null && tenant.HasMyShowcase == true)
            {
                await _myusersUserDataService.DeleteOrgOrGroup(id, tenantId);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error deleting myusers org {id}");
        }

        try
        {
            await _reportingDataService.DeleteOrganisationById(id, tenantId);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error deleting reporting org {id}");
        }
    }

    /// <summary>
    /// FOR JSON PATH returns all rows as one JSON array, which ExecuteListQueryAsync reads into the
    /// list.
    /// </summary>
    private const string GetOrgs = @"
select * 
from [dbo].[vw_Organisation_Get]
FOR JSON PATH
";

    public async Task<List<Organisation>> GetOrganisations()
    {
        return await _connectionProvider.ExecuteListQueryAsync<Organisation>(GetOrgs);
    }

    /// <summary>
    /// WITHOUT_ARRAY_WRAPPER returns a bare JSON object rather than an array, which suits the
    /// single-object ExecuteQueryAsync.
    /// </summary>
    private const string GetOrgByOrgId = @"
select * 
from [dbo].[vw_Organisation_Get]
where organisationId = @OrganisationId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    public async Task<Organisation> GetOrganisationByIdAsync(Guid id)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByOrgId, new SqlParameter("organisationId", id));
    }

    /// <summary>
    /// Same query as GetOrganisationByIdAsync, but sent through the second provider.
    /// </summary>
    public async Task<Organisation> GetOrganisationByIdAsyncNonHierarchy(Guid id)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByOrgId, new SqlParameter("organisationId", id));
    }

    private const string GetOrgByReference = @"
select * 
from [dbo].[vw_Organisation_Get]
where reference = @OrganisationReference
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
    public async Task<Organisation> GetOrganisationByReferenceAsync(string reference)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByReference, new SqlParameter("organisationReference", reference));
    }

    private const string GetOrgByName =  @"
select * 
from [dbo].[vw_Organisation_Get]
where name = @OrganisationName
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    /// <summary>
    /// Matches the given string against either SystemId or reference, so a value of either kind
    /// finds the organisation.
    /// </summary>
    private const string GetOrgIdByReference = @"
        select [OrganisationId]
        from [dbo].[Organisations]
        where SystemId = @organisationReference
        OR reference = @organisationReference
        ";
    public async Task<Guid?> GetOrganisationIdByReferenceAsync(string reference)
    {
        return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetOrgIdByReference, new SqlParameter("organisationReference", reference));
    }
    
    const string GetOrganisationsByReferencesSQL = @"
        SELECT 
            o.SystemId AS OrganisationReference,
            JSON_QUERY(
                (
                    SELECT o.*
                    FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
                )
            ) AS Organisation
        FROM [dbo].[vw_Organisation_Get] o
        INNER JOIN @References r
            ON o.SystemId = r.String
        FOR JSON PATH;
    ";

    /// <summary>
    /// Looks up many organisations in one round trip and keys each one by its SystemId.
    /// </summary>
    public async Task<Dictionary<string, Organisation>> GetOrganisationsByReferencesAsync(List<string> references)
    {
        var dbResults = await _connectionProvider.ExecuteListQueryAsync<OrganisationReferenceResult>(
            GetOrganisationsByReferencesSQL,
            [Sql.StringListParameter("references", references)]
        );

        // References with no match are left out: for ["A","B"] with only A found, the dictionary
        // holds one key, A. Two rows with the same SystemId make ToDictionary throw.
        return dbResults.ToDictionary(o => o.OrganisationReference, o => o.Organisation);
    }

    /// <summary>
    /// Synchronous version of GetOrganisationByIdAsync, using the same query and provider.
    /// </summary>
    public Organisation GetOrganisationById(Guid id)
    {
        return _connectionProvider.ExecuteQuery<Organisation>(GetOrgByOrgId, new SqlParameter("organisationId", id));
    }

    /// <summary>
    /// Order: update procedure, progress service, users service, re-read, then reporting. Failures
    /// in progress or users are logged and skipped. A failure in the procedure, the re-read or
    /// reporting is logged by the outer catch and rethrown.
    /// </summary>
    public async Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId)
    {
        try
        {
            var json = JsonSerializer.Serialize(model, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationUpdateSP, new SqlParameter("organisationId", id), new SqlParameter("organisation", json));
            try
            {
                await _myprogressUserDataService.UpdateOrganisation(id, model, tenantId);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error updating myprogress org {id}");
            }

            try
            {
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));

                if(tenant != null && tenant.HasMyShowcase == true)
                {
                    await _myusersUserDataService.UpdateOrganisation(id, model, tenantId);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error updating myusers org {id}");
            }
            // The value returned is the stored row, not the model passed in.
            var updatedOrganisation = await GetOrganisationByIdAsync(id);

            // Reporting is skipped when tenantId is null or empty. It receives the serialized
            // input JSON, not the re-read organisation.
            if (!string.IsNullOrEmpty(tenantId))
            {
                await _reportingDataService.UpdateOrganisationAsync(id, json, tenantId);
            }
            return updatedOrganisation;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error updating org {id}");
            throw;
        }
    }

    /// <summary>
    /// Synchronous update that changes only the database and returns the re-read row; no follow-on
    /// services are called.
    /// </summary>
    public Organisation UpdateOrganisation(Guid id, Organisation model)
    {
        try
        {
            var json = JsonSerializer.Serialize(model, _jsonSerializerOptions);
            _connectionProvider.ExecuteNonQueryStoredProcedure(OrganisationUpdateSP, new SqlParameter("organisationId", id), new SqlParameter("organisation", json));
            var updatedOrganisation = GetOrganisationById(id);
            return updatedOrganisation;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error updating org {id}");
            throw;
        }
    }

    /// <summary>
    /// Moves the organisation under a new parent in the database, then in reporting. Returns true
    /// on success and never returns false: any failure is logged and rethrown.
    /// </summary>
    public async Task<bool> ReparentOrganisation(Guid id, Guid parentId)
    {
        try
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationReParentSP, new SqlParameter("organisationId", id), new SqlParameter("parentId", parentId));
            // This call has no catch of its own, so if reporting fails the exception reaches the
            // caller, although the database reparent has already run.
            await _reportingDataService.ReparentOrganisation(id, parentId);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"error reparenting org {id} to parentId {parentId}");
            throw;
        }
    }

    /// <summary>
    /// Finds the organisation through the user's OrganisationId in Users.
    /// </summary>
    private const string GetOrgByUserId = @"
        select vwOG.* 
        from [dbo].[vw_Organisation_Get] as vwOG
        INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        ";

    public async Task<Organisation> GetOrganisationByUserId(Guid userId)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByUserId, new SqlParameter("userId", userId));
    }

    /// <summary>
    /// TOP 1 limits the result to one row, so the scalar read takes that row's OrganisationId.
    /// </summary>
    private const string GetOrgIdByUserId = @"
select top 1 u.OrganisationId
from [dbo].[vw_Organisation_Get] as vwOG
INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
";

    public async Task<Guid> GetOrganisationIdByUserId(Guid userId)
    {
        return await _connectionProvider.ExecuteScalarAsync<Guid>(GetOrgIdByUserId, new SqlParameter("userId", userId));
    }

    /// <summary>
    /// Returns a bit 1 when the id exists and no row otherwise.
    /// </summary>
    private const string GetExistsOrgId = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where organisationId = @OrganisationId
";
    public async Task<bool> OrganisationExists(Guid id)
    {
        var result = await _connectionProvider.ExecuteScalarAsync<bool?>(GetExistsOrgId, new SqlParameter("organisationId", id));
        // No row gives a null scalar, which becomes false here.
        return result.GetValueOrDefault(false);
    }

    private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where [Reference] = @OrganisationReference
";

    public async Task<bool> ReferenceExists(string reference)
    {
        // Checks only the Reference column, unlike GetOrgIdByReference, which also matches
        // SystemId. It uses the second provider.
        var result = await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference, new SqlParameter("organisationReference", reference));
        return result.GetValueOrDefault(false);
    }

    /// <summary>
    /// Filters on the name and tenant stored in OrganisationProperties rather than on the view's
    /// own columns.
    /// </summary>
    private const string GetOrgByNameAndTenant =
        @"
select vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Name = @name AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

    public async Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByNameAndTenant, new SqlParameter("name", name), new SqlParameter("tenantId", tenantId));
    }

    /// <summary>
    /// Substring match: a description of "North" matches "North East". TOP 1 has no ORDER BY, so
    /// which of several matches comes back is not fixed.
    /// </summary>
    private const string GetOrgByDescriptionAndTenant =
        @"
select TOP 1 vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Description LIKE  '%' + @description + '%' AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

    public async Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByDescriptionAndTenant, new SqlParameter("description", description), new SqlParameter("tenantId", tenantId));
    }

    /// <summary>
    /// Same substring match as the single lookup but without TOP 1, returning every match as a JSON
    /// array.
    /// </summary>
    private const string GetOrgsByDescriptionAndTenant =
        @"
select vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Description LIKE  '%' + @description + '%' AND op.TenantId =@tenantId
FOR JSON PATH";

    public async Task<List<Organisation>> GetOrganisationsByDescriptionAndTenant(string description, string tenantId)
    {
        return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Organisation>(GetOrgsByDescriptionAndTenant, new SqlParameter("description", description), new SqlParameter("tenantId", tenantId));
    }

}
