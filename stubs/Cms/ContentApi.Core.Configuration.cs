// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Configuration types that the module calls.
namespace EPiServer.ContentApi.Core.Configuration;

public class ContentApiOptions
{
    public bool FlattenPropertyModel { get; set; }
    public bool IncludeNullValues { get; set; }
    public bool IncludeMasterLanguage { get; set; } = true;
    public bool ForceAbsolute { get; set; }
    public bool ValidateTemplateForContentUrl { get; set; }
    public bool IncludeNumericContentIdentifier { get; set; } = true;
    public bool EnablePreviewFeatures { get; set; }
    public RichTextFormat RichTextFormat { get; set; }
    public bool IncludeEmptyContentProperties { get; set; }
    public ContentApiOptions SetIncludeMasterLanguage(bool include) { IncludeMasterLanguage = include; return this; }
    public ContentApiOptions SetFlattenPropertyModel(bool flatten) { FlattenPropertyModel = flatten; return this; }
}

public enum RichTextFormat { Html, Xhtml, Structured, Mixed, MixedHtml, GraphQL, SOLR, StructuredData = Structured, HtmlAndStructuredData = Mixed }
