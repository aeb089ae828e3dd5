/*
 * The public instance properties of a type, leaving out the ones named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Extensions.Internal;

internal static class TypePropertyExtensions
{
    public static IEnumerable<PropertyInfo> GetProperties(this Type type, params string[] excludedProperties) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => !excludedProperties.Contains(p.Name));
}
