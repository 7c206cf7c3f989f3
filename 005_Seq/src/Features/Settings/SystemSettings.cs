/*
 * Keeps the current configuration document in two forms: as stored, and with setting overrides
 * applied. HasCurrent loads both lazily from the document store under a lock; Current returns the
 * overridden form, Update writes changes back without overridden values, and Invalidate drops both
 * so the next read reloads. Current and Update work only once the configuration document exists in
 * the store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using Seq.Data.Settings;
using Seq.Metastore;

#nullable enable

namespace Seq.Features.Settings;

class SystemSettings : IGetCurrentConfiguration
{
    readonly Lock _lock = new();
    readonly DocumentStore _documentStore;
    readonly SettingOverrides _overrides;
    /// <summary>
    /// _stored excludes overrides and is the base for Update; _effective is _stored with overrides
    /// applied, and null means nothing is loaded.
    /// </summary>
    Configuration? _stored;
    Configuration? _effective;

    public SystemSettings(DocumentStore documentStore, SettingOverrides overrides)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _overrides = overrides ?? throw new ArgumentNullException(nameof(overrides));
    }

    public IReadOnlyCollection<string> ReadOnlySettingNames => _overrides.Names;
    public bool IsReadOnly(string settingName) => _overrides.Contains(settingName);

    public bool HasCurrent
    {
        get
        {
            // Fast path without the lock once loaded; the second check below covers a thread that
            // finished loading while this one waited.
            if (_effective != null)
            {
                return true;
            }

            using var scope = _lock.EnterScope();

            if (_effective != null)
            {
                return true;
            }

            using var session = _documentStore.BeginSession();

            if (!session.TryLoad("configuration-current", out Configuration? stored))
            {
                // Nothing is cached on a miss, so a later call tries the load again, for example
                // after the document has been created.
                return false;
            }

            _stored = stored;
            _effective = _overrides.Apply(stored);
            return true;
        }
    }

    public IReadOnlyConfiguration Current =>
        HasCurrent ? _effective! :
        throw new InvalidOperationException("The metastore has not been initialized; no configuration document has been created.");

    public void Update([InstantHandle] Action<Configuration> update)
    {
        if (update == null) throw new ArgumentNullException(nameof(update));
        // Calling HasCurrent first makes sure _stored is loaded before the lock is taken and it is
        // read.
        if (!HasCurrent) throw new InvalidOperationException("The configuration cannot be updated until the metastore has been initialized.");

        using var scope = _lock.EnterScope();

        // Build the mutable configuration used for updating from the current, stored configuration (without settings overrides).

        var configuration = _overrides.Apply(_stored!);
        update(configuration); // Update the configuration using the callback.
        var updated = _overrides.ToStorable(configuration, _stored!); // Determine the new configuration to store: do not store overridden values. Preserve existing configuration for otherwise unchanged values.

        using var session = _documentStore.BeginSession();
        session.Store(updated);

        _stored = updated;
        _effective = _overrides.Apply(updated);

        Interlocked.MemoryBarrierProcessWide(); // Value visibility guarantee.
    }

    public void Invalidate()
    {
        using var scope = _lock.EnterScope();
        // Both fields are cleared together, so the next HasCurrent reloads from the store.
        _effective = null;
        _stored = null!;
        Interlocked.MemoryBarrierProcessWide();
    }
}
