// Stand-in for the maker's shared library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
using System.Security.Cryptography;
using System.Text;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class StringHelper
{
    /// <summary>
    /// SHA-256 of the UTF-8 bytes, as lowercase hex. Deterministic and unsalted: stored hashes are
    /// compared by equality.
    /// </summary>
    public static string Hash(this string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
