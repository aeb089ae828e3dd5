/*
 * Hands out items from one source sequence in batches. Each GetNextItems call resumes the shared
 * enumerator, maps elements through the getter and keeps the non-null ones that pass the validity
 * check. An empty result means the source is used up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class BatchBuilder<T, TResult>
    {
        private readonly int _returnSize;
        private readonly IEnumerator<T> _enumerator;
        private readonly Func<TResult, bool> _isValid;
        private readonly Func<T, TResult> _getItem;

        public BatchBuilder(IEnumerable<T> references, Func<TResult, bool> isValid, Func<T, TResult> getItem, int returnSize = 100)
        {
            // A null source becomes an empty enumerator, so every call then returns an empty list.
            _enumerator = (references != null ? references.GetEnumerator() : null) ?? Enumerable.Empty<T>().GetEnumerator(); 
            _isValid = isValid;
            _getItem = getItem;
            // Zero or negative sizes fall back to 100.
            _returnSize = returnSize > 0 ? returnSize : 100;
        }

        public IList<TResult> GetNextItems()
        {
            var list = new List<TResult>();

            while (_enumerator.MoveNext())
            {
                var item = _getItem(_enumerator.Current);
                if (item != null && _isValid(item))
                {
                    list.Add(item);
                }

                // Checked after every element, so with size 2 the elements valid, invalid, valid
                // are all consumed to fill one batch of two.
                if (list.Count >= _returnSize)
                {
                    break;
                }
            }

            return list;
        }
    }
}
