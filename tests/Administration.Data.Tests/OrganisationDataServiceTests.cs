/*
 * Tests that OrganisationDataService writes an organisation through its connection provider and
 * then hands the stored result on to the myprogress, myusers and reporting services. The
 * connection provider mock returns a fixed new id from sp_OrganisationCreate and a fixed
 * organisation from any query, so each hand-on can be verified against those exact values. The
 * tenant lookup decides, through HasMyShowcase, whether myusers is called. Some tests make single
 * hand-ons throw to show that the rest still run and the operation still returns its result.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data.Tests;

public class OrganisationDataServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these ids and mocks are fresh every run and
    /// setups from one test never leak into another.
    /// </summary>
    private readonly Guid _parentId = Guid.NewGuid();
    private readonly Guid _organisationId = Guid.NewGuid();
    private readonly string _tenantId = Guid.NewGuid().ToString();
    /// <summary>
    /// Every query returns this organisation; tests compare by reference to prove the service
    /// returns what it read back rather than the model it was given.
    /// </summary>
    private readonly Organisation _created = new() { ShortName = "North" };
    private readonly Mock<IConnectionProvider> _connectionProvider = new();
    private readonly Mock<ITenantDataService> _tenants = new();
    private readonly Mock<IMyprogressUserDataService> _myprogress = new();
    private readonly Mock<IMyusersUserDataService> _myusers = new();
    private readonly Mock<IReportingDataService> _reporting = new();
    private readonly OrganisationDataService _service;

    public OrganisationDataServiceTests()
    {
        _connectionProvider.Setup(c => c.ExecuteScalarStoredProcedureAsync<Guid?>("sp_OrganisationCreate", It.IsAny<SqlParameter[]>())).ReturnsAsync(_organisationId);
        _connectionProvider.Setup(c => c.ExecuteQueryAsync<Organisation>(It.IsAny<string>(), It.IsAny<SqlParameter[]>())).ReturnsAsync(_created);
        var jsonSerializerOptions = new JsonSerializerOptions();
        _service = new OrganisationDataService(_connectionProvider.Object,
            new NoHierachyRLSConnectionProvider(Options.Create(new ConfiguredAppSettings()), jsonSerializerOptions), jsonSerializerOptions,
            NullLogger<OrganisationDataService>.Instance, _myprogress.Object, _reporting.Object, _myusers.Object, _tenants.Object);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task CreateChildOrganisationHandsOnToMyusersOnlyForATenantWithMyShowcase(bool? hasMyShowcase, int myusersCalls)
    {
        // The tenant is looked up by parsing the string tenant id, which is why _tenantId is built
        // from a Guid.
        _tenants.Setup(t => t.GetTenant(Guid.Parse(_tenantId))).ReturnsAsync(new Tenant { HasMyShowcase = hasMyShowcase });

        var organisation = await _service.CreateChildOrganisation(_parentId, new Organisation(), _tenantId, "creator");

        Assert.Same(_created, organisation);
        _myprogress.Verify(m => m.CreateOrganisation(_organisationId, _parentId, _created, _tenantId));
        // With HasMyShowcase false, myusers gets zero calls while myprogress and reporting are
        // still verified as called, so only the myusers hand-on depends on the flag.
        _myusers.Verify(m => m.CreateOrganisation(_organisationId, _parentId, _tenantId, "creator", _created, _tenantId), Times.Exactly(myusersCalls));
        _reporting.Verify(r => r.CreateChildOrganisation(_parentId, _created, _tenantId));
    }

    [Fact]
    public async Task CreateChildOrganisationSurvivesFailingHandOnsAndTriesEachOne()
    {
        // Both earlier hand-ons throw, yet the call still returns the read-back organisation and
        // reporting is still reached, so each failure is contained rather than ending the
        // sequence.
        _tenants.Setup(t => t.GetTenant(It.IsAny<Guid>())).ReturnsAsync(new Tenant { HasMyShowcase = true });
        _myprogress.Setup(m => m.CreateOrganisation(It.IsAny<Guid>(), It.IsAny<Guid>(), It.IsAny<Organisation>(), It.IsAny<string>()))
            .ThrowsAsync(new InvalidOperationException("myprogress is down"));
        _myusers.Setup(m => m.CreateOrganisation(It.IsAny<Guid>(), It.IsAny<Guid>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<Organisation>(), It.IsAny<string>()))
            .ThrowsAsync(new InvalidOperationException("myusers is down"));

        Assert.Same(_created, await _service.CreateChildOrganisation(_parentId, new Organisation(), _tenantId, "creator"));
        _myusers.Verify(m => m.CreateOrganisation(_organisationId, _parentId, _tenantId, "creator", _created, _tenantId));
        _reporting.Verify(r => r.CreateChildOrganisation(_parentId, _created, _tenantId));
    }

    [Fact]
    public async Task DeleteOrganisationByIdTriesEachHandOnWhenOneFails()
    {
        _tenants.Setup(t => t.GetTenant(Guid.Parse(_tenantId))).ReturnsAsync(new Tenant { HasMyShowcase = true });
        _myprogress.Setup(m => m.DeleteOrganisationGroup(_organisationId, _tenantId)).ThrowsAsync(new InvalidOperationException("myprogress is down"));

        await _service.DeleteOrganisationById(_organisationId, _tenantId);

        // The database delete still runs even though myprogress fails.
        _connectionProvider.Verify(c => c.ExecuteNonQueryStoredProcedureAsync("sp_OrganisationDelete", It.IsAny<SqlParameter[]>()));
        _myusers.Verify(m => m.DeleteOrgOrGroup(_organisationId, _tenantId));
        _reporting.Verify(r => r.DeleteOrganisationById(_organisationId, _tenantId));
    }

    [Fact]
    public async Task UpdateOrganisationAsyncTriesEachHandOnWhenOneFails()
    {
        _tenants.Setup(t => t.GetTenant(Guid.Parse(_tenantId))).ReturnsAsync(new Tenant { HasMyShowcase = true });
        _myprogress.Setup(m => m.UpdateOrganisation(_organisationId, _created, _tenantId)).ThrowsAsync(new InvalidOperationException("myprogress is down"));

        Assert.Same(_created, await _service.UpdateOrganisationAsync(_organisationId, _created, _tenantId));
        _myusers.Verify(m => m.UpdateOrganisation(_organisationId, _created, _tenantId));
        // Only the organisation id and tenant are pinned here; the middle string argument is
        // accepted whatever it is.
        _reporting.Verify(r => r.UpdateOrganisationAsync(_organisationId, It.IsAny<string>(), _tenantId));
    }

    [Fact]
    public async Task CreateChildOrganisationGivesNullWhenNoOrganisationIsCreated()
    {
        // When sp_OrganisationCreate yields a null id the service returns null, and
        // VerifyNoOtherCalls, with no earlier Verify on that mock, proves myprogress received no
        // call at all.
        _connectionProvider.Setup(c => c.ExecuteScalarStoredProcedureAsync<Guid?>("sp_OrganisationCreate", It.IsAny<SqlParameter[]>())).ReturnsAsync((Guid?)null);

        Assert.Null(await _service.CreateChildOrganisation(_parentId, new Organisation(), _tenantId, "creator"));
        _myprogress.VerifyNoOtherCalls();
    }
}
