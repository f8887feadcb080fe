/*
 * Builds expression trees that add items to or remove items from a left-hand collection, and also
 * builds both operands of a syntax node for a binary operator. AddRemoveCollection resolves the
 * left type's single ICollection<T>. When the right side is itself a collection, it calls a range
 * method. Otherwise it converts the right value to T and calls ICollection<T>.Add or Remove. Type
 * mismatches are checked with OverloadResolver.GetConversionRank, where -1 means no conversion
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;

internal static partial class ConstantFolder
{
    internal static Expression AddRemoveCollection(Expression left, Expression right, SyntaxNode syntaxNode, bool isRemoveFunc = false)
    {
        var collectionInterfaceCount = left.Type.GetInterfaces().Count(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>));

        // Several ICollection<T> implementations make the element type ambiguous, and none leaves
        // no element type, so both are rejected here before the Single call below.
        if (collectionInterfaceCount != 1)
        {
            throw ErrorMessages.CreateEvalException("Oops! The left expression must inherit from the `ICollection<>` interface in the method `AddRemoveICollection`", syntaxNode.Expression);
        }

        // Left
        var iCollection = left.Type.GetInterfaces().Single(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>));
        var elementType = iCollection.GetGenericArguments()[0];

        // Right
        bool isCollection = right.Type.GetInterfaces().Count(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)) > 0;
        if (isCollection)
        {
            var isStaticCall = true;
            var rightTypeArgument = right.Type.GetInterfaces().Single(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)).GetGenericArguments()[0];
            if (rightTypeArgument != elementType)
            {
                // Any rank other than -1 is accepted; the right collection is then wrapped so its
                // elements are cast to T as they are enumerated.
                if (OverloadResolver.GetConversionRank(rightTypeArgument, elementType) == -1)
                {
                    throw ErrorMessages.CreateEvalException("Oops! The type `" + rightTypeArgument.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", syntaxNode);
                }

                // Picks the one-parameter Enumerable.Cast overload and closes it over T, so the
                // right operand becomes an IEnumerable<T>.
                right = Expression.Call(typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(x => x.Name == "Cast" && x.GetParameters().Length == 1).MakeGenericMethod(elementType), right);
            }

            MethodInfo addRemoveMethod;
            if (isRemoveFunc)
            {
                addRemoveMethod = InternalPublicMethod.GetRemoveRangeMethodInfo.MakeGenericMethod(elementType);
            }
            else
            {
                var context = new CollectionContext();
                // Candidate instance methods on the left type are filtered by CollectionContext
                // against ICollection of the right side's own element type. This is not T, because
                // the cast above may have changed the right operand.
                context.CollectionType = typeof(ICollection<>).MakeGenericType(rightTypeArgument);

                var methodInfos = left.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(context.IsMatchingMethod).ToList();

                if (methodInfos.Count > 0)
                {
                    // The first matching public instance method is called on left. If none
                    // matches, a static AddRange helper closed over T is used instead.
                    addRemoveMethod = methodInfos.First();
                    isStaticCall = false;
                }
                else
                {
                    addRemoveMethod = InternalPublicMethod.GetAddRangeMethodInfo.MakeGenericMethod(elementType);
                }
            }

            // Instance methods receive only the right operand; the static range helpers take the
            // left collection as their first argument.
            if (!isStaticCall)
            {
                return Expression.Call(left, addRemoveMethod, right);
            }

            return Expression.Call(addRemoveMethod, left, right);
        }

        // A char constant is turned into a string while the tree is built, so adding 'a' to an
        // ICollection<string> adds "a".
        if (elementType == typeof(string) && right is ConstantExpression cte && cte.Type == typeof(char))
        {
            right = Expression.Constant(InternalPublicMethod.ToStringSafe(cte.Value));
        }

        if (elementType == typeof(string) && right.Type != typeof(string))
        {
            // Other non-string values are boxed and passed to ToStringSafe at run time, so an int
            // 5 becomes "5".
            right = Expression.Call(InternalPublicMethod.GetToStringSafeMethodInfo, Expression.Convert(right, typeof(object)));
        }

        if (elementType != right.Type)
        {
            if (OverloadResolver.GetConversionRank(right.Type, elementType) == -1)
            {
                throw ErrorMessages.CreateEvalException("Oops! The type `" + right.Type.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", syntaxNode);
            }

            // For example, an int added to an ICollection<long> passes the rank check and is
            // converted to long here.
            right = Expression.Convert(right, elementType);
        }

        MethodInfo method;
        if (isRemoveFunc)
        {
            // Add and Remove are looked up on the ICollection<T> interface, so the call dispatches
            // through the interface whatever the concrete left type is.
            method = iCollection.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
        }
        else
        {
            method = iCollection.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
        }

        return Expression.Call(left, method, right);
    }

    internal static Expression BuildExpression(ExpressionScope scope, SyntaxNode node, Func<Expression, Expression, Expression> expressionMethod)
    {
        // left
        var left = BuildExpression(scope, node.Expression, null, false);
        ErrorMessages.RequireExpression(left, node.Expression);

        // Right
        var right = BuildExpression(scope, node.Body, null, false);

        // The left operand comes from node.Expression and must produce an expression; the right
        // comes from node.Body. BuildBinary combines them using expressionMethod.
        return BuildBinary(scope, node, left, right, expressionMethod);
    }
}
