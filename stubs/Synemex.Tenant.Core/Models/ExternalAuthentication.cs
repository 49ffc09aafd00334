// Stand-in for the tenant service's Synemex.Tenant.Core package, which no registry serves: the members Administration.Data reads.
namespace Synemex.Tenant.Core.Models
{
    public class ExternalAuthentication
    {
        public string Name { get; set; }
        public bool Default { get; set; }
        public string TechnicalProfileId { get; set; }
    }
}
