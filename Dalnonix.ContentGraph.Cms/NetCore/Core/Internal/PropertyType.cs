/*
 * Describes a property's type as either a runtime CLR type or a CMS content type; each constructor
 * sets one, and IsCMSContentType tells which.
 */
using System;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class PropertyType
{
    internal PropertyType(Type runtimeType)
    {
        RuntimeType = runtimeType;
    }

    internal PropertyType(ContentType cmsContentType)
    {
        CMSType = cmsContentType;
    }

    public Type RuntimeType { get; }

    public ContentType CMSType { get; }

    public bool IsCMSContentType => CMSType != null;
}
