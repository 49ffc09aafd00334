/*
 * Links a user to an external sign-in profile by identifier.
 */
namespace Administration.Data.Models.Structure;

public class UserExternalAuthentication
{
    public string TechnicalProfileId { get; set; }
    public string SSOIdentifier { get; set; }
}
