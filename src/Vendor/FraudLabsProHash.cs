using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>
/// The hashing FraudLabs Pro expects in place of cleartext personal data. The
/// vendor matches past orders and learns from them on these derived values.
/// </summary>
public static class FraudLabsProHash
{
    private const string Prefix = "fraudlabspro_";
    private const int Rounds = 1 << 16;

    /// <summary>Hashes a personal value such as an e-mail address.</summary>
    public static string Compute(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Every round hashes the prefix plus the previous lowercase hex digest, 65,536 SHA-1
        // rounds, then one SHA-256, giving 64 lowercase hex characters. Changing the prefix,
        // rounds or case changes every value.
        string digest = Prefix + value;
        for (int i = 0; i < Rounds; i++)
        {
            digest = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Prefix + digest)))
                .ToLowerInvariant();
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(digest))).ToLowerInvariant();
    }
}
