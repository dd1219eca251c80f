// Stand-in for the maker's shared library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
namespace Cloud.Dralenex.Shared.Shared.Models.Auth;

public static class Roles
{
    /// <summary>Role of callers that are other services; they skip the session-key check.</summary>
    public const string SERVICE = "Service";
}
