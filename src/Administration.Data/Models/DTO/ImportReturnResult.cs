namespace Administration.Data.Models.DTO;

public class ImportReturnResult
{
    public List<object> ImportedObjects { get; set; } = new List<object>();
    public List<ImportReturnMessage> Messages { get; set; } = new List<ImportReturnMessage>();
}
