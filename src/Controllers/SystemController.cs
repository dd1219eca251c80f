/*
 * Answers two GET endpoints under api/system: one returns the configured Version value as plain
 * text, and the other returns an empty 204 that only confirms the service is responding.
 */
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers
{
    [ApiController]
    [Route("api/system")]
    public class SystemController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public SystemController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [HttpGet]
        [Route("version")]
        public IActionResult Version()
        {
            return Content(_configuration.GetValue<string>("Version"), "text/plain");
        }

        [HttpGet]
        [Route("heartbeat")]
        public IActionResult Heartbeat()
        {
            return NoContent();
        }
    }
}
