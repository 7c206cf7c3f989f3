/*
 * Lists the permission values; Undefined is 0, so an unset permission reads as Undefined.
 */
namespace Seq.Api.Model.Security {
    public enum Permission {
        Undefined,
        Public,
        Ingest,
        Read,
        Write,
        Setup,
        Project,
        System,
        Organization
    }
}
