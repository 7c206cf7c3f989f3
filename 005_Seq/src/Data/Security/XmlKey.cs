/*
 * Persisted document holding an XML element as a string, with an optional creation time and an
 * optional friendly name.
 */
namespace Seq.Data.Security;

class XmlKey : Document
{
    public DateTimeOffset? CreatedAt { get; set; }
    
    public string? FriendlyName { get; set; }
    
    public string? Element { get; set; }
}
