/*
 * One validated row: the parsed object, which may be null, and its messages.
 */
namespace Administration.Data.Models.DTO;

public class ValidationResult<T>
{
    public T ImportObject { get; set; }
    public List<ValidationMessage> Messages { get; set; }
}
