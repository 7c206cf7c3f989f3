/*
 * Describes a backup as an Entity; CreatedAt is kept as a string, not as a DateTime.
 */
namespace Seq.Api.Model.Backups {
    public class BackupEntity : Entity {
        public string Filename { get; set; }

        public string CreatedAt { get; set; }

        public long FileSizeBytes { get; set; }
    }
}
