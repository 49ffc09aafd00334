/*
 * One spreadsheet row for a group. Its properties without ExcelIgnore match the column aliases of
 * GroupDataService's export query. The dates are plain strings, which that query fills with ISO
 * 8601 text. GetOrganisationReference exposes OrgReference to generic import code.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.DTO;

public class GroupRecord : IImportRecord
{
    public string GroupIdentifier { get; set; }
    [Required]
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public string OrgReference { get; set; }
    public string GroupTypeName { get; set; }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public bool Integrated { get; set; }

    [ExcelIgnore]
    public Guid? GroupId { get; set; }
    [ExcelIgnore]
    public Guid OrganisationId { get; set; }
    [ExcelIgnore]
    public Guid GroupTypeId { get; set; }

    public string GetOrganisationReference() => OrgReference;
}
