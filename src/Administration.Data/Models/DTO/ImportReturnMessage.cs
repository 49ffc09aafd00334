/*
 * A typed import message, which Program prints as type and text.
 */
namespace Administration.Data.Models.DTO;

public class ImportReturnMessage
{
    public string MessageType { get; set; }
    public string Message { get; set; }
}
