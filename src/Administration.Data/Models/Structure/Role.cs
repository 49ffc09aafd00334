/*
 * A role's id, its reference text and an integer visibility.
 */
namespace Administration.Data.Models.Structure;

public class Role
{
    public Guid RoleId { get; set; }
    public string Reference { get; set; }
    public int Visibility { get; set; }
}
