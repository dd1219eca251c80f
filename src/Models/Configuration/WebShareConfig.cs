/*
 * Holds a proxy list URL, defaulting to an empty string rather than null.
 */
namespace Alessandria.Models.Configuration
{
  public class WebShareConfig
  {
    public string ProxyListUrl { get; set; } = string.Empty;
  }
}
