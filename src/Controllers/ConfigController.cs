/*
 * Exposes the configuration held by ConfigurationService over api/config, for reading and for
 * replacement from a request body.
 */
using Alessandria.Extensions;
using Alessandria.Models;
using Alessandria.Models.Configuration;
using Alessandria.Models.Context;
using Alessandria.Services;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[ApiController]
[Route("api/config")]
public class ConfigController : BaseController
{
    #region "Lifecycle"

    public ConfigController (ProfileService profileService, ConfigurationService configurationService, Context context) :
        base (profileService, configurationService, context)
    {
    }

    #endregion

    #region "Configuration"

    /// <summary>
    /// Returns the service's current Configuration instance for serialization.
    /// </summary>
    [HttpGet]
    [Route("")]
    public Alessandria.Models.Configuration.Configuration GetConfiguration () => _configurationService.Configuration;

    [HttpPut]
    [Route("")]
    public void PutConfiguration ([FromBody] Alessandria.Models.Configuration.Configuration newConfiguration)
    {
        // The body is applied onto the service's existing Configuration before Save runs; if Save
        // ran first, the previous values would be persisted.
        newConfiguration.CopyPropertiesTo (_configurationService.Configuration);
        _configurationService.Save ();
    }

    #endregion
}
