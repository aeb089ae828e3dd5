/*
 * Contracts for a named value computed from a ContentApiModel and included in that model. The
 * typed variant adds the content types the property is meant for.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using System;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;

/// <summary>
/// Defines a type to be included in content API model.
/// </summary>
public interface IContentApiModelProperty
{
    /// <summary>
    /// Gets the name of the property.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the value of the property for the specified model.
    /// </summary>
    /// <param name="contentApiModel">The model.</param>
    object GetValue(ContentApiModel contentApiModel);
}

/// <summary>
/// Extends the base contract with an array of content types, so one property can be tied to
/// specific types.
/// </summary>
public interface ITypedContentApiModelProperty : IContentApiModelProperty
{
    Type[] ContentTypes { get; }
}
