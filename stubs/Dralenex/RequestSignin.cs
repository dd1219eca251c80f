// Stand-in for the maker's shared library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
namespace Cloud.Dralenex.Shared.Shared.Models.Auth;

public static class RequestSignin
{
    /// <summary>Name of the cookie holding the session key (same name as the header and query key).</summary>
    public const string SessionKeyName = "session-key";
}
