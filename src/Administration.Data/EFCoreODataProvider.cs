/*
 * An empty class registered as a singleton; it holds no state or behaviour.
 */
namespace Administration.Data;

public class EFCoreODataProvider
{
}
