/*
 * A sharable document counts as personal when it has an OwnerId and as shared when OwnerId is
 * null.
 */
namespace Seq.Data;

internal static class SharableDocumentExtensions
{
    public static bool IsPersonal(this ISharableDocument @this)
    {
        return @this.OwnerId != null;
    }

    public static bool IsShared(this ISharableDocument @this)
    {
        return !@this.IsPersonal();
    }
}
