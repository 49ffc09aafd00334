/*
 * A stored group. GroupDataService sends it as JSON to its create and update procedures and reads
 * it back from vw_Group_Get. SystemId holds the reference used for lookups and export.
 */
namespace Administration.Data.Models.Structure;

public class Group
{
    public Guid GroupId { get; set; }
    public Guid OrganisationId { get; set; }
    public Guid? GroupTypeId { get; set; }
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public string SystemId { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public bool Archived { get; set; }
    public bool Integrated { get; set; }
    public List<User> Users { get; set; }
    public Role Role { get; set; }
}
