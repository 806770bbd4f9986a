/*
 * Checks a file's SHA-256 against an expected hex digest by streaming the file, hex-encoding the
 * hash and comparing case-insensitively.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class Sha256HashVerifier : IHashVerifier
{
    public bool VerifySha256(string filePath, string expectedHash)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        var computedHash = Convert.ToHexString(hash);
        return computedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
