// Stand-in for the sign-in service's Synemex.Security.B2C package, which no registry serves:
// the connection strings of the legacy databases, looked up by the application's configuration label.
using System.Threading.Tasks;

namespace Synemex.Security.B2C.Contracts
{
    public interface IApplicationSettingsProvider
    {
        Task<string> GetMyUsersConnectionStringFromLabel(string label, bool useCache);
        Task<string> GetMyRolesConnectionStringFromLabel(string label, bool useCache);
        Task<string> GetMyProgressConnectionStringFromLabel(string label, bool useCache);
        Task<string> GetReportingConnectionStringFromLabel(string label, bool useCache);
    }
}
