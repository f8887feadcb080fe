/*
 * Builds a System.Linq.Expressions tree for a parsed object-creation node. The result is a
 * constructor call with an optional object, dictionary or collection initializer, an array
 * creation, an anonymous-type object or an ExpandoObject. CreateNewExpression reads the type node,
 * argument list and initializer off the node, resolves the type, and then branches on which of
 * them are present and on the argument list's kind. When the type has public constructors, the
 * call is chosen by overload resolution over them and checked with ValidateSafeMember. Initializer
 * values are built with BuildExpression or the context's BuildEntry, BuildItem and BuildElement
 * callbacks, and are wrapped in Expression.Convert in most paths where their type differs from the
 * member, Add parameter or array element type they feed.
 */
using System.Linq;

internal static partial class ConstantFolder {
    internal static System.Linq.Expressions.Expression CreateNewExpression(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node) {
        // applicableMember is reused while filling the candidate list; constructor holds the
        // chosen constructor for the initializer paths and for the final New call.
        Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember applicableMember = default; System.Reflection.ConstructorInfo constructor = default;
        // The context carries the scope into the BuildEntry, BuildItem and BuildElement callbacks
        // used by the initializer paths, and into the array bounds builder.
        ConstantFolder.ExpressionContext context = new ConstantFolder.ExpressionContext();
        context.Scope = scope;
        System.Linq.Expressions.Expression ex = null;
        // A node without a type part, as in new { ... } or new[] { ... }, leaves type null; later
        // branches use that null to choose an anonymous object, an ExpandoObject or an array typed
        // by its first element.
        System.Type type = node.Body == null ? null : ResolveTypeNode(context.Scope, node.Body, true);
        // The node's Target holds the initializer and its Condition holds the argument list; both
        // are read here, before node may be replaced below.
        Z.Expressions.CodeAnalysis.SyntaxNode initializer = node.Target; Z.Expressions.CodeAnalysis.SyntaxNode argumentList = node.Condition;
        // "new T { ... }" with a known type is "new T() { ... }": an empty argument list sends it
        // through the constructor path below, which handles every initializer shape.
        if (argumentList == null && type != null && initializer != null) { argumentList = new Z.Expressions.CodeAnalysis.SyntaxNode(Z.Expressions.CodeAnalysis.SyntaxKind.GroupContainer, new System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode>()); }
        // When the type node has a parent, that parent replaces node. From here on node is only
        // passed to overload selection, GetApplicableParameters, ValidateSafeMember, error
        // messages and the anonymous-type builder, since the initializer and argument list were
        // already taken.
        if (node.Body != null) {
            if (node.Body.Parent != null) {
                node = node.Body.Parent;
            }
        }
        if (argumentList != null) {
            // A parenthesized argument list, including the empty one made above, leads to a
            // constructor call, and every path inside this block ends in a return or a throw.
            if (argumentList.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.GroupContainer || argumentList.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.GroupParameterContainer) {
                // GetParameterInfos builds the arguments; extraArguments stays null unless the
                // anonymous-type branch below fills it.
                System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo> parameters = GetParameterInfos(context.Scope, argumentList); System.Collections.Generic.List<System.Linq.Expressions.Expression> extraArguments = null;
                // Without a resolved type no constructor can be searched, so the error names the
                // type text when the node had one and stays generic otherwise.
                if (type == null) {
                    if (node.Body != null) {
                        throw ErrorMessages.CreateErrorWithContext("Oops! This '{0}' type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister", node.Body);
                    }
                    throw ErrorMessages.CreateErrorWithContext("Oops! The type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister", node);
                }
                // GetConstructors with no flags returns the public instance constructors; each
                // becomes a candidate bound to the current scope for overload resolution.
                System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> candidates = new System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>(); System.Reflection.ConstructorInfo[] constructors = type.GetConstructors();
                for (int i = 0; i < constructors.Length; i++) {
                    System.Reflection.ConstructorInfo candidate = constructors[i];
                    applicableMember = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember() { Member = candidate, Method = candidate, Property = null, Scope = context.Scope, };
                    candidates.Add(applicableMember);
                }
                // A primitive type such as int with no public constructors and no arguments is
                // created through Activator.CreateInstance(Type); that call expression is typed
                // object, as this overload returns object.
                if (candidates.Count == 0) {
                    if (parameters.Count == 0) {
                        if (type.IsPrimitive) {
                            System.Reflection.MethodInfo createInstanceMethod = typeof(System.Activator).GetMethod("CreateInstance", new System.Type[] {typeof(System.Type)}, null);
                            ex = System.Linq.Expressions.Expression.Call(null, createInstanceMethod, new System.Linq.Expressions.Expression[] {System.Linq.Expressions.Expression.Constant(type)});
                            return ex;
                        }}}
                // SelectBestMember ranks the candidates against the argument list;
                // bestMember.Method is then taken as the constructor, and bestMember.IsAmbiguous
                // is read again on the dynamic path.
                Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember bestMember = ApplicableMemberResolver.SelectBestMember(context.Scope, null, type, null, parameters, node, candidates, true);
                constructor = (System.Reflection.ConstructorInfo)bestMember.Method;
                // ValidateSafeMember receives the chosen constructor, which the next line allows
                // to be null, before any branch below builds an expression from it.
                ValidateSafeMember(context.Scope, constructor, node);
                // A compiler-generated anonymous type (name starting with <>f__AnonymousType) with
                // no matched constructor and no arguments has its single constructor fed the
                // initializer values, matched to its parameters by name.
                if (constructor == null && type.Name.StartsWith("<>f__AnonymousType") && parameters.Count == 0) {
                    System.Reflection.ConstructorInfo[] anonymousConstructors = type.GetConstructors(); Z.Expressions.CodeAnalysis.SyntaxNode anonymousInitializer = initializer;
                    if (anonymousConstructors.Length == 1) {
                        constructor = anonymousConstructors[0]; System.Reflection.ParameterInfo[] constructorParameters = constructor.GetParameters();
                        // The assignments are the children of a comma container, or the
                        // initializer's own arguments when there is only one.
                        System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> assignments = anonymousInitializer.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? anonymousInitializer.Arguments[0].Arguments : anonymousInitializer.Arguments;
                        // Values are keyed by the text of the name node, so a repeated name makes
                        // Dictionary.Add throw.
                        System.Collections.Generic.Dictionary<string, System.Linq.Expressions.Expression> valuesByName = new System.Collections.Generic.Dictionary<string, System.Linq.Expressions.Expression>();
                        foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in assignments) {
                            Z.Expressions.CodeAnalysis.SyntaxNode nameNode = assignment.Operand.Expression; Z.Expressions.CodeAnalysis.SyntaxNode valueNode = assignment.Operand.Body;
                            System.Linq.Expressions.Expression value = BuildExpression(context.Scope, valueNode, null, false);
                            valuesByName.Add(nameNode.ToString(), value);
                        }
                        System.Collections.Generic.List<System.Linq.Expressions.Expression> orderedValues = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                        // Values are placed in constructor parameter order: for new { B = 2, A = 1
                        // } and a constructor (A, B), the list becomes [1, 2].
                        for (int i = 0; i < constructorParameters.Length; i++) {
                            System.Reflection.ParameterInfo parameter = constructorParameters[i]; System.Linq.Expressions.Expression parameterValue;
                            valuesByName.TryGetValue(parameter.Name, out parameterValue);
                            orderedValues.Add(parameterValue);
                        }
                        // These values are appended after the applicable parameters in the New
                        // call near the end of this block.
                        extraArguments = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                        extraArguments.AddRange(orderedValues);
                    }
                } else if (initializer != null) {
                    Z.Expressions.CodeAnalysis.SyntaxNode initializerNode = initializer; if (initializerNode.Arguments.Count > 0) {
                        // newExpression is the base of every initializer shape below, and its Type
                        // is where members and Add methods are looked up.
                        System.Linq.Expressions.NewExpression newExpression = System.Linq.Expressions.Expression.New(constructor, bestMember.GetApplicableParameters(node));
                        // An object initializer is a lone EqualsExpression or a comma container
                        // whose first child is a BinaryContainer; for new P(1) { A = 2, B = 3 }
                        // the comma container's two assignments become two member bindings.
                        if (initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression || (initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer && initializerNode.Arguments[0].Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer)) {
                            System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> assignmentNodes = initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? initializerNode.Arguments[0].Arguments : initializerNode.Arguments; System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment> bindings = new System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment>();
                            foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in assignmentNodes) {
                                // An assignment missing its member node or its value stops the
                                // build with an error that quotes the whole new-expression.
                                if ((assignment == null ? null : assignment.Operand == null ? null : assignment.Operand.Expression) == null || assignment.Operand.Body == null) {
                                    throw ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                                }
                                Z.Expressions.CodeAnalysis.SyntaxNode memberNode = assignment.Operand.Expression; Z.Expressions.CodeAnalysis.SyntaxNode valueNode = assignment.Operand.Body;
                                // The member is looked up by name, public property first, then
                                // public field.
                                System.Reflection.MemberInfo member = newExpression.Type.GetProperty(memberNode.Token.Value); if (member == null) { member = newExpression.Type.GetField(memberNode.Token.Value); }
                                System.Linq.Expressions.Expression value = BuildExpression(context.Scope, valueNode, null, false); ErrorMessages.RequireExpression(value, valueNode);
                                // A value whose type differs from the member's is wrapped in
                                // Convert, so A = 1 for a long property binds Convert(1, long).
                                if (TypeReflectionExtensions.GetMemberType(member) != value.Type) { value = System.Linq.Expressions.Expression.Convert(value, TypeReflectionExtensions.GetMemberType(member)); }
                                System.Linq.Expressions.MemberAssignment binding = System.Linq.Expressions.Expression.Bind(member, value);
                                bindings.Add(binding);
                            }
                            return System.Linq.Expressions.Expression.MemberInit(newExpression, bindings);
                        }
                        // A lone BinaryContainer holding a SimpleAssignmentExpression is bound the
                        // same way, as a list of one member assignment.
                        if (initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer && initializerNode.Arguments[0].Operand.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.SimpleAssignmentExpression) {
                            System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> singleAssignment = new System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode>(); singleAssignment.Add(initializerNode.Arguments[0]); System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment> singleBindings = new System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment>();
                            foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in singleAssignment) {
                                if ((assignment == null ? null : assignment.Operand == null ? null : assignment.Operand.Expression) == null || assignment.Operand.Body == null) {
                                    throw ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                                }
                                Z.Expressions.CodeAnalysis.SyntaxNode memberNode = assignment.Operand.Expression; Z.Expressions.CodeAnalysis.SyntaxNode valueNode = assignment.Operand.Body;
                                System.Reflection.MemberInfo member = newExpression.Type.GetProperty(memberNode.Token.Value); if (member == null) { member = newExpression.Type.GetField(memberNode.Token.Value); }
                                System.Linq.Expressions.Expression value = BuildExpression(context.Scope, valueNode, null, false); ErrorMessages.RequireExpression(value, valueNode);
                                if (TypeReflectionExtensions.GetMemberType(member) != value.Type) { value = System.Linq.Expressions.Expression.Convert(value, TypeReflectionExtensions.GetMemberType(member)); }
                                System.Linq.Expressions.MemberAssignment binding = System.Linq.Expressions.Expression.Bind(member, value);
                                singleBindings.Add(binding);
                            }
                            return System.Linq.Expressions.Expression.MemberInit(newExpression, singleBindings);
                        }
                        // Entered for one initializer argument that is either a list whose
                        // children all pass HasCommaContainerChild, or a body (a body expression,
                        // or the anonymous body the parser makes of a brace in an initializer)
                        // with at least one comma container among its target arguments; this is
                        // the shape of { { k, v }, { k, v } } and of a lone { { k, v } }.
                        if (initializerNode.Arguments.Count == 1 && (initializerNode.Arguments[0].Arguments != null && initializerNode.Arguments[0].Arguments.All(ConstantFolder.NewExpressionLambdas.Instance.HasCommaContainerChild) || ((initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BodyExpression || initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.AnonymousBodyContainer) && initializerNode.Arguments[0].Target != null && initializerNode.Arguments[0].Target.Arguments != null && initializerNode.Arguments[0].Target.Arguments.Any(ConstantFolder.NewExpressionLambdas.Instance.IsCommaContainerNode)))) {
                            // Dictionary-like types qualify here: generic with two type arguments
                            // and assignable to ICollection<KeyValuePair<T0, T1>> built from those
                            // same arguments, as Dictionary<string, int> is.
                            if (type.IsGenericType && type.GetGenericArguments().Length == 2 && typeof(System.Collections.Generic.ICollection<>).MakeGenericType(typeof(System.Collections.Generic.KeyValuePair<,>).MakeGenericType(type.GetGenericArguments()[0], type.GetGenericArguments()[1])).IsAssignableFrom(type)) {
                                // The public method named Add is the ElementInit target for every
                                // entry; without one no ListInit can be made.
                                System.Reflection.MethodInfo addMethod = type.GetMethod("Add"); if (addMethod == null) {
                                    throw new System.Exception(string.Format("Oops! The type '{0}' doesn't contains the method Add which is required for a ListInit expression.", type.FullName));
                                }
                                System.Collections.Generic.List<System.Linq.Expressions.Expression> entries = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                                // A body argument without children is one entry; otherwise each
                                // child is one entry, and BuildEntry builds each.
                                if (initializerNode.Arguments[0].Arguments == null) {
                                    entries.Add(context.BuildEntry(initializerNode.Arguments[0]));
                                } else {
                                    entries = initializerNode.Arguments[0].Arguments.Select(context.BuildEntry).ToList();
                                }
                                System.Collections.Generic.List<System.Linq.Expressions.ElementInit> elementInits = new System.Collections.Generic.List<System.Linq.Expressions.ElementInit>();
                                foreach (System.Linq.Expressions.Expression entry in entries) {
                                    // Each entry is cast to BlockExpression, whose expressions are
                                    // the Add arguments in order; one whose type differs from the
                                    // Add parameter at the same position is converted, so { "a", 1
                                    // } into a Dictionary<string, long> passes Convert(1, long).
                                    System.Collections.Generic.List<System.Linq.Expressions.Expression> arguments = ((System.Linq.Expressions.BlockExpression)entry).Expressions.ToList();
                                    for (int j = 0; j < arguments.Count; j++) {
                                        if (arguments[j].Type != addMethod.GetParameters()[j].ParameterType) {
                                            arguments[j] = System.Linq.Expressions.Expression.Convert(arguments[j], addMethod.GetParameters()[j].ParameterType);
                                        }}
                                    elementInits.Add(System.Linq.Expressions.Expression.ElementInit(addMethod, arguments));
                                }
                                return System.Linq.Expressions.Expression.ListInit(newExpression, elementInits);
                            }}
                        // Any other initializer is a collection initializer, and BuildItem builds
                        // each of its top-level arguments.
                        System.Collections.Generic.List<System.Linq.Expressions.Expression> items = initializerNode.Arguments.Select(context.BuildItem).ToList();
                        // A single block item means the braces grouped all elements, so its inner
                        // expressions become the elements.
                        if (items.Count == 1) {
                            if (items[0] is System.Linq.Expressions.BlockExpression) {
                                // The element type is known only when exactly one method passes
                                // IsAddMethod and it takes one parameter; otherwise no item is
                                // converted.
                                ConstantFolder.ElementAddContext elementContext = new ConstantFolder.ElementAddContext() { ElementType = null, }; System.Collections.Generic.List<System.Reflection.MethodInfo> addMethods = newExpression.Type.GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Where(ConstantFolder.NewExpressionLambdas.Instance.IsAddMethod).ToList();
                                if (addMethods.Count == 1) {
                                    System.Reflection.ParameterInfo[] addParameters = addMethods.First().GetParameters();
                                    if (addParameters.Length == 1) {
                                        elementContext.ElementType = addParameters.First().ParameterType;
                                    }}
                                System.Collections.Generic.List<System.Linq.Expressions.Expression> elements = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                                foreach (System.Linq.Expressions.Expression item in ((System.Linq.Expressions.BlockExpression)items[0]).Expressions) {
                                    if (item is System.Linq.Expressions.BlockExpression) {
                                        if (((System.Linq.Expressions.BlockExpression)item).Expressions != null) {
                                            // A nested block of constants is flattened into the
                                            // element list. It is converted element by element
                                            // only when an element type is known and at least one
                                            // value passes DiffersFromElementType; otherwise the
                                            // constants are added unchanged.
                                            if (((System.Linq.Expressions.BlockExpression)item).Expressions.All(ConstantFolder.NewExpressionLambdas.Instance.IsConstantExpression)) {
                                                if (elementContext.ElementType != null) {
                                                    if (((System.Linq.Expressions.BlockExpression)item).Expressions.Any(elementContext.DiffersFromElementType)) {
                                                        foreach (System.Linq.Expressions.Expression value in ((System.Linq.Expressions.BlockExpression)item).Expressions) {
                                                            if (value.Type != elementContext.ElementType) {
                                                                elements.Add(System.Linq.Expressions.Expression.Convert(value, elementContext.ElementType));
                                                            } else {
                                                                elements.Add(value);
                                                            }}
                                                        continue; }}
                                                elements.AddRange(((System.Linq.Expressions.BlockExpression)item).Expressions); continue; }}}
                                    // Any other item is converted when an element type is known
                                    // and differs: with a sole Add taking long, the constant 1
                                    // becomes Convert(1, long).
                                    if (elementContext.ElementType != null) {
                                        if (item.Type != elementContext.ElementType) {
                                            elements.Add(System.Linq.Expressions.Expression.Convert(item, elementContext.ElementType)); continue; }}
                                    elements.Add(item);
                                }
                                // Expression.ListInit with plain expressions finds the Add method
                                // on its own, so the elements are converted beforehand to match
                                // it.
                                return System.Linq.Expressions.Expression.ListInit(newExpression, elements);
                            }}
                        // With several items, the element type comes from the methods passing
                        // IsAddMethodInfo, under the same one-method, one-parameter rule, and each
                        // item of another type is converted.
                        System.Collections.Generic.List<System.Reflection.MethodInfo> addMethodInfos = newExpression.Type.GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Where(ConstantFolder.NewExpressionLambdas.Instance.IsAddMethodInfo).ToList();
                        System.Collections.Generic.List<System.Linq.Expressions.Expression> convertedItems = new System.Collections.Generic.List<System.Linq.Expressions.Expression>(); System.Type elementType = null;
                        if (addMethodInfos.Count == 1) {
                            System.Reflection.ParameterInfo[] addParameterInfos = addMethodInfos.First().GetParameters();
                            if (addParameterInfos.Length == 1) {
                                elementType = addParameterInfos.First().ParameterType;
                            }}
                        foreach (System.Linq.Expressions.Expression item in items) {
                            if (elementType != null) {
                                if (item.Type != elementType) {
                                    convertedItems.Add(System.Linq.Expressions.Expression.Convert(item, elementType)); continue; }}
                            convertedItems.Add(item);
                        }
                        return System.Linq.Expressions.Expression.ListInit(newExpression, convertedItems);
                    }
                } else if (!context.Scope.outermostScope.DisableDynamicResolution) {
                    if (constructor == null || bestMember.IsAmbiguous) {
                        // The dynamic path needs no constructor to exist at compile time, and is
                        // also used when the constructor was only picked by casting an object
                        // argument; it is taken only when some argument passes ValueIsObject.
                        // Every argument is boxed to object and passed as one object array to the
                        // generic DynamicConstructor closed over the target type, so the choice
                        // of constructor happens at run time.
                        if (parameters.Any(ConstantFolder.NewExpressionLambdas.Instance.ValueIsObject)) {
                            System.Reflection.MethodInfo dynamicConstructor = typeof(ConstantFolder).GetMethod("DynamicConstructor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).MakeGenericMethod(type);
                            // The argument values are collected in argument order and made
                            // object-typed so they fit one object array.
                            System.Collections.Generic.List<System.Linq.Expressions.Expression> argumentValues = parameters.Select(ConstantFolder.NewExpressionLambdas.Instance.GetValue).ToList();
                            argumentValues = argumentValues.Select(ConstantFolder.NewExpressionLambdas.Instance.ToObjectExpression).ToList();
                            System.Linq.Expressions.NewArrayExpression argumentArray = System.Linq.Expressions.Expression.NewArrayInit(typeof(object), argumentValues);
                            return System.Linq.Expressions.Expression.Call(dynamicConstructor, argumentArray);
                        }}}
                // Values from the anonymous-type branch follow the applicable parameters in the
                // constructor call.
                if (extraArguments != null) {
                    ex = System.Linq.Expressions.Expression.New(constructor, bestMember.GetApplicableParameters(node).Concat(extraArguments));
                    return ex;
                }
                // Otherwise the constructor is called with the argument expressions that
                // GetApplicableParameters returns for it.
                ex = System.Linq.Expressions.Expression.New(constructor, bestMember.GetApplicableParameters(node));
                return ex;
            }
        }
        // An array container creates an array: with an initializer its elements are listed,
        // without one its argument list gives the bounds.
        if (argumentList != null && argumentList.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.GroupArrayContainer) {
            if (initializer != null) {
                if (initializer.Arguments != null) {
                    // The elements are the children of the first initializer argument, or that
                    // argument alone when it has none.
                    System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> elementNodes = initializer.Arguments[0].Arguments ?? new System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode>() { initializer.Arguments[0], }; System.Collections.Generic.List<System.Linq.Expressions.Expression> elements = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                    foreach (Z.Expressions.CodeAnalysis.SyntaxNode elementNode in elementNodes) {
                        if (elementNode.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer) {
                            // Lambda elements are built as delegates of type, which is also the
                            // element type passed to NewArrayInit below.
                            if (elementNode.Operand.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.SimpleLambdaExpression) {
                                System.Linq.Expressions.Expression lambda = BuildDelegateLambda(context.Scope, type, elementNode.Operand, ConversionKind.None, false); elements.Add(lambda);
                            } else if (elementNode.Operand.Expression.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Number && elementNode.Operand.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Number && elementNode.Operand.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.RangeArrayExpression) {
                                // Both ends are built as constant expressions and their values
                                // unboxed as int.
                                int start = (int)((System.Linq.Expressions.ConstantExpression)BuildExpression(context.Scope, elementNode.Operand.Expression, null, false)).Value; int end = (int)((System.Linq.Expressions.ConstantExpression)BuildExpression(context.Scope, elementNode.Operand.Body, null, false)).Value;
                                for (int value = start; value <= end; value++) {
                                    elements.Add(System.Linq.Expressions.Expression.Constant(value));
                                }
                            } else {
                                elements.Add(BuildExpression(context.Scope, elementNode, null, false));
                            }} else {
                            elements.Add(BuildExpression(context.Scope, elementNode, null, false));
                        }}
                    // Without an explicit element type, as in new[] { ... }, the first element's
                    // type is used, so new[] { 1, 2L } gives an int array with 2L converted to
                    // int.
                    if (type == null) {
                        type = elements[0].Type;
                    }
                    for (int k = 0; k < elements.Count; k++) {
                        System.Linq.Expressions.Expression element = elements[k];
                        if (element.Type != type) {
                            // For a string array only char constants change, into one-character
                            // string constants, so new string[] { 'a' } holds "a"; for other
                            // element types a differing element gets Convert.
                            if (type != typeof(string)) {
                                elements[k] = System.Linq.Expressions.Expression.Convert(element, type);
                            } else {
                                if (element is System.Linq.Expressions.ConstantExpression constant) {
                                    if (constant.Type == typeof(char)) {
                                        elements[k] = System.Linq.Expressions.Expression.Constant(constant.Value.ToString()); }}}}}
                    ex = System.Linq.Expressions.Expression.NewArrayInit(type, elements);
                    return ex;
                }}
            // AddBound turns each argument entry into one bound; NewArrayBounds makes a
            // one-dimensional array for one bound and a rectangular array for several, so new
            // int[2, 3] has two bounds.
            ConstantFolder.ArrayBoundsBuilder boundsBuilder = new ConstantFolder.ArrayBoundsBuilder(); boundsBuilder.Context = context; boundsBuilder.Bounds = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
            argumentList.Arguments.ForEach(boundsBuilder.AddBound);
            ex = System.Linq.Expressions.Expression.NewArrayBounds(type, boundsBuilder.Bounds);
        } else if (type == null && initializer.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BodyContainer) {
            System.Collections.Generic.List<System.Tuple<string, System.Linq.Expressions.Expression>> members = new System.Collections.Generic.List<System.Tuple<string, System.Linq.Expressions.Expression>>();
            bool isEmpty = false;
            if (initializer.Arguments.Count == 0) {
                isEmpty = true;
            } else if (initializer.Arguments[0].Arguments == null) {
                if (initializer.Arguments[0].Operand != null) {
                    string name = initializer.Arguments[0].Operand.Expression.Expression != null ? BuildExpression(context.Scope, initializer.Arguments[0].Operand.Expression, null, false).ToString() : initializer.Arguments[0].Operand.Expression.Token.Value;
                    members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(name, BuildExpression(context.Scope, initializer.Arguments[0].Operand.Body, null, false)));
                } else if (initializer.Arguments[0].Body != null) {
                    members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(initializer.Arguments[0].Body.Arguments.Last().Target.Token.Value, BuildExpression(context.Scope, initializer.Arguments[0], null, false)));
                } else {
                    members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(initializer.Arguments[0].Token.Value, BuildExpression(context.Scope, initializer.Arguments[0], null, false)));
                }} else {
                // Several members are the children of the first argument, each in one of the same
                // three forms.
                foreach (Z.Expressions.CodeAnalysis.SyntaxNode memberNode in initializer.Arguments[0].Arguments) {
                    if (memberNode.Operand != null) {
                        string name = memberNode.Operand.Expression.Expression != null ? BuildExpression(context.Scope, memberNode.Operand.Expression, null, false).ToString() : memberNode.Operand.Expression.Token.Value;
                        members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(name, BuildExpression(context.Scope, memberNode.Operand.Body, null, false)));
                    } else if (memberNode.Body != null) {
                        members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(memberNode.Body.Arguments.Last().Target.Token.Value, BuildExpression(context.Scope, memberNode, null, false)));
                    } else {
                        members.Add(new System.Tuple<string, System.Linq.Expressions.Expression>(memberNode.Token.Value, BuildExpression(context.Scope, memberNode, null, false)));
                    }}
            }
            ex = Z.Expressions.CodeCompiler.CSharp.DynamicAnonymousType.CreateExpression(members, node, isEmpty, context.Scope);
        } else if (type == null) {
            type = typeof(System.Dynamic.ExpandoObject);
            System.Reflection.ConstructorInfo expandoConstructor = type.GetConstructor(new System.Type[] {}); ValidateSafeMember(context.Scope, expandoConstructor, node);
            if (initializer != null) {
                // The assignments are read from the initializer's Target when present, and from
                // inside a comma container when the first argument is one.
                Z.Expressions.CodeAnalysis.SyntaxNode expandoInitializer = initializer.Target; if (expandoInitializer == null) { expandoInitializer = initializer; }
                ex = System.Linq.Expressions.Expression.New(expandoConstructor);
                if (expandoInitializer.Arguments.Count > 0 && expandoInitializer.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer) {
                    expandoInitializer = expandoInitializer.Arguments[0];}
                // Each assignment becomes an Add of its name and boxed value on the expando's
                // IDictionary<string, object>.
                System.Reflection.MethodInfo expandoAdd = typeof(System.Collections.Generic.IDictionary<string, object>).GetMethod("Add"); System.Collections.Generic.List<System.Linq.Expressions.ElementInit> expandoMembers = new System.Collections.Generic.List<System.Linq.Expressions.ElementInit>();
                // For each assignment the name is its token text and the value is built by
                // BuildExpression; a repeated name makes the dictionary Add throw when the built
                // expression runs.
                foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in expandoInitializer.Arguments) {
                    string memberName = assignment.Operand.Expression.Token.Value; System.Linq.Expressions.Expression memberValue = BuildExpression(context.Scope, assignment.Operand.Body, null, false);
                    expandoMembers.Add(System.Linq.Expressions.Expression.ElementInit(expandoAdd, System.Linq.Expressions.Expression.Constant(memberName), System.Linq.Expressions.Expression.Convert(memberValue, typeof(object))));
                }
                return System.Linq.Expressions.Expression.ListInit((System.Linq.Expressions.NewExpression)ex, expandoMembers);
            }
            // Without an initializer the result is an empty ExpandoObject, returned at the end.
            ex = System.Linq.Expressions.Expression.New(expandoConstructor);
        } else {
            // A known type with neither a parenthesized nor an array argument list uses the public
            // parameterless constructor, looked up and passed to ValidateSafeMember whether or not
            // one exists.
            System.Reflection.ConstructorInfo defaultConstructor = type.GetConstructor(new System.Type[] {}); ValidateSafeMember(context.Scope, defaultConstructor, node);
            if (defaultConstructor == null) {
                // An anonymous type without such a constructor is built as in the constructor
                // path: its single constructor gets the initializer values ordered by parameter
                // name, and the method returns at once.
                if (type.Name.StartsWith("<>f__AnonymousType")) {
                    System.Reflection.ConstructorInfo[] anonymousConstructors = type.GetConstructors(); Z.Expressions.CodeAnalysis.SyntaxNode anonymousInitializer = initializer;
                    if (anonymousConstructors.Length == 1) {
                        defaultConstructor = anonymousConstructors[0]; System.Reflection.ParameterInfo[] constructorParameters = defaultConstructor.GetParameters();
                        System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> assignments = anonymousInitializer.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? anonymousInitializer.Arguments[0].Arguments : anonymousInitializer.Arguments;
                        System.Collections.Generic.Dictionary<string, System.Linq.Expressions.Expression> valuesByName = new System.Collections.Generic.Dictionary<string, System.Linq.Expressions.Expression>();
                        foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in assignments) {
                            Z.Expressions.CodeAnalysis.SyntaxNode nameNode = assignment.Operand.Expression; Z.Expressions.CodeAnalysis.SyntaxNode valueNode = assignment.Operand.Body;
                            System.Linq.Expressions.Expression value = BuildExpression(context.Scope, valueNode, null, false);
                            valuesByName.Add(nameNode.ToString(), value);
                        }
                        System.Collections.Generic.List<System.Linq.Expressions.Expression> orderedValues = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();
                        for (int i = 0; i < constructorParameters.Length; i++) {
                            System.Reflection.ParameterInfo parameter = constructorParameters[i]; System.Linq.Expressions.Expression parameterValue;
                            valuesByName.TryGetValue(parameter.Name, out parameterValue);
                            orderedValues.Add(parameterValue);}
                        ex = System.Linq.Expressions.Expression.New(defaultConstructor, orderedValues);
                    }
                    return ex;
                }}
            // An object initializer over the parameterless constructor uses the same shapes and
            // the same property-then-field lookup as the constructor path.
            if (initializer != null) {
                Z.Expressions.CodeAnalysis.SyntaxNode initializerNode = initializer;
                if (initializerNode.Arguments.Count > 0) {
                    if (initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression || (initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer && initializerNode.Arguments[0].Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer)) {
                        System.Linq.Expressions.NewExpression newExpression = System.Linq.Expressions.Expression.New(defaultConstructor);
                        System.Collections.Generic.List<Z.Expressions.CodeAnalysis.SyntaxNode> assignmentNodes = initializerNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? initializerNode.Arguments[0].Arguments : initializerNode.Arguments; System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment> bindings = new System.Collections.Generic.List<System.Linq.Expressions.MemberAssignment>();
                        foreach (Z.Expressions.CodeAnalysis.SyntaxNode assignment in assignmentNodes) {
                            Z.Expressions.CodeAnalysis.SyntaxNode memberNode = assignment.Operand.Expression; Z.Expressions.CodeAnalysis.SyntaxNode valueNode = assignment.Operand.Body;
                            System.Reflection.MemberInfo member = newExpression.Type.GetProperty(memberNode.Token.Value); if (member == null) { member = newExpression.Type.GetField(memberNode.Token.Value); }
                            System.Linq.Expressions.Expression value = BuildExpression(context.Scope, valueNode, null, false);
                            // As above, the value is converted to the member's type when the types differ.
                            if (TypeReflectionExtensions.GetMemberType(member) != value.Type) { value = System.Linq.Expressions.Expression.Convert(value, TypeReflectionExtensions.GetMemberType(member)); }
                            System.Linq.Expressions.MemberAssignment binding = System.Linq.Expressions.Expression.Bind(member, value);
                            bindings.Add(binding);
                        }
                        return System.Linq.Expressions.Expression.MemberInit(newExpression, bindings);
                    }}}
            // Otherwise the initializer is a collection initializer: BuildElement builds each
            // argument of its Target, or of the initializer itself, and a single block is unpacked
            // into its expressions; elements reach ListInit without conversion.
            if (initializer != null) {
                Z.Expressions.CodeAnalysis.SyntaxNode collectionNode = initializer.Target; if (collectionNode == null) { collectionNode = initializer; }
                System.Collections.Generic.List<System.Linq.Expressions.Expression> collectionItems = collectionNode.Arguments.Select(context.BuildElement).ToList(); System.Linq.Expressions.NewExpression collectionExpression = System.Linq.Expressions.Expression.New(defaultConstructor);
                if (collectionItems.Count == 1) {
                    if (collectionItems[0] is System.Linq.Expressions.BlockExpression) {
                        return System.Linq.Expressions.Expression.ListInit(collectionExpression, ((System.Linq.Expressions.BlockExpression)collectionItems[0]).Expressions);
                    }}
                return System.Linq.Expressions.Expression.ListInit(collectionExpression, collectionItems);
            }
            // No initializer leaves a plain parameterless constructor call.
            ex = System.Linq.Expressions.Expression.New(defaultConstructor);
        }
        // Array bounds, anonymous objects, an empty ExpandoObject and plain parameterless calls
        // all reach this return.
        return ex;
    }
}
