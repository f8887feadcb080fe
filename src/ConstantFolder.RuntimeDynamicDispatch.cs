using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

internal static partial class ConstantFolder
{
    /// <summary>
    /// The binary operator that op builds, bound late on the runtime types of both operands as for
    /// dynamic operands. A Checked factory binds in a checked context, and a compound assignment
    /// gives the new value without assigning it.
    /// </summary>
    internal static object CompileBinaryDynamic<TLeft, TRight>(TLeft left, TRight right, Func<Expression, Expression, Expression> op)
    {
        var name = op.Method.Name;
        ExpressionType expressionType;

        // A factory that is no expression type of its own, such as Exponent, is built on the
        // runtime types of both values instead.
        if (!Enum.TryParse(name.Replace("Checked", ""), out expressionType))
        {
            var body = op(Expression.Constant(left, left?.GetType() ?? typeof(TLeft)), Expression.Constant(right, right?.GetType() ?? typeof(TRight)));
            return Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile(true)();
        }

        CallSite callSite;
        if (!BinaryCallSiteCache.TryGetValue(name, out callSite))
        {
            var flags = name.EndsWith("Checked") ? CSharpBinderFlags.CheckedContext : CSharpBinderFlags.None;

            // && and || bind as the logical forms of & and |.
            if (expressionType == ExpressionType.AndAlso || expressionType == ExpressionType.OrElse)
            {
                flags |= CSharpBinderFlags.BinaryOperationLogical;
                expressionType = expressionType == ExpressionType.AndAlso ? ExpressionType.And : ExpressionType.Or;
            }

            var binderArgInfo = new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            };
            callSite = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(flags, expressionType, typeof(ConstantFolder), binderArgInfo));
            BinaryCallSiteCache.TryAdd(name, callSite);
        }

        var site = (CallSite<Func<CallSite, object, object, object>>)callSite;
        return site.Target(site, left, right);
    }

    /// <summary>
    /// Creates T with the constructor chosen on the runtime types of the arguments.
    /// </summary>
    internal static T DynamicConstructor<T>(object[] args)
    {
        var argInfos = GetDynamicArgumentInfos(args, null);
        var candidates = typeof(T).GetConstructors().Select(x => DynamicOverloadResolver.IsApplicableDynamic(false, new ApplicableMember { Member = x, Method = x }, argInfos, null)).Where(x => x != null && x.IsValid).ToList();
        var member = ApplicableMemberResolver.PickFirstCandidate(candidates);

        if (member == null)
        {
            throw new Exception("Oops! No applicable member has been found for the expression");
        }

        return (T)InvokeDynamicMember(member, null);
    }

    /// <summary>
    /// Reads the indexer of target, chosen on the runtime types of target and indexes: a list, an
    /// array, a dictionary.
    /// </summary>
    internal static object DynamicIndex(object target, object[] indexes)
    {
        return InvokeDynamic("GetIndex", target, indexes, x => Binder.GetIndex(CSharpBinderFlags.None, typeof(ConstantFolder), x));
    }

    /// <summary>
    /// Writes value through the indexer of target, chosen at run time, and gives the value.
    /// </summary>
    internal static object DynamicIndexSet(object target, object[] indexes, object value)
    {
        return InvokeDynamic("SetIndex", target, indexes.Concat(new[] { value }).ToArray(), x => Binder.SetIndex(CSharpBinderFlags.None, typeof(ConstantFolder), x));
    }

    /// <summary>
    /// Calls the method name on instance, chosen again at run time from the public instance
    /// methods of that exact name on its runtime type and the extension methods given. A member
    /// of an ExpandoObject, such as a delegate, is called through the binder. The compile-time
    /// choice (isStatic, methodOrSymbol) is not used, since it is made again.
    /// </summary>
    internal static object DynamicMethod(object instance, bool isStatic, object methodOrSymbol, string name, object[] args, List<ParameterExpressionInfo> argInfos, List<MethodInfo> extensionMethods)
    {
        var methods = instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(x => x.Name == name).ToList();
        var member = DynamicOverloadResolver.DynamicBetterMember(methods, extensionMethods, instance, name, GetDynamicArgumentInfos(args, argInfos));

        if (member != null)
        {
            return InvokeDynamicMember(member, instance);
        }

        return InvokeDynamic("InvokeMember:" + name, instance, args, x => Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ConstantFolder), x));
    }

    /// <summary>
    /// Calls the static method of that name on the declaring type of method, chosen again on the
    /// runtime types of the arguments.
    /// </summary>
    internal static object DynamicStaticMethod(MethodBase method, object[] args)
    {
        var methods = method.DeclaringType.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == method.Name).ToList();

        // The declaring type stands in for the value: only its type is read, so that no match
        // throws, and no extension method is tried.
        var member = DynamicOverloadResolver.DynamicBetterMember(methods, new List<MethodInfo>(), method.DeclaringType, method.Name, GetDynamicArgumentInfos(args, null));
        return InvokeDynamicMember(member, null);
    }

    /// <summary>
    /// The arguments as the overload resolver sees them at run time, with the names they were
    /// written with: each value is typed by its runtime type, and is no constant, so that the
    /// rules for literals (a char literal taken as a string) do not apply. A null stays the null
    /// literal.
    /// </summary>
    private static List<ParameterExpressionInfo> GetDynamicArgumentInfos(object[] args, List<ParameterExpressionInfo> argInfos)
    {
        return args.Select((x, i) => new ParameterExpressionInfo { Value = x == null ? Expression.Constant(null) : (Expression)Expression.Convert(Expression.Constant(x), x.GetType()), Name = argInfos == null ? null : argInfos[i].Name }).ToList();
    }

    /// <summary>
    /// Runs the member chosen at run time with its bound arguments: a constructor, a method of
    /// instance, or a static or extension method. A void method gives null.
    /// </summary>
    private static object InvokeDynamicMember(ApplicableMember member, object instance)
    {
        var arguments = member.GetApplicableParameters(null);
        var constructor = member.Method as ConstructorInfo;
        Expression call = constructor != null ? Expression.New(constructor, arguments) : (Expression)Expression.Call(member.Method.IsStatic ? null : Expression.Constant(instance), (MethodInfo)member.Method, arguments);
        var body = call.Type == typeof(void) ? Expression.Block(call, Expression.Constant(null)) : (Expression)Expression.Convert(call, typeof(object));

        return Expression.Lambda<Func<object>>(body).Compile(true)();
    }

    /// <summary>
    /// Runs a late-bound operation on target and values, compiled once for each key and number of
    /// values into a delegate that spreads the values as separate arguments of the binder.
    /// </summary>
    private static object InvokeDynamic(string key, object target, object[] values, Func<CSharpArgumentInfo[], CallSiteBinder> createBinder)
    {
        key += ":" + values.Length;

        Delegate cached;
        if (!DelegateCache.TryGetValue(key, out cached))
        {
            var targetParameter = Expression.Parameter(typeof(object));
            var valuesParameter = Expression.Parameter(typeof(object[]));
            var arguments = new List<Expression> { targetParameter };
            arguments.AddRange(values.Select((x, i) => Expression.ArrayIndex(valuesParameter, Expression.Constant(i))));
            var binderArgInfo = arguments.Select(x => CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)).ToArray();

            cached = Expression.Lambda<Func<object, object[], object>>(Expression.Dynamic(createBinder(binderArgInfo), typeof(object), arguments), targetParameter, valuesParameter).Compile();
            DelegateCache.TryAdd(key, cached);
        }

        return ((Func<object, object[], object>)cached)(target, values);
    }
}
