// Stand-in for the CMS host program: the EPiServer.SpecializedProperties types that the module calls.
using EPiServer.Core;

namespace EPiServer.SpecializedProperties;

public class LinkItem
{
    public string Href { get; set; }
    public string Title { get; set; }
    public string Target { get; set; }
    public string Text { get; set; }
    public IDictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    public LinkItem Clone() => (LinkItem)MemberwiseClone();
}

public class LinkItemCollection : List<LinkItem>
{
    public LinkItemCollection() { }
    public LinkItemCollection(IEnumerable<LinkItem> items) : base(items) { }
}

public class PropertyLinkItem : PropertyData<LinkItem>
{
    public LinkItem Link { get => Value as LinkItem; set => Value = value; }
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override void ParseToSelf(string value) => Link = new LinkItem { Href = value };
}

public class PropertyLinkCollection : PropertyData<LinkItemCollection>
{
    public LinkItemCollection Links => Value as LinkItemCollection;
    public override PropertyDataType Type => PropertyDataType.LinkCollection;
    public override void ParseToSelf(string value) => Value = new LinkItemCollection(value.Split(',').Select(h => new LinkItem { Href = h }));
}

public class PropertyContentAreaItem : PropertyData<ContentAreaItem>
{
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override void ParseToSelf(string value) => Value = new ContentAreaItem { ContentLink = ContentReference.Parse(value) };
}

public class PropertyContentArea : PropertyData<ContentArea>
{
    public override PropertyDataType Type => PropertyDataType.LongString;
    /// <summary>
    /// This stub throws on any text. The CMS content area property parses its stored markup into
    /// content area items.
    /// </summary>
    public override void ParseToSelf(string value) => throw new NotSupportedException("A content area is not parsed from text.");
}
