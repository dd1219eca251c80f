/*
 * A string-to-string map that adds no members; all of its behavior comes from Dictionary.
 */
using System.Collections.Generic;

namespace Alessandria.Models.Configuration
{
  public class EmbeddedAppsConfig : Dictionary<string, string>
  {
  }
}
