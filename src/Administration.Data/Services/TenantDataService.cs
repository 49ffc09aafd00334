/*
 * Reads a tenant's settings through the connection provider: the tenant row itself, its languages
 * and its external authentication entries, each filtered by the same tenant id. Every query
 * returns JSON via FOR JSON. The single-tenant query drops the array wrapper so the result maps to
 * one object, while the list queries keep it.
 */
using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Services;

public class TenantDataService : ITenantDataService
{
    private readonly IConnectionProvider _connectionProvider;

    public TenantDataService(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    private const string GetTenantSQL = @"
select [TenantId], [HasMyShowcase]
from [dbo].[Tenants]
where [TenantId] = @TenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    public async Task<Tenant> GetTenant(Guid tenantId)
    {
        return await _connectionProvider.ExecuteQueryAsync<Tenant>(GetTenantSQL, new SqlParameter("tenantId", tenantId));
    }

    private const string GetTenantLanguagesSQL = @"
select [Name], [Default]
from [dbo].[TenantLanguages]
where [TenantId] = @TenantId
FOR JSON PATH
";

    /// <summary>
    /// The query has no ORDER BY, so languages come back in whatever order the server returns them.
    /// </summary>
    public async Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<LocalizationModel>(GetTenantLanguagesSQL, new SqlParameter("tenantId", tenantId));
    }

    private const string GetTenantExternalAuthenticationSQL = @"
select [Name], [Default], [TechnicalProfileId]
from [dbo].[TenantExternalAuthentications]
where [TenantId] = @TenantId
FOR JSON PATH
";

    public async Task<List<ExternalAuthentication>> GetTenantExternalAuthentication(Guid tenantId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<ExternalAuthentication>(GetTenantExternalAuthenticationSQL, new SqlParameter("tenantId", tenantId));
    }
}
