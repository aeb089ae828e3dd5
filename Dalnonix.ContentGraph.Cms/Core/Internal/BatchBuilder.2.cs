/*
 * Hands out items from a source sequence in batches. Each GetNextItems call advances one shared
 * enumerator, maps each element with getItem, and keeps the non-null results that pass isValid. It
 * stops once the batch reaches returnSize. Later calls resume where the last one stopped, and an
 * empty list means the source is exhausted.
 */
using System;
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
            _enumerator = references?.GetEnumerator() ?? Enumerable.Empty<T>().GetEnumerator();
            _isValid = isValid;
            _getItem = getItem;
            // Zero or negative sizes fall back to 100.
            _returnSize = returnSize > 0 ? returnSize : 100;
        }

        public IList<TResult> GetNextItems()
        {
            var batch = new List<TResult>();

            while (_enumerator.MoveNext())
            {
                var item = _getItem(_enumerator.Current);

                if (item != null && _isValid(item))
                {
                    batch.Add(item);
                }
                // Skipped items don't count, so one batch may use up more source elements than
                // returnSize.
                if (batch.Count >= _returnSize)
                {
                    break;
                }
            }
            return batch;
        }
    }
}
