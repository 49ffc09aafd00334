using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data.Tests;

public class GroupDataServiceTests
{
    /// <summary>
    /// Runs create then update on one service; myusers gets each call once only when the tenant has
    /// HasMyShowcase true, and never when it is false.
    /// </summary>
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task CreatesAndUpdatesHandOnToMyusersOnlyForATenantWithMyShowcase(bool hasMyShowcase, int myusersCalls)
    {
        var tenantId = Guid.NewGuid().ToString();
        var stored = new Group { GroupId = Guid.NewGuid(), OrganisationId = Guid.NewGuid() };
        var connectionProvider = new Mock<IConnectionProvider>();
        connectionProvider.Setup(c => c.ExecuteScalarStoredProcedureAsync<Guid?>("sp_GroupCreate", It.IsAny<SqlParameter[]>())).ReturnsAsync(stored.GroupId);
        // Any query returns the same stored instance, so both create and update hand back the row
        // read after the write, not the Group passed in.
        connectionProvider.Setup(c => c.ExecuteQueryAsync<Group>(It.IsAny<string>(), It.IsAny<SqlParameter[]>())).ReturnsAsync(stored);
        var tenants = new Mock<ITenantDataService>();
        // The service has to parse the string tenant id into a Guid for GetTenant; another id gets
        // Moq's default tenant, not this one.
        tenants.Setup(t => t.GetTenant(Guid.Parse(tenantId))).ReturnsAsync(new Tenant { HasMyShowcase = hasMyShowcase });
        var myusers = new Mock<IMyusersUserDataService>();
        var service = new GroupDataService(connectionProvider.Object, new JsonSerializerOptions(), NullLogger<GroupDataService>.Instance, myusers.Object, tenants.Object);

        Assert.Same(stored, await service.CreateGroup(new Group(), tenantId, "creator"));
        Assert.Same(stored, await service.UpdateGroup(stored.GroupId, new Group(), tenantId));

        // Myusers receives the ids of the row read back (stored), not those of the empty Group
        // passed to CreateGroup.
        myusers.Verify(m => m.CreateGroup(stored.GroupId, stored.OrganisationId, "creator", stored, tenantId), Times.Exactly(myusersCalls));
        myusers.Verify(m => m.UpdateGroup(stored.GroupId, stored.OrganisationId, stored, tenantId), Times.Exactly(myusersCalls));
    }
}
