using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using System.Text.Json;

namespace Administration.Data.Tests;

public class GroupTypeDataServiceTests
{
    private readonly Guid _organisationId = Guid.NewGuid();
    private readonly Mock<IConnectionProvider> _connectionProvider = new();
    private readonly GroupTypeDataService _service;

    public GroupTypeDataServiceTests()
    {
        var jsonSerializerOptions = new JsonSerializerOptions();
        // Only IConnectionProvider is mocked, so the group types in these tests come from
        // _connectionProvider.
        _service = new GroupTypeDataService(_connectionProvider.Object, jsonSerializerOptions, NullLogger<GroupTypeDataService>.Instance,
            new NoHierachyRLSConnectionProvider(Options.Create(new ConfiguredAppSettings()), jsonSerializerOptions));
    }

    private void GroupTypesOfTheOrganisation(params GroupType[] groupTypes)
    {
        // Matches only a call with exactly one SqlParameter named organisationId holding this
        // organisation's id; a call with other or extra parameters does not get these types.
        _connectionProvider.Setup(c => c.ExecuteListQueryAsync<GroupType>(It.IsAny<string>(),
            It.Is<SqlParameter[]>(p => p.Single().ParameterName == "organisationId" && (Guid)p.Single().Value == _organisationId))).ReturnsAsync(groupTypes.ToList());
    }

    [Fact]
    public async Task GroupTypeByReferenceFallsBackToTheSystemDefault()
    {
        var team = new GroupType { GroupTypeId = Guid.NewGuid(), Reference = "Team" };
        var general = new GroupType { GroupTypeId = Guid.NewGuid(), Reference = "General", SystemDefault = true };
        // Unknown references and ids both give the type flagged SystemDefault; "JobRole" and a
        // fresh Guid exercise that path.
        GroupTypesOfTheOrganisation(general, team);

        Assert.Same(team, await _service.GetGroupTypeByReferenceAndOrg("Team", _organisationId));
        Assert.Same(general, await _service.GetGroupTypeByReferenceAndOrg("JobRole", _organisationId));
        Assert.Same(team, await _service.GetGroupTypeByIdAndOrg(team.GroupTypeId, _organisationId));
        Assert.Same(general, await _service.GetGroupTypeByIdAndOrg(Guid.NewGuid(), _organisationId));
    }

    [Fact]
    public async Task GroupTypeByReferenceIsNullWhenTheOrganisationHasNoTypes()
    {
        // With no types there is no default to fall back to, so both lookups give null rather than
        // throwing.
        GroupTypesOfTheOrganisation();

        Assert.Null(await _service.GetGroupTypeByReferenceAndOrg("Team", _organisationId));
        Assert.Null(await _service.GetGroupTypeByIdAndOrg(Guid.NewGuid(), _organisationId));
    }
}
