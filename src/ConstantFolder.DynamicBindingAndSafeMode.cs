/*
 * Builds expression-tree pieces that defer unary operators and member get/set to the C# runtime
 * binder, and enforces safe mode on members. DynamicUnary evaluates an operator on a runtime value
 * through a call site cached per runtime type and operator. ValidateSafeMember takes a member's
 * declaring type and breaks constructed generics into their arguments and definition; each piece
 * must pass IsTypeAllowed unless the type or member is registered as an alias. BuildSetMember
 * expects the shape produced by BuildGetMember or a dynamic get-member expression, and recovers
 * the target and name from it. The remaining helpers gather binary-container node links and build
 * typed constants.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

internal static partial class ConstantFolder
{
    /// <summary>
    /// The cache key joins the runtime type's full name and the operator, e.g.
    /// "System.Int32:expressionType:Negate". A call site is built only on a cache miss and reused
    /// after that. obj must not be null, because its runtime type is read for both the key and the
    /// binder context.
    /// </summary>
    internal static object DynamicUnary(object obj, ExpressionType expressionType)
    {
        var key = obj.GetType().FullName + ":expressionType:" + expressionType.ToString();

        CallSite<Func<CallSite, object, object>> callSite = null;
        if (UnaryCallSiteCache.TryGetValue(key, out callSite) == false)
        {
            var binderArgInfo = new List<CSharpArgumentInfo>
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            };
            var binder = Binder.UnaryOperation(CSharpBinderFlags.None, expressionType, obj.GetType(), binderArgInfo);
            callSite = CallSite<Func<CallSite, object, object>>.Create(binder);
            UnaryCallSiteCache.TryAdd(key, callSite);
        }

        // By CallSite convention the site itself is passed as the first argument to its own Target
        // delegate.
        return callSite.Target(callSite, obj);
    }

    public static void ValidateSafeMember(ExpressionScope cscope, MemberInfo member, SyntaxNode node)
    {
        // && binds tighter than ||, so a member passes at once if its declaring type's full name
        // is an alias type, or if its name has alias entries that contain this exact member.
        // Outside safe mode, or when DeclaringType is null, no check runs.
        if (cscope.outermostScope.SafeMode && member.DeclaringType != null)
            if (cscope.outermostScope.AliasTypes.ContainsKey(member.DeclaringType.FullName)
                || cscope.outermostScope.AliasMembers.ContainsKey(member.Name)
                && cscope.outermostScope.AliasMembers[member.Name].ContainsKey(member))
            {
                return;
            }
            else
            {
                var constructor = member as ConstructorInfo;
                var method = member as MethodInfo;
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                // Only constructors, methods, properties and fields yield a type here. Any other
                // member kind leaves type null and is rejected.
                var type = constructor?.DeclaringType ?? method?.DeclaringType ?? property?.DeclaringType
                           ?? field?.DeclaringType;
                if (type == null)
                    throw
                        ErrorMessages.CreateEvalException(string.Format(
                            "Oops! The following member '{0}' is not supported in safe mode. The member must be registered",
                            member), node);
                // Uses a stack of types to check. For List<Dictionary<string,int>>, List<> is
                // popped and checked first; then Dictionary<string,int> splits into string, int
                // and Dictionary<,>, which are checked in reverse order. The loop stops at the
                // first type that is not allowed.
                var listType = new List<Type>();
                listType.Add(type);
                var ret = true;
                while (ret && listType.Count > 0)
                {
                    type = listType[listType.Count - 1];
                    listType.RemoveAt(listType.Count - 1);
                    // Non-generic types and open definitions are checked directly. Constructed
                    // generics are not checked themselves; only their parts are.
                    if (type.IsGenericType == false || type.IsGenericTypeDefinition)
                        ret = IsTypeAllowed(cscope, type);
                    else
                    {
                        var subType = type.GetGenericArguments();
                        foreach (var item in subType)
                            listType.Add(item);
                        listType.Add(type.GetGenericTypeDefinition());
                    }
                }

                if (ret == false)
                    throw
                        ErrorMessages.CreateEvalException(string.Format(
                            "Oops! The following member '{0}' is not supported in safe mode. The member must be registered",
                            member), node);
            }
    }

    /// <summary>
    /// A type is allowed when it is in ExcludedTypes or its full name is a registered alias type.
    /// Every other type is refused.
    /// </summary>
    internal static bool IsTypeAllowed(ExpressionScope cscope, Type type)
    {
        var safe = false;
        if (cscope.outermostScope.ExcludedTypes.Contains(type)
            || cscope.outermostScope.AliasTypes.ContainsKey(type.FullName))
            safe = true;
        return safe;
    }

    internal static Expression BuildGetMember(ExpressionScope cscope, SyntaxNode node, Expression obj)
    {
        // DynamicGetMember is found by name, with non-public and public static members included,
        // so a second overload with that name would make this lookup ambiguous.
        var dynamicGetMemberMethod = typeof(ConstantFolder).GetMethod("DynamicGetMember",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

        // A new options object is filled from the outermost scope while the expression is built
        // and embedded as a constant. The compiled call therefore uses the flags and factory
        // captured at this point.
        DynamicGetMemberOptions dynamicOption = new DynamicGetMemberOptions();

        dynamicOption.BindingOptions = cscope.outermostScope.BindingFlags;
        dynamicOption.Resolver = cscope.outermostScope.DynamicGetMemberMissingValueFactory;
        // The call's arguments are the target, the member name from the node's token and the
        // options, in that order. BuildSetMember relies on this order.
        return Expression.Call(dynamicGetMemberMethod, new List<Expression>
        {
            obj,
            Expression.Constant(node.Token.Value),
            Expression.Constant(dynamicOption)
        });
    }

    internal static Expression BuildSetMember(ExpressionScope cscope, SyntaxNode node, Expression obj,
        Expression value)
    {
        string memberName;
        Expression target;

        // obj is either the DynamicGetMember call, with the target at argument 0 and a constant
        // name at argument 1, or a DynamicExpression with a GetMemberBinder. Any other shape fails
        // with an invalid cast.
        var methodCallExp = obj as MethodCallExpression;
        if (methodCallExp != null)
        {
            memberName = (string) ((ConstantExpression) methodCallExp.Arguments[1]).Value;
            target = methodCallExp.Arguments[0];
        }
        else
        {
            var dynamicExp = (DynamicExpression) obj;
            memberName = ((GetMemberBinder) dynamicExp.Binder).Name;
            target = dynamicExp.Arguments[0];
        }

        // There are two argument infos, one for the target and one for the assigned value.
        var binderArgInfo = new List<CSharpArgumentInfo>
        {
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
        };

        var binder = Binder.SetMember(CSharpBinderFlags.None, memberName, obj.Type, binderArgInfo);
        // The set is emitted as a dynamic binary call typed object, with the recovered target and
        // the new value.
        return ReflectionHelper.DynamicBinary(binder, typeof(object), target, value);
    }

    internal static Expression BuildUnaryOperation(ExpressionScope cscope, SyntaxNode node,
        Expression expression)
    {
        var isDynamic = false;
        CallSiteBinder binder = null;
        // A null node requests a truth test (IsTrue), not an arithmetic operator.
        if (node == null)
        {
            binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, expression.Type,
                new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
        }
        else
        {
            switch (node.Kind)
            {
                case SyntaxKind.PostIncrementExpression:
                    isDynamic = true;
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Increment, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.PostDecrementExpression:
                    isDynamic = true;
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Decrement, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.PreIncrementExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Increment, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.PreDecrementExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Decrement, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.LogicalNotExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Not, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.BitwiseNotExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.OnesComplement, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.UnaryMinusExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Negate, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                case SyntaxKind.UnaryPlusExpression:
                    binder = Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.UnaryPlus, expression.Type,
                        new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
                    break;
                // Unlisted kinds leave binder null and isDynamic false, so the null binder is
                // passed straight on to DynamicUnary.
                default:
                    break;
            }
        }

        if (isDynamic == false)
            return ReflectionHelper.DynamicUnary(binder, typeof(object), expression);
        // Postfix forms must yield the value from before the operation, so it is stored in a
        // variable first and that variable is the block's result; the new value is written back.
        var scope = cscope.CreateInlineScope();
        var variable = scope.CreateVariable(expression.Type);
        scope.Expressions.Add(Expression.Assign(variable, expression));
        // The binder's result is typed object, so it is converted back to the operand's type
        // before AssignOrFallback writes it to the operand.
        scope.Expressions.Add(AssignOrFallback(cscope, node, expression,
            Expression.Convert(ReflectionHelper.DynamicUnary(binder, typeof(object), expression), expression.Type)));
        scope.Expressions.Add(Expression.Return(scope.GetOrCreateReturnLabel(null), variable));
        // The block takes the operand's type, since the saved variable is what it returns.
        return scope.CreateBody(true, expression.Type);

    }

    /// <summary>
    /// Walks down through node.Expression while its Left is a BinaryContainer. Each step appends
    /// one parent/child link, outermost first, and the walk stops at the first node that does not
    /// match. The list is appended to, never cleared.
    /// </summary>
    internal static void CollectNodeChain(List<BinaryOperand> links, SyntaxNode node)
    {
        while (node.Expression?.Left != null && node.Expression.Left.Kind == SyntaxKind.BinaryContainer)
        {
            BinaryOperand link = new BinaryOperand()
            {
                ParentNode = node,
                LeftNode = node.Expression
            };
            node = node.Expression;
            links.Add(link);
        }
    }

    internal static bool TryFindNodeLink(List<BinaryOperand> links, SyntaxNode node,
        out BinaryOperand link)
    {
        link = null;
        // as and is keywords never produce a link, even when their body's left side is a binary
        // container.
        if (node.Kind != SyntaxKind.AsKeyword
            && node.Kind != SyntaxKind.IsKeyword
            && node.Body?.Left != null
            && node.Body.Left.Kind == SyntaxKind.BinaryContainer)
        {
            link = new BinaryOperand()
            {
                ParentNode = node,
                RightNode = node.Body
            };
            links.Add(link);
        }
        // Returns true only when a link was created and added to the list.
        return link != null;
    }

    /// <summary>
    /// Only Int16, Int32 and Int64 can be true: 5 as Int32 gives true, -1 gives false, and a Byte
    /// value gives false whatever it holds. A null value gives false. The value must be boxed as
    /// exactly the type its type code names, or the unboxing cast throws.
    /// </summary>
    internal static bool IsNonNegativeInteger(TypeCode typeCode, object value)
    {
        var isNumber = false;

        switch (typeCode)
        {
            case TypeCode.Int16:
                isNumber = value != null && (short) value >= 0;
                break;

            case TypeCode.Int32:
                isNumber = value != null && (int) value >= 0;
                break;

            case TypeCode.Int64:
                isNumber = value != null && (long) value >= 0;
                break;
        }

        return isNumber;
    }

    internal static Expression CreateConstant(Type optionTargetType, object value)
    {
        // value must not be null, since its runtime type is read first.
        var objectType = value.GetType();
        Expression exp;
        // When the target type matches the value's type, the value is wrapped unchanged.
        if (optionTargetType == objectType)
            exp = Expression.Constant(value);
        else switch (ReflectionHelper.GetTypeCodeOf(optionTargetType))
            {
                case TypeCode.SByte:
                    exp = Expression.Constant(Convert.ToSByte(value));
                    break;

                case TypeCode.Byte:
                    exp = Expression.Constant(Convert.ToByte(value));
                    break;

                case TypeCode.Int16:
                    exp = Expression.Constant(Convert.ToInt16(value));
                    break;

                case TypeCode.UInt16:
                    exp = Expression.Constant(Convert.ToUInt16(value));
                    break;

                case TypeCode.Int32:
                    exp = Expression.Constant(Convert.ToInt32(value));
                    break;

                case TypeCode.UInt32:
                    exp = Expression.Constant(Convert.ToUInt32(value));
                    break;

                case TypeCode.Int64:
                    exp = Expression.Constant(Convert.ToInt64(value));
                    break;

                case TypeCode.UInt64:
                    exp = Expression.Constant(Convert.ToUInt64(value));
                    break;

                case TypeCode.Single:
                    exp = Expression.Constant(Convert.ToSingle(value));
                    break;

                case TypeCode.Double:
                    exp = Expression.Constant(Convert.ToDouble(value));
                    break;

                case TypeCode.Decimal:
                    exp = Expression.Constant(Convert.ToDecimal(value));
                    break;

                default:
                    // For non-numeric target type codes the constant keeps the value's own type,
                    // so its type can differ from optionTargetType.
                    exp = Expression.Constant(value);
                    break;
            }

        return exp;
    }
}
