// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Internal.Localization types that the module calls.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ContentApi.Core.Internal.Localization;

/// <summary>An assembly whose embedded resources hold translations.</summary>
public record EmbeddedLocalizationAssembly(Assembly Assembly);

public static class EmbeddedLocalizationServiceCollectionExtensions
{
    public static IServiceCollection AddEmbeddedLocalization<T>(this IServiceCollection services) =>
        services.AddSingleton(new EmbeddedLocalizationAssembly(typeof(T).Assembly));
}
