// Stand-in for the CMS host program: the EPiServer.Framework.Localization types that the module calls.
namespace EPiServer.Framework.Localization;

/// <summary>The stand-in holds no translations: a resource key is answered with the key itself.</summary>
public class LocalizationService
{
    public virtual string GetString(string resourceKey) => resourceKey;
    public virtual string GetString(string resourceKey, string fallback) => resourceKey ?? fallback;
}
