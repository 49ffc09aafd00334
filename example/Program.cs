using Administration.Data;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Options;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Synemex.Security.B2C;
using System.Text;
using System.Text.Json;

// Creates the data layer on the databases named in appsettings.json (or environment variables), then, for one tenant and
// organisation: writes the user import template and the export of its users, validates that export back and imports it.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var configuration = new ConfigurationBuilder()
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("appsettings.json")
    .AddEnvironmentVariables()
    .Build();
var tenantId = configuration["TenantId"];
var organisationId = configuration["OrganisationId"];

var settings = Options.Create(new ConfiguredAppSettings
{
    AppConfigLabel = configuration["AppConfigLabel"],
    AdministrationConnectionString = configuration.GetConnectionString("Administration")
});
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());

var connectionProvider = new NoHierachyRLSConnectionProvider(settings, json);
var applicationSettings = new ApplicationSettingsProvider(configuration);
var tenants = new TenantDataService(connectionProvider);
var roles = new RoleDataService(connectionProvider);
var groupTypes = new GroupTypeDataService(connectionProvider, json, loggerFactory.CreateLogger<GroupTypeDataService>(), connectionProvider);
var myusers = new MyusersUserDataService(applicationSettings, loggerFactory.CreateLogger<MyusersUserDataService>(), settings, roles, groupTypes);
var organisations = new OrganisationDataService(connectionProvider, connectionProvider, json, loggerFactory.CreateLogger<OrganisationDataService>(),
    new MyprogressUserDataService(applicationSettings, loggerFactory.CreateLogger<MyprogressUserDataService>(), settings),
    new ReportingDataService(applicationSettings, loggerFactory.CreateLogger<ReportingDataService>(), settings, json), myusers, tenants);
var importExport = new ImportExportService(connectionProvider, json, organisations, groupTypes,
    new GroupDataService(connectionProvider, json, loggerFactory.CreateLogger<GroupDataService>(), myusers, tenants),
    new UserDataService(connectionProvider, json, loggerFactory.CreateLogger<UserDataService>(), myusers, tenants),
    roles, tenants, new UserStatusDataService(connectionProvider), new CustomPropertyService(connectionProvider),
    new EFCoreODataProvider(), loggerFactory.CreateLogger<ImportExportService>());

try
{
    await File.WriteAllBytesAsync("UserImportTemplate.xlsx", await importExport.GenerateImportTemplate<UserRecord>(tenantId, organisationId));
    var export = await importExport.ExportRecords<UserRecord>(Guid.Parse(tenantId), Guid.Parse(organisationId), false);
    await File.WriteAllBytesAsync("Users.xlsx", export);
    Console.WriteLine("Wrote UserImportTemplate.xlsx and Users.xlsx");

    var validated = await importExport.ValidateImportRecordsFromStream<UserRecord>(new MemoryStream(export), tenantId, organisationId);
    foreach (var message in validated.SelectMany(v => v.Messages))
    {
        Console.WriteLine($"{message.MessageType}: {message.Message}");
    }

    var valid = validated.Where(v => v.ImportObject != null && v.Messages.All(m => m.MessageType != "Error")).Select(v => v.ImportObject).ToList();
    var imported = await importExport.ImportRecords(valid, tenantId, authToken: null);
    foreach (var message in imported.Messages)
    {
        Console.WriteLine($"{message.MessageType}: {message.Message}");
    }
}
catch (SqlException e)
{
    Console.Error.WriteLine($"The Administration database could not be used: {e.Message}");
    return 1;
}

return 0;
