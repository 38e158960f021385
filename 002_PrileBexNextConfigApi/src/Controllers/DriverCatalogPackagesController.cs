/*
 * Exposes HTTP endpoints for the driver catalog package lifecycle (export, dry-run validation,
 * install and backup restore), each delegating to the injected DriverCatalogPackageService. The
 * controller checks only request shape; package contents are handled by the service. Install and
 * Restore both take the caller's expected current catalog version. They turn the service's
 * exceptions into problem responses: a version conflict becomes 409, malformed data 400, a missing
 * backup 404 and a refused operation 422.
 */
using Microsoft.AspNetCore.Mvc;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Controllers;

/// <summary>
/// Esporta, valida e installa pacchetti firmati del catalogo driver.
/// </summary>
[ApiController]
[Route("api/drivers/packages")]
public sealed class DriverCatalogPackagesController(DriverCatalogPackageService packages) : ControllerBase
{
    /// <summary>
    /// 25 MiB, i.e. 26,214,400 bytes, applied through RequestSizeLimit to the whole request body,
    /// so multipart overhead also counts against it.
    /// </summary>
    private const long MaximumPackageBytes = 25L * 1024L * 1024L;

    /// <summary>
    /// Scarica il catalogo corrente come pacchetto firmato.
    /// </summary>
    [HttpGet("current")]
    public IActionResult ExportCurrent()
    {
        // The stream is not disposed here because the file result below takes it over and writes
        // it to the response.
        var stream = new MemoryStream();
        packages.ExportCurrent(stream, "Esportazione catalogo corrente");
        // Writing leaves the position at the end, so without rewinding the download would be
        // empty.
        stream.Position = 0;
        return File(
            stream,
            "application/zip",
            $"prilebex-driver-catalog-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
    }

    /// <summary>
    /// Valida un pacchetto senza installarlo.
    /// </summary>
    [HttpPost("validate")]
    [RequestSizeLimit(MaximumPackageBytes)]
    public ActionResult<DriverCatalogPackageValidationReport> Validate(
        [FromForm] IFormFile package)
    {
        // A zero-length upload is refused before opening a stream, so the service never sees an
        // empty package.
        if (package.Length == 0)
        {
            return BadRequest(Problem(
                "Pacchetto vuoto",
                "Selezionare un file ZIP del catalogo driver."));
        }

        using var stream = package.OpenReadStream();
        return Ok(packages.Validate(stream));
    }

    /// <summary>
    /// Installa il pacchetto dopo CAS, firma, validazioni e backup.
    /// </summary>
    [HttpPost("install")]
    [RequestSizeLimit(MaximumPackageBytes)]
    public ActionResult<DriverCatalogPackageInstallResult> Install(
        [FromForm] IFormFile package,
        [FromQuery] string expectedCurrentVersion,
        [FromQuery] bool allowDowngrade = false,
        [FromQuery] bool allowUntrusted = false,
        [FromHeader(Name = "X-Change-Actor")] string? actor = null,
        [FromHeader(Name = "X-Change-Reason")] string? reason = null)
    {
        // Both the file and the expected version are required because the service compares
        // expectedCurrentVersion with the installed catalog before replacing it.
        if (package.Length == 0 || string.IsNullOrWhiteSpace(expectedCurrentVersion))
        {
            return BadRequest(Problem(
                "Richiesta incompleta",
                "File e versione corrente del catalogo sono obbligatori."));
        }

        try
        {
            using var stream = package.OpenReadStream();
            // A missing X-Change-Actor header falls back to "local-console" before
            // GetOperatorUsername resolves the recorded actor. A missing reason becomes an empty
            // string.
            return Ok(packages.Install(
                stream,
                expectedCurrentVersion,
                allowDowngrade,
                HttpContext.GetOperatorUsername(actor ?? "local-console"),
                reason ?? string.Empty,
                allowUntrusted));
        }
        catch (DriverCatalogVersionConflictException exception)
        {
            // Raised when the installed catalog no longer matches expectedCurrentVersion. It is
            // reported as 409 so the client can reload and retry.
            return Conflict(Problem(
                "Catalogo modificato",
                exception.Message,
                StatusCodes.Status409Conflict));
        }
        catch (InvalidDataException exception)
        {
            return BadRequest(Problem("Pacchetto non valido", exception.Message));
        }
        catch (InvalidOperationException exception)
        {
            // Covers refusals that the query flags do not override, such as a downgrade without
            // allowDowngrade or an untrusted signature without allowUntrusted.
            return UnprocessableEntity(Problem(
                "Installazione bloccata",
                exception.Message,
                StatusCodes.Status422UnprocessableEntity));
        }
    }

    /// <summary>
    /// Elenca i backup disponibili in ordine dal più recente.
    /// </summary>
    [HttpGet("backups")]
    public ActionResult<IReadOnlyList<DriverCatalogBackupInfo>> GetBackups() =>
        Ok(packages.GetBackups());

    /// <summary>
    /// Ripristina un backup verificandone firma e hash.
    /// </summary>
    [HttpPost("backups/{fileName}/restore")]
    public ActionResult<DriverCatalogPackageInstallResult> Restore(
        string fileName,
        [FromQuery] string expectedCurrentVersion,
        [FromHeader(Name = "X-Change-Actor")] string? actor = null,
        [FromHeader(Name = "X-Change-Reason")] string? reason = null)
    {
        try
        {
            // Unlike Install, a missing reason gets a default text that names the backup file.
            return Ok(packages.Restore(
                fileName,
                expectedCurrentVersion,
                HttpContext.GetOperatorUsername(actor ?? "local-console"),
                reason ?? $"Ripristino catalogo driver {fileName}"));
        }
        catch (DriverCatalogVersionConflictException exception)
        {
            return Conflict(Problem(
                "Catalogo modificato",
                exception.Message,
                StatusCodes.Status409Conflict));
        }
        catch (FileNotFoundException exception)
        {
            // An unknown backup file name is reported as 404 rather than as an invalid request.
            return NotFound(Problem(
                "Backup non trovato",
                exception.Message,
                StatusCodes.Status404NotFound));
        }
        catch (InvalidDataException exception)
        {
            return BadRequest(Problem("Backup non valido", exception.Message));
        }
        catch (InvalidOperationException exception)
        {
            return UnprocessableEntity(Problem(
                "Ripristino bloccato",
                exception.Message,
                StatusCodes.Status422UnprocessableEntity));
        }
    }

    /// <summary>
    /// Builds the ProblemDetails body for every error path. The status defaults to 400, so
    /// BadRequest calls omit it and the other branches pass their own code to keep the body
    /// consistent with the HTTP status.
    /// </summary>
    private static ProblemDetails Problem(
        string title,
        string detail,
        int status = StatusCodes.Status400BadRequest) => new()
        {
            Status = status,
            Title = title,
            Detail = detail
        };
}
