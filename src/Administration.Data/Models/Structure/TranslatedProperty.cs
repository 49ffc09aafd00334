namespace Administration.Data.Models.Structure;

public class TranslatedProperty : Dictionary<string, string>
{
}
