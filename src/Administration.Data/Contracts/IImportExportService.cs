/*
 * Contract for moving IImportRecord types between spreadsheets and storage. It validates the rows
 * read from a stream into one ValidationResult each, imports objects, exports an organisation's
 * records and produces an import template. Program validates first, keeps the rows that carry no
 * Error message, and then passes their objects to ImportRecords. The remaining members resolve
 * roles, groups, users and statuses from the text in the sheets.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IImportExportService
{
    Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId) where T : IImportRecord, new();
    Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord;
    Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, bool includeArchived) where T : IImportRecord, new();
    Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId) where T : IImportRecord, new();
    Task<ImportReturnResult> ImportIntegrationOrganisations(List<GroupRecord> groupIntegrationModels, string tenantId, string authToken, string defaultLocalizationKey);
    Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId);
    Task<Dictionary<string, Group>> GetGroupsByReferences(List<string> references);
    Task SetExistingUser<T>(UserRecord userRecord, Dictionary<string, User> existingUsers, ValidationResult<T> validationResult) where T : IImportRecord;
    Task<Guid> GetUserStatusIdByName(string name, string organisationId);
    Task<Dictionary<Group, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string tenantId);
}
