/*
 * Turns source text into a token array and walks it with one cursor, Position and Current, which
 * SyntaxNodeParser drives through Advance, Expect, peeks and rewinds while it builds the tree.
 * ParseText creates a parser, and ParseNodes scans the tokens, applies ForceCharAsString, moves
 * onto the first token and parses an expression list, then rejects any tokens left over. Tokenize
 * does the same scanning without parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    [ComVisible(false)]
    public class SyntaxParser
    {
        /// <summary>
        /// Needs a current token: Position must index Tokens, so a fresh parser at -1 fails here.
        /// Each token is rebuilt as a new object, so kind changes on the clone's tokens don't reach
        /// the source's tokens.
        /// </summary>
        internal SyntaxParser CloneWithTokens()
        {
            SyntaxParser clone = new SyntaxParser(Options, Text.ToString()) { Position = Position };
            clone.Tokens = Tokens.Select(t => new TokenInfo(t.Kind, t.Value, t.ParserText, t.Offset, t.EndIndex) { Prefix = t.Prefix, SuffixKind = t.SuffixKind }).ToArray();
            clone.Current = clone.Tokens[clone.Position];
            return clone;
        }

        internal SyntaxParser(SyntaxParserOptions options, string text)
        {
            Options = options;
            Text = new StringBuilder(text);
            // -1 means before the first token. The first Advance sets Current to Tokens[0] and
            // Position to 0.
            Position = -1;
            return;
        }

        internal SyntaxParserOptions Options { get; set; }
        internal int Position { get; set; }
        internal TokenInfo Current { get; set; }
        internal bool HasCurrent { get { return Current != null; } }
        internal StringBuilder Text { get; set; }
        internal TokenInfo[] Tokens { get; set; }

        internal void MoveNext()
        {
            Advance();
        }

        /// <summary>
        /// On a mismatch with mustThrow false, nothing happens and the cursor stays put. The error
        /// goes to Current, or to the last token once input is used up.
        /// </summary>
        internal void Expect(SyntaxKind kind, bool mustThrow = false)
        {
            if (IsCurrentKind(kind))
            {
                Advance();
            }
            else
            {
                if (mustThrow)
                {
                    string symbol;
                    switch (kind)
                    {
                        case SyntaxKind.CloseParenToken: symbol = ")"; break;
                        case SyntaxKind.CloseBracketToken: symbol = "]"; break;
                        case SyntaxKind.GreaterThanToken: symbol = ">"; break;
                        case SyntaxKind.CloseBraceToken: symbol = "}"; break;
                        default: symbol = kind.ToString(); break;
                    }

                    if (HasCurrent)
                        throw SyntaxErrors.CreateTokenError("A token is missing \"{0}\" at position {1} near \"{2}\".", symbol, Current);
                    else
                        throw SyntaxErrors.CreateTokenError("A token is missing \"{0}\" at position {1} near \"{2}\".", symbol, Tokens.Last());
                }
            }
        }

        internal void ExpectOrThrow(SyntaxKind kind, Func<Exception> func)
        {
            if (!IsCurrentKind(kind))
            {
                throw func();
            }

            Advance();
        }

        internal bool IsNextKind(SyntaxKind kind)
        {
            TokenInfo token = PeekNext();
            return token != null && token.Kind == kind;
        }

        internal bool IsCurrentKind(SyntaxKind kind)
        {
            return Current != null && Current.Kind == kind;
        }

        internal bool RequireCurrentKind(SyntaxKind kind, Func<Exception> func)
        {
            if (!IsCurrentKind(kind))
            {
                throw func();
            }

            return true;
        }

        /// <summary>
        /// Steps back one token. From Position 5, Position becomes 3, Current becomes Tokens[4],
        /// and then Position becomes 4. Position must be at least 1.
        /// </summary>
        internal void Rewind()
        {
            Position -= 2;
            Current = PeekAt(0);
            Position++;
        }

        /// <summary>
        /// Past the end, Current becomes null while Position keeps growing. HasCurrent and
        /// IsCurrentKind test for that null.
        /// </summary>
        internal void Advance()
        {
            Current = PeekAt(0);
            Position++;
        }

        internal void SetPosition(int index)
        {
            Current = Tokens[index];
            Position = index;
        }

        public static SyntaxNode ParseText(SyntaxParserOptions options, string text)
        {
            SyntaxParser parser = new SyntaxParser(options, text);
            return parser.ParseNodes();
        }

        internal SyntaxNode ParseNodes()
        {
            Tokens = Tokenizer.ScanTokens(Text, false).ToArray();
            // Rewrites token kinds in place before parsing, so char literals are handled as
            // strings throughout.
            if (Options.ForceCharAsString)
                Tokens.Where(t => t.Kind == SyntaxKind.Char).ToList().ForEach(t => t.Kind = SyntaxKind.String);
            Advance();
            List<SyntaxNode> statements = SyntaxNodeParser.ParseExpressionList(this, null);
            // The expression list returned while tokens remained, so the input did not parse to
            // its end.
            if (Current != null)
            {
                throw SyntaxErrors.CreateUnexpectedTokenError("Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".", Current);
            }
            return new SyntaxNode(SyntaxKind.Root, statements) { Token = new TokenInfo(SyntaxKind.Root, null, Text, 0, Text.Length) };
        }

        internal TokenInfo PeekNext()
        {
            return PeekAt(0);
        }

        internal TokenInfo PeekAt(int index)
        {
            // Offsets count from the token after Current, so PeekAt(0) is the next token. Only the
            // upper bound is checked.
            index = Position + 1 + index;
            if (index < Tokens.Length)
                return Tokens[index];
            return null;
        }

        /// <summary>
        /// Scans from the next token to the end of the array and stops at no delimiter.
        /// </summary>
        internal bool ContainsKindAhead(SyntaxKind kind)
        {
            int index = 0;
            TokenInfo token = PeekAt(index);
            while (token != null)
            {
                if (token.Kind == kind)
                {
                    return true;
                }

                index++;
                token = PeekAt(index);
            }

            return false;
        }

        public static List<TokenInfo> Tokenize(SyntaxParserOptions options, string code, bool noLicenceCheck = false)
        {
            // Skipped only when the caller passes noLicenceCheck. ParseText never goes through
            // this path.
            if (!noLicenceCheck)
                LicenseGuard.GetLicenceKeys();

            var tokens = Tokenizer.ScanTokens(new StringBuilder(code), false).ToList();
            if (options.ForceCharAsString)
                tokens.Where(t => t.Kind == SyntaxKind.Char).ToList().ForEach(t => t.Kind = SyntaxKind.String);
            return tokens;
        }

    }
}
