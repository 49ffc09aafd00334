/*
 * A marker attribute with no members, allowed only on properties.
 */
namespace Administration.Data.Utility;

[AttributeUsage(AttributeTargets.Property)]
public class ExcelIgnoreAttribute : Attribute
{
}
