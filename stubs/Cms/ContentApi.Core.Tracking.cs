// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Tracking types that the module calls.
namespace EPiServer.ContentApi.Core.Tracking;

public interface IContentApiTrackingContextAccessor { }
