/*
 * Serves api/backups: lists the backup files in the writer's current file set as entities, streams
 * a chosen file for download, and creates an on-demand backup that is returned directly. Nothing
 * is stored per entity: every request rescans the files and derives each id from a file name, so
 * GetSingle and GetContent both find their target by rescanning. Downloads and immediate backups
 * are written to the audit log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Backups;
using Seq.Data.Security;
using Seq.Features.Audit;
using Seq.Features.Backups;
using Seq.Util;
using Seq.Web.Security;
using Seq.Web.Api.Shared;

namespace Seq.Web.Api;

[Route("api/backups")]
sealed class BackupsController : ResourceController
{
    readonly Lazy<BackupWriter> _backupWriter;
    readonly Lazy<IAuditLog> _auditLog;

    public BackupsController(Lazy<BackupWriter> backupWriter, Lazy<IAuditLog> auditLog) :
        base("backups")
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
        var description = base.DescribeResourceGroup();
        // Backups do not support creating individual items
        description.Links.Remove("Template");
        // The Immediate link points at CreateImmediateBackup.
        description.Links.Add("Immediate", Qualify("/immediate"));
        return description;
    }

    BackupEntity[] LoadAll()
    {
        var results = new List<BackupEntity>();

        var files = _backupWriter.Value.FileSet.GetCurrentBackupFiles();
        foreach (var file in files)
        {
            try
            {
                var fi = new FileInfo(file);

                // The id is "backup-" followed by two lowercase hex digits for each UTF-8 byte of
                // the file name, e.g. "a.b" becomes "backup-612e62". The same name always yields
                // the same id.
                var id = "backup-" + string.Join("", Encoding.UTF8.GetBytes(fi.Name).Select(b => b.ToString("x2")));

                var entity = new BackupEntity
                             {
                                 Id = id,
                                 Filename = fi.Name,
                                 FileSizeBytes = fi.Length,
                                 CreatedAt = fi.CreationTimeUtc.ToUniversalTime().ToApiString()
                             };

                entity.Links["Self"] = Qualify("/" + id);
                entity.Links["Content"] = Qualify("/files/" + fi.Name);
                entity.Links["Group"] = Qualify("/resources");

                results.Add(entity);
            }
            catch (Exception ex)
            {
                // A file that cannot be inspected, for example one deleted between listing and
                // reading its length, is skipped with a warning instead of failing the whole list.
                Log.Warning(ex, "Could not retrieve backup file info for {Filename}", file);
            }
        }

        return results.ToArray();
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.System)]
    public IActionResult GetMany()
    {
        return Json(LoadAll());
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return BadRequest("An id must be specified.");

        // The id is matched against a fresh listing, so a file that has since disappeared returns
        // 404.
        var backup = LoadAll().SingleOrDefault(b => b.Id == id);
        if (backup == null)
            return NotFound();

        return Json(backup);
    }

    [HttpPost]
    [Route("files/{filename}")]
    [Demand(Permission.System)]
    [WeakenCsrfContentTypeRestriction]
    [BrowserDownloadOnly]
    public IActionResult PostToDownloadContent(string filename)
    {
        return GetContent(filename);
    }

    [HttpGet]
    [Route("files/{filename}")]
    [Demand(Permission.System)]
    public IActionResult GetContent(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return BadRequest("A filename must be specified.");

        // The audit is declared with using, so it is disposed when the method returns on either
        // path.
        using var audit = AuditOperation.Begin(
            _auditLog.Value,
            CurrentPrincipal,
            "Backup",
            "Download",
            "Request to download backup {Filename}",
            filename);

        // A file is served only if the requested name equals the name of a current backup file;
        // any other name, including a path, gets 404 and an abandoned audit.
        var file =
            _backupWriter.Value.FileSet.GetCurrentBackupFiles()
                .Select(f => new FileInfo(f))
                .SingleOrDefault(fi => fi.Name == filename);
        if (file == null)
        {
            audit.Abandon("File is not known system backup file");
            return NotFound();
        }

        audit.Complete("Beginning download");
        return PhysicalFile(file.FullName, "application/octet-stream", file.Name);
    }

    [HttpPost]
    [Route("immediate")]
    [Demand(Permission.System)]
    [WeakenCsrfContentTypeRestriction]
    public IActionResult CreateImmediateBackup()
    {
        AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Backup", "CreateImmediate", "Creating an immediate backup");

        // Each call gets its own GUID-named temporary directory, which the finally block removes
        // whatever the outcome; a failure to delete it is only logged.
        var dir = Path.Join(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dir);

        try
        {
            // Create a 'backup'
            using var cts = new CancellationTokenSource();
            // The backup is cancelled after five minutes, and a false result from TryBackupNow is
            // reported as 400.
            cts.CancelAfter(TimeSpan.FromMinutes(5));

            if (!_backupWriter.Value.TryBackupNow(cts.Token, DateTime.UtcNow, out var file, true, dir))
            {
                return BadRequest("The backup operation timed out.");
            }

            // Fully load the backup into memory so we can delete it
            var bytes = System.IO.File.ReadAllBytes(file);

            // Set a file name hint
            ControllerContext.HttpContext.Response.Headers["Content-Disposition"] = $"attachment; filename=immediate-{DateTime.UtcNow.Ticks:x}.seqbac";

            // The bytes are already held in memory, so the finally block can delete the temporary
            // directory before the response body is written.
            return File(bytes, "application/octet-stream");
        }
        finally
        {
            if (Directory.Exists(dir))
            {
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception ex)
                {
                    Log.ForContext<BackupsController>().Error(ex, "Could not delete temporary directory {Path}", dir);
                }
            }
        }
    }
}
