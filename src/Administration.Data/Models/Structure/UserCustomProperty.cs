/*
 * A custom user property definition as CustomPropertyService returns it. It holds a data type, an
 * optional validation pattern and default, and flags for mandatory, user-editable and
 * user-mandatory. It also holds an optional role, a reference, a translated name and description,
 * and timestamps.
 */
namespace Administration.Data.Models.Structure;

public class UserCustomProperty
{
    public Guid CustomPropertyId { get; set; }
    public Guid? RoleId { get; set; }
    public bool UserEditable { get; set; }
    public bool UserMandatory { get; set; }
    public string DataType { get; set; }
    public string ValidationRegex { get; set; }
    public string Default { get; set; }
    public bool Mandatory { get; set; }
    public string Reference { get; set; }
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    public DateTimeOffset DateUpdated { get; set; }
}
