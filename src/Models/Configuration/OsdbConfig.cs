/*
 * Holds a user agent, account credentials and an API key, all defaulting to empty strings rather
 * than null.
 */
namespace Alessandria.Models.Configuration
{
  public class OsdbConfig
  {
    public string UserAgent { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
  }
}
