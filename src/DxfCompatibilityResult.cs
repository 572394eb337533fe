using netDxf.Header;

namespace CalneDex;

/// <summary>
/// Outcome of DxfCompatibilityResolver: the path to import (the source, or its converted copy)
/// and the version found, or the reason the file cannot be imported.
/// </summary>
internal sealed class DxfCompatibilityResult
{
    public bool Success { get; private init; }
    public string SourcePath { get; private init; } = string.Empty;
    public string ImportPath { get; private init; } = string.Empty;
    public DxfVersion Version { get; private init; }
    public string VersionToken { get; private init; } = string.Empty;
    public bool Converted { get; private init; }
    public string Message { get; private init; } = string.Empty;

    public static DxfCompatibilityResult Ok(string sourcePath, string importPath, DxfVersion version, string versionToken, bool converted, string message) =>
        new()
        {
            Success = true,
            SourcePath = sourcePath,
            ImportPath = importPath,
            Version = version,
            VersionToken = versionToken,
            Converted = converted,
            Message = message
        };

    public static DxfCompatibilityResult Fail(string sourcePath, DxfVersion version, string versionToken, string message) =>
        new()
        {
            SourcePath = sourcePath,
            ImportPath = sourcePath,
            Version = version,
            VersionToken = versionToken,
            Message = message
        };
}
