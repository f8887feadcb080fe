/*
 * Folds binary operations on constant DateTime, nullable DateTime and string operands into
 * constant expression nodes. The operation is chosen from the syntax node's kind, and null comes
 * back when that kind has no fold here. It also converts an object to T through a dynamic
 * explicit-conversion call site that is built once per T.
 */
using System;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.Common;

internal static partial class ConstantFolder
{
    internal static Expression NullableDateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime? left, DateTime? right)
    {
        var kind = node.Kind;

        if (kind == SyntaxKind.SubtractExpression)
        {
            // Expression.Constant takes object, so a non-null difference boxes to a plain TimeSpan
            // constant, while a null operand gives a null constant typed object.
            return Expression.Constant(scope.IsFoldingChecked ? left - right : left - right);
        }

        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                // Lifted equality treats two nulls as equal, and exactly one null as unequal.
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                // Lifted relational operators yield false when either side is null, so null < x
                // and null >= x both fold to false.
                return Expression.Constant(left < right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
        }

        // Any other kind, such as AddExpression, yields null, meaning no constant was produced.
        return null;
    }

    internal static Expression DateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime left, DateTime right)
    {
        var kind = node.Kind;

        if (kind == SyntaxKind.SubtractExpression)
        {
            // DateTime subtraction and comparison use ticks only, so the Kind of either value is
            // not considered.
            return Expression.Constant(scope.IsFoldingChecked ? left - right : left - right);
        }

        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
        }

        return null;
    }

    internal static Expression StringBinary(ExpressionScope scope, SyntaxNode node, string left, string right)
    {
        var kind = node.Kind;

        if (kind == SyntaxKind.AddExpression)
        {
            // A null operand concatenates as empty, so null + "a" folds to "a".
            return Expression.Constant(left + right);
        }

        if (kind == SyntaxKind.EqualsExpression)
        {
            // Compares string contents, not references.
            return Expression.Constant(left == right);
        }

        if (kind == SyntaxKind.NotEqualsExpression)
        {
            return Expression.Constant(left != right);
        }

        return null;
    }

    internal static Expression StringIntBinary(ExpressionScope scope, SyntaxNode node, string left, int right)
    {
        return null;
    }

    internal static Expression FoldStringUnary(ExpressionScope scope, SyntaxNode node, string value)
    {
        return null;
    }

    /// <summary>
    /// Applies C# explicit conversion chosen at run time from obj's actual type, for example a
    /// boxed long to int, and keeps the call site in CastSiteCache&lt;T&gt;.Site for reuse.
    /// </summary>
    internal static T DynamicCast<T>(object obj)
    {
        if (CastSiteCache<T>.Site == null)
            CastSiteCache<T>.Site = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, T>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.Convert(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ConvertExplicit, typeof(T), typeof(ConstantFolder)));

        // Call-site delegates take the site itself as their first argument.
        return CastSiteCache<T>.Site.Target(CastSiteCache<T>.Site, obj);
    }
}
