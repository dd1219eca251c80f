/*
 * Holds push notification settings; Enabled is computed and true only with a non-empty API key and
 * a BroadcastTo that passes IsEmail.
 */
using Alessandria.Helpers;

namespace Alessandria.Models.Configuration
{
  public class PushbulletConfig
  {
    public string ApiKey { get; set; } = string.Empty;
    public string BroadcastTo { get; set; } = string.Empty;
    public bool Enabled { get => !string.IsNullOrEmpty(this.ApiKey) && this.BroadcastTo.IsEmail(); }
  }
}
