/*
 * Holds a user agent and login credentials, each an empty string until set.
 */
namespace Alessandria.Models.Configuration
{
  public class OpenLibraryConfig
  {
    public string UserAgent { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
  }
}
