/*
 * An email address with flags for verified and primary status.
 */
namespace Administration.Data.Models;

public class Email
{
    public string EmailAddress { get; set; }
    public bool Verified { get; set; }
    public bool Primary { get; set; }
}
