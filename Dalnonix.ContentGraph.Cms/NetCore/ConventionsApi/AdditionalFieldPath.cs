/*
 * Wraps a dotted field path. Two instances are equal when their Path strings match exactly, and
 * the hash follows Path, so instances work as set or dictionary keys.
 */
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// This represents an action to include a field or fields to be sent to the index.
    /// </summary>
    /// <example>
    /// AdditionalFieldPath.From("foo.bar") <- This will include only the 'bar' property from the 'foo' property
    /// AdditionalFieldPath.From("foo.bar.*") <- This will include all properties from the 'foo.bar' property
    /// </example>
    public class AdditionalFieldPath
    {
        public AdditionalFieldPath(string fieldPath)
        {
            Path = fieldPath;
        }

        /// <summary>
        /// The text after the last dot: "foo.bar" gives "bar", "foo.bar.*" gives "*", and a path
        /// without dots is returned whole.
        /// </summary>
        public string FieldName => Path.Split('.').Last();

        public string Path { get; }

        public static AdditionalFieldPath From(string fieldPath) => new AdditionalFieldPath(fieldPath);

        public override bool Equals(object obj) => obj is AdditionalFieldPath f && Path == f.Path;

        public override int GetHashCode() => Path.GetHashCode();

        public override string ToString() => Path;
    }
}
