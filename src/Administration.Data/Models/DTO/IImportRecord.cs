/*
 * Lets generic import code read any record's organisation reference.
 */
namespace Administration.Data.Models.DTO;

public interface IImportRecord
{
    string GetOrganisationReference();
}
