/*
 * Returns the text of the non-public Expression.DebugView property, read through reflection, for
 * use as a key for an expression.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// Helper for building cache keys
    /// </summary>
    [Obsolete("This class is obsolete and will be removed in future versions.")]
    public class ExpressionHashCalculator
    {
        /// <summary>
        /// The property lookup is done once and kept in a static field for all instances.
        /// </summary>
        private static readonly PropertyInfo _debugViewProperty = typeof(Expression).GetProperty("DebugView", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Calculate hash code based on DebugView property
        /// </summary>
        /// <param name="obj">Expression to calculate hash code for</param>
        /// <returns>Hashed code calculated over the expression</returns>
        public string CalculateHashCode(Expression obj) => _debugViewProperty.GetValue(obj) as string;
    }
}
