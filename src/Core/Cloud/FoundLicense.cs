using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics.Core.Cloud;

/// <summary>TD's licence as found on this computer: its key and, where stored, its expiry.</summary>
public sealed record FoundLicense(string Key, DateTime? ExpiresOn)
{
    /// <summary>The hex SHA-1 of the key, as the older cloud interface expects it.</summary>
    public string Sha1 => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(Key)));

    /// <summary>
    /// Reads the licence from the TD edition's own settings store ("LicenseKey" and, where present,
    /// "LicenseExpiresOn"). No key, an expiry that cannot be read or one in the past gives null.
    /// </summary>
    public static FoundLicense? Find(Variant td)
    {
        string? key, expires;
        if (td.IsWpf)
        {
            var config = td.FindUserConfig();
            key = SettingsStore.ReadUserConfigValue(config, "LicenseKey");
            expires = SettingsStore.ReadUserConfigValue(config, "LicenseExpiresOn");
        }
        else
        {
            key = SettingsStore.ReadJsonString(td.SettingsJson, "LicenseKey");
            expires = SettingsStore.ReadJsonString(td.SettingsJson, "LicenseExpiresOn");
        }
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (string.IsNullOrWhiteSpace(expires)) return new FoundLicense(key.Trim(), null);
        if (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresOn) || expiresOn < DateTime.Now)
            return null;
        return new FoundLicense(key.Trim(), expiresOn);
    }
}
