/*
 * Hashes a whole file with SHA-256 and compares it against expected hex; case is ignored, so
 * lowercase and uppercase feed hashes both match.
 */
using System.Security.Cryptography;

namespace BRADERIO.Launcher.Platform.Core.Utilities;

public static class HashHelper
{
    public static bool MatchesSha256(string file, string expectedHex)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(file);
        string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        return string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase);
    }
}
