/*
 * Collects the developer's rules for which content types and fields are sent: interfaces and
 * abstract types to include, content types to exclude, per-type field conventions, and an optional
 * only-include list held by ConventionOnlyInclude. The configuration methods return the
 * repository, or the only-include object, for chaining. The include, exclude and exclude-all
 * methods raise OnConventionsChange so that subscribers can react. Serialization then calls
 * ShouldSerializeContentType, IsPropertyExcluded and GetIncludedAbstractTypes. Once
 * ExcludeAllContentTypes has been called, the explicit exclude list is ignored and only the
 * excepted types pass.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    public class ConventionRepository
    {
        private readonly IDictionary<Type, ConventionType> _fieldConventions;
        private readonly HashSet<Type> _includedInterfacesAndAbstractTypes;
        private readonly HashSet<Type> _excludeTypes;
        private readonly ConventionOnlyInclude _conventionOnlyInclude;
        /// <summary>
        /// Raised with either this repository or its ConventionOnlyInclude as sender.
        /// ForInstancesOf does not raise it.
        /// </summary>
        internal EventHandler<ConventionChangeEventArgs> OnConventionsChange;

        public ConventionRepository()
        {
            _fieldConventions = new Dictionary<Type, ConventionType>();
            _includedInterfacesAndAbstractTypes = new HashSet<Type>();
            _excludeTypes = new HashSet<Type>();
            _conventionOnlyInclude = new ConventionOnlyInclude(this);
        }

        /// <summary>
        /// Also turns off only-include mode, and that reset raises OnConventionsChange.
        /// </summary>
        internal void Clear()
        {
            _fieldConventions.Clear();
            _includedInterfacesAndAbstractTypes.Clear();
            _excludeTypes.Clear();
            _conventionOnlyInclude.Clear();
        }

        public IReadOnlySet<Type> GetIncludedInterfacesAndAbstractTypes()
        {
            return _includedInterfacesAndAbstractTypes;
        }

        /// <summary>
        /// Returns null in only-include mode, which is how ShouldSerializeContentType ignores
        /// exclusions there.
        /// </summary>
        public IReadOnlySet<Type> GetExplicitlyExcludedContentTypes() => HasSetOnlyInclude() ? null : _excludeTypes;

        public bool HasSetOnlyInclude() => GetOnlyIncludeTypes() != null;

        /// <summary>
        /// True only after ExcludeAllContentTypes and before any Except call.
        /// </summary>
        public bool IsExcludeAllContentType() => HasSetOnlyInclude() && !GetOnlyIncludeTypes().Any();

        public IReadOnlySet<Type> GetOnlyIncludeTypes() => _conventionOnlyInclude.OnlyInclude();
        public IReadOnlySet<Type> GetTypesWithFieldConventions() => _fieldConventions.Keys.ToHashSet();

        /// <summary>
        /// A convention registered for a base class or interface also applies to its derived types.
        /// With conventions on B and on D, where D derives from B, GetFieldConventions(D) returns
        /// both, while GetFieldConventions(B) returns only B's.
        /// </summary>
        public IReadOnlySet<ConventionType> GetFieldConventions(Type type)
        {
            var applicableConventionKeys = _fieldConventions.Keys.Where(x => x.IsAssignableFrom(type));
            var fieldConventions = new HashSet<ConventionType>();
            foreach (var key in applicableConventionKeys)
            {
                fieldConventions.Add(_fieldConventions[key]);
            }

            return fieldConventions;
        }

        public ConventionRepository IncludeInterface<T>()
        {
            var type = typeof(T);
            if (!type.IsInterface) throw new ArgumentException($"The type '{type}' is not an interface");
            _includedInterfacesAndAbstractTypes.Add(typeof(T));
            OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
            return this;
        }

        public ConventionRepository IncludeAbstract<T>()
        {
            var type = typeof(T);
            if (type.IsInterface) throw new ArgumentException($"The type '{type}' must not be an interface, use IncludeInterface instead");
            if (!type.IsAbstract) throw new ArgumentException($"The type '{type}' is not an abstract type");
            _includedInterfacesAndAbstractTypes.Add(typeof(T));
            OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
            return this;
        }

        public ConventionRepository ExcludeContentType<T>() where T : IContentData
        {
            _excludeTypes.Add(typeof(T));
            OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
            return this;
        }

        public ConventionOnlyInclude ExcludeAllContentTypes()
        {
            _conventionOnlyInclude.InitizeIncludeTypes();
            OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());
            return _conventionOnlyInclude;
        }

        /// <summary>
        /// Creates the convention for exactly typeof(T) once and returns the same instance on later
        /// calls, so field rules for one type accumulate.
        /// </summary>
        public ConventionType<T> ForInstancesOf<T>() where T : IContentData
        {
            if (!_fieldConventions.ContainsKey(typeof(T)))
            {
                _fieldConventions.Add(typeof(T), new ConventionType<T>(this));
            }

            return _fieldConventions[typeof(T)] as ConventionType<T>;
        }

        internal bool IsPropertyExcluded(ContentType contentType, string propertyName)
        {
            // Properties of content types without a model type are never excluded.
            if (contentType == null || contentType.ModelType == null) return false;
            var conventions = GetFieldConventions(contentType.ModelType);
            foreach (var type in conventions)
            {
                if (type.GetExcludedFields().Contains(propertyName)) return true;
            }

            return false;
        }

        internal bool IsPropertyIncluded(ContentType contentType, string propertyName) =>
            !IsPropertyExcluded(contentType, propertyName); // we only exclude fields in sdk atm

        /// <summary>
        /// A null type is always serialized. For example, after
        /// ExcludeAllContentTypes().Except&lt;A&gt;(), type A returns true and B returns false.
        /// Without only-include mode, a type returns false only when ExcludeContentType added it.
        /// </summary>
        internal bool ShouldSerializeContentType(Type type)
        {
            if (type == null) return true;
            var includeTypes = GetOnlyIncludeTypes();
            return !((GetExplicitlyExcludedContentTypes()?.Contains(type) ?? false) || (HasSetOnlyInclude() && !includeTypes?.Contains(type) == true));
        }

        /// <summary>
        /// Keeps those base types from GetBaseTypes that were registered with IncludeInterface or
        /// IncludeAbstract, and never object.
        /// </summary>
        internal IEnumerable<Type> GetIncludedAbstractTypes(Type type)
        {
            var includedTypes = GetIncludedInterfacesAndAbstractTypes();
            return type.GetBaseTypes()
                .Where(t => includedTypes.Contains(t) && t != typeof(object));
        }
    }
}
