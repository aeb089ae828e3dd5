// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Serialization.RichText types that the module calls.
using Newtonsoft.Json;

namespace EPiServer.ContentApi.Core.Serialization.RichText;

/// <summary>Rich text as the content API sends it: its HTML and its structure.</summary>
public interface IRichTextModel
{
    string Html { get; }
    object Structure { get; }
    IRichTextModel WithStructureAsJsonString(JsonSerializerSettings settings);
}

public class RichTextModel : IRichTextModel
{
    public RichTextModel(string html, object structure)
    {
        Html = html;
        Structure = structure;
    }

    public string Html { get; }
    public object Structure { get; }

    public IRichTextModel WithStructureAsJsonString(JsonSerializerSettings settings) =>
        new RichTextModel(Html, Structure is string ? Structure : JsonConvert.SerializeObject(Structure, settings));
}
