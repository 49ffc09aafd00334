/*
 * A group type with a translated name, a reference and a system-default flag.
 */
namespace Administration.Data.Models.Structure;

public class GroupType
{
    public Guid GroupTypeId { get; set; }
    public TranslatedProperty Name { get; set; }
    public string Reference { get; set; }
    public bool SystemDefault { get; set; }
}
