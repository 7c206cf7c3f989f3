/*
 * Marker attribute for classes; it carries no data or behaviour of its own.
 */
namespace Seq.Web.Security;

[AttributeUsage(AttributeTargets.Class)]
public class DebugVerifyPermissionDemandsAttribute : Attribute { }
