/*
 * Adds convention-defined extra fields to a Content Graph serialization of a content item and to
 * the block types of its embedded block properties. Filter acts only for a
 * ContentGraphConverterContext whose IsHandlingContentType is set. It fills the item's own
 * Properties first, then the nested Properties of each single-value block property.
 * GetAdditionalFieldPaths pairs each field path with the convention that declared it, and
 * GetAdditionalFieldValue asks that convention for a value without any content instance. Entries
 * already present under the same field name are overwritten.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using static Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi.ConventionRepository;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    internal class ConventionsAPIAdditionalFieldsContentTypeFilter : IContentApiModelFilter
    {
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;

        public ConventionsAPIAdditionalFieldsContentTypeFilter()
            : this(ServiceLocator.Current.GetInstance<ConventionRepository>(),
                  ServiceLocator.Current.GetInstance<IContentLoader>(),
                  ServiceLocator.Current.GetInstance<IContentTypeRepository>())
        {
        }

        public ConventionsAPIAdditionalFieldsContentTypeFilter(ConventionRepository conventionRepository,
            IContentLoader contentLoader,
            IContentTypeRepository contentTypeRepository)
        {
            _conventionRepository = conventionRepository;
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            // Any other converter context, and a Graph context not handling a content type, leave
            // the model unchanged.
            if (!(converterContext is ContentGraphConverterContext))
            {
                return;
            }

            var context = (ContentGraphConverterContext)converterContext;
            if (!context.IsHandlingContentType)
            {
                return;
            }

            AddConventionsAdditionalFields(contentApiModel);
        }

        private void AddConventionsAdditionalFields(ContentApiModel contentApiModel)
        {
            // Top-level fields are written before block properties are scanned, so the scan also
            // sees the added keys. Those keys are dropped there unless a content type defines a
            // property with the same name.
            AddAdditionalFieldsToContentApiModel(contentApiModel);

            AddAdditionalFieldsToChildBlockProperties(contentApiModel);
        }

        /// <summary>
        /// Loads each listed content type name and skips names whose type or model type is null. It
        /// writes each field into Properties under its FieldName, so when two types yield the same
        /// name the later one wins. A null model or a null ContentType list gives no fields.
        /// </summary>
        private void AddAdditionalFieldsToContentApiModel(ContentApiModel contentApiModel)
        {
            (contentApiModel?.ContentType ?? new List<string>())
            .Select(contentTypeName => _contentTypeRepository.Load(contentTypeName))
            .Where(contentModelType => contentModelType?.ModelType != null)
            .SelectMany(contentModelType => GetAdditionalFieldPaths(contentModelType.ModelType))
            .ToList()
            .ForEach(record =>
            {
                var (convType, fieldPath) = record;

                // Content is passed as null, so the convention computes the value without the
                // actual item.
                var additionalFieldValue = GetAdditionalFieldValue(fieldPath, null, convType);

                contentApiModel.Properties[fieldPath.FieldName] = additionalFieldValue;
            });
        }

        private void AddAdditionalFieldsToChildBlockProperties(ContentApiModel contentApiModel)
        {
            // Each property key is resolved to a definition through the item's content types, and
            // only embedded block definitions go on to receive fields.
            contentApiModel.Properties
            .Select(prop => GetPropertyDefinition(contentApiModel.ContentType, prop.Key))
            .Where(IsBlockProperty)
            .ToList()
            .ForEach(blockPropDef =>
            {
                AddAdditionaFieldsToBlockProperty(contentApiModel, blockPropDef);
            });

        }

        /// <summary>
        /// Keys with no definition give null and are skipped, and the Value check excludes block
        /// properties of any other kind.
        /// </summary>
        private bool IsBlockProperty(PropertyDefinition propDef) => propDef is not null && propDef.Type is BlockPropertyDefinitionType && propDef.Kind == PropertyDefinitionKind.Value;

        /// <summary>
        /// Returns the first definition named exactly propName, searching the content types in list
        /// order, or null if none of them has it.
        /// </summary>
        private PropertyDefinition GetPropertyDefinition(List<string> contentTypes, string propName)
            => contentTypes
            .Select(contentTypeName => _contentTypeRepository.Load(contentTypeName))
            .Where(contentType => contentType is not null)
            .Select(contentType => contentType.PropertyDefinitions.FirstOrDefault(pd => pd.Name == propName))
            .FirstOrDefault(pd => pd is not null);

        private void AddAdditionaFieldsToBlockProperty(ContentApiModel contentApiModel, PropertyDefinition blockPropDef)
        {
            var blockPropertyName = blockPropDef.Name;
            var blockProp = contentApiModel.Properties[blockPropertyName];
            // The block's model type comes from the GUID of the block type that the definition
            // declares, not from the stored value. That value must be a BlockPropertyModel to
            // receive fields.
            var blockGUID = ((BlockPropertyDefinitionType)blockPropDef.Type).BlockType.GUID;
            var blockType = _contentTypeRepository.Load(blockGUID).ModelType;
            if (blockProp is BlockPropertyModel blockPropModel)
            {
                AddAdditionalFieldsForBlockContentType(blockPropModel, blockType);
            }
        }

        private void AddAdditionalFieldsForBlockContentType(BlockPropertyModel cdProperty, Type blockType)
        {
            // Mirrors the top-level step but writes into the block's own Properties, using the
            // conventions of the block model type.
            GetAdditionalFieldPaths(blockType)
            .ForEach(record =>
            {
                var (convType, fieldPath) = record;

                var additionalFieldValue = GetAdditionalFieldValue(fieldPath, null, convType);

                cdProperty.Properties[fieldPath.FieldName] = additionalFieldValue;
            });
        }

        /// <summary>
        /// Flattens the conventions into one tuple per field path, keeping the owning convention.
        /// For example, two conventions with two paths and one path give three tuples, each valued
        /// by the convention that declared it.
        /// </summary>
        private List<(ConventionType ConventionType, AdditionalFieldPath FieldPath)> GetAdditionalFieldPaths(Type type)
            => _conventionRepository.GetFieldConventions(type)
            .Select(conventionType => new
            {
                ConventionType = conventionType,
                AdditionalFields = conventionType.GetAdditionalFieldPaths().ToList()
            })
            .SelectMany(record => record.AdditionalFields
                .Select(fieldPath => (ConventionType: record.ConventionType, FieldPath: fieldPath)))
            .ToList();

        private static object GetAdditionalFieldValue(AdditionalFieldPath additionalFieldPath, IContentData content, ConventionType conventionType)
        {
            var additionalFieldType = conventionType.GetAdditionalFieldType(additionalFieldPath);
            // A null content, or one whose ContentTypeID is 1 or lower, is passed on as null.
            var contentAdditionalFieldValue = conventionType.GetValueForAdditionalField(additionalFieldPath, content == null || content.ContentTypeID <= 1 ? null : content);
            // For an enumerable field type, a null value becomes a list built by CreateIList from
            // a new instance of the unwrapped type, so list fields are not left null. Nulls for
            // non-list fields stay null.
            if (contentAdditionalFieldValue == null && additionalFieldType.IsIEnumerable())
            {
                var nakedItemType = additionalFieldType.WithoutGeneric();
                var defaultInstance = nakedItemType.CreateInstance();
                contentAdditionalFieldValue = nakedItemType.CreateIList(defaultInstance);
            }

            return contentAdditionalFieldValue;
        }
    }
}
