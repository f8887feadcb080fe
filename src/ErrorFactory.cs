/*
 * Turns parser and tokenizer failures into EvalException instances, filling the message from one
 * of the templates below. Every factory method funnels into CreateEvalException, which receives
 * the source text, a token string, a start offset and optionally an inner exception. Templates
 * draw on four arguments: {0} the token, {1} the offset, {2} up to 25 characters of text starting
 * at that offset, and {3} the inner exception's message. A template that omits a placeholder
 * simply ignores that argument under string.Format.
 */
using System;
using System.Text;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.Compiler.Shared;

internal static class ErrorFactory
{
    /// <summary>
    /// Every template that gives a location puts the position in {1} and the nearby text in {2},
    /// while {0} is optional: the colon, generic-close and unclosed-string messages leave it out.
    /// </summary>
    internal const string MissingLeftBinaryExpression = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightBinaryExpression = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingSwitchCaseColon = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColon = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseOperator = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingLeftUnaryExpression = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightUnaryExpression = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileInDoStatement = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// Only this template reads {3}, so it alone shows the inner exception's message; when there is
    /// no inner exception, {3} is an empty string.
    /// </summary>
    internal const string UnexpectedErrorWithToken = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedGeneralError = "Unexpected general error occured.";
    internal const string UnexpectedManySwitchExpressions = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEnd = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedStringAtEnd = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedTextAfterRegionDirective = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnexpectedUnhandledExpression = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryLeftExpression = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeSequence = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacter = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeyword = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperator = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedToken = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterList = "Unsupported parameter list at position {1} near \"{2}\".";
    internal const string MissingToken = "A token is missing \"{0}\" at position {1} near \"{2}\".";
    internal const string ErrorLocationHint = "The error happened at position {1} near \"{2}\".";
    /// <summary>
    /// Has no placeholders, so formatting returns it unchanged and no position or nearby text
    /// appears in the message.
    /// </summary>
    internal const string InvalidExpressionTermComma = "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    /// <summary>
    /// Passes the token through as given, without escaping double quotes, unlike the other
    /// token-based factories.
    /// </summary>
    internal static EvalException CreateTokenException(string message, string token, TokenInfo tokenInfo)
    {
        return CreateEvalException(message, tokenInfo.ParserText, token, tokenInfo.Offset);
    }

    /// <summary>
    /// Uses the token's ToString as the {0} text, escaping double quotes so it fits inside the
    /// quoted placeholder.
    /// </summary>
    internal static EvalException CreateTokenObjectException(string message, TokenInfo info)
    {
        return CreateEvalException(message, info.ParserText, info.ToString().Replace("\"", "\\\""), info.Offset);
    }

    /// <summary>
    /// Lets the caller choose the displayed token text instead of using the token's ToString, with
    /// the same quote escaping.
    /// </summary>
    internal static EvalException CreateTokenTextException(string message, TokenInfo info, string tokenText)
    {
        return CreateEvalException(message, info.ParserText, tokenText.Replace("\"", "\\\""), info.Offset);
    }

    internal static EvalException CreateInnerExceptionAtToken(string message, Exception innerException, TokenInfo info)
    {
        return CreateEvalException(message, info.ParserText, info.ToString().Replace("\"", "\\\""), info.Offset, innerException);
    }

    /// <summary>
    /// Token is empty, so any template that uses {0} shows an empty pair of quotes.
    /// </summary>
    internal static EvalException CreatePositionException(string message, StringBuilder sb, int startIndex)
    {
        return CreateEvalException(message, sb, "", startIndex);
    }

    /// <summary>
    /// startIndex must lie between 0 and sb.Length, because a larger value makes length negative
    /// and StringBuilder.ToString throws ArgumentOutOfRangeException.
    /// </summary>
    internal static EvalException CreateEvalException(string message, StringBuilder sb, string token, int startIndex, Exception innerException = null)
    {
        // Clamps the excerpt at the end of the text: with 100 characters and startIndex 90 it
        // takes 10 characters, with startIndex 10 it takes 25, and with startIndex equal to Length
        // it is empty.
        int length = Math.Min(25, sb.Length - startIndex);
        string nearText = sb.ToString(startIndex, length);
        // NearText holds the same escaped excerpt as the message, and Token stores the token
        // argument exactly as passed, so it is escaped only if the caller escaped it.
        return new EvalException(string.Format(message, token, startIndex, nearText.Replace("\"", "\\\""), innerException == null ? "" : innerException.Message)) { NearText = nearText.Replace("\"", "\\\""), StartPosition = startIndex, Token = token };
    }
}
