/*
 * A stored user: ids for tenant, organisation, role and an optional status, translated first and
 * last names, contact and reference fields, and state flags. It also holds lists of groups, custom
 * property values and external sign-in identifiers. UserRecord carries the same data as flat sheet
 * fields and can hold one of these in its User property.
 */
namespace Administration.Data.Models.Structure;

public class User
{
    public Guid UserId { get; set; }
    public Guid OrganisationId { get; set; }
    public Guid TenantId { get; set; }
    public Guid RoleId { get; set; }
    public Guid? UserStatusId { get; set; }
    public UserStatus UserStatus { get; set; }
    public TranslatedProperty FirstName { get; set; }
    public TranslatedProperty LastName { get; set; }
    public string Email { get; set; }
    public string Reference { get; set; }
    public string ExternalIdentifier { get; set; }
    public string ProfileImagePath { get; set; }
    public bool Verified { get; set; }
    public bool Archived { get; set; }
    public bool TermsAccepted { get; set; }
    public bool Integrated { get; set; }
    public List<Group> Groups { get; set; }
    public List<UserCustomPropertyValue> CustomProperties { get; set; }
    public List<UserExternalAuthentication> UserExternalAuthentication { get; set; }
}
