/*
 * A sharable document is personal when it has an owner id, and shared when the owner id is null.
 */
namespace Seq.Server.Data
{
    static class SharableDocumentExtensions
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
}
