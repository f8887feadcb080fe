/*
 * Builds parse rules whose stop check ends an expression at a token the caller picks, either by
 * the current token's kind or by a test the caller supplies on the parser.
 */
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using System;
using System.Linq;

/// <summary>
/// A rule holds stop checks. When one matches the current token, it stores ParseNoOperand's null in
/// Tag and sets HasValue, so the expression ends there; on no match it leaves the holder unchanged.
/// </summary>
internal class ParseRule
{
    /// <summary>
    /// A multicast delegate, and each factory below adds exactly one handler to it. The holder's
    /// Value is the parser whose current token is tested.
    /// </summary>
    internal Action<ValueHolder<SyntaxParser, SyntaxNode>> stopChecks;
    /// <summary>
    /// These context flags are for callers to set; the factories here leave them false.
    /// </summary>
    internal bool inParameterList;
    internal bool inGenericArguments;
    internal bool inInitializer;

    /// <summary>
    /// One to three kinds get unrolled comparisons, and four or more go through Any. An empty array
    /// also reaches Any, which finds no match, so that rule never stops. The lambdas capture the
    /// params array itself, so later writes to an array the caller passed in change what matches.
    /// </summary>
    internal static ParseRule ForKinds(params SyntaxKind[] kinds)
    {
        ParseRule rule = new ParseRule();
        if (kinds.Length == 1)
        {
            rule.stopChecks += holder =>
                    {
                        if (holder.Value.IsCurrentKind(kinds[0]))
                        {
                            holder.Tag = SyntaxNodeParser.ParseNoOperand(holder.Value);
                            holder.HasValue = true;
                        }
                    };
        }
        else if (kinds.Length == 2)
        {
            rule.stopChecks += holder => {
                if (holder.Value.IsCurrentKind(kinds[0]) || holder.Value.IsCurrentKind(kinds[1])) {
                    holder.Tag = SyntaxNodeParser.ParseNoOperand(holder.Value);
                    holder.HasValue = true;
                    return;
                }
                return;
            };
        }
        else if (kinds.Length == 3)
        {
            rule.stopChecks += holder => {
                if (holder.Value.IsCurrentKind(kinds[0]) || holder.Value.IsCurrentKind(kinds[1]) || holder.Value.IsCurrentKind(kinds[2])) {
                    holder.Tag = SyntaxNodeParser.ParseNoOperand(holder.Value);
                    holder.HasValue = true;
                    return;
                }
                return;
            };
        }
        else
        {
            rule.stopChecks += holder => {
                if (kinds.Any(holder.Value.IsCurrentKind)) {
                    holder.Tag = SyntaxNodeParser.ParseNoOperand(holder.Value);
                    holder.HasValue = true;
                    return;
                }
                return;
            };
        }
        return rule;
    }

    /// <summary>
    /// The check stops wherever func returns true. func receives the holder's parser, so it can
    /// inspect Current or peek ahead.
    /// </summary>
    internal static ParseRule When(Func<SyntaxParser, bool> func)
    {
        ParseRule rule = new ParseRule();
        rule.stopChecks += holder => {
            if (func(holder.Value)) {
                holder.Tag = SyntaxNodeParser.ParseNoOperand(holder.Value);
                holder.HasValue = true;
                return;
            }
            return;
        };
        return rule;
    }
}
