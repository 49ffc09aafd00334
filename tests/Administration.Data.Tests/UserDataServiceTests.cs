/*
 * Tests that UserDataService creates and updates a user through its connection provider and passes
 * the stored user on to myusers only when the tenant has HasMyShowcase set. It also checks that a
 * myusers failure does not fail the create.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data.Tests;

public class UserDataServiceTests
{
    private readonly string _tenantId = Guid.NewGuid().ToString();
    private readonly User _stored = new() { UserId = Guid.NewGuid(), OrganisationId = Guid.NewGuid(), Email = "ann@example.com" };
    private readonly Mock<IConnectionProvider> _connectionProvider = new();
    private readonly Mock<ITenantDataService> _tenants = new();
    private readonly Mock<IMyusersUserDataService> _myusers = new();
    private readonly UserDataService _service;

    public UserDataServiceTests()
    {
        // sp_UserCreate yields the stored user's id, which myusers is later expected to receive.
        _connectionProvider.Setup(c => c.ExecuteScalarStoredProcedureAsync<Guid?>("sp_UserCreate", It.IsAny<SqlParameter[]>())).ReturnsAsync(_stored.UserId);
        // Any query returns _stored, so both create and update return that object whatever model
        // is passed in, and myusers receives it rather than the input.
        _connectionProvider.Setup(c => c.ExecuteQueryAsync<User>(It.IsAny<string>(), It.IsAny<SqlParameter[]>())).ReturnsAsync(_stored);
        _service = new UserDataService(_connectionProvider.Object, new JsonSerializerOptions(), NullLogger<UserDataService>.Instance, _myusers.Object, _tenants.Object);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task CreatesAndUpdatesHandOnToMyusersOnlyForATenantWithMyShowcase(bool hasMyShowcase, int myusersCalls)
    {
        _tenants.Setup(t => t.GetTenant(Guid.Parse(_tenantId))).ReturnsAsync(new Tenant { HasMyShowcase = hasMyShowcase });

        Assert.Same(_stored, await _service.CreateUser(new User(), "token", _tenantId, false));
        Assert.Same(_stored, await _service.UpdateUser(_stored.UserId, new User(), _tenantId, _stored.OrganisationId));

        var organisationId = _stored.OrganisationId.ToString();
        // The stored user's Email fills two arguments and its organisation id is passed as a
        // string; the flag decides between one call and none for both create and update.
        _myusers.Verify(m => m.CreateUser(_stored, _stored.UserId, organisationId, _stored.Email, _stored.Email, _tenantId), Times.Exactly(myusersCalls));
        _myusers.Verify(m => m.UpdateUser(_stored, _stored.UserId, organisationId, _tenantId), Times.Exactly(myusersCalls));
    }

    [Fact]
    public async Task AFailingHandOnDoesNotFailTheCreate()
    {
        _tenants.Setup(t => t.GetTenant(It.IsAny<Guid>())).ReturnsAsync(new Tenant { HasMyShowcase = true });
        _myusers.Setup(m => m.CreateUser(It.IsAny<User>(), It.IsAny<Guid>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>()))
            .ThrowsAsync(new InvalidOperationException("myusers is down"));

        // The exception from myusers is swallowed and the read-back user is still returned.
        Assert.Same(_stored, await _service.CreateUser(new User(), "token", _tenantId, false));
    }
}
