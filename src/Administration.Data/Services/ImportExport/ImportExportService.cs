using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using ClosedXML.Excel;
using ExcelDataReader;
using Synemex.Tenant.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Data;
using Group = Administration.Data.Models.Structure.Group;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps only injected services in fields. Each call builds its own lookup lists and
    /// dictionaries, so the many concurrent ValidateRecord calls share data only through per-call
    /// collections, never through instance state.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly IUserStatusDataService _userStatusDataService;
        private readonly ICustomPropertyService _customPropertyService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;

        /// <summary>
        /// Sentinel key put into a user record's GroupRoleDictionary for a group slot whose
        /// GroupReference cell is blank. It lets validation report a role given without a group,
        /// and it is never looked up as a real group, even though it travels with the real group
        /// references sent to the group service.
        /// </summary>
        private const string missingGroupReferenceKey = "__MISSING__";

        public ImportExportService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            IOrganisationDataService organisationDataService,
            IGroupTypeDataService groupTypeDataService,
            IGroupDataService groupDataService,
            IUserDataService userDataService,
            IRoleDataService roleDataService,
            ITenantDataService tenantDataService,
            IUserStatusDataService userStatusDataService,
            ICustomPropertyService customPropertyService,
            EFCoreODataProvider dbContext,
            ILogger<ImportExportService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _userStatusDataService = userStatusDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _customPropertyService = customPropertyService;
            _dbContext = dbContext;

            _logger = log;
        }

        /// <summary>
        /// Parses the first sheet of the stream into records of type T and returns one
        /// ValidationResult per record. Structural problems, such as an empty sheet, no default
        /// language or missing headers, instead come back as a single result whose ImportObject is
        /// default(T). Records are returned with resolved ids attached, ready to pass to
        /// ImportRecords.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();
            // GetExcelWorksheet has already used and removed the header row, so every remaining
            // row is a data row and the column names are the header texts.
            var worksheet = GetExcelWorksheet(stream);

            var rowCount = worksheet.Rows.Count;

            // Zero here covers three cases: an empty sheet, a sheet holding only a header row, and
            // a header row with a blank cell, because GetExcelWorksheet returns an empty table for
            // that last case.
            if (rowCount == 0)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
                    {
                        new ValidationMessage { MessageType = "Error", Message = "Spreadsheet not set up correctly. Please make sure you have headers set according to template or that you have data present." }
                    }
                });

                return validationResults;
            }

            var records = new List<T>();

            var properties = typeof(T).GetProperties();

            // Guid.Parse throws FormatException if tenantId is not a GUID, so a malformed id fails
            // the whole call rather than producing a validation message.
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));

            var externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(Guid.Parse(tenantId));

            var organisation = new Organisation();
            var customProperties = new List<UserCustomProperty>();
            var userStatuses = new List<UserStatus>();

            // With no organisation id, custom properties and user statuses stay empty lists. No
            // custom property columns are then expected, and ValidateImportRecords also skips the
            // role lookup, so every MainRole check fails.
            if (organisationId != null)
            {
                organisation = await _organisationDataService.GetOrganisationByIdAsync(Guid.Parse(organisationId));
                var orgcustomProperties = await _customPropertyService.GetUserCustomProperties(Guid.Parse(organisationId));
                customProperties = orgcustomProperties ?? new List<UserCustomProperty>();
                userStatuses = await _userStatusDataService.GetUserStatuses(Guid.Parse(organisationId));
            }

            // These header texts are the source of truth for which GroupReferenceN columns exist,
            // both for header checking and for reading group slots from each row.
            var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

            // ValidateHeaders appends its own error result to validationResults before returning
            // false, so returning the list here already carries the reason.
            if (!ValidateHeaders(properties, languages, customProperties, actualHeaders, userStatuses, externalAuthentications, validationResults))
            {
                return validationResults;
            }
                
            for (int i = 0; i < rowCount; i++)
            {
                var dataRow = worksheet.Rows[i];
                T record = new T();
                // Every row yields a record even when all its cells are blank, because properties
                // whose cells are empty are simply left at their defaults.
                ProcessDataRow(record, dataRow, properties, languages, customProperties, externalAuthentications);

                // Group memberships are not properties that ProcessDataRow can map by column name,
                // so user rows get their GroupReferenceN and GroupRoleN pairs read separately into
                // GroupRoleDictionary.
                if(record is UserRecord userRecord)
                {
                    HandleUserRecordGroups(userRecord, dataRow, actualHeaders);
                }

                records.Add(record);
            }

            if (records.Count == 0)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
                    {
                        new ValidationMessage { MessageType = "Error", Message = "No records can be found within the spreadsheet." }
                    }
                });
                return validationResults;
            }

            // Record-level checks run only after the sheet-level checks pass. Their results are
            // appended after any earlier entries, so a caller sees at most one sheet-level error
            // or the per-record list, in row order.
            validationResults.AddRange(await ValidateImportRecords(records, languages, customProperties, userStatuses, organisationId));

            return validationResults;
        }

        /// <summary>
        /// Imports each record one at a time and collects a Success or Error message per record,
        /// plus the created or updated entity. Messages name the record by its default-language
        /// translation, so the tenant's default language must have an entry in FirstName and
        /// LastName, or in Name.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord
        {
            ImportReturnResult importResult = new ImportReturnResult();

            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguage = languages.Where(x => x.Default).FirstOrDefault();

            foreach (var importObject in importObjects)
            {
                // Each record has its own try, so a failure in one create or update becomes an
                // Error message and the loop goes on with the next record instead of abandoning
                // the batch.
                try
                {
                    // A null return from ImportUserObject, from either the create path or the
                    // update path, is reported as a failure. Exceptions reach the catch below
                    // instead.
                    if (importObject is UserRecord user)
                    {
                        var createResult = await ImportUserObject(user, tenantId, authToken);

                        if (createResult != null)
                        {
                            var successMessage = new ImportReturnMessage { MessageType = "Success", Message = createResult.FirstName[defaultLanguage.Name] + ' ' + createResult.LastName[defaultLanguage.Name] + " successfully imported" };
                            importResult.ImportedObjects.Add(createResult);
                            importResult.Messages.Add(successMessage);
                        }
                        else
                        {
                            var failedMessage = new ImportReturnMessage { MessageType = "Error", Message = "Failed to create " + user.FirstName[defaultLanguage.Name] + ' ' + user.LastName[defaultLanguage.Name] };
                            importResult.Messages.Add(failedMessage);
                        }
                    }

                    if (importObject is GroupRecord group)
                    {
                        // ImportGroupObject updates when validation or integration lookup set
                        // GroupId to an existing group, and creates otherwise.
                        var createResult = await ImportGroupObject(group, tenantId);

                        if (createResult != null)
                        {
                            var successMessage = new ImportReturnMessage { MessageType = "Success", Message = createResult.Name[defaultLanguage.Name] + " successfully imported" };
                            importResult.ImportedObjects.Add(createResult);
                            importResult.Messages.Add(successMessage);
                        }
                        else
                        {
                            var failedMessage = new ImportReturnMessage { MessageType = "Error", Message = "Failed to create " + group.Name[defaultLanguage.Name] };
                            importResult.Messages.Add(failedMessage);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The message names the generic type, such as UserRecord, not the individual
                    // record, because the failing record's own fields may be what caused the
                    // exception.
                    var exceptionMessage = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = $"Error occurred while creating {typeof(T).Name}: {e.Message}"
                    };
                    importResult.Messages.Add(exceptionMessage);
                }
            }

            return importResult;
        }


        /// <summary>
        /// Builds an .xlsx byte array of all users or all groups in the organisation, using the
        /// same column naming that ValidateImportRecordsFromStream expects. An exported file can
        /// therefore be edited and imported again. Types other than UserRecord and GroupRecord
        /// throw NotSupportedException.
        /// </summary>
        public async Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, bool includeArchived) where T : IImportRecord, new()
        {
            //Validate the organisation
            var organisation = await _organisationDataService.GetOrganisationByIdAsync(organisationId);

            var customProperties = await _customPropertyService.GetUserCustomProperties(organisationId);

            // A null result from the custom property service is treated as "no custom properties",
            // so the row loop below can iterate without null checks.
            customProperties ??= new List<UserCustomProperty>();

            IEnumerable<T> records;

            // The bulk export services return the concrete record types, and Cast<T> only adapts
            // the sequence. The enumeration is walked twice, once for the group header width and
            // once for the rows.
            if (typeof(T) == typeof(UserRecord))
            {
                var userRecords = await _userDataService.GetUsersForBulkExport(organisationId, includeArchived);
                records = userRecords.Cast<T>();
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var groupRecords = await _groupDataService.GetGroupsForBulkExport(organisationId, includeArchived);
                records = groupRecords.Cast<T>();
            }
            else
            {
                throw new NotSupportedException("Export for " + typeof(T).Name + " is not supported.");
            }

            var languages = await _tenantDataService.GetTenantLanguages(tenantId);

            var externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(tenantId);

            using (var workbook = new XLWorkbook())
            {
                // The sheet is named after the type plus "s", for example "UserRecords".
                var worksheet = workbook.Worksheets.Add(typeof(T).Name + "s");

                var properties = typeof(T).GetProperties();

                var columnIndex = 1;

                // Write headers
                foreach (var property in properties)
                {
                    // Properties marked ExcelIgnore are skipped, with one exception:
                    // GroupRoleDictionary is still exported as paired group columns. The row loop
                    // uses the same test, written the other way round, so header and data columns
                    // stay aligned.
                    if (!(property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary"))
                    {
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            // One column per tenant language, in the language list's order. The
                            // row loop walks the same list, so the cells line up under these
                            // headers.
                            foreach (var language in languages)
                            {
                                worksheet.Cell(1, columnIndex).Value = property.Name + "(" + language.Name + ")";
                                columnIndex++;
                            }
                        }
                        else if(property.PropertyType == typeof(List<UserCustomPropertyValue>))
                        {
                            //Add in custom properties from the org
                            if (customProperties != null && customProperties.Count > 0)
                            {
                                // The layout is custom property first, then language. With
                                // properties A and B and languages L1 and L2, the headers are
                                // A(L1), A(L2), B(L1), B(L2).
                                foreach (var customProperty in customProperties)
                                {
                                    foreach (var language in languages)
                                    {
                                        worksheet.Cell(1, columnIndex).Value = customProperty.Reference + "(" + language.Name + ")";
                                        columnIndex++;
                                    }
                                }
                            }
                        }
                        else if (property.PropertyType == typeof(List<UserExternalAuthentication>))
                        {
                            if (externalAuthentications != null && externalAuthentications.Count > 0)
                            {
                                // The default external authentication gets no column. Only the
                                // other providers hold a per-user SSO identifier in the sheet, and
                                // import and header checking skip the default one in the same way.
                                var externalAuthenticationHeaders = externalAuthentications
                                    .Where(ea => !ea.Default);

                                foreach (var externalAuthentication in externalAuthenticationHeaders)
                                {
                                    worksheet.Cell(1, columnIndex).Value = externalAuthentication.Name + " (SSO Identifier)";
                                    columnIndex++;
                                }
                            }
                        }
                        else if(property.Name == "GroupRoleDictionary")
                        {
                            // The number of group column pairs is set by the record with the most
                            // group memberships. Records with fewer memberships leave the trailing
                            // cells empty.
                            var groupRoleDictionaries = records
                            .Select(record => property.GetValue(record) as Dictionary<string, string>)
                            .Where(dict => dict != null);

                            if (groupRoleDictionaries.Any())
                            {
                                // For example, if users have 1, 3 and 2 memberships, the maximum
                                // is 3, so headers GroupReference1 through GroupRole3 are written:
                                // six columns. No header is written at all when no record has a
                                // dictionary.
                                var groupRoleCount = groupRoleDictionaries.Select(dict => dict.Count).DefaultIfEmpty(0).Max();

                                for (int i = 1; i <= groupRoleCount; i++)
                                {
                                    worksheet.Cell(1, columnIndex).Value = $"GroupReference{i}";
                                    columnIndex++;
                                    worksheet.Cell(1, columnIndex).Value = $"GroupRole{i}";
                                    columnIndex++;
                                }
                            }
                        }
                        else if (property.Name != "SendVerification")
                        {
                            worksheet.Cell(1, columnIndex).Value = property.Name;
                            columnIndex++;
                        }
                    }
                }

                // Write records
                var rowIndex = 2;
                foreach (var record in records)
                {
                    // The column index restarts at 1 for each record and moves in the same
                    // property order and branch structure as the header loop. A branch that writes
                    // a different number of cells than its header branch would shift every later
                    // column.
                    columnIndex = 1;
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null || property.Name == "GroupRoleDictionary")
                        {
                            var value = property.GetValue(record);
 
                            if (property.PropertyType == typeof(TranslatedProperty))
                            {
                                var translations = value as TranslatedProperty;

                                foreach (var language in languages)
                                {
                                    // A missing translation, or a null TranslatedProperty, still
                                    // takes its column as an empty string so the columns after it
                                    // keep their position.
                                    worksheet.Cell(rowIndex, columnIndex).Value = translations != null && translations.ContainsKey(language.Name) ? translations[language.Name] : string.Empty;
                                    columnIndex++;
                                }
                            }
                            else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                            {
                                var customPropertyValues = value as List<UserCustomPropertyValue> ?? new List<UserCustomPropertyValue>();

                                //Add in user custom properties for each user
                                foreach (var customProperty in customProperties)
                                {
                                    // Values are matched to the organisation's custom property
                                    // definitions by CustomPropertyId. Stored values for
                                    // properties not in that list are not exported, and every
                                    // defined property takes one cell per language even when the
                                    // user has no value.
                                    var customPropertyValue = customPropertyValues.FirstOrDefault(p => p.CustomPropertyId == customProperty.CustomPropertyId);

                                    foreach (var language in languages)
                                    {
                                        worksheet.Cell(rowIndex, columnIndex).Value = customPropertyValue != null && customPropertyValue.Value != null && customPropertyValue.Value.ContainsKey(language.Name) ? customPropertyValue.Value[language.Name] : string.Empty;
                                        columnIndex++;
                                    }
                                }
                            }
                            else if (property.PropertyType == typeof(List<UserExternalAuthentication>) && externalAuthentications != null)
                            {
                                var externalAuthenticationValues = value as List<UserExternalAuthentication> ?? new List<UserExternalAuthentication>();
                                foreach (var externalAuthentication in externalAuthentications.Where(ea => !ea.Default))
                                {
                                    // Each provider's cell holds the user's SSO identifier for the
                                    // matching TechnicalProfileId, or is left empty.
                                    var externalAuthenticationValue = externalAuthenticationValues.FirstOrDefault(p => p.TechnicalProfileId == externalAuthentication.TechnicalProfileId);
                                    worksheet.Cell(rowIndex, columnIndex).Value = externalAuthenticationValue != null && externalAuthenticationValue.SSOIdentifier != null ? externalAuthenticationValue.SSOIdentifier : string.Empty;
                                    columnIndex++;
                                }
                            }
                            else if(property.Name == "GroupRoleDictionary")
                            {
                                var dict = value as Dictionary<string, string>;

                                if (dict != null)
                                {
                                    // Pairs are written in the dictionary's enumeration order as
                                    // key, role, key, role, starting at the first group column. A
                                    // user with fewer pairs than the widest user ends early, and
                                    // the columnIndex left unfilled lines up with the empty cells
                                    // described above.
                                    foreach (var item in dict)
                                    {
                                        worksheet.Cell(rowIndex, columnIndex).Value = item.Key;
                                        columnIndex++;
                                        worksheet.Cell(rowIndex, columnIndex).Value = item.Value;
                                        columnIndex++;
                                    }
                                }
                            }
                            else if(property.Name == "SendVerification")
                            {
                                continue;
                            }
                            else
                            {
                                // Every remaining property is written as trimmed text through
                                // ToString. A null value becomes an empty cell.
                                worksheet.Cell(rowIndex, columnIndex).Value = value?.ToString().Trim() ?? string.Empty;
                                columnIndex++;
                            }
                        }
                    }
                    rowIndex++;
                }

                // Auto-fit columns
                worksheet.Columns().AdjustToContents();

                // Return the file as a byte array
                using (var stream = new MemoryStream())
                {
                    // The workbook is saved into memory and copied out, so no file is written and
                    // both the workbook and the stream are disposed once the bytes are returned.
                    workbook.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }
        /// <summary>
        /// Builds an empty workbook whose header row is laid out the way
        /// ValidateImportRecordsFromStream expects for GroupRecord or UserRecord. Mandatory headers
        /// are highlighted and tips are added as cell comments. For any other type the sheet has no
        /// headers. Both ids are parsed with Guid.Parse, so a malformed value throws.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId) where T : IImportRecord, new()
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add(typeof(T).Name + " Import Template");

                var properties = typeof(T).GetProperties();

                var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));

                var userStatuses = await _userStatusDataService.GetUserStatuses(Guid.Parse(organisationId));

                var externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(Guid.Parse(tenantId));

                var columnIndex = 1;
                // This is the style object given to each mandatory header cell: bold, with a light
                // yellow fill.
                var mandatoryStyle = workbook.Style;

                mandatoryStyle.Font.Bold = true;
                mandatoryStyle.Fill.BackgroundColor = XLColor.LightYellow;

                if (typeof(T) == typeof(GroupRecord))
                {
                    // Write headers
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                        {
                            var isMandatory = property.GetCustomAttribute<RequiredAttribute>() != null;
                            if (property.PropertyType == typeof(TranslatedProperty))
                            {
                                foreach (var language in languages)
                                {
                                    var cell = worksheet.Cell(1, columnIndex);
                                    cell.Value = property.Name + "(" + language.Name + ")";
                                    // For a required translated property, only the
                                    // default-language column is marked mandatory, which matches
                                    // ValidateRecord. That check insists on a value only for the
                                    // default language.
                                    if (isMandatory && language.Default)
                                    {
                                        cell.Style = mandatoryStyle;
                                        // The HasComment guard keeps a second comment from being
                                        // added to a cell that already has one.
                                        if (!cell.HasComment) cell.CreateComment().AddText("Mandatory field for default language");
                                    }
                                    columnIndex++;
                                }
                            }
                            else
                            {
                                var cell = worksheet.Cell(1, columnIndex);
                                cell.Value = property.Name;
                                if (isMandatory)
                                {
                                    cell.Style = mandatoryStyle;
                                    if (!cell.HasComment) cell.CreateComment().AddText("Mandatory field");
                                }
                                columnIndex++;
                            }
                        }
                    }
                }

                if(typeof(T) == typeof(UserRecord))
                {
                    var customProperties = await _customPropertyService.GetUserCustomProperties(Guid.Parse(organisationId));

                    // Write headers
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                        {
                            var isMandatory = property.GetCustomAttribute<RequiredAttribute>() != null;
                            var hasValidationRegex = property.GetCustomAttribute<RegularExpressionAttribute>() != null;
                            if (property.PropertyType == typeof(TranslatedProperty))
                            {
                                foreach (var language in languages)
                                {
                                    var cell = worksheet.Cell(1, columnIndex);
                                    cell.Value = property.Name + "(" + language.Name + ")";
                                    if (isMandatory && language.Default)
                                    {
                                        cell.Style = mandatoryStyle;
                                        if (!cell.HasComment) cell.CreateComment().AddText("Mandatory field for default language");
                                    }
                                    columnIndex++;
                                }
                            }
                            else if(property.PropertyType == typeof(List<UserCustomPropertyValue>))
                            {
                                //Add in custom properties from the org
                                if (customProperties != null && customProperties.Count > 0)
                                {
                                    foreach (var customProperty in customProperties)
                                    {
                                        foreach (var language in languages)
                                        {
                                            var cell = worksheet.Cell(1, columnIndex);
                                            cell.Value = customProperty.Reference + "(" + language.Name + ")";
                                            // A custom property is highlighted only when it is
                                            // mandatory for everyone. Mandatory properties tied to
                                            // a role are left plain, because whether they apply
                                            // depends on the MainRole entered for each row.
                                            if (language.Default && customProperty.Mandatory && !customProperty.RoleId.HasValue)
                                            {
                                                cell.Style = mandatoryStyle;
                                                if (!cell.HasComment) cell.CreateComment().AddText("Mandatory custom property for default language");
                                            }
                                            columnIndex++;
                                        }
                                    }
                                }
                            }
                            else if (property.PropertyType == typeof(List<UserExternalAuthentication>))
                            {
                                if (externalAuthentications != null && externalAuthentications.Count > 0)
                                {
                                    var externalAuthenticationHeaders = externalAuthentications
                                        .Where(ea => !ea.Default);

                                    foreach (var externalAuthentication in externalAuthenticationHeaders)
                                    {
                                        worksheet.Cell(1, columnIndex).Value = externalAuthentication.Name + " (SSO Identifier)";
                                        columnIndex++;
                                    }
                                }
                            }
                            else if (property.Name == "UserStatusName" && userStatuses.Count() == 0)
                            {
                                continue;
                            }
                            else
                            {
                                var cell = worksheet.Cell(1, columnIndex);
                                cell.Value = property.Name;
                                // These hint comments are added before the mandatory check. A
                                // property that has a hint and is also required keeps only the
                                // hint, because the mandatory comment is skipped when the cell
                                // already has a comment, although it still gets the highlight.
                                if (property.Name == "UserIdentifier" && !cell.HasComment)
                                {
                                    cell.CreateComment().AddText("Only use this column if you want to update an existing user.");
                                }

                                if (property.Name == "Reference" && !cell.HasComment)
                                {
                                    cell.CreateComment().AddText("Used as an SSO Identifier");
                                }

                                if (property.Name == "SendVerification" && !cell.HasComment)
                                {
                                    cell.CreateComment().AddText("Default is false. Set this to true if you want verification email sending.");
                                }

                                if (isMandatory)
                                {
                                    cell.Style = mandatoryStyle;
                                    if (!cell.HasComment) cell.CreateComment().AddText("Mandatory field");
                                }
                                columnIndex++;
                            }
                        }
                    }

                    // Only one group column is added, with no GroupRole1 column. Header checking
                    // accepts any contiguous run of GroupReferenceN columns, and reading a row
                    // treats a missing GroupRoleN column as no role, so users can add more pairs
                    // by hand.
                    worksheet.Cell(1, columnIndex).Value = "GroupReference1";
                    columnIndex++;
                }
                
                // Auto-fit columns
                worksheet.Columns().AdjustToContents();

                // Return the file as a byte array
                using (var stream = new MemoryStream())
                {
                    workbook.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Prepares group records that come from an integration rather than a spreadsheet, and then
        /// imports them. For each one it resolves OrganisationId, an existing GroupId and the
        /// GroupTypeId from references, without calling ValidateRecord, then hands the whole list
        /// to ImportRecords.
        /// </summary>
        public async Task<ImportReturnResult> ImportIntegrationOrganisations(List<GroupRecord> groupIntegrationModels, string tenantId, string authToken, string defaultLocalizationKey)
        {
            foreach(var groupIntegrationModel in groupIntegrationModels)
            {
                var lookedUpOrganisationId =  await _organisationDataService.GetOrganisationIdByReferenceAsync(groupIntegrationModel.OrgReference);

                // An organisation reference that does not resolve stops the entire batch with an
                // exception, before anything is imported. Models earlier in the list have already
                // been changed in place by then.
                if (lookedUpOrganisationId.HasValue && lookedUpOrganisationId != Guid.Empty)
                {
                   groupIntegrationModel.OrganisationId = (Guid)lookedUpOrganisationId;
                    _logger.LogInformation($"ImportIntegrationOrganisations: Found organisation with id {lookedUpOrganisationId} for group {groupIntegrationModel.GroupIdentifier}");
                }
            else
                {
                    _logger.LogError($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");
                    throw new Exception($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");
                }

                // When the identifier matches an existing group, GroupId is set so that
                // ImportGroupObject updates that group instead of creating a new one. An unmatched
                // identifier leaves GroupId untouched, which leads to a create.
                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupIdentifier))
                {
                    var lookedUpGroupId = await _groupDataService.GetGroupIdByReferenceAsync(groupIntegrationModel.GroupIdentifier);

                    if (lookedUpGroupId.HasValue && lookedUpGroupId != Guid.Empty)
                    {
                        groupIntegrationModel.GroupId = lookedUpGroupId;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Group with id {lookedUpGroupId} was found with identifier {groupIntegrationModel.GroupIdentifier}");
                    }
                }

                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupTypeName))
                {
                    // The cast cannot fail here, because the organisation lookup above either
                    // produced a non-empty id or threw.
                    var lookedUpGroupType = await _groupTypeDataService.GetGroupTypeByReferenceAndOrg(groupIntegrationModel.GroupTypeName, (Guid)lookedUpOrganisationId);
                    if (lookedUpGroupType != null)
                    {
                        groupIntegrationModel.GroupTypeId = lookedUpGroupType.GroupTypeId;
                        // GroupTypeName is replaced by the type's name in the given localisation
                        // key. If the type has no entry for that key, FirstOrDefault yields a
                        // default pair and GroupTypeName becomes null, while GroupTypeId stays
                        // set.
                        var nameEntry = lookedUpGroupType.Name.FirstOrDefault(x => x.Key == defaultLocalizationKey);
                        groupIntegrationModel.GroupTypeName = nameEntry.Value;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Group type named {nameEntry} has been found with groupTypeId {groupIntegrationModel.GroupTypeId}");
                    }
                }
            }

            

            return await ImportRecords<GroupRecord>(groupIntegrationModels, tenantId, authToken);
        }

        /// <summary>
        /// Thin pass-through to the role service, so callers of this service can resolve role
        /// references without their own dependency on it.
        /// </summary>
        public async Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId)
        {
            return await _roleDataService.GetRolesByReferences(references, organisationId);
        }

        public async Task<Dictionary<string, Group>> GetGroupsByReferences(List<string> references)
        {
            return await _groupDataService.GetGroupsByReferencesAsync(references);
        }

        /// <summary>
        /// Finds the existing user that an import row refers to, stores it in userRecord.User so
        /// that ImportUserObject updates that user, and adds an Information or Warning message.
        /// When existingUsers is supplied, as in batch validation, lookups read only from that
        /// pre-fetched dictionary. When it is null, the user service is queried directly.
        /// </summary>
        public async Task SetExistingUser<T>(UserRecord userRecord, Dictionary<string, User> existingUsers, ValidationResult<T> validationResult) where T : IImportRecord
        {
            // A row without an Email returns here before any lookup. A row with only a
            // UserIdentifier therefore never matches an existing user, and no message is added for
            // it.
            if (userRecord.Email == null)
            {
                return;
            }

            // With the dictionary, only the email key is tried at this step. Without it, the
            // service is asked by UserIdentifier first and then by Email, and either hit produces
            // the same Email message below.
            var existingUser = existingUsers != null
            ? existingUsers.TryGetValue(userRecord.Email, out var emailUser) ? emailUser : null
            : await _userDataService.GetUserByIdentifier(userRecord.UserIdentifier)
              ?? await _userDataService.GetUserByIdentifier(userRecord.Email);

            if (existingUser != null)
            {
                userRecord.User = existingUser;
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Information",
                    Message = "Email: A user with this email exists. This will update the existing user."
                });
                return;
            }

            // The identifier step runs only after the email lookup found nothing. It overwrites
            // userRecord.User, possibly with null, and the Warning tells the user that the row
            // will create a new user.
            if (userRecord.UserIdentifier != null && existingUser == null)
            {
                existingUser = existingUsers != null
                    ? existingUsers.TryGetValue(userRecord.UserIdentifier, out var idUser) ? idUser : null
                    : !string.IsNullOrEmpty(userRecord.UserIdentifier) ? await _userDataService.GetUserByIdentifier(userRecord.UserIdentifier) : null;

                userRecord.User = existingUser;

                if (existingUser != null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = "UserIdentifier: A user with this identifier exists. This will update the existing user."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = "UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user."
                    });
                }
            }
        }


        /// <summary>
        /// Returns the id of the organisation's user status that has any translation exactly equal
        /// to name, using an ordinal, case-sensitive comparison. Guid.Empty is returned when the
        /// organisation id does not parse, when the organisation has no statuses, or when nothing
        /// matches.
        /// </summary>
        public async Task<Guid> GetUserStatusIdByName(string name, string organisationId)
        {
            if (Guid.TryParse(organisationId, out Guid organisationIdValue))
            {
                var userStatuses = await _userStatusDataService.GetUserStatuses(organisationIdValue);

                if (userStatuses == null || !userStatuses.Any())
                    return Guid.Empty;

                var userStatus = userStatuses.FirstOrDefault(x => x.Name.Any(kvp => kvp.Value == name));

                if (userStatus == null)
                    return Guid.Empty;

                return userStatus.UserStatusId;
            }

            return Guid.Empty; 
        }

        /// <summary>
        /// Maps group references to role references and returns Group objects paired with role ids.
        /// A pair is added only when both its group and its role resolve. Unknown groups or roles
        /// are dropped silently rather than reported.
        /// </summary>
        public async Task<Dictionary<Group, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string tenantId)
        {
            var dict = new Dictionary<Group, Guid?>();

            // The parse result is ignored, so a malformed tenantId turns into Guid.Empty and is
            // still passed to the role lookup.
            Guid.TryParse(tenantId, out Guid tenantIdValue);

            var roles = await _roleDataService.GetRoles(tenantIdValue);

            var groups = await _groupDataService.GetGroupsByReferencesAsync(groupToRoleIdentifiers.Select(x => x.Key).ToList());

            if (groups == null || !groups.Any())
                return dict;

            foreach (var groupToRole in groupToRoleIdentifiers)
            {
                if (roles != null && roles.Any())
                {
                    // The groups dictionary is keyed by reference, so this scan finds the group
                    // loaded for this exact key. A default pair, with a null Value, means the
                    // reference was not found.
                    var group = groups.FirstOrDefault(x => x.Key == groupToRole.Key);

                    if (group.Value != null)
                    {
                        var role = roles.FirstOrDefault(x => x.Reference == groupToRole.Value);

                        if (role != null){
                            dict.Add(group.Value, role.RoleId);
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Lists the header texts a valid upload must contain, using the same naming as the export
        /// and the template. Optional columns such as UserStatusName and SendVerification are left
        /// out, so their absence is not an error. Extra columns in the sheet are never rejected,
        /// because the caller only checks for missing headers.
        /// </summary>
        List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty>? customProperties, List<UserStatus> userStatuses, List<ExternalAuthentication>? externalAuthentications, List<string> actualHeaders)
        {
            var headers = new List<string>();

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            headers.Add(property.Name + "(" + language.Name + ")");
                        }
                    }
                    else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        // No null check is made here. The caller passes the list built in
                        // ValidateImportRecordsFromStream, which is always an empty list rather
                        // than null.
                        foreach(var customProperty in customProperties)
                        {
                            foreach (var language in languages)
                            {
                                headers.Add(customProperty.Reference + "(" + language.Name + ")");
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(List<UserExternalAuthentication>))
                    {
                        if (externalAuthentications != null)
                        {
                            var externalAuthenticationHeaders = externalAuthentications
                                .Where(ea => !ea.Default);

                            foreach (var externalAuthentication in externalAuthenticationHeaders)
                            {
                                headers.Add(externalAuthentication.Name + " (SSO Identifier)");
                            }
                        }
                    }
                    else if (property.Name == "UserExternalAuthentications" || property.Name == "SendVerification")
                    {
                        continue;
                    }
                    else if(property.Name == "UserStatusName")
                    {
                        continue;
                    }
                    else
                    {
                        headers.Add(property.Name);
                    }
                }
            }

            // Group columns are counted from the sheet itself and go only as far as the first gap.
            // With GroupReference1, GroupReference2 and GroupReference4 present, only 1 and 2 are
            // added. Because they are taken from the actual headers, they can never show up as
            // missing.
            var i = 1;
            while (true)
            {
                var groupRef = $"GroupReference{i}";
                if (!actualHeaders.Contains(groupRef))
                    break;

                headers.Add(groupRef);
                i++;
            }

            return headers;
        }

        /// <summary>
        /// Validates all records against data loaded once up front rather than per row:
        /// organisations by reference, the organisation's roles, groups, and existing users. It
        /// then runs ValidateRecord for every record at once and returns the results in the same
        /// order as the input.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(
                                                        IEnumerable<T> records,
                                                        List<LocalizationModel> languages,
                                                        List<UserCustomProperty> customProperties,
                                                        List<UserStatus> userStatuses,
                                                        string organisationId
                                                    ) where T : IImportRecord
        {
            // References are de-duplicated and blanks are dropped, so the organisation service is
            // called once for the whole upload.
            var organisationReferences = records
                .Select(r => r.GetOrganisationReference())
                .Where(reference => !string.IsNullOrWhiteSpace(reference))
                .Distinct()
                .ToList();
            var organisations = new Dictionary<string, Organisation>();
            if (organisationReferences.Any())
            {
                organisations = await _organisationDataService
                    .GetOrganisationsByReferencesAsync(organisationReferences);
            }

            // Role references from MainRole and from every group slot are collected together and
            // trimmed. Without an organisation id no roles are loaded, so every role check in
            // ValidateUserRecord reports an error.
            var roleReferences = records.OfType<UserRecord>()
                        .Select(u => u.MainRole)
                        .Concat(records.OfType<UserRecord>().SelectMany(u => u.GroupRoleDictionary.Values))
                        .Where(reference => !string.IsNullOrWhiteSpace(reference))
                        .Select(reference => reference.Trim())
                        .Distinct()
                        .ToList();
            var rolesInOrg = new List<Role>();
            if (organisationId != null)
            {
                rolesInOrg = await _roleDataService.GetRolesByReferences(roleReferences, organisationId);
            }

            // Group keys include the missing-group sentinel when a row had a blank group slot. It
            // is sent along with the real references, but ValidateUserRecord never treats it as a
            // group.
            var groupReferences = records.OfType<UserRecord>()
                        .SelectMany(u => u.GroupRoleDictionary.Keys)
                        .Select(reference => reference.Trim())
                        .Distinct()
                        .ToList();
            var groups = await _groupDataService
                .GetGroupsByReferencesAsync(groupReferences);

            // Emails and identifiers are fetched in one batch. An empty dictionary, rather than
            // null, is passed on, so SetExistingUser always uses the dictionary path and never
            // queries the user service per row.
            var allUsersInRecords = records.OfType<UserRecord>()
                        .Select(u => u.Email?.Trim())
                        .Concat(records.OfType<UserRecord>().Select(u => u.UserIdentifier?.Trim()))
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Distinct()
                        .ToList();

            Dictionary<string, User>? existingUsers = null;

            if (allUsersInRecords.Any())
            {
                existingUsers = await _userDataService
                        .GetUsersByIdentifiers(allUsersInRecords);
            }
            else
            {
                existingUsers = new Dictionary<string, User>();
            }

            // At most 20 validations run at the same time. Group records still call the group and
            // group-type services from inside ValidateRecord, so this cap bounds those concurrent
            // calls.
            var semaphore = new SemaphoreSlim(20);

            // Task.WhenAll returns results in the order the tasks were created, so result N
            // belongs to record N even though they finish out of order.
            var validationResults = await Task.WhenAll(records.Select(async record =>
            {
                await semaphore.WaitAsync();
                try
                {
                    return await ValidateRecord(record, languages, organisations, existingUsers, rolesInOrg, groups, userStatuses, customProperties);
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            return validationResults.ToList();
        }

        /// <summary>
        /// Builds the ValidationResult for one record: it resolves the organisation, checks
        /// required translations in the default language, runs the user or group checks, and then
        /// applies data-annotation attributes. It also writes resolved ids onto the record. Any
        /// exception is logged and turned into one generic error, and messages added before the
        /// failure are kept.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateRecord<T>(
                                                    T record,
                                                    List<LocalizationModel> languages,
                                                    Dictionary<string, Organisation>? organisations,
                                                    Dictionary<string, User> existingUsers,
                                                    List<Role> rolesInOrg,
                                                    Dictionary<string, Group> groups,
                                                    List<UserStatus> userStatuses,
                                                    List<UserCustomProperty> customProperties
                                                    ) where T : IImportRecord
        {
            var validationResult = new ValidationResult<T>
            {
                ImportObject = record,
                Messages = new List<ValidationMessage>()
            };

            try
            {
                var organisationReference = record.GetOrganisationReference();

                if (!string.IsNullOrWhiteSpace(organisationReference))
                {
                    if (organisations == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = "OrgReference: No organisation can be found with this reference."
                        });
                    }
                    else if (organisations.TryGetValue(organisationReference, out var organisation))
                    {
                        // OrganisationId is set by reflection so the same code serves every record
                        // type. A type without that property is skipped without error.
                        record.GetType().GetProperty("OrganisationId")?.SetValue(record, organisation.OrganisationId);
                    }
                    else
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = "OrgReference: No organisation can be found with this reference."
                        });
                    }
                }

                var properties = typeof(T).GetProperties();

                // Check for the TranslatedProperty type
                var translatedProperties = properties.Where(p => p.PropertyType == typeof(TranslatedProperty));

                // A required translated property only has to be filled in for the default
                // language. For example, FirstName with an English default and a second language
                // passes with only the English cell filled.
                foreach (var property in translatedProperties)
                {
                    // Check if the property is required (has the RequiredAttribute)
                    var isRequired = property.GetCustomAttributes(typeof(RequiredAttribute), false).Any();

                    if (isRequired)
                    {
                        TranslatedProperty translatedProperty = (TranslatedProperty)property.GetValue(record);

                        foreach (var language in languages)
                        {
                            if (language.Default)
                            {
                                // Records built from a sheet always carry a non-null
                                // TranslatedProperty, because HandleTranslatedProperty always
                                // assigns one. A null value from another source would throw here
                                // and end up as the generic error below.
                                if (!translatedProperty.ContainsKey(language.Name) || string.IsNullOrEmpty(translatedProperty[language.Name]))
                                {
                                    validationResult.Messages.Add(new ValidationMessage
                                    {
                                        MessageType = "Error",
                                        Message = $"{property.Name} is required for language: {language.Name}"
                                    });
                                }
                            }
                        }
                    }
                }

                // User and group checks run after the organisation is resolved.
                // ValidateGroupRecord depends on this, because it loads group types by the
                // OrganisationId set above.
                if (record is UserRecord userRecord)
                {
                   await ValidateUserRecord(validationResult, userRecord, languages, existingUsers, rolesInOrg, groups, userStatuses, customProperties);
                }

                if (record is GroupRecord groupRecord)
                {
                    await ValidateGroupRecord(validationResult, groupRecord, languages);
                }

                //Generic validation using Data Anotations attributes (eg. [Required], RegularExpression))
                var context = new ValidationContext(record);
                var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();

                // Passing true checks all properties' attributes, such as RegularExpression, not
                // only Required. Each failure adds its own Error message, so one field can produce
                // both a custom message above and an attribute message here.
                Validator.TryValidateObject(record, context, results, true);

                foreach (var result in results)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = result.ErrorMessage
                    });
                }

            }
            catch (Exception e)
            {
                // Only a generic message reaches the user, and the exception detail goes to the
                // log.
                _logger.LogError(e, "An error occurred during import validation.");

                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "An unexpected error occurred during validation. Please try again."
                });
            }

            return validationResult;

        }

        /// <summary>
        /// Runs the user-specific checks and resolves references onto userRecord: the existing
        /// User, RoleId from MainRole, GroupRoleIdDictionary from group slots, and UserStatusId. It
        /// then checks custom property values. The order matters: custom property role checks
        /// compare against the RoleId set here from MainRole.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult, 
                                                                    UserRecord userRecord,
                                                                    List<LocalizationModel> languages,
                                                                    Dictionary<string,User> existingUsers,
                                                                    List<Role> rolesInOrg,
                                                                    Dictionary<string, Group> groups,
                                                                    List<UserStatus> userStatuses,
                                                                    List<UserCustomProperty> customProperties
                                                                ) where T : IImportRecord
        {

            // 1) Determine if User Exists
            await SetExistingUser(userRecord, existingUsers, validationResult);

            // Each language's first and last name may be at most 64 characters. Each language that
            // is too long gets its own message.
            ValidateTranslatedPropertyLength(userRecord.FirstName, "FirstName", 64, validationResult);
            ValidateTranslatedPropertyLength(userRecord.LastName, "LastName", 64, validationResult);

            // 2) Main Role Check
            var matchedMainRole = rolesInOrg.FirstOrDefault(x => x.Reference == userRecord.MainRole);

            // MainRole must match a role reference in the organisation exactly. On a miss RoleId
            // is left untouched, so the record will fail validation but keeps its default role id.
            if (matchedMainRole != null)
            {
                userRecord.RoleId = matchedMainRole.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"MainRole: The role '{userRecord.MainRole}' does not exist in the organisation." 
                });
            }

            // 3) Group-Role Checks
            foreach (var groupRoleReference in userRecord.GroupRoleDictionary)
            {
                var groupReference = groupRoleReference.Key.Trim();
                var roleReference = groupRoleReference.Value?.Trim();
                Guid? roleId = null;

                // A sentinel key with a role means a GroupRole cell was filled next to an empty
                // GroupReference cell. A sentinel with no role is just an empty slot and passes
                // silently.
                if (!string.IsNullOrEmpty(roleReference) && groupReference == missingGroupReferenceKey)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "GroupRole: A role is specified without a corresponding group reference."
                    });
                }

                // A blank role is allowed and leaves roleId null, meaning membership in the group
                // with no group role. A role that is given but unknown is reported and also leaves
                // roleId null.
                if (!string.IsNullOrEmpty(roleReference))
                {
                    roleId = rolesInOrg.FirstOrDefault(x => x.Reference == roleReference)?.RoleId;

                    if (roleId == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"GroupRole: Role with reference {roleReference} doesn't exist or doesn't belong to the user's organisation."
                        });
                    }
                }

                // The group is still added when its role was unknown. The record is already in
                // error, so it will not be imported as it stands.
                if (groups.TryGetValue(groupReference, out var group))
                {
                    userRecord.GroupRoleIdDictionary[group] = roleId;
                }
                else
                {
                    // The sentinel never resolves to a group and is skipped here, because its only
                    // error case was handled above.
                    if (groupReference != missingGroupReferenceKey)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"GroupReference: Group with reference {groupReference} doesn't exist."
                        });
                    }
                }
            }

            // The status name is trimmed and compared with every translation of each status. A
            // blank status cell leaves UserStatusName null, so the status stays unset without an
            // error.
            if(userRecord.UserStatusName != null)
            {
                var matchUserStatus = userStatuses.FirstOrDefault(us => us.Name.Any(kvp => kvp.Value == userRecord.UserStatusName.Trim()));

                if(matchUserStatus != null)
                {
                    userRecord.UserStatusId = matchUserStatus.UserStatusId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"UserStatus: The user status '{userRecord.UserStatusName}' does not exist."
                    });
                }
            }

            // Custom properties are validated only when the row supplied at least one value. A row
            // with every custom property cell blank therefore skips the mandatory check below.
            if (userRecord.CustomProperties != null && (userRecord.CustomProperties.Count() > 0))
            {
                ValidateCustomProperties(validationResult, userRecord, customProperties, languages);
            }

            return validationResult;
        }

        /// <summary>
        /// Checks each supplied custom property value against its definition: role availability,
        /// the 250-character limit per language, and the property's regular expression. It then
        /// checks that every mandatory property visible to the user's main role has a value in the
        /// default language.
        /// </summary>
        private void ValidateCustomProperties<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<UserCustomProperty> customProperties, List<LocalizationModel> languages) where T : IImportRecord
        {
            foreach (var customPropertyValue in userRecord.CustomProperties)
            {
                // A property tied to a role may only be filled for users whose MainRole resolved
                // to that role. userRecord.RoleId must therefore already hold the resolved main
                // role.
                if (customPropertyValue.RoleId != null && userRecord.RoleId != customPropertyValue.RoleId)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"Custom Property: The custom property '{customPropertyValue.Reference}' is not available on this users organisation role"
                    });
                }

                foreach (var value in customPropertyValue.Value.Values)
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > 250)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"Custom Property: The value '{value}' for custom property '{customPropertyValue.Reference}' exceeds the 250 character limit."
                        });
                    }

                    if (!string.IsNullOrEmpty(customPropertyValue.ValidationRegex))
                    {
                        // The pattern is compiled again for each language value. Empty values are
                        // never tested against it.
                        var regex = new Regex(customPropertyValue.ValidationRegex);
                        if (!string.IsNullOrEmpty(value) && !regex.IsMatch(value))
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = $"Custom Property: The value '{value}' for custom property '{customPropertyValue.Reference}' does not match the required format."
                            });
                        }
                    }
                }
            }

            // A mandatory property is visible when it has no role, or when its role equals the
            // user's main role. A property mandatory for another role is not required for this
            // user.
            var mandatoryPropertiesIcanSee = customProperties
                                            .Where(cp => cp.Mandatory && (cp.RoleId == null || cp.RoleId == userRecord.RoleId))
                                            .ToList();

            if (mandatoryPropertiesIcanSee.Any())
            {
                // ValidateHeaders has already required a default language before any record is
                // validated, so this name is set on the spreadsheet path.
                var defaultLanguage = languages.FirstOrDefault(x => x.Default)?.Name;

                foreach (var mandatoryProperty in mandatoryPropertiesIcanSee)
                {
                    // A value counts only when it has a non-empty entry in the default language. A
                    // value given only in another language still leaves the mandatory property
                    // reported as missing.
                    var matchingCustomPropertyValue = userRecord.CustomProperties.FirstOrDefault(up => up.CustomPropertyId == mandatoryProperty.CustomPropertyId && (mandatoryProperty.RoleId == null || mandatoryProperty.RoleId == userRecord.RoleId) && up.Value.TryGetValue(defaultLanguage, out string value) && !string.IsNullOrEmpty(value));

                    if (matchingCustomPropertyValue == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"Custom Property: The custom property '{mandatoryProperty.Reference}' is mandatory. Please add a value for your default language."
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first worksheet with ExcelDataReader without header handling, then turns its
        /// first row into column names and removes that row. An empty table is returned both for an
        /// empty sheet and when any header cell is blank, and the caller reports both the same way.
        /// </summary>
        private DataTable GetExcelWorksheet(Stream stream)
        {
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                // UseHeaderRow is false so that blank header cells can be detected here. With it
                // on, the reader would replace them with its own names.
                var resultTable = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = false
                    }
                }).Tables[0];

                if (resultTable.Rows.Count == 0)
                {
                    return new DataTable();
                }

                var headerRow = resultTable.Rows[0];
                var headers = new List<string>();

                for (int i = 0; i < resultTable.Columns.Count; i++)
                {
                    // Take the header from the first row
                    var columnHeader = headerRow[i]?.ToString() ?? $"Column{i}";
                    // Blank cells come back as DBNull, whose ToString is empty, so a single blank
                    // header anywhere in the used range rejects the whole sheet. The Column
                    // fallback applies only to a null value.
                    if (string.IsNullOrEmpty(columnHeader))
                    {
                        return new DataTable();
                    }
                    else
                    {
                        headers.Add(columnHeader);
                    }
                }

                // Remove the first row (since it was used as headers)
                resultTable.Rows.RemoveAt(0);

                // Assign the headers to the DataTable columns
                for (int i = 0; i < resultTable.Columns.Count; i++)
                {
                    // Renaming happens after the header row is removed, so the table's columns can
                    // be looked up by header text, as ProcessDataRow and HandleUserRecordGroups
                    // do.
                    resultTable.Columns[i].ColumnName = headers[i];
                }

                return resultTable;
            }
        }

        /// <summary>
        /// Adds one error for each language whose non-empty value is longer than maxLength
        /// characters. A null property adds nothing.
        /// </summary>
        private static void ValidateTranslatedPropertyLength<T>(TranslatedProperty property, string propertyName, int maxLength, ValidationResult<T> validationResult) where T : IImportRecord
        {
            if (property != null)
            { 
                foreach (var (language, value) in property)
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > maxLength)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"{propertyName} in language '{language}' cannot exceed {maxLength} characters."
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Checks the sheet as a whole before any row is read: the tenant must have a default
        /// language, and every expected header must be present. On failure it adds a single error
        /// result to validationResults and returns false.
        /// </summary>
        private bool ValidateHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty> validateCustomProperties, List<string> actualHeaders, List<UserStatus> userStatuses, List<ExternalAuthentication> externalAuthentications, List<ValidationResult<T>> validationResults) where T : IImportRecord
        {

            // This is also true when the tenant has no languages at all. Later code that looks up
            // the default language by name relies on this check having passed.
            if (languages.All(l => !l.Default))
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
                    {
                        new ValidationMessage { MessageType = "Error", Message = "At least one language must be set as default." }
                    }
                });

                return false;
            }

            var expectedHeaders = GetExpectedHeaders<T>(properties, languages, validateCustomProperties, userStatuses, externalAuthentications, actualHeaders);

            // The comparison is exact and case-sensitive. A sheet whose header reads
            // "firstname(<language name>)" instead of "FirstName(<language name>)" is reported as
            // missing FirstName(<language name>), and the extra column is ignored.
            var missingHeaders = expectedHeaders.Except(actualHeaders).ToList();

            if (missingHeaders.Any())
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
                    {
                        new ValidationMessage { MessageType = "Error", Message = "The Excel spreadsheet is missing the following expected headers: " + string.Join(", ", missingHeaders) }
                    }
                });

                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills one record from one row by choosing a handler from each non-ignored property's
        /// type. Columns are found by the same names the template and export write, and cells whose
        /// column is absent leave the property at its default.
        /// </summary>
        private void ProcessDataRow<T>(T record, DataRow dataRow, PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty> customPropertyValues, List<ExternalAuthentication> externalAuthentications)
        {
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        HandleTranslatedProperty(record, property, dataRow, languages);
                    }
                    else if(property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        HandleUserCustomPropertyValue(record, property, dataRow, languages, customPropertyValues);
                    }
                    else if(property.PropertyType == typeof(List<UserExternalAuthentication>) && externalAuthentications != null)
                    {
                        HandleUserExternalAuthenticationValue(record, property, dataRow, externalAuthentications);
                    }
                    else
                    {
                        HandleStandardProperty(record, property, dataRow);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new TranslatedProperty holding only the languages whose cell is present and
        /// non-empty, and always assigns it, so the property is never null afterwards. Blank
        /// languages are left out rather than stored as empty strings.
        /// </summary>
        private void HandleTranslatedProperty<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel> languages)
        {
            var translatedProperty = new TranslatedProperty();

            foreach (var language in languages)
            {
                var columnName = property.Name + "(" + language.Name + ")";
                if (dataRow.Table.Columns.Contains(columnName))
                {
                    object value = dataRow[columnName];
                    if (value != null && value != DBNull.Value)
                    {
                        translatedProperty[language.Name] = value.ToString();
                    }
                }
            }

            property.SetValue(record, translatedProperty);
        }

        /// <summary>
        /// Builds the user's custom property values from the organisation's definitions. Each
        /// definition gets at most one entry, created only when at least one language cell for it
        /// is filled in, and the definition's metadata is copied onto it for later checks such as
        /// RoleId and ValidationRegex.
        /// </summary>
        private void HandleUserCustomPropertyValue<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel> languages, List<UserCustomProperty> customProperties)
        {
            var customPropertyValues = new List<UserCustomPropertyValue>();

            foreach (var propertyValue in customProperties)
            {
                foreach(var language in languages)
                {
                    var columnName = propertyValue.Reference + "(" + language.Name + ")";

                    if (dataRow.Table.Columns.Contains(columnName))
                    {
                        object value = dataRow[columnName];
                        if (value != null && value != DBNull.Value)
                        {
                            // The entry is looked up first so that several language columns of one
                            // property add to the same value's translations. The Contains check
                            // then keeps the entry from being added a second time.
                            var userCustomPropertyValue = customPropertyValues.FirstOrDefault(v => v.CustomPropertyId == propertyValue.CustomPropertyId) ?? new UserCustomPropertyValue() {
                                CustomPropertyId= propertyValue.CustomPropertyId,
                                RoleId = propertyValue.RoleId,
                                UserEditable = propertyValue.UserEditable,
                                UserMandatory = propertyValue.UserMandatory,
                                DataType = propertyValue.DataType,
                                ValidationRegex = propertyValue.ValidationRegex,
                                Default =  propertyValue.Default,
                                Mandatory = propertyValue.Mandatory,
                                Reference = propertyValue.Reference,
                                Name = propertyValue.Name,
                                Description = propertyValue.Description,
                                DateCreated = propertyValue.DateCreated,
                                DateUpdated = propertyValue.DateUpdated
                            };

                            userCustomPropertyValue.Value[language.Name] = value.ToString();
                            if (!customPropertyValues.Contains(userCustomPropertyValue))
                            {
                                customPropertyValues.Add(userCustomPropertyValue);
                            }
                        }
                    }
                }
            }

            property.SetValue(record, customPropertyValues);
        }

        /// <summary>
        /// Reads one SSO identifier per provider from its "&lt;name&gt; (SSO Identifier)" column.
        /// All providers are scanned, but the default provider has no such column in the template
        /// or export, so normally only non-default providers produce entries.
        /// </summary>
        private void HandleUserExternalAuthenticationValue<T>(T record, PropertyInfo property, DataRow dataRow, List<ExternalAuthentication> externalAuthentications)
        {
            var externalAuthenticationValues = new List<UserExternalAuthentication>();

            foreach (var externalAuthentication in externalAuthentications)
            {
                var columnName = externalAuthentication.Name + " (SSO Identifier)";
                if (dataRow.Table.Columns.Contains(columnName))
                {
                    object value = dataRow[columnName];
                    if (value != null && value != DBNull.Value)
                    {
                        var externalAuthenticationValue = new UserExternalAuthentication()
                        {
                            TechnicalProfileId = externalAuthentication.TechnicalProfileId,
                            SSOIdentifier = value.ToString()
                        };
                        externalAuthenticationValues.Add(externalAuthenticationValue);
                    }
                }
            }

            property.SetValue(record, externalAuthenticationValues);
        }
        /// <summary>
        /// Reads the column named exactly after the property and trims the text. Dates and booleans
        /// are parsed, and any other property receives the trimmed string. A blank cell, or a value
        /// that will not parse, leaves the property untouched.
        /// </summary>
        private void HandleStandardProperty<T>(T record, PropertyInfo property, DataRow dataRow)
        {
            var propertyName = property.Name;
            if (dataRow.Table.Columns.Contains(propertyName))
            {
                object value = dataRow[propertyName];
                if (value != null && value != DBNull.Value)
                {
                    var valueString = value.ToString().Trim();
                    if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                    {
                        // TryParse uses the current culture, so date cell text is read the same
                        // way it was formatted on this server. Unparseable text is dropped without
                        // any validation message.
                        if (DateTimeOffset.TryParse(valueString, out var dateTimeValue))
                        {
                            property.SetValue(record, dateTimeValue);
                        }
                    }
                    else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                    {
                        // Booleans accept "yes"/"no" in any case, "true"/"false" through
                        // bool.TryParse, and 0/1. For example, "Yes" sets true and "1" sets true,
                        // while "Y" or "2" leave the default value.
                        if (valueString.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, true);
                        }
                        else if (valueString.Equals("no", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, false);
                        }
                        else if (bool.TryParse(valueString, out var boolValue))
                        {
                            property.SetValue(record, boolValue);
                        }
                        else if (int.TryParse(valueString, out var intValue) && (intValue == 0 || intValue == 1))
                        {
                            property.SetValue(record, intValue == 1);
                        }
                    }
                    else
                    {
                        property.SetValue(record, valueString);
                    }
                }
            }
        }

        /// <summary>
        /// Reads GroupReferenceN and GroupRoleN from N = 1 up to the first missing GroupReference
        /// header, into a dictionary from group reference to role reference. A missing GroupRole
        /// column gives a null role. Blank group cells go under the missing-group sentinel, and a
        /// later non-empty slot for the same group overwrites the earlier one.
        /// </summary>
        private void HandleUserRecordGroups(UserRecord userRecord, DataRow dataRow, List<string> actualHeaders)
        {
            var groupRoleDictionary = new Dictionary<string, string>();
            var i = 1;
            while (true)
            {
                var groupRef = $"GroupReference{i}";
                if (!actualHeaders.Contains(groupRef))
                    break;

                // Empty cells are DBNull, whose ToString is an empty string, so a blank group cell
                // shows up here as "" and not as null.
                var groupValue = dataRow[groupRef]?.ToString();
                var groupRole = $"GroupRole{i}";
                var roleValue = actualHeaders.Contains(groupRole) ? dataRow[groupRole]?.ToString() : null;

                // The sentinel is written on the first blank group slot, and again only for a
                // later blank slot that carries a role, so a role without a group cannot be wiped
                // out by a following empty slot. For example, slots ""/"Admin" then ""/"" leave
                // the sentinel mapped to "Admin", which ValidateUserRecord reports.
                if (string.IsNullOrEmpty(groupValue) && (!string.IsNullOrEmpty(roleValue) || !groupRoleDictionary.ContainsKey(missingGroupReferenceKey)))
                {
                    groupRoleDictionary[missingGroupReferenceKey] = roleValue;
                }

                if (!string.IsNullOrEmpty(groupValue))
                    groupRoleDictionary[groupValue] = roleValue;


                i++;
            }

            userRecord.GroupRoleDictionary = groupRoleDictionary;
        }

        /// <summary>
        /// Runs the group-specific checks. The name may be at most 200 characters per language,
        /// GroupIdentifier resolves to GroupId for updates, and GroupTypeName must match a
        /// translation of one of the organisation's group types. This relies on ValidateRecord
        /// having set OrganisationId from OrgReference first.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages) where T : IImportRecord
        {
            ValidateTranslatedPropertyLength(groupRecord.Name, "Name", 200, validationResult);

            // An unmatched identifier is only a Warning. The record can still be imported, and it
            // will create a new group.
            if (!string.IsNullOrEmpty(groupRecord.GroupIdentifier))
            {
                var groupId = await _groupDataService.GetGroupIdByReferenceAsync(groupRecord.GroupIdentifier);

                if (groupId != null)
                {
                    groupRecord.GroupId = groupId;

                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = "GroupIdentifier: A group with this identifier exists. This will update the existing group."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = "GroupIdentifier: A group with this identifier doesn't exist. Please update or continue to create a new group."
                    });
                }
            }

            //Validate GroupTypeName
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);

            if (groupTypes.Count != 0)
            {
                // A type matches when any of its translations equals GroupTypeName exactly. The
                // first such type in the service's order wins.
                var matchingGroupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));

                if (matchingGroupType != null)
                {
                    groupRecord.GroupTypeId = matchingGroupType.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupTypeName: No group type with {groupRecord.GroupTypeName}"
                    });
                }
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"GroupTypeName: No group types found for the organisation with reference {groupRecord.OrgReference}."
                });
            }

            return validationResult;
        }
        /// <summary>
        /// Turns a validated user record into a create or an update. When SetExistingUser attached
        /// an existing User, that user is merged and updated. Otherwise a new unverified user is
        /// created, with SendVerification deciding the verification request.
        /// </summary>
        private async Task<User> ImportUserObject(UserRecord userImport, string tenantId, string authToken)
        {
            // Group memberships are passed as minimal Group objects carrying only GroupId and,
            // when a group role was resolved, a Role with only RoleId.
            var importGroups = userImport.GroupRoleIdDictionary.Select(x => new Group { GroupId = x.Key.GroupId, Role = x.Value.HasValue ? new Role { RoleId = x.Value.Value } : null }).ToList();

            //if user exists and is set to update
            if (userImport.User != null) {

                // The existing user is changed in place before the update call, so userImport.User
                // also reflects the merged state afterwards.
                UpdateExistingUser(userImport.User, userImport, importGroups);

                var updatedUser = await _userDataService.UpdateUser(userImport.User.UserId, userImport.User, tenantId, userImport.User.OrganisationId);

                return updatedUser;
            }

            var user = new User
            {
                OrganisationId = userImport.OrganisationId,
                UserStatusId = userImport.UserStatusId,
                FirstName = userImport.FirstName,
                LastName = userImport.LastName,
                Email = userImport.Email,
                RoleId = userImport.RoleId,
                ExternalIdentifier = userImport.ExternalIdentifier,
                Verified = false,
                Groups = importGroups,
                Archived = userImport.Archived,
                Reference = userImport.Reference,
                TermsAccepted = userImport.TermsAccepted,
                ProfileImagePath = userImport.ProfileImagePath,
                UserExternalAuthentication = userImport.UserExternalAuthentications,
                Integrated = userImport.Integrated,
                CustomProperties = userImport.CustomProperties
            };

            // The new user's Groups and RoleId come from ids resolved during validation. Calling
            // this without validating first would send default ids.
            var createdUser = await _userDataService.CreateUser(user, authToken, tenantId, userImport.SendVerification);

            return createdUser;
        }

        /// <summary>
        /// Merges import values into an existing user. A non-empty imported value replaces the
        /// stored one, a blank value keeps it, and flags can only be turned on. For example,
        /// Archived = false in the sheet never un-archives a user, while true archives them.
        /// </summary>
        private void UpdateExistingUser(User existingUser, UserRecord userImport, List<Group> groups)
        {
            existingUser.OrganisationId = userImport.OrganisationId != Guid.Empty ? userImport.OrganisationId : existingUser.OrganisationId;
            existingUser.Email = !string.IsNullOrWhiteSpace(userImport.Email) ? userImport.Email : existingUser.Email;
            existingUser.RoleId = userImport.RoleId != Guid.Empty ? userImport.RoleId : existingUser.RoleId;
            existingUser.ExternalIdentifier = !string.IsNullOrWhiteSpace(userImport.ExternalIdentifier) ? userImport.ExternalIdentifier : existingUser.ExternalIdentifier;
            existingUser.UserStatusId = userImport.UserStatusId != null ? userImport.UserStatusId : existingUser.UserStatusId;
            existingUser.Reference = !string.IsNullOrWhiteSpace(userImport.Reference) ? userImport.Reference : existingUser.Reference;
            existingUser.Verified = userImport.Verified || existingUser.Verified;
            existingUser.Archived = userImport.Archived || existingUser.Archived;
            existingUser.TermsAccepted = userImport.TermsAccepted || existingUser.TermsAccepted;
            existingUser.ProfileImagePath = !string.IsNullOrWhiteSpace(userImport.ProfileImagePath) ? userImport.ProfileImagePath : existingUser.ProfileImagePath;

            // Handle FirstName and LastName translation properties
            UpdateTranslationProperties(existingUser.FirstName, userImport.FirstName);
            UpdateTranslationProperties(existingUser.LastName, userImport.LastName);

            //Handle User Custom Properties
            UpdateCustomProperties(existingUser, userImport);

            // Handle User External Authentications
            UpdateExternalAuthentications(existingUser, userImport);

            // Handle Groups (if applicable)
            if (groups != null && groups.Any())
            {
                // Memberships are merged by GroupId, keeping the first occurrence. Existing groups
                // come first, so for a group that is already present the stored membership,
                // including its role, wins over the imported role, and only new groups are added.
                existingUser.Groups = existingUser.Groups
                    .Union(groups)
                    .GroupBy(g => g.GroupId)
                    .Select(g => g.First())
                    .ToList();
                }
        }

        /// <summary>
        /// Overwrites only the languages that have a non-blank imported value. Languages missing
        /// from the import, or blank in it, keep their existing text, and no translation is ever
        /// removed.
        /// </summary>
        private void UpdateTranslationProperties(Dictionary<string, string> existingTranslations, Dictionary<string, string> newTranslations)
        {
            if (newTranslations == null || !newTranslations.Any())
                return;

            foreach (var translation in newTranslations)
            {
                if (!string.IsNullOrWhiteSpace(translation.Value))
                {
                    existingTranslations[translation.Key] = translation.Value;
                }
            }
        }
        /// <summary>
        /// Updates values only for custom properties the existing user already has, matched by
        /// CustomPropertyId. An imported value for a property the user has no entry for is not
        /// added by this merge.
        /// </summary>
        private void UpdateCustomProperties(User existingUser, UserRecord userImport)
        {
            if (userImport.CustomProperties == null || !userImport.CustomProperties.Any())
                return;

            var validCustomProperties = userImport.CustomProperties
                .GroupBy(cp => cp.CustomPropertyId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var customProperty in existingUser.CustomProperties)
            {
                if (validCustomProperties.TryGetValue(customProperty.CustomPropertyId, out var importedCustomProperty))
                {
                    foreach (var value in importedCustomProperty)
                    {
                        // Non-blank translations overwrite per language, as in
                        // UpdateTranslationProperties. Duplicate imported entries for one property
                        // are applied in order, so the last non-blank value wins.
                        foreach (var translation in value.Value)
                        {
                            if (!string.IsNullOrWhiteSpace(translation.Value))
                            {
                                customProperty.Value[translation.Key] = translation.Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates SSO identifiers only for providers the existing user is already linked to,
        /// matched by TechnicalProfileId, and only with non-blank values. A provider the user is
        /// not linked to is not added here.
        /// </summary>
        private void UpdateExternalAuthentications(User existingUser, UserRecord userImport)
        {
            if (userImport.UserExternalAuthentications == null || !userImport.UserExternalAuthentications.Any())
                return;

            var validExternalAuthentications = userImport.UserExternalAuthentications
                .GroupBy(eai => eai.TechnicalProfileId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var eai in existingUser.UserExternalAuthentication)
            {
                if (validExternalAuthentications.TryGetValue(eai.TechnicalProfileId, out var importedEai))
                {
                    foreach (var value in importedEai)
                    {
                        if (!string.IsNullOrWhiteSpace(value.SSOIdentifier))
                        {
                            eai.SSOIdentifier = value.SSOIdentifier;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the group when GroupId was resolved and still loads. Otherwise it creates a new
        /// group, including when a resolved id no longer returns a group. The SystemId of a new
        /// group is taken from GroupIdentifier.
        /// </summary>
        private async Task<Group> ImportGroupObject(GroupRecord groupImport, string tenantId)
        {
            Group importedGroup;
            if (groupImport.GroupId != null)
            {
                importedGroup = await _groupDataService.GetGroupById((Guid)groupImport.GroupId);
                if (importedGroup != null)
                {
                    UpdateExistingGroup(importedGroup, groupImport);
                    var updatedGroup = await _groupDataService.UpdateGroup((Guid)groupImport.GroupId, importedGroup, tenantId);
                    return updatedGroup;
                }
            }

            // DateTimeOffset.Parse throws on text it cannot read. That exception ends this record
            // only, because ImportRecords turns it into an Error message.
            importedGroup = new Group
            {
                OrganisationId = groupImport.OrganisationId,
                GroupTypeId = groupImport.GroupTypeId,
                Name = groupImport.Name,
                Description = groupImport.Description,
                SystemId = groupImport.GroupIdentifier,
                StartDate = string.IsNullOrEmpty(groupImport.StartDate) ? null : DateTimeOffset.Parse(groupImport.StartDate),
                EndDate = string.IsNullOrEmpty(groupImport.EndDate) ? null : DateTimeOffset.Parse(groupImport.EndDate),
                Archived = false,
                Integrated = groupImport.Integrated,
                Users = new List<User>(),
                Role = null
            };

            var createdGroup = await _groupDataService.CreateGroup(importedGroup, tenantId, Guid.Empty.ToString());
            return createdGroup;
        }

        /// <summary>
        /// Merges an imported group into the loaded one. Ids are replaced only when they are
        /// non-empty, names and descriptions are merged per language, and dates are replaced only
        /// when given. A null Description is first replaced by an empty TranslatedProperty, which
        /// is stored on the group, so the merge has a target.
        /// </summary>
        private void UpdateExistingGroup(Group existingGroup, GroupRecord groupImport)
        {
            existingGroup.OrganisationId = groupImport.OrganisationId != Guid.Empty ? groupImport.OrganisationId : existingGroup.OrganisationId;
            existingGroup.GroupTypeId = groupImport.GroupTypeId != Guid.Empty ? groupImport.GroupTypeId : existingGroup.GroupTypeId;

            // Update Name translations
            UpdateTranslationProperties(existingGroup.Name, groupImport.Name);

            // Update Description translations
            UpdateTranslationProperties(existingGroup.Description ?? (existingGroup.Description = new TranslatedProperty()), groupImport.Description);

            if (!string.IsNullOrEmpty(groupImport.StartDate))
                existingGroup.StartDate = DateTimeOffset.Parse(groupImport.StartDate);

            if (!string.IsNullOrEmpty(groupImport.EndDate))
                existingGroup.EndDate = DateTimeOffset.Parse(groupImport.EndDate);
        }

        /// <summary>
        /// This overload applies the same per-language merge rule as the Dictionary overload above
        /// to a TranslatedProperty target. Only non-blank imported translations overwrite, and
        /// nothing is removed.
        /// </summary>
        private void UpdateTranslationProperties(TranslatedProperty existingTranslations, Dictionary<string, string> newTranslations)
        {
            if (newTranslations == null || !newTranslations.Any())
                return;

            foreach (var translation in newTranslations)
            {
                if (!string.IsNullOrWhiteSpace(translation.Value))
                {
                    existingTranslations[translation.Key] = translation.Value;
                }
            }
        }
    }
}
