/*
 * Rewrites an expression tree by swapping each node of type TExpression that satisfies a predicate
 * for the result of a replacement function. Unmatched nodes go through the base visitor, which
 * rebuilds a parent only when one of its children changed. Replace returns the new root.
 */
using System;
using System.Linq.Expressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// Expressions visitor that rewrites other expressions matching a specified node within lambda expression
    /// </summary>
    public class ExpressionReplacer<TExpression> : ExpressionVisitor where TExpression : Expression
    {
        private Func<TExpression, Expression> _replaceWith;
        private Func<TExpression, bool> _predicate;

        /// <summary>
        /// Rewrites a specific lamda expression with a given replacer function
        /// </summary>
        /// <param name="expression">Expression root node</param>
        /// <param name="predicate">The expression match condition</param>
        /// <param name="replaceWith">The action to perform to rebuild / modify the condition expression</param>
        /// <returns>A newly built</returns>
        public Expression Replace(Expression expression, Func<TExpression, bool> predicate, Func<TExpression, Expression> replaceWith)
        {
            // The functions are kept in fields, so Visit always uses those from the most recent
            // Replace call.
            _replaceWith = replaceWith;
            _predicate = predicate;

            return Visit(expression);
        }

        public override Expression Visit(Expression expression)
        {
            if (expression != null
                && expression is TExpression castedExpression
                && _predicate.Invoke(castedExpression))
            {
                // The replacement is returned without being visited. Nodes inside a matched node
                // are not rewritten, and the new node is not checked again, so a replacement that
                // still matches the predicate causes no repeated rewriting.
                return _replaceWith(castedExpression);
            }

            return base.Visit(expression);
        }
    }
}
