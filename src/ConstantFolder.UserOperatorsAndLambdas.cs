/*
 * Builds LINQ expression trees for user-defined operator overloads and for lambdas bound to
 * delegate types. The binary and unary builders map the syntax kind to the CLR special operator
 * method name, such as op_Addition or op_Increment. They gather static methods of that name
 * through GetStaticMethodsByName and let OverloadResolver choose one candidate. The result is an
 * Expression.Call to that method, or null so the caller can use another path. The lambda builders
 * create an inline scope and declare one parameter for each non-return delegate type argument,
 * taking each name from the lambda's syntax. They then build the body in that scope and wrap it in
 * Expression.Lambda.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using System;
using Z.Expressions;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeAnalysis;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Resolves a binary operator against static operator methods declared on the left or right
    /// operand type. It returns null when the syntax kind has no mapped operator name, when
    /// resolution finds no candidate, or when the candidate's Stage is neither 1 nor 2; otherwise
    /// it returns a call to the chosen method.
    /// </summary>
    internal static Expression BuildBinaryOperator(ExpressionScope scope, SyntaxNode node, Expression leftExpression, Expression rightExpression)
    {
        // Both operands are checked before their Type is read below.
        ErrorMessages.RequireExpression(leftExpression, node);
        ErrorMessages.RequireExpression(rightExpression, node);

        var leftType = leftExpression.Type;
        var rightType = rightExpression.Type;

        var kind = node.Kind;

        // methods1 stays null for any kind not handled in the switch, and for && or || with
        // differing operand types; both cases end in the early null return.
        List<MethodInfo> methods1 = null;
        List<MethodInfo> methods2 = null;

        bool isBool = false;
        Expression expression = null;

        switch (kind)
        {
            // Logical || and && are looked up as op_BitwiseOr and op_BitwiseAnd. They are only
            // tried when both operands have exactly the same type, and isBool triggers the extra
            // return-type and op_True/op_False check further down.
            case SyntaxKind.LogicalOrExpression:
                if (leftType != rightType) break;
                isBool = true;
                methods1 = GetStaticMethodsByName(scope, leftType, "op_BitwiseOr");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_BitwiseOr");
                break;

            case SyntaxKind.LogicalAndExpression:
                if (leftType != rightType) break;
                isBool = true;
                methods1 = GetStaticMethodsByName(scope, leftType, "op_BitwiseAnd");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_BitwiseAnd");
                break;

            case SyntaxKind.BitwiseOrExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_BitwiseOr");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_BitwiseOr");
                break;

            case SyntaxKind.ExclusiveOrExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_ExclusiveOr");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_ExclusiveOr");
                break;

            case SyntaxKind.BitwiseAndExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_BitwiseAnd");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_BitwiseAnd");
                break;

            case SyntaxKind.EqualsExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Equality");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Equality");
                break;

            case SyntaxKind.NotEqualsExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Inequality");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Inequality");
                break;

            case SyntaxKind.LessThanExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_LessThan");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_LessThan");
                break;

            case SyntaxKind.LessThanOrEqualExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_LessThanOrEqual");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_LessThanOrEqual");
                break;

            case SyntaxKind.GreaterThanExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_GreaterThan");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_GreaterThan");
                break;

            case SyntaxKind.GreaterThanOrEqualExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_GreaterThanOrEqual");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_GreaterThanOrEqual");
                break;

            case SyntaxKind.LeftShiftExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_LeftShift");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_LeftShift");
                break;

            case SyntaxKind.RightShiftExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_RightShift");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_RightShift");
                break;

            case SyntaxKind.AddExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Addition");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Addition");
                break;

            case SyntaxKind.SubtractExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Subtraction");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Subtraction");
                break;

            case SyntaxKind.MultiplyExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Multiply");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Multiply");
                break;

            case SyntaxKind.DivideExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Division");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Division");
                break;

            case SyntaxKind.ModuloExpression:
                methods1 = GetStaticMethodsByName(scope, leftType, "op_Modulus");
                methods2 = GetStaticMethodsByName(scope, rightType, "op_Modulus");
                break;
        }

        // No operator is looked up for the other kinds; the caller's Expression factory is used.
        if (methods1 == null) return null;

        // Union removes duplicates, so when both operands share a type, each operator method is
        // offered once. For example, Money + Money yields the same op_Addition from both lookups,
        // and it becomes a single candidate.
        var arguments = new List<Expression> { leftExpression, rightExpression };
        var members = methods1.Union(methods2);
        var argumentTypes = new List<Type> { leftExpression.Type, rightExpression.Type }.ToArray();
        // CollectApplicableCandidates keeps the methods applicable to the two argument types, and
        // SelectBestCandidate picks one, which can come back flagged as ambiguous or be null.
        var item = OverloadResolver.SelectBestCandidate(OverloadResolver.CollectApplicableCandidates(leftType, null, members.ToArray(), argumentTypes, arguments, scope), argumentTypes, node);

        if (item != null)
        {
            // An ambiguous best candidate is an error rather than a null result, so the caller
            // does not fall back to another path.
            if (item.IsAmbiguous)
            {
                throw ErrorMessages.CreateEvalException("Oops! An ambigious member has been found." +
                                        "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
            }

            if (isBool)
            {
                // For && and ||, a candidate at Stage 1 or 2 is only accepted if its return type
                // equals the operand type and that type declares both op_True and op_False.
                // Otherwise an eval exception naming the type is thrown.
                if ((item.Stage == 1 || item.Stage == 2))
                {
                    if ((leftType != item.Method.ReturnType) ||
                       (!(GetStaticMethodsByName(scope, leftType, "op_True").Any()
                       && GetStaticMethodsByName(scope, leftType, "op_False").Any())))
                    {
                        throw ErrorMessages.CreateEvalException(string.Format("In order to be applicable as a short circuit operator a user-defined logical operator ('{0}.operator |({0}, {0})') must have the same return type and parameter types", leftType.Name),
                            node);
                    }
                }
            }

            if (item.Stage == 1)
            {
                // BuildArgumentList produces the final argument expressions from the resolved
                // candidate, and these replace the raw operands in the static call.
                arguments = OverloadResolver.BuildArgumentList(item);

                expression = Expression.Call(item.Method, arguments);
            }
            else if (item.Stage == 2)
            {
                arguments = OverloadResolver.BuildArgumentList(item);

                expression = Expression.Call(item.Method, arguments);
            }

            return expression;
        }

        return expression;
    }

    /// <summary>
    /// Resolves a unary operator against static operator methods on the operand type. Prefix and
    /// postfix forms look up the same op_Increment or op_Decrement method. When nothing resolves
    /// and the operand is typed object, it can fall back to a run-time call to DynamicUnary.
    /// </summary>
    internal static Expression BuildUnaryOperator(ExpressionScope scope, SyntaxNode node, Expression expression)
    {
        ErrorMessages.RequireExpression(expression, node);

        var type = expression.Type;

        List<MethodInfo> methods = null;

        var kind = node.Kind;

        switch (kind)
        {
            case SyntaxKind.PreIncrementExpression:
                methods = GetStaticMethodsByName(scope, type, "op_Increment");
                break;

            case SyntaxKind.PreDecrementExpression:
                methods = GetStaticMethodsByName(scope, type, "op_Decrement");
                break;

            case SyntaxKind.UnaryPlusExpression:
                methods = GetStaticMethodsByName(scope, type, "op_UnaryPlus");
                break;

            case SyntaxKind.UnaryMinusExpression:
                methods = GetStaticMethodsByName(scope, type, "op_UnaryNegation");
                break;

            case SyntaxKind.LogicalNotExpression:
                methods = GetStaticMethodsByName(scope, type, "op_LogicalNot");
                break;

            case SyntaxKind.BitwiseNotExpression:
                methods = GetStaticMethodsByName(scope, type, "op_OnesComplement");
                break;

            case SyntaxKind.PostDecrementExpression:
                methods = GetStaticMethodsByName(scope, type, "op_Decrement");
                break;

            case SyntaxKind.PostIncrementExpression:
                methods = GetStaticMethodsByName(scope, type, "op_Increment");
                break;
        }

        List<Expression> arguments = new List<Expression> { expression };
        Type[] argumentTypes = new List<Type> { expression.Type }.ToArray();

        // Only one argument type is passed, so a candidate must accept a single operand of this
        // type.
        var item = OverloadResolver.SelectBestCandidate(OverloadResolver.CollectApplicableCandidates(type, null, methods.ToArray(), argumentTypes, arguments, scope), argumentTypes, node);

        // The dynamic path is taken only when no user operator was found, dynamic resolution is
        // not disabled on the outermost scope, and the static type is exactly object.
        if (item == null && !scope.outermostScope.DisableDynamicResolution)
        {
            if (type == typeof(object))
            {
                ExpressionType? expressionType = null;
                switch (kind)
                {
                    case SyntaxKind.UnaryPlusExpression:
                        expressionType = ExpressionType.UnaryPlus;
                        break;

                    case SyntaxKind.UnaryMinusExpression:
                        expressionType = ExpressionType.Negate;
                        break;

                    case SyntaxKind.PreIncrementExpression:
                        expressionType = ExpressionType.Increment;
                        break;

                    case SyntaxKind.PreDecrementExpression:
                        expressionType = ExpressionType.Decrement;
                        break;

                    case SyntaxKind.LogicalNotExpression:
                        expressionType = ExpressionType.Not;
                        break;

                    case SyntaxKind.BitwiseNotExpression:
                        expressionType = ExpressionType.OnesComplement;
                        break;

                    case SyntaxKind.PostIncrementExpression:
                        expressionType = ExpressionType.Increment;
                        break;

                    case SyntaxKind.PostDecrementExpression:
                        expressionType = ExpressionType.Decrement;
                        break;

                    default:
                        expressionType = null;
                        break;
                }

                if (expressionType != null)
                {
                    var operand = expression;
                    var oldValue = Expression.Variable(typeof(object));
                    var isPostfix = kind == SyntaxKind.PostIncrementExpression || kind == SyntaxKind.PostDecrementExpression;

                    // DynamicUnary is found by reflection and receives the operand value and the
                    // ExpressionType as a constant. For postfix forms it reads oldValue instead,
                    // which the block built below fills before the call runs.
                    expression =
                        Expression.Call(typeof(ConstantFolder).GetMethod("DynamicUnary", BindingFlags.NonPublic | BindingFlags.Public |
                                                                             BindingFlags.Static),
                            new List<Expression> { isPostfix ? oldValue : operand, Expression.Constant(expressionType.Value) });

                    // An increment or decrement writes the new value back to its operand. The
                    // postfix forms read the operand once into a variable and yield that value
                    // from before the operation.
                    if (expressionType == ExpressionType.Increment || expressionType == ExpressionType.Decrement)
                    {
                        try
                        {
                            // AssignOrFallback combines the operand and the call into a write-back
                            // of the call's result; any exception it throws is rethrown as an eval
                            // exception tied to this node.
                            expression = AssignOrFallback(scope, node, operand, expression);
                        }
                        catch (Exception e)
                        {
                            throw ErrorMessages.CreateEvalException(e.Message, node);
                        }
                    }
                    if (isPostfix)
                        expression = Expression.Block(new[] { oldValue }, Expression.Assign(oldValue, operand), expression, oldValue);

                    return expression;
                }
            }
        }

        // Custom - no exception or error if null
        if (item == null)
        {
            // Also reached when the operand is not typed object or dynamic resolution is disabled.
            return null;
        }

        // As in the binary case, an ambiguous best candidate throws instead of returning null.
        if (item.IsAmbiguous)
        {
            throw ErrorMessages.CreateEvalException("Oops! An ambigious member has been found." +
                                        "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);
        }

        if (item.Stage == 1)
        {
            arguments = OverloadResolver.BuildArgumentList(item);

            expression = Expression.Call(item.Method, arguments);
        }
        else if (item.Stage == 2)
        {
            arguments = OverloadResolver.BuildArgumentList(item);

            expression = Expression.Call(item.Method, arguments);
        }

        return expression;
    }

    /// <summary>
    /// Builds a LambdaExpression of the given delegate type from lambda syntax. conversionKind
    /// selects where the parameter names and the body are read from, and definedBody with Right
    /// turns the first parameter into a lazily looked-up scope parameter.
    /// </summary>
    internal static Expression BuildDelegateLambda(ExpressionScope scope, Type type, SyntaxNode node, ConversionKind conversionKind, 
        bool definedBody = false)
    {
        // The three label fields of the passed scope are saved here and restored in the finally
        // block, whether the build succeeds or throws.
        var lastIsLabelPending = scope.isLabelPending;
        var lastNeedsNewLabel = scope.needsNewLabel;
        var lastLabelType = scope.labelType;

        try
        {
            var newScope = scope.CreateInlineScope();

            Type[] genericTypeArguments = type.GetGenericArguments();

            // For a Func`N type, the last generic argument is the return type, so one argument is
            // held back from the parameter list. Other types start with none held back.
            int     returnTypeCount = type.Name.StartsWith("Func`") ? 1 : 0;

            if (typeof(Delegate).IsAssignableFrom(type))
            {
                // Delegates that are not Func get their signature rebuilt from Invoke, with the
                // parameter types followed by the return type, and the last entry is then treated
                // as the return. For example, Action<int> becomes [int, void], and a delegate
                // taking a string and returning bool becomes [string, bool].
                if (returnTypeCount == 0)
                {
                    returnTypeCount = 1;
                    MethodInfo invokeMethodInfo = type.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public);
                    ParameterInfo[] parameterInfos = invokeMethodInfo.GetParameters();

                    List<Type> newGenericTypes = new List<Type>();
                    if (parameterInfos.Count() > 0)
                    {
                        newGenericTypes.AddRange(parameterInfos.Select(p => p.ParameterType).ToList());
                    }
                    newGenericTypes.Add(invokeMethodInfo.ReturnType);

                    genericTypeArguments = newGenericTypes.ToArray();
                }
            }

            List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
            SyntaxNode syntaxNode = null;
            // Type reads the parameter syntax from node.Expression, Left from node.Body, and Right
            // from the node itself. For any other kind syntaxNode stays null.
            switch (conversionKind)
            {
                case ConversionKind.Type:
                    syntaxNode = node.Expression;
                    break;

                case ConversionKind.Left:
                    syntaxNode = node.Body;
                    break;

                case ConversionKind.Right:
                    syntaxNode = node;
                    break;
            }

            if (genericTypeArguments.Length > returnTypeCount)
            {
                // One parameter is created for each non-return type argument, and the i-th name is
                // taken by position from the lambda syntax.
                for (int i = 0; i < genericTypeArguments.Length - returnTypeCount; i++)
                {
                    Type    t = genericTypeArguments[i];
                    string  parameterName = "";
                    if (syntaxNode.Condition != null)
                    {
                        // Kind: CommaContainer - (x, y) => ...
                        if (syntaxNode.Condition.Arguments != null
                            && (syntaxNode.Condition.Arguments.Count == 1) 
                            && syntaxNode.Condition.Arguments[0].Kind == SyntaxKind.CommaContainer)
                        {
                            // In (x, y) => ..., Condition holds a single CommaContainer whose
                            // children are the identifiers, so index i selects the i-th name
                            // there.
                            parameterName = syntaxNode.Condition.Arguments[0].Arguments[i].Token.Value;
                        }
                        // Kind: Comma - p => ...
                        else if (syntaxNode.Condition.Arguments != null)
                        {
                            parameterName = syntaxNode.Condition.Arguments[i].Token.Value;
                        }
                        // Kind: IdentifierName (Dynamic Lambda Expression) - x => ...
                        else
                        {
                            parameterName = syntaxNode.Condition.Token.Value;
                        }
                    }
                    // Kind: IdentifierName (Normal Lambda Expression) - p => ...
                    else
                    {
                        parameterName = syntaxNode.Token.Value;
                    }
                    // Registering the parameter in the inline scope lets identifiers in the body
                    // resolve to it while the body is built.
                    var newParameterExpression = newScope.CreateParameter(t, parameterName);
                    parameterExpressions.Add(newParameterExpression);
                }
            }

            // The return type is the last type argument. It is null only when the type has no
            // generic arguments and is not a delegate.
            Type returnType = genericTypeArguments.Length > 0 ? genericTypeArguments.Last() : null;

            // The body's return label is set up with the delegate's return type and left pending,
            // for return statements built in the body.
            newScope.labelType = returnType;
            newScope.isLabelPending = true;
            // A void return type may stand for one not known yet (BuildLambdaWithInferredReturn), so
            // the first "return value;" gives the label its type.
            newScope.needsNewLabel = returnType == typeof(void);

            // Lazy lookup is enabled only for a Right conversion with definedBody and at least one
            // parameter. The first parameter becomes ScopeParameter and is passed to
            // ResolzeLazyMember before the body is built.
            if (definedBody && conversionKind == ConversionKind.Right && parameterExpressions.Count > 0)
            {
                newScope.UseLazyLookup = true;
                newScope.ScopeParameter = parameterExpressions[0];

                Z.Expressions.CodeCompiler.CSharp.ExpressionScope.ResolzeLazyMember(newScope,
                    parameterExpressions[0].Name, parameterExpressions[0].Type, null, null);
            }

            // Right builds the body from the node itself; Type and Left build it from node.Body.
            BuildExpression(newScope, conversionKind == ConversionKind.Right ? node : node.Body, null, true);

            Expression expressionBody = newScope.CreateBody(true);

            // A Convert is added only for Func types, when either the body or the declared return
            // type is object and the two differ. For example, a Func<int> body typed object is
            // unboxed to int, and a Func<object> body typed int is boxed.
            if ((expressionBody.Type == typeof(object)) || (returnType == typeof(object)))
            {
                if (type.Name.StartsWith("Func`"))
                {
                    if (returnType != expressionBody.Type)
                    {
                        expressionBody = Expression.Convert(expressionBody, returnType);
                    }
                }
            }

            // Expression.Lambda with an explicit delegate type checks the body and parameter types
            // against that delegate and throws ArgumentException on a mismatch.
            LambdaExpression expressionLambda = Expression.Lambda(type, expressionBody, parameterExpressions);
            return expressionLambda;
        }
        finally
        {
            scope.isLabelPending = lastIsLabelPending;
            scope.needsNewLabel = lastNeedsNewLabel;
            scope.labelType = lastLabelType;
        }
    }

    /// <summary>
    /// Builds a lambda for a method parameter whose type is a generic delegate. It returns null
    /// when the lambda's parameter count does not fit the delegate's arity, or when any step
    /// throws.
    /// </summary>
    internal static Expression BuildParameterLambda(ExpressionScope scope, SyntaxNode node, MethodInfo methodInfo, ParameterInfo parameterInfo)
    {
        try
        {
            Type[] genericTypeArguments = parameterInfo.ParameterType.GetGenericArguments();

            var newScope = scope.CreateInlineScope();

            // The count starts at 1 for Func-named types and 0 otherwise, and it is replaced by
            // the number of listed parameters when node.Expression has Arguments.
            int parameterCount = parameterInfo.ParameterType.Name.StartsWith("Func") ? 1 : 0;

            List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
            if (node.Expression != null)
            {
                if (node.Expression.Arguments != null)
                {
                    parameterCount = node.Expression.Arguments.Count;
                }
            }

            // The delegate must have exactly one more type argument than the lambda has
            // parameters. For example, Func<int, int, bool> with (a, b) => ... gives 3 == 2 + 1,
            // and Func<int, bool> with x => ... keeps the count 1 and gives 2 == 1 + 1.
            if (genericTypeArguments.Length != parameterCount + 1)
            {
                return null;
            }

            if (genericTypeArguments.Length > 1)
            {
                // The last type argument is treated as the return type, so it gets no parameter.
                for (int i = 0; i < genericTypeArguments.Length - 1; i++)
                {
                    Type    t = genericTypeArguments[i];
                    string  parameterName = "";
                    if (node.Expression != null)
                    {
                        if (node.Expression.Arguments != null)
                        {
                            // With a parameter list, names are taken by position; otherwise
                            // node.Expression is a single identifier whose token is the name.
                            parameterName = node.Expression.Arguments[i].Token.Value;
                        }
                        else
                        {
                            parameterName = node.Expression.Token.Value;
                        }
                    }
                    else
                    {
                        parameterName = node.Expression.Token.Value;
                    }
                    var newParameterExpression = newScope.CreateParameter(t, parameterName);
                    parameterExpressions.Add(newParameterExpression);
                }
            }

            // Expression.Lambda without a delegate type infers one from the parameter types and
            // the body's type. CreateBody is called here with false, whereas BuildDelegateLambda
            // passes true.
            BuildExpression(newScope, node.Body, null, true);
            return Expression.Lambda(newScope.CreateBody(false), parameterExpressions);
        }
        catch (Exception)
        {
            // Any exception raised while building is discarded, and the caller receives null.
            return null;
        }
    }
}
