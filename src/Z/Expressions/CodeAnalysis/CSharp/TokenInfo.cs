using System.Runtime.InteropServices;
using System.Text;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    /// <summary>
    /// A token of the expression text. Kind and Value may change after creation, because the parser
    /// relabels tokens in place.
    /// </summary>
    [ComVisible(false)]
    public class TokenInfo
    {
        internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int offset, int endIndex)
        {
            Kind = kind;
            Value = value;
            ParserText = parserText;
            Offset = offset;
            EndIndex = endIndex;
        }

        internal SyntaxKind Kind { get; set; }

        internal string Value { get; set; }

        /// <summary>
        /// The text the token was read from.
        /// </summary>
        internal StringBuilder ParserText { get; }

        /// <summary>
        /// The index of the token's first character in ParserText.
        /// </summary>
        internal int Offset { get; }

        /// <summary>
        /// The index of the token's last character in ParserText.
        /// </summary>
        internal int EndIndex { get; }

        /// <summary>
        /// The prefix that the value leaves out, such as "0x" for a hexadecimal number.
        /// </summary>
        internal string Prefix { get; set; }

        /// <summary>
        /// The kind of a numeric literal's suffix, or None.
        /// </summary>
        internal SyntaxKind SuffixKind { get; set; }

        public override string ToString()
        {
            return Prefix + Value;
        }
    }
}
