/*
 * A user status id with its translated name.
 */
namespace Administration.Data.Models.Structure;

public class UserStatus
{
    public Guid UserStatusId { get; set; }
    public TranslatedProperty Name { get; set; }
}
