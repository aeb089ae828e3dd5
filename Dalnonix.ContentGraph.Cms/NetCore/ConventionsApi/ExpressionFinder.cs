/*
 * Collects every node of type TExpression in a tree that satisfies a predicate. The overridden
 * Visit tests each node and then lets the base visitor walk into its children, which routes back
 * through the override. A matching node's own children are therefore searched as well, and results
 * come out in pre-order.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    /// <summary>
    /// Expression visitor that finds occurrences of an inner Expression model. The results contains of a collection of Expressions.
    /// </summary>
    /// <typeparam name="TExpression">The type of Expression to look for.</typeparam>
    public class ExpressionFinder<TExpression> : ExpressionVisitor where TExpression : Expression
    {
        private Func<TExpression, bool> _predicate;
        private readonly IList<TExpression> _result = new List<TExpression>();

        /// <summary>
        /// Searches for a instance of an inner Expression matching the predicate.
        /// </summary>
        /// <param name="expression">The root collection expression tree.</param>
        /// <param name="predicate">The check between the Expression and an inner Expression to look for.</param>
        /// <returns>A range of expressions found embeded in the host.</returns>
        public IEnumerable<TExpression> Find(Expression expression, Func<TExpression, bool> predicate)
        {
            // The returned list is this same instance, so a later Find call clears and refills
            // results a caller still holds.
            _result.Clear();
            // The predicate must be stored before Visit runs, because the override calls it for
            // each node of type TExpression.
            _predicate = predicate;
            Visit(expression);

            return _result;
        }

        public override Expression Visit(Expression expression)
        {
            if (expression != null
                && expression is TExpression castedExpression
                && _predicate.Invoke(castedExpression))
            {
                _result.Add(castedExpression);
            }

            return base.Visit(expression);
        }
    }
}
