/*
 * One message about a row; Program rejects rows with an "Error" type.
 */
namespace Administration.Data.Models.DTO;

public class ValidationMessage
{
    public string MessageType { get; set; }
    public string Message { get; set; }
}
