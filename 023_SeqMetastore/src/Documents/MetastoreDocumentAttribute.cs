namespace Seq.Metastore.Documents;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MetastoreDocumentAttribute : Attribute
{
    /// <summary>
    /// Replaces the default prefix, the lowercase type name followed by a hyphen.
    /// </summary>
    public string? IdPrefix { get; set; }

    /// <summary>
    /// Stores overwrite whatever version is stored, and documents may be removed by id alone.
    /// </summary>
    public bool RelaxedVersioning { get; set; }
}
