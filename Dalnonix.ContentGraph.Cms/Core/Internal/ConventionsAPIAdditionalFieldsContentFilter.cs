/*
 * Adds convention-defined extra fields to serialized content when it is converted for the content
 * graph. Filter acts only under a ContentGraphConverterContext that is handling content. It writes
 * the fields of every convention registered for the item's content types into the model's
 * Properties. It then walks single-block and block-list properties, doing the same recursively for
 * each nested block's dictionary, paired with the CMS block read from the loaded content.
 * GetAdditionalFieldValue normalizes each value, turning Url values into strings and enums other
 * than Weekday into ints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using PropertyModel = EPiServer.ContentApi.Core.Serialization.Models.PropertyModel;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Registered under IContentApiModelFilter; HandledContentApiModel declares ContentApiModel as
    /// the accepted model type.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelFilter))]
    internal class ConventionsAPIAdditionalFieldsContentFilter : IContentApiModelFilter
    {
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;

        /// <summary>
        /// Resolves the three dependencies from the global service locator and chains to the
        /// injecting constructor.
        /// </summary>
        public ConventionsAPIAdditionalFieldsContentFilter()
            : this(ServiceLocator.Current.GetInstance<ConventionRepository>(), ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<IContentTypeRepository>())
        {
        }

        public ConventionsAPIAdditionalFieldsContentFilter(ConventionRepository conventionRepository, IContentLoader contentLoader, IContentTypeRepository contentTypeRepository )
        {
            _conventionRepository = conventionRepository;
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);

        /// <summary>
        /// Leaves the model unchanged unless the context is a ContentGraphConverterContext with
        /// IsHandlingContent set.
        /// </summary>
        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (!(converterContext is ContentGraphConverterContext))
            {
                return;
            }
            if(!((ContentGraphConverterContext)converterContext).IsHandlingContent)
            {
                return;
            }
            AddConventionsAdditionalFields(contentApiModel);

        }
        private void AddConventionsAdditionalFields(ContentApiModel contentApiModel)
        {
            AddAdditionalFieldsToContentApiModel(contentApiModel);

            // Runs after the top-level pass, so Properties already holds the added fields. They
            // reach block handling only if a name matches a block property definition.
            AddAdditionalFieldsToChildBlockProperties(contentApiModel);
        }

        /// <summary>
        /// Each name in ContentType is loaded as a content type. Names that do not resolve, or
        /// types without a ModelType, add nothing, and so does a null ContentType list.
        /// </summary>
        private void AddAdditionalFieldsToContentApiModel(ContentApiModel contentApiModel)
        {
            // The TryGet result is ignored; if loading fails, content stays null and null reaches
            // the conventions as source content.
            _contentLoader.TryGet(contentApiModel, out IContent content);
            
            (contentApiModel?.ContentType ?? new List<string>())
                .Select(contentTypeName => _contentTypeRepository.Load(contentTypeName))
                .Where(contentModelType => contentModelType?.ModelType != null)
                .SelectMany(contentModelType => GetAdditionalFieldPaths(contentModelType.ModelType))
                .ToList()
                .ForEach(record =>
                {
                    var (conventionType, fieldPath) = record;
                    var value = GetAdditionalFieldValue(fieldPath, content, conventionType);
                    // An existing property with the same name is replaced, and a later field path
                    // with an equal FieldName overwrites an earlier one.
                    contentApiModel.Properties[fieldPath.FieldName] = value;
                });
        }

        /// <summary>
        /// Each existing key is resolved to a definition on the item's content types. Keys with no
        /// definition yield null and fail both block checks.
        /// </summary>
        private void AddAdditionalFieldsToChildBlockProperties(ContentApiModel contentApiModel)
        {
            //These are the blocks properties of the parent
            contentApiModel.Properties
                .Select(prop => GetPropertyDefinition(contentApiModel.ContentType, prop.Key))
                .Where(IsBlockProperty)
                .ToList()
                .ForEach(blockPropDef =>
                {
                    AddAdditionaFieldsToBlockProperty(contentApiModel, blockPropDef);
                });

            //These are block list properties of the parent
            contentApiModel.Properties
                .Select(prop => GetPropertyDefinition(contentApiModel.ContentType, prop.Key))
                .Where(IsBlockListProperty)
                .ToList()
                .ForEach(blockListPropDef =>
                {
                    AddAdditionalFieldsToBlockListProperty(contentApiModel, blockListPropDef.Name);
                });
        }

        /// <summary>
        /// Nested counterpart of the model-level pass. Keys of the parent block's dictionary are
        /// matched against definitions of the content type loaded for the block's original type.
        /// Each matching block or block list recurses through AddAdditionaFieldsToBlockProperty.
        /// </summary>
        private void AddAdditionalFieldsToChildBlockProperties(Dictionary<string, object> cdParentBlock, BlockData cmsParentBlock)
        {
            var parentType = cmsParentBlock.GetOriginalType();
            // If no content type is found, an empty list is searched, so every lookup returns null
            // and no nested block is visited.
            var parentBlockContentType = _contentTypeRepository.Load(parentType);

            //These are the blocks properties of the parent
            cdParentBlock.Keys
                .Select(prop => GetPropertyDefinition(parentBlockContentType != null ? new List<string>() { parentBlockContentType.Name } : new List<string>(), prop))
                .Where(IsBlockProperty)
                .ToList()
                .ForEach(blockPropDef =>
                {
                    var propName = blockPropDef.Name;
                    // The cast yields null when the serialized value is not a Dictionary<string,
                    // object>. The CMS block is read from the parent's property of the same name.
                    var cdBlockProperty = cdParentBlock[propName] as Dictionary<string, object>;
                    var block = cmsParentBlock.Property[propName].Value as BlockData;
                    AddAdditionaFieldsToBlockProperty(cdBlockProperty, block);
                });

            //These are block list properties of the Parent
            cdParentBlock.Keys
                .Select(prop => GetPropertyDefinition(parentBlockContentType != null ? new List<string>() { parentBlockContentType.Name } : new List<string>(), prop))
                .Where(IsBlockListProperty)
                .ToList()
                .ForEach(blockListPropDef =>
                {
                    AddAdditionalFieldsToBlockListProperty(cdParentBlock,cmsParentBlock, blockListPropDef.Name);
                });
        }

        /// <summary>
        /// Block list means a block-typed definition of Kind List; a single inline block is Kind
        /// Value.
        /// </summary>
        private bool IsBlockListProperty(PropertyDefinition propDef)
        {
            return propDef != null && propDef.Type is BlockPropertyDefinitionType && propDef.Kind == PropertyDefinitionKind.List;
        }

        private bool IsBlockProperty(PropertyDefinition propDef)
        {
            return propDef != null && propDef.Type is BlockPropertyDefinitionType && propDef.Kind == PropertyDefinitionKind.Value;
        }

        /// <summary>
        /// Pairs the serialized list, expected as dictionaries, with the BlockData list of a
        /// PropertyCollection on the loaded content. A missing or differently shaped side becomes
        /// an empty list, so nothing is processed.
        /// </summary>
        private void AddAdditionalFieldsToBlockListProperty(ContentApiModel contentApiModel, string blockPropName)
        {
            _contentLoader.TryGet(contentApiModel, out IContent content);

            var blockListModels = ((IDictionary<string, object>)contentApiModel.Properties)[blockPropName];

            var blockPropList = ((content?.Property.Get(blockPropName) as PropertyCollection)?.Value
                as IEnumerable<BlockData>)?.ToList() ?? new List<BlockData>();

            ForEachBlock(blockListModels as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>(), blockPropList, AddAdditionaFieldsToBlockProperty);
        }

        /// <summary>
        /// Pairs by position up to the shorter length: 3 dictionaries and 2 blocks process indices
        /// 0 and 1. Pairs with a null side are skipped.
        /// </summary>
        private static void ForEachBlock(List<Dictionary<string, object>> dictList, List<BlockData> blocks, Action<Dictionary<string, object>, BlockData> action)
        {
            Enumerable.Range(0, Math.Min(dictList?.Count ?? 0, blocks?.Count ?? 0)).ToList().ForEach(index =>
            {
                BlockData block = blocks?[index];
                Dictionary<string, object> dict = dictList?[index];
                if(block != null && dict != null)
                {
                    action(dict, block);
                }
            });
        }

        /// <summary>
        /// Same pairing, but the CMS list comes from the parent block rather than loaded content,
        /// which reaches block lists nested inside blocks.
        /// </summary>
        private void AddAdditionalFieldsToBlockListProperty(Dictionary<string, object> cdParentBlock, BlockData cmsParentBlock, string blockListPropertyName)
        {
            var blockCollectionListModels = cdParentBlock[blockListPropertyName];

            var blockPropList = ((cmsParentBlock.Property.Get(blockListPropertyName) as PropertyCollection)?.Value as IEnumerable<BlockData>)?.ToList() ?? new List<BlockData>();

            ForEachBlock(blockCollectionListModels as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>(), blockPropList, AddAdditionaFieldsToBlockProperty);
        }

        /// <summary>
        /// Returns the first definition named propName across the content types in list order, or
        /// null when none matches.
        /// </summary>
        private PropertyDefinition GetPropertyDefinition(List<string> contentTypes, string propName)
        {
            return
                contentTypes.Select(contentTypeName => _contentTypeRepository.Load(contentTypeName))
                .Where(contentType => contentType != null).Select(contentType =>
                    contentType.PropertyDefinitions.FirstOrDefault(pd => pd.Name == propName))
                .FirstOrDefault(pd => pd!=null);
        }

        /// <summary>
        /// Loads the content again, reads the CMS block under the same property name and passes
        /// both sides to the dictionary overload.
        /// </summary>
        private void AddAdditionaFieldsToBlockProperty(ContentApiModel contentApiModel, PropertyDefinition blockPropDef)
        {
            var blockPropName = blockPropDef.Name;
            var blockProp = ((IDictionary<string, object>)contentApiModel.Properties)[blockPropName];
            _contentLoader.TryGet(contentApiModel, out IContent content);
            if (content == null)
            {
                return;
            }
            var block = content.Property.Get(blockPropName)?.Value as BlockData;
            AddAdditionaFieldsToBlockProperty(blockProp as Dictionary<string, object>, block);
        }

        /// <summary>
        /// Writes a type's convention fields into a BlockPropertyModel, passing null as the source
        /// content.
        /// </summary>
        private void AddAdditionalFieldsForBlockContentType(BlockPropertyModel cdProperty, Type blockType)
        {
            GetAdditionalFieldPaths(blockType)
                .ForEach(record =>
                {
                    var (conventionType, fieldPath) = record;
                    var value = GetAdditionalFieldValue(fieldPath, null, conventionType);
                    cdProperty.Properties[fieldPath.FieldName] = value;
                });
        }

        /// <summary>
        /// Adds the block's own convention fields first, then recurses into its nested blocks, so
        /// recursion depth follows the nesting of the CMS data.
        /// </summary>
        private void AddAdditionaFieldsToBlockProperty(Dictionary<string, object> cdBlockProperty, BlockData block)
        {
            var modelType = block.GetOriginalType();
            GetAdditionalFieldPaths(modelType)
                .ForEach(record =>
                {
                    var (conventionType, fieldPath) = record;
                    var value = GetAdditionalFieldValue(fieldPath, block, conventionType);
                    cdBlockProperty[fieldPath.FieldName] = value;
                });
            AddAdditionalFieldsToChildBlockProperties(cdBlockProperty, block);
        }

        /// <summary>
        /// Flattens conventions into one (convention, path) pair per field, in convention then path
        /// order; two conventions with three paths each give six pairs.
        /// </summary>
        private List<(ConventionType ConventionType, AdditionalFieldPath fieldpath)> GetAdditionalFieldPaths(Type type)
        {
            var conventionTypes = _conventionRepository.GetFieldConventions(type);

            return conventionTypes
                .Select(conventionType => new { ConventionType = conventionType, AdditionalFields = conventionType.GetAdditionalFieldPaths().ToList() })
                .SelectMany(record => record.AdditionalFields.Select(fieldPath => (record.ConventionType, fieldPath))).ToList();
        }

        /// <summary>
        /// Conversions follow the declared field type from the convention, not the runtime type of
        /// the value.
        /// </summary>
        private static object GetAdditionalFieldValue(AdditionalFieldPath additionalFieldPath, IContentData content, ConventionType conventionType)
        {
            var fieldType = conventionType.GetAdditionalFieldType(additionalFieldPath);

            // The content is forwarded only when its ContentTypeID is above 1; otherwise null is
            // passed.
            var fieldValue = conventionType.GetValueForAdditionalField(additionalFieldPath, content?.ContentTypeID > 1 ? content : null);
            if (fieldValue == null)
            {
                return fieldValue;
            }

            if (fieldType.IsAssignableTo(typeof(Url)))
            {
                return fieldValue.ToString();
            }

            // The cast expects the value to implement IEnumerable<Url>.
            if (fieldType.IsIEnumerable() && fieldType.WithoutGeneric().IsAssignableTo(typeof(Url)))
            {
                return (fieldValue as IEnumerable<Url>).Select(url => url.ToString()).ToList();
            }

            // An enum member with underlying value 2 yields 2; Weekday values keep their enum
            // form.
            if (fieldType.IsEnum && fieldType != typeof(Weekday))
            {
                return (int)fieldValue;
            }

            // Collections of such enums become a List<int> in source order.
            if (fieldType.IsIEnumerable() && fieldType.WithoutGeneric().IsEnum && fieldType.WithoutGeneric() != typeof(Weekday))
            {
                var intList = new List<int>();
                foreach (var value in ((IEnumerable) fieldValue))
                {
                    intList.Add((int)value);
                }
                return intList;
            }

            return fieldValue;
        }
    }
}
