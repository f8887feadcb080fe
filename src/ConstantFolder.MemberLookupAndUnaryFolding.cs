/*
 * Turns parsed syntax into LINQ expression trees for four jobs: shaping call arguments to fit a
 * method's signature, resolving a member name against a type, capping loop iterations, and folding
 * a unary operator applied to a constant. BuildArguments converts each value to its parameter type
 * and gathers trailing values into a params array. ResolveMember tries properties, fields, events
 * and nested types in turn, then a get-member fallback for object, dynamic and marshal-by-ref
 * instances, then inherited interfaces and the base type, calling itself for the last two.
 * AddLoopGuard needs both the enclosing scope and the loop body's scope, because it writes the
 * counter reset into the first and the increment and check into the second. FoldUnaryConstant
 * picks a type-specific folder by the constant's TypeCode and turns overflow or an unsupported
 * operand type into an error that carries the node's context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Pairs method parameters with the supplied values by position and returns the call's argument
    /// expressions. For an extension call the instance fills parameter 0, so parameter i takes
    /// value i-1. Returns an empty list when there are no values and isExtension is false. Example:
    /// M(int a, params object[] rest) with values 5, "x", 2 gives [5, new object[] { (object)"x",
    /// (object)2 }].
    /// </summary>
    internal static List<Expression> BuildArguments(MethodInfo method, List<ParameterExpressionInfo> parameters, bool isExtension = false, Expression instance = null)
    {
        var index = default(int);
        List<ParameterInfo> methodParameters = default;
        List<Expression> paramsItems = default, remaining = default;
        var arguments = new List<Expression>();

        // The body runs at most once, because of the break at its end, so this acts as an if on
        // whether there is anything to bind.
        while (parameters.Any() || isExtension)
        {
            var expressions = parameters.Select(parameter => parameter.Value).ToList();
            {
                methodParameters = method.GetParameters().ToList();
                {
                    while (index < methodParameters.Count)
                    {
                        // Extension calls shift by one: index 1 reads value 0, and index 0 reads
                        // no value because the instance is used instead.
                        var position = isExtension ? index - 1 : index;
                        // ElementAt throws when fewer values were supplied than there are
                        // non-params parameters.
                        var argument = (isExtension && index == 0) ? instance : expressions.ElementAt(position);
                        var parameterInfo = methodParameters.ElementAt(index);

                        if (!parameterInfo.IsDefined(typeof(ParamArrayAttribute), false))
                        {
                            var parameterType = parameterInfo.ParameterType;
                            // Convert covers both widening, such as int to long, and boxing, such
                            // as int to object, so every argument's type matches its parameter
                            // exactly.
                            if (argument.Type != parameterType)
                                argument = Expression.Convert(argument, parameterType);
                            arguments.Add(argument);
                        }
                        else
                        {
                            // Recover the element type when it is a params array.
                            var elementType = parameterInfo.ParameterType.GetElementType();
                            {
                                // Add each argument to the final params array.
                                paramsItems = new List<Expression>();
                                {
                                    // Every value from this position on belongs to the params
                                    // array; when none are left, NewArrayInit below yields an
                                    // empty array.
                                    remaining = expressions.Skip(position).ToList();

                                    // If the only remaining expression is the same type as the array, just use it.
                                    if (remaining.Count == 1 && remaining[0].Type == parameterInfo.ParameterType)
                                    {
                                        // An array that is already of the params type is passed as
                                        // the array itself rather than wrapped as a single
                                        // element.
                                        arguments.Add(remaining[0]);
                                    }
                                    else
                                    {
                                        foreach (var item in remaining)
                                            if (elementType != item.Type)
                                                paramsItems.Add(Expression.Convert(item, elementType));
                                            else
                                                paramsItems.Add(item);

                                        // Add the new array.
                                        arguments.Add(Expression.NewArrayInit(elementType, paramsItems));
                                    }
                                }
                            }
                            // A params parameter is the last one in a signature, so binding stops
                            // here.
                            break;
                        }
                        index++;
                    }
                }
            }
            break;
        }

        return arguments;
    }
    /// <summary>
    /// Resolves the name in node's token as a member of type, read from instance, or statically
    /// when instance is null. Each member kind tries an exact ordinal match first and the scope's
    /// comparison second, so an exact match wins over a case-insensitive one. Returns null when
    /// nothing matches. fromInterface marks a call made while walking interfaces, so that walk is
    /// not started again.
    /// </summary>
    internal static Expression ResolveMember(ExpressionScope scope, SyntaxNode node, Type type, Expression instance, bool fromInterface = false)
    {
        MethodInfo getValueMethod = default;
        // Only one of Instance and Static is set, so an instance lookup never finds static
        // members, and the reverse.
        var bindingFlags = instance != null ? BindingFlags.Instance : BindingFlags.Static;
        Expression member = null;

        if (instance != null)
        {
            // Values of this type are read through its generic GetValue method, with the result
            // type taken from the outermost scope's namedTypes entry for the same name.
            if (instance.Type == typeof(Z.Expressions.CodeCompiler.FakeAnonymousType))
            {
                var valueType = scope.outermostScope.namedTypes[node.Token.Value];
                {
                    getValueMethod = typeof(Z.Expressions.CodeCompiler.FakeAnonymousType).GetMethod("GetValue");
                    member = Expression.Call(instance, getValueMethod.MakeGenericMethod(valueType),
                        Expression.Constant(node.Token.Value));

                    return member;
                }
            }
        }

        // IgnoreCase in the scope's flags makes the second-pass name match case-insensitive.
        var comparison = (scope.outermostScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        var properties = type.GetProperties(bindingFlags | scope.outermostScope.BindingFlags);

        var property = properties.FirstOrDefault(x =>
            x.Name.Equals(node.Token.Value, StringComparison.Ordinal)) ??
                properties.FirstOrDefault(x => x.Name.Equals(node.Token.Value, comparison));

        if (property != null)
        {
            ValidateSafeMember(scope, property, node);

            // With a null instance, Expression.Property builds a static property access, which
            // matches the Static flag chosen above.
            member = Expression.Property(instance, property);
        }
        else
        {
            var fields = type.GetFields(bindingFlags | scope.outermostScope.BindingFlags);

            var field = fields.FirstOrDefault(x =>
                x.Name.Equals(node.Token.Value, StringComparison.Ordinal)) ??
                    fields.FirstOrDefault(x => x.Name.Equals(node.Token.Value, comparison));

            if (field != null)
            {
                ValidateSafeMember(scope, field, node);

                // Non-literal decimal fields are read now and emitted as constants, while other
                // non-literal fields stay live field reads. Literal fields become constants; on an
                // enum type the value goes through Enum.ToObject with the field's type, so the
                // constant is typed as the enum.
                member = !field.IsLiteral
                    ? type != typeof(decimal)
                        ? Expression.Field(instance, field)
                        : Expression.Constant(field.GetValue(instance))
                    : !ReflectionHelper.IsEnumType(type)
                        ? Expression.Constant(field.GetValue(instance))
                        : Expression.Constant(Enum.ToObject(field.FieldType, field.GetValue(instance)));
            }
            else
            {
                var events = type.GetEvents(bindingFlags | scope.outermostScope.BindingFlags);

                var eventInfo = events.FirstOrDefault(x =>
                    x.Name.Equals(node.Token.Value, StringComparison.Ordinal)) ??
                        events.FirstOrDefault(x => x.Name.Equals(node.Token.Value, comparison));

                if (eventInfo != null)
                {
                    ValidateSafeMember(scope, eventInfo, node);

                    // An event yields its EventInfo as a constant, not a read of the event.
                    member = Expression.Constant(eventInfo);
                }
                else
                {
                    var nestedTypes = type.GetNestedTypes(bindingFlags | scope.outermostScope.BindingFlags);

                    var nestedType = nestedTypes.FirstOrDefault(x =>
                        x.Name.Equals(node.Token.Value, StringComparison.Ordinal)) ??
                            nestedTypes.FirstOrDefault(x => x.Name.Equals(node.Token.Value, comparison));

                    if (nestedType != null)
                    {
                        // A nested type is returned as a Type constant, which a following member
                        // access can resolve against.
                        member = Expression.Constant(nestedType);
                    }
                    else
                    {
                        if (instance != null)
                        {
                            // Only object, dynamic and marshal-by-ref instances take the
                            // get-member path; for any other type an unmatched name stays null
                            // here.
                            if (instance.Type == typeof(object) || IsDynamicObject(instance.Type) || instance.Type.IsMarshalByRef)
                            {
                                member = BuildGetMember(scope, node, instance);
                                if (member != null)
                                {
                                    Type indexPreferredType;

                                    // The following checks narrow the dynamic result to a
                                    // preferred type registered under "owner name + prefix +
                                    // member name". The owner may be a constant string indexer
                                    // key, a dynamic binder's Name, a parameter name or a member
                                    // name.
                                    // Each matching check wraps the result in another Convert.
                                    if (instance is UnaryExpression indexUnary && indexUnary.Operand != null &&
                                        indexUnary.Operand is IndexExpression indexExpression && indexExpression.Arguments.Count == 1 &&
                                        indexExpression.Arguments.First() != null &&
                                        indexExpression.Arguments.First() is ConstantExpression indexConstant &&
                                        indexConstant.Value is string indexKey &&
                                        scope.outermostScope.DynamicPreferedType.TryGetValue(
                                            indexKey + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out indexPreferredType))
                                        member = Expression.Convert(member, indexPreferredType);
                                }
                                if (member != null)
                                {
                                    Type dynamicPreferredType;

                                    // The binder's Name is read by reflection, so a binder without
                                    // a public Name property skips this check.
                                    if (instance is UnaryExpression dynamicUnary && dynamicUnary.Operand != null &&
                                        dynamicUnary.Operand is DynamicExpression dynamicExpression && dynamicExpression.Arguments.Count == 1 &&
                                        dynamicExpression.Binder.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance) is
                                            PropertyInfo binderNameProperty &&
                                        scope.outermostScope.DynamicPreferedType.TryGetValue(
                                            (string) binderNameProperty.GetValue(dynamicExpression.Binder, new object[0]) + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out dynamicPreferredType))
                                        member = Expression.Convert(member, dynamicPreferredType);
                                }

                                if (member != null)
                                {
                                    Type parameterPreferredType;

                                    // Example: for a parameter x and member y, the key is x, then
                                    // PreferedTypePrefixForFind, then y.
                                    if (instance is ParameterExpression parameterExpression &&
                                        scope.outermostScope.DynamicPreferedType.TryGetValue(
                                            parameterExpression.Name + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out parameterPreferredType))
                                        member = Expression.Convert(member, parameterPreferredType);
                                }

                                if (member != null)
                                {
                                    Type memberPreferredType;

                                    if (instance is MemberExpression memberExpression &&
                                        scope.outermostScope.DynamicPreferedType.TryGetValue(
                                            memberExpression.Member.Name + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out memberPreferredType))
                                        member = Expression.Convert(member, memberPreferredType);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Reflection on an interface type does not return members of the interfaces it extends, so
        // the name is searched in each of them. Passing true keeps those calls from walking
        // interfaces again.
        if (member == null && !fromInterface)
        {
            if (type.IsInterface)
            {
                var interfaces = ReflectionHelper.GetAllInterfaces(type);
                // The type itself was already searched above.
                interfaces.Remove(type);
                foreach (var interfaceType in interfaces)
                {
                    member = ResolveMember(scope, node, interfaceType, instance, true);
                    if (member != null)
                        break;
                }
            }
        }

        if (member == null)
        {
            // A name that resolves on the base type but not on this type is reported as
            // inaccessible rather than left unresolved. The base lookup recurses, so the whole
            // chain below object is searched.
            if (type.BaseType != null && type.BaseType != typeof(object))
            {
                Expression baseMember = null;
                // Failures of the base lookup are swallowed; only a successful base resolution
                // changes the outcome, and it does so by throwing.
                try
                {
                    baseMember = ResolveMember(scope, node, type.BaseType, instance, false);
                }
                catch
                {
                }

                if (baseMember != null)
                    throw ErrorMessages.CreateErrorWithContext("{0} is inaccessible due to its protection level. At position {1} near \"{2}\"", node);
            }

            // The last resort retries with the instance boxed to object, which sends the lookup
            // down the dynamic path. The retry cannot loop, because its instance type is object
            // and so fails this condition. A lookup on a base type or base interface of the
            // instance leaves the retry to the lookup on the instance's own type.
            if (member == null && instance != null && instance.Type != null && instance.Type != typeof(object) && instance.Type == type
                && (instance.Type.IsClass || instance.Type.IsInterface)
                && instance.Type != typeof(Z.Expressions.CodeCompiler.FakeAnonymousType)
                && !scope.outermostScope.DisableDynamicResolution)
            {
                member = ResolveMember(scope, node, type, Expression.Convert(instance, typeof(object)), fromInterface);
            }
        }

        // Null means no route found the member.
        return member;
    }

    /// <summary>
    /// Adds an iteration cap to a loop when the outermost scope sets MaxLoopIteration; otherwise
    /// nothing is emitted. The counter reset goes into scope, so the count restarts each time that
    /// code runs. Example with a cap of 3: passes one to three raise the counter to 1, 2 and 3, and
    /// the fourth raises it to 4, which is greater than 3, so it throws.
    /// </summary>
    internal static void AddLoopGuard(ExpressionScope scope, ExpressionScope loopScope)
    {
        var counter = default(ParameterExpression);

        if (scope.outermostScope.MaxLoopIteration != null)
        {
            counter = scope.CreateVariable(typeof(int));

            scope.Expressions.Add(Expression.Assign(counter, Expression.Constant(0)));

            // The check reads the counter after this increment, so the increment has to be added
            // before the check.
            loopScope.Expressions.Add(Expression.PostIncrementAssign(counter));

            // Exception's public constructors take zero, one or two parameters, so exactly one has
            // a single parameter, and it is the message constructor.
            var constructors = typeof(Exception).GetConstructors();

            var exception = Expression.New(constructors.Single(constructor => constructor.GetParameters().Length == 1),
                Expression.Constant(string.Format(@"Oops! The maximum loop iteration allowed (Max = {0}) in the context has been reached. To increase the maximum number of iteration allowed, increase the `MaxLoopIteration` value.", scope.outermostScope.MaxLoopIteration.Value)));

            // GreaterThan rather than GreaterThanOrEqual, so exactly MaxLoopIteration passes
            // complete before the throw.
            loopScope.Expressions.Add(Expression.IfThen(Expression.GreaterThan(counter, Expression.Constant(scope.outermostScope.MaxLoopIteration.Value)), Expression.Throw(exception)));
        }
    }

    /// <summary>
    /// Folds the unary operator in node applied to a constant, choosing a folder by the constant's
    /// type code. Type codes without a case, and folders that return null, end in an
    /// operator-not-applicable error. An overflow in any folder is rethrown as an OverflowException
    /// whose inner exception carries the node's context.
    /// </summary>
    internal static Expression FoldUnaryConstant(ExpressionScope scope, SyntaxNode node, ConstantExpression constant)
    {
        ErrorMessages.RequireExpression(constant, node);

        var typeCode = ReflectionHelper.GetTypeCodeOf(constant.Type);
        Expression result;

        try
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                    result = FoldLogicalNot(scope, node, (bool)constant.Value);
                    break;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    // As with C# unary promotion, the four narrower integer types are widened to
                    // int first, so -(byte)5 is folded from the int 5.
                    result = FoldIntUnary(scope, node, Convert.ToInt32(constant.Value));
                    break;
                case TypeCode.Int32:
                    result = FoldIntUnary(scope, node, (int)constant.Value);
                    break;
                case TypeCode.UInt32:
                    result = FoldUintUnary(scope, node, (uint)constant.Value);
                    break;
                case TypeCode.Int64:
                    result = FoldInt64Unary(scope, node, (long)constant.Value);
                    break;
                case TypeCode.UInt64:
                    result = FoldUlongUnary(scope, node, (ulong)constant.Value);
                    break;
                case TypeCode.Single:
                    result = FoldFloatUnary(scope, node, (float)constant.Value);
                    break;
                case TypeCode.Double:
                    result = UnaryDouble(scope, node, (double)constant.Value);
                    break;
                case TypeCode.Decimal:
                    result = UnaryDecimal(scope, node, (decimal)constant.Value);
                    break;
                case TypeCode.String:
                    result = FoldStringUnary(scope, node, (string)constant.Value);
                    break;
                case TypeCode.Char:
                    result = FoldCharUnary(scope, node, (char)constant.Value);
                    break;
                default:
                    result = null;
                    break;
            }
        }
        catch (OverflowException)
        {
            var inner = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
            throw new OverflowException("The operation overflows at compile time in checked mode", inner);
        }

        if (result == null)
        {
            var inner = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);

            // The message names the operator token and the operand's type.
            throw new Z.Expressions.Compiler.Shared.EvalException(ErrorMessages.CreateFormattedError("Operator '{0}' cannot be applied to operand of type '{1}'", node.Token.ToString(), constant.Type, node), inner);
        }

        return result;
    }
}
