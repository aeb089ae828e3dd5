/*
 * Registers the content graph services in the dependency injection container. It binds
 * QueryOptions from configuration, registers the serializers, converters, indexing, preview-token
 * and graph-link services, adds an authorization policy when an authentication scheme is given,
 * and lists the module as protected. The overload without a scheme passes an empty one, so it adds
 * no policy. The obsolete overload that takes an IConfiguration forwards to the scheme overload.
 * The two other obsolete methods return the collection unchanged.
 */
using System;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Security;
using EPiServer.Shell.Modules;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Preview;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base;
using IGraphLink = Dalnonix.ContentGraph.Cms.NetCore.Core.IGraphLink;
using AncestorGraphLink = Dalnonix.ContentGraph.Cms.NetCore.Core.AncestorGraphLink;

namespace EPiServer.DependencyInjection
{
	public static class ServiceCollectionExtensions
	{
        /// <summary>
		/// Add services required for content graph to DI container
        /// </summary>
		public static IServiceCollection AddContentGraph(this IServiceCollection services,
			Action<QueryOptions> configureOptions = null)
		{
			// An empty scheme makes the check further down skip the "CGProxyAuthPolicy"
			// authorization policy.
			return services.AddContentGraph(string.Empty, configureOptions);
		}

		/// <summary>
		/// Add services required for content graph to DI container
		/// </summary>
		public static IServiceCollection AddContentGraph(this IServiceCollection services,
			string authenticationScheme, Action<QueryOptions> configureOptions = null)
		{

			// Options bind from the "Dalnonix:ContentGraph" configuration section first, so the
			// caller's delegate and the trailing-slash step below override configured values.
			var option = services.AddOptions<QueryOptions>().BindConfiguration("Dalnonix:ContentGraph");
			if (configureOptions != null)
			{
				option.Configure(configureOptions);
			}
			option.Configure(options =>
			{
				// This step runs after the caller's delegate, so an address set in that delegate
				// also gets the slash; for example "graph" becomes "graph/".
				options.GatewayAddress = VirtualPathUtilityEx.AppendTrailingSlash(options.GatewayAddress);
			});
            // Registers EnablePreviewTokensConfigurer as an options setup class, so it runs
            // whenever the options types it configures are built.
            services.ConfigureOptions<EnablePreviewTokensConfigurer>();
            #region Merged from ContentApi Components

            // The TryAdd* calls keep any registration the host made before calling this method, so
            // services such as IRequestEvaluator or ITaskRunner can be replaced that way. The
            // plain Add* calls always append, and resolving a single service returns the last
            // registration.
            services.AddSingleton<ILoggingSender, LoggingSender>();
            services.AddSingleton<IContentTypeSerializer, ContentTypeSerializer>();
            services.AddSingleton<IContentSerializer, ContentSerializer>();
            services.AddSingleton<IStackTraceService, StackTraceService>();
            services.TryAddSingleton<ContentGraphBlockPropertyConverter>();
            services.AddSingleton<IPropertyConverterProvider, ContentGraphPropertyConverterProvider>();
            services.AddSingleton<IContentGraphConverterContextFactory, ContentGraphConverterContextFactory>();
            services.AddSingleton<ICGUserInfoResolverProvider, CGUserInfoResolverProvider>();
            services.AddSingleton<IGraphQLClientFactory, GraphQLClientFactory>();
            services.AddSingleton<IDummyContentBuilder, DummyContentBuilder>();
            services.AddSingleton<IPropertyUtil, PropertyUtil>();
            services.AddSingleton<IIndexingEvaluator, DefaultIndexingEvaluator>();
            services.TryAddSingleton<IRequestEvaluator, DefaultRequestEvaluator>();
            services.AddSingleton<IContentIndexingJobService, ContentIndexingJobService>();
            services.AddSingleton<DeltaSynchronizationJobService>();
            services.AddSingleton<ContentApiModelTransformer>();
            services.TryAddSingleton<ITaskRunner, DefaultTaskRunner>();
            services.TryAddSingleton<IContentModelReferenceExpander, ContentModelReferenceExpander>();
            services.TryAddSingleton<IContentIndexingLoader, ContentIndexingLoader>();
            services.TryAddTransient<ContentGraphContentConverter>();
            // TryAddEnumerable skips this provider if the same implementation is already
            // registered, so calling the method twice does not add it a second time.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentConverterProvider, ContentGraphContentConverterProvider>());
			#endregion

			services.AddSingleton<IPreviewTokenService, JwtPreviewTokenService>();
			services.AddSingleton<PreviewUrlHandlerContextFactory>();
			services.TryAddTransient<DeltaSynchronizationJobStore>();
			services.TryAddSingleton<ContentGraphContextAccessor>();
			services.AddSingleton<ILanguagesResolver, LanguagesResolver>();
			services.AddSingleton<XHtmlStringFormRemover>();
			services.AddTransient<PropertyTransformer>();
			// Both IGraphLink implementations stay registered. Resolving IEnumerable<IGraphLink>
			// yields the two of them, while resolving a single IGraphLink yields AncestorGraphLink
			// because it is registered last.
			services.AddSingleton<IGraphLink, ChildrenGraphLink>();
            services.AddSingleton<IGraphLink, AncestorGraphLink>();
            services.AddSingleton<IIndexTarget, CmsIndexTarget>();
            // The policy requires an authenticated user under the given scheme, and it exists only
            // when a non-empty scheme was passed.
            if (!string.IsNullOrEmpty(authenticationScheme))
			{
				services.AddAuthorization(authOptions =>
				{
					authOptions.AddPolicy("CGProxyAuthPolicy", builder =>
					{
						builder.AddAuthenticationSchemes(authenticationScheme);
						builder.RequireAuthenticatedUser();
					});
				});
			}

			services.Configure<ProtectedModuleOptions>(
				protectedModule =>
				{
					// The name comparison ignores case, so an entry the host already added in any
					// casing is not duplicated.
					if (!protectedModule.Items.Any(i =>
						i.Name.Equals("Dalnonix.ContentGraph.Cms.NetCore",
							StringComparison.OrdinalIgnoreCase)))
					{
						protectedModule.Items.Add(new ModuleDetails
						{
							Name = "Dalnonix.ContentGraph.Cms.NetCore"
						});
					}
				});
			// IContentTypeSerializer serves as the marker type for the assembly whose embedded
			// localization resources are registered.
			services.AddEmbeddedLocalization<IContentTypeSerializer>();
			return services;
		}

		[Obsolete("Use another overload of AddContentGraph instead.")]
		public static IServiceCollection AddContentGraph(this IServiceCollection services, IConfiguration configuration, string CGProxyAuthenticationSchemes = "", Action<QueryOptions> configureOptions = null)
        {
            // The configuration argument is ignored, and options are bound from the
            // "Dalnonix:ContentGraph" section instead.
            return services.AddContentGraph(CGProxyAuthenticationSchemes, configureOptions);
        }

		[Obsolete("Remove calls to this method.")]
		public static IServiceCollection AddCmsQuerySynchronizer(this IServiceCollection services, Action<QueryOptions> configureOptions, string authenticationScheme = "")
		{
			// Makes no registrations; the arguments are ignored.
			return services;
		}

		[Obsolete("Use QueryOptions.Exclude instead.")]
		public static IServiceCollection UseUnsupportedTypes(this IServiceCollection services, params Type[] types)
		{
			// The types are ignored, and the exclusion list is not changed.
			return services;
		}
	}
}
