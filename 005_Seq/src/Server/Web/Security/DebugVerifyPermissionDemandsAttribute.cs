/*
 * Class-only marker attribute with no members or behaviour of its own.
 */
namespace Seq.Server.Web.Security;

[AttributeUsage(AttributeTargets.Class)]
public class DebugVerifyPermissionDemandsAttribute : Attribute;
