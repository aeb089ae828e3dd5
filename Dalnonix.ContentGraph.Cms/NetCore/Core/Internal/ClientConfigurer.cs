/*
 * Configures only the named content service HTTP client: it stacks the request handlers and sets
 * the base address, timeout and default headers from the query options. Handlers in
 * AdditionalHandlers are chained in the order added, with the first outermost. HMAC signing, when
 * enabled, therefore wraps the custom handler, the exception handler and the policy handler.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Connection;
using System;
using System.Net.Http;
using EPiServer.Turnstile.Contracts.Hmac;
using Dalnonix.ContentGraph.Cms.NetCore.Client;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal sealed class ClientConfigurer : IConfigureNamedOptions<HttpClientFactoryOptions>
    {
        private readonly QueryOptions _graphOptions;

        public ClientConfigurer(IOptions<QueryOptions> graphOptions)
        {
            _graphOptions = graphOptions.Value;
        }

        public void Configure(HttpClientFactoryOptions options)
        {
            Configure(Options.DefaultName, options);
        }

        public void Configure(string name, HttpClientFactoryOptions options)
        {
            // Named options run for every client name; the module's clients (the main one and its
            // ".Extended" and ".MediaExtraction" forms) share its name as a prefix, and returning
            // early leaves other clients unconfigured by this class.
            if (name == null || !name.StartsWith(ClientInternal.ClientName, StringComparison.Ordinal))
            {
                return;
            }

            // Signing is added only when a secret is set. The secret must be valid Base64, or
            // FromBase64String throws when the handler is built.
            if (!string.IsNullOrEmpty(_graphOptions.Secret))
            {
                options.HttpMessageHandlerBuilderActions.Add(
                    b => b.AdditionalHandlers.Add(new HmacMessageHandler(
                        new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(Convert.FromBase64String(_graphOptions.Secret))),  _graphOptions.AppKey)));
            }

            options.HttpMessageHandlerBuilderActions.Add(
                b => b.AdditionalHandlers.Add(new CustomDelegatingHandler(_graphOptions.ForceHttp2)));

            options.HttpMessageHandlerBuilderActions.Add(
                b => b.AdditionalHandlers.Add(b.Services.GetRequiredService<ServiceExceptionHandler>()));

            options.HttpMessageHandlerBuilderActions.Add(
                b => b.AdditionalHandlers.Add(b.Services.GetRequiredService<PolicyHandler>()));

            options.HttpClientActions.Add(client =>
            {
                client.BaseAddress = new Uri(ClientInternal.SafeUrl(_graphOptions.GatewayAddress));
                // The 150-second timeout covers the whole request, including any work done in the
                // added handlers.
                client.Timeout = TimeSpan.FromSeconds(150);
                client.DefaultRequestHeaders.Add("User-Agent", ClientInternal.UserAgent);
                client.DefaultRequestHeaders.Add("Authorization", "epi-single " + _graphOptions.AppKey);
            });
        }
    }
}
