/*
 * Turns an expression held in a StringBuilder into TokenInfo values. ReadNextToken skips
 * whitespace and picks a numeric, hexadecimal, identifier or operator reader from the first
 * character. The string, character, comment, date, time and directive readers take a start index
 * and return null when their form does not begin there. Readers record the start index and the
 * index of the last character they consumed, clamped to the last character of the text.
 * Interpolated and raw string readers first read the whole literal, then TokenizeInterpolation
 * rewrites its holes into the tokens of a string.Format call, calling ReadNextToken and
 * Tokenizer.ReadToken again for each hole.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

#pragma warning disable CS1591, CA1031, CA1502, CA1062, CA1801, CA5394, CS1573

/// <summary>Reads literals, comments, directives, identifiers and operators from an expression text into tokens.</summary>
internal static class TokenizerExtensions
{
    internal static readonly Dictionary<string, string> EscapeSequences = new Dictionary<string, string>()
    {
        { "\\\\", "\\" },
        { "\\0", "\0" },
        { "\\a", "\a" },
        { "\\b", "\b" },
        { "\\f", "\f" },
        { "\\n", "\n" },
        { "\\r", "\r" },
        { "\\t", "\t" },
        { "\\v", "\v" },
        { "\\\"", "\"" },
        { "\\'", "'" },
    };

    /// <summary>
    /// Expects index on the first '$' and counts the run of '$' that follows, so for $$"""..."""
    /// dollarCount is 2 and position lands on the first quote. That count becomes the number of
    /// braces that open and close a hole in TokenizeInterpolation. Returns null when no '"' follows
    /// the dollars. A quote run shorter than three throws inside ReadStringLiteral, because isRaw
    /// is true.
    /// </summary>
    internal static List<TokenInfo> TokenizeRawInterpolatedString(this StringBuilder source, int index)
    {
        List<TokenInfo> tokens = null;
        int position = index + 1;
        int dollarCount = 1;

        for (; position < source.Length; position++)
        {
            if (source[position] != '$')
            {
                break;
            }

            dollarCount++;
        }

        // The literal is read with isInterpolated false, so braces are not tracked while reading;
        // holes are found afterwards from the dollar count alone.
        var token = source.ReadStringLiteral(position, true, false);

        if (token != null)
        {
            tokens = token.TokenizeInterpolation(dollarCount);
        }

        return tokens;
    }

    /// <summary>
    /// Same dollar counting as TokenizeRawInterpolatedString, but the literal after the dollars is
    /// delimited by single quotes and read by ReadCharacterLiteral in raw mode.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedCharacterString(this StringBuilder source, int index)
    {
        List<TokenInfo> tokens = null;
        int position = index + 1;
        int dollarCount = 1;

        for (; position < source.Length; position++)
        {
            if (source[position] != '$')
            {
                break;
            }

            dollarCount++;
        }

        var token = source.ReadCharacterLiteral(position, true);

        if (token != null)
        {
            tokens = token.TokenizeInterpolation(dollarCount);
        }

        return tokens;
    }

    /// <summary>
    /// Builds the value of a raw literal whose delimiter is quoteCount quotes long; start is the
    /// first opening quote and end is the last closing quote, both inclusive. Called by
    /// ReadStringLiteral and ReadCharacterLiteral once they find the closing run.
    /// </summary>
    internal static TokenInfo ReadRawStringLiteral(this StringBuilder source, int start, int end, int quoteCount)
    {
        string value;
        // Only Environment.NewLine separates lines here, so on a platform whose newline is CRLF a
        // lone '\n' inside the literal does not start a new line.
        string[] lines = source.ToString(start, end - start + 1).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

        // Single line: drop quoteCount characters at each end. For """abc""" at start 0, end 8,
        // the slice is 9 long and the value is 9 - 3 - 3 = 3 characters from offset 3, which gives
        // abc.
        if (lines.Length == 1)
        {
            value = source.ToString(start + quoteCount, end - start + 1 - quoteCount - quoteCount);
        }
        else
        {
            // Multi-line form: the opening line may hold only the delimiter plus trailing
            // whitespace, and the closing line only leading whitespace plus the delimiter.
            if (lines[0].TrimEnd().Length != quoteCount)
            {
                throw ErrorFactory.CreateEvalException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), start, null);
            }

            if (lines[lines.Length - 1].TrimStart().Length != quoteCount)
            {
                throw ErrorFactory.CreateEvalException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), end - 5, null);
            }

            var builder = new StringBuilder();
            string lastLine = lines[lines.Length - 1];
            // Whatever precedes the closing delimiter on its line is the indentation that every
            // content line must start with and that is stripped from each. With a closing line of
            // four spaces and the delimiter, content lines "    a" and "    b" give a, a newline,
            // then b.
            string indentation = lastLine.Substring(0, lastLine.Length - quoteCount);
            int position = 0;

            for (int i = 1; i < lines.Length - 1; i++)
            {
                string line = lines[i];
                position += line.Length;

                // A blank content line fails this check whenever the closing line is indented,
                // since an empty string does not start with that indentation.
                if (!line.StartsWith(indentation))
                {
                    throw ErrorFactory.CreateEvalException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), position, null);
                }

                // The last content line is appended without a line break, so the value never ends
                // with a newline; earlier lines get Environment.NewLine through AppendLine.
                if (i == lines.Length - 2)
                {
                    builder.Append(line.Substring(indentation.Length));
                }
                else
                {
                    builder.AppendLine(line.Substring(indentation.Length));
                }
            }

            value = builder.ToString();
        }

        return new TokenInfo(SyntaxKind.String, value, source, start, end);
    }

    /// <summary>
    /// Returns null unless the text at index starts with the two characters that open a block
    /// comment. The value holds only the text between the delimiters.
    /// </summary>
    internal static TokenInfo ReadMultiLineComment(this StringBuilder source, int index)
    {
        TokenInfo token = null;

        if (index + 1 < source.Length && source[index] == '/' && source[index + 1] == '*')
        {
            int position = index + 2;
            var value = new StringBuilder();

            while (position < source.Length)
            {
                var character = source[position];
                position++;

                if (character == '*' && position < source.Length && source[position] == '/')
                {
                    break;
                }

                value.Append(character);
            }

            // If no closing delimiter exists the loop runs off the text; no error is raised, and
            // the clamp makes the comment end on the last character.
            position = Math.Min(source.Length - 1, position);
            token = new TokenInfo(SyntaxKind.MultiLineCommentTrivia, value.ToString(), source, index, position);
        }

        return token;
    }

    /// <summary>
    /// Reads a comment that runs to the end of the line; the value excludes the two slashes and the
    /// line break.
    /// </summary>
    internal static TokenInfo ReadSingleLineComment(this StringBuilder source, int index)
    {
        TokenInfo token = null;

        if (index + 1 < source.Length && source[index] == '/' && source[index + 1] == '/')
        {
            int position = index + 2;
            var value = new StringBuilder();

            while (position < source.Length)
            {
                var character = source[position];
                position++;

                // For CRLF the increment has already moved position onto the '\n', so the end
                // index includes the whole line break.
                if (character == '\r' && position < source.Length && source[position] == '\n')
                {
                    break;
                }

                // For a lone '\n' position steps back onto it, so in both cases the token ends on
                // the '\n'. A '\r' not followed by '\n' is kept in the value.
                if (character == '\n')
                {
                    position--;
                    break;
                }

                value.Append(character);
            }

            position = Math.Min(source.Length - 1, position);
            token = new TokenInfo(SyntaxKind.SingleLineCommentTrivia, value.ToString(), source, index, position);
        }

        return token;
    }

    /// <summary>
    /// Requires index to be inside the text, since source[index] is read before any bounds check.
    /// Reads '#', a digit, and everything up to the next '#', with the value lying between the two
    /// hashes; "#12#" gives 12. Returns null when no closing '#' exists.
    /// </summary>
    internal static TokenInfo ReadDateTimeLiteral(this StringBuilder source, int index)
    {
        TokenInfo token = null;

        if (source[index] == '#' && index + 1 < source.Length && source[index + 1] >= '0' && source[index + 1] <= '9')
        {
            int position = index + 2;
            var value = new StringBuilder();
            value.Append(source[index + 1]);

            for (; position < source.Length; position++)
            {
                var character = source[position];

                if (character == '#')
                {
                    token = new TokenInfo(SyntaxKind.DateTimeExpression, value.ToString(), source, index, position);
                    break;
                }

                value.Append(character);
            }
        }

        return token;
    }

    /// <summary>
    /// Recognizes only #region and #endregion; any other '#' returns null. The token is a HashToken
    /// whose value is the rest of the line after the keyword, including its leading space.
    /// </summary>
    internal static TokenInfo ReadHashDirective(this StringBuilder source, int index)
    {
        TokenInfo token = null;
        var value = new StringBuilder();

        // Local function that appends the rest of the line to the shared value builder and returns
        // the end index, using the same line-break handling as ReadSingleLineComment.
        int ReadText(int position)
        {
            if (position < source.Length)
            {
                // The character right after the keyword must be a space or a line break, so
                // "#regionX" throws instead of reading a shorter keyword. Nothing is checked when
                // the keyword ends the text, and the value is then empty.
                bool lineEnd = source[position] == '\r' && position + 1 < source.Length && source[position + 1] == '\n' || source[position] == '\n';

                if (!lineEnd && source[position] != ' ')
                {
                    throw ErrorFactory.CreatePositionException("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", source, index);
                }
            }

            while (position < source.Length)
            {
                var character = source[position];
                position++;

                if (character == '\r' && position < source.Length && source[position] == '\n')
                {
                    break;
                }

                if (character == '\n')
                {
                    position--;
                    break;
                }

                value.Append(character);
            }

            return Math.Min(source.Length - 1, position);
        }

        // For "#region Setup" followed by '\n', ReadText starts at index + 7 and the value is "
        // Setup", with the end on the '\n'.
        if (index + 6 < source.Length && source[index] == '#' && source[index + 1] == 'r' && source[index + 2] == 'e' && source[index + 3] == 'g' && source[index + 4] == 'i' && source[index + 5] == 'o' && source[index + 6] == 'n')
        {
            int end = ReadText(index + 7);
            token = new TokenInfo(SyntaxKind.HashToken, value.ToString(), source, index, end);
        }
        else if (index + 9 < source.Length && source[index] == '#' && source[index + 1] == 'e' && source[index + 2] == 'n' && source[index + 3] == 'd' && source[index + 4] == 'r' && source[index + 5] == 'e' && source[index + 6] == 'g' && source[index + 7] == 'i' && source[index + 8] == 'o' && source[index + 9] == 'n')
        {
            int end = ReadText(index + 10);
            token = new TokenInfo(SyntaxKind.HashToken, value.ToString(), source, index, end);
        }

        return token;
    }

    /// <summary>
    /// Reads 0x or 0X followed by hex digits and an optional letter suffix. The value holds only
    /// the digits, and the prefix goes into Prefix.
    /// </summary>
    internal static TokenInfo ReadHexadecimalLiteral(this StringBuilder source, int index)
    {
        TokenInfo token = null;

        if (index + 1 < source.Length && source[index] == '0' && (source[index + 1] == 'x' || source[index + 1] == 'X'))
        {
            var digits = new StringBuilder();
            StringBuilder suffix = null;
            string prefix = string.Concat(source[index], source[index + 1]);
            int position = index + 2;
            bool hasSuffix = false;
            bool hasDigits = false;

            while (position < source.Length)
            {
                var character = source[position];
                bool isHexDigit = character >= '0' && character <= '9' || character >= 'a' && character <= 'f' || character >= 'A' && character <= 'F';

                // Hex letters count as digits only before any suffix starts, so a suffix cannot
                // begin with a-f: "0x10f" reads the digits 10f with no suffix, while "0xFFul"
                // reads FF with suffix ul.
                if (isHexDigit && !hasSuffix)
                {
                    hasDigits = true;
                    digits.Append(character);
                }
                else if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z')
                {
                    if (!hasSuffix)
                    {
                        suffix = new StringBuilder();
                        hasSuffix = true;
                    }

                    suffix.Append(character);
                }
                else
                {
                    // Steps back so that after the clamp the end index is the last character
                    // consumed and not the one that stopped the loop.
                    position--;
                    break;
                }

                position++;
            }

            position = Math.Min(source.Length - 1, position);

            // "0x" with no digits gives null. A suffix is looked up in Tokenizer.KeywordKinds
            // under the key "{#" + suffix + "}", for example "{#ul}".
            if (hasDigits)
            {
                token = new TokenInfo(SyntaxKind.Hexadecimal, digits.ToString(), source, index, position)
                {
                    Prefix = prefix,
                    SuffixKind = suffix != null ? Tokenizer.KeywordKinds["{#" + suffix.ToString() + "}"] : SyntaxKind.None
                };
            }
        }

        return token;
    }

    internal static TokenInfo ReadIdentifier(this StringBuilder source, int index)
    {
        TokenInfo token = null;
        var builder = new StringBuilder();
        int position = index;
        bool isVerbatim = false;
        bool hasLetter = false;

        while (position < source.Length)
        {
            var character = source[position];

            if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z' || character == '_' || char.IsLetter(character))
            {
                hasLetter = true;
                builder.Append(character);
            }
            else if (character == '\\' && position + 5 < source.Length && source[position + 1] == 'u')
            {
                if (!isVerbatim)
                {
                    isVerbatim = true;
                    builder.Insert(0, '@');
                }

                hasLetter = true;
                builder.Append(Regex.Unescape(source.ToString(position, 6)));
                position += 5;
            }
            else if (character >= '0' && character <= '9' && hasLetter)
            {
                // Digits are accepted only after a letter, '_' or escape has been seen; a leading
                // digit stops the loop at once.
                builder.Append(character);
            }
            else if (character == '@' && builder.Length == 0)
            {
                // '@' is accepted only as the first character, marking a verbatim identifier; a
                // later '@' ends it.
                isVerbatim = true;
                builder.Append(character);
            }
            else
            {
                position--;
                break;
            }

            position++;
        }

        position = Math.Min(source.Length - 1, position);

        if (hasLetter)
        {
            string value = builder.ToString();

            // The full text, including any leading '@', is looked up in Tokenizer.KeywordKinds; a
            // match gives that kind and anything else becomes SyntaxKind.Literal.
            token = Tokenizer.KeywordKinds.TryGetValue(value, out var tokenKind)
                ? new TokenInfo(tokenKind, value, source, index, position)
                : new TokenInfo(SyntaxKind.Literal, value, source, index, position);
        }

        return token;
    }

    /// <summary>
    /// Reads an integer or a real number with an optional exponent and a letter suffix. A period or
    /// an exponent makes the kind Real.
    /// </summary>
    internal static TokenInfo ReadNumericLiteral(this StringBuilder source, int index)
    {
        TokenInfo token = null;
        var digits = new StringBuilder();
        StringBuilder suffix = null;
        int position = index;
        bool hasPeriod = false;
        bool hasExponent = false;
        bool hasDigits = false;
        bool hasSuffix = false;

        while (position < source.Length)
        {
            var character = source[position];

            // Digits after a suffix letter stop the literal, so "12L3" reads 12 with suffix L and
            // leaves 3 for the next token.
            if (character >= '0' && character <= '9' && !hasSuffix)
            {
                hasDigits = true;
                digits.Append(character);
            }
            else if (character == '.' && !hasPeriod && !hasExponent && !hasSuffix && position + 1 < source.Length && source[position + 1] >= '0' && source[position + 1] <= '9')
            {
                // A period is taken only if a digit follows and no period, exponent or suffix came
                // before, so in "1.ToString" the literal stops before the '.'.
                hasPeriod = true;
                digits.Append(character);
            }
            else if ((character == 'e' || character == 'E') && !hasExponent && !hasSuffix && position + 1 < source.Length
                     && (source[position + 1] == '+' || source[position + 1] == '-' || source[position + 1] >= '0' && source[position + 1] <= '9'))
            {
                // The character after e or E, a sign or a digit, is consumed in the same step.
                // "1.5e-3f" gives digits 1.5e-3, suffix f and kind Real; an 'e' with no sign or
                // digit after it becomes the start of a suffix.
                hasExponent = true;
                digits.Append(character);
                position++;
                digits.Append(source[position]);
            }
            else if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z')
            {
                if (!hasSuffix)
                {
                    // The first letter that is not part of an exponent opens the suffix and later
                    // letters extend it, for example "12ul" gives suffix ul.
                    suffix = new StringBuilder();
                    hasSuffix = true;
                }

                suffix.Append(character);
            }
            else
            {
                position--;
                break;
            }

            position++;
        }

        position = Math.Min(source.Length - 1, position);

        if (hasDigits)
        {
            // When ReadNextToken starts this reader on a period, as in ".5", the digits are .5 and
            // the kind is Real because hasPeriod is set.
            token = new TokenInfo(hasPeriod || hasExponent ? SyntaxKind.Real : SyntaxKind.Number, digits.ToString(), source, index, position)
            {
                SuffixKind = suffix != null ? Tokenizer.KeywordKinds["{#" + suffix.ToString() + "}"] : SyntaxKind.None
            };
        }

        return token;
    }

    /// <summary>
    /// Collects a run of ASCII punctuation from index, then keeps the longest prefix of that run
    /// found in Tokenizer.KeywordKinds. Returns null if no prefix of the run is a known entry.
    /// </summary>
    internal static TokenInfo ReadOperatorOrPunctuation(this StringBuilder source, int index)
    {
        TokenInfo token = null;
        var value = new StringBuilder();
        int position = index;

        while (position < source.Length)
        {
            var character = source[position];

            // A quote ends the run and is kept in it, but position stays on it. The trimming loop
            // below drops it again unless the run including the quote is a known entry.
            if (character == '\'' || character == '"')
            {
                value.Append(character);
                break;
            }

            // A comment opener is returned as a two-character run when it starts the run;
            // otherwise the run stops before it so the comment is left for its own reader.
            if (character == '/' && position + 1 < source.Length && (source[position + 1] == '/' || source[position + 1] == '*'))
            {
                if (value.Length == 0)
                {
                    value.Append(character);
                    position++;
                    value.Append(source[position]);
                    break;
                }

                position--;
                break;
            }

            // These four ranges are all printable ASCII except letters and digits; anything else,
            // such as a space, ends the run.
            if (character >= '!' && character <= '/' || character >= ':' && character <= '@' || character >= '[' && character <= '`' || character >= '{' && character <= '~')
            {
                value.Append(character);
                position++;
            }
            else
            {
                position--;
                break;
            }
        }

        position = Math.Min(source.Length - 1, position);

        // A run that starts with three or more '$' is cut so that it starts one character before
        // the last '$' in the run; "$$$$" becomes "$$". position is not moved by this cut.
        if (value.Length > 2 && value[0] == '$' && value[1] == '$' && value[2] == '$')
        {
            int lastDollar = 2;

            for (int i = 3; i < value.Length; i++)
            {
                if (value[i] == '$')
                {
                    lastDollar = i;
                }
            }

            value = value.Remove(0, lastDollar - 1);
        }

        // Longest match: "+=(" is not an entry, so '(' is dropped and position moves back one;
        // "+=" then matches and the token ends on the '='.
        while (token == null && value.Length > 0)
        {
            string text = value.ToString();

            if (Tokenizer.KeywordKinds.TryGetValue(text, out var tokenKind))
            {
                token = new TokenInfo(tokenKind, text, source, index, position);
            }
            else
            {
                value.Remove(value.Length - 1, 1);
                position--;
            }
        }

        return token;
    }

    /// <summary>
    /// Reads @"..." with index on the '@'. offset 1 lets the @$"..." form skip the '$' between '@'
    /// and the quote. Requires index to be inside the text, since source[index] is read before any
    /// bounds check.
    /// </summary>
    internal static TokenInfo ReadVerbatimString(this StringBuilder source, int index, int offset = 0)
    {
        TokenInfo token = null;

        if (source[index] == '@' && index + 1 + offset < source.Length && source[index + 1 + offset] == '"')
        {
            var value = new StringBuilder();
            int position = index + 2 + offset;

            for (; position < source.Length; position++)
            {
                var character = source[position];

                // A doubled quote stands for one quote and both are consumed, so @"a""b" gives
                // a"b; backslashes are copied as they are.
                if (character == '"' && position + 1 < source.Length && source[position + 1] == '"')
                {
                    value.Append(character);
                    position++;
                }
                else if (character == '"')
                {
                    token = new TokenInfo(SyntaxKind.String, value.ToString(), source, index, position);
                    break;
                }
                else
                {
                    value.Append(character);
                }
            }

            // Unlike the date and time readers, an unterminated verbatim literal throws instead of
            // returning null.
            if (token == null)
            {
                throw ErrorFactory.CreatePositionException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, index);
            }
        }

        return token;
    }

    /// <summary>
    /// Single-quote counterpart of ReadVerbatimString: @'...' with '' standing for one quote, and
    /// offset 1 for the @$'...' form.
    /// </summary>
    internal static TokenInfo ReadVerbatimCharacterLiteral(this StringBuilder source, int index, int offset = 0)
    {
        TokenInfo token = null;

        if (source[index] == '@' && index + 1 + offset < source.Length && source[index + 1 + offset] == '\'')
        {
            var value = new StringBuilder();
            int position = index + 2 + offset;

            for (; position < source.Length; position++)
            {
                var character = source[position];

                if (character == '\'' && position + 1 < source.Length && source[position + 1] == '\'')
                {
                    value.Append(character);
                    position++;
                }
                else if (character == '\'')
                {
                    // The kind is always String here, even for a one-character value, whereas
                    // ReadCharacterLiteral picks Char for one character.
                    token = new TokenInfo(SyntaxKind.String, value.ToString(), source, index, position);
                    break;
                }
                else
                {
                    value.Append(character);
                }
            }

            if (token == null)
            {
                throw ErrorFactory.CreatePositionException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, index);
            }
        }

        return token;
    }

    /// <summary>
    /// Handles $"...", $@"..." and @$"..."; index is on the first of the two prefix characters.
    /// Each form is read into one String token, then TokenizeInterpolation with one brace per hole.
    /// Returns null when neither prefix pair matches.
    /// </summary>
    internal static List<TokenInfo> ReadInterpolatedVerbatimString(this StringBuilder source, int index)
    {
        List<TokenInfo> tokens = null;

        if (index + 1 < source.Length)
        {
            var first = source[index];
            var second = source[index + 1];
            TokenInfo token = null;

            // The plain $"..." form goes through ReadStringLiteral with isInterpolated set, so
            // escapes inside quoted text within a hole stay as written.
            if (first == '$' && second == '"')
            {
                token = source.ReadStringLiteral(index + 1, false, true);
            }
            else if (first == '$' && second == '@')
            {
                token = source.ReadVerbatimString(index + 1, 0);
            }
            else if (first == '@' && second == '$')
            {
                // For @$ the '@' is at index and the quote at index + 2, hence offset 1.
                token = source.ReadVerbatimString(index, 1);
            }

            if (token != null)
            {
                tokens = token.TokenizeInterpolation(1);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Single-quote counterpart of ReadInterpolatedVerbatimString for $'...', $@'...' and @$'...'.
    /// The $'...' form is read by ReadCharacterLiteral, which does not track braces or quoted text
    /// inside holes.
    /// </summary>
    internal static List<TokenInfo> ReadInterpolatedCharacterLiteral(this StringBuilder source, int index)
    {
        List<TokenInfo> tokens = null;

        if (index + 1 < source.Length)
        {
            var first = source[index];
            var second = source[index + 1];
            TokenInfo token = null;

            if (first == '$' && second == '\'')
            {
                token = source.ReadCharacterLiteral(index + 1, false);
            }
            else if (first == '$' && second == '@')
            {
                token = source.ReadVerbatimCharacterLiteral(index + 1, 0);
            }
            else if (first == '@' && second == '$')
            {
                token = source.ReadVerbatimCharacterLiteral(index, 1);
            }

            if (token != null)
            {
                tokens = token.TokenizeInterpolation(1);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Reads a double-quoted literal starting at index. One opening quote gives a regular literal
    /// with escapes; three or more give a raw literal finished by ReadRawStringLiteral, even when
    /// isRaw is false. isInterpolated makes the reader track holes so that quotes inside a hole do
    /// not end the literal. Returns null if index is not on a quote, and throws if the literal is
    /// unterminated.
    /// </summary>
    internal static TokenInfo ReadStringLiteral(this StringBuilder source, int index, bool isRaw, bool isInterpolated)
    {
        TokenInfo token = null;
        var value = new StringBuilder();
        int braceDepth = 0;
        bool inQuote = false;

        if (index < source.Length && source[index] == '"')
        {
            int position = index + 1;
            int quoteCount = 1;

            // Counts the whole run of opening quotes; the loop below then starts just after it.
            while (position < source.Length && source[position] == '"')
            {
                quoteCount++;
                position++;
            }

            // Exactly two quotes are the empty string "": the count becomes 1 and position steps
            // back onto the second quote, which closes the literal at once with an empty value.
            if (quoteCount == 2)
            {
                quoteCount = 1;
                position--;
            }

            // A raw read needs at least three quotes, so one or two quotes throw here.
            if (isRaw && quoteCount == 1)
            {
                throw ErrorFactory.CreateEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(position, source.Length - position), position, null);
            }

            for (; position < source.Length; position++)
            {
                var character = source[position];

                // Regular literal; the raw branch below skips content and only looks for a closing
                // run of quoteCount quotes.
                if (quoteCount == 1)
                {
                    if (character == '\\' && position + 1 < source.Length)
                    {
                        var next = source[position + 1];

                        if (next == '\\' || next == '"' || next == '0' || next == 'a' || next == 'b' || next == 'f' || next == 'n' || next == 'r' || next == 't' || next == 'v')
                        {
                            // Inside a quoted string within a hole the escape is kept as its two
                            // characters, so the inner literal still reads correctly when the hole
                            // is tokenized again later.
                            if (isInterpolated && inQuote)
                            {
                                value.Append(character);
                                value.Append(next);
                            }
                            else
                            {
                                value.Append(EscapeSequences[new string(new[] { character, next })]);
                            }

                            position++;
                            continue;
                        }
                    }

                    if (character == '\\' && position + 1 < source.Length && source[position + 1] == 'u')
                    {
                        if (position + 5 >= source.Length)
                        {
                            throw ErrorFactory.CreateEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(position, source.Length - position), position, null);
                        }

                        string escape = source.ToString(position, 6);
                        value.Append(Regex.Unescape(escape));
                        position += 5;
                        continue;
                    }

                    if (character == '"')
                    {
                        // Inside a hole a quote belongs to a nested literal: it is copied to the
                        // value (the table maps backslash-quote to a plain quote) and toggles
                        // inQuote instead of ending the string.
                        if (isInterpolated && braceDepth != 0)
                        {
                            value.Append(EscapeSequences[new string(new[] { '\\', character })]);
                            inQuote = !inQuote;
                            continue;
                        }

                        token = new TokenInfo(SyntaxKind.String, value.ToString(), source, index, position);
                        break;
                    }

                    // A doubled brace is an escaped brace, copied whole with no depth change. A
                    // single '{' outside a nested quote opens a hole, so for $"a{b}c" braceDepth
                    // is 1 between the braces.
                    if (isInterpolated && character == '{')
                    {
                        value.Append(character);

                        if (position + 1 < source.Length && source[position + 1] == '{')
                        {
                            value.Append(source[position + 1]);
                            position++;
                        }
                        else if (!inQuote)
                        {
                            braceDepth++;
                        }
                    }
                    else if (isInterpolated && character == '}')
                    {
                        // Mirrors the '{' case: "}}" is copied whole, and a single '}' closes a
                        // hole only if one is open and no nested quote is open.
                        value.Append(character);

                        if (position + 1 < source.Length && source[position + 1] == '}')
                        {
                            value.Append(source[position + 1]);
                            position++;
                        }
                        else if (braceDepth > 0 && !inQuote)
                        {
                            braceDepth--;
                        }
                    }
                    else
                    {
                        value.Append(character);
                    }
                }
                else if (character == '"' && position + quoteCount <= source.Length)
                {
                    // The closing run must be exactly quoteCount quotes starting here; the raw
                    // value is rebuilt from the whole span between index and the last closing
                    // quote.
                    if (source.ToString(position, quoteCount) == new string('"', quoteCount))
                    {
                        token = source.ReadRawStringLiteral(index, position + quoteCount - 1, quoteCount);
                        break;
                    }
                }
            }

            if (token == null)
            {
                throw ErrorFactory.CreatePositionException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, index);
            }
        }

        return token;
    }

    /// <summary>
    /// Single-quote counterpart of ReadStringLiteral with the same quote counting, raw handling and
    /// escapes, but with no interpolation tracking. Returns null if index is not on a quote, and
    /// throws if the literal is unterminated.
    /// </summary>
    internal static TokenInfo ReadCharacterLiteral(this StringBuilder source, int index, bool isRaw)
    {
        TokenInfo token = null;

        if (index < source.Length && source[index] == '\'')
        {
            var value = new StringBuilder();
            int position = index + 1;
            int quoteCount = 1;

            while (position < source.Length && source[position] == '\'')
            {
                quoteCount++;
                position++;
            }

            if (quoteCount == 2)
            {
                quoteCount = 1;
                position--;
            }

            if (isRaw && quoteCount == 1)
            {
                throw ErrorFactory.CreateEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(position, source.Length - position), position, null);
            }

            for (; position < source.Length; position++)
            {
                var character = source[position];

                if (quoteCount == 1)
                {
                    if (character == '\\' && position + 1 < source.Length)
                    {
                        var next = source[position + 1];

                        if (next == '\\' || next == '\'' || next == '0' || next == 'a' || next == 'b' || next == 'f' || next == 'n' || next == 'r' || next == 't' || next == 'v')
                        {
                            value.Append(EscapeSequences[new string(new[] { character, next })]);
                            position++;
                            continue;
                        }
                    }

                    if (character == '\\' && position + 1 < source.Length && source[position + 1] == 'u')
                    {
                        if (position + 5 >= source.Length)
                        {
                            throw ErrorFactory.CreateEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(position, source.Length - position), position, null);
                        }

                        string escape = source.ToString(position, 6);
                        value.Append(Regex.Unescape(escape));
                        position += 5;
                        continue;
                    }

                    if (character == '\'')
                    {
                        string text = value.ToString();
                        // Exactly one character gives a Char token; an empty or longer value gives
                        // a String, so 'ab' becomes the String ab.
                        token = new TokenInfo(text.Length == 1 ? SyntaxKind.Char : SyntaxKind.String, text, source, index, position);
                        break;
                    }

                    value.Append(character);
                }
                else if (character == '\'' && position + quoteCount <= source.Length)
                {
                    if (source.ToString(position, quoteCount) == new string('\'', quoteCount))
                    {
                        token = source.ReadRawStringLiteral(index, position + quoteCount - 1, quoteCount);
                        break;
                    }
                }
            }

            if (token == null)
            {
                throw ErrorFactory.CreatePositionException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, index);
            }
        }

        return token;
    }

    /// <summary>
    /// Rewrites the value of an interpolated literal into the tokens of string.Format(format,
    /// {arg0}, {arg1}, ...). Literal text goes into the format with holes replaced by {0}, {1} and
    /// so on, and each hole's tokens become one argument. For $"a{x}b" the format is a{0}b and the
    /// only argument is x. dollarCount is the number of braces that open and close a hole.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolation(this TokenInfo token, int dollarCount = 1)
    {
        var arguments = new List<List<TokenInfo>>();
        var format = new StringBuilder();
        var tokens = new List<TokenInfo>();
        // Positions are read from the literal's value, not the source; every emitted token carries
        // the original literal's start and end.
        var text = new StringBuilder(token.Value);
        int position = 0;
        int start = token.Offset;
        int end = token.EndIndex;
        bool inFormat = false;

        while (position < text.Length)
        {
            var character = text[position];

            // With one dollar, "{{" is an escaped brace and is copied as it is, since
            // string.Format reads it the same way.
            if (dollarCount == 1 && character == '{' && position + 1 < text.Length && text[position + 1] == '{')
            {
                format.Append(character);
                position++;
                format.Append(character);
            }
            else if (character == '{' && (dollarCount == 1 || position + dollarCount <= text.Length && text.ToString(position, dollarCount) == new string('{', dollarCount)))
            {
                // A hole opens on one '{', or on dollarCount braces in a raw literal. One extra
                // brace after that run is a literal brace, written as "{{" in the format.
                position += dollarCount;

                if (dollarCount > 1 && text[position] == '{')
                {
                    format.Append(character);
                    format.Append(character);
                    position++;
                }

                var expressionTokens = new List<TokenInfo>();
                var formatTokens = new List<TokenInfo>();
                int parenDepth = 0;
                int braceDepth = 1;
                int lastPosition = -1;

                while (true)
                {
                    // If a pass reads no token that moves position forward, the loop would never
                    // end, so it throws instead.
                    if (position == lastPosition)
                    {
                        throw new Exception("Unexpected general error occured.");
                    }

                    lastPosition = position;

                    if (position < text.Length && text[position] == ' ')
                    {
                        position++;
                        continue;
                    }

                    // ReadNextToken returns null at the end of the text, which leaves the loop
                    // without closing the hole or adding an argument.
                    var current = text.ReadNextToken(position);

                    if (current == null)
                    {
                        break;
                    }

                    List<TokenInfo> expanded = null;

                    if (!inFormat)
                    {
                        // Outside a format specifier each token goes through Tokenizer.ReadToken,
                        // which may replace current and yields the tokens added to the expression;
                        // format text is kept as raw tokens.
                        expanded = Tokenizer.ReadToken(text, ref current).ToList();
                    }

                    if (current.Kind == SyntaxKind.OpenBraceToken)
                    {
                        braceDepth++;
                    }
                    else if (current.Kind == SyntaxKind.CloseBraceToken)
                    {
                        braceDepth--;
                    }

                    // The hole ends at the '}' that brings braceDepth back to zero, so braces of
                    // nested lambdas or initializers stay in the expression. A raw literal then
                    // needs dollarCount - 1 more '}' right after it, or this throws.
                    if (current.Kind == SyntaxKind.CloseBraceToken && braceDepth == 0)
                    {
                        for (int count = 1; count < dollarCount; count++)
                        {
                            position++;
                            current = text.ReadNextToken(position);

                            if (current == null || current.Kind != SyntaxKind.CloseBraceToken)
                            {
                                throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
                            }
                        }

                        // The format item is numbered by how many arguments exist so far, so holes
                        // are numbered 0, 1, 2 in order.
                        format.Append("{");
                        format.Append(arguments.Count);

                        if (expressionTokens.Count > 2)
                        {
                            // A trailing ",n", ",-n" or ":x" (alignment or format) is moved from the
                            // expression into the format item.
                            var size = expressionTokens.Count > 3 && expressionTokens[expressionTokens.Count - 3].Kind == SyntaxKind.CommaToken && expressionTokens[expressionTokens.Count - 2].Kind == SyntaxKind.MinusToken ? 3 : 2;
                            // For tokens x , 5 the count is 3, so size is 2 and ", 5" moves to the
                            // format item. For x , - 5 the count is 4 and a comma and a minus
                            // precede the last token, so size is 3.
                            if (expressionTokens[expressionTokens.Count - size].Kind == SyntaxKind.CommaToken || expressionTokens[expressionTokens.Count - size].Kind == SyntaxKind.ColonToken)
                            {
                                foreach (var item in expressionTokens.Skip(expressionTokens.Count - size))
                                    format.Append(item);
                                expressionTokens.RemoveRange(expressionTokens.Count - size, size);
                            }
                        }

                        format.Append("}");

                        // After a format specifier the argument becomes (expr).ToString("spec"),
                        // with the spec joined from the format token values; {n:0.00} gives
                        // (n).ToString("0.00") and the format item stays {0}.
                        if (inFormat)
                        {
                            inFormat = false;

                            if (formatTokens.Count == 0)
                            {
                                throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
                            }

                            var wrapped = new List<TokenInfo>
                            {
                                new TokenInfo(SyntaxKind.OpenParenToken, "(", text, start, end)
                            };

                            wrapped.AddRange(expressionTokens.ToList());
                            wrapped.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", format, start, end));
                            wrapped.Add(new TokenInfo(SyntaxKind.DotToken, ".", text, start, end));
                            wrapped.Add(new TokenInfo(SyntaxKind.Literal, "ToString", text, start, end));
                            wrapped.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", text, start, end));
                            wrapped.Add(new TokenInfo(SyntaxKind.String, string.Join("", formatTokens.Select(x => x.Value)), text, start, end));
                            wrapped.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", format, start, end));

                            expressionTokens = wrapped;
                        }

                        arguments.Add(expressionTokens);
                        break;
                    }

                    // A ':' outside parentheses starts the format specifier, so the colon of a
                    // conditional expression must sit inside parentheses to stay in the
                    // expression.
                    if (current.Kind == SyntaxKind.ColonToken && parenDepth == 0 && !inFormat)
                    {
                        inFormat = true;
                        position = current.EndIndex + 1;
                        continue;
                    }

                    if (inFormat)
                    {
                        formatTokens.Add(current);
                    }
                    else
                    {
                        if (current.Kind == SyntaxKind.OpenParenToken)
                        {
                            parenDepth++;
                        }

                        if (current.Kind == SyntaxKind.CloseParenToken && parenDepth > 0)
                        {
                            parenDepth--;
                        }

                        expressionTokens.AddRange(expanded);
                    }

                    position = current.EndIndex + 1;
                }
            }
            else if (dollarCount > 1 && (character == '{' || character == '}'))
            {
                // In a raw literal a lone brace is plain text, so it is doubled to stay literal
                // for string.Format; with dollarCount 2, "{x}" becomes "{{x}}" in the format.
                format.Append(character);
                format.Append(character);
            }
            else
            {
                format.Append(character);
            }

            // After a hole position still points at its last closing brace, so this increment
            // moves past it.
            position++;
        }

        // Emits string . Format ( "format", then each argument wrapped in an
        // AnonymousBodyContainer '{' and a closing '}', then ')'.
        tokens.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", text, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.DotToken, ".", text, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.Literal, "Format", text, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", text, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.String, format.ToString(), text, start, end));

        foreach (var argument in arguments)
        {
            tokens.Add(new TokenInfo(SyntaxKind.CommaToken, ",", text, start, end));
            tokens.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", text, start, end));
            tokens.AddRange(argument);
            tokens.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", text, start, end));
        }

        tokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", format, start, end));

        return tokens;
    }

    /// <summary>
    /// Reads "##", a digit, and everything up to the next "##", with the value lying between them;
    /// "##5##" gives 5 and ends on the second closing '#'. Returns null when there is no closing
    /// pair.
    /// </summary>
    internal static TokenInfo ReadTimeLiteral(this StringBuilder source, int index)
    {
        TokenInfo token = null;

        if (index + 2 < source.Length && source[index] == '#' && source[index + 1] == '#' && source[index + 2] >= '0' && source[index + 2] <= '9')
        {
            int position = index + 3;
            var value = new StringBuilder();
            value.Append(source[index + 2]);

            for (; position < source.Length; position++)
            {
                var character = source[position];

                if (character == '#' && position + 1 < source.Length && source[position + 1] == '#')
                {
                    position++;
                    token = new TokenInfo(SyntaxKind.TimeExpression, value.ToString(), source, index, position);
                    break;
                }

                value.Append(character);
            }
        }

        return token;
    }

    /// <summary>
    /// Returns null when index is at or past the end. Skips spaces, tabs and line breaks; if only
    /// whitespace remains, returns a Trivia token with a null value at the text's length. Strings,
    /// comments and '#' forms are not dispatched here, so a quote or '#' goes to
    /// ReadOperatorOrPunctuation.
    /// </summary>
    internal static TokenInfo ReadNextToken(this StringBuilder source, int index)
    {
        if (index >= source.Length)
        {
            return null;
        }

        var currentIndex = index;
        var character = source[currentIndex];

        while (character == ' ' || character == '\r' || character == '\n' || character == '\t')
        {
            currentIndex++;

            if (currentIndex >= source.Length)
            {
                return new TokenInfo(SyntaxKind.Trivia, null, source, currentIndex, currentIndex);
            }

            character = source[currentIndex];
        }

        TokenInfo token;

        // A period followed by a digit starts a number such as .5; otherwise it is member-access
        // or other punctuation.
        if (character == '.')
        {
            if (currentIndex + 1 < source.Length && source[currentIndex + 1] >= '0' && source[currentIndex + 1] <= '9')
            {
                token = source.ReadNumericLiteral(currentIndex);
            }
            else
            {
                token = source.ReadOperatorOrPunctuation(currentIndex);
            }
        }
        else if (character == '0')
        {
            if (currentIndex + 1 < source.Length && (source[currentIndex + 1] == 'x' || source[currentIndex + 1] == 'X'))
            {
                token = source.ReadHexadecimalLiteral(currentIndex);
            }
            else
            {
                token = source.ReadNumericLiteral(currentIndex);
            }
        }
        else if (character >= '0' && character <= '9')
        {
            token = source.ReadNumericLiteral(currentIndex);
        }
        else if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z' || char.IsLetter(character))
        {
            token = source.ReadIdentifier(currentIndex);
        }
        else if (character == '@')
        {
            if (currentIndex + 1 < source.Length && (source[currentIndex + 1] == '_' || source[currentIndex + 1] >= 'a' && source[currentIndex + 1] <= 'z' || source[currentIndex + 1] >= 'A' && source[currentIndex + 1] <= 'Z'))
            {
                var identifier = source.ReadIdentifier(currentIndex);
                // ReadIdentifier chooses the kind with the '@' still in the text, and only the
                // value then drops its first character, so "@abc" gives the value abc.
                if (identifier != null) identifier.Value = identifier.Value.Substring(1);
                token = identifier ?? source.ReadOperatorOrPunctuation(currentIndex);
            }
            else
            {
                token = source.ReadOperatorOrPunctuation(currentIndex);
            }
        }
        else if (character == '_')
        {
            // '_' followed by a space, '_', a letter or a digit is read as an identifier, so a
            // lone "_" is an identifier; any other character after it sends '_' to the punctuation
            // reader.
            if (currentIndex + 1 < source.Length && (source[currentIndex + 1] == ' ' || source[currentIndex + 1] == '_' || source[currentIndex + 1] >= 'a' && source[currentIndex + 1] <= 'z' || source[currentIndex + 1] >= 'A' && source[currentIndex + 1] <= 'Z' || source[currentIndex + 1] >= '0' && source[currentIndex + 1] <= '9'))
            {
                token = source.ReadIdentifier(currentIndex) ?? source.ReadOperatorOrPunctuation(currentIndex);
            }
            else
            {
                token = source.ReadOperatorOrPunctuation(currentIndex);
            }
        }
        else if (character >= '!' && character <= '/' || character >= ':' && character <= '@' || character >= '[' && character <= '`' || character >= '{' && character <= '~')
        {
            token = source.ReadOperatorOrPunctuation(currentIndex);
        }
        else
        {
            // Any character outside these groups, such as a control character or a non-letter
            // outside ASCII, stops tokenizing with an exception.
            throw ErrorFactory.CreateEvalException("Unsupported character '{0}' at position {1} near \"{2}\".", source, character.ToString(), currentIndex, null);
        }

        return token;
    }
}
