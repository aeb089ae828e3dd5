/*
 * Holds two internal helpers. The first is a disposable wrapper that gives each thread its own
 * value, created lazily by a factory and tagged with a caller-supplied Guid. The second is a
 * comparer that ranks types by their position in one given type's inheritance chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal class ThreadLocalWrapper<T> : IDisposable
    {
        public Guid UniqueId { get; }

        public T Value => _threadLocal.Value;

        private ThreadLocal<T> _threadLocal;

        public ThreadLocalWrapper(Guid uniqueId, Func<T> valueFactory)
        {
            UniqueId = uniqueId;

            if (valueFactory is null) throw new ArgumentNullException(nameof(valueFactory));
            _threadLocal = new ThreadLocal<T>(valueFactory);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// IsValueCreated and Value refer to the calling thread, so only that thread's value is
        /// disposed, and only when it is IDisposable. Nulling the field makes a second Dispose
        /// return early.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_threadLocal == null) return;

            if (_threadLocal.IsValueCreated && _threadLocal.Value is IDisposable disposable)
            {
                disposable.Dispose();
            }
            _threadLocal.Dispose();
            _threadLocal = null;
        }
    }

    internal sealed class TypeHierarchyComparer : IComparer<Type>
    {
        private readonly List<Type> _hierarchy;

        /// <summary>
        /// Records the type and then its base types, most derived first, stopping before object.
        /// </summary>
        public TypeHierarchyComparer(Type type)
        {
            _ = type ?? throw new ArgumentNullException(nameof(type));
            _hierarchy = new List<Type>();
            var currentType = type;

            while (currentType != null && currentType != typeof(object))
            {
                _hierarchy.Add(currentType);
                currentType = currentType.BaseType;
            }
        }

        /// <summary>
        /// With C deriving from B and B from A, the list is [C, B, A] and Compare(C, A) is 0 - 2 =
        /// -2, so more derived types sort first. Nulls sort first, then types outside the chain.
        /// </summary>
        public int Compare(Type x, Type y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            var xIndex = _hierarchy.IndexOf(x);
            var yIndex = _hierarchy.IndexOf(y);
            if (xIndex == -1 && yIndex == -1) return 0;
            if (xIndex == -1) return -1;
            if (yIndex == -1) return 1;

            return xIndex - yIndex;
        }
    }
}
