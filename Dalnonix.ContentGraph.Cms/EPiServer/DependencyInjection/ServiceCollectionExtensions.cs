/*
 * Registers every service, option binding, hosted worker and HTTP pipeline the graph integration
 * uses, in one pass over the container. The parameterless-scheme overload forwards to the main
 * AddContentGraph, which binds two option types from configuration and registers serializers,
 * indexers, job services, event channels and hosted services. It then calls the private helpers
 * AddInternalMvcControllers, AddWorkarounds and AddGraphHttpClient. AddGraphHttpClient is guarded
 * by a marker type so a second call adds no duplicate clients. Its three named clients share one
 * retry predicate, IsGraphTransientError. Several TryAdd registrations let a host replace a
 * service by registering its own before this method runs.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Internal.Localization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.Framework;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Services;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Dalnonix.ContentGraph.Cms.NetCore.Controllers;
using Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Services;
using Polly;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;
using Dalnonix.ContentGraph.Cms.Job;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ContentStats;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;
using Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Worker;
using Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Preview;
using EPiServer.Security;
using EPiServer.Core;
using Dalnonix.Query.Base.Serializer;
using Dalnonix.ContentGraph.Cms.NetCore.Workarounds;
using Dalnonix.ContentGraph.Cms.NetCore.Client;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Connection;
using System.Net.Http.Json;
using Dalnonix.Query.Base.Internal;
using Dalnonix.ContentGraph.CmsCore;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using EPiServer.Logging;
using EPiServer.Turnstile.Contracts.Hmac;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.Shell.UI;

namespace EPiServer.DependencyInjection
{
    /// <summary>
    /// Extensions for registering Dalnonix ContentGraph services.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds ContentGraph Cms services to the service container.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configureOptions"></param>
        public static IServiceCollection AddContentGraph(this IServiceCollection services, Action<QueryOptions> configureOptions = null)
        {
            // An empty scheme makes the main overload skip the authorization block, so no proxy
            // policy is registered by this path.
            return AddContentGraph(services, string.Empty, configureOptions);
        }


        /// <summary>
        /// Adds ContentGraph Cms services to the service container.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="authenticationScheme">Name of the authentication scheme that will be used to protect content delivery proxy endpoints.</param>
        /// <param name="configureOptions"></param>
        public static IServiceCollection AddContentGraph(this IServiceCollection services, string authenticationScheme, Action<QueryOptions> configureOptions = null)
        {
            // Bound here and later post-configured by PostConfigureReferencingTypes, whose
            // post-configure step runs after every Configure callback, including this binding.
            services.AddOptions<EventIndexingOptions>()
                .BindConfiguration("Dalnonix:ContentGraph:EventIndexing");

            // Configure callbacks run in registration order after the configuration section is
            // bound, so a caller delegate overrides values read from configuration.
            var queryOptionsBuilder = services.AddOptions<QueryOptions>()
                                              .BindConfiguration("Dalnonix:ContentGraph");
            if (configureOptions != null)
            {
                queryOptionsBuilder.Configure(configureOptions);
            }

            // Registered after the caller's delegate, so AppendTrailingSlash acts on the final
            // gateway address whether it came from configuration or from code.
            queryOptionsBuilder.Configure(options =>
            {
                options.GatewayAddress = VirtualPathUtilityEx.AppendTrailingSlash(options.GatewayAddress);
            });

            // Adds MVC controllers and a feature provider keyed on the assembly of
            // SmoothRebuildController; see AddInternalMvcControllers.
            services.AddInternalMvcControllers<SmoothRebuildController>();
            services.AddSingleton<ILoggingSender, LoggingSender>();
            services.AddSingleton<IContentTypeSerializer, ContentTypeSerializer>();
            services.AddSingleton<IContentSerializer, ContentSerializer>();
            services.AddSingleton<ISyncEndpointEvaluator, SyncEndpointEvaluator>();
            services.AddSingleton<IContentTypeIndexer, ContentTypeIndexer>();
            services.AddSingleton<IContentTypeNameValidator, ContentTypeNameValidator>();
            // Transient plus a ServiceAccessor lets singletons ask for a new validator at each
            // call instead of holding one captured at construction.
            services.AddTransient<IContentTypesValidator, ContentTypesValidator>().AddServiceAccessor<IContentTypesValidator>();
            services.AddServiceAccessor<IPropertyConverterResolver>();
            services.AddServiceAccessor<IContentConverterResolver>();
            services.AddTransient<IPropertyConverterProvider, ContentGraphPropertyConverterProvider>();
            services.AddSingleton<IContentGraphConverterContextFactory, ContentGraphConverterContextFactory>();
            services.AddSingleton<PersonalizedContentValidator>();
            services.AddTransient<ContentGraphPropertyConverter>();
            services.AddTransient<ContentGraphBlockPropertyConverter>();
            services.AddSingleton<ICGUserInfoResolverProvider, CGUserInfoResolverProvider>();

            services.AddSingleton<IDummyContentBuilder, DummyContentBuilder>();

            // EventFilter
            services.AddSingleton<IPropertyUtil, PropertyUtil>();
            services.AddSingleton<IIndexingEvaluator, DefaultIndexingEvaluator>();

            // TryAdd keeps any IRequestEvaluator the host registered earlier; this default is used
            // only when none exists.
            services.TryAddSingleton<IRequestEvaluator, DefaultRequestEvaluator>();
            
            services.AddSingleton<IContentIndexingJobService, ContentIndexingJobService>();
            services.AddSingleton<DeltaSynchronizationJobService>();
            services.AddSingleton<SmoothRebuildService>();
            services.AddSingleton<GraphQLService>();
            services.AddSingleton<ContentApiModelTransformer>();
            services.TryAddSingleton<IGraphSynchronizationContextAccessor, GraphSynchronizationContextAccessor>();
            services.TryAddSingleton<IEventIndexingContextAccessor, EventIndexingContextAccessor>();
            // One DefaultTaskRunner instance is forwarded to both ITaskRunner and IHostedService,
            // so the host starts and stops the same object that callers queue work on. Because it
            // is registered before the hosted services further down, the host starts it before
            // them.
            services.TryAddSingleton<DefaultTaskRunner>();
            services.Forward<DefaultTaskRunner, ITaskRunner>();
            services.Forward<DefaultTaskRunner, IHostedService>();
            services.TryAddSingleton<IContentModelReferenceExpander, ContentModelReferenceExpander>();
            services.TryAddSingleton<IContentIndexingLoader, ContentIndexingLoader>();

            // Content Delivery SDK
            services.TryAddTransient<ContentGraphContentConverter>();
            // TryAddEnumerable adds this provider alongside any other converter providers but
            // skips it if the same implementation type is already present.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentConverterProvider, ContentGraphContentConverterProvider>());

            // Outbound Content Delivery endpoints (proxy)
            services.AddSingleton<IPreviewTokenService, JwtPreviewTokenService>();
            services.AddSingleton<PreviewUrlHandlerContextFactory>();

            // DataAbstraction
            services.TryAddTransient<DeltaSynchronizationJobStore>();
            // Added to the set of truncate restrictions, not replacing others.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<ITruncateRestriction, DeltaSynchronizationActivityTruncateRestriction>());
            services.TryAddTransient<ISmoothDeployJobStore, SmoothDeployJobStore>();

            services.TryAddSingleton<IContentGraphContextAccessor, ContentGraphContextAccessor>();
            services.AddSingleton<ILanguagesResolver, LanguagesResolver>().AddServiceAccessor<ILanguagesResolver>();
            services.AddTransient<PropertyTransformer>();

            // Ancestor and children
            services.AddSingleton<IGraphLink, ChildrenGraphLink>();
            // Both graph links stay registered; consumers resolving IEnumerable<IGraphLink>
            // receive the children link and the ancestor link in this order.
            services.AddSingleton<IGraphLink, AncestorGraphLink>();

            // Custom property types
            services.AddSingleton<ICustomPropertyTypeResolver, CustomPropertyTypeResolver>();

            // Reference resolver
            services.AddSingleton<IReferenceResolver, ReferenceResolver>();

            services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<EventIndexingOptions>, PostConfigureReferencingTypes>());

            // GraphIndex
            services.AddSingleton<IIndexTarget, CmsIndexTarget>();

            // Convention proxy
            services.AddSingleton<ConventionRepository>();

            // Graph client
            services.AddGraphHttpClient();
            // Plain AddSingleton, so if ISerializer was registered earlier, this later
            // registration is the one resolved for a single instance.
            services.AddSingleton<ISerializer, Dalnonix.Query.Base.Serializer.CustomSerializer>();

            // Authentication scheme for proxy endpoints
            if (!string.IsNullOrEmpty(authenticationScheme))
            {
                // Only reached with a non-empty scheme: the named policy accepts requests
                // authenticated by that scheme and rejects anonymous users.
                services.AddAuthorization(authOptions =>
                {
                    authOptions.AddPolicy("CGProxyAuthPolicy", builder =>
                    {
                        builder.AddAuthenticationSchemes(authenticationScheme);
                        builder.RequireAuthenticatedUser();
                    });
                });
            }

            // Register ContentGraph as a protected module
            services.Configure<ProtectedModuleOptions>(
                pm =>
                {
                    // The existence check, case-insensitive, prevents a second module entry when
                    // the host already lists the module or this callback runs again.
                    if (!pm.Items.Any(i => i.Name.Equals("Dalnonix.ContentGraph.Cms.NetCore", StringComparison.OrdinalIgnoreCase)))
                    {
                        pm.Items.Add(new ModuleDetails { Name = "Dalnonix.ContentGraph.Cms.NetCore" });
                    }
                });

            services.AddEmbeddedLocalization<IContentTypeSerializer>();

            // Turns on tracking of content save events in the activity options.
            services.Configure<ActivityOptions>(options =>
            {
                options.TrackContentSaveEvents = true;
            });

            // AddWorkarounds registers a second ICustomPropertyTypeResolver after the one above;
            // with AddSingleton the last registration wins for single resolution, so the
            // XHtmlString-adjusting resolver is the one injected.
            services.AddWorkarounds();

            services.AddSingleton<IContentStatsReportBuilder, ContentStatsReportBuilder>();
            services.AddTransient<IContentChildrenResolver, ContentChildrenResolver>();
            services.AddSingleton<BlobCachingMediaExtractor>();
            // Wraps the existing language accessor registration. The indexer is passed as a
            // ServiceAccessor and resolved only when the wrapper calls it, so it need not exist
            // when the wrapper is built; it is registered below.
            services.Intercept<IContentLanguageAccessor>((serviceProvider, inner) => new ContentGraphContentLanguageAccessor(inner, serviceProvider.GetRequiredService<ServiceAccessor<IContentIndexer>>()));

            services.TryAddSingleton<IEventIndexer, EventIndexer>();
            // The parallel fire-and-forget flag is read once, when the channel singleton is first
            // resolved; option values changed afterwards do not reach an existing channel.
            services.TryAddSingleton<DirectEventIndexingChannel>(provider => new DirectEventIndexingChannel(provider.GetRequiredService<IOptions<EventIndexingOptions>>().Value.SyncContentsInParallelTaskAndForget));
            services.TryAddSingleton<EventHubEventIndexingChannel>(provider => new EventHubEventIndexingChannel(provider.GetRequiredService<IOptions<EventIndexingOptions>>().Value.SyncContentsInParallelTaskAndForget));
            // Hosted services start in registration order, so the event hub indexer starts before
            // the direct one.
            services.AddHostedService<EventHubEventIndexerHostedService>();
            services.AddHostedService<DirectEventIndexerHostedService>();
            // Also registers the accessor consumed by the language accessor wrapper above.
            services.AddSingleton<IContentIndexer, ContentIndexer>().AddServiceAccessor<IContentIndexer>();
            services.AddSingleton<IContentIndexedMessageSender, ContentIndexedMessageSender>();

            return services;
        }

        /// <summary>
        /// Applies adjustments on top of the main registrations; it must run after them so its
        /// resolver replaces the earlier one.
        /// </summary>
        private static void AddWorkarounds(this IServiceCollection services)
        {
            // Property Type Resolver Adjustment Fix for XHtmlString
            services.AddSingleton<ICustomPropertyTypeResolver, PropertyTypeResolverWithAdjustmentForXHtmlString>();
            //Automatically remove form element from Html string
            services.AddSingleton<XHtmlStringFormRemover>();
            // Adjusting Urls property for ContentReference
            services.TryAddTransient<ContentGraphUrlResolverService>();
        }
        /// <summary>
        /// Registers the graph client, its named HTTP clients and their message handlers; repeated
        /// calls do nothing after the first.
        /// </summary>
        private static void AddGraphHttpClient(this IServiceCollection services)
        {
            // Scanning for the marker descriptor makes the method idempotent even across separate
            // AddContentGraph calls.
            if (services.Any(x => x.ServiceType == typeof(GraphHttpClientsMarker)))
            {
                return;
            }

            // The marker is added before any client registration, so a later call sees it and
            // returns early.
            services.AddSingleton<GraphHttpClientsMarker>();
            services.TryAddSingleton<ClientInternal>();
            // One ClientInternal instance serves both IClient and IClientInternal.
            services.TryForward<ClientInternal, IClient>().TryForward<ClientInternal, IClientInternal>();
            services.TryAddSingleton<IGraphQLClientFactory, GraphQLClientFactory>();

            // Handlers run outermost first in the order added. Here ServiceExceptionHandler wraps
            // CustomDelegatingHandler, which wraps the resilience pipeline, so retries happen
            // inside and the outer handlers see only the final outcome.
            services.AddHttpClient("Dalnonix.Graph.Core.GraphClient.Client")
                    .AddHttpMessageHandler<ServiceExceptionHandler>()
                    .AddHttpMessageHandler<CustomDelegatingHandler>()
                    .AddStandardResilienceHandler(options =>
                    {
                        // Up to 128 concurrent requests with 50 queued; when both are full,
                        // further requests are rejected by the rate limiter.
                        options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
                        options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 50;
                        options.Retry.ShouldHandle = args => IsGraphTransientError(args);
                        options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(1);
                        // The standard resilience options require the sampling duration to be at
                        // least twice the attempt timeout: 2 minutes against 1 minute just
                        // satisfies it.
                        options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(2);
                        // A 5-minute total budget covers several 1-minute attempts plus retry
                        // delays; once it expires, no further retry starts.
                        options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(5);
                    });

            // The long-running client swaps the handler order, so CustomDelegatingHandler is
            // outermost here.
            services.AddHttpClient("Dalnonix.Graph.Core.GraphClient.Client.Extended")
                    .AddHttpMessageHandler<CustomDelegatingHandler>()
                    .AddHttpMessageHandler<ServiceExceptionHandler>()
                    .AddStandardResilienceHandler(options =>
                    {
                        options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
                        // 128 concurrent plus 32 queued, so 160 requests can be admitted before
                        // rejection.
                        options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 32;
                        options.Retry.ShouldHandle = args => { return IsGraphTransientError(args); };
                        options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(4);
                        // 8 minutes is exactly twice the 4-minute attempt timeout, the minimum the
                        // options validation accepts.
                        options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(8);
                        // 12 minutes fits at most three full 4-minute attempts, so the total
                        // timeout may end retrying before the retry limit is reached.
                        options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(12);
                    });

            services.AddHttpClient("Dalnonix.Graph.Core.GraphClient.Client.MediaExtraction")
                    .AddHttpMessageHandler<CustomDelegatingHandler>()
                    .AddHttpMessageHandler<ServiceExceptionHandler>()
                    .AddStandardResilienceHandler(options =>
                    {
                        options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
                        options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 64;
                        options.Retry.ShouldHandle = args => { return IsGraphTransientError(args); };
                        // Five retries allow six attempts, but the 5-minute total timeout with
                        // 1-minute attempts means a sixth can start only if earlier attempts
                        // finish well before timing out.
                        options.Retry.MaxRetryAttempts = 5;
                        options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(1);
                        options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(2);
                        options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(5);
                    });

            // TryAddEnumerable keeps ClientConfigurer from being added twice to the
            // HttpClientFactoryOptions configurators.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<HttpClientFactoryOptions>, ClientConfigurer>());
            services.TryAddTransient<ServiceExceptionHandler>();
            services.TryAddTransient<PolicyHandler>();
            // Built on each resolution from QueryOptions. The Secret must be valid base64;
            // Convert.FromBase64String throws FormatException otherwise and ArgumentNullException
            // when it is null.
            services.TryAddTransient<HmacMessageHandler>(provider =>
            {
                var queryOptions = provider.GetRequiredService<QueryOptions>();

                var algorithm = new Sha256HmacAlgorithm(Convert.FromBase64String(queryOptions.Secret));
                var declarationFactory = new DefaultHmacDeclarationFactory(algorithm);

                return new HmacMessageHandler(declarationFactory, queryOptions.AppKey);
            });
            // Passes the ForceHttp2 setting into each new handler instance.
            services.TryAddTransient<CustomDelegatingHandler>(provider =>
            {
                var queryOptions = provider.GetRequiredService<QueryOptions>();
                return new CustomDelegatingHandler(queryOptions.ForceHttp2);
            });
        }

        /// <summary>
        /// Calls AddControllers, then adds a feature provider typed on TControllerAssembly, and
        /// returns the builder for further MVC configuration.
        /// </summary>
        private static IMvcBuilder AddInternalMvcControllers<TControllerAssembly>(this IServiceCollection services)
        {
            var mvcBuilder = services.AddControllers();
            mvcBuilder.ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new InternalMvcControllerFeatureProvider<TControllerAssembly>());
            });

            return mvcBuilder;
        }

        /// <summary>
        /// Retry predicate shared by all three clients: responses with status 503, 522 or 524 are
        /// retried outright. Everything else, including outcomes with an exception and no response,
        /// goes to the library's IsTransient check, so for example a 429 is still judged by the
        /// standard rules.
        /// </summary>
        private static ValueTask<bool> IsGraphTransientError(Polly.Retry.RetryPredicateArguments<HttpResponseMessage> args)
        {
            // Result is null when the attempt threw instead of returning a response; that case
            // falls through to the library predicate.
            if (args.Outcome.Result is { } result)
            {
                if (result.StatusCode == HttpStatusCode.ServiceUnavailable ||
                    result.StatusCode == (HttpStatusCode)522 ||
                    result.StatusCode == (HttpStatusCode)524)
                {
                    return new ValueTask<bool>(true);
                }
            }

            return new ValueTask<bool>(HttpClientResiliencePredicates.IsTransient(args.Outcome));
        }
    }
}
