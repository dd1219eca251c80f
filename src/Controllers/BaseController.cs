/*
 * Abstract base for the API controllers, holding their shared profile, configuration and database
 * services and a per-class logger.
 */
using Alessandria.Models.Context;
using Alessandria.Services;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace Alessandria.Controllers;

[ApiController]
public abstract class BaseController : ControllerBase
{
    protected Logger _log;

    protected readonly ProfileService _profileService;

    protected readonly Context _context;

    protected readonly ConfigurationService _configurationService;

    protected BaseController(
        ProfileService profileService,
        ConfigurationService configurationService,
        Context context
    )
    {
        _profileService = profileService;
        _context = context;
        _configurationService = configurationService;
        // GetType returns the runtime subclass, so each derived controller logs under its own
        // name.
        _log = LogManager.GetLogger(this.GetType().FullName!);
    }
}
