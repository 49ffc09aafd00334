// Stand-in for the sign-in service's Synemex.Security.B2C package, which no registry serves:
// returns the connection string configured as ConnectionStrings:{label}:{database}; useCache is not used.
using Microsoft.Extensions.Configuration;
using Synemex.Security.B2C.Contracts;
using System.Threading.Tasks;

namespace Synemex.Security.B2C
{
    public class ApplicationSettingsProvider : IApplicationSettingsProvider
    {
        private readonly IConfiguration _configuration;

        public ApplicationSettingsProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<string> GetMyUsersConnectionStringFromLabel(string label, bool useCache) => GetConnectionString(label, "myusers");

        public Task<string> GetMyRolesConnectionStringFromLabel(string label, bool useCache) => GetConnectionString(label, "myroles");

        public Task<string> GetMyProgressConnectionStringFromLabel(string label, bool useCache) => GetConnectionString(label, "myprogress");

        public Task<string> GetReportingConnectionStringFromLabel(string label, bool useCache) => GetConnectionString(label, "reporting");

        private Task<string> GetConnectionString(string label, string database)
        {
            return Task.FromResult(_configuration.GetConnectionString($"{label}:{database}"));
        }
    }
}
