/*
 * Checks the kind and value of each token, number suffixes, offsets, and errors from
 * `Tokenizer.Tokenize`. Interpolated strings expand into `string.Format` tokens. Comments and
 * region lines yield no tokens.
 */
using System.Linq;
using Xunit;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.Tests
{
    public class TokenizerTests
    {
        [Fact]
        public void Tokenize_ReadsEachKindOfLiteralOperatorAndComment()
        {
            var code = "x += 12 + 3.5f - 0xFFUL * 'c' + \"s\\n\" + @\"v\"\"q\" /* note */ + $\"i{y,3}\" + \"\"\"r\"\"\" + #2024-01-31# // end";
            var tokens = Tokenizer.Tokenize(code);

            var kinds = tokens.Select(t => t.Kind).ToArray();
            // The comments give no tokens, and the interpolated string becomes string . Format (
            // format , { y } ).
            Assert.Equal(new[]
            {
                SyntaxKind.Literal, SyntaxKind.AddAssignmentExpression, SyntaxKind.Number, SyntaxKind.PlusToken, SyntaxKind.Real, SyntaxKind.MinusToken,
                SyntaxKind.Hexadecimal, SyntaxKind.MultiplyExpression, SyntaxKind.Char, SyntaxKind.PlusToken, SyntaxKind.String, SyntaxKind.PlusToken,
                SyntaxKind.String, SyntaxKind.PlusToken,
                SyntaxKind.StringKeyword, SyntaxKind.DotToken, SyntaxKind.Literal, SyntaxKind.OpenParenToken, SyntaxKind.String, SyntaxKind.CommaToken,
                SyntaxKind.AnonymousBodyContainer, SyntaxKind.Literal, SyntaxKind.CloseBraceToken, SyntaxKind.CloseParenToken,
                SyntaxKind.PlusToken, SyntaxKind.String, SyntaxKind.PlusToken, SyntaxKind.DateTimeExpression
            }, kinds);

            // Values lose prefixes, suffixes and quotes: 0xFFUL gives FF, escapes are decoded,
            // doubled verbatim quotes collapse, and the hole becomes {0,3}.
            Assert.Equal(new[] { "x", "+=", "12", "+", "3.5", "-", "FF", "*", "c", "+", "s\n", "+", "v\"q", "+", "string", ".", "Format", "(", "i{0,3}", ",", "{", "y", "}", ")", "+", "r", "+", "2024-01-31" },
                tokens.Select(t => t.Value).ToArray());

            // The suffix is kept in SuffixKind, and ToString puts the 0x prefix back.
            Assert.Equal(SyntaxKind.None, tokens[2].SuffixKind);
            Assert.Equal(SyntaxKind.NumberF, tokens[4].SuffixKind);
            Assert.Equal(SyntaxKind.NumberUL, tokens[6].SuffixKind);
            Assert.Equal("0xFF", tokens[6].ToString());

            // Offset and EndIndex are the first and last characters of the token in the text.
            Assert.Equal(2, tokens[1].Offset);
            // EndIndex is inclusive: += covers 2 and 3, and the six-character 0xFFUL ends at
            // Offset + 5.
            Assert.Equal(3, tokens[1].EndIndex);
            Assert.Equal(code.IndexOf("0xFFUL"), tokens[6].Offset);
            Assert.Equal(code.IndexOf("0xFFUL") + 5, tokens[6].EndIndex);
            Assert.Equal(code.IndexOf('#'), tokens.Last().Offset);
        }

        [Fact]
        public void Tokenize_DropsRegionLinesAndReadsTimeLiterals()
        {
            // The region lines and the comment are skipped, leaving only the ##...## time literal.
            var tokens = Tokenizer.Tokenize("#region setup\r\n##10:30## // c\n#endregion");

            var token = Assert.Single(tokens);
            Assert.Equal(SyntaxKind.TimeExpression, token.Kind);
            Assert.Equal("10:30", token.Value);
        }

        [Fact]
        public void Tokenize_UnsupportedCharacter_GivesItsPosition()
        {
            var error = Assert.Throws<EvalException>(() => Tokenizer.Tokenize("1 + ` 2"));

            // The backtick is at index 4, and the near text starts there.
            Assert.Equal("Unsupported character '`' at position 4 near \"` 2\".", error.Message);
            Assert.Equal(4, error.StartPosition);
        }

        [Fact]
        public void Tokenize_UnclosedString_GivesTheLibraryError()
        {
            var error = Assert.Throws<EvalException>(() => Tokenizer.Tokenize("x + \"abc"));

            Assert.Equal("Unexpected end of string with unclosed string at position 4 near \"\\\"abc\".", error.Message);
        }
    }
}
