/*
 * Turns parsed syntax nodes into System.Linq.Expressions trees for array element access, indexer
 * access, method calls and delegate invocation. Each builder first gathers its arguments from
 * node.Condition. When the member can't be bound statically, because the target or arguments are
 * typed object, no member matched or the match is ambiguous, it emits a call to DynamicIndex,
 * DynamicMethod or DynamicStaticMethod. These are found by reflection on ConstantFolder, and the
 * arguments are boxed into an object array; setting DisableDynamicResolution on the outermost
 * scope turns this off. The statically bound paths run ValidateSafeMember first, and
 * BuildMemberCall hands members marked with ZedMethodInfoAttribute to BuildInvokeDelegate.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SystemReflection = global::System.Reflection;
using Expr = global::System.Linq.Expressions.Expression;
using type = global::System.Type;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Z.Expressions.Compiler.Shared;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Builds an array element read from the target expression and the index arguments resolved
    /// from node.Condition.
    /// </summary>
    internal static global::System.Linq.Expressions.Expression BuildArrayAccess(ExpressionScope scope, SyntaxNode node, global::System.Linq.Expressions.Expression exp)
    {
        var indexes = CreateParameterInfo(scope, node.Condition);
        ErrorMessages.RequireExpression(exp, node);

        if (indexes.Values.Count > 0)
        {
            // This only happens when the target or any index is typed object: every index that
            // isn't int is wrapped in a Convert to int, because Expression.ArrayAccess needs Int32
            // indexes. For example, an index typed long becomes Convert(index, int). When no
            // object is involved, the indexes pass through unchanged.
            if (exp.Type == typeof(object) || indexes.Values.Any(f => f.Type == typeof(object)))
            {
                for (int i = 0; i < indexes.Values.Count; i++)
                {
                    if (indexes.Values[i].Type != typeof(int))
                        indexes.Values[i] = Expr.Convert(indexes.Values[i], typeof(int));
                }
            }
        }

        return Expr.ArrayAccess(exp, indexes.Values);
    }

    internal static global::System.Linq.Expressions.Expression BuildIndexerAccess(ExpressionScope scope, SyntaxNode node, global::System.Linq.Expressions.Expression exp)
    {
        var indexes = GetParameterInfos(scope, node.Condition);
        ErrorMessages.RequireExpression(exp, node);

        // Picks the single best indexer property for the target's static type and the resolved
        // index arguments.
        ApplicableMember member = ApplicableMemberResolver.FindBestMember(scope, exp, exp.Type, indexes, exp == null, node);

        if (! scope.outermostScope.DisableDynamicResolution)
        {
            if (member == null && indexes.Count > 0)
            {
                // The dynamic fallback needs no matching indexer, at least one index, and either a
                // target typed object or every index typed object. This test uses All, where the
                // array path uses Any.
                if (exp.Type == typeof(object) || indexes.All(f => f.Value.Type == typeof(object)))
                {
                    var dynamicIndexMethod = typeof(ConstantFolder).GetMethod("DynamicIndex", SystemReflection.BindingFlags.Static | SystemReflection.BindingFlags.Public | SystemReflection.BindingFlags.NonPublic);
                    // Every index value is converted to object so that all of them fit into one
                    // object[] initializer.
                    var callArgs = indexes.Select(f => f.Value).ToList().Select(f => Expr.Convert(f, typeof(object))).ToList();
                    var callArgsExp = Expr.NewArrayInit(typeof(object), callArgs);
                    return Expr.Call(dynamicIndexMethod, exp, callArgsExp);
                }
            }
        }

        // Reached only when no dynamic call was returned above, so a missing or tied indexer is
        // reported as an eval error.
        if (member == null)
            throw ErrorMessages.CreateEvalException("Oops! No applicable member has been found for the expression", node);

        if (member.IsTied)
            throw ErrorMessages.CreateEvalException(string.Format("Oops! Ambiguous match found for: '{0}'", "Indexer"), node);

        // The property is validated before Expression.MakeIndex binds it, with the arguments that
        // the member adapts to its parameters.
        ValidateSafeMember(scope, member.Property, node);
        return Expr.MakeIndex(exp, member.Property, member.GetApplicableParameters(node));
    }

    internal static global::System.Linq.Expressions.Expression BuildMemberCall(ExpressionScope scope, SyntaxNode node, type type, global::System.Linq.Expressions.Expression exp, List<type> genericTypeArguments = null)
    {
        // A constant whose runtime type is named RuntimeType holds a Type object. The call is then
        // rebuilt as a static call on that type, with no instance and no generic arguments passed.
        ConstantExpression constant = exp as ConstantExpression;
        if (constant != null)
        {
            // Check if Type returned from RuntimeType
            if (exp.Type.Name == "RuntimeType")
                return BuildMemberCall(scope, node, constant.Value as type, null, null);
        }

        var args = GetParameterInfos(scope, node.Condition);

        // Generic type arguments are read only when the caller gave none, the node has no token,
        // and its body has exactly one argument that is a GenericTypeExpression. Each of them is
        // resolved to a Type.
        if (genericTypeArguments == null && node.Token == null && node.Body != null && node.Body.Arguments != null && node.Body.Arguments.Count == 1 && node.Body.Arguments[0].Kind == SyntaxKind.GenericTypeExpression)
        {
            genericTypeArguments = node.Body.Arguments[0].Condition.Arguments.Select(x => ResolveTypeNode(scope, x, true)).ToList();
        }

        // The member name is node.Token unless that token is "." or "?.". In that case the
        // target's token is used, so for a node with token "." the name comes from
        // node.Target.Token.Value.
        var token = node.Token != null && node.Token.Value != "." && node.Token.Value != "?." ? node.Token.Value : node.Target.Token.Value;

        if (type == null)
        {
            if (node.Token != null)
            {
                // With no type to search, a named variable whose static type isn't object is
                // invoked as a delegate through its public Invoke method.
                var variable = scope.GetValueExpressionOrNull(scope, node.Token.Value, false);
                if (variable != null && variable.Type != typeof(object))
                {
                    var invokeMethod = variable.Type.GetMethod("Invoke", SystemReflection.BindingFlags.Instance | SystemReflection.BindingFlags.Public);
                    var expList = BuildArguments(invokeMethod, args, false, null);
                    return Expr.Invoke(variable, expList);
                }
            }
        }

        global::System.Linq.Expressions.Expression convertedExpression;
        // Resolution can also produce a converted target expression, which replaces exp just
        // before the static call is built.
        ApplicableMember applicableMember = ApplicableMemberResolver.ResolveMember(scope, exp, type, token, args, exp == null, genericTypeArguments, node, out convertedExpression);
        if (applicableMember != null && applicableMember.GlobalVariableTarget != null)
            exp = applicableMember.GlobalVariableTarget;

        if (!scope.outermostScope.DisableDynamicResolution)
        {
            // The dynamic call is chosen when nothing resolved on an object or ExpandoObject type,
            // or when an instance call resolved to an ambiguous member.
            if    (applicableMember == null && (type == typeof(object) || type == typeof(ExpandoObject))
                || applicableMember != null && exp != null && applicableMember.IsAmbiguous
            )
            {
                // Create the method to call for a runtime call
                var dynamicMethod = typeof(ConstantFolder).GetMethod("DynamicMethod", SystemReflection.BindingFlags.Static | SystemReflection.BindingFlags.Public | SystemReflection.BindingFlags.NonPublic);

                // Arguments for the method call
                var callArgs = args.Select(f => f.Value).ToList().Select(f => Expr.Convert(f, typeof(object))).ToList();
                var callArgsExp = Expr.NewArrayInit(typeof(object), callArgs);

                var extensionMethods = new List<SystemReflection.MethodInfo>();

                // Add correct extension methods types to the reflection call
                var comparison = scope.outermostScope.BindingFlags.HasFlag(SystemReflection.BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // Adds the extension methods registered under an alias equal to the member name,
                // flattening each alias's key set. The name comparison ignores case only when the
                // scope's binding flags include IgnoreCase.
                extensionMethods.AddRange(scope.outermostScope.AliasExtensionMethods.Where(f => string.Equals(f.Key, token, comparison)).Select(f => f.Value.Keys).SelectMany(f => f).ToList());

                // Response
                object symbol = "1";
                bool isStatic = false;
                if (applicableMember != null)
                {
                    isStatic = !applicableMember.IsExpandable && applicableMember.IsExtensionMember;
                    symbol = applicableMember.IsExpandable ? symbol : applicableMember.Method;
                }

                // The argument infos and extension methods are embedded as constants, so
                // DynamicMethod receives them at run time together with the boxed values.
                return Expr.Call(dynamicMethod, exp, Expr.Constant(isStatic), Expr.Constant(symbol), Expr.Constant(token), callArgsExp, Expr.Constant(args), Expr.Constant(extensionMethods));
            }
        }

        if (!scope.outermostScope.DisableDynamicResolution)
        {
            // A static call with no instance target goes through DynamicStaticMethod when the
            // member is applicable only with optional parameters or is ambiguous.
            if (exp == null && applicableMember != null && applicableMember.Method.IsStatic)
            {
                if (applicableMember.IsOptionalApplicable || applicableMember.IsAmbiguous)
                {
                    // Create the method to call for a runtime call
                    var dynamicStaticMethod = typeof(ConstantFolder).GetMethod("DynamicStaticMethod", SystemReflection.BindingFlags.Static | SystemReflection.BindingFlags.Public | SystemReflection.BindingFlags.NonPublic);

                    // Arguments for the method call
                    var callArgs = args.Select(f => f.Value).ToList().Select(f => Expr.Convert(f, typeof(object))).ToList();
                    var callArgsExp = Expr.NewArrayInit(typeof(object), callArgs);

                    return Expr.Call(dynamicStaticMethod, Expr.Constant(applicableMember.Method), callArgsExp);
                }
            }
        }

        // Reached when no dynamic call was returned; the method is validated before any call
        // expression is built.
        ValidateSafeMember(scope, applicableMember.Method, node);

        if (convertedExpression != null)
            exp = convertedExpression;

        applicableMember.CreateOutAssignmentVariable();

        global::System.Linq.Expressions.Expression call;
        // Methods marked with ZedMethodInfoAttribute are invoked through a delegate expression.
        // Any other method gets a direct call, with a null instance for extension members because
        // those are static.
        if (applicableMember.Method.IsDefined(typeof(ZedMethodInfoAttribute), false))
            call = BuildInvokeDelegate(applicableMember, args, exp);
        else
            call = Expr.Call(applicableMember.IsExtensionMember ? null : exp, (SystemReflection.MethodInfo)applicableMember.Method, applicableMember.GetApplicableParameters(node));

        return call;
    }

    /// <summary>
    /// Builds the invocation of a ZedMethodInfo member. The parameter signature comes from the
    /// Invoke method of the InvokeExpression object's runtime type when that object is set, and
    /// from the wrapped MethodInfo otherwise.
    /// </summary>
    internal static global::System.Linq.Expressions.Expression BuildInvokeDelegate(ApplicableMember applicableMember, List<ParameterExpressionInfo> args, global::System.Linq.Expressions.Expression exp)
    {
        ZedMethodInfo zedMethodInfo = applicableMember.Method as ZedMethodInfo;

        MethodInfo signatureMethod = null;

        if (zedMethodInfo.InvokeExpression != null)
            signatureMethod = zedMethodInfo.InvokeExpression.GetType().GetMethod("Invoke");
        else
            signatureMethod = zedMethodInfo.MethodInfo;

        var isExtension = zedMethodInfo.IsExtensionAttribute;
        // The arguments are matched against that signature, along with the extension flag and the
        // target expression.
        var expList = BuildArguments(signatureMethod, args, isExtension, exp);

        global::System.Linq.Expressions.Expression methodExp;
        // The invoked expression is a constant holding the InvokeExpression object when there is
        // one; otherwise it is the member's ExpressionToCall.
        if (zedMethodInfo.InvokeExpression != null)
            methodExp = Expr.Constant(zedMethodInfo.InvokeExpression);
        else
            methodExp = zedMethodInfo.ExpressionToCall;

        return Expr.Invoke(methodExp, expList);
    }
}
