internal static partial class ConstantFolder {
    /// <summary>
    /// Runs BuildExpression on the node for its effect on the scope, discards that call's return
    /// value, and returns whatever the scope's CreateBody produces.
    /// </summary>
    internal static System.Linq.Expressions.Expression CreateExpressionBody(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Linq.Expressions.Expression expression = null, bool flag = false) {
        BuildExpression(scope, node, null, true);
        return scope.CreateBody(false, null);
    }

    /// <summary>
    /// Thin wrapper over ResolveTypeCore with no name builder and resolveFully off, so resolution
    /// stops at the first argument that yields a type; index reports where it stopped.
    /// </summary>
    internal static System.Type ResolveTypeOrThrow(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, out int index) {
        System.Type type = ResolveTypeCore(scope, node, null, out index, false);
        // A null type means nothing in the node resolved, so this throws an eval exception tied to
        // the node instead of returning null to the caller.
        if (type == null) {
            throw ErrorMessages.CreateEvalException("Oops! The type could not be found. Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
        }
        return type;
    }

    /// <summary>
    /// Resolves a type operand, such as a generic type argument, and checks that the node is used
    /// only as a type; with resolveFully set, every trailing argument must have been consumed.
    /// </summary>
    internal static System.Type ResolveTypeNode(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, bool resolveFully) {
        // Parent is cleared first so a value from an earlier pass cannot remain; it is set again
        // below only when the conditions hold.
        node.Parent = null;
        int index;
        System.Type type = ResolveTypeCore(scope, node, null, out index, resolveFully);
        // A type operand may not have a left-hand expression; such a node is rejected, and the
        // error points at that expression.
        if (node.Expression != null) {
            throw ErrorMessages.CreateEvalException("Oops! The expression cannot have a left expression.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node.Expression);
        }
        // With resolveFully the loop in ResolveTypeCore normally runs to the end, so an index
        // short of the last argument means arguments were left over.
        if (resolveFully && node.Body != null && node.Body.Arguments != null && index + 1 < node.Body.Arguments.Count) {
            throw ErrorMessages.CreateEvalException("Oops! All expression at the right must be resolved.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node.Body);
        }
        // When index is between 1 and the argument count, Parent is pointed at the argument just
        // before that position, unless it is a generic type list or a generic method access.
        if (node.Body != null && node.Body.Arguments != null && index <= node.Body.Arguments.Count && index >= 1) {
            Z.Expressions.CodeAnalysis.SyntaxNode previous = node.Body.Arguments[index - 1];
            if (previous.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression && previous.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression) {
                node.Parent = previous;
            }
        }
        return type;
    }

    /// <summary>
    /// Maps keyword nodes straight to CLR types, looks up literal names through the scope, unwraps
    /// a single-item group, and for a UnaryContainer walks the dotted chain in Body.Arguments.
    /// Index returns the position of the last consumed argument; any other node kind throws.
    /// </summary>
    internal static System.Type ResolveTypeCore(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Text.StringBuilder nameBuilder, out int index, bool resolveFully) {
        System.Type type = null;
        // -1 means no body argument was consumed; the keyword and Literal cases leave it at that
        // value.
        index = -1;
        switch (node.Kind) {
        case Z.Expressions.CodeAnalysis.SyntaxKind.BoolKeyword:
            type = typeof(bool);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.ByteKeyword:
            type = typeof(byte);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.CharKeyword:
            type = typeof(char);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.DecimalKeyword:
            type = typeof(decimal);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.DoubleKeyword:
            type = typeof(double);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.FloatKeyword:
            type = typeof(float);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.IntKeyword:
            type = typeof(int);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.LongKeyword:
            type = typeof(long);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.ObjectKeyword:
            type = typeof(object);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.SByteKeyword:
            type = typeof(sbyte);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.ShortKeyword:
            type = typeof(short);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.StringKeyword:
            type = typeof(string);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.UIntKeyword:
            type = typeof(uint);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.ULongKeyword:
            type = typeof(ulong);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.UShortKeyword:
            type = typeof(ushort);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.VoidKeyword:
            type = typeof(void);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.Literal:
            if (nameBuilder != null) {
                nameBuilder.Append(node.Token.Value);
            }
            // The literal's text is recorded in the builder first so that, if the lookup fails,
            // later segments can extend it into a longer namespace path.
            scope.TryResolveType(node.Token.Value, out type);
            // "dynamic" becomes object only when the scope finds no type by that name.
            if (type == null && node.Token.Value == "dynamic") {
                type = typeof(object);
            }
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.GroupContainer:
            // A parenthesized type must wrap exactly one node; the result and index come from that
            // inner node.
            if (node.Arguments.Count != 1) {
                throw ErrorMessages.CreateEvalException("Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
            }
            type = ResolveTypeCore(scope, node.Arguments[0], nameBuilder, out index, resolveFully);
            break;
        case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryContainer:
            {
                // Any builder passed in is replaced, so the dotted name always starts from this
                // container's own Target text.
                nameBuilder = new System.Text.StringBuilder();
                type = ResolveTypeCore(scope, node.Target, nameBuilder, out index, resolveFully);
                System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> arguments = node.Body != null ? node.Body.Arguments : null;

                // A non-generic type followed by a generic argument list is discarded so the loop
                // can rebuild the name with its arity suffix. For example, "int?" skips this check
                // because arguments[0] is a nullable marker.
                if (type != null && !type.IsGenericType && arguments != null && index + 1 < arguments.Count && arguments[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression) {
                    type = null;
                }

                // The loop runs when the target alone did not resolve, or when resolveFully asks
                // for the whole chain. In the second case, the builder restarts from
                // type.FullName, and the text as written is kept in outerBuilder for a fallback
                // lookup.
                if ((type == null || resolveFully) && arguments != null) {
                    bool hasOuterName = false;
                    System.Text.StringBuilder outerBuilder = null;
                    if (type != null) {
                        outerBuilder = nameBuilder;
                        hasOuterName = true;
                        nameBuilder = new System.Text.StringBuilder(type.FullName);
                    }
                    index = 0;
                    while (index < arguments.Count) {
                        Z.Expressions.CodeAnalysis.SyntaxNode argument = arguments[index];
                        switch (argument.Kind) {
                        case Z.Expressions.CodeAnalysis.SyntaxKind.SimpleMemberAccessExpression:
                        case Z.Expressions.CodeAnalysis.SyntaxKind.MethodAccessExpression:
                            // The separator is "+" once a type is known, as in reflection's
                            // nested-type names like Outer+Inner, and "." while the name is still
                            // a namespace path.
                            nameBuilder.Append(type != null ? "+" : ".");
                            nameBuilder.Append(argument.Target.Token.Value);
                            scope.TryResolveType(nameBuilder.ToString(), out type);
                            break;
                        case Z.Expressions.CodeAnalysis.SyntaxKind.NullableTypeExpression:
                            type = typeof(System.Nullable<>).MakeGenericType(new System.Type[]{type});
                            break;
                        case Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression:
                            {
                                nameBuilder.Append(type != null ? "+" : ".");
                                nameBuilder.Append(argument.Target.Token.Value);
                                System.Collections.Generic.List<System.Type> methodTypeArguments = new System.Collections.Generic.List<System.Type>();
                                bool allMethodTypesResolved = true;
                                foreach (Z.Expressions.CodeAnalysis.SyntaxNode typeArgument in argument.Arguments) {
                                    // A null type argument, as in an open form like List<>, is
                                    // stored as a placeholder, and MakeGenericType is then
                                    // skipped, so the generic definition itself is returned.
                                    if (typeArgument == null) {
                                        allMethodTypesResolved = false;
                                        methodTypeArguments.Add(null);
                                    } else {
                                        methodTypeArguments.Add(ResolveTypeNode(scope, typeArgument, resolveFully));
                                    }
                                }
                                // The name gets a reflection-style arity suffix. For example,
                                // "System.Collections.Generic.List" with one argument becomes
                                // "System.Collections.Generic.List`1" before lookup.
                                nameBuilder.Append("`" + methodTypeArguments.Count.ToString());
                                if (scope.TryResolveType(nameBuilder.ToString(), out type) && allMethodTypesResolved) {
                                    type = type.MakeGenericType(methodTypeArguments.ToArray());
                                }
                                break;
                            }
                        case Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression:
                            {
                                System.Collections.Generic.List<System.Type> typeArguments = new System.Collections.Generic.List<System.Type>();
                                bool allTypesResolved = true;
                                // Type arguments are resolved recursively through ResolveTypeNode,
                                // so each one is checked for stray left expressions and, under
                                // resolveFully, for unconsumed trailing arguments.
                                foreach (Z.Expressions.CodeAnalysis.SyntaxNode typeArgument in argument.Condition.Arguments) {
                                    if (typeArgument == null) {
                                        allTypesResolved = false;
                                        typeArguments.Add(null);
                                    } else {
                                        typeArguments.Add(ResolveTypeNode(scope, typeArgument, resolveFully));
                                    }
                                }
                                nameBuilder.Append("`" + typeArguments.Count.ToString());
                                if (scope.TryResolveType(nameBuilder.ToString(), out type) && allTypesResolved) {
                                    type = type.MakeGenericType(typeArguments.ToArray());
                                }
                                // When the FullName-based name fails, the lookup is retried using
                                // the target name as written plus the arity; on success, that
                                // builder becomes the current name.
                                if (type == null && hasOuterName) {
                                    outerBuilder.Append("`" + typeArguments.Count.ToString());
                                    if (scope.TryResolveType(outerBuilder.ToString(), out type) && allTypesResolved) {
                                        nameBuilder = outerBuilder;
                                        type = type.MakeGenericType(typeArguments.ToArray());
                                    }
                                }
                                break;
                            }
                        case Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression:
                            // One or no index entries mean a vector T[]; MakeArrayType(1) would
                            // instead give a rank-1 multidimensional array, so rank is passed only
                            // from 2 upward, for example 2 for T[,].
                            if (argument.Condition.Arguments.Count < 2) {
                                type = type.MakeArrayType();
                            } else {
                                int rank = argument.Condition.Arguments.Count;
                                type = type.MakeArrayType(rank);
                            }
                            break;
                        }
                        // Without resolveFully, the walk stops at the first argument that yields a
                        // type and leaves index on it; later arguments are left for the caller to
                        // treat as member access.
                        if (type != null && !resolveFully) {
                            break;
                        }
                        index = index + 1;
                    }
                }

                // A nullable marker right after the consumed argument is folded into the type. For
                // "int?", index goes from -1 to 0 and the result is Nullable<int>.
                if (arguments != null && index + 1 < arguments.Count && arguments[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.NullableTypeExpression) {
                    type = typeof(System.Nullable<>).MakeGenericType(new System.Type[]{type});
                    index = index + 1;
                }
                // A trailing index access right after it likewise turns the type into a
                // single-dimension array and advances index past it.
                if (arguments != null && index + 1 < arguments.Count && arguments[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression) {
                    type = type.MakeArrayType();
                    index = index + 1;
                }
                break;
            }
        default:
            throw ErrorMessages.CreateEvalException("Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
        }
        return type;
    }
}
