/*
 * One spreadsheet row for a user. Properties without ExcelIgnore are the row's fields. Properties
 * with ExcelIgnore hold ids, a User and the group role maps. Required and the email pattern are
 * DataAnnotations rules, and GetOrganisationReference exposes OrgReference to generic import code.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.DTO;

public class UserRecord : IImportRecord
{
    public string UserIdentifier { get; set; }
    [Required]
    [RegularExpression(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", ErrorMessage = "Email: The email address is not valid.")]
    public string Email { get; set; }
    [Required]
    public TranslatedProperty FirstName { get; set; }
    [Required]
    public TranslatedProperty LastName { get; set; }
    [Required]
    public string MainRole { get; set; }
    [Required]
    public string OrgReference { get; set; }
    public string Reference { get; set; }
    public string ExternalIdentifier { get; set; }
    public string UserStatusName { get; set; }
    public string ProfileImagePath { get; set; }
    public bool Archived { get; set; }
    public bool Verified { get; set; }
    public bool TermsAccepted { get; set; }
    public bool Integrated { get; set; }
    public bool SendVerification { get; set; }
    public List<UserCustomPropertyValue> CustomProperties { get; set; }
    public List<UserExternalAuthentication> UserExternalAuthentications { get; set; }

    [ExcelIgnore]
    public Guid OrganisationId { get; set; }
    [ExcelIgnore]
    public Guid RoleId { get; set; }
    [ExcelIgnore]
    public Guid? UserStatusId { get; set; }
    [ExcelIgnore]
    public User User { get; set; }
    [ExcelIgnore]
    public Dictionary<string, string> GroupRoleDictionary { get; set; } = new Dictionary<string, string>();
    [ExcelIgnore]
    public Dictionary<Group, Guid?> GroupRoleIdDictionary { get; set; } = new Dictionary<Group, Guid?>();

    public string GetOrganisationReference() => OrgReference;
}
