/*
 * Result of GetUpdatePackageHandler, which sets FilePath only after hash verification.
 */
namespace CimClient.Core.Api.Updates;

public class UpdatePackage
{
    public string? Version { get; set; }
    public string? Hash { get; set; }
    public string? FilePath { get; set; }
}
