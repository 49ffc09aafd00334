/*
 * Contract for reading a tenant and its languages and external authentication settings by tenant
 * id.
 */
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Contracts;

public interface ITenantDataService
{
    Task<Tenant> GetTenant(Guid tenantId);
    Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
    Task<List<ExternalAuthentication>> GetTenantExternalAuthentication(Guid tenantId);
}
