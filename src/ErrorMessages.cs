using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.Compiler.Shared;
using Expression = System.Linq.Expressions.Expression;

#if EF_LICENSE
[ExcludeFromCodeCoverage]
#endif
internal class ErrorMessages
{
    internal const string SupportContactMessage = "Contact our support team for more information or if you believe it's an error on our part: support@company.example";

    internal const string GeneralErrorMessage = "Oops! A general error has occurred." + SupportContactMessage;
    internal const string NotSupportedMessage = "Oops! something is not yet supported." + SupportContactMessage;
    internal const string TypeNotFoundMessage = "Oops! The type could not be found. " + SupportContactMessage;

    internal const string LeftExpressionMessage = "Oops! The expression cannot have a left expression." + SupportContactMessage;
    internal const string RightExpressionResolvedMessage = "Oops! All expression at the right must be resolved." + SupportContactMessage;

    internal const string AmbiguousMemberMessage = "Oops! An ambigious member has been found." + SupportContactMessage;
    internal const string ShortCircuitOperatorMessage = "In order to be applicable as a short circuit operator a user-defined logical operator ('{0}.operator |({0}, {0})') must have the same return type and parameter types";
    internal const string ParameterCountMessage = "Oops! The parameter count is invalid" + SupportContactMessage;
    internal const string MethodNotFoundMessage = "Oops! The method could not be found." + SupportContactMessage;

    //The error occurred for expression "{0}" at position {1} near "{2}".
    internal const string ExpressionErrorFormat = "The error occurred for expression \"{0}\" at position {1} near \"{2}\".";

    //Unexpected unresolved jump for keyword or operator "{0}" at position {1} near "{2}".
    internal const string UnresolvedJumpFormat = "Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string UnresolvedJumpMessage = "Unexpected unresolved jump";

    internal const string ManagedTypeSizeMessage = "Cannot take the size of a variable of a managed type {0}";
    internal const string AmbiguousOperatorFormat = "Operator '{0}' is ambiguous on operands of type '{1}' and '{2}'";
    internal const string IntegralConstantTooLargeMessage = "Integral constant is too large";
    internal const string UnsignedNegationMessage = "Operator '-' cannot be applied to operand of type 'ulong'";
    internal const string InaccessibleMemberFormat = "{0} is inaccessible due to its protection level. At position {1} near \"{2}\"";
    internal const string OperatorNotApplicableFormat = "Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'";
    internal const string DecimalToByteMessage = "Cannot implicitly convert type 'decimal' to 'byte'. An explicit conversion exists (are you missing a cast?)";
    internal const string CheckedOverflowMessage = "The operation overflows at compile time in checked mode";
    internal const string OperatorOperandFormat = "Operator '{0}' cannot be applied to operand of type '{1}'";
    internal const string DecimalEvaluationFailedMessage = "Evaluation of the decimal constant expression failed";

    internal const string DuplicateLocalNameFormat = "A local or parameter named '{0}' cannot be declared in this scope because that name is used in an enclosing local scope to define a local or parameter";
    internal const string ShadowedLabelFormat = "The label '{0}' shadows another label by the same name in a contained scope";
    internal const string NamedArgumentOrderMessage = "Named argument specifications must appear after all fixed arguments have been specified";

    internal const string NoApplicableMemberMessage = "Oops! No applicable member has been found for the expression";

    internal const string AmbiguousMatchFormat = "Oops! Ambiguous match found for: '{0}'";
    internal const string InvalidRangeMessage = "Oops! The range expression is invalid. Valid format: '1..100'";

    internal const string UnsafeMemberFormat = "Oops! The following member '{0}' is not supported in safe mode. The member must be registered";

    internal const string TypeNotFoundRegisterFormat = "Oops! This '{0}' type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister";
    internal const string TypeNotFoundRegisterMessage = "Oops! The type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister";

    internal const string UnimplementedMethodMessage = "Oops! We forgot to implement a method required by your scenario. Please report us the full stack trace: support@company.example";

    internal static EvalException CreateEvalException(string message, SyntaxNode syntaxNode)
    {
        var result = new EvalException(message);

        var tokenNode = syntaxNode;
        if (tokenNode != null)
        {
            var found = false;
            while (tokenNode.Token == null && !found)
            {
                if (tokenNode.Expression != null) tokenNode = tokenNode.Expression;
                else if (tokenNode.Body != null) tokenNode = tokenNode.Body;
                else if (tokenNode.Arguments != null && tokenNode.Arguments.Count > 0) tokenNode = tokenNode.Arguments[0];
                else if (tokenNode.Right != null && !ReferenceEquals(tokenNode.Right, tokenNode)) tokenNode = tokenNode.Right;
                else found = true;
            }
        }

        if (tokenNode?.Token != null)
        {
            result = CreateErrorWithContext(message + ". The error occurred for expression \"{0}\" at position {1} near \"{2}\".", tokenNode);
        }

        return result;
    }

    internal static EvalException CreateErrorWithContext(string message, SyntaxNode syntaxNode)
    {
        var tokenInfo = syntaxNode.Token;

        const int exceptionLength = 25;
        var length = Math.Min(exceptionLength, tokenInfo.ParserText.Length - tokenInfo.Offset);

        string nearText = "";
        if (tokenInfo.ParserText.Length < tokenInfo.Offset + length || length < 0)
        {
            if (tokenInfo.ParserText.Length >= tokenInfo.Offset + 5)
            {
                nearText = tokenInfo.ParserText.ToString(tokenInfo.Offset, 5);
            }
            else
            {
                nearText = "(Unknown)";
            }
        }
        else
        {
            nearText = tokenInfo.ParserText.ToString(tokenInfo.Offset, length);
        }

        return new EvalException(string.Format(message,
                tokenInfo.ToString().Replace("\"", "\\\""),
                tokenInfo.Offset,
                nearText.Replace("\"", "\\\"")
            ))
        {
            NearText = nearText.Replace("\"", "\\\""),
            StartPosition = tokenInfo.Offset,
            Token = tokenInfo.ToString().Replace("\"", "\\\"")
        };
    }

    internal static EvalException CreateFormattedError(string message, string operatorText, Type type, SyntaxNode syntaxNode)
    {
        return CreateEvalException(string.Format(message, operatorText, TypeReflectionExtensions.GetCSharpTypeName(type)), syntaxNode);
    }

    internal static EvalException CreateFormattedErrorWithTypes(string message, string operatorText, Type leftType, Type rightType, SyntaxNode syntaxNode)
    {
        return CreateEvalException(string.Format(message, operatorText, TypeReflectionExtensions.GetCSharpTypeName(leftType), TypeReflectionExtensions.GetCSharpTypeName(rightType)), syntaxNode);
    }

    internal static bool RequireExpression(Expression expression, SyntaxNode syntaxNode)
    {
        if (expression == null) throw CreateEvalException("Oops! The current expression is null", syntaxNode);
        return true;
    }
}
