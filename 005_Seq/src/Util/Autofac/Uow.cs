/*
 * Pairs a resolved value with the lifetime that owns it, so disposing the wrapper drops the value
 * and disposes that lifetime.
 */
using System;
using System.Threading;
using Autofac.Util;

namespace Seq.Util.Autofac;

class Uow<T> : Disposable
{
    T? _value;
    IDisposable? _lifetime;

    public Uow(T? value, IDisposable? lifetime)
    {
        _value = value;
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
    }

    public T? Value => _value;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            var lt = _lifetime;

            // Clearing the field first means a second Dispose call reads null and does not dispose
            // the lifetime again.
            Interlocked.CompareExchange(ref _lifetime, null, lt);

            if (lt != null)
            {
                _value = default;
                lt.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
