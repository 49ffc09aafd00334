/*
 * An organisation. MyprogressUserDataService writes its first non-null name value, and writes its
 * SystemId as the Reference column.
 */
namespace Administration.Data.Models.Structure;

public class Organisation
{
    public Guid OrganisationId { get; set; }
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public string ShortName { get; set; }
    public string Reference { get; set; }
    public string SystemId { get; set; }
    public string SupportEmail { get; set; }
}
