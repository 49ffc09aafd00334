/*
 * Reads the user custom properties that apply to one organisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ICustomPropertyService
{
    Task<List<UserCustomProperty>> GetUserCustomProperties(Guid organisationId);
}
