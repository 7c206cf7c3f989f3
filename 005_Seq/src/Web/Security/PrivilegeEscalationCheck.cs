/*
 * Guards changes to API keys and users so that a principal cannot hand out permissions it does not
 * hold itself. The constructor checks the target as it was (skipped for Create), and Complete
 * checks the target as it will be (skipped for Remove). Dispose throws if Complete was never
 * reached, so callers wrap the change in a using block and call Complete once the new state is
 * built. A failed check logs a warning naming the missing permission and throws a 403
 * BadRequestException.
 */
using System.Net;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Features.Security;
using Seq.Metastore;
using Serilog;

namespace Seq.Web.Security;

class PrivilegeEscalationCheck : IDisposable
{
    readonly PrincipalSecurityStore _pss;
    readonly ISeqPrincipal _currentPrincipal;
    readonly DocumentSession _documentSession;
    readonly EscalationPoint _operation;
    readonly string? _targetPrincipalId;
    /// <summary>
    /// Set only by Complete, either after its checks pass or straight away for Remove; Dispose
    /// relies on it.
    /// </summary>
    bool _completed;

    public PrivilegeEscalationCheck(
        PrincipalSecurityStore pss,
        ISeqPrincipal currentPrincipal,
        DocumentSession documentSession,
        EscalationPoint operation,
        ISeqPrincipal? targetPrincipalBefore = null)
    {
        _pss = pss;
        _currentPrincipal = currentPrincipal;
        _documentSession = documentSession;
        _operation = operation;
        // Kept so that Complete can confirm an Update did not change the target's id.
        _targetPrincipalId = targetPrincipalBefore?.Id;
        
        // Begin runs inside the constructor, so a failed before-state check throws before the
        // caller has an object to dispose.
        Begin(targetPrincipalBefore);
    }

    void Begin(ISeqPrincipal? targetPrincipalBefore)
    {
        // A principal being created has no earlier state to check.
        if (_operation == EscalationPoint.Create)
            return;
        
        if (targetPrincipalBefore == null)
            throw new ArgumentNullException(nameof(targetPrincipalBefore));

        if (_targetPrincipalId == null)
            throw new InvalidOperationException("Apparently existing entity has no id.");

        // If modifying, we need to hold all the permissions the target principal has, both before and after
        // modification.
        foreach (var permission in ComputeAssignedPermissionsUnsafe(targetPrincipalBefore!))
        {
            // The actor must hold every permission of the existing target. For example, if the
            // target holds three permissions and the actor holds two of them, the third one causes
            // the rejection.
            if (_pss.HasPermission(_currentPrincipal, permission))
                continue;
            
            Log.Warning("Principal {Principal} attempted to modify {TargetPrincipal}, but does not hold the {Permission} permission", _currentPrincipal, targetPrincipalBefore, permission);
            throw new BadRequestException("The operation is not permitted.", HttpStatusCode.Forbidden);
        }
    }

    public void Complete(ISeqPrincipal? targetPrincipalAfter = null)
    {
        // Removal needs only the before-state check that Begin has already done.
        if (_operation == EscalationPoint.Remove)
        {
            _completed = true;
            return;
        }

        if (targetPrincipalAfter == null)
            throw new InvalidOperationException("Entity has lost its id.");

        // Create has no earlier id, so the id comparison applies only to Update.
        if (_operation == EscalationPoint.Update && _targetPrincipalId != targetPrincipalAfter.Id)
            throw new InvalidOperationException("Entity being updated has changed ids before/after.");
        
        // If modifying, we need to hold all the permissions the target principal has, both before and after
        // modification.
        foreach (var permission in ComputeAssignedPermissionsUnsafe(targetPrincipalAfter))
        {
            // This after-state check blocks grants. Adding a permission the actor lacks fails even
            // though the before-state check passed.
            if (_pss.HasPermission(_currentPrincipal, permission))
                continue;
            
            Log.Warning("Principal {Principal} attempted to grant permission {Permission} to {TargetPrincipal}, but does not hold it", _currentPrincipal, permission, targetPrincipalAfter);
            throw new BadRequestException("The operation is not permitted.", HttpStatusCode.Forbidden);
        }

        _completed = true;
    }

    IEnumerable<Permission> ComputeAssignedPermissionsUnsafe(ISeqPrincipal maybeModifiedPrincipal)
    {
        // A user's permissions are the distinct union across its roles: roles granting {A,B} and
        // {B,C} yield A, B and C. Each role is loaded by id from the session. Principal types
        // other than API keys and users throw NotSupportedException.
        return maybeModifiedPrincipal switch
        {
            ApiKey apiKey => apiKey.AssignedPermissions,
            User user => user.RoleIds.SelectMany(r => _documentSession.Load<Role>(r).Permissions).Distinct(),
            _ => throw new NotSupportedException("Principal type is not supported here.")
        };
    }

    public void Dispose()
    {
        // An early return between construction and Complete is logged and raised here, so a
        // skipped after-state check fails loudly instead of passing quietly.
        if (!_completed)
        {
            Log.Error("Privilege escalation check was not completed.");
            throw new InvalidOperationException("Privilege escalation check was not completed.");
        }
    }
}
