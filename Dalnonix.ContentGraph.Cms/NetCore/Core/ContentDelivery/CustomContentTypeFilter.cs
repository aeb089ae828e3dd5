/*
 * Adds extra type names to the ContentType list of each content model that the Content Delivery
 * API produces. The filter loads the content behind the model and looks up its CMS content type.
 * From the model class it collects base class names when inheritance is enabled in the query
 * options, plus the abstract types and interfaces that the convention repository includes. The
 * names are de-duplicated and inserted ahead of the model's existing entries. It is registered as
 * transient, so each resolution gets a new instance.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery;

[ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
public class CustomContentTypeFilter : IContentApiModelFilter
{
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentLoader _contentLoader;
    private readonly ConventionRepository _conventionRepository;
    private readonly IOptions<QueryOptions> _queryOptions;
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CustomContentTypeFilter));

    public CustomContentTypeFilter(IContentTypeRepository contentTypeRepository, IContentLoader contentLoader, IOptions<QueryOptions> queryOptions, ConventionRepository conventionRepository)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentLoader = contentLoader;
        _queryOptions = queryOptions;
        _conventionRepository = conventionRepository;
    }

    /// <summary>
    /// Update the "ContentType" as a list to include inherited content types (base types and interface types)
    /// so that to the client side, we can see a list of inherited content types when doing content query.
    /// </summary>
    public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
    {
        // Any failure is written to the log instead of being thrown. Because the model is
        // changed only by the final insert, it stays unmodified when an earlier step fails.
        try
        {
            var contentType = GetContentType(contentApiModel);
            if (contentType == null)
            {
                return;
            }

            var contentTypes = new List<string>();
            if (_queryOptions.Value.IncludeInheritanceInContentType)
            {
                contentTypes.AddRange(GetBaseTypes(contentType.ModelType).Select(x => x.Name));
            }

            var inerfaceTypes = GetInterfaceTypes(contentType.ModelType);
            var conventionTypes = _conventionRepository.GetIncludedAbstractTypes(contentType.ModelType).Concat(inerfaceTypes).Select(x => x.Name).Distinct();
            contentTypes.AddRange(conventionTypes);

            // A name can arrive both as a base type and as a convention type, and Distinct keeps
            // the first occurrence. For example, [BasePage, SitePage] followed by [SitePage,
            // IHasSeo] becomes [BasePage, SitePage, IHasSeo].
            contentTypes = contentTypes.Distinct().ToList();

            // Index 0 places these names before the type names already on the model.
            contentApiModel.ContentType.InsertRange(0, contentTypes);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message, ex);
        }
    }

    public Type HandledContentApiModel => typeof(ContentApiModel);

    /// <summary>
    /// Keeps only the interfaces that the class implements and that the convention repository
    /// lists. A null type yields an empty list.
    /// </summary>
    private List<Type> GetInterfaceTypes(Type type)
    {
        var includedTypes = _conventionRepository.GetIncludedInterfacesAndAbstractTypes();
        return type?.GetInterfaces().Where(inteface => includedTypes.Contains(inteface)).ToList() ?? [];
    }

    /// <summary>
    /// Returns null when the content cannot be loaded, and Filter then leaves the model unchanged.
    /// </summary>
    private ContentType GetContentType(ContentApiModel contentApiModel)
    {
        _contentLoader.TryGet(contentApiModel, out IContent content);
        return content != null ? _contentTypeRepository.Load(content.ContentTypeID) : null;
    }

    /// <summary>
    /// Removes IContent and object from whatever the base-type walk returns, so neither name is
    /// ever added.
    /// </summary>
    private static IEnumerable<Type> GetBaseTypes(Type type)
    {
        return type.GetBaseTypes().Where(x => x != typeof(IContent) && x != typeof(object));
    }
}
