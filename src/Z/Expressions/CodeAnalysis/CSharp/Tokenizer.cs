/*
 * Splits expression text into TokenInfo values in two steps. ScanTokens walks the text by position
 * and asks ReadNextToken for the token that starts there. It then hands that token to ReadToken,
 * which widens quotes, interpolated openings, comments and '#' into the whole literal, comment or
 * directive. ReadToken gives the widened token back by ref, and ScanTokens resumes one character
 * past its EndIndex, so a token whose EndIndex lies before its start would keep the loop from
 * advancing. Tokenize is the plain-string entry point and drops trivia.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    /// <summary>
    /// Turns an expression text into tokens with the readers of TokenizerExtensions.
    /// </summary>
    internal static class Tokenizer
    {
        /// <summary>
        /// Keywords, operators, punctuation and the openings of literals, with the numeric suffixes
        /// under keys such as "{#UL}".
        /// </summary>
        internal static readonly Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>()
        {
            { "abstract", SyntaxKind.AbstractKeyword },
            { "as", SyntaxKind.AsKeyword },
            { "async", SyntaxKind.AsyncKeyword },
            { "await", SyntaxKind.AwaitKeyword },
            { "base", SyntaxKind.BaseKeyword },
            { "bool", SyntaxKind.BoolKeyword },
            { "break", SyntaxKind.BreakKeyword },
            { "byte", SyntaxKind.ByteKeyword },
            { "case", SyntaxKind.CaseKeyword },
            { "catch", SyntaxKind.CatchKeyword },
            { "char", SyntaxKind.CharKeyword },
            { "checked", SyntaxKind.CheckedKeyword },
            { "class", SyntaxKind.ClassKeyword },
            { "const", SyntaxKind.ConstKeyword },
            { "continue", SyntaxKind.ContinueKeyword },
            { "decimal", SyntaxKind.DecimalKeyword },
            { "default", SyntaxKind.DefaultKeyword },
            { "defined", SyntaxKind.DefinedKeyword },
            { "delegate", SyntaxKind.DelegateKeyword },
            { "do", SyntaxKind.DoKeyword },
            { "double", SyntaxKind.DoubleKeyword },
            { "else", SyntaxKind.ElseKeyword },
            { "enum", SyntaxKind.EnumKeyword },
            { "event", SyntaxKind.EventKeyword },
            { "explicit", SyntaxKind.ExplicitKeyword },
            { "extern", SyntaxKind.ExternKeyword },
            { "false", SyntaxKind.FalseKeyword },
            { "finally", SyntaxKind.FinallyKeyword },
            { "fixed", SyntaxKind.FixedKeyword },
            { "float", SyntaxKind.FloatKeyword },
            { "for", SyntaxKind.ForKeyword },
            { "foreach", SyntaxKind.ForEachKeyword },
            { "goto", SyntaxKind.GotoKeyword },
            { "if", SyntaxKind.IfKeyword },
            { "implicit", SyntaxKind.ImplicitKeyword },
            { "in", SyntaxKind.InKeyword },
            { "int", SyntaxKind.IntKeyword },
            { "interface", SyntaxKind.InterfaceKeyword },
            { "internal", SyntaxKind.InternalKeyword },
            { "is", SyntaxKind.IsKeyword },
            { "lock", SyntaxKind.LockKeyword },
            { "long", SyntaxKind.LongKeyword },
            { "nameof", SyntaxKind.NameofKeyword },
            { "namespace", SyntaxKind.NamespaceKeyword },
            { "new", SyntaxKind.NewKeyword },
            { "not", SyntaxKind.NotKeyword },
            { "null", SyntaxKind.NullKeyword },
            { "object", SyntaxKind.ObjectKeyword },
            { "operator", SyntaxKind.OperatorKeyword },
            { "out", SyntaxKind.OutKeyword },
            { "override", SyntaxKind.OverrideKeyword },
            { "params", SyntaxKind.ParamsKeyword },
            { "private", SyntaxKind.PrivateKeyword },
            { "protected", SyntaxKind.ProtectedKeyword },
            { "public", SyntaxKind.PublicKeyword },
            { "readonly", SyntaxKind.ReadOnlyKeyword },
            { "ref", SyntaxKind.RefKeyword },
            { "return", SyntaxKind.ReturnKeyword },
            { "sbyte", SyntaxKind.SByteKeyword },
            { "sealed", SyntaxKind.SealedKeyword },
            { "short", SyntaxKind.ShortKeyword },
            { "sizeof", SyntaxKind.SizeOfKeyword },
            { "stackalloc", SyntaxKind.StackAllocKeyword },
            { "static", SyntaxKind.StaticKeyword },
            { "string", SyntaxKind.StringKeyword },
            { "struct", SyntaxKind.StructKeyword },
            { "switch", SyntaxKind.SwitchKeyword },
            { "this", SyntaxKind.ThisKeyword },
            { "throw", SyntaxKind.ThrowKeyword },
            { "true", SyntaxKind.TrueKeyword },
            { "try", SyntaxKind.TryKeyword },
            { "typeof", SyntaxKind.TypeOfKeyword },
            { "uint", SyntaxKind.UIntKeyword },
            { "ulong", SyntaxKind.ULongKeyword },
            { "unchecked", SyntaxKind.UncheckedKeyword },
            { "unsafe", SyntaxKind.UnsafeKeyword },
            { "ushort", SyntaxKind.UShortKeyword },
            { "using", SyntaxKind.UsingKeyword },
            { "virtual", SyntaxKind.VirtualKeyword },
            { "void", SyntaxKind.VoidKeyword },
            { "volatile", SyntaxKind.VolatileKeyword },
            { "while", SyntaxKind.WhileKeyword },

            // '>' stays a token of its own, so that "List<List<int>>" closes; the parser joins ">>".
            { "{", SyntaxKind.OpenBraceToken },
            { "}", SyntaxKind.CloseBraceToken },
            { "[", SyntaxKind.OpenBracketToken },
            { "]", SyntaxKind.CloseBracketToken },
            { "(", SyntaxKind.OpenParenToken },
            { ")", SyntaxKind.CloseParenToken },
            { ":", SyntaxKind.ColonToken },
            { "::", SyntaxKind.ColonColonToken },
            { ",", SyntaxKind.CommaToken },
            { ".", SyntaxKind.DotToken },
            { "..", SyntaxKind.RangeArrayExpression },
            { ";", SyntaxKind.SemicolonToken },
            { "?", SyntaxKind.QuestionToken },
            { "??", SyntaxKind.CoalesceExpression },
            { "=", SyntaxKind.EqualsToken },
            { "==", SyntaxKind.EqualsExpression },
            { "=>", SyntaxKind.SimpleLambdaExpression },
            { "!", SyntaxKind.ExclamationToken },
            { "!=", SyntaxKind.NotEqualsExpression },
            { "~", SyntaxKind.TildeToken },
            { "#", SyntaxKind.HashToken },
            { "+", SyntaxKind.PlusToken },
            { "++", SyntaxKind.PlusPlusToken },
            { "+=", SyntaxKind.AddAssignmentExpression },
            { "-", SyntaxKind.MinusToken },
            { "--", SyntaxKind.MinusMinusToken },
            { "-=", SyntaxKind.SubtractAssignmentExpression },
            { "->", SyntaxKind.MinusGreaterThanToken },
            { "*", SyntaxKind.MultiplyExpression },
            { "*=", SyntaxKind.MultiplyAssignmentExpression },
            { "**", SyntaxKind.ExponentExpression },
            { "**=", SyntaxKind.ExponentAssignmentExpression },
            { "/", SyntaxKind.DivideExpression },
            { "/=", SyntaxKind.DivideAssignmentExpression },
            { "%", SyntaxKind.ModuloExpression },
            { "%=", SyntaxKind.ModuloAssignmentExpression },
            { "&", SyntaxKind.BitwiseAndExpression },
            { "&=", SyntaxKind.AndAssignmentExpression },
            { "&&", SyntaxKind.LogicalAndExpression },
            { "|", SyntaxKind.BitwiseOrExpression },
            { "|=", SyntaxKind.OrAssignmentExpression },
            { "||", SyntaxKind.LogicalOrExpression },
            { "^", SyntaxKind.ExclusiveOrExpression },
            { "^=", SyntaxKind.ExclusiveOrAssignmentExpression },
            { "^^", SyntaxKind.ExclusiveOrAlternativeExpression },
            { "^^=", SyntaxKind.ExclusiveOrAssignmentAlternativeExpression },
            { "<", SyntaxKind.LessThanToken },
            { "<=", SyntaxKind.LessThanOrEqualExpression },
            { "<<", SyntaxKind.LeftShiftExpression },
            { "<<=", SyntaxKind.LeftShiftAssignmentExpression },
            { ">", SyntaxKind.GreaterThanToken },
            { ">=", SyntaxKind.GreaterThanOrEqualExpression },
            { ">>=", SyntaxKind.RightShiftAssignmentExpression },
            { "//", SyntaxKind.SingleLineCommentTrivia },
            { "/*", SyntaxKind.MultiLineCommentTrivia },

            { "\"", SyntaxKind.DoubleQuoteToken },
            { "'", SyntaxKind.SingleQuoteToken },
            { "@\"", SyntaxKind.VerbatimStringStartToken },
            { "@'", SyntaxKind.VerbatimCharacterStartToken },
            { "$\"", SyntaxKind.InterpolatedStringStartToken },
            { "$@\"", SyntaxKind.InterpolatedStringStartToken },
            { "@$\"", SyntaxKind.InterpolatedStringStartToken },
            { "$'", SyntaxKind.InterpolatedCharacterStartToken },
            { "$@'", SyntaxKind.InterpolatedCharacterStartToken },
            { "@$'", SyntaxKind.InterpolatedCharacterStartToken },
            { "$$\"", SyntaxKind.InterpolatedRawStringStartToken },
            { "$$'", SyntaxKind.InterpolatedRawCharacterStartToken },

            { "{#U}", SyntaxKind.NumberU },
            { "{#u}", SyntaxKind.NumberU },
            { "{#L}", SyntaxKind.NumberL },
            { "{#l}", SyntaxKind.NumberL },
            { "{#UL}", SyntaxKind.NumberUL },
            { "{#Ul}", SyntaxKind.NumberUL },
            { "{#uL}", SyntaxKind.NumberUL },
            { "{#ul}", SyntaxKind.NumberUL },
            { "{#LU}", SyntaxKind.NumberUL },
            { "{#Lu}", SyntaxKind.NumberUL },
            { "{#lU}", SyntaxKind.NumberUL },
            { "{#lu}", SyntaxKind.NumberUL },
            { "{#F}", SyntaxKind.NumberF },
            { "{#f}", SyntaxKind.NumberF },
            { "{#D}", SyntaxKind.NumberD },
            { "{#d}", SyntaxKind.NumberD },
            { "{#M}", SyntaxKind.NumberM },
            { "{#m}", SyntaxKind.NumberM },
        };

        /// <summary>
        /// Reads every token of the text. Whitespace, comments and #region lines are dropped unless
        /// keepTrivia is set.
        /// </summary>
        internal static IEnumerable<TokenInfo> ScanTokens(StringBuilder text, bool keepTrivia)
        {
            // The tokens are gathered into a list before returning, with no yield, so the whole
            // text is read and any unsupported character throws when ScanTokens is called, not
            // when the result is enumerated.
            var tokens = new List<TokenInfo>();
            // position is the index of the first character not yet consumed, and it only moves
            // forward, to one past the EndIndex of the last token read.
            int position = 0;

            // An empty text gives an empty list without calling any reader.
            while (position < text.Length)
            {
                // The token returned may be only the opening of a longer one, such as a quote or
                // "//", which ReadToken completes below.
                var current = text.ReadNextToken(position);

                // No entry of KeywordKinds starts with the character, such as a lone '$' or '`'.
                if (current == null)
                {
                    // Whitespace is skipped only so that the error names the offending character:
                    // if ReadNextToken gives null for "  $x", the message reports '$' at index 2
                    // rather than a space at index 0.
                    while (text[position] == ' ' || text[position] == '\r' || text[position] == '\n' || text[position] == '\t')
                    {
                        position++;
                    }

                    // The exception carries the text, the character and its index, and it ends the
                    // scan, so no partial token list is returned.
                    throw ErrorFactory.CreateEvalException(ErrorFactory.UnsupportedCharacter, text, text[position].ToString(), position);
                }

                // ReadToken may replace current through ref with a wider token, so current must be
                // read after this call. ToList materializes the result once, so its Count can be
                // checked and the same list added.
                var read = ReadToken(text, ref current).ToList();
                // With keepTrivia set, an empty result means that a comment, trivia or directive
                // was read, and current, which now spans it, is kept as a token. Without
                // keepTrivia, the empty list adds nothing.
                tokens.AddRange(keepTrivia && read.Count == 0 ? new List<TokenInfo> { current } : read);
                // Resuming at EndIndex + 1 skips all the text the token covered: a "==" read at
                // offset 3 has EndIndex 4, so the next read starts at 5.
                position = current.EndIndex + 1;
            }

            // The tokens are in text order, because each read appends after the one before it.
            return tokens;
        }

        /// <summary>
        /// Completes the token that ReadNextToken started: a quote or the opening of an interpolated
        /// string is read to its end, and '#' becomes a date, a time or a #region line. current is
        /// replaced by the whole token, so the next read starts after its EndIndex. An interpolated
        /// string gives several tokens; trivia gives none.
        /// </summary>
        internal static IEnumerable<TokenInfo> ReadToken(StringBuilder text, ref TokenInfo current)
        {
            // tokens stays null except for the four interpolated kinds, and the end of the method
            // checks it to choose between returning a token list and returning the single current
            // token.
            List<TokenInfo> tokens = null;

            // Any kind with no case here, including the keywords and operators of KeywordKinds,
            // leaves current as ReadNextToken gave it and comes back as a one-element list.
            switch (current.Kind)
            {
                case SyntaxKind.DoubleQuoteToken:
                    // Each literal reader starts over from current.Offset, which is the opening
                    // quote itself, and the token it gives replaces the opening token.
                    current = text.ReadStringLiteral(current.Offset, false, false);
                    break;
                case SyntaxKind.SingleQuoteToken:
                    current = text.ReadCharacterLiteral(current.Offset, false);
                    break;
                case SyntaxKind.VerbatimStringStartToken:
                    current = text.ReadVerbatimString(current.Offset);
                    break;
                case SyntaxKind.VerbatimCharacterStartToken:
                    current = text.ReadVerbatimCharacterLiteral(current.Offset);
                    break;
                // "$\"", "$@\"" and "@$\"" all map to this kind in KeywordKinds, so one reader
                // serves both the plain and the verbatim interpolated forms.
                case SyntaxKind.InterpolatedStringStartToken:
                    tokens = text.ReadInterpolatedVerbatimString(current.Offset);
                    break;
                // Likewise, "$'", "$@'" and "@$'" all reach this reader.
                case SyntaxKind.InterpolatedCharacterStartToken:
                    tokens = text.ReadInterpolatedCharacterLiteral(current.Offset);
                    break;
                // Only "$$\"" maps to this kind, and its reader builds its own list of tokens.
                case SyntaxKind.InterpolatedRawStringStartToken:
                    tokens = text.TokenizeRawInterpolatedString(current.Offset);
                    break;
                case SyntaxKind.InterpolatedRawCharacterStartToken:
                    tokens = text.TokenizeInterpolatedCharacterString(current.Offset);
                    break;
                case SyntaxKind.SingleLineCommentTrivia:
                    // current is widened to the whole comment before the empty list is returned,
                    // so ScanTokens jumps past the comment text instead of reading its words as
                    // tokens.
                    current = text.ReadSingleLineComment(current.Offset);
                    return new List<TokenInfo>();
                case SyntaxKind.MultiLineCommentTrivia:
                    // As with the line comment, the EndIndex that the reader gives decides where
                    // scanning resumes.
                    current = text.ReadMultiLineComment(current.Offset);
                    return new List<TokenInfo>();
                case SyntaxKind.Trivia:
                    // A Trivia token already spans what it covers, so current is left as it is and
                    // only left out of the output.
                    return new List<TokenInfo>();
                case SyntaxKind.HashToken:
                    // A time literal is tried before a date-time one, and ?? stops at the first
                    // result that is not null, so text that both readers accept is read as a time.
                    var literal = text.ReadTimeLiteral(current.Offset) ?? text.ReadDateTimeLiteral(current.Offset);
                    // A directive such as a #region line is tried only when neither literal
                    // matched.
                    var directive = literal == null ? text.ReadHashDirective(current.Offset) : null;

                    if (directive != null)
                    {
                        current = directive;
                        // Like a comment, the directive gives no token, and current is widened so
                        // that its text is skipped.
                        return new List<TokenInfo>();
                    }

                    // With no literal and no directive, current stays the lone '#' HashToken and
                    // is returned as a single token.
                    current = literal ?? current;
                    break;
            }

            // Every token of an expanded literal spans the whole literal, so the first one carries
            // its end.
            if (tokens != null)
            {
                // current is set only so that ScanTokens can compute where to resume, while every
                // token of the list is still returned.
                current = tokens[0];
                return tokens;
            }

            // Each case that is neither trivia nor interpolated ends here with exactly one token.
            return new List<TokenInfo> { current };
        }

        /// <summary>
        /// The tokens of a text, with no licence check; used for appsettings.json as well.
        /// </summary>
        internal static List<TokenInfo> Tokenize(string text)
        {
            // keepTrivia is false, so comments, trivia and directives are dropped. Since
            // ScanTokens builds its list eagerly, an unsupported character throws from this call.
            return ScanTokens(new StringBuilder(text), false).ToList();
        }
    }
}
