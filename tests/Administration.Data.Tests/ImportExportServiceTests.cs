using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Synemex.Tenant.Core.Models;
using System.Text;
using System.Text.Json;

namespace Administration.Data.Tests;

public class ImportExportServiceTests
{
    private const string TenantId = "6f1c8a52-0d7e-4a8e-9a43-2b1d7c3e9f10";
    private const string OrganisationId = "0b6f3a1e-5c2d-4f7a-8e9b-1a2b3c4d5e6f";

    private readonly Mock<ITenantDataService> _tenants = new();
    private readonly Mock<IOrganisationDataService> _organisations = new();
    private readonly Mock<IGroupTypeDataService> _groupTypes = new();
    private readonly Mock<IGroupDataService> _groups = new();
    private readonly Mock<IUserDataService> _users = new();
    private readonly Mock<IRoleDataService> _roles = new();
    private readonly Mock<IUserStatusDataService> _userStatuses = new();
    private readonly Mock<ICustomPropertyService> _customProperties = new();
    private readonly ImportExportService _service;

    public ImportExportServiceTests()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        _tenants.Setup(t => t.GetTenantLanguages(It.IsAny<Guid>())).ReturnsAsync(
        [
            new LocalizationModel { Name = "en", Default = true },
            new LocalizationModel { Name = "nl" }
        ]);
        _tenants.Setup(t => t.GetTenantExternalAuthentication(It.IsAny<Guid>())).ReturnsAsync(
        [
            new ExternalAuthentication { Name = "Local", Default = true, TechnicalProfileId = "local" },
            new ExternalAuthentication { Name = "Entra", TechnicalProfileId = "entra" }
        ]);
        _userStatuses.Setup(s => s.GetUserStatuses(It.IsAny<Guid>())).ReturnsAsync(
        [
            new UserStatus { UserStatusId = Guid.NewGuid(), Name = new TranslatedProperty { ["en"] = "Active" } }
        ]);
        _customProperties.Setup(c => c.GetUserCustomProperties(It.IsAny<Guid>())).ReturnsAsync(
        [
            new UserCustomProperty { CustomPropertyId = Guid.NewGuid(), Reference = "Department", Mandatory = true }
        ]);

        _service = new ImportExportService(Mock.Of<IConnectionProvider>(), new JsonSerializerOptions(), _organisations.Object, _groupTypes.Object,
            _groups.Object, _users.Object, _roles.Object, _tenants.Object, _userStatuses.Object, _customProperties.Object,
            new EFCoreODataProvider(), NullLogger<ImportExportService>.Instance);
    }

    private static IXLWorksheet FirstSheet(byte[] file) => new XLWorkbook(new MemoryStream(file)).Worksheet(1);

    private static List<string> Headers(IXLWorksheet sheet) => sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();

    [Fact]
    public async Task UserTemplateHasAColumnPerLanguageCustomPropertyAndExternalAuthentication()
    {
        var sheet = FirstSheet(await _service.GenerateImportTemplate<UserRecord>(TenantId, OrganisationId));

        Assert.Equal(new[]
        {
            "UserIdentifier", "Email", "FirstName(en)", "FirstName(nl)", "LastName(en)", "LastName(nl)", "MainRole", "OrgReference",
            "Reference", "ExternalIdentifier", "UserStatusName", "ProfileImagePath", "Archived", "Verified", "TermsAccepted", "Integrated",
            "SendVerification", "Department(en)", "Department(nl)", "Entra (SSO Identifier)", "GroupReference1"
        }, Headers(sheet));
        Assert.True(sheet.Cell("C1").Style.Font.Bold);
        Assert.Equal("Mandatory field for default language", sheet.Cell("C1").GetComment().Text);
        Assert.False(sheet.Cell("D1").Style.Font.Bold);
        Assert.Equal("Mandatory custom property for default language", sheet.Cell("R1").GetComment().Text);
    }

    [Fact]
    public async Task GroupTemplateHasAColumnPerLanguageForTranslatedFields()
    {
        var sheet = FirstSheet(await _service.GenerateImportTemplate<GroupRecord>(TenantId, OrganisationId));

        Assert.Equal(new[]
        {
            "GroupIdentifier", "Name(en)", "Name(nl)", "Description(en)", "Description(nl)", "OrgReference", "GroupTypeName", "StartDate", "EndDate", "Integrated"
        }, Headers(sheet));
        Assert.Equal("Mandatory field for default language", sheet.Cell("B1").GetComment().Text);
    }
}
