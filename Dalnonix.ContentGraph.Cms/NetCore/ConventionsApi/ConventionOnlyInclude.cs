/*
 * Tracks the only-include list for a ConventionRepository. A null set means the mode is off, an
 * empty set excludes every content type, and each Except<T> lets one more type through.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    public class ConventionOnlyInclude
    {
        private HashSet<Type> _onlyIncludedTypes;
        private readonly ConventionRepository _parentRepo;

        internal ConventionOnlyInclude(ConventionRepository parentRepo)
        {
            _parentRepo = parentRepo;
        }

        internal void Clear()
        {
            _onlyIncludedTypes = null;
            _parentRepo.OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
        }

        /// <summary>
        /// Requires the set created by ExcludeAllContentTypes, and reports the change through the
        /// parent's event.
        /// </summary>
        public ConventionOnlyInclude Except<T>() where T : IContentData
        {
            _onlyIncludedTypes.Add(typeof(T));
            _parentRepo.OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
            return this;
        }

        /// <summary>
        /// Replaces any earlier set, so calling ExcludeAllContentTypes again drops the types added
        /// by Except.
        /// </summary>
        internal void InitizeIncludeTypes()
        {
            _onlyIncludedTypes = new HashSet<Type>();
        }

        public IReadOnlySet<Type> OnlyInclude() => _onlyIncludedTypes;
    }
}
