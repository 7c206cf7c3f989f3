using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Workers;
using Seq.Features.Inputs;
using Seq.Features.Security;
using Seq.Metastore;
using Seq.Metastore.Documents;
using ILogger = Serilog.ILogger;

namespace Seq.Data.Inputs.Deletions;

/// <summary>
/// Clears cached state for a deleted API key. The policy never blocks a deletion.
/// </summary>
class ApiKeyDeletedPrincipalStatePolicy : DeletionPolicy, IDeletionPolicy<ApiKey>
{
    public ApiKeyDeletedPrincipalStatePolicy(DocumentSession store, Lazy<InputApiKeyCache> inputApiKeys, Lazy<PrincipalSecurityStore> permissionsCache, Lazy<WorkerPool> workerPool) : base(store)
    {
        _inputApiKeys = inputApiKeys;
        _permissionsCache = permissionsCache;
        _workerPool = workerPool;
    }

    public bool CanDelete(ApiKey document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var apiKeyId = document.Id;
        
        // Need to do these lazily as we cannot be sure that the key has been deleted at the time the policy is invoked
        plan.Finally(() =>
        {
            // If we just deleted the default API key (during a reset), the effect might not yet be visible to the store
            if (Store.TryLoad<ApiKey>(apiKeyId, out _)) return;

            _inputApiKeys.Value.Remove(document);
            _permissionsCache.Value.Clear(apiKeyId);
            // Workers running on behalf of the key are cancelled so they cannot keep acting with
            // its permissions after deletion.
            _workerPool.Value.CancelBelongingToPrincipal(apiKeyId);
        });
        reason = null;
        return true;
    }

    readonly Lazy<InputApiKeyCache> _inputApiKeys;
    readonly Lazy<PrincipalSecurityStore> _permissionsCache;
    readonly Lazy<WorkerPool> _workerPool;
}
