/*
 * Supplies the "__typename" value: the name of the content type of the content found through the
 * model's id, work id and provider name. GetValue loads the content, then looks up its
 * ContentTypeID in the content type repository. Content that cannot be loaded is logged at error
 * level by GUID through the generated ContentNotFound message. An id of null or 0, unloaded
 * content, or an unknown type all yield an empty string.
 */
using System;

using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

using Microsoft.Extensions.Logging;

using ServiceLocator = EPiServer.ServiceLocation.ServiceLocator;

using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class TypenameContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentTypeRepository _contentTypeRepository;
		private readonly IContentLoader _contentLoader;
		private readonly ILogger<TypenameContentApiModelProperty> _logger;

		/// <summary>
		/// Lets the type be created without injection, resolving all three dependencies from the
		/// global ServiceLocator at construction time.
		/// </summary>
		public TypenameContentApiModelProperty() : this(
			ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
			ServiceLocator.Current.GetInstance<IContentLoader>(),
			ServiceLocator.Current.GetInstance<ILogger<TypenameContentApiModelProperty>>()
		)
		{
		}

		public TypenameContentApiModelProperty(IContentTypeRepository contentTypeRepository, IContentLoader contentLoader, ILogger<TypenameContentApiModelProperty> logger)
		{
			_contentLoader = contentLoader;
			_logger = logger;
			_contentTypeRepository = contentTypeRepository;
		}

		/// <summary>
		/// Virtual, so a subclass can publish the type name under a different key.
		/// </summary>
		public virtual string Name => "__typename";

		public object GetValue(ContentApiModel contentApiModel)
		{
			if (contentApiModel?.ContentLink?.Id is null or 0)
			{
				return string.Empty;
			}

			var contentReference = ContentReferenceUtils.Create(contentApiModel.ContentLink.Id.Value, contentApiModel.ContentLink.WorkId ?? 0, contentApiModel.ContentLink.ProviderName);

			if (_contentLoader.TryGet(contentReference, out IContent content))
			{
				var contentType = _contentTypeRepository.Load(content.ContentTypeID);
				if (contentType != null)
				{
					return contentType.Name;
				}
			}
			else
			{
				// A link without a GUID is logged as Guid.Empty through GetValueOrDefault.
				_logger.ContentNotFound(contentApiModel.ContentLink.GuidValue.GetValueOrDefault());
			}

			return string.Empty;
		}
	}

	internal static partial class TypenameContentApiModelPropertyLog
	{
		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "Content with guid: {Guid} was not found.")]
		public static partial void ContentNotFound(this ILogger<TypenameContentApiModelProperty> logger, Guid guid);
	}
}
