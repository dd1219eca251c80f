// Stand-in for the maker's shared library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
using System.Security.Cryptography;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class StreamHelper
{
    /// <summary>
    /// SHA-256 of the whole content, as lowercase hex, so it equals StringHelper.Hash of the same
    /// UTF-8 text (without BOM). A seekable stream is rewound first, since callers may have read it
    /// already.
    /// </summary>
    public static string Hash(this Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
