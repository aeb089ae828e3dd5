// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Serialization.RichText types that the module calls.
namespace EPiServer.ContentApi.Core.Serialization.RichText;

public interface IRichTextModel { }
