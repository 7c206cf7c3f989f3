namespace Seq.Metastore;

/// <summary>
/// A document was stored over a version other than the one it was loaded from.
/// </summary>
public class DocumentConflictException(string message) : Exception(message);
