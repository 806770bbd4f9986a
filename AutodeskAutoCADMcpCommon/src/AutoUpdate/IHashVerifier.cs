namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// Abstraction for verifying the SHA256 hash of a file.
/// Considered part of the testing seam: use a test implementation to independently
/// test AutoUpdateService without loading or executing AutoCAD.
/// </summary>
public interface IHashVerifier
{
    /// <summary>
    /// True only when the file's SHA-256 matches the expected hex string.
    /// </summary>
    bool VerifySha256(string filePath, string expectedHash);
}
