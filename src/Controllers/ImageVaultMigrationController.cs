/*
 * The add-on's start, called by the host: POST start binds MigrationSettings from the posted form and runs
 * the migration on a background task, answering at once; GET status returns the shared MigrationResult as
 * JSON, enums by name; POST abort asks the running job to stop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.Controllers
{
    [Route("imagevaultmigration")]
    public class ImageVaultMigrationController : Controller
    {
        private static readonly JsonSerializerOptions StatusJsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        private readonly ImageVaultMigrationService migrationService;
        private readonly MigrationResult migrationResult;

        public ImageVaultMigrationController(ImageVaultMigrationService migrationService, MigrationResult migrationResult)
        {
            this.migrationService = migrationService;
            this.migrationResult = migrationResult;
        }

        [HttpPost("start")]
        public IActionResult Start([FromForm] MigrationSettings settings)
        {
            Task.Run(() => migrationService.Migrate(settings));
            return Accepted();
        }

        [HttpGet("status")]
        public IActionResult Status()
        {
            // The running job changes its lists while they are read; a read that meets a change is
            // taken again.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return Content(JsonSerializer.Serialize(migrationResult, StatusJsonOptions), "application/json");
                }
                catch (InvalidOperationException) when (attempt < 10)
                {
                }
            }
        }

        [HttpPost("abort")]
        public IActionResult Abort()
        {
            migrationResult.Aborted = true;
            return Ok();
        }
    }
}
