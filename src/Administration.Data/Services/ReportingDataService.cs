/*
 * Writes organisation rows into the [dbo].[Organisations] table of a separate reporting database:
 * create, update the JSON, reparent and delete. Every public method hands its SQL, an anonymous
 * parameter object and an error message to Execute. Execute looks up the reporting connection
 * string for the configured AppConfigLabel on each call, opens a new connection and runs the
 * statement through Dapper. Nothing is cached between calls, and any failure is logged with the
 * caller's message and then rethrown.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Synemex.Security.B2C.Contracts;
using System.Text.Json;

namespace Administration.Data.Services;

public class ReportingDataService : IReportingDataService
{
    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    private readonly IOptions<ConfiguredAppSettings> _options;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;

    public ReportingDataService(IApplicationSettingsProvider applicationSettingsProvider,
        ILogger<ReportingDataService> log,
        IOptions<ConfiguredAppSettings> options,
        JsonSerializerOptions jsonSerializerOptions)
    {
        _applicationSettingsProvider = applicationSettingsProvider;
        _logger = log;
        _options = options;
        _jsonSerializerOptions = jsonSerializerOptions;
    }

    private const string CreateChildOrganisationSQL = @"
INSERT INTO [dbo].[Organisations] ([OrganisationId], [ParentId], [TenantId], [Organisation], [LastModified])
VALUES (@organisationId, @parentId, @tenantId, @organisation, GETDATE())
";

    /// <summary>
    /// Stores the whole model as JSON in the Organisation column, serialized with the injected
    /// options, so the column's shape follows those options; LastModified comes from the database
    /// clock via GETDATE().
    /// </summary>
    public async Task CreateChildOrganisation(Guid parentId, Organisation model, string tenantId)
    {
        await Execute(CreateChildOrganisationSQL, new { model.OrganisationId, parentId, tenantId, organisation = JsonSerializer.Serialize(model, _jsonSerializerOptions) },
            $"Problem creating reporting organisation {model.OrganisationId}");
    }

    private const string UpdateOrganisationSQL = @"
UPDATE [dbo].[Organisations]
SET [Organisation] = @organisation, [LastModified] = GETDATE()
WHERE [OrganisationId] = @organisationId AND [TenantId] = @tenantId
";

    /// <summary>
    /// Takes the organisation already serialized and writes it unchanged. Only a row matching both
    /// OrganisationId and TenantId is updated, so a tenant mismatch changes zero rows and raises no
    /// error.
    /// </summary>
    public async Task UpdateOrganisationAsync(Guid organisationId, string organisation, string tenantId)
    {
        await Execute(UpdateOrganisationSQL, new { organisationId, organisation, tenantId }, $"Problem updating reporting organisation {organisationId}");
    }

    private const string ReparentOrganisationSQL = @"
UPDATE [dbo].[Organisations]
SET [ParentId] = @parentId, [LastModified] = GETDATE()
WHERE [OrganisationId] = @organisationId
";

    /// <summary>
    /// Changes only ParentId and LastModified, matching on OrganisationId alone with no tenant
    /// condition.
    /// </summary>
    public async Task ReparentOrganisation(Guid organisationId, Guid parentId)
    {
        await Execute(ReparentOrganisationSQL, new { organisationId, parentId }, $"Problem reparenting reporting organisation {organisationId} to parentId {parentId}");
    }

    private const string DeleteOrganisationSQL = @"
DELETE FROM [dbo].[Organisations]
WHERE [OrganisationId] = @organisationId AND [TenantId] = @tenantId
";

    public async Task DeleteOrganisationById(Guid organisationId, string tenantId)
    {
        await Execute(DeleteOrganisationSQL, new { organisationId, tenantId }, $"Problem deleting reporting organisation {organisationId}");
    }

    /// <summary>
    /// The connection string is fetched inside the try, so a failed lookup is logged with the same
    /// message as a failed statement. The using declaration disposes the connection when the method
    /// ends, and the bare throw keeps the original stack trace.
    /// </summary>
    private async Task Execute(string sql, object parameters, string problem)
    {
        try
        {
            var connectionString = await _applicationSettingsProvider.GetReportingConnectionStringFromLabel(_options.Value.AppConfigLabel, true);
            using var connection = new System.Data.SqlClient.SqlConnection(connectionString);
            await connection.ExecuteAsync(sql, parameters);
        }
        catch (Exception e)
        {
            _logger.LogError(e, problem);
            throw;
        }
    }
}
