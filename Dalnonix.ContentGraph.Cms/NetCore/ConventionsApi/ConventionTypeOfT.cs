/*
 * Builds the indexing conventions for one content type through chained calls. Each public method
 * turns its lambda into a field path with GetFieldPath and validates it. It then writes to a
 * collection inherited from ConventionType, raises the parent repository's OnConventionsChange
 * event and returns the same instance. Every check runs before the write, so a call that throws
 * leaves the stored conventions unchanged and raises no event.
 */
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// A class builder allows to set include fields and set indexing type
    /// </summary>
    /// <typeparam name="T">the class to build a convention type for.</typeparam>
    public class ConventionType<T> : ConventionType where T : IContentData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConventionType(ConventionRepository parentRepo) : base(parentRepo) { }

        /// <summary>
        /// Exclude a field from search. Exclude a field from search. This will disable the setting for fields that are included in Properties etc.
        /// This will always remove the field no matter what other setting has.
        /// </summary>
        /// <param name="fieldSelector">Field Selector</param>
        /// <returns></returns>
        public ConventionType<T> ExcludeField(Expression<Func<T, object>> fieldSelector)
        {
            var fieldPath = fieldSelector.GetFieldPath();
            // Only the reserved-name check applies here, with its own message. Adding a path that
            // is already excluded does nothing, because the set ignores duplicates, but the change
            // event is still raised.
            ValidateReservedFieldName(AdditionalFieldPath.From(fieldPath), "Cannot exclude {0} because it is reserved");
            _excludeFields.Add(fieldPath);
            _conventionRepository.OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());

            return this;
        }

        /// <summary>
        /// Set indexing type for a specific field / property
        /// </summary>
        /// <param name="fieldSelector">Field Selector</param>
        /// <param name="indexingType"> Indexing Types: Searchable, Attribute, AttributeAndSearchable </param>
        public ConventionType<T> Set(Expression<Func<T, object>> fieldSelector, IndexingType indexingType)
        {
            var fieldPath = fieldSelector.GetFieldPath();

            // Only Searchable requires a primitive, string or DateTime value. Attribute and
            // AttributeAndSearchable are stored for a field of any type.
            if (indexingType == IndexingType.Searchable)
                ValidateField(fieldSelector, fieldPath, "{0} is not a primitive type, do not set searchable");

            // The indexer overwrites any earlier setting for the same path, so the last call for a
            // field wins.
            _fieldIndexingTypes[fieldPath] = indexingType;
            _conventionRepository.OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());

            return this;
        }

        /// <summary>
        /// Include an additional field whose value is computed by the given selector, e.g. IncludeField(x => x.Property).
        /// The field name must not be reserved, start with an underscore or duplicate an already included field name.
        /// CMS types are not supported as values.
        /// </summary>
        /// <param name="fieldSelector">The class-level field selector</param>
        public ConventionType<T> IncludeField(Expression<Func<T, object>> fieldSelector)
        {
            // The checks run in this order: reserved name, leading underscore, duplicate name,
            // then value type. The first one that fails throws ArgumentException.
            var additionalFieldPath = AdditionalFieldPath.From(fieldSelector.GetFieldPath());
            ValidateReservedFieldName(additionalFieldPath);
            ValidateUnderscoreFieldName(additionalFieldPath);
            ValidateDuplicateFieldName(additionalFieldPath);

            ValidateNonCMSType(fieldSelector);

            // The duplicate check above has already rejected any key with the same FieldName, so
            // this Add does not hit an existing key.
            _includedFieldExpressions.Add(additionalFieldPath, fieldSelector);
            _conventionRepository.OnConventionsChange?.Invoke(this, new ConventionChangeEventArgs());

            return this;
        }

        private static void ValidateNonCMSType(Expression fieldSelector)
        {
            var fieldType = fieldSelector.GetReturnType();
            var elementType = fieldType.WithoutGenericNorArray();

            List<Type> restricedTypes = new()
            {
                typeof(Blob),
                typeof(ContentArea),
                typeof(ContentAreaItem),
                typeof(ContentReference),
                typeof(EPiServer.SpecializedProperties.LinkItem),
                typeof(EPiServer.SpecializedProperties.LinkItemCollection),
                typeof(PageData),
                typeof(BlockData),
                typeof(MediaData),
                typeof(XhtmlString)
            };

            // IsAssignableTo also matches subclasses. A property typed as a class derived from
            // PageData, BlockData or MediaData is therefore rejected along with the listed types
            // themselves.
            if (restricedTypes.Any(cmsType => elementType.IsAssignableTo(cmsType)))
                throw new ArgumentException($"CMS types like {elementType.Name} are not supported");
        }

        private static void ValidateReservedFieldName(AdditionalFieldPath fieldPath, string message = "{0} is a reserved name, please use another name")
        {
            // The lookup uses only FieldName, but the error message shows the full Path.
            if (Dalnonix.ContentGraph.Cms.Configuration.Internal.Constants.ReservedFieldNames.Contains(fieldPath.FieldName))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, message, fieldPath.Path));
            }
        }

        private static void ValidateUnderscoreFieldName(AdditionalFieldPath fieldPath, string message = "{0} is a reserved name, please use another name")
        {
            if (fieldPath.FieldName.StartsWith('_'))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, message, fieldPath.Path));
            }
        }

        private void ValidateDuplicateFieldName(AdditionalFieldPath fieldPath, string message = "There is a duplicate name with {0}, please use another name")
        {
            // Names are compared by FieldName, not by the whole key. Two different paths that end
            // in the same field name therefore count as duplicates.
            if (_includedFieldExpressions.Keys.Any(x => x.FieldName == fieldPath.FieldName))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, message, fieldPath.Path));
            }
        }

        private static void ValidateField(Expression<Func<T, object>> fieldSelector, string fieldPath, string message = "{0} is not a primitive type, do not set searchable")
        {
            // For Func<T, object>, a value-type member is boxed inside a Convert node, so
            // Body.Type is object. For x => x.Count the body is Convert(x.Count, Object), and the
            // operand type is int.
            Type returnType = fieldSelector.Body.Type;

            if (fieldSelector.Body is UnaryExpression unaryExpression)
            {
                returnType = unaryExpression.Operand.Type;
            }

            Type elementType = returnType.WithoutGenericNorArray();

            // When IsSpecialType returns true for the element type, it counts as neither string
            // nor DateTime, even if it is one of them.
            bool customProperty = IsCustomPropertyType(elementType);

            bool isString = !customProperty && elementType == typeof(string);
            bool isDateTime = !customProperty && elementType == typeof(DateTime);

            // The primitive, string and DateTime tests all use the element type. A string member
            // passes through isString, and an int member passes as a primitive.
            if (!elementType.IsPrimitive && !isString && !isDateTime)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, message, fieldPath));
            }
        }

        private static bool IsCustomPropertyType(Type propertyType) => propertyType.IsSpecialType();
    }
}
