/*
 * Groups credentials and settings for each external service, creating every section up front so
 * that nested reads such as LiveClient.ClientID do not hit null.
 */
using Alessandria.ContractResolvers;

namespace Alessandria.Models.Configuration
{
  public class IntegrationsConfig
  {
    [PersistIgnore]
    public bool IsOAuthConfigured
    {
      // True when either provider has a client ID, even if it has no secret;
      // OAuthClientConfig.IsConfigured is the stricter test because it also requires the secret.
      get => !string.IsNullOrEmpty(this.LiveClient.ClientID) || !string.IsNullOrEmpty(this.GoogleClient.ClientID);
    }
    public OAuthClientConfig LiveClient { get; set; } = new OAuthClientConfig();
    public OAuthClientConfig GoogleClient { get; set; } = new OAuthClientConfig();
    public ComicVineConfig ComicVine { get; set; } = new ComicVineConfig();
    public TmdbConfig Tmdb { get; set; } = new TmdbConfig();
    public PushbulletConfig Pushbullet { get; set; } = new PushbulletConfig();
    public WebShareConfig WebShare { get; set; } = new WebShareConfig();
    public GeniusLyricsConfig GeniusLyrics { get; set; } = new GeniusLyricsConfig();
    public OpenLibraryConfig OpenLibrary { get; set; } = new OpenLibraryConfig();
    public EmbeddedAppsConfig EmbeddedApps { get; set; } = new EmbeddedAppsConfig();
  }
}
