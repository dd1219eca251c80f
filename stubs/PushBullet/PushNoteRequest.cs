// Stand-in for the PushBulletSharp.Core package (not served by any registry): only the members this project calls.
namespace PushBulletSharp.Core.Models.Requests;

/// <summary>A note push. Without Email it goes to all of the account's own devices.</summary>
public class PushNoteRequest
{
    public string Email { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
}
