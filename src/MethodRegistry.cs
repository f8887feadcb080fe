using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;

/// <summary>
/// Registers a method that the code defines ("int F(int x) { ... }") for the rest of that code: a
/// call F(...) resolves to it, or x.F(...) for the "this" form, and invokes its lambda.
/// </summary>
internal static class MethodRegistry
{
    internal static void RegisterMethod(ExpressionScope scope, Expression lambda, bool hasThis, string methodName, Type returnType, List<ZedParameterInfo> parameters)
    {
        var method = new ZedMethodInfo(lambda.Type.GetMethod("Invoke"), hasThis, (LambdaExpression)lambda)
        {
            _Name = methodName,
            _ReturnType = returnType,
            _Parameters = parameters.ToArray()
        };

        if (hasThis)
        {
            scope.outermostScope.AliasExtensionMethodsScope.GetOrAdd(methodName, name => new ConcurrentDictionary<MethodInfo, byte>()).TryAdd(method, 0);
        }
        else
        {
            scope.outermostScope.AliasStaticMembersScope.GetOrAdd(methodName, name => new ConcurrentDictionary<MemberInfo, byte>()).TryAdd(method, 0);
        }
    }
}
