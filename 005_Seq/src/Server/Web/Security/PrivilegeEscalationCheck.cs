/*
 * Guards changes to users and API keys so that a caller cannot reach or grant permissions it does
 * not hold. Construction checks the target's permissions before the change, except on creation.
 * Complete checks the resulting permissions, except on removal. Dispose throws unless Complete
 * finished, so a using block around the change must end with a successful call to Complete. A
 * failed check throws a BadRequestException with a forbidden status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Security;
using Serilog;

namespace Seq.Server.Web.Security;

/// <summary>
/// Used to verify operations that will modify <see cref="ISeqPrincipal"/> objects do not allow granting/execution
/// of permissions that are not also held by the requesting user.
/// </summary>
class PrivilegeEscalationCheck : IDisposable
{
    readonly PrincipalSecurityStore _pss;
    readonly ISeqPrincipal _currentPrincipal;
    readonly DocumentSession _documentSession;
    readonly EscalationPoint _operation;
    readonly string? _targetPrincipalId;
    /// <summary>
    /// Set only when Complete passes; Dispose reads it.
    /// </summary>
    bool _completed = false;

    public PrivilegeEscalationCheck(PrincipalSecurityStore pss,
        ISeqPrincipal currentPrincipal,
        DocumentSession documentSession,
        EscalationPoint operation,
        ISeqPrincipal? targetPrincipalBefore = null)
    {
        _pss = pss;
        _currentPrincipal = currentPrincipal;
        _documentSession = documentSession;
        _operation = operation;
        // Only the id is kept, and on update it is compared with the entity passed to Complete.
        _targetPrincipalId = targetPrincipalBefore?.Id;
        Begin(targetPrincipalBefore);
    }

    void Begin(ISeqPrincipal? targetPrincipalBefore)
    {
        // Create has no prior state, so only the final permissions are checked in Complete.
        if (_operation == EscalationPoint.Create)
        {
            return;
        }

        // Update and Remove both need the entity's state before the change.
        if (targetPrincipalBefore == null)
        {
            throw new ArgumentNullException(nameof(targetPrincipalBefore));
        }

        if (_targetPrincipalId == null)
        {
            throw new InvalidOperationException("Apparently existing entity has no id.");
        }

        // The caller must already hold every permission the target holds. A caller without some
        // permission therefore cannot edit or remove a principal that has it.
        foreach (var targetPermission in ComputeAssignedPermissionsUnsafe(targetPrincipalBefore))
        {
            if (!_pss.HasPermission(_currentPrincipal, targetPermission))
            {
                Log.Warning("Principal {Principal} attempted to modify {TargetPrincipal}, but does not hold the {Permission} permission",
                    _currentPrincipal, targetPrincipalBefore, targetPermission);
                throw new BadRequestException("The operation is not permitted.", HttpStatusCode.Forbidden);
            }
        }
    }

    public void Complete(ISeqPrincipal? targetPrincipalAfter = null)
    {
        // Removal has no after state, so the constructor's check is the only one.
        if (_operation == EscalationPoint.Remove)
        {
            _completed = true;
            return;
        }

        if (targetPrincipalAfter == null)
        {
            throw new InvalidOperationException("Entity has lost its id.");
        }

        if (_operation == EscalationPoint.Update && _targetPrincipalId != targetPrincipalAfter.Id)
        {
            throw new InvalidOperationException("Entity being updated has changed ids before/after.");
        }

        // Checking the after state blocks grants. Adding to a key a permission the caller lacks
        // fails here, even though the before check passed.
        foreach (var targetPermission in ComputeAssignedPermissionsUnsafe(targetPrincipalAfter))
        {
            if (!_pss.HasPermission(_currentPrincipal, targetPermission))
            {
                Log.Warning("Principal {Principal} attempted to grant permission {Permission} to {TargetPrincipal}, but does not hold it",
                    _currentPrincipal, targetPermission, targetPrincipalAfter);
                throw new BadRequestException("The operation is not permitted.", HttpStatusCode.Forbidden);
            }
        }

        _completed = true;
    }

    IEnumerable<Permission> ComputeAssignedPermissionsUnsafe(ISeqPrincipal maybeModifiedPrincipal)
    {
        // API keys and users are both mutable security principals with direct access to assigned permissions, while
        // everything else is derived from the current state of entities in the database.
        return maybeModifiedPrincipal switch
        {
            ApiKey apiKey => apiKey.AssignedPermissions,
            User user => user.RoleIds.SelectMany(r => _documentSession.Load<Role>(r).Permissions).Distinct(),
            _ => throw new NotSupportedException("Principal type is not supported here.")
        };
    }

    public void Dispose()
    {
        if (!_completed)
        {
            // An unfinished check is logged as an error before the throw, so it is visible even if
            // the exception is swallowed.
            Log.Error("Privilege escalation check was not completed.");
            throw new InvalidOperationException("Privilege escalation check was not completed.");
        }
    }
}
