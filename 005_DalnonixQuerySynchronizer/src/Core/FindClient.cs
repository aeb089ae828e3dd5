/*
 * Registers the query client as a transient IClient, built from the configured base address, app
 * key and secret.
 */
using Microsoft.Extensions.Configuration;
using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Configuration;
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Core;

[ServiceConfiguration(typeof(IClient), Lifecycle = ServiceInstanceScope.Transient)]
public class FindClient : Client
{
    public FindClient(QueryOptions options) : base(options.BaseAddress, options.AppKey, options.Secret)
    {
    }
}
