/*
 * Pairs a fixed id with a ThreadLocal value, so each thread gets its own value, created on first
 * read by the given factory.
 */
using System;
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

internal class ThreadLocalWrapper<T> : IDisposable
{
    private readonly Guid _uniqueId;
    private ThreadLocal<T> _threadLocal;

    public ThreadLocalWrapper(Guid uniqueId, Func<T> valueFactory)
    {
        this._uniqueId = uniqueId;

        // The id is stored before this check, but a null factory still fails construction with
        // ArgumentNullException.
        if (valueFactory == null)
        {
            throw new ArgumentNullException("valueFactory");
        }

        _threadLocal = new ThreadLocal<T>(valueFactory);
    }

    public Guid UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public T Value
    {
        get
        {
            return _threadLocal.Value;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // A second Dispose returns here.
        if (_threadLocal == null)
        {
            return;
        }

        // IsValueCreated and Value refer to the calling thread only, so only that thread's value
        // is disposed; values created on other threads are not disposed here.
        if (_threadLocal.IsValueCreated)
        {
            (_threadLocal.Value as IDisposable)?.Dispose();
        }

        _threadLocal.Dispose();
        _threadLocal = null;
    }
}
