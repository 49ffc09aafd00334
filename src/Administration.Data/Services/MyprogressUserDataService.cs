/*
 * Writes organisation rows through Dapper to the database whose connection string the settings
 * provider returns for the configured label. The statements are keyed by organisation id and by
 * tenant id, which is stored as RootId. Each call looks up the connection string and opens a new
 * connection. Any failure is logged with a message naming the organisation and then rethrown.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Synemex.Security.B2C.Contracts;

namespace Administration.Data.Services;

public class MyprogressUserDataService : IMyprogressUserDataService
{
    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    private readonly IOptions<ConfiguredAppSettings> _options;
    private readonly ILogger _logger;

    public MyprogressUserDataService(IApplicationSettingsProvider applicationSettingsProvider,
        ILogger<MyprogressUserDataService> log,
        IOptions<ConfiguredAppSettings> options)
    {
        _applicationSettingsProvider = applicationSettingsProvider;
        _logger = log;
        _options = options;
    }

    private const string CreateOrganisationSQL = @"
INSERT INTO [dbo].[Organisation] ([Id], [ParentId], [RootId], [Name], [Reference], [CreatedOn], [LastModified])
VALUES (@organisationId, @parentId, @tenantId, @name, @systemId, GETDATE(), GETDATE())
";

    public async Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId)
    {
        // GetName flattens the translated name to one string, and model.SystemId supplies
        // @systemId, which is stored as Reference.
        await Execute(CreateOrganisationSQL, new { organisationId, parentId, tenantId, name = GetName(model), model.SystemId },
            $"Problem creating myprogress organisation {organisationId}");
    }

    private const string UpdateOrganisationSQL = @"
UPDATE [dbo].[Organisation]
SET [Name] = @name, [Reference] = @systemId, [LastModified] = GETDATE()
WHERE [Id] = @organisationId AND [RootId] = @tenantId
";

    public async Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId)
    {
        await Execute(UpdateOrganisationSQL, new { organisationId, tenantId, name = GetName(model), model.SystemId },
            $"Problem updating myprogress organisation {organisationId}");
    }

    /// <summary>
    /// A soft delete: the row stays and only DeletedOn is set. An id under another tenant matches
    /// no row and raises no error.
    /// </summary>
    private const string DeleteOrganisationGroupSQL = @"
UPDATE [dbo].[Organisation]
SET [DeletedOn] = GETDATE()
WHERE [Id] = @id AND [RootId] = @tenantId
";

    public async Task DeleteOrganisationGroup(Guid id, string tenantId)
    {
        await Execute(DeleteOrganisationGroupSQL, new { id, tenantId }, $"Problem deleting myprogress organisation/group {id}");
    }

    private static string GetName(Organisation model)
    {
        // Returns the first entry with a non-null value, in enumeration order, or an empty string
        // when Name is null. For example, entries null and then Sales give Sales.
        return model.Name?.FirstOrDefault(a => a.Value != null).Value ?? "";
    }

    private async Task Execute(string sql, object parameters, string problem)
    {
        try
        {
            var connectionString = await _applicationSettingsProvider.GetMyProgressConnectionStringFromLabel(_options.Value.AppConfigLabel, true);
            using var connection = new System.Data.SqlClient.SqlConnection(connectionString);
            await connection.ExecuteAsync(sql, parameters);
        }
        catch (Exception e)
        {
            _logger.LogError(e, problem);
            // throw; rethrows the original exception with its stack after logging, so callers
            // still see the failure.
            throw;
        }
    }
}
