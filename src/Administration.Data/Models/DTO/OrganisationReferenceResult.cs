/*
 * Pairs an organisation reference string with an Organisation object.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Models.DTO;

public class OrganisationReferenceResult
{
    public string OrganisationReference { get; set; }
    public Organisation Organisation { get; set; }
}
