using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using System;
using System.Linq;

/// <summary>
/// A rule holds a delegate that parses a single operand when the current token matches. On a match
/// it stores the node in Tag and sets HasValue, and on no match it leaves the holder unchanged.
/// </summary>
internal class ParseRule
{
    internal Action<ValueHolder<SyntaxParser, SyntaxNode>> validators;
    internal bool isLeading;
    internal bool isTrailing;
    internal bool isEnabled;

    internal static ParseRule ForKinds(params SyntaxKind[] kinds)
    {
        ParseRule mode = new ParseRule();
        // Lists of one to three kinds are checked with direct comparisons, and longer lists fall
        // back to Any. The result is the same for every length.
        if (kinds.Length == 1)
        {
            // Each validator is added with +=, so a rule could hold several. All of them would
            // run, and a later match would overwrite Tag.
            mode.validators += w =>
                    {
                        if (w.Value.IsCurrentKind(kinds[0]))
                        {
                            w.Tag = SyntaxNodeParser.ParseNoOperand(w.Value);
                            w.HasValue = true;
                        }
                    };
        }
        else if (kinds.Length == 2)
        {
            mode.validators += w => {
                if ((w.Value.IsCurrentKind(kinds[0]) || w.Value.IsCurrentKind(kinds[1]))) {
                    w.Tag = SyntaxNodeParser.ParseNoOperand(w.Value);
                    w.HasValue = true;
                    return;
                }
                return;
            };
        }
        else if (kinds.Length == 3)
        {
            mode.validators += w => {
                if (w.Value.IsCurrentKind(kinds[0]) || w.Value.IsCurrentKind(kinds[1]) || w.Value.IsCurrentKind(kinds[2])) {
                    w.Tag = SyntaxNodeParser.ParseNoOperand(w.Value);
                    w.HasValue = true;
                    return;
                }
                return;
            };
        }
        else
        {
            mode.validators += w => {
                if (kinds.Any(new Func<SyntaxKind, bool>(w.Value.IsCurrentKind))) {
                    w.Tag = SyntaxNodeParser.ParseNoOperand(w.Value);
                    w.HasValue = true;
                    return;
                }
                return;
            };
        }
        return mode;
    }

    /// <summary>
    /// This is a rule driven by a predicate. ParseNoOperand runs only when func returns true for
    /// the parser as it stands.
    /// </summary>
    internal static ParseRule When(Func<SyntaxParser, bool> func)
    {
        ParseRule mode = new ParseRule();
        mode.validators += w => {
            if (func(w.Value)) {
                w.Tag = SyntaxNodeParser.ParseNoOperand(w.Value);
                w.HasValue = true;
                return;
            }
            return;
        };
        return mode;
    }
}
