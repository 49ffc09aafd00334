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
    /// <summary>
    /// Fixed Guid strings: OrganisationId must equal the string in the GetRolesByReferences setup
    /// and parse into _organisation's id, and TenantId is parsed for export.
    /// </summary>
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

    private readonly Organisation _organisation = new() { OrganisationId = Guid.Parse(OrganisationId), SystemId = "ORG1" };
    private readonly Role _learner = new() { RoleId = Guid.NewGuid(), Reference = "Learner" };
    private readonly Role _manager = new() { RoleId = Guid.NewGuid(), Reference = "Manager" };
    private readonly Group _group = new() { GroupId = Guid.NewGuid(), SystemId = "G1" };
    private readonly UserStatus _active = new() { UserStatusId = Guid.NewGuid(), Name = new TranslatedProperty { ["en"] = "Active" } };

    public ImportExportServiceTests()
    {
        // Code-page encodings are not available on .NET Core until this provider is registered; it
        // is done before any workbook is read.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // en is the only default language, so only (en) columns are mandatory; the refusal test
        // later replaces this setup to leave no default.
        _tenants.Setup(t => t.GetTenantLanguages(It.IsAny<Guid>())).ReturnsAsync(
        [
            new LocalizationModel { Name = "en", Default = true },
            new LocalizationModel { Name = "nl" }
        ]);
        // The expected headers hold a column only for Entra, not for the default Local
        // authentication.
        _tenants.Setup(t => t.GetTenantExternalAuthentication(It.IsAny<Guid>())).ReturnsAsync(
        [
            new ExternalAuthentication { Name = "Local", Default = true, TechnicalProfileId = "local" },
            new ExternalAuthentication { Name = "Entra", TechnicalProfileId = "entra" }
        ]);
        _userStatuses.Setup(s => s.GetUserStatuses(It.IsAny<Guid>())).ReturnsAsync([_active]);
        // Department is mandatory and allows only letters and spaces; Badge is tied to the Manager
        // role, so a Learner row filling it gets an error.
        _customProperties.Setup(c => c.GetUserCustomProperties(It.IsAny<Guid>())).ReturnsAsync(
        [
            new UserCustomProperty { CustomPropertyId = Guid.NewGuid(), Reference = "Department", Mandatory = true, ValidationRegex = "^[A-Za-z ]*$" },
            new UserCustomProperty { CustomPropertyId = Guid.NewGuid(), Reference = "Badge", RoleId = _manager.RoleId }
        ]);
        _organisations.Setup(o => o.GetOrganisationByIdAsync(It.IsAny<Guid>())).ReturnsAsync(_organisation);
        // Only ORG1 resolves; any other OrgReference in a row gives the "No organisation" error.
        _organisations.Setup(o => o.GetOrganisationsByReferencesAsync(It.IsAny<List<string>>()))
            .ReturnsAsync(new Dictionary<string, Organisation> { ["ORG1"] = _organisation });
        // The organisation's roles are Learner and Manager; Owner exists only in GetAllRoles, so a
        // row naming it as MainRole is refused.
        _roles.Setup(r => r.GetRolesByReferences(It.IsAny<List<string>>(), OrganisationId)).ReturnsAsync([_learner, _manager]);
        _roles.Setup(r => r.GetAllRoles()).ReturnsAsync([_learner, _manager, new Role { RoleId = Guid.NewGuid(), Reference = "Owner" }]);
        _groups.Setup(g => g.GetGroupsByReferencesAsync(It.IsAny<List<string>>())).ReturnsAsync(new Dictionary<string, Group> { ["G1"] = _group });
        // Bob's email already exists, so his row gets the Information message saying the existing
        // user will be updated.
        _users.Setup(u => u.GetUsersByIdentifiers(It.IsAny<List<string>>()))
            .ReturnsAsync(new Dictionary<string, User> { ["bob@example.com"] = new User { UserId = Guid.NewGuid(), Email = "bob@example.com" } });

        _service = new ImportExportService(Mock.Of<IConnectionProvider>(), new JsonSerializerOptions(), _organisations.Object, _groupTypes.Object,
            _groups.Object, _users.Object, _roles.Object, _tenants.Object, _userStatuses.Object, _customProperties.Object,
            new EFCoreODataProvider(), NullLogger<ImportExportService>.Instance);
    }

    /// <summary>
    /// ClosedXML worksheets are numbered from 1.
    /// </summary>
    private static IXLWorksheet FirstSheet(byte[] file) => new XLWorkbook(new MemoryStream(file)).Worksheet(1);

    private static List<string> Headers(IXLWorksheet sheet) => sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();

    /// <summary>
    /// Data goes from row 2 because row 1 holds the headers; each header must exist in the
    /// template. Example: the second row's "Email", header index 1, lands in cell (3, 2).
    /// </summary>
    private static MemoryStream Fill(byte[] template, Action<IXLWorksheet> change, params Dictionary<string, string>[] rows)
    {
        using var workbook = new XLWorkbook(new MemoryStream(template));
        var sheet = workbook.Worksheet(1);
        var headers = Headers(sheet);
        for (var row = 0; row < rows.Length; row++)
        {
            foreach (var (header, value) in rows[row])
            {
                sheet.Cell(row + 2, headers.IndexOf(header) + 1).Value = value;
            }
        }
        // Runs after the values are placed, so a change can clear or delete header columns around
        // data already written.
        change?.Invoke(sheet);
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // Rewound so the service reads the saved workbook from its start.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// A row that passes every rule; a test swaps one column for a value that breaks exactly one
    /// rule, and a null column leaves the row unchanged.
    /// </summary>
    private static Dictionary<string, string> UserRow(string column = null, string value = null)
    {
        var row = new Dictionary<string, string>
        {
            ["Email"] = "ann@example.com", ["FirstName(en)"] = "Ann", ["LastName(en)"] = "Smith", ["MainRole"] = "Learner",
            ["OrgReference"] = "ORG1", ["UserStatusName"] = "Active", ["Department(en)"] = "Sales", ["GroupReference1"] = "G1"
        };
        if (column != null) row[column] = value;
        return row;
    }

    private async Task<List<ValidationResult<T>>> Validate<T>(Action<IXLWorksheet> change, params Dictionary<string, string>[] rows) where T : IImportRecord, new()
    {
        // The template comes from the same service call, so its headers follow the tenant setups
        // in force at that moment.
        var template = await _service.GenerateImportTemplate<T>(TenantId, OrganisationId);
        return await _service.ValidateImportRecordsFromStream<T>(Fill(template, change, rows), TenantId, OrganisationId);
    }

    private static List<string> Messages<T>(ValidationResult<T> result) => result.Messages.Select(m => m.MessageType + ": " + m.Message).ToList();

    [Fact]
    public async Task UserTemplateHasAColumnPerLanguageCustomPropertyAndExternalAuthentication()
    {
        var sheet = FirstSheet(await _service.GenerateImportTemplate<UserRecord>(TenantId, OrganisationId));

        Assert.Equal(new[]
        {
            "UserIdentifier", "Email", "FirstName(en)", "FirstName(nl)", "LastName(en)", "LastName(nl)", "MainRole", "OrgReference",
            "Reference", "ExternalIdentifier", "UserStatusName", "ProfileImagePath", "Archived", "Verified", "TermsAccepted", "Integrated",
            "SendVerification", "Department(en)", "Department(nl)", "Badge(en)", "Badge(nl)", "Entra (SSO Identifier)", "GroupReference1"
        }, Headers(sheet));
        // C1 is FirstName(en): bold with a comment because en is the default language; D1,
        // FirstName(nl), is neither.
        Assert.True(sheet.Cell("C1").Style.Font.Bold);
        Assert.Equal("Mandatory field for default language", sheet.Cell("C1").GetComment().Text);
        Assert.False(sheet.Cell("D1").Style.Font.Bold);
        Assert.Equal("Mandatory custom property for default language", sheet.Cell("R1").GetComment().Text);
        // T1 is Badge(en), which is not mandatory and so has no comment.
        Assert.False(sheet.Cell("T1").HasComment);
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

    [Fact]
    public async Task UserTemplateFilledWithTwoRowsValidatesIntoTwoRecords()
    {
        // The template has 23 columns, W being GroupReference1, so X1 adds a GroupRole1 column; X3
        // sets Manager only for the second data row (Bob).
        var results = await Validate<UserRecord>(sheet => (sheet.Cell("X1").Value, sheet.Cell("X3").Value) = ("GroupRole1", "Manager"),
            UserRow("Department(nl)", "Verkoop"), UserRow("Email", "bob@example.com"));

        Assert.Equal(2, results.Count);
        var ann = results[0].ImportObject;
        Assert.Empty(results[0].Messages);
        Assert.Equal(("Ann", _organisation.OrganisationId, _learner.RoleId, _active.UserStatusId), (ann.FirstName["en"], ann.OrganisationId, ann.RoleId, ann.UserStatusId));
        // Ann's group role column is empty, so her group maps to a null role.
        Assert.Null(ann.GroupRoleIdDictionary[_group]);
        // One custom property value collects the text of every language column, here en and nl.
        Assert.Equal(["Sales", "Verkoop"], Assert.Single(ann.CustomProperties).Value.Values);
        Assert.Equal(["Information: Email: A user with this email exists. This will update the existing user."], Messages(results[1]));
        Assert.NotNull(results[1].ImportObject.User);
        Assert.Equal(_manager.RoleId, results[1].ImportObject.GroupRoleIdDictionary[_group]);
    }

    [Fact]
    public async Task SheetWithAnEmptyHeaderAMissingHeaderOrNoDefaultLanguageIsRefused()
    {
        // I1 holds Reference and column G holds MainRole in the generated template.
        var emptyHeader = await Validate<UserRecord>(sheet => sheet.Cell("I1").Clear(), UserRow());
        var missingHeader = await Validate<UserRecord>(sheet => sheet.Column("G").Delete(), UserRow());
        // Changed only after the first two validations, which need the en default to reach their
        // header checks.
        _tenants.Setup(t => t.GetTenantLanguages(It.IsAny<Guid>())).ReturnsAsync([new LocalizationModel { Name = "en" }]);
        var noDefaultLanguage = await Validate<UserRecord>(null, UserRow());
        // A cleared sheet with no rows is refused with the same message as an empty header.
        var noRows = await Validate<UserRecord>(sheet => sheet.Clear());

        Assert.StartsWith("Error: Spreadsheet not set up correctly.", Messages(Assert.Single(emptyHeader)).Single());
        Assert.StartsWith("Error: Spreadsheet not set up correctly.", Messages(Assert.Single(noRows)).Single());
        Assert.Equal("Error: The Excel spreadsheet is missing the following expected headers: MainRole", Messages(Assert.Single(missingHeader)).Single());
        Assert.Equal("Error: At least one language must be set as default.", Messages(Assert.Single(noDefaultLanguage)).Single());
    }

    [Theory]
    [InlineData("MainRole", "Owner", "MainRole: The role 'Owner' does not exist in the organisation.")]
    [InlineData("OrgReference", "ORG9", "OrgReference: No organisation can be found with this reference.")]
    [InlineData("GroupReference1", "G9", "GroupReference: Group with reference G9 doesn't exist.")]
    [InlineData("UserStatusName", "Gone", "UserStatus: The user status 'Gone' does not exist.")]
    [InlineData("Department(en)", "R2D2", "Custom Property: The value 'R2D2' for custom property 'Department' does not match the required format.")]
    [InlineData("Department(en)", "", "Custom Property: The custom property 'Department' is mandatory. Please add a value for your default language.")]
    [InlineData("Badge(en)", "Gold", "Custom Property: The custom property 'Badge' is not available on this users organisation role")]
    [InlineData("FirstName(en)", "", "FirstName is required for language: en")]
    [InlineData("Email", "ann.example.com", "Email: The email address is not valid.")]
    public async Task UserRowBreakingARuleGetsItsError(string column, string value, string error)
    {
        // One row per case, so each error comes from the single changed column; other messages may
        // appear alongside it.
        var result = Assert.Single(await Validate<UserRecord>(null, UserRow(column, value)));

        Assert.Contains("Error: " + error, Messages(result));
    }

    [Fact]
    public async Task UserRowLengthLimitsAreChecked()
    {
        // 251 is one over the 250 limit for custom property values; 65 is one over the 64 limit
        // for first names, checked in a non-default language too.
        var row = UserRow("Department(en)", new string('a', 251));
        row["FirstName(nl)"] = new string('b', 65);

        var messages = Messages(Assert.Single(await Validate<UserRecord>(null, row)));

        Assert.Contains($"Error: Custom Property: The value '{new string('a', 251)}' for custom property 'Department' exceeds the 250 character limit.", messages);
        Assert.Contains("Error: FirstName in language 'nl' cannot exceed 64 characters.", messages);
    }

    [Fact]
    public async Task GroupTemplateFilledWithTwoRowsValidatesIntoTwoRecords()
    {
        // Group types are matched by name, so "Club" has no match.
        var team = new GroupType { GroupTypeId = Guid.NewGuid(), Name = new TranslatedProperty { ["en"] = "Team" } };
        _groupTypes.Setup(g => g.GetGroupTypes(_organisation.OrganisationId)).ReturnsAsync([team]);
        _groups.Setup(g => g.GetGroupIdByReferenceAsync("G1")).ReturnsAsync(_group.GroupId);

        var results = await Validate<GroupRecord>(null,
            new Dictionary<string, string> { ["GroupIdentifier"] = "G1", ["Name(en)"] = "Team A", ["OrgReference"] = "ORG1", ["GroupTypeName"] = "Team" },
            new Dictionary<string, string> { ["GroupIdentifier"] = "G7", ["Name(en)"] = new string('c', 201), ["OrgReference"] = "ORG1", ["GroupTypeName"] = "Club" });

        var teamA = results[0].ImportObject;
        Assert.Equal((_group.GroupId, _organisation.OrganisationId, team.GroupTypeId), (teamA.GroupId, teamA.OrganisationId, teamA.GroupTypeId));
        Assert.Equal(["Information: GroupIdentifier: A group with this identifier exists. This will update the existing group."], Messages(results[0]));
        // Expected order: name length error, then the identifier warning, then the group type
        // error.
        Assert.Equal(
        [
            "Error: Name in language 'en' cannot exceed 200 characters.",
            "Warning: GroupIdentifier: A group with this identifier doesn't exist. Please update or continue to create a new group.",
            "Error: GroupTypeName: No group type with Club"
        ], Messages(results[1]));
    }

    private static TranslatedProperty En(string text) => new() { ["en"] = text };

    [Fact]
    public async Task ImportRecordsCreatesAndUpdatesUsersAndCreatesGroups()
    {
        var bob = new User { UserId = Guid.NewGuid(), FirstName = En("Bob"), LastName = En("Jones"), Groups = [], CustomProperties = [], UserExternalAuthentication = [] };
        // Matches only Ann's email; Cee's create falls to Moq's default null user, which the
        // import reports as a failure.
        _users.Setup(u => u.CreateUser(It.Is<User>(user => user.Email == "ann@example.com"), "token", TenantId, false)).ReturnsAsync((User user, string _, string _, bool _) => user);
        _users.Setup(u => u.UpdateUser(bob.UserId, bob, TenantId, It.IsAny<Guid>())).ReturnsAsync(bob);
        // Groups created by import pass Guid.Empty as the creator.
        _groups.Setup(g => g.CreateGroup(It.IsAny<Group>(), TenantId, Guid.Empty.ToString())).ReturnsAsync((Group group, string _, string _) => group);
        var groupRoles = new Dictionary<Group, Guid?> { [_group] = _manager.RoleId };

        var result = await _service.ImportRecords<IImportRecord>(
        [
            new UserRecord { Email = "ann@example.com", FirstName = En("Ann"), LastName = En("Smith"), RoleId = _learner.RoleId, GroupRoleIdDictionary = groupRoles },
            new UserRecord { Email = "bob@example.com", FirstName = En("Robert"), LastName = En(""), User = bob, GroupRoleIdDictionary = groupRoles },
            new UserRecord { Email = "cee@example.com", FirstName = En("Cee"), LastName = En("Dee") },
            new GroupRecord { GroupIdentifier = "G7", Name = En("Team A"), OrganisationId = _organisation.OrganisationId, StartDate = "2026-01-05" }
        ], TenantId, "token");

        // Bob's record carries "Robert" and an empty last name, yet the message reads "Robert
        // Jones", so an empty last name leaves the existing one.
        Assert.Equal(
        [
            "Success: Ann Smith successfully imported", "Success: Robert Jones successfully imported",
            "Error: Failed to create Cee Dee", "Success: Team A successfully imported"
        ], result.Messages.Select(m => m.MessageType + ": " + m.Message));
        // Cee's failure adds no object, which puts the group at index 2.
        var ann = Assert.IsType<User>(result.ImportedObjects[0]);
        Assert.Equal((_learner.RoleId, _group.GroupId, _manager.RoleId), (ann.RoleId, Assert.Single(ann.Groups).GroupId, ann.Groups[0].Role.RoleId));
        Assert.Equal((_group.GroupId, _manager.RoleId), (Assert.Single(bob.Groups).GroupId, bob.Groups[0].Role.RoleId));
        var teamA = Assert.IsType<Group>(result.ImportedObjects[2]);
        // The StartDate text is parsed into the group's date, and GroupIdentifier becomes
        // SystemId.
        Assert.Equal((_organisation.OrganisationId, "G7", new DateTime(2026, 1, 5)), (teamA.OrganisationId, teamA.SystemId, teamA.StartDate.Value.Date));
    }

    [Fact]
    public async Task ImportIntegrationOrganisationsResolvesReferencesThenUpdatesTheGroup()
    {
        var existing = new Group { GroupId = _group.GroupId, Name = En("Old name") };
        var team = new GroupType { GroupTypeId = Guid.NewGuid(), Name = new TranslatedProperty { ["en"] = "Team", ["nl"] = "Ploeg" } };
        _organisations.Setup(o => o.GetOrganisationIdByReferenceAsync("ORG1")).ReturnsAsync(_organisation.OrganisationId);
        _groups.Setup(g => g.GetGroupIdByReferenceAsync("G1")).ReturnsAsync(_group.GroupId);
        _groups.Setup(g => g.GetGroupById(_group.GroupId)).ReturnsAsync(existing);
        _groups.Setup(g => g.UpdateGroup(_group.GroupId, existing, TenantId)).ReturnsAsync(existing);
        _groupTypes.Setup(g => g.GetGroupTypeByReferenceAndOrg("Team", _organisation.OrganisationId)).ReturnsAsync(team);
        var record = new GroupRecord { GroupIdentifier = "G1", OrgReference = "ORG1", GroupTypeName = "Team", Name = En("New name") };

        // With language "nl" the record's GroupTypeName is rewritten to the type's nl name, and
        // the existing group is updated in place.
        var result = await _service.ImportIntegrationOrganisations([record], TenantId, "token", "nl");

        Assert.Equal("New name successfully imported", Assert.Single(result.Messages).Message);
        Assert.Equal((_organisation.OrganisationId, team.GroupTypeId, "Ploeg"), (existing.OrganisationId, existing.GroupTypeId.Value, record.GroupTypeName));
    }

    [Fact]
    public async Task ImportIntegrationOrganisationsThrowsOnAnUnknownOrganisationReference()
    {
        // An unknown organisation reference throws a plain Exception before any group service
        // call.
        var error = await Assert.ThrowsAsync<Exception>(() => _service.ImportIntegrationOrganisations([new GroupRecord { OrgReference = "ORG9" }], TenantId, "token", "en"));

        Assert.Contains("organisation matching on ORG9 does not exist", error.Message);
        _groups.VerifyNoOtherCalls();
    }

    [Fact]
    public async Task PublicHelpersResolveUserStatusesGroupRolesAndUnknownIdentifiers()
    {
        _roles.Setup(r => r.GetRoles(Guid.Parse(TenantId))).ReturnsAsync([_learner]);
        _users.Setup(u => u.GetUserByIdentifier(It.IsAny<string>())).ReturnsAsync((User)null);
        var validation = new ValidationResult<UserRecord> { Messages = [] };

        await _service.SetExistingUser(new UserRecord { Email = "new@example.com", UserIdentifier = "U-404" }, null, validation);

        // An unknown status name gives Guid.Empty rather than null.
        Assert.Equal(_active.UserStatusId, await _service.GetUserStatusIdByName("Active", OrganisationId));
        Assert.Equal(Guid.Empty, await _service.GetUserStatusIdByName("Gone", OrganisationId));
        // G9 names no known group and is dropped from the dictionary instead of raising an error.
        Assert.Equal(new Dictionary<Group, Guid?> { [_group] = _learner.RoleId },
            await _service.CreateGroupRoleIdDictionary(new Dictionary<string, string> { ["G1"] = "Learner", ["G9"] = "Learner" }, TenantId));
        // The unknown UserIdentifier gives only a Warning, so a new user can still be created.
        Assert.Equal(["Warning: UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user."], Messages(validation));
    }

    [Fact]
    public async Task ExportWritesUsersWithTheirGroupsAndGroups()
    {
        _users.Setup(u => u.GetUsersForBulkExport(_organisation.OrganisationId, false)).ReturnsAsync(
        [
            new UserRecord
            {
                Email = "ann@example.com", FirstName = new TranslatedProperty { ["en"] = "Ann", ["nl"] = "Anna" }, Archived = true,
                CustomProperties = [new UserCustomPropertyValue { CustomPropertyId = (await _customProperties.Object.GetUserCustomProperties(Guid.Empty))[0].CustomPropertyId, Value = En("Sales") }],
                UserExternalAuthentications = [new UserExternalAuthentication { TechnicalProfileId = "entra", SSOIdentifier = "ann-sso" }],
                GroupRoleDictionary = new Dictionary<string, string> { ["G1"] = "Learner", ["G2"] = "Manager" }
            }
        ]);
        _groups.Setup(g => g.GetGroupsForBulkExport(_organisation.OrganisationId, false)).ReturnsAsync([new GroupRecord { Name = En("Team A") }]);

        var users = FirstSheet(await _service.ExportRecords<UserRecord>(Guid.Parse(TenantId), _organisation.OrganisationId, false));
        var groups = FirstSheet(await _service.ExportRecords<GroupRecord>(Guid.Parse(TenantId), _organisation.OrganisationId, false));

        var headers = Headers(users);
        // Export keeps the 16 fixed columns but not SendVerification, then one reference and role
        // pair per group: two groups give GroupReference1 to GroupRole2.
        Assert.Equal(["Department(en)", "Department(nl)", "Badge(en)", "Badge(nl)", "Entra (SSO Identifier)", "GroupReference1", "GroupRole1", "GroupReference2", "GroupRole2"], headers.Skip(16));
        Assert.DoesNotContain("SendVerification", headers);
        string Value(string header) => users.Cell(2, headers.IndexOf(header) + 1).GetString();
        // A true Archived flag is written as "True".
        Assert.Equal(["Anna", "True", "Sales", "ann-sso", "G2", "Manager"], new[] { "FirstName(nl)", "Archived", "Department(en)", "Entra (SSO Identifier)", "GroupReference2", "GroupRole2" }.Select(Value));
        Assert.Equal("Team A", groups.Cell(2, Headers(groups).IndexOf("Name(en)") + 1).GetString());
    }

    private class OtherRecord : IImportRecord
    {
        public string GetOrganisationReference() => null;
    }

    [Fact]
    public async Task ExportOfAnotherRecordTypeIsNotSupported()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.ExportRecords<OtherRecord>(Guid.Parse(TenantId), _organisation.OrganisationId, false));
    }
}
