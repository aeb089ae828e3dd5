/*
 * Holds the convention settings for one content type: excluded field paths, indexing types by
 * path, and additional field expressions keyed by AdditionalFieldPath. The generic subclass fills
 * these collections, and the members here read them back. GetExcludedFields returns the live set,
 * while the other set getters return new HashSet snapshots. Values for additional fields are
 * computed by compiling the stored lambdas on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// A convention type information
    /// </summary>
    public class ConventionType
    {
        /// <summary>
        /// Excluded fields
        /// </summary>
        protected readonly HashSet<string> _excludeFields = new();

        /// <summary>
        /// Indicates which indexing type should be used for a specific fiield / property
        /// </summary>
        protected readonly IDictionary<string, IndexingType> _fieldIndexingTypes = new Dictionary<string, IndexingType>();

        /// <summary>
        /// Additional fields included from the class
        /// </summary>
        protected readonly IDictionary<AdditionalFieldPath, Expression> _includedFieldExpressions = new Dictionary<AdditionalFieldPath, Expression>();

        /// <summary>
        /// The parent repository stored
        /// </summary>
        protected readonly ConventionRepository _conventionRepository;

        /// <summary>
        /// Constructor
        /// </summary>
        protected ConventionType(ConventionRepository parentRepo)
        {
            _conventionRepository = parentRepo;
        }

        /// <summary>
        /// Get excluded fields
        /// </summary>
        /// <returns>Excluded fields in convention</returns>
        public IReadOnlySet<string> GetExcludedFields() => _excludeFields;


        /// <summary>
        /// ToHashSet copies the keys, so later IncludeField calls do not change a set that has
        /// already been returned.
        /// </summary>
        public IReadOnlySet<AdditionalFieldPath> GetAdditionalFieldPaths() => _includedFieldExpressions.Keys.ToHashSet();

        internal object GetValueForAdditionalField(string fieldPath, object obj)
            => GetValueForAdditionalField(AdditionalFieldPath.From(fieldPath), obj);

        internal object GetValueForAdditionalField(AdditionalFieldPath fieldPath, object obj)
        {
            // The expression is looked up before the null check, so an unknown path throws
            // KeyNotFoundException even when obj is null.
            var fieldExpression = GetAdditionalFieldExpression(fieldPath);

            // A null obj produces the field type's default value instead of invoking the selector.
            // For an int field this is 0, for a string field it is string.Empty, and for other
            // reference types it is null.
            if (IsSerializingContentType(obj))
            {
                var propertyFieldType = GetAdditionalFieldType(fieldPath);
                var defaultExpression = Expression.Default(propertyFieldType);

                if (propertyFieldType == typeof(string))
                    return string.Empty;

                // Expression.Default wrapped in a parameterless lambda produces the boxed default
                // of a Type known only at runtime.
                return Expression.Lambda(defaultExpression).Compile().DynamicInvoke();
            }

            // The lambda is compiled again on every call, and DynamicInvoke passes obj as the
            // single parameter.
            return fieldExpression.Compile().DynamicInvoke(obj);
        }

        public Type GetAdditionalFieldType(string fieldPath) => GetAdditionalFieldType(AdditionalFieldPath.From(fieldPath));

        public Type GetAdditionalFieldType(AdditionalFieldPath fieldPath)
        {
            var fieldExpression = GetAdditionalFieldExpression(fieldPath);
            return fieldExpression.GetReturnType();
        }

        /// <summary>
        /// Entries added by IncludeField are Expression&lt;Func&lt;T, object&gt;&gt;, which derive
        /// from LambdaExpression, so the cast succeeds for them.
        /// </summary>
        private LambdaExpression GetAdditionalFieldExpression(AdditionalFieldPath fieldPath) => _includedFieldExpressions[fieldPath] as LambdaExpression;

        private static bool IsSerializingContentType(object obj) => (obj == null);

        public IReadOnlySet<string> GetFieldsWithIndexingSetting() => _fieldIndexingTypes.Keys.ToHashSet();

        public IndexingType? GetIndexingType(string fieldName)
        {
            // Returns null when no indexing type was set for fieldName, so callers can tell that
            // case apart from an explicit setting.
            return !_fieldIndexingTypes.Keys.Contains(fieldName) ? null : _fieldIndexingTypes[fieldName];
        }

    }
}
