/*
 * Represents two deployment slots, the current one with an empty name and the new one named "new",
 * and parses a name back into one of them.
 */
using System;
namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

internal sealed class Deployment
{
    internal static Deployment Current => new Deployment(string.Empty);
    internal static Deployment New => new Deployment("new");
    private readonly string _name;

    private Deployment(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Null is treated as an empty name and so yields Current; any other unknown name throws
    /// ArgumentException.
    /// </summary>
    internal static Deployment From(string name)
    {
        if (name == null)
            name = string.Empty;

        if (name == Current._name)
            return Current;

        if (name == New._name)
            return New;

        throw new ArgumentException("Unsupported deployment name " + name);
    }

    public override string ToString() => _name;
}
