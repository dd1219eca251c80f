/*
 * Holds a single access token, defaulting to an empty string rather than null.
 */
namespace Alessandria.Models.Configuration
{
  public class GeniusLyricsConfig
  {
    public string Token { get; set; } = string.Empty;
  }
}
