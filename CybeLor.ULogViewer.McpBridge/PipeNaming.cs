using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CybeLor.ULogViewer.McpBridge;

/// <summary>
/// Computes the name of the pipe for the given target executable.
/// Must produce byte-identical output (so the bridge and server agree on the pipe name).
/// </summary>
internal static class PipeNaming
{
    private const string PipeNamePrefix = "ULogViewer.MCP.";

    public static string ComputePipeName(string targetExePath)
    {
        // Normalizes relative paths so different spellings of the same file give one name.
        var full = Path.GetFullPath(targetExePath);

        // Case is folded only where file systems are usually case-insensitive; on Linux differing
        // case gives different pipes.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            full = full.ToLowerInvariant();

        var bytes = Encoding.UTF8.GetBytes(full);
        var hash = SHA256.HashData(bytes);
        // Keeps the first 8 hash bytes, giving 16 lowercase hex characters after the prefix.
        var shortHex = Convert.ToHexString(hash[..8]).ToLowerInvariant();
        return PipeNamePrefix + shortHex;
    }
}
