/*
 * Helpers the constant folder uses to decide whether a literal fits a target type, which type or
 * type code two operands combine to, how to convert an expression to a target type, and how to
 * turn call-argument syntax into expressions. The members are stateless and static, and share no
 * fields. GetNullableCommonType delegates to GetCommonNumericType for the underlying types.
 * GetConstantTypeCodes applies nearly the same promotion table but also looks at one constant's
 * value. GetParameterInfos and CreateParameterInfo both flatten the argument list the same way and
 * hand each argument node to BuildExpression of the same class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;
using Z.Expressions.CodeAnalysis;

// ReSharper disable StaticMemberInGenericType

// ReSharper disable CheckNamespace
// ReSharper disable InconsistentNaming

/// <summary>Helpers for constants, type results and call arguments.</summary>
internal static partial class ConstantFolder
{
    #region Methods

    /// <summary>Query if 'objectValue' can be parsed to 'type'.</summary>
    /// <param name="objectValue">    The object value.</param>
    /// <param name="type">The type.</param>
    /// <returns>true if 'objectValue' can be parsed to 'type', false if not.</returns>
    internal static bool IsConstantConvertible(ConstantExpression objectValue, Type type)
    {
        // A null constant is reported as convertible to any target type, value or reference,
        // without looking at the constant's declared type.
        if (objectValue.Value == null)
        {
            return true;
        }

        // A char constant is accepted for sbyte, byte and short only when its code fits; every char
        // code fits ushort and the wider numeric targets.
        if (objectValue.Type == typeof(char))
        {
            // The boxed value is unboxed to char so its code can be compared with the target's
            // maximum; for example a code of 200 passes for byte and short but not for sbyte,
            // whose maximum is 127.
            var code = (char)objectValue.Value;
            return type == typeof(sbyte) && code <= sbyte.MaxValue || type == typeof(byte) && code <= byte.MaxValue || type == typeof(short) && code <= short.MaxValue || type == typeof(ushort) ||
                type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        // The remaining checks work on the value's text and parse it with the target type's
        // TryParse. A failed parse does not return early: it falls through to later checks that
        // cannot match the same target and ends at false.
        var value = objectValue.Value.ToString();
        if (type == typeof(sbyte) && objectValue.Type == typeof(int))
        {
            // For example an int constant 200 fails sbyte.TryParse here and gives false, while the
            // same constant passes the byte check that follows.
            if (sbyte.TryParse(value, out _))
                return true;
        }
        if (type == typeof(byte) && objectValue.Type == typeof(int))
        {
            if (byte.TryParse(value, out _))
                return true;
        }
        if (type == typeof(short) && objectValue.Type == typeof(int))
        {
            if (short.TryParse(value, out _))
                return true;
        }
        if (type == typeof(ushort) && objectValue.Type == typeof(int))
        {
            if (ushort.TryParse(value, out _))
                return true;
        }
        // An int constant's text always parses back to int, so this branch returns true for every
        // non-null int constant.
        if (type == typeof(int) && objectValue.Type == typeof(int))
        {
            if (int.TryParse(value, out _))
                return true;
        }
        // uint and long also accept only int constants, e.g. -1 fails uint but passes long, and a
        // long 2 or a double 2.0 passes neither.
        if (type == typeof(uint) && objectValue.Type == typeof(int))
        {
            if (uint.TryParse(value, out _))
                return true;
        }
        if (type == typeof(long) && objectValue.Type == typeof(int))
        {
            if (long.TryParse(value, out _))
                return true;
        }
        // ulong is the last range check, so its parse result is returned directly; it accepts int
        // and long constants.
        if (type == typeof(ulong) && (objectValue.Type == typeof(int) || objectValue.Type == typeof(long)))
        {
            // For example a long constant -1 makes TryParse fail and returns false at once, while
            // a long 5 or an int 5 returns true.
            return ulong.TryParse(value, out _);
        }

        // Every pairing not named above reaches here, for example a double constant for an int
        // target or a long constant for an int target.
        return false;
    }

    /// <summary>Determines the common type of two nullable types.</summary>
    /// <param name="expr1Type">The first expression type.</param>
    /// <param name="expr2Type">The second expression type.</param>
    /// <returns>A Type.</returns>
    internal static Type GetNullableCommonType(Type expr1Type, Type expr2Type)
    {
        Type type = null;
        // The common type is computed only when both types are Nullable<T>; any other pairing,
        // such as int? with int, gives object.
        if (expr1Type.IsGenericType && expr2Type.IsGenericType && expr1Type.GetGenericTypeDefinition() == typeof(Nullable<>) && expr2Type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            // The underlying types go through the numeric promotion table, so int? with long? uses
            // GetCommonNumericType(int, long), which is long.
            var innerType = GetCommonNumericType(expr1Type.GetGenericArguments()[0], expr2Type.GetGenericArguments()[0]);
            // Only a numeric or other value result is wrapped back into Nullable<T>, giving long?
            // in the example above. A null, object or string result is returned unwrapped. For
            // example int? with ulong? has no rule in GetCommonNumericType and comes back as null.
            if (innerType != null && innerType != typeof(object) && innerType != typeof(string))
                type = typeof(Nullable<>).MakeGenericType(innerType);
            else
                type = innerType;
        }
        else
            type = typeof(object);

        return type;
    }

    /// <summary>Expression convert.</summary>
    /// <param name="expr">  The expression.</param>
    /// <param name="type">The type.</param>
    /// <returns>An Expression.</returns>
    public static Expression ConvertExpression(Expression expr, Type type)
    {
        MethodInfo methodInfo = null;

        // An expression that already has the target type is returned as is, so no Convert node is
        // added.
        if (type == expr.Type)
        {
            return expr;
        }

        // The call path is taken only when the target is List<T>, the source is generic with the
        // same first type argument, and the source is not assignable to List<T>. For example
        // IEnumerable<int> to List<int> takes it. A source type assignable to List<T> falls
        // through to Expression.Convert.
        if (type.IsGenericType && expr.Type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)
            && type.GetGenericArguments()[0] == expr.Type.GetGenericArguments()[0]
            && typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(expr.Type.GetGenericArguments()[0]).IsAssignableFrom(type)
            && !typeof(System.Collections.Generic.List<>).MakeGenericType(expr.Type.GetGenericArguments()[0]).IsAssignableFrom(expr.Type))
        {
            // The generic method is closed over the list's element type and later called as a
            // static method with expr as its only argument.
            methodInfo = InternalPublicMethod.GetToListOptimizedMethodInfo.MakeGenericMethod(type.GetGenericArguments()[0]);
        }

        // Expression.Convert throws InvalidOperationException when no conversion exists between
        // the two types, so callers get an exception rather than a null here.
        return methodInfo != null ? Expression.Call(null, methodInfo, expr) : Expression.Convert(expr, type);
    }

    /// <summary>Determines whether this object IsDynamicType.</summary>
    /// <param name="type">The type.</param>
    /// <returns>true if it is dynamic type, false if not.</returns>
    internal static bool IsDynamicObject(Type type)
    {
        // Only the interfaces returned by ReflectionHelper.GetDirectInterfaces are searched for
        // IDynamicMetaObjectProvider.
        return ReflectionHelper.GetDirectInterfaces(type).Contains(typeof(System.Dynamic.IDynamicMetaObjectProvider));
    }

    /// <summary>Creates Parameters List from the given parameters.</summary>
    /// <param name="expressionScope">The expression scope.</param>
    /// <param name="expr">             The expression.</param>
    /// <returns>The new parameters list.</returns>
    internal static List<ParameterExpressionInfo> GetParameterInfos(ExpressionScope expressionScope, SyntaxNode expr)
    {
        // One ParameterExpressionInfo is added per argument, in source order, so list positions
        // match argument positions.
        var list = new List<ParameterExpressionInfo>();
        // When the call has a single CommaContainer argument, its children are the real arguments;
        // otherwise the argument list is used directly.
        foreach (var item in expr.Arguments.Count == 1 && expr.Arguments[0].Kind == SyntaxKind.CommaContainer ? expr.Arguments[0].Arguments : expr.Arguments)
        {
            switch (item.Kind)
            {
                // For a ref or out argument the value comes from the keyword node's Body, not from
                // the keyword node itself.
                case SyntaxKind.RefKeyword:
                case SyntaxKind.OutKeyword:
                    {
                        var parameterInfo = new ParameterExpressionInfo();
                        parameterInfo.Value = BuildExpression(expressionScope, item.Body, null, false);
                        // In the form out var name, the Body's Expression carries the var token
                        // and the Body's own token is the new variable's name, which is recorded
                        // with IsOutAssignment set.
                        if (item.Body.Expression != null && item.Body.Expression.Token.Value == "var")
                        {
                            parameterInfo.ParameterName = item.Body.Token.Value;
                            parameterInfo.IsOutAssignment = true;
                        }
                        // Every ref or out argument is marked by reference, whether or not it
                        // declares a new variable.
                        parameterInfo.IsByRef = true;
                        list.Add(parameterInfo);
                    }
                    break;
                case SyntaxKind.BinaryContainer:
                    {
                        var parameterInfo = new ParameterExpressionInfo();
                        var operand = item.Operand;

                        // A colon operand is a named argument: its Expression token gives the
                        // parameter name and its Body gives the argument itself.
                        if (operand.Kind == SyntaxKind.ColonToken)
                        {
                            parameterInfo.Name = operand.Expression.Token.Value;
                            SyntaxNode expr2 = operand.Body;

                            switch (expr2.Kind)
                            {
                                case SyntaxKind.OutKeyword:
                                case SyntaxKind.RefKeyword:
                                    {
                                        parameterInfo.Value = BuildExpression(expressionScope, expr2.Body, null, false);
                                        if (expr2.Expression != null)
                                        {
                                            // A var token is looked for in two places, on the
                                            // keyword node and on its Body. If both hold one, the
                                            // second check runs last and its name is the one kept.
                                            if (expr2.Expression.Token.Value == "var")
                                            {
                                                parameterInfo.ParameterName = expr2.Token.Value;
                                                parameterInfo.IsOutAssignment = true;
                                            }
                                        }

                                        if (expr2.Body != null && expr2.Body.Expression != null)
                                        {
                                            if (expr2.Body.Expression.Token.Value == "var")
                                            {
                                                parameterInfo.ParameterName = expr2.Body.Token.Value;
                                                parameterInfo.IsOutAssignment = true;
                                            }
                                        }

                                        // Named ref and out arguments are marked by reference just
                                        // like the positional ones.
                                        parameterInfo.IsByRef = true;
                                        break;
                                    }
                                default:
                                    // A named argument with no ref or out keyword is built from
                                    // the colon's Body, so the name does not become part of the
                                    // value.
                                    parameterInfo.Value = BuildExpression(expressionScope, operand.Body, null, false);
                                    break;
                            }
                        }
                        else
                        {
                            // A simple lambda is not built here; its syntax node is kept inside a
                            // constant expression, so that building it can be left until a target
                            // parameter type is chosen.
                            parameterInfo.Value = operand.Kind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(operand) : BuildExpression(expressionScope, operand, null, false);
                        }

                        list.Add(parameterInfo);
                        break;
                    }
                default:
                    {
                        var parameterInfo = new ParameterExpressionInfo();
                        // Any other argument kind is built as a plain positional value with no
                        // name and not by reference.
                        parameterInfo.Value = BuildExpression(expressionScope, item, null, false);
                        list.Add(parameterInfo);
                    }
                    break;
            }
        }

        return list;
    }

    /// <summary>Creates Parameters Expressions and TypeArguments from an expression.</summary>
    /// <param name="expressionScope">The expression scope.</param>
    /// <param name="expr">             The first expression.</param>
    /// <returns>A parameterInfo.</returns>
    internal static ParameterExpressionInfo CreateParameterInfo(ExpressionScope expressionScope, SyntaxNode expr)
    {
        // Expressions and their types are kept in two parallel lists so that index i of each
        // describes the same argument.
        var parameters = new List<Expression>();
        var parameterTypes = new List<Type>();
        // Arguments are flattened exactly as in GetParameterInfos. A BinaryContainer here is built
        // from its whole Operand, without looking for a colon.
        foreach (var item in expr.Arguments.Count == 1 && expr.Arguments[0].Kind == SyntaxKind.CommaContainer ? expr.Arguments[0].Arguments : expr.Arguments)
        {
            Expression parameter = null;
            Type type = null;

            switch (item.Kind)
            {
                case SyntaxKind.RefKeyword:
                case SyntaxKind.OutKeyword:
                    {
                        parameter = BuildExpression(expressionScope, item.Body, null, false);
                        // Each built argument is passed to ErrorMessages.RequireExpression before
                        // its Type is read.
                        ErrorMessages.RequireExpression(parameter, item.Body);
                        // A ref or out argument is given the by-ref form of its type, for example
                        // Int32&, so overload matching can tell it apart from a by-value argument.
                        type = parameter.Type.MakeByRefType();
                    }
                    break;
                case SyntaxKind.BinaryContainer:
                    {
                        // For a simple lambda the constant holds the syntax node, so its Type is
                        // the node's runtime type rather than any delegate type.
                        parameter = item.Operand.Kind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(item.Operand) : BuildExpression(expressionScope, item.Operand, null, false);
                        ErrorMessages.RequireExpression(parameter, item.Operand);
                        type = parameter.Type;
                    }
                    break;
                default:
                    {
                        parameter = BuildExpression(expressionScope, item, null, false);
                        ErrorMessages.RequireExpression(parameter, item);
                        type = parameter.Type;
                    }
                    break;
            }

            parameters.Add(parameter);
            parameterTypes.Add(type);
        }

        // The type list is copied to an array when the result is created.
        return new ParameterExpressionInfo(parameters, parameterTypes.ToArray());
    }

    /// <summary>Determines the result type between two types.</summary>
    /// <param name="expr1Type">The first expression type.</param>
    /// <param name="expr2Type">The second expression type.</param>
    /// <returns>A Type.</returns>
    internal static Type GetCommonNumericType(Type expr1Type, Type expr2Type)
    {
        // Two identical enum types keep that enum type, before any type-code comparison.
        if (expr1Type.IsEnum && expr2Type.IsEnum && expr1Type == expr2Type)
        {
            return expr1Type;
        }

        var typeCode1 = ReflectionHelper.GetTypeCodeOf(expr1Type);
        var typeCode2 = ReflectionHelper.GetTypeCodeOf(expr2Type);
        // The pair is swapped so that typeCode1 is never lower in TypeCode order. The switch below
        // then only has to list partners at or below typeCode1. For example short with long is
        // handled as long with short.
        if (typeCode1 < typeCode2)
        {
            var tempType = expr1Type;
            expr1Type = expr2Type;
            expr2Type = tempType;

            var tempCode = typeCode1;
            typeCode1 = typeCode2;
            typeCode2 = tempCode;
        }

        Type resultType = null;

        // If either side has the Object code, the result is object whatever the other side is.
        if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
        {
            resultType = typeof(object);
        }
        else if (typeCode1 == typeCode2 && typeCode1 != TypeCode.Char && typeCode1 != TypeCode.SByte && typeCode1 != TypeCode.Byte && typeCode1 != TypeCode.Int16 && typeCode1 != TypeCode.UInt16)
        {
            // Equal codes keep their own type, except for the small integral codes, which are
            // promoted below. If the first type is an enum, the second type is returned instead.
            resultType = !ReflectionHelper.IsEnumType(expr1Type) ? expr1Type : expr2Type;
        }
        else
        {
            // Each case lists the lower codes it accepts. Any pairing not listed leaves resultType
            // null.
            switch (typeCode1)
            {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16
                            || typeCode2 == TypeCode.UInt16 || typeCode2 == TypeCode.Int32)
                        {
                            // Any two codes from char up to int give int; for example byte with
                            // short, or byte with byte, gives int.
                            resultType = typeof(int);
                        }

                        break;
                    }
                case TypeCode.UInt32:
                    {
                        switch (typeCode2)
                        {
                            case TypeCode.Char:
                            case TypeCode.Byte:
                            case TypeCode.UInt16:
                                resultType = typeof(uint);
                                break;
                            case TypeCode.SByte:
                            case TypeCode.Int16:
                            case TypeCode.Int32:
                                // uint with a signed type narrower than it widens to long; for
                                // example uint with int gives long.
                                resultType = typeof(long);
                                break;
                        }

                        break;
                    }
                case TypeCode.Int64:
                    {
                        // long absorbs every integral code up to uint and long itself, so uint
                        // with long gives long.
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64)
                        {
                            resultType = typeof(long);
                        }

                        break;
                    }
                // ulong pairs only with unsigned codes; ulong with sbyte, short, int or long
                // matches no case and returns null.
                case TypeCode.UInt64:
                    {
                        switch (typeCode2)
                        {
                            case TypeCode.Char:
                            case TypeCode.Byte:
                            case TypeCode.UInt16:
                            case TypeCode.UInt32:
                                resultType = typeof(ulong);
                                break;
                        }

                        break;
                    }
                case TypeCode.Single:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64 || typeCode2 == TypeCode.Single)
                        {
                            // float absorbs every integral code. It does not accept decimal:
                            // decimal with float falls into the Decimal case, which does not list
                            // Single, and the result is null.
                            resultType = typeof(float);
                        }

                        break;
                    }
                case TypeCode.Double:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64 || typeCode2 == TypeCode.Single
                            || typeCode2 == TypeCode.Decimal)
                        {
                            // double is the only floating case that also accepts decimal, so
                            // double with decimal gives double.
                            resultType = typeof(double);
                        }

                        break;
                    }
                case TypeCode.Decimal:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64)
                        {
                            resultType = typeof(decimal);
                        }

                        break;
                    }

                case TypeCode.DateTime:
                case TypeCode.String:
                    // When the higher code is DateTime or String, the result is string whatever
                    // the other code is, for example DateTime with int. Two DateTime types stop
                    // earlier at the equal-code branch and keep DateTime.
                    resultType = typeof(string);
                    break;
            }
        }

        // A null result means no rule applied, such as bool with int or ulong with int;
        // GetNullableCommonType passes that null on unchanged.
        return resultType;
    }

    /// <summary>Determines the result type code between two constants.</summary>
    /// <param name="expr1">The first expression.</param>
    /// <param name="expr2">The second expression.</param>
    /// <returns>The result type code and whether a nullable source must be converted.</returns>
    internal static Tuple<TypeCode, bool> GetConstantTypeCodes(ConstantExpression expr1, ConstantExpression expr2)
    {
        // Nullable constants are compared by their underlying types, so an int? constant counts as
        // Int32.
        Type expr1Type = expr1.Type.IsGenericType && expr1.Type.GetGenericTypeDefinition() == typeof(Nullable<>) ? expr1.Type.GetGenericArguments()[0] : expr1.Type;
        Type expr2Type = expr2.Type.IsGenericType && expr2.Type.GetGenericTypeDefinition() == typeof(Nullable<>) ? expr2.Type.GetGenericArguments()[0] : expr2.Type;
        // The flag records that at least one side was nullable and is returned as the tuple's
        // second item.
        var convertExpressionSource = expr1Type != expr1.Type || expr2Type != expr2.Type;

        var typeCode1 = ReflectionHelper.GetTypeCodeOf(expr1Type);
        var typeCode2 = ReflectionHelper.GetTypeCodeOf(expr2Type);
        if (typeCode1 < typeCode2)
        {
            // Only expr2 is reassigned on a swap. Either way, expr2 ends up as the constant whose
            // code is now typeCode2, the lower one, so value2 is always that constant's value.
            expr2 = expr1;

            var tempCode = typeCode1;
            typeCode1 = typeCode2;
            typeCode2 = tempCode;
        }

        // The value is read only by the uint and ulong cases below, where the sign of the
        // lower-ranked constant changes the result.
        var value2 = expr2.Value;
        // Empty is returned when no rule matches, for example ulong with a negative int constant.
        TypeCode resultType = TypeCode.Empty;

        if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
        {
            resultType = TypeCode.Object;
        }
        else if (typeCode1 == typeCode2 && typeCode1 != TypeCode.Char && typeCode1 != TypeCode.SByte && typeCode1 != TypeCode.Byte && typeCode1 != TypeCode.Int16 && typeCode1 != TypeCode.UInt16)
        {
            resultType = typeCode1;
        }
        else
        {
            switch (typeCode1)
            {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16
                            || typeCode2 == TypeCode.UInt16 || typeCode2 == TypeCode.Int32)
                        {
                            resultType = TypeCode.Int32;
                        }

                        break;
                    }
                case TypeCode.UInt32:
                    {
                        switch (typeCode2)
                        {
                            // As in GetCommonNumericType, uint with char, byte or ushort stays
                            // UInt32.
                            case TypeCode.Char:
                            case TypeCode.Byte:
                            case TypeCode.UInt16:
                                resultType = TypeCode.UInt32;
                                break;
                            case TypeCode.SByte:
                            case TypeCode.Int16:
                            case TypeCode.Int32:
                            {
                                // A non-negative constant keeps the result at UInt32, so 5u with 3
                                // gives UInt32 but 5u with -3 gives Int64. A null value from a
                                // nullable constant converts to 0 and so counts as non-negative.
                                if (Convert.ToInt32(value2) >= 0)
                                    resultType = TypeCode.UInt32;
                                else
                                    resultType = TypeCode.Int64;
                            }
                                break;
                        }

                        break;
                    }
                case TypeCode.Int64:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64)
                        {
                            resultType = TypeCode.Int64;
                        }

                        break;
                    }
                case TypeCode.UInt64:
                    {
                        switch (typeCode2)
                        {
                            case TypeCode.Char:
                            case TypeCode.Byte:
                            case TypeCode.UInt16:
                            case TypeCode.UInt32:
                                resultType = TypeCode.UInt64;
                                break;
                            case TypeCode.Int32:
                            case TypeCode.Int64:
                                // Unlike GetCommonNumericType, a long constant is accepted here as
                                // well as an int, but only when it is not negative. For example
                                // ulong with 7L gives UInt64, while ulong with -7L leaves Empty.
                                if (Convert.ToInt64(value2) >= 0)
                                    resultType = TypeCode.UInt64;
                                break;
                        }

                        break;
                    }
                case TypeCode.Single:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64 || typeCode2 == TypeCode.Single)
                        {
                            resultType = TypeCode.Single;
                        }

                        break;
                    }
                case TypeCode.Double:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64 || typeCode2 == TypeCode.Single
                            || typeCode2 == TypeCode.Decimal)
                        {
                            resultType = TypeCode.Double;
                        }

                        break;
                    }
                case TypeCode.Decimal:
                    {
                        if (typeCode2 == TypeCode.Char || typeCode2 == TypeCode.SByte || typeCode2 == TypeCode.Byte || typeCode2 == TypeCode.Int16 || typeCode2 == TypeCode.UInt16
                            || typeCode2 == TypeCode.Int32 || typeCode2 == TypeCode.UInt32 || typeCode2 == TypeCode.Int64 || typeCode2 == TypeCode.UInt64)
                        {
                            resultType = TypeCode.Decimal;
                        }

                        break;
                    }

                case TypeCode.DateTime:
                case TypeCode.String:
                    resultType = TypeCode.String;
                    break;
            }
        }

        // Item1 is the result code and Item2 tells the caller whether a nullable operand must be
        // converted first.
        return new Tuple<TypeCode, bool>(resultType, convertExpressionSource);
    }

    /// <summary>Gets the public static methods of 'type' with the given name.</summary>
    /// <param name="expressionScope">The expression scope.</param>
    /// <param name="type">The type.</param>
    /// <param name="name">The method name.</param>
    /// <returns>The matching methods.</returns>
    internal static List<MethodInfo> GetStaticMethodsByName(ExpressionScope expressionScope, Type type, string name)
    {
        // Without BindingFlags.FlattenHierarchy only public static methods declared on the type
        // itself are returned. The name comparison is case-sensitive, and an empty list comes back
        // when nothing matches.
        return type.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(f => f.Name == name).ToList();
    }

    #endregion
}
