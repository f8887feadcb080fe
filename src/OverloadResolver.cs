/*
 * Resolves a method or indexer call for the expression compiler. Methods are gathered by name,
 * filtered to those that can take the arguments, reduced to the best one, and the final argument
 * expressions are built. CollectApplicableCandidates closes generic methods through
 * ResolveGenericMethod, drops an extension method's receiver parameter, and ranks each argument
 * via CanApplyArguments and GetConversionRank. SelectBestCandidate folds the survivors with
 * PickBetterCandidate, using those ranks plus the Stage and ParamsForm values set along the way.
 * BuildArgumentList then converts, defaults or packs the winner's arguments, and each step reads
 * MemberCallContext fields written by the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class OverloadResolver {
    /// <summary>
    /// A null type means an unqualified call: only static members registered as aliases under
    /// exactly this name are returned, with no case-insensitive matching.
    /// </summary>
    internal static List<MethodInfo> FindMethodsByName(ExpressionScope scope, object helper, Type type, string memberName, bool isStatic) {
        if (type == null) {
            IEnumerable<MemberInfo> memberList =
                scope.outermostScope.AliasStaticMembers.Where(x => x.Key == memberName).SelectMany(x => x.Value.Keys);
            return memberList.Cast<MethodInfo>().ToList();
        }

        // The scope's IgnoreCase flag decides whether a lower-case name finds a mixed-case method.
        // The same flags go to GetMethods along with Static or Instance.
        StringComparison stringComparison = (scope.outermostScope.BindingFlags &
                                             BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        var methodList = isStatic
            ? type.GetMethods(BindingFlags.Static | scope.outermostScope.BindingFlags)
                  .Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList()
            : type.GetMethods(BindingFlags.Instance | scope.outermostScope.BindingFlags)
                  .Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList();
        // Alias extension methods are looked up by exact key in both tables and appended after the
        // type's own methods, whatever isStatic is. They count as extensions later only if they
        // carry ExtensionAttribute.
        if (scope.outermostScope.AliasExtensionMethods.TryGetValue(memberName, out var inner)) {
            methodList.AddRange(inner.Keys);
        }

        if (scope.outermostScope.AliasExtensionMethodsScope.TryGetValue(memberName, out inner)) {
            methodList.AddRange(inner.Keys);
        }

        return methodList;
    }

    /// <summary>
    /// Returns each property from GetProperties that has index parameters, such as an Item indexer.
    /// </summary>
    internal static PropertyInfo[] GetIndexerProperties(Type type, string memberName) {
        PropertyInfo[] propertyList = type.GetProperties();
        return propertyList.Where(x => x.GetIndexParameters().Length != 0).ToArray();
    }

    /// <summary>
    /// Builds one MemberCallContext per method and keeps those that survive generic closing, the
    /// extension receiver check and argument ranking. The input order is kept for the left-to-right
    /// fold in SelectBestCandidate.
    /// </summary>
    internal static List<MemberCallContext> CollectApplicableCandidates(
        Type type,
        Expression target,
        MethodInfo[] methodList,
        Type[] argTypes,
        List<Expression> arguments,
        ExpressionScope scope) {
        var result = new List<MemberCallContext>();
        for (int i = 0; i < methodList.Length; i++) {
            var method = methodList[i];
            // Stage starts at 1 and is raised to 2, 3 or 4 later, so plain methods win tie-breaks.
            // SetMethod keeps the method as found, before generic closing. Arguments is copied per
            // candidate because CanApplyArguments writes lambdas built for this candidate's
            // parameter types into it.
            var self = new MemberCallContext {
                Scope = scope,
                Method = method,
                SetMethod = method,
                Stage = 1,
                ReceiverType = type ?? method.DeclaringType,
                ArgumentTypes = argTypes,
                Target = target,
                Arguments = new List<Expression>(arguments),
                IsExtension = method.IsDefined(typeof(ExtensionAttribute), false)
            };
            // Generic methods are closed first so Parameters holds concrete types. A method whose
            // type arguments can't all be inferred is dropped.
            if (method.IsGenericMethod) {
                self.Method = ResolveGenericMethod(self);
                if (self.Method == null) {
                    continue;
                }
            }

            // Null here means an extension method whose first parameter can't take the receiver
            // type.
            self.Parameters = GetEffectiveParameters(self);
            if (self.Parameters == null) {
                continue;
            }

            if (!CanApplyArguments(self)) {
                continue;
            }

            // ParameterCount is the count after any receiver parameter is skipped, not
            // the number of arguments passed.
            self.ParameterCount = self.Parameters.Length;

            result.Add(self);
        }

        return result;
    }

    /// <summary>
    /// Collects the get or set accessor of each property; properties lacking the requested accessor
    /// are skipped.
    /// </summary>
    internal static List<MethodInfo> GetAccessorMethods(PropertyInfo[] propertyList, bool isGetMethod) {
        var result = new List<MethodInfo>();
        for (int i = 0; i < propertyList.Length; i++) {
            var property = propertyList[i];
            if ((isGetMethod && !property.CanRead) || (!isGetMethod && !property.CanWrite)) {
                continue;
            }

            var method = isGetMethod
                ? property.GetGetMethod()
                : property.GetSetMethod();
            result.Add(method);
        }

        return result;
    }

    /// <summary>
    /// For an extension method, drops the receiver parameter so the rest lines up with the call
    /// arguments, and moves Stage from 1 to 3. A Stage of 4 set by ResolveGenericMethod is left as
    /// is. A string receiver matches this object, but an object receiver does not match this
    /// string.
    /// </summary>
    internal static ParameterInfo[] GetEffectiveParameters(MemberCallContext self) {
        var parameters = self.Method.GetParameters();
        if (self.IsExtension) {
            if (self.Stage == 1) {
                self.Stage = 3;
            }

            if (!parameters[0].ParameterType.IsAssignableFrom(self.ReceiverType)) {
                return null;
            }

            return parameters.ToList().Skip(1).ToArray();
        }

        return parameters;
    }

    /// <summary>
    /// Wraps the call in a context for the type's first indexer; the type must have one, or
    /// indexing the empty array throws. BuildArgumentList returns Arguments unchanged for it
    /// because ItemProperty is set.
    /// </summary>
    internal static MemberCallContext CreateIndexerCandidate(Type type, Type[] types, List<Expression> arguments) {
        var propertyList = GetIndexerProperties(type, "");
        var self = new MemberCallContext {
            Arguments = arguments,
            ItemProperty = propertyList[0]
        };
        return self;
    }

    internal static MemberCallContext SelectBestCandidate(
        List<MemberCallContext> candidates,
        Type[] types,
        SyntaxNode syntaxNode) {
        // No applicable candidate gives null rather than an exception.
        if (candidates.Count == 0) {
            return null;
        }

        // Candidates are folded pairwise from left to right. A tie flags IsAmbiguous on the
        // survivor, and any flag still set at the end makes the call ambiguous.
        MemberCallContext best = candidates[0];
        // Ambiguity can clear. If A and B tie, A is flagged, but a later C that beats A becomes
        // best unflagged and nothing is thrown. If A beats C instead, the flag stays and the call
        // throws.
        for (int i = 1; i < candidates.Count; i++) {
            best = PickBetterCandidate(best, candidates[i]);
        }

        if (best.IsAmbiguous) {
            throw ErrorMessages.CreateEvalException("Oops! An ambigious member has been found.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode);
        }

        return best;
    }

    /// <summary>
    /// Lower ranks in ConversionRanks are better. If one candidate wins on some argument and the
    /// other wins on a different one, the pair is ambiguous.
    /// </summary>
    internal static MemberCallContext PickBetterCandidate(MemberCallContext self, MemberCallContext other) {
        // Only positions both candidates have are compared, and ConversionRanks is read by index,
        // so each compared index needs an entry in both.
        var paramLength = Math.Min(self.ParameterCount, other.ParameterCount);
        MemberCallContext better = null;
        // Ranks (0, 3) against (1, 1): index 0 picks self and index 1 picks other, so self is
        // flagged and returned. Ranks (0, 1) against (1, 1) pick self outright.
        for (int i = 0; i < paramLength; i++) {
            var selfRank = self.ConversionRanks[i];
            var otherRank = other.ConversionRanks[i];
            if (selfRank == otherRank) {
                continue;
            }

            var candidate = selfRank < otherRank ? self : other;
            if (better == null) {
                better = candidate;
            }
            else if (better != candidate) {
                // The flag is set on the first winner's context itself, which SelectBestCandidate
                // inspects at the end.
                better.IsAmbiguous = true;
                return better; // ambigious
            }
        }

        // When no argument decides, the tie-breaks run in this order: lower Stage, then lower
        // ParamsForm (non-params over params), then more parameters. If all are equal, the result is
        // ambiguous.
        if (better == null) {
            // Stage order: 1 plain method, 2 generic method, 3 extension method, 4 generic
            // extension method.
            if (self.Stage != other.Stage) {
                better = self.Stage < other.Stage ? self : other;
            }
            else if (self.ParamsForm != other.ParamsForm) {
                better = self.ParamsForm < other.ParamsForm ? self : other;
            }
            else if (self.ParameterCount != other.ParameterCount) {
                // Foo(int) and Foo(int, int = 0) called with one int both rank 0 at index 0, with
                // equal Stage and ParamsForm. The two-parameter method wins here.
                better = self.ParameterCount > other.ParameterCount ? self : other;
            }
            else {
                better = self;
                better.IsAmbiguous = true;
            }
        }

        return better;
    }

    /// <summary>
    /// Produces one expression per entry of Parameters: each argument converted to its parameter
    /// type, missing optional parameters filled, and a params tail packed into an array.
    /// </summary>
    internal static List<Expression> BuildArgumentList(MemberCallContext candidate) {
        // if we know it's an indexer, we don't care the result our argument list is ok
        if (candidate.ItemProperty != null) {
            return candidate.Arguments;
        }

        var arguments = candidate.Arguments;
        var newArgumentList = new List<Expression>();

        // CanApplyArguments rejected candidates where a required parameter lacks an argument, so
        // arguments[i] exists below for non-optional parameters.
        for (int i = 0; i < candidate.Parameters.Length; i++) {
            var parameter = candidate.Parameters[i];
            // ParamsForm 2 marks a params candidate. The trailing arguments, from this index on, are
            // packed into one new array, each converted to the element type.
            bool isParamArray = candidate.ParamsForm == 2;
            if (isParamArray && i == candidate.Parameters.Length - 1) {
                var paramArrayType = parameter.ParameterType.GetElementType();
                var paramArrayArgumentList = new List<Expression>();
                // Log(params object[] items) called with a string and an int gives new object[] {
                // (object)s, (object)n }. With no trailing arguments the array is empty. A
                // candidate matched in normal form has no ParamsForm 2, so its array argument
                // takes the plain path below.
                for (var index = i; index < arguments.Count; index++) {
                    var exp = arguments[index];
                    if (exp.Type != paramArrayType) {
                        paramArrayArgumentList.Add(Expression.Convert(exp, paramArrayType));
                    }
                    else {
                        paramArrayArgumentList.Add(exp);
                    }
                }

                newArgumentList.Add(Expression.NewArrayInit(paramArrayType, paramArrayArgumentList));
                break;
            }

            // A missing argument for an optional parameter is filled with that parameter's default
            // value, converted to the parameter type. A null default, or none given (Missing) for a
            // parameter other than object, is the parameter type's default, as in C#.
            if (i >= arguments.Count) {
                if (parameter.IsOptional) {
                    newArgumentList.Add(parameter.DefaultValue == null || parameter.DefaultValue is Missing && parameter.ParameterType != typeof(object)
                        ? Expression.Default(parameter.ParameterType)
                        : Expression.Convert(Expression.Constant(parameter.DefaultValue), parameter.ParameterType));
                    continue;
                }
            }

            // A by-ref parameter whose element type equals the argument type gets the argument
            // unchanged. Any other mismatch is wrapped in Expression.Convert, so an int argument
            // for a long parameter becomes Convert(arg, long).
            if (parameter.ParameterType != arguments[i].Type) {
                if (!parameter.ParameterType.IsByRef || (parameter.ParameterType.GetElementType() != arguments[i].Type)) {
                    newArgumentList.Add(Expression.Convert(arguments[i], parameter.ParameterType));
                }
                else {
                    newArgumentList.Add(arguments[i]);
                }
            }
            else {
                newArgumentList.Add(arguments[i]);
            }
        }

        return newArgumentList;
    }

    /// <summary>
    /// Scores how an argument type converts to a parameter type; lower is better in
    /// PickBetterCandidate. Identity scores 0, and built-in numeric widening scores small positive
    /// numbers that grow with the target's size. When either side has type code Object and
    /// ReflectionHelper reports an implicit conversion, the score is 99; otherwise it is -1.
    /// </summary>
    internal static int GetConversionRank(Type argumentType, Type parameterType) {
        // Identity conversion ( It's boring, no conversion )
        if (argumentType == parameterType) {
            return 0;
        }

        var argumentTypeCode = ReflectionHelper.GetTypeCodeOf(argumentType);
        var parameterTypeCode = ReflectionHelper.GetTypeCodeOf(parameterType);

        switch (argumentTypeCode) {
            case TypeCode.Object:
                // A class or struct argument matches only through a conversion that
                // ReflectionHelper reports as implicit, and it always ranks below any numeric
                // widening.
                return ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType) ? 99 : -1;

            // In each numeric row the guarded Object case must come before the unguarded one, so a
            // parameter without an implicit conversion falls to -1. Unlisted pairs break out and
            // end at -1.
            case TypeCode.SByte: {
                switch (parameterTypeCode) {
                    case TypeCode.SByte: return 0;
                    case TypeCode.Int16: return 1;
                    case TypeCode.Int32: return 2;
                    case TypeCode.Int64: return 3;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 4;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.Byte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64:
                        return -1;
                }

                break;
            }

            // A byte ranks 1 against short and 3 against int, so Foo(short) beats Foo(int) for a
            // byte argument.
            case TypeCode.Byte: {
                switch (parameterTypeCode) {
                    case TypeCode.Byte: return 0;
                    case TypeCode.Int16: return 1;
                    case TypeCode.UInt16: return 2;
                    case TypeCode.Int32: return 3;
                    case TypeCode.UInt32: return 4;
                    case TypeCode.Int64: return 5;
                    case TypeCode.UInt64: return 6;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 7;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte:
                        return -1;
                }

                break;
            }

            case TypeCode.Int16: {
                switch (parameterTypeCode) {
                    case TypeCode.Int16: return 0;
                    case TypeCode.Int32: return 1;
                    case TypeCode.Int64: return 2;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64:
                        return -1;
                }

                break;
            }

            case TypeCode.UInt16: {
                switch (parameterTypeCode) {
                    case TypeCode.UInt16: return 0;
                    case TypeCode.Int32: return 1;
                    case TypeCode.UInt32: return 2;
                    case TypeCode.Int64: return 3;
                    case TypeCode.UInt64: return 4;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 5;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte:
                        return -1;
                }

                break;
            }

            // int has no rank 2: long is 1, and float, double and decimal are all 3. So Foo(long)
            // beats Foo(double) for an int, while float and double overloads tie at that position.
            case TypeCode.Int32: {
                switch (parameterTypeCode) {
                    case TypeCode.Int32: return 0;
                    case TypeCode.Int64: return 1;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64:
                        return -1;
                }

                break;
            }

            case TypeCode.UInt32: {
                switch (parameterTypeCode) {
                    case TypeCode.UInt32: return 0;
                    case TypeCode.Int64: return 1;
                    case TypeCode.UInt64: return 2;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte or TypeCode.UInt16 or TypeCode.Int32:
                        return -1;
                }

                break;
            }

            // long and ulong reach only float, double and decimal, all at rank 1, so those
            // overloads tie for such an argument.
            case TypeCode.Int64: {
                switch (parameterTypeCode) {
                    case TypeCode.Int64: return 0;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 1;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.UInt64:
                        return -1;
                }

                break;
            }

            case TypeCode.UInt64: {
                switch (parameterTypeCode) {
                    case TypeCode.UInt64: return 0;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 1;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object or TypeCode.SByte or TypeCode.Byte or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64:
                        return -1;
                }

                break;
            }

            // float widens only to double, at rank 1; float to decimal or to any integer type ends
            // at -1.
            case TypeCode.Single: {
                switch (parameterTypeCode) {
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object:
                        return -1;
                    case TypeCode.Double:
                        return 1;
                }

                break;
            }

            // double, decimal and DateTime convert only through an Object-code parameter, so
            // double to float or decimal is -1.
            case TypeCode.Double: {
                if (parameterTypeCode != TypeCode.Object) {
                    break;
                }

                return ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType) ? 99 : -1;
            }

            case TypeCode.Decimal: {
                if (parameterTypeCode != TypeCode.Object) {
                    break;
                }

                return ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType) ? 99 : -1;
            }

            case TypeCode.DateTime: {
                if (parameterTypeCode != TypeCode.Object) {
                    break;
                }

                return ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType) ? 99 : -1;
            }

            case TypeCode.String: {
                switch (parameterTypeCode) {
                    case TypeCode.String: return 0;
                    case TypeCode.Object when ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType):
                        return 99;
                    case TypeCode.Object:
                        return -1;
                }

                break;
            }

            case TypeCode.Boolean: {
                if (parameterTypeCode == TypeCode.Object) {
                    return ReflectionHelper.HasImplicitConversionTo(parameterType, argumentType) ? 99 : -1;
                }
                
                break;
            }
        }

        // Reached for unlisted pairs and for argument codes with no case, such as Char. Identical
        // types already returned 0 above.
        return -1;
    }

    /// <summary>
    /// Closes a generic candidate and records its Stage: 2 for a generic method, 4 for a generic
    /// extension method. For an extension method the receiver type is put first, so inference
    /// indices match the full parameter list including the this parameter.
    /// </summary>
    internal static MethodInfo ResolveGenericMethod(MemberCallContext self) {
        List<Type> argumentTypes;
        if (self.IsExtension) {
            self.Stage = 4;
            argumentTypes = new List<Type> {
                self.ReceiverType
            };
            argumentTypes.AddRange(self.ArgumentTypes);
        }
        else {
            self.Stage = 2;
            return MakeGenericCandidate(self, self.ArgumentTypes);
        }

        return MakeGenericCandidate(self, argumentTypes.ToArray());
    }

    /// <summary>
    /// Tries to infer the one type parameter named by ParameterName from the argument at each
    /// parameter's index. The first pass looks for parameters typed as T, T&amp; or T[], and stops
    /// at the first such parameter even if it infers nothing. The second pass looks inside
    /// constructed generic parameter types and stops once a type is inferred.
    /// </summary>
    internal static void MatchGenericParameters(MethodInfo genericMethod, GenericInferenceState genericMethodArgInfo) {
        var parameters = genericMethod.GetParameters();
        for (int i = 0; i < parameters.Length; i++) {
            var parameter = parameters[i];
            if (i >= genericMethodArgInfo.ArgumentTypes.Length) {
                continue;
            }

            if (parameter.ParameterType.IsByRef) {
                // Reflection names a by-ref type with a trailing '&', so dropping one character
                // compares the bare name; array names drop the two-character '[]' below.
                if (parameter.ParameterType.Name.Substring(0, parameter.ParameterType.Name.Length - 1) == genericMethodArgInfo.ParameterName) {
                    genericMethodArgInfo.InferredType = genericMethodArgInfo.ArgumentTypes[i].GetElementType();
                    return;
                }
                continue;
            }

            if (parameter.ParameterType.IsArray) {
                // For M<T>(params T[] items), an int[] argument infers int, and so does a single
                // int passed in expanded form.
                if (parameter.ParameterType.Name.Substring(0, parameter.ParameterType.Name.Length - 2) == genericMethodArgInfo.ParameterName) {
                    // Sometimes It's an array and we don't define array
                    if (genericMethodArgInfo.ArgumentTypes[i].IsArray) {
                        genericMethodArgInfo.InferredType = genericMethodArgInfo.ArgumentTypes[i].GetElementType();
                        return;
                    }

                    if (parameter.IsDefined(typeof(ParamArrayAttribute), false)) {
                        genericMethodArgInfo.InferredType = genericMethodArgInfo.ArgumentTypes[i];
                        return;
                    }

                    return;
                }
                continue;
            }

            if (parameter.ParameterType.Name == genericMethodArgInfo.ParameterName) {
                genericMethodArgInfo.InferredType = genericMethodArgInfo.ArgumentTypes[i];
                return;
            }
        }
        // Is it a constructed generic type?
        for (var i = 0; i < parameters.Length; i++) {
            var parameter = parameters[i];
            if (!ReflectionHelper.IsGenericInstance(parameter.ParameterType)) {
                continue;
            }

            if (i >= genericMethodArgInfo.ArgumentTypes.Length) {
                continue;
            }

            // ArgumentIndex tells InferFromType which argument type to read for this parameter.
            genericMethodArgInfo.ArgumentIndex = i;

            InferFromType(parameter.ParameterType, genericMethodArgInfo);
            if (genericMethodArgInfo.InferredType != null) {
                break;
            }
        }
    }

    /// <summary>
    /// Finds the type parameter among the parameter type's type arguments and reads the type at the
    /// same position of the argument type. Dictionary&lt;TKey, TValue&gt; with Dictionary&lt;int,
    /// string&gt; gives TValue = string from position 1. IEnumerable&lt;T&gt; with int[] gives int
    /// through the array branch.
    /// </summary>
    internal static void InferFromType(Type type, GenericInferenceState genericMethodArgInfo) {
        var genericArguments = type.GetGenericArguments();
        for (var index = 0; index < genericArguments.Length; index++) {
            var argumentType = genericArguments[index];
            if (argumentType.Name == genericMethodArgInfo.ParameterName) {
                var argType = genericMethodArgInfo.ArgumentTypes[genericMethodArgInfo.ArgumentIndex];
                // A lambda in a Func's result position can't be typed yet, so its node and the
                // Func type are queued. Candidate.Arguments lacks the receiver that ArgumentTypes
                // holds for extensions, hence the index minus one.
                if (argType == typeof(SyntaxNode) && type.Name.StartsWith("Func") && index == genericArguments.Length - 1) {
                    var node = genericMethodArgInfo.Candidate.IsExtension
                        ? (SyntaxNode)((ConstantExpression)genericMethodArgInfo.Candidate.Arguments[genericMethodArgInfo.ArgumentIndex - 1]).Value
                        : (SyntaxNode)((ConstantExpression)genericMethodArgInfo.Candidate.Arguments[genericMethodArgInfo.ArgumentIndex]).Value;
                    // The return type depends on the lambda body, evaluated later
                    genericMethodArgInfo.DelegateTypes.Add(type);
                    genericMethodArgInfo.ConstantNodes.Add(node);
                    continue;
                }

                if (argType.IsArray && index == 0) {
                    var elementType = argType.GetElementType();
                    genericMethodArgInfo.InferredType = elementType;
                    return;
                }

                // This is position-based: a non-generic argument type yields no type arguments and
                // leaves the parameter unresolved here.
                var genericType = argType.GetGenericArguments();
                if (index < genericType.Length) {
                    genericMethodArgInfo.InferredType = genericType[index];
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Resolves type parameters that wait on lambda return types by repeated passes. Each pass
    /// types every queued lambda whose Func input types are known and takes its ReturnType; passes
    /// repeat while any pass resolves something. For Select&lt;TSource, TResult&gt; on a
    /// List&lt;int&gt;, TSource is already int, so the lambda is built against the Func parameter
    /// of Select&lt;int, object&gt;.
    /// </summary>
    internal static void InferAllTypeArguments(List<GenericInferenceState> genericMethodArgInfo) {
        // Any exception, such as MakeGenericMethod rejecting object for a constrained type
        // parameter, ends inference silently. Unresolved entries stay null, so
        // MakeGenericCandidate drops the method.
        try {
            var found = true;
            while (found) {
                found = false;
                foreach (var item in genericMethodArgInfo.Where(x => x.InferredType == null && x.ConstantNodes.Count > 0)) {
                    for (var index = 0; index < item.ConstantNodes.Count; index++) {
                        var node = item.ConstantNodes[index];
                        var genericArgumentTypes = item.DelegateTypes[index].GetGenericArguments();
                        var canEvaluate = true;
                        // Every Func type argument except the last, which is the result, must
                        // already be resolved before the lambda can be typed.
                        for (var i = 0; i < genericArgumentTypes.Length - 1; i++) {
                            var genericArgumentType = genericArgumentTypes[i];
                            if (genericMethodArgInfo.Exists(x => x.ParameterName == genericArgumentType.Name && x.InferredType == null)) {
                                // still some dependency not resolved, let them do it - later
                                canEvaluate = false;
                            }
                        }

                        if (!canEvaluate) {
                            continue;
                        }

                        // Unresolved type parameters are filled with object only to build a closed
                        // method for typing the lambda. The lambda is typed against the parameter
                        // whose delegate type queued it.
                        var genericArguments = genericMethodArgInfo.Select(x => x.InferredType ?? typeof(object)).ToArray();
                        var method = item.Candidate.Method.MakeGenericMethod(genericArguments);
                        // The parameter is found in the open method by exact delegate type, and
                        // the same position is used on the closed method. If two parameters share
                        // that delegate type, the first is used.
                        var parameter = method.GetParameters()[Array.FindIndex(item.Candidate.Method.GetParameters(), x => x.ParameterType == item.DelegateTypes[index])];
                        var genericLambda = (LambdaExpression)ConstantFolder.BuildParameterLambda(item.Candidate.Scope, node, method, parameter);
                        if (genericLambda != null) {
                            item.InferredType = genericLambda.ReturnType;
                            // One typed lambda is enough to fix this type parameter.
                            break;
                        }
                    }

                    if (item.InferredType != null) {
                        found = true;
                    }
                }
            }
        }
        catch (Exception) {
        }
    }
}
