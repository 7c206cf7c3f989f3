/*
 * Exposes server backups as an administrator-only HTTP resource: listing the backup files that the
 * BackupWriter currently reports, fetching one entry by id, downloading a file by name, and
 * creating a backup on demand. Entries are rebuilt from the file system on every request, so ids
 * are derived from file names rather than stored. An immediate backup is written into a fresh
 * temporary directory and read fully into memory, and that directory is then deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Nancy;
using Nancy.Responses;
using Seq.Api.Model;
using Seq.Api.Model.Backups;
using Seq.Server.Features.Backups;
using Seq.Server.Util;
using Serilog;

namespace Seq.Server.Web.Api
{
    class BackupsModule : ResourceModule
    {
        /// <summary>
        /// The writer is constructed only when a handler first reads Value.
        /// </summary>
        readonly Lazy<BackupWriter> _backupWriter;

        public BackupsModule(Lazy<BackupWriter> backupWriter)
            : base("backups")
        {
            _backupWriter = backupWriter;
            Get["/files/{filename}"] = p => GetContent((string)p.filename);
            Post["/immediate"] = p => CreateImmediateBackup();
        }

        protected override bool IsAuthorized()
        {
            return CurrentPrincipal.IsAdministrator;
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var res = base.DescribeResourceGroup();
            // Swaps the inherited Template link for a link to the immediate-backup endpoint.
            res.Links.Remove("Template");
            res.Links.Add("Immediate", Qualify("/immediate", true));
            return res;
        }

        BackupEntity[] LoadAll()
        {
            var backups = new List<BackupEntity>();

            foreach (var filename in _backupWriter.Value.GetCurrentBackupFiles())
            {
                // A file that cannot be inspected is logged and skipped, so one bad file does not
                // fail the whole listing.
                try
                {
                    var info = new FileInfo(filename);
                    // The id is "backup-" plus the lowercase hex of the name's UTF-8 bytes, so a
                    // file named "ab" (bytes 0x61, 0x62) gets the id "backup-6162".
                    var id = "backup-"+string.Join("", System.Text.Encoding.UTF8.GetBytes(info.Name).Select(b => b.ToString("x2")));

                    var backup = new BackupEntity
                    {
                        Id = id,
                        Filename = info.Name,
                        FileSizeBytes = info.Length,
                        CreatedAt = info.CreationTimeUtc.ToUniversalTime().ToApiString()
                    };

                    backup.Links["Self"] = Qualify("/" + id, true);
                    backup.Links["Content"] = Qualify("/files/" + info.Name, true);
                    backup.Links["Group"] = Qualify("/resources", true);

                    backups.Add(backup);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not retrieve backup file info for {Filename}", filename);
                }
            }

            return backups.ToArray();
        }

        protected override Response GetMany()
        {
            return Json(LoadAll());
        }

        protected override Response GetSingle(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return BadRequest("An id must be specified.");
            // Each lookup rescans the backup files and compares the derived ids.
            var backup = LoadAll().SingleOrDefault(b => b.Id == id);
            if (backup == null) return NotFound();
            return Json(backup);
        }

        Response GetContent(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename)) return BadRequest("A filename must be specified.");
            // Matches on the bare file name only, so a directory path in the request never
            // matches.
            var found =
                _backupWriter.Value.GetCurrentBackupFiles().Select(f => new FileInfo(f)).SingleOrDefault(fi => fi.Name == filename);

            if (found == null) return NotFound();

            // Nancy's file response serves only paths under SafePaths; Union adds the backup
            // directory once, however many downloads occur.
            GenericFileResponse.SafePaths = GenericFileResponse.SafePaths.Union(new[] {found.DirectoryName}).ToList();

            return Response.AsFile(found.FullName, "application/octet-stream");
        }

        Response CreateImmediateBackup()
        {
            var tmp = Path.GetTempPath();
            var output = Path.Combine(tmp, Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(output);

            try
            {
                var cts = new CancellationTokenSource();
                // If the backup does not finish within five minutes, TryBackupNow returns false
                // and the client receives a 400 response.
                cts.CancelAfter(TimeSpan.FromMinutes(5));
                string backupFilename;
                if (!_backupWriter.Value.TryBackupNow(cts.Token, DateTime.UtcNow, out backupFilename, true, output))
                    return BadRequest("The backup operation timed out.");

                // The bytes are copied into memory because the finally block deletes the directory
                // holding the file before the response body is written.
                var bytes = File.ReadAllBytes(backupFilename);
                var response = Response.FromStream(new MemoryStream(bytes), "application/octet-stream");
                // The download name uses the current ticks in hex; for example, 255 ticks would
                // give "immediate-ff.seqbac".
                response.Headers.Add("Content-Disposition", $"attachment; filename=immediate-{DateTime.UtcNow.Ticks:x}.seqbac");
                return response;
            }
            finally
            {
                if (Directory.Exists(output))
                {
                    try
                    {
                        // A failed delete is logged rather than rethrown, so the backup is still
                        // returned.
                        Directory.Delete(output, true);
                    }
                    catch (Exception ex)
                    {
                        Log.ForContext<BackupsModule>()
                            .Error(ex, "Could not delete temporary directory {Path}", output);
                    }
                }
            }
        }
    }
}
