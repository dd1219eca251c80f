/*
 * Holds OAuth client credentials; IsConfigured is true only when both ClientID and ClientSecret
 * are non-empty.
 */
using Alessandria.ContractResolvers;

namespace Alessandria.Models.Configuration
{
  public class OAuthClientConfig
  {
    public string ClientID { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    [PersistIgnore]
    public bool IsConfigured
    {
      get => !(string.IsNullOrEmpty(this.ClientID) || string.IsNullOrEmpty(this.ClientSecret));
    }
  }
}
