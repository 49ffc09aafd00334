/*
 * Settings bound in Program: the configuration label and the Administration connection string.
 */
namespace Administration.Data.Models.Options;

public class ConfiguredAppSettings
{
    public string AppConfigLabel { get; set; }
    public string AdministrationConnectionString { get; set; }
}
