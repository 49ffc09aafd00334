// Stand-in for the tenant service's Synemex.Tenant.Core package, which no registry serves: the members Administration.Data reads.
namespace Synemex.Tenant.Core.Models
{
    public class Tenant
    {
        public bool? HasMyShowcase { get; set; }
    }
}
