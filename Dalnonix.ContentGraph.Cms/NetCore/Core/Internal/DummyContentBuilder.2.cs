/*
 * Builds a placeholder IContent of a given content type with its properties filled with sample
 * values. It starts from the repository's default instance under the root page, then sets the link
 * to ID 1 and the name to "dummy". Each remaining property gets a value by kind: a list of blocks
 * gets a one-item list holding a nested dummy block, a ContentAreaItem gets a self-referencing
 * item, a BlockData gets a nested dummy, and any other type gets CreateInstance. A set of content
 * type IDs currently being built stops recursion into a type already on the path. A
 * PropertySettingFailureException on one property is logged at information level, and the
 * remaining properties are still filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Exceptions;
using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class DummyContentBuilder : IDummyContentBuilder
    {
        private readonly IContentRepository _contentRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IPropertyUtil _propertyUtil;
        private readonly ILogger<DummyContentBuilder> _logger;

        /// <summary>
        /// Matched by exact, case-sensitive name, which is why both "Property" and "property" are
        /// listed.
        /// </summary>
        private static readonly string[] _excludedProperties =
        {
            "Property",
            "property",
            "ContentLink",
            "PageLink",
            "Name",
            "ContentTypeID",
            "PageTypeID"
        };

        public DummyContentBuilder(
            IContentRepository contentRepo,
            IContentTypeRepository contentTypeRepo,
            IPropertyUtil propertyUtil,
            ILogger<DummyContentBuilder> logger
            )
        {
            _contentRepository = contentRepo;
            _contentTypeRepository = contentTypeRepo;
            _propertyUtil = propertyUtil;
            _logger = logger;
        }

        public IContent CreateDummy(ContentType contentType)
        {
            // Each top-level call gets its own visiting set.
            return CreateDummy(contentType, new HashSet<int>());
        }

        private IContent CreateDummy(ContentType contentType, HashSet<int> visiting)
        {
            // The ID is added before any recursion and removed at the end. A type may therefore
            // appear in sibling properties but not inside itself. Example: building A, whose block
            // B holds a list of B, fills the outer B and leaves its inner list unset.
            visiting.Add(contentType.ID);
            var dummy = _contentRepository.GetDefault<IContent>(ContentReference.RootPage, contentType.ID);
            // Gives the dummy a non-empty link with ID 1 instead of the default one.
            dummy.ContentLink = new ContentReference(1);
            dummy.Name = "dummy";

            foreach (var property in dummy.GetIContentProperties().Where(p => !_excludedProperties.Contains(p.Name)))
            {
                if (_propertyUtil.IsIgnored(property))
                {
                    continue;
                }

                // Non-null only when the property type is a generic enumerable of a BlockData
                // type.
                var blockType = GetBlockContentType(property.PropertyType);

                object propertyTypeInstance;
                if (blockType != null)
                {
                    // The block content type is looked up first by its CLR name and, when that
                    // fails, by the type of the matching property definition.
                    var ct = _contentTypeRepository.Load(blockType.Name);
                    if (ct == null)
                    {
                        var propDef = contentType.PropertyDefinitions.FirstOrDefault(x => property.PropertyData.PropertyDefinitionID == x.ID);
                        // With no matching definition, the property is left unset.
                        if (propDef == null) continue;

                        ct = _contentTypeRepository.Load(propDef.Type.Name);
                    }

                    // Recursive; a block type that contains itself, directly or through a list,
                    // is skipped here, leaving the property unset.
                    if (visiting.Contains(ct.ID)) continue;
                    var blockContent = CreateDummy(ct, visiting);

                    // The list is typed by the block CLR type, not by the loaded content type.
                    var genericList = typeof(List<>).MakeGenericType(blockType);
                    var list = Activator.CreateInstance(genericList) as IList;

                    list.Add(blockContent);
                    propertyTypeInstance = list;
                }
                else if (property.PropertyType == typeof(ContentAreaItem))
                {
                    propertyTypeInstance = new ContentAreaItem()
                    {
                        ContentLink = ContentReference.SelfReference,
                        RenderSettings = new Dictionary<string, object>()
                    };
                }
                else if (typeof(BlockData).IsAssignableFrom(property.PropertyType))
                {
                   
                    // When the current value is content data, its own ContentTypeID picks the
                    // block type; otherwise the CLR type name is used.
                    var blockCt = property.PropertyData is IContentData contentData 
                        ? _contentTypeRepository.Load(contentData.ContentTypeID) 
                        : _contentTypeRepository.Load(property.PropertyType.Name);
                    // There is some cases where a BlockData property inside a block could be null, so we need to 
                    // create a dummy block value instead
                    if (visiting.Contains(blockCt.ID)) continue;
                     propertyTypeInstance = CreateDummy(blockCt, visiting);
                }
                else
                {
                    // A null result from CreateInstance leaves the property unset because of the
                    // check below.
                    propertyTypeInstance = property.PropertyType.CreateInstance();
                }
                
                if ( propertyTypeInstance != null)
                {
                    try
                    {
                        // Assignment goes through the ContentPropertyWrapper setter. Only
                        // PropertySettingFailureException is caught here; any other exception
                        // propagates.
                        property.Value = propertyTypeInstance;
                    }
                    catch (PropertySettingFailureException e)
                    {
                        // The exception handling was added because we want to prevent tests to fail when dummy value creation
                        // fails for a field.
                        _logger.LogInformation(e, e.Message);
                    }
                }
            }

            // Removing the ID lets later sibling properties build the same type again.
            visiting.Remove(contentType.ID);
            return dummy;
        }

        /// <summary>
        /// Walks up the generic base types and outputs the block type held by a list, or null if there is none.
        /// </summary>
        private Type GetBlockContentType(Type propertyType)
        {
            // Only generic types are checked, and only their first type argument. For example,
            // List<MyBlock> yields MyBlock, while Dictionary<string, MyBlock> tests string, moves
            // to its non-generic base and returns null.
            while (propertyType != null 
                && propertyType.IsGenericType)
            {
                var interfaces = propertyType.GetInterfaces();
                var genericType = propertyType.GetGenericArguments()[0];
                if (interfaces.Any(i => i == typeof(IEnumerable))
                    && typeof(BlockData).IsAssignableFrom(genericType))
                {
                    return genericType;
                }

                propertyType = propertyType.BaseType;
            }

            return null;
        }
    }
}
