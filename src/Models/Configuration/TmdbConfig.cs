/*
 * Holds a single API key, defaulting to an empty string rather than null.
 */
namespace Alessandria.Models.Configuration
{
  public class TmdbConfig
  {
    public string ApiKey { get; set; } = string.Empty;
  }
}
