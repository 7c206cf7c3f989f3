/*
 * Lists, describes and serves the backup files currently held by the backup writer's file set, and
 * creates an on-demand backup that is returned directly in the response. Backup entities are not
 * stored; LoadAll rebuilds them from file metadata on each request and derives each id from the
 * file name, so listings reflect the files present at that moment. Downloads and immediate backups
 * are recorded in the audit log, which, like the writer, is resolved lazily.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Backups;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Backups;
using Seq.Server.Web.Security;
using Seq.Util;

namespace Seq.Server.Web.Api;

[Route("api/backups")]
sealed class BackupsController : ResourceController
{
    readonly Lazy<BackupWriter> _backupWriter;
    readonly Lazy<IAuditLog> _auditLog;

    public BackupsController(Lazy<BackupWriter> backupWriter, Lazy<IAuditLog> auditLog) : base("backups")
    {
        _backupWriter = backupWriter;
        _auditLog = auditLog;
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return Json(DescribeResourceGroup());
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var result = base.DescribeResourceGroup();
        // Replaces the base Template link with an Immediate link pointing at
        // CreateImmediateBackup.
        result.Links.Remove("Template");
        result.Links.Add("Immediate", Qualify("/immediate"));
        return result;
    }

    BackupEntity[] LoadAll()
    {
        var allFiles = new List<BackupEntity>();
        foreach (var file in _backupWriter.Value.FileSet.GetCurrentBackupFiles())
        {
            try
            {
                var fi = new FileInfo(file);
                // The id is the lowercase hex of the file name's UTF-8 bytes, e.g. "a.b" gives
                // bytes 61 2e 62 and the id "backup-612e62".
                var id = "backup-" + string.Join("", System.Text.Encoding.UTF8.GetBytes(fi.Name).Select(b => b.ToString("x2")));
                // CreatedAt comes from the file's UTC creation time, and the Content link points
                // at GetContent by file name.
                var entity = new BackupEntity
                {
                    Id = id,
                    Filename = fi.Name,
                    FileSizeBytes = fi.Length,
                    CreatedAt = fi.CreationTimeUtc.ToUniversalTime().ToApiString(),
                    Links =
                    {
                        ["Self"] = Qualify("/" + id),
                        ["Content"] = Qualify("/files/" + fi.Name),
                        ["Group"] = Qualify("/resources")
                    }
                };
                allFiles.Add(entity);
            }
            catch (Exception ex)
            {
                // A file that cannot be inspected is skipped with a warning, so one bad entry does
                // not fail the whole listing.
                Log.Warning(ex, "Could not retrieve backup file info for {Filename}", file);
            }
        }

        return [.. allFiles];
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.System)]
    public IActionResult GetMany()
    {
        var all = LoadAll();
        return Json(all);
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return BadRequest("An id must be specified.");

        var all = LoadAll();
        // Ids are recomputed on every call; SingleOrDefault throws if two entries share an id.
        var matchingFile = all.SingleOrDefault(b => b.Id == id);
        if (matchingFile is not null)
            return Json(matchingFile);

        return NotFound();
    }

    [HttpGet]
    [Route("files/{filename}")]
    [Demand(Permission.System)]
    public IActionResult GetContent(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return BadRequest("A filename must be specified.");

        // The using declaration disposes the audit operation when the action returns, whichever
        // path it takes.
        using var op = AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "Backup", "Download", "Request to download backup {Filename}", filename);

        // Only a name matching a current backup file is served, and the path sent comes from that
        // file's FileInfo rather than from the request.
        var matchingFile = _backupWriter.Value.FileSet.GetCurrentBackupFiles().Select(f => new FileInfo(f)).SingleOrDefault(fi => fi.Name == filename);
        if (matchingFile is null)
        {
            op.Abandon("File is not known system backup file");
            return NotFound();
        }

        op.Complete("Beginning download");

        return PhysicalFile(matchingFile.FullName, "application/octet-stream", matchingFile.Name);
    }

    [HttpPost]
    [Route("immediate")]
    [Demand(Permission.System)]
    [AllowInsecureCsrfPost]
    public IActionResult CreateImmediateBackup()
    {
        AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Backup", "CreateImmediate", "Creating an immediate backup");

        // Each request gets its own uniquely named temporary directory, so concurrent immediate
        // backups do not share output files.
        var tempPath = Path.GetTempPath();
        var subDir = Path.Combine(tempPath, Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(subDir);
        try
        {
            using var cancel = new CancellationTokenSource();
            // The backup is cancelled after five minutes.
            cancel.CancelAfter(TimeSpan.FromMinutes(5));

            // A false result is reported as a 400 with a timeout message.
            if (!_backupWriter.Value.TryBackupNow(cancel.Token, DateTime.UtcNow, out var tempBackupFile, true, subDir))
                return BadRequest("The backup operation timed out.");

            // The whole backup is read into memory because the finally block deletes the directory
            // before the response body is written.
            var tempBackupContent = System.IO.File.ReadAllBytes(tempBackupFile);

            // The download name is built from the current UTC tick count in hex, giving a distinct
            // name per request.
            ControllerContext.HttpContext.Response.Headers["Content-Disposition"] = $"attachment; filename=immediate-{DateTime.UtcNow.Ticks:x}.seqbac";
            return File(tempBackupContent, "application/octet-stream");
        }
        finally
        {
            // Cleanup runs on success, timeout and exception alike; a failed delete is only logged
            // and does not change the response.
            if (Directory.Exists(subDir))
            {
                try
                {
                    Directory.Delete(subDir, true);
                }
                catch (Exception ex)
                {
                    Log.ForContext<BackupsController>().Error(ex, "Could not delete temporary directory {Path}", subDir);
                }
            }
        }
    }
}
