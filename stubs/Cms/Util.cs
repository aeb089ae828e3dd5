// Stand-in for the CMS host program: the EPiServer.Util types that the module calls.
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.Security;

namespace EPiServer.Util;

/// <summary>Publishes the content whose delayed publish time has come.</summary>
[ScheduledPlugIn(DisplayName = "Publish delayed content versions")]
public class DelayedPublishJob : ScheduledJobBase
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentVersionRepository _versionRepository;

    public DelayedPublishJob(IContentRepository contentRepository, IContentVersionRepository versionRepository)
    {
        _contentRepository = contentRepository;
        _versionRepository = versionRepository;
    }

    public override string Execute()
    {
        var due = _contentRepository.GetDescendents(ContentReference.RootPage)
            .SelectMany(link => _versionRepository.List(link))
            .Where(v => v.Status == VersionStatus.DelayedPublish)
            .Select(v => _contentRepository.Get<IContent>(v.ContentLink))
            .Where(c => (c as IVersionable)?.StartPublish <= DateTime.UtcNow)
            .ToList();
        foreach (var content in due)
        {
            _contentRepository.Save((IContent)((IReadOnly)content).CreateWritableClone(), SaveAction.Publish, AccessLevel.NoAccess);
        }

        return $"{due.Count} content versions published.";
    }
}
