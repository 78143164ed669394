using System.Security.Cryptography;
using System.Text;

namespace TDDiagnostics.Core.Cloud;

/// <summary>TD's licence as found on this computer: its key and, where stored, its expiry.</summary>
public sealed record FoundLicense(string Key, DateTime? ExpiresOn)
{
    /// <summary>The hex SHA-1 of the key, as the older cloud interface expects it.</summary>
    public string Sha1 => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(Key)));
}
