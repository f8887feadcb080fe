/*
 * Formats parse and scan errors into EvalException objects that carry the token text, its
 * character offset and up to 25 characters of source starting there. Each template uses {0} for
 * the token or symbol, {1} for the position, {2} for the nearby text and, in one template, {3} for
 * an inner exception's message. The Create helpers decide what goes into {0}, and all of them go
 * through BuildError.
 */
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis.CSharp;
using System;
using System.Linq;
using System.Text;

internal static class SyntaxErrors
{
    /// <summary>
    /// Templates without {0} still receive the token argument from BuildError, and string.Format
    /// ignores arguments a template doesn't use.
    /// </summary>
    internal const string MissingLeftBinaryMessage = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightBinaryMessage = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingSwitchColonMessage = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColonMessage = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseMessage = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingLeftUnaryMessage = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightUnaryMessage = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingDoWhileMessage = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// This is the only template with {3}. BuildError fills it from the inner exception's Message
    /// when CreateErrorWithInner passes one.
    /// </summary>
    internal const string UnexpectedGeneralErrorMessage = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedManySwitchMessage = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEndMessage = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedStringMessage = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string InvalidRegionTextMessage = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnhandledExpressionMessage = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryMessage = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeMessage = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacterMessage = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeywordMessage = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperatorMessage = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedTokenMessage = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterListMessage = "Unsupported parameter list at position {1} near \"{2}\".";
    internal const string MissingTokenMessage = "A token is missing \"{0}\" at position {1} near \"{2}\".";

    /// <summary>
    /// The symbol goes in as written, with no quote escaping, unlike the helpers below that take
    /// text from the token.
    /// </summary>
    internal static EvalException CreateTokenError(string message, string symbol, TokenInfo token)
    {
        return BuildError(message, token.ParserText, symbol, token.Offset, null);
    }

    /// <summary>
    /// Renders the token through ToString and escapes double quotes so they don't clash with the
    /// quotes around {0} in the template.
    /// </summary>
    internal static EvalException CreateUnexpectedTokenError(string message, TokenInfo token)
    {
        return BuildError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.Offset, null);
    }

    /// <summary>
    /// Escapes quotes the same way, but in caller-supplied text instead of the token's rendering.
    /// text must not be null.
    /// </summary>
    internal static EvalException CreateErrorWithText(string message, TokenInfo token, string text)
    {
        return BuildError(message, token.ParserText, text.Replace("\"", "\\\""), token.Offset, null);
    }

    internal static EvalException CreateErrorWithInner(string message, Exception exception, TokenInfo token)
    {
        return BuildError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.Offset, exception);
    }

    /// <summary>
    /// For errors found while scanning raw text, before a token exists; {0} gets an empty token
    /// string.
    /// </summary>
    internal static EvalException CreateErrorAtPosition(string message, StringBuilder text, int startPosition)
    {
        return BuildError(message, text, "", startPosition, null);
    }

    /// <summary>
    /// startPosition must lie between 0 and text.Length, or Math.Min yields a negative length and
    /// ToString throws. Example: with 30 characters of text and startPosition 20, length is Min(25,
    /// 10) = 10, so the near text is characters 20 to 29. At text.Length the near text is empty.
    /// NearText holds the same quote-escaped snippet shown in the message.
    /// </summary>
    internal static EvalException BuildError(string message, StringBuilder text, string token, int startPosition, Exception inner = null)
    {
        int length = Math.Min(25, text.Length - startPosition);
        string nearText = text.ToString(startPosition, length);
        return new EvalException(string.Format(message, token, startPosition, nearText.Replace("\"", "\\\""), inner != null ? inner.Message : "")) { NearText = nearText.Replace("\"", "\\\""), StartPosition = startPosition, Token = token };
    }
}
