// Stand-in for the PushBulletSharp.Core package (not served by any registry): only the members this project calls.
namespace PushBulletSharp.Core.Models.Responses;

/// <summary>The push as created by Pushbullet.</summary>
public class PushResponse
{
    public string Iden { get; set; }
}
