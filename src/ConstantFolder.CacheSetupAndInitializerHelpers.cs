using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal static partial class ConstantFolder
{
    static ConstantFolder()
    {
        ChangeTypeMethod = typeof(Convert).GetMethod("ChangeType", new[] { typeof(object), typeof(Type) });
        StringConcatMethod = typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) });
        BinaryCallSiteCache = new ConcurrentDictionary<string, CallSite>();
        MemberCallSiteCache = new ConcurrentDictionary<string, CallSite>();
        DecrementCallSites = new ConcurrentDictionary<string, CallSite>();
        IndexCallSiteCache = new ConcurrentDictionary<string, CallSite>();
        BinaryCallSites = new ConcurrentDictionary<string, CallSite>();
        DelegateCache = new ConcurrentDictionary<string, Delegate>();
        InvokeCallSiteCache = new ConcurrentDictionary<string, CallSite>();
        UnaryCallSiteCache = new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();
    }

    /// <summary>
    /// True when the expression is bound late: a dynamic operation, or a call of one of the
    /// Dynamic* helpers of this class, whose value is typed object.
    /// </summary>
    internal static bool IsDynamicOrObject(Expression expression)
    {
        return expression.NodeType == ExpressionType.Dynamic
               || expression is MethodCallExpression call && call.Method.DeclaringType == typeof(ConstantFolder) && call.Type == typeof(object);
    }

    /// <summary>
    /// Assigns value to target. A target read through DynamicIndex is written through
    /// DynamicIndexSet, and a late-bound member read through a late-bound member write.
    /// </summary>
    internal static Expression AssignOrFallback(ExpressionScope scope, SyntaxNode node, Expression target, Expression value)
    {
        if (!scope.outermostScope.DisableDynamicResolution && target.NodeType == ExpressionType.Call && ((MethodCallExpression)target).Method.Name == "DynamicIndex")
        {
            value = value.Type == typeof(object) ? value : Expression.Convert(value, typeof(object));
            var argumentList = ((MethodCallExpression)target).Arguments;
            return Expression.Call(typeof(ConstantFolder).GetMethod("DynamicIndexSet", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic), argumentList[0], argumentList[1], value);
        }

        if (IsDynamicOrObject(target))
        {
            return BuildSetMember(scope, node, target, value);
        }

        return Expression.Assign(target, value);
    }

    /// <summary>
    /// The unary counterpart of BuildExpression(scope, node, factory): a constant operand is
    /// folded, an operator of the operand's type or a late-bound one is used when there is one,
    /// and factory builds the rest.
    /// </summary>
    internal static Expression BuildUnaryExpression(ExpressionScope scope, SyntaxNode node, Expression instance, Func<Expression, Expression> factory)
    {
        ErrorMessages.RequireExpression(instance, node);

        if (instance is ConstantExpression constant && !scope.outermostScope.DisableConstantFolding && !IsIncrementOrDecrement(node.Kind))
        {
            return FoldUnaryConstant(scope, node, constant);
        }

        var result = BuildUnaryOperator(scope, node, instance);

        if (result != null)
        {
            return result;
        }

        try
        {
            return factory(instance);
        }
        catch (Exception e)
        {
            throw ErrorMessages.CreateEvalException(e.Message, node);
        }
    }

    private static bool IsIncrementOrDecrement(SyntaxKind kind)
    {
        return kind == SyntaxKind.PreIncrementExpression || kind == SyntaxKind.PreDecrementExpression || kind == SyntaxKind.PostIncrementExpression || kind == SyntaxKind.PostDecrementExpression;
    }

    /// <summary>
    /// The operator ^ when UseCaretForExponent is set: Math.Pow over both operands as double.
    /// </summary>
    internal static Expression Exponent(Expression left, Expression right)
    {
        return Expression.Power(ConvertExpression(left, typeof(double)), ConvertExpression(right, typeof(double)));
    }

    /// <summary>
    /// The operator ^= when UseCaretForExponent is set: the power, converted back to the left type.
    /// </summary>
    internal static Expression ExponentAssign(Expression left, Expression right)
    {
        return Expression.Assign(left, ConvertExpression(Exponent(left, right), left.Type));
    }

    /// <summary>
    /// Builds a lambda argument whose parameter types are known and whose return type is not yet:
    /// the body's type gives it, as the last generic argument of the lambda's Func type.
    /// </summary>
    internal static Expression BuildLambdaWithInferredReturn(ExpressionScope scope, ApplicableMemberParameter parameter, SyntaxNode lambdaNode, List<Type> parameterTypes)
    {
        var lambda = (LambdaExpression)BuildDelegateLambda(scope, Expression.GetActionType(parameterTypes.ToArray()), lambdaNode, ConversionKind.Lambda);
        return Expression.Lambda(lambda.Body, lambda.Parameters);
    }

    /// <summary>
    /// One cached explicit-conversion call site for each T, used by DynamicCast.
    /// </summary>
    internal static class CastSiteCache<T>
    {
        internal static CallSite<Func<CallSite, object, T>> Site { get; set; }
    }

    /// <summary>
    /// The scope that the lambdas of CreateNewExpression build their nodes in.
    /// </summary>
    internal sealed class ExpressionContext
    {
        internal ExpressionScope Scope;

        /// <summary>
        /// A dictionary entry "{ k, v }" gives the block of its values, in order.
        /// </summary>
        internal Expression BuildEntry(SyntaxNode node)
        {
            return BuildItem(node.Target != null && node.Target.Arguments.Count == 1 ? node.Target.Arguments[0] : node);
        }

        internal Expression BuildItem(SyntaxNode node)
        {
            return BuildExpression(Scope, node, null, false);
        }

        internal Expression BuildElement(SyntaxNode node)
        {
            return BuildItem(node);
        }
    }

    /// <summary>
    /// The element type of a collection's single Add method, when it has one.
    /// </summary>
    internal sealed class ElementAddContext
    {
        internal Type ElementType;

        internal bool DiffersFromElementType(Expression value)
        {
            return value.Type != ElementType;
        }
    }

    /// <summary>
    /// Builds the bounds of "new T[a, b]".
    /// </summary>
    internal sealed class ArrayBoundsBuilder
    {
        internal ExpressionContext Context;
        internal List<Expression> Bounds;

        internal void AddBound(SyntaxNode node)
        {
            Bounds.Add(BuildExpression(Context.Scope, node, null, false));
        }
    }

    /// <summary>
    /// The lambdas of CreateNewExpression, cached once.
    /// </summary>
    internal sealed class NewExpressionLambdas
    {
        internal static readonly NewExpressionLambdas Instance = new NewExpressionLambdas();

        /// <summary>
        /// An entry of "{ { k, v }, { k, v } }": a node whose children hold a comma list.
        /// </summary>
        internal bool HasCommaContainerChild(SyntaxNode node)
        {
            return node != null && node.Target != null && node.Target.Arguments != null && node.Target.Arguments.Any(IsCommaContainerNode);
        }

        internal bool IsCommaContainerNode(SyntaxNode node)
        {
            return node != null && node.Kind == SyntaxKind.CommaContainer;
        }

        internal bool IsAddMethod(MethodInfo method)
        {
            return method.Name == "Add";
        }

        internal bool IsAddMethodInfo(MethodInfo method)
        {
            return IsAddMethod(method);
        }

        internal bool IsConstantExpression(Expression expression)
        {
            return expression is ConstantExpression;
        }

        internal bool ValueIsObject(ParameterExpressionInfo info)
        {
            return info.Value.Type == typeof(object);
        }

        internal Expression GetValue(ParameterExpressionInfo info)
        {
            return info.Value;
        }

        internal Expression ToObjectExpression(Expression expression)
        {
            return Expression.Convert(expression, typeof(object));
        }
    }
}
