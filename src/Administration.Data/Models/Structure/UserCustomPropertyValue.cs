/*
 * A custom property definition plus its translated value, which starts empty.
 */
namespace Administration.Data.Models.Structure;

public class UserCustomPropertyValue : UserCustomProperty
{
    public TranslatedProperty Value { get; set; } = new TranslatedProperty();
}
