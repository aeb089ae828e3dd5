/*
 * Reads field selectors such as x => x.Foo.Bar: the dotted path of the members they select
 * ("Foo.Bar"), and the type of the value they return. Conversions to object are looked through.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;

internal static class ExpressionExtensions
{
    public static string GetFieldPath(this LambdaExpression fieldSelector)
    {
        var names = new List<string>();
        var expression = Unwrap(fieldSelector.Body);
        while (expression is MemberExpression member)
        {
            names.Insert(0, member.Member.Name);
            expression = Unwrap(member.Expression);
        }

        if (names.Count == 0)
        {
            throw new ArgumentException($"{fieldSelector} does not select a field.", nameof(fieldSelector));
        }

        return string.Join(".", names);
    }

    public static Type GetReturnType(this Expression fieldSelector) =>
        Unwrap(fieldSelector is LambdaExpression lambda ? lambda.Body : fieldSelector).Type;

    private static Expression Unwrap(Expression expression) =>
        expression is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary ? Unwrap(unary.Operand) : expression;
}
