/*
 * Reads settings from environment variables and then from command-line arguments, so a
 * command-line value overrides an environment value with the same key. It then builds a service
 * container, resolves the import/export service from one scope, and makes every database call
 * through it. The program exits with 2 when a required setting is missing, with 1 when a
 * SqlException escapes, and with 0 otherwise.
 */
using Administration.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Options;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Synemex.Security.B2C;
using Synemex.Security.B2C.Contracts;
using System.Text;
using System.Text.Json;

// Wires the data layer as the back end's API does and, for one tenant and organisation, writes the user and group import
// templates, validates and imports the sheets it is given, and exports the organisation's users and groups.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var tenantId = configuration["TenantId"];
var organisationId = configuration["OrganisationId"];
// GetConnectionString reads the ConnectionStrings:Administration key, which the usage text passes
// as --ConnectionStrings:Administration. UserSheet and GroupSheet are optional and are not checked
// here.
if (configuration.GetConnectionString("Administration") == null || configuration["AppConfigLabel"] == null || tenantId == null || organisationId == null)
{
    Console.Error.WriteLine("Usage: --ConnectionStrings:Administration <connection string> --AppConfigLabel <label> --TenantId <id> --OrganisationId <id> [--UserSheet <file>] [--GroupSheet <file>]");
    return 2;
}

var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddSingleton<IConfiguration>(configuration)
    .AddSingleton(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
    .Configure<ConfiguredAppSettings>(settings =>
    {
        // This lambda runs when the options value is first read. The connection provider does that
        // on its first query, not at registration.
        settings.AppConfigLabel = configuration["AppConfigLabel"];
        settings.AdministrationConnectionString = configuration.GetConnectionString("Administration");
    })
    .AddSingleton<NoHierachyRLSConnectionProvider>()
    .AddSingleton<IConnectionProvider>(provider => provider.GetRequiredService<NoHierachyRLSConnectionProvider>())
    .AddSingleton<IApplicationSettingsProvider, ApplicationSettingsProvider>()
    .AddSingleton<EFCoreODataProvider>()
    .AddScoped<ITenantDataService, TenantDataService>()
    .AddScoped<IRoleDataService, RoleDataService>()
    .AddScoped<IUserStatusDataService, UserStatusDataService>()
    .AddScoped<ICustomPropertyService, CustomPropertyService>()
    .AddScoped<IGroupTypeDataService, GroupTypeDataService>()
    .AddScoped<IMyusersUserDataService, MyusersUserDataService>()
    .AddScoped<IMyprogressUserDataService, MyprogressUserDataService>()
    .AddScoped<IReportingDataService, ReportingDataService>()
    .AddScoped<IOrganisationDataService, OrganisationDataService>()
    .AddScoped<IUserDataService, UserDataService>()
    .AddScoped<IGroupDataService, GroupDataService>()
    .AddScoped<IImportExportService, ImportExportService>();

using var provider = services.BuildServiceProvider();
// The data services are scoped, so they are resolved from this scope. They are disposed with the
// scope, which is disposed before the provider.
using var scope = provider.CreateScope();
var importExport = scope.ServiceProvider.GetRequiredService<IImportExportService>();

try
{
    await File.WriteAllBytesAsync("UserImportTemplate.xlsx", await importExport.GenerateImportTemplate<UserRecord>(tenantId, organisationId));
    await File.WriteAllBytesAsync("GroupImportTemplate.xlsx", await importExport.GenerateImportTemplate<GroupRecord>(tenantId, organisationId));
    Console.WriteLine("Wrote UserImportTemplate.xlsx and GroupImportTemplate.xlsx");

    // The pattern match fails when the key is absent, so a missing sheet setting skips that
    // import.
    if (configuration["UserSheet"] is string userSheet)
    {
        await ValidateAndImport<UserRecord>(userSheet);
    }
    if (configuration["GroupSheet"] is string groupSheet)
    {
        await ValidateAndImport<GroupRecord>(groupSheet);
    }

    // Guid.Parse throws FormatException for ids that are not GUID text, and the catch below
    // handles only SqlException.
    await File.WriteAllBytesAsync("Users.xlsx", await importExport.ExportRecords<UserRecord>(Guid.Parse(tenantId), Guid.Parse(organisationId), false));
    await File.WriteAllBytesAsync("Groups.xlsx", await importExport.ExportRecords<GroupRecord>(Guid.Parse(tenantId), Guid.Parse(organisationId), false));
    Console.WriteLine("Wrote Users.xlsx and Groups.xlsx");
}
catch (SqlException e)
{
    Console.Error.WriteLine($"The Administration database could not be used: {e.Message}");
    return 1;
}

return 0;

async Task ValidateAndImport<T>(string sheet) where T : IImportRecord, new()
{
    await using var stream = File.OpenRead(sheet);
    var validated = await importExport.ValidateImportRecordsFromStream<T>(stream, tenantId, organisationId);
    foreach (var message in validated.SelectMany(v => v.Messages))
    {
        Console.WriteLine($"{sheet}: {message.MessageType}: {message.Message}");
    }

    // Keeps each row that produced an object and has no message whose type is exactly "Error". A
    // row with only a "Warning" is kept, while a row with an Error, or with no object, is dropped.
    // The comparison is case-sensitive.
    var valid = validated.Where(v => v.ImportObject != null && v.Messages.All(m => m.MessageType != "Error")).Select(v => v.ImportObject).ToList();
    // Only the filtered objects are imported, and no auth token is passed.
    var imported = await importExport.ImportRecords(valid, tenantId, authToken: null);
    // The second count includes every validated row, dropped ones too: 10 rows with 2 rejected and
    // 8 imported print "imported 8 of 10".
    Console.WriteLine($"{sheet}: imported {imported.ImportedObjects.Count} of {validated.Count} rows");
    foreach (var message in imported.Messages)
    {
        Console.WriteLine($"{sheet}: {message.MessageType}: {message.Message}");
    }
}
