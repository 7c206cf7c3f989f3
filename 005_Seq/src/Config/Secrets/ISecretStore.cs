/*
 * Secret key/value store supporting enumerate, set, try-get and clear; the out value may be null
 * only when TryGetSecret returns false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Config.Secrets;

interface ISecretStore
{
    IEnumerable<string> GetKeys();
    void SetSecret(string key, string secretValue);
    bool TryGetSecret(string key, [MaybeNullWhen(false)] out string secretValue);
    void ClearSecret(string key);
}
