/*
 * Builds a SyntaxNode tree from the token stream of a SyntaxParser, for an expression and
 * statement language close to C#. ParseExpressionNode calls ParseExpression step by step and
 * passes each result back as the left operand. ParseExpression switches on the current token's
 * Kind, often rewrites that Kind to an expression kind, and calls itself so the same switch
 * handles the reclassified token. Left-associative binary operators wait as pending rewriters and
 * are bound by precedence when the operand ends; right-associative ones parse their right side at
 * once; unary operators gather in a UnaryContainer. State is shared through the parser's position,
 * its tokens' mutable Kind and ParseRule flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

/// <summary>
/// Holds no state of its own. Every method works on the SyntaxParser passed in, reading and moving
/// its position and retagging its tokens, so calls must run in token order.
/// </summary>
internal static class SyntaxNodeParser
{
    /// <summary>
    /// Starts at root.Condition, the parenthesized group, and descends while a group holds exactly
    /// one nested group, so "((x))" yields the innermost group holding x. Returns null when root
    /// has no Condition.
    /// </summary>
    internal static SyntaxNode GetFirstChainNode(SyntaxNode root)
    {
        SyntaxNode node = root.Condition;
        while (node != null && node.Arguments != null && node.Arguments.Count == 1 && node.Arguments[0].Kind == SyntaxKind.GroupContainer)
        {
            node = node.Arguments[0];
        }

        return node;
    }

    /// <summary>
    /// Reports whether the tokens from offset on close a generic argument list that is then called,
    /// as in "a.Get&lt;List&lt;int&gt;&gt;(". depth counts nested '&lt;' from 1, and only names,
    /// built-in type keywords, '.', ',', '[', ']' and '?' may appear inside. Returns true only when
    /// the '&gt;' that brings depth to 0 is followed by '('.
    /// </summary>
    internal static bool IsGenericArgumentList(SyntaxParser parser, int offset = 0)
    {
        // Starts at 1 because offset is the first token after the opening '<', which the caller
        // has already seen.
        int depth = 1;
        int index = offset;
        bool isGeneric = true;
        do
        {
            TokenInfo token = parser.PeekAt(index);
            // Running out of tokens before the closing '>' means this cannot be a generic list.
            if (token == null)
            {
                isGeneric = false;
            }
            else if (token.Kind == SyntaxKind.LessThanToken)
            {
                depth++;
            }
            else if (token.Kind == SyntaxKind.GreaterThanToken)
            {
                depth--;
                if (depth == 0)
                {
                    index++;
                    token = parser.PeekAt(index);
                    // For "x.Get<int>()" this sees '(' and returns true; for "x.a < b > c" the
                    // token after '>' is c, so it returns false.
                    return token != null && token.Kind == SyntaxKind.OpenParenToken;
                }
            }
            else if (token.Kind != SyntaxKind.Literal && token.Kind != SyntaxKind.BoolKeyword && token.Kind != SyntaxKind.ByteKeyword && token.Kind != SyntaxKind.CharKeyword && token.Kind != SyntaxKind.DecimalKeyword && token.Kind != SyntaxKind.DoubleKeyword && token.Kind != SyntaxKind.FloatKeyword && token.Kind != SyntaxKind.IntKeyword && token.Kind != SyntaxKind.LongKeyword && token.Kind != SyntaxKind.ObjectKeyword && token.Kind != SyntaxKind.SByteKeyword && token.Kind != SyntaxKind.ShortKeyword && token.Kind != SyntaxKind.StringKeyword && token.Kind != SyntaxKind.UIntKeyword && token.Kind != SyntaxKind.ULongKeyword && token.Kind != SyntaxKind.UShortKeyword && token.Kind != SyntaxKind.DotToken && token.Kind != SyntaxKind.OpenBracketToken && token.Kind != SyntaxKind.CloseBracketToken && token.Kind != SyntaxKind.QuestionToken && token.Kind != SyntaxKind.CommaToken)
            {
                // Any other token, such as a number or an operator, rules it out: "x.a < 3" stops
                // here at 3.
                isGeneric = false;
            }

            index++;
        }
        while (isGeneric);

        // The loop only ends once isGeneric is false, so this path returns false; a true result
        // leaves from inside the loop.
        return isGeneric;
    }

    /// <summary>
    /// Uses the same token test as IsGenericArgumentList, but a matching '&gt;' is enough and no
    /// '(' has to follow, which fits a type like "List&lt;int&gt;" with no call after it.
    /// </summary>
    internal static bool IsGenericTypeArguments(SyntaxParser parser, int offset = 0)
    {
        int depth = 1;
        bool isGeneric = true;
        int index = offset;
        while (isGeneric)
        {
            TokenInfo token = parser.PeekAt(index);
            if (token == null)
            {
                // For "a < b" the tokens run out after b, so the '<' stays a comparison.
                isGeneric = false;
            }
            else if (token.Kind == SyntaxKind.LessThanToken)
            {
                depth++;
            }
            else if (token.Kind == SyntaxKind.GreaterThanToken)
            {
                depth--;
                if (depth == 0)
                {
                    // Leaves the loop with isGeneric still true.
                    break;
                }
            }
            else if (token.Kind != SyntaxKind.Literal && token.Kind != SyntaxKind.BoolKeyword && token.Kind != SyntaxKind.ByteKeyword && token.Kind != SyntaxKind.CharKeyword && token.Kind != SyntaxKind.DecimalKeyword && token.Kind != SyntaxKind.DoubleKeyword && token.Kind != SyntaxKind.FloatKeyword && token.Kind != SyntaxKind.IntKeyword && token.Kind != SyntaxKind.LongKeyword && token.Kind != SyntaxKind.ObjectKeyword && token.Kind != SyntaxKind.SByteKeyword && token.Kind != SyntaxKind.ShortKeyword && token.Kind != SyntaxKind.StringKeyword && token.Kind != SyntaxKind.UIntKeyword && token.Kind != SyntaxKind.ULongKeyword && token.Kind != SyntaxKind.UShortKeyword && token.Kind != SyntaxKind.DotToken && token.Kind != SyntaxKind.CommaToken && token.Kind != SyntaxKind.OpenBracketToken && token.Kind != SyntaxKind.CloseBracketToken && token.Kind != SyntaxKind.QuestionToken)
            {
                isGeneric = false;
            }

            index++;
        }

        return isGeneric;
    }

    /// <summary>
    /// Decides what a '?' that is not "?." or "?[" means. True means a nullable type suffix and
    /// false a ternary operator. Null means it stays ambiguous and is settled later by the
    /// ConditionalExpressionOrNullableTypeExpression lookahead.
    /// </summary>
    internal static bool? ResolveQuestionToken(SyntaxParser parser, ParseRule rule, SyntaxNode left)
    {
        TokenInfo next = parser.PeekNext();
        // Nothing after '?', or a closing ')', cannot start a ternary branch.
        if (next == null || next.Kind == SyntaxKind.CloseParenToken)
        {
            return true;
        }

        // A ']', '>', ';' or another '?' right after '?' also ends a type, as in "List<int?>".
        if (next.Kind == SyntaxKind.CloseBracketToken || next.Kind == SyntaxKind.GreaterThanToken || next.Kind == SyntaxKind.SemicolonToken || next.Kind == SyntaxKind.QuestionToken)
        {
            return true;
        }

        // Remembered before next moves on, because a branch starting with '{' or '(' needs the
        // later lookahead.
        bool isGroupStart = next.Kind == SyntaxKind.OpenBraceToken || next.Kind == SyntaxKind.OpenParenToken;
        // Now the token two past '?'. For "int? x = 1" it is the '=' after the name x, so '?'
        // marks a nullable type; ')', ',' and ';' in that place count the same way.
        next = parser.PeekAt(1);
        if (next == null || next.Kind == SyntaxKind.CloseParenToken || next.Kind == SyntaxKind.EqualsToken || next.Kind == SyntaxKind.CommaToken || next.Kind == SyntaxKind.SemicolonToken)
        {
            return true;
        }

        // A ternary needs a ':' later on; without one, the '?' can only be a nullable suffix.
        if (!parser.ContainsKindAhead(SyntaxKind.ColonToken))
        {
            return true;
        }

        if (isGroupStart)
        {
            // For "a ? (b) : c" the group might be a cast or a parenthesized branch, so the choice
            // is left open.
            return null;
        }

        return false;
    }

    /// <summary>
    /// Parses one step at the current token, with left as the operand already parsed, or null. It
    /// returns a node that ParseExpressionNode feeds back as left, a PendingExpression for a binary
    /// operator, or null to end the current operand. isStatement is true where a statement may
    /// start, which changes how ',', ';', '{' and '~' are read.
    /// </summary>
    internal static SyntaxNode ParseExpression(SyntaxParser parser, ParseRule rule, SyntaxNode left, bool isStatement)
    {
        SyntaxNode result = null;
        // Out of tokens: null tells the caller the expression has ended.
        if (parser.Current == null)
        {
            return null;
        }

        // The rule's stop checks may end the expression before this token, as ParseRule.ForKinds
        // does for ':' in a ternary. When a check sets a value, its Tag is returned in place of
        // parsing.
        if (rule != null && rule.stopChecks != null)
        {
            ValueHolder<SyntaxParser, SyntaxNode> holder = new ValueHolder<SyntaxParser, SyntaxNode> { Value = parser };
            rule.stopChecks.Invoke(holder);
            if (holder.HasValue)
            {
                return holder.Tag;
            }
        }

        switch (parser.Current.Kind)
        {
            case SyntaxKind.Literal:
            {
                // A name listed in Options.AliasKeywords is read as a call to the method it maps
                // to.
                if (parser.Options.AliasKeywords.Count > 0)
                {
                    string alias;
                    if (parser.Options.AliasKeywords.TryGetValue(parser.Current.Value, out alias))
                    {
                        // Peeked before the alias token is consumed, so after the consuming call
                        // below it is the current token.
                        TokenInfo next = parser.PeekNext();
                        // After an operand, the alias becomes a method call on it: the postfix
                        // operator just added is renamed to the mapped method and given its
                        // arguments.
                        if (left != null)
                        {
                            result = ParsePostfixOperator(parser, rule, left);
                            SyntaxNode method = result.Body.Arguments.Last();
                            method.Token.Value = alias;
                            method.Kind = SyntaxKind.MethodAccessExpression;
                            // Nothing follows, so the call gets an empty argument group.
                            if (next == null)
                            {
                                method.Condition = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                                break;
                            }

                            if (next.Kind == SyntaxKind.OpenParenToken)
                            {
                                ParseArgumentList(parser, rule, method);
                                break;
                            }

                            // Without parentheses the arguments are single tokens separated by
                            // commas, so "x alias a, b" calls the mapped method on x with a and b.
                            List<SyntaxNode> methodArguments = new List<SyntaxNode>();
                            method.Condition = new SyntaxNode(SyntaxKind.GroupContainer, methodArguments);
                            methodArguments.Add(ParseLeafToken(parser));
                            while (parser.IsCurrentKind(SyntaxKind.CommaToken))
                            {
                                parser.MoveNext();
                                methodArguments.Add(ParseLeafToken(parser));
                            }

                            break;
                        }

                        // With no operand, the alias is a free or static call named by the mapped
                        // value, with the same three ways of taking arguments.
                        result = ParseTokenAfterOperand(parser, left);
                        result.Kind = SyntaxKind.MethodVariableOrStaticMemberAccessExpression;
                        result.Token.Value = alias;
                        if (next == null)
                        {
                            result.Condition = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                            break;
                        }

                        if (next.Kind == SyntaxKind.OpenParenToken)
                        {
                            ParseArgumentList(parser, rule, result);
                            break;
                        }

                        List<SyntaxNode> arguments = new List<SyntaxNode>();
                        result.Condition = new SyntaxNode(SyntaxKind.GroupContainer, arguments);
                        arguments.Add(ParseLeafToken(parser));
                        while (parser.IsCurrentKind(SyntaxKind.CommaToken))
                        {
                            parser.MoveNext();
                            arguments.Add(ParseLeafToken(parser));
                        }

                        break;
                    }
                }

                // Any other name becomes a leaf; if an operand came before it, that operand is
                // kept as its Expression.
                result = ParseTokenAfterOperand(parser, left);
                break;
            }

            case SyntaxKind.Hexadecimal:
            case SyntaxKind.Number:
            case SyntaxKind.String:
            case SyntaxKind.Real:
            case SyntaxKind.Char:
                // Numbers, strings and chars here, and the keywords in the next two groups, are
                // complete operands in one token.
                result = ParseLeafToken(parser);
                break;

            case SyntaxKind.NullKeyword:
            case SyntaxKind.TrueKeyword:
            case SyntaxKind.FalseKeyword:
                result = ParseLeafToken(parser);
                break;

            case SyntaxKind.BoolKeyword:
            case SyntaxKind.ByteKeyword:
            case SyntaxKind.SByteKeyword:
            case SyntaxKind.ShortKeyword:
            case SyntaxKind.UShortKeyword:
            case SyntaxKind.IntKeyword:
            case SyntaxKind.UIntKeyword:
            case SyntaxKind.LongKeyword:
            case SyntaxKind.ULongKeyword:
            case SyntaxKind.DoubleKeyword:
            case SyntaxKind.FloatKeyword:
            case SyntaxKind.DecimalKeyword:
            case SyntaxKind.StringKeyword:
            case SyntaxKind.CharKeyword:
            case SyntaxKind.VoidKeyword:
            case SyntaxKind.ObjectKeyword:
                result = ParseLeafToken(parser);
                break;

            case SyntaxKind.AsKeyword:
                // 'as' binds like the relational operators, at precedence 9.
                result = ParseBinaryExpression(parser, rule, left, 9);
                break;

            case SyntaxKind.AwaitKeyword:
                // 'await' takes the following expression as its Target.
                result = ParseKeywordWithValue(parser, rule);
                break;

            case SyntaxKind.BreakKeyword:
            {
                // For "break all" and "break outer" the 'break' token is skipped and the second
                // word is retagged, so the recursive call parses it through the BreakAllKeyword or
                // BreakOuterKeyword case.
                TokenInfo next = parser.PeekNext();
                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "all")
                {
                    parser.Advance();
                    parser.Current.Kind = SyntaxKind.BreakAllKeyword;
                    result = ParseExpression(parser, rule, left, isStatement);
                    break;
                }

                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "outer")
                {
                    parser.Advance();
                    parser.Current.Kind = SyntaxKind.BreakOuterKeyword;
                    result = ParseExpression(parser, rule, left, isStatement);
                    break;
                }

                result = ParseBreakOrContinue(parser);
                break;
            }

            case SyntaxKind.CatchKeyword:
                result = ParseKeywordBlock(parser, rule);
                break;

            case SyntaxKind.CheckedKeyword:
                // "checked(x)" is an expression with an argument group; 'checked' without '(' is a
                // statement with its own body and an optional ';'.
                if (parser.IsNextKind(SyntaxKind.OpenParenToken))
                {
                    result = ParseKeywordCall(parser, rule);
                }
                else
                {
                    result = ParseKeywordStatement(parser, rule);
                    ConsumeSemicolon(parser, result);
                }

                break;

            case SyntaxKind.ConstKeyword:
                // 'const' keeps the declaration that follows as its Body.
                result = ParseLeafToken(parser);
                result.Body = ParseExpressionNode(parser, rule, false, null);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.ContinueKeyword:
                result = ParseBreakOrContinue(parser);
                break;

            case SyntaxKind.DefaultKeyword:
                result = ParseKeywordCall(parser, rule);
                break;

            case SyntaxKind.DelegateKeyword:
                result = ParseKeywordBlock(parser, rule);
                break;

            case SyntaxKind.DoKeyword:
                result = ParseKeywordStatement(parser, rule);
                // A do loop: body first, then 'while' must follow or an error is thrown, then the
                // parenthesized condition.
                parser.ExpectOrThrow(SyntaxKind.WhileKeyword, () => SyntaxErrors.CreateUnexpectedTokenError("Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".", parser.Current));
                ParseArgumentList(parser, rule, result);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.ElseKeyword:
                result = ParseKeywordStatement(parser, rule);
                break;

            case SyntaxKind.FinallyKeyword:
                result = ParseKeywordStatement(parser, rule);
                break;

            case SyntaxKind.ForKeyword:
                result = ParseKeywordBlock(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.ForEachKeyword:
                result = ParseKeywordBlock(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.GotoKeyword:
                result = ParseLeafToken(parser);
                // The goto target is parsed in one step, without a left operand.
                result.Body = ParseExpression(parser, rule, null, false);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.IfKeyword:
                // The condition goes into the argument group, followed by a body; an else branch,
                // when present, goes into Body.
                result = ParseKeywordBlock(parser, rule);
                if (parser.IsCurrentKind(SyntaxKind.ElseKeyword))
                {
                    if (parser.IsNextKind(SyntaxKind.IfKeyword))
                    {
                        // For "else if", the 'else' token is skipped so Body holds the nested if;
                        // a plain else is parsed by the ElseKeyword case.
                        parser.Advance();
                    }

                    result.Body = ParseExpression(parser, rule, null, false);
                }

                // Only an if parsed as a statement ends its statement; in expression position it
                // is not marked complete.
                result.IsComplete = isStatement;
                break;

            case SyntaxKind.InKeyword:
                // 'in' is right-associative at precedence 2.
                result = ParseRightAssociativeBinary(parser, rule, left, 2);
                break;

            case SyntaxKind.IsKeyword:
            {
                TokenInfo next = parser.PeekNext();
                if (next != null && next.Kind == SyntaxKind.NotKeyword)
                {
                    // "is not" is merged into one IsNotKeyword token that parses like 'is' at
                    // precedence 9.
                    parser.MoveNext();
                    parser.Current.Kind = SyntaxKind.IsNotKeyword;
                }

                result = ParseBinaryExpression(parser, rule, left, 9);
                break;
            }

            case SyntaxKind.NameofKeyword:
                result = ParseKeywordCall(parser, rule);
                break;

            case SyntaxKind.NewKeyword:
            {
                // 'new' is a leaf whose Body is the type, followed by optional arguments and an
                // optional initializer.
                result = ParseLeafToken(parser);
                // Stops the type before '(', '[' or '{', and before a '.' whose following name is
                // followed by one of these or by '<'. So in "new A.B()", B is kept for the member
                // access handled below.
                ParseRule typeRule = ParseRule.When(candidate =>
                {
                    if (candidate.IsCurrentKind(SyntaxKind.OpenParenToken) || candidate.IsCurrentKind(SyntaxKind.OpenBracketToken) || candidate.IsCurrentKind(SyntaxKind.OpenBraceToken))
                    {
                        return true;
                    }

                    if (!candidate.IsCurrentKind(SyntaxKind.DotToken))
                    {
                        return false;
                    }

                    TokenInfo afterName = parser.PeekAt(1);
                    return afterName != null && (afterName.Kind == SyntaxKind.OpenParenToken || afterName.Kind == SyntaxKind.OpenBracketToken || afterName.Kind == SyntaxKind.OpenBraceToken || afterName.Kind == SyntaxKind.LessThanToken);
                });
                result.Body = ParseExpressionNode(parser, typeRule, false, null);
                // The '.name(' where the type stopped is parsed as member access on the type, so
                // the type reads as A.B.
                if (parser.IsCurrentKind(SyntaxKind.DotToken) && parser.PeekAt(1) != null && (parser.PeekAt(1).Kind == SyntaxKind.OpenParenToken || parser.PeekAt(1).Kind == SyntaxKind.OpenBracketToken || parser.PeekAt(1).Kind == SyntaxKind.OpenBraceToken))
                {
                    parser.Current.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    result.Body = ParseExpression(parser, rule, result.Body, false);
                }
                else if (parser.IsCurrentKind(SyntaxKind.DotToken) && parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.LessThanToken)
                {
                    // For "new A.B<T>", the member becomes a generic access whose type arguments
                    // are parsed here and also kept in its Arguments.
                    parser.Current.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    result.Body = ParseExpression(parser, rule, result.Body, false);
                    result.Body.Body.Arguments.Last().Kind = SyntaxKind.MethodGenericAccessExpression;
                    ParseGenericArgumentList(parser, rule, result.Body.Body.Arguments.Last());
                    result.Body.Body.Arguments.Last().Arguments = result.Body.Body.Arguments.Last().Condition.Arguments;
                }

                if (parser.IsCurrentKind(SyntaxKind.OpenParenToken))
                {
                    // '(' gives constructor arguments and '[' gives array sizes.
                    ParseArgumentList(parser, rule, result);
                }
                else if (parser.IsCurrentKind(SyntaxKind.OpenBracketToken))
                {
                    ParseIndexArguments(parser, rule, result);
                }

                if (parser.IsCurrentKind(SyntaxKind.OpenBraceToken))
                {
                    // inInitializer marks this block as an object or collection initializer. Its
                    // braces then parse as anonymous bodies, not statement blocks.
                    ParseRule initializerRule = new ParseRule();
                    initializerRule.inInitializer = true;
                    ParseBlockBody(parser, initializerRule, result);
                }

                // Tidies an initializer's BodyContainer after parsing.
                if (result.Target != null && result.Target.Kind == SyntaxKind.BodyContainer && result.Target.Arguments != null)
                {
                    if (result.Target.Arguments.Count == 2 && result.Target.Arguments[0].Kind == SyntaxKind.BodyExpression && result.Target.Arguments[1].Kind == SyntaxKind.CommaContainer)
                    {
                        if (result.Target.Arguments[1].Arguments != null && result.Target.Arguments[1].Arguments.Count > 0 && result.Target.Arguments[1].Arguments[0] == null)
                        {
                            // When the first element was parsed as its own BodyExpression, the
                            // comma list after it started with a null left item. The element is
                            // moved into that slot so the list holds every element in order.
                            SyntaxNode firstItem = result.Target.Arguments[0];
                            result.Target.Arguments.Remove(firstItem);
                            result.Target.Arguments[0].Arguments.RemoveAt(0);
                            result.Target.Arguments[0].Arguments.Insert(0, firstItem);
                        }
                    }

                    if (result.Target.Arguments.Count == 1 && result.Target.Arguments[0].Kind == SyntaxKind.CommaContainer)
                    {
                        if (result.Target.Arguments[0].Arguments != null && result.Target.Arguments[0].Arguments.Count > 0 && result.Target.Arguments[0].Arguments.Last() == null)
                        {
                            // A trailing comma, as in "{ 1, 2, }", leaves a null as the last item,
                            // which is removed here.
                            result.Target.Arguments[0].Arguments.RemoveAt(result.Target.Arguments[0].Arguments.Count - 1);
                        }
                    }
                }

                break;
            }

            case SyntaxKind.OutKeyword:
                result = ParseLeafToken(parser);
                // 'out' and 'ref' keep the expression that follows as Body.
                result.Body = ParseExpressionNode(parser, rule, false, null);
                break;

            case SyntaxKind.PublicKeyword:
            case SyntaxKind.AddMethodKeyword:
            {
                // A method declaration, as in "public static int Add(int a, int b) { ... }". The
                // first keyword is skipped, modifiers are read past, and the last name read is the
                // return type.
                parser.MoveNext();
                SyntaxNode returnType = ParseDottedName(parser, rule);
                // Each modifier comes back from ParseDottedName as a leaf of its keyword kind, so
                // reading repeats until a real type is found.
                while (returnType.Kind == SyntaxKind.PublicKeyword || returnType.Kind == SyntaxKind.StaticKeyword || returnType.Kind == SyntaxKind.VirtualKeyword || returnType.Kind == SyntaxKind.OverrideKeyword || returnType.Kind == SyntaxKind.AsyncKeyword || returnType.Kind == SyntaxKind.PrivateKeyword || returnType.Kind == SyntaxKind.InternalKeyword || returnType.Kind == SyntaxKind.ProtectedKeyword)
                {
                    returnType = ParseDottedName(parser, rule);
                }

                // The name token is taken before ParseKeywordBlock consumes it and parses the
                // parameter list and body.
                TokenInfo nameToken = parser.Current;
                result = ParseKeywordBlock(parser, rule);
                // The declaration node holds the return type in Expression and the name in Body,
                // and is retagged AddMethodKeyword whichever keyword started it.
                result.Expression = returnType;
                result.Body = new SyntaxNode(nameToken);
                result.Kind = SyntaxKind.AddMethodKeyword;
                MarkStatementComplete(parser, result);
                break;
            }

            case SyntaxKind.RefKeyword:
                result = ParseLeafToken(parser);
                result.Body = ParseExpressionNode(parser, rule, false, null);
                break;

            case SyntaxKind.ReturnKeyword:
                result = ParseKeywordWithValue(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.SizeOfKeyword:
                result = ParseKeywordCall(parser, rule);
                break;

            case SyntaxKind.SwitchKeyword:
                result = ParseSwitchStatement(parser, rule);
                break;

            case SyntaxKind.ThisKeyword:
                parser.MoveNext();
                result = new SyntaxNode(SyntaxKind.ThisKeyword);
                result.Target = ParseExpressionNode(parser, rule, false, null);
                break;

            case SyntaxKind.ThrowKeyword:
                result = ParseKeywordWithValue(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.TryKeyword:
                result = ParseKeywordStatement(parser, rule);
                result.Arguments = new List<SyntaxNode>();
                while (parser.IsCurrentKind(SyntaxKind.CatchKeyword))
                {
                    result.Arguments.Add(ParseExpression(parser, rule, null, false));
                }

                if (parser.IsCurrentKind(SyntaxKind.FinallyKeyword))
                {
                    result.Body = ParseExpression(parser, rule, null, false);
                }

                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.DefinedKeyword:
                result = ParseKeywordCall(parser, rule);
                break;

            case SyntaxKind.TypeOfKeyword:
                result = ParseTypeOfExpression(parser, rule);
                break;

            case SyntaxKind.UncheckedKeyword:
                if (parser.IsNextKind(SyntaxKind.OpenParenToken))
                {
                    result = ParseKeywordCall(parser, rule);
                }
                else
                {
                    result = ParseKeywordStatement(parser, rule);
                    ConsumeSemicolon(parser, result);
                }

                break;

            case SyntaxKind.UsingKeyword:
                result = ParseKeywordBlock(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.WhileKeyword:
                result = ParseKeywordBlock(parser, rule);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.LockKeyword:
            case SyntaxKind.PrivateKeyword:
            case SyntaxKind.InternalKeyword:
            case SyntaxKind.ProtectedKeyword:
            case SyntaxKind.StaticKeyword:
            case SyntaxKind.ReadOnlyKeyword:
            case SyntaxKind.SealedKeyword:
            case SyntaxKind.FixedKeyword:
            case SyntaxKind.StackAllocKeyword:
            case SyntaxKind.VolatileKeyword:
            case SyntaxKind.OverrideKeyword:
            case SyntaxKind.AbstractKeyword:
            case SyntaxKind.VirtualKeyword:
            case SyntaxKind.EventKeyword:
            case SyntaxKind.ExternKeyword:
            case SyntaxKind.ParamsKeyword:
            case SyntaxKind.BaseKeyword:
            case SyntaxKind.NamespaceKeyword:
            case SyntaxKind.ClassKeyword:
            case SyntaxKind.StructKeyword:
            case SyntaxKind.InterfaceKeyword:
            case SyntaxKind.EnumKeyword:
            case SyntaxKind.UnsafeKeyword:
            case SyntaxKind.OperatorKeyword:
            case SyntaxKind.ExplicitKeyword:
            case SyntaxKind.ImplicitKeyword:
                // These C# keywords are rejected with an error.
                result = ThrowUnsupportedKeyword(parser);
                break;

            case SyntaxKind.CloseParenToken:
            case SyntaxKind.CloseBraceToken:
            case SyntaxKind.CloseBracketToken:
                // A closing bracket ends the current operand; the caller that opened the bracket
                // consumes it.
                result = ParseNoOperand(parser);
                break;

            case SyntaxKind.ColonToken:
                if (rule != null && rule.inParameterList)
                {
                    // With inParameterList (set for parameter lists), ':' is a right-associative binary
                    // operator, as in named arguments "f(name: value)". Elsewhere it is a leaf
                    // taken after an operand, ending a label.
                    result = ParseRightAssociativeBinary(parser, null, left, 2);
                    break;
                }

                // A label, as in "name:", followed by an optional ';'.
                result = ParseTokenAfterOperand(parser, left);
                ConsumeSemicolon(parser, result);
                break;

            case SyntaxKind.CommaToken:
                if (!isStatement)
                {
                    // In expression position a comma ends the item, so the enclosing list or
                    // statement handles it.
                    result = ParseNoOperand(parser);
                }
                else
                {
                    // In statement position the comma starts a CommaContainer whose first item is
                    // left, which is null when nothing came before.
                    result = new SyntaxNode(SyntaxKind.CommaContainer, new List<SyntaxNode> { left });
                    if (left != null)
                    {
                        left.IsConsumed = true;
                    }

                    bool followsNumber = false;
                    while (parser.IsCurrentKind(SyntaxKind.CommaToken))
                    {
                        // Records whether the comma directly follows a number. "1, 2" then marks
                        // the container IsNumberList and keeps the second number's token.
                        // ParseExpressionList uses that to reject such a list, reporting that
                        // token's position.
                        if (!result.IsNumberList && parser.Position > 0)
                        {
                            // PeekAt(-2) is the token just before the comma.
                            TokenInfo previousToken = parser.PeekAt(-2);
                            followsNumber = previousToken != null && previousToken.Kind == SyntaxKind.Number;
                        }

                        parser.Advance();
                        if (!result.IsNumberList && followsNumber && parser.Current != null && parser.Current.Kind == SyntaxKind.Number)
                        {
                            result.IsNumberList = true;
                            result.NumberListToken = parser.Current;
                        }

                        // Items are parsed in expression mode, so each one stops at the next comma
                        // and the loop adds the next item.
                        SyntaxNode item = ParseExpressionNode(parser, rule, false, null);
                        result.Arguments.Add(item);
                    }
                }

                break;

            case SyntaxKind.DotToken:
            {
                TokenInfo dotToken = parser.Current;
                // Classifies the '.' by what follows the member name. "a.b(" is a method call,
                // "a.b<int>(" is a generic method call when IsGenericArgumentList agrees, and
                // anything else is member access.
                if (parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.OpenParenToken)
                {
                    dotToken.Kind = SyntaxKind.MethodAccessExpression;
                }
                else if (parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.LessThanToken && IsGenericArgumentList(parser, 2))
                {
                    dotToken.Kind = SyntaxKind.MethodGenericAccessExpression;
                }
                else
                {
                    dotToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                }

                // Inside a generic argument list (inGenericArguments) a dotted name cannot be a generic
                // method call, so it stays member access.
                if (rule != null && rule.inGenericArguments && parser.Current.Kind == SyntaxKind.MethodGenericAccessExpression)
                {
                    parser.Current.Kind = SyntaxKind.SimpleMemberAccessExpression;
                }

                // The recursive call parses the retagged '.' through its own case.
                result = ParseExpression(parser, rule, left, false);
                break;
            }

            case SyntaxKind.EqualsToken:
                // With UseEqualsAssignmentAsEqualsOperator a single '=' compares instead of
                // assigning.
                if (parser.Options.UseEqualsAssignmentAsEqualsOperator)
                {
                    parser.Current.Kind = SyntaxKind.EqualsExpression;
                    result = ParseExpression(parser, rule, left, isStatement);
                }
                else
                {
                    parser.Current.Kind = SyntaxKind.SimpleAssignmentExpression;
                    result = ParseExpression(parser, rule, left, isStatement);
                }

                break;

            case SyntaxKind.ExclamationToken:
                parser.Current.Kind = SyntaxKind.LogicalNotExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.GreaterThanToken:
                // Two adjacent '>' tokens form a right shift: the first is skipped and the second
                // is relabeled ">>".
                if (parser.IsNextKind(SyntaxKind.GreaterThanToken))
                {
                    parser.Advance();
                    parser.Current.Value = ">>";
                    parser.Current.Kind = SyntaxKind.RightShiftExpression;
                    result = ParseExpression(parser, rule, left, false);
                }
                else
                {
                    parser.Current.Kind = SyntaxKind.GreaterThanExpression;
                    result = ParseExpression(parser, rule, left, false);
                }

                break;

            case SyntaxKind.LessThanToken:
            {
                // Decided by IsGenericTypeArguments: "List<int>" becomes a generic type and "a <
                // b" a comparison.
                parser.Current.Kind = IsGenericTypeArguments(parser, 0) ? SyntaxKind.GenericTypeExpression : SyntaxKind.LessThanExpression;
                SyntaxKind lessThanKind = parser.Current.Kind;
                int startPosition = parser.Position;
                // Parsing may change left, so a copy is kept for the retry.
                SyntaxNode leftCopy = left != null ? left.CloneWithArguments() : null;
                try
                {
                    result = ParseExpression(parser, rule, left, false);
                }
                catch
                {
                    // If parsing as a generic type fails, the parser goes back to the '<', left is
                    // restored, and the token is parsed again as less-than.
                    if (lessThanKind == SyntaxKind.GenericTypeExpression)
                    {
                        if (left != null)
                        {
                            left = leftCopy;
                        }

                        parser.SetPosition(startPosition);
                        parser.Current.Kind = SyntaxKind.LessThanExpression;
                        result = ParseExpression(parser, rule, left, false);
                    }
                    else
                    {
                        // A failure while parsing a real less-than is passed on.
                        throw;
                    }
                }

                break;
            }

            case SyntaxKind.MinusMinusToken:
                // With an operand before it, the operator is postfix or binary, otherwise prefix
                // or unary: "i--" is a post-decrement, "-x" a unary minus and "a - b" a
                // subtraction.
                parser.Current.Kind = left != null ? SyntaxKind.PostDecrementExpression : SyntaxKind.PreDecrementExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.MinusToken:
                parser.Current.Kind = left != null ? SyntaxKind.SubtractExpression : SyntaxKind.UnaryMinusExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.OpenBraceToken:
                // Inside an initializer, "{5}" (a number then '}') may be an anonymous body or a
                // parameter; other braces are anonymous bodies.
                if (rule != null && rule.inInitializer)
                {
                    if (parser.IsNextKind(SyntaxKind.Number) && parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.CloseBraceToken)
                    {
                        parser.Current.Kind = SyntaxKind.AnonymousBodyOrParameterExpression;
                    }
                    else
                    {
                        parser.Current.Kind = SyntaxKind.AnonymousBodyContainer;
                    }
                }
                else if (isStatement)
                {
                    // In statement position, a number after '{' leaves it open between anonymous
                    // body and parameter.
                    parser.Current.Kind = parser.IsNextKind(SyntaxKind.Number) ? SyntaxKind.AnonymousBodyOrParameterExpression : SyntaxKind.AnonymousBodyContainer;
                }
                else
                {
                    // In expression position, "{0}" is a ParameterExpression placeholder; other
                    // braces open a body.
                    if (parser.IsNextKind(SyntaxKind.Number) && parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.CloseBraceToken)
                    {
                        parser.Current.Kind = SyntaxKind.ParameterExpression;
                    }
                    else
                    {
                        parser.Current.Kind = SyntaxKind.BodyExpression;
                    }
                }

                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.OpenBracketToken:
                // A '[' after anything becomes index access.
                parser.Current.Kind = SyntaxKind.IndexAccessExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.OpenParenToken:
                // A '(' with no operand before it is a group, a cast, or lambda parameters. Its
                // contents are parsed into left.Condition first, and the token after ')' decides
                // which.
                if (left == null)
                {
                    int startPosition = parser.Position;
                    left = new SyntaxNode(parser.Current);
                    ParseArgumentList(parser, rule, left);
                    if (parser.Current == null)
                    {
                        // Input ends after ')', so it is a plain group.
                        result = left.Condition;
                        result.Kind = SyntaxKind.GroupContainer;
                    }
                    else if (parser.Current.Kind == SyntaxKind.SimpleLambdaExpression)
                    {
                        // A lambda token after ')' makes the group the lambda's parameters.
                        result = ParseExpression(parser, rule, left, false);
                    }
                    else if (parser.Current.Kind == SyntaxKind.Literal || parser.Current.Kind == SyntaxKind.OpenParenToken || parser.Current.Kind == SyntaxKind.Hexadecimal || parser.Current.Kind == SyntaxKind.Number || parser.Current.Kind == SyntaxKind.Real || parser.Current.Kind == SyntaxKind.Char || parser.Current.Kind == SyntaxKind.String || parser.Current.Kind == SyntaxKind.NullKeyword || parser.Current.Kind == SyntaxKind.TrueKeyword || parser.Current.Kind == SyntaxKind.FalseKeyword || parser.Current.Kind == SyntaxKind.BoolKeyword || parser.Current.Kind == SyntaxKind.ByteKeyword || parser.Current.Kind == SyntaxKind.CharKeyword || parser.Current.Kind == SyntaxKind.DecimalKeyword || parser.Current.Kind == SyntaxKind.DoubleKeyword || parser.Current.Kind == SyntaxKind.FloatKeyword || parser.Current.Kind == SyntaxKind.IntKeyword || parser.Current.Kind == SyntaxKind.LongKeyword || parser.Current.Kind == SyntaxKind.ObjectKeyword || parser.Current.Kind == SyntaxKind.SByteKeyword || parser.Current.Kind == SyntaxKind.ShortKeyword || parser.Current.Kind == SyntaxKind.StringKeyword || parser.Current.Kind == SyntaxKind.UIntKeyword || parser.Current.Kind == SyntaxKind.ULongKeyword || parser.Current.Kind == SyntaxKind.UShortKeyword)
                    {
                        // A name, number, string, char, '(' or type keyword after ')' means a
                        // cast, as in "(int)x" or "(Foo)(y)".
                        result = left;
                        result.Kind = SyntaxKind.CastExpression;
                        result = ParseCastExpression(parser, rule, null, result);
                    }
                    else
                    {
                        // A '-' or '+' after ')' is ambiguous: "(x) - 1" subtracts but "(int)-1"
                        // casts. Only when an operand follows the sign is the group's content
                        // examined.
                        if ((parser.Current.Kind == SyntaxKind.MinusToken || parser.Current.Kind == SyntaxKind.PlusToken) && parser.PeekAt(0) != null)
                        {
                            if (parser.PeekAt(0).Kind == SyntaxKind.Literal || parser.PeekAt(0).Kind == SyntaxKind.OpenParenToken || parser.PeekAt(0).Kind == SyntaxKind.Hexadecimal || parser.PeekAt(0).Kind == SyntaxKind.Number || parser.PeekAt(0).Kind == SyntaxKind.Real || parser.PeekAt(0).Kind == SyntaxKind.Char || parser.PeekAt(0).Kind == SyntaxKind.BoolKeyword || parser.PeekAt(0).Kind == SyntaxKind.ByteKeyword || parser.PeekAt(0).Kind == SyntaxKind.CharKeyword || parser.PeekAt(0).Kind == SyntaxKind.DecimalKeyword || parser.PeekAt(0).Kind == SyntaxKind.DoubleKeyword || parser.PeekAt(0).Kind == SyntaxKind.FloatKeyword || parser.PeekAt(0).Kind == SyntaxKind.IntKeyword || parser.PeekAt(0).Kind == SyntaxKind.LongKeyword || parser.PeekAt(0).Kind == SyntaxKind.ObjectKeyword || parser.PeekAt(0).Kind == SyntaxKind.SByteKeyword || parser.PeekAt(0).Kind == SyntaxKind.ShortKeyword || parser.PeekAt(0).Kind == SyntaxKind.StringKeyword || parser.PeekAt(0).Kind == SyntaxKind.UIntKeyword || parser.PeekAt(0).Kind == SyntaxKind.ULongKeyword || parser.PeekAt(0).Kind == SyntaxKind.UShortKeyword)
                            {
                                // group is the innermost of any nested parentheses.
                                SyntaxNode group = GetFirstChainNode(left);
                                int currentPosition = parser.Position;
                                bool isValue = false;
                                // A single call inside the parentheses is a value, so the sign is
                                // a binary operator.
                                if (group.Arguments.Count == 1 && group.Arguments[0].Kind == SyntaxKind.MethodVariableOrStaticMemberAccessExpression)
                                {
                                    isValue = true;
                                }
                                else if (group.Arguments.Count == 1 && (group.Arguments[0].Kind == SyntaxKind.UnaryContainer || group.Arguments[0].Kind == SyntaxKind.Literal))
                                {
                                    // For a single name or name chain, the tokens are read again
                                    // from the first '(' to get the dotted name.
                                    parser.SetPosition(startPosition);
                                    while (parser.IsCurrentKind(SyntaxKind.OpenParenToken))
                                    {
                                        parser.MoveNext();
                                    }

                                    try
                                    {
                                        SyntaxNode name = ParseDottedName(parser, rule);
                                        Type type = null;
                                        // When the first name is a registered alias type, its
                                        // members are walked by reflection down the dotted chain
                                        // to find the final member's type.
                                        if (name.Token != null && parser.Options.AliasTypes != null && parser.Options.AliasTypes.TryGetValue(name.Token.ToString(), out type))
                                        {
                                            while (parser.IsCurrentKind(SyntaxKind.SimpleMemberAccessExpression))
                                            {
                                                parser.MoveNext();
                                                name = ParseDottedName(parser, rule);
                                                if (name.Token == null)
                                                {
                                                    break;
                                                }

                                                // Takes the first member with that name. Events,
                                                // fields, methods and properties give their type;
                                                // other kinds throw, and the exception is caught
                                                // below.
                                                MemberInfo member = type.GetMember(name.Token.ToString()).First();
                                                switch (member.MemberType)
                                                {
                                                    case MemberTypes.Event:
                                                        type = ((EventInfo)member).EventHandlerType;
                                                        break;

                                                    case MemberTypes.Field:
                                                        type = ((FieldInfo)member).FieldType;
                                                        break;

                                                    case MemberTypes.Method:
                                                        type = ((MethodInfo)member).ReturnType;
                                                        break;

                                                    case MemberTypes.Property:
                                                        type = ((PropertyInfo)member).PropertyType;
                                                        break;

                                                    default:
                                                        throw new Exception();
                                                }
                                            }

                                            if (type != null)
                                            {
                                                // Nullable<T> is unwrapped, so an int? member counts
                                                // as int.
                                                Type underlyingType = Nullable.GetUnderlyingType(type);
                                                type = underlyingType != null ? underlyingType : type;
                                            }

                                            // A primitive or enum value type is a value: for an
                                            // alias type whose member is a double field, the sign
                                            // becomes subtraction.
                                            isValue = type != null && !type.IsClass && (type.IsPrimitive || type.IsEnum);
                                        }
                                        else if (name.Token != null)
                                        {
                                            // Other names count as values unless the first name is
                                            // "system", ignoring case, so "(System.Int32)-1" is a
                                            // cast while "(x)-1" subtracts.
                                            isValue = !name.Token.ToString().Equals("system", StringComparison.OrdinalIgnoreCase);
                                        }
                                        else
                                        {
                                            // No name token: treated as a value.
                                            isValue = true;
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // Any failure in this probe leaves isValue false. Either way,
                                    // the position goes back to where parsing stopped after ')'.
                                    parser.SetPosition(currentPosition);
                                }

                                if (!isValue)
                                {
                                    // Not a value, so it is a cast, unless the group holds more
                                    // than one item. It is also no cast if its one item is a
                                    // number, string, char or operator container, other than a
                                    // unary container with only postfix operators, which is how
                                    // "System.Int32" parses.
                                    bool isCast = true;
                                    if (group.Arguments.Count != 0)
                                    {
                                        if (group.Arguments.Count != 1)
                                        {
                                            isCast = false;
                                        }
                                        else if (group.Arguments.Any(IsLiteralOperand))
                                        {
                                            SyntaxNode first = group.Arguments[0];
                                            if (first.Kind != SyntaxKind.UnaryContainer || first.Expression != null || first.Body == null)
                                            {
                                                isCast = false;
                                            }
                                        }
                                    }

                                    if (isCast)
                                    {
                                        result = left;
                                        result.Kind = SyntaxKind.CastExpression;
                                        result = ParseCastExpression(parser, rule, null, result);
                                        break;
                                    }
                                }

                                // Otherwise the parentheses are a group, and the sign is parsed
                                // next as a binary operator with this group as left.
                                result = left.Condition;
                                result.Kind = SyntaxKind.GroupContainer;
                                break;
                            }
                        }

                        // Any other token after ')' leaves a plain group.
                        result = left.Condition;
                        result.Kind = SyntaxKind.GroupContainer;
                    }
                }
                else
                {
                    TokenInfo parenToken = parser.Current;
                    // A '(' after an operand is a call. A bare name, a name with no postfix
                    // operators, or a generic type such as "Foo<int>" is a free or static call;
                    // anything else is a call on a member.
                    if (left.Kind == SyntaxKind.Literal || (left.Kind == SyntaxKind.UnaryContainer && left.Target.Kind == SyntaxKind.Literal && left.Body == null) || (left.Kind == SyntaxKind.UnaryContainer && left.Body != null && left.Body.Arguments != null && left.Body.Arguments.Count == 1 && left.Body.Arguments[0].Kind == SyntaxKind.GenericTypeExpression))
                    {
                        parenToken.Kind = SyntaxKind.MethodVariableOrStaticMemberAccessExpression;
                    }
                    else
                    {
                        parenToken.Kind = SyntaxKind.MethodAccessExpression;
                    }

                    result = ParseExpression(parser, rule, left, false);
                }

                break;

            case SyntaxKind.PlusToken:
                parser.Current.Kind = left != null ? SyntaxKind.AddExpression : SyntaxKind.UnaryPlusExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.PlusPlusToken:
                parser.Current.Kind = left != null ? SyntaxKind.PostIncrementExpression : SyntaxKind.PreIncrementExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.QuestionToken:
            {
                TokenInfo next = parser.PeekNext();
                // "?." is a null-conditional member access: the '?' is skipped and the '.'
                // retagged.
                if (next != null && next.Kind == SyntaxKind.DotToken)
                {
                    parser.MoveNext();
                    parser.Current.Kind = SyntaxKind.ConditionalMemberAccessExpression;
                    result = ParseExpression(parser, rule, left, false);
                }
                // "?[]" and "?[,]" index nothing, so the '?' is a nullable type suffix before an
                // array suffix, as in "int?[]".
                else if (next != null && next.Kind == SyntaxKind.OpenBracketToken && parser.PeekAt(1) != null && (parser.PeekAt(1).Kind == SyntaxKind.CloseBracketToken || parser.PeekAt(1).Kind == SyntaxKind.CommaToken))
                {
                    // The nullable suffix is parsed as a postfix operator; the following '[' is
                    // then handled as its own step.
                    parser.Current.Kind = SyntaxKind.NullableTypeExpression;
                    result = ParseExpression(parser, rule, left, false);
                }
                else if (next != null && next.Kind == SyntaxKind.OpenBracketToken)
                {
                    // A "?[" with content is a null-conditional index: the '?' is skipped and the
                    // '[' retagged.
                    parser.MoveNext();
                    parser.Current.Kind = SyntaxKind.ConditionalIndexAccessExpression;
                    result = ParseExpression(parser, rule, left, false);
                }
                else
                {
                    // Other '?' tokens are settled by ResolveQuestionToken.
                    bool? isNullableType = ResolveQuestionToken(parser, rule, left);
                    if (isNullableType.HasValue)
                    {
                        parser.Current.Kind = isNullableType.Value ? SyntaxKind.NullableTypeExpression : SyntaxKind.ConditionalExpression;
                    }
                    else
                    {
                        parser.Current.Kind = SyntaxKind.ConditionalExpressionOrNullableTypeExpression;
                    }

                    result = ParseExpression(parser, rule, left, false);
                }

                break;
            }

            case SyntaxKind.SemicolonToken:
                // In a statement, ';' completes left or yields an empty statement; in an
                // expression, it ends the operand.
                result = isStatement ? ParseEmptyOrSemicolon(parser, left) : ParseNoOperand(parser);
                break;

            case SyntaxKind.TildeToken:
                // In a statement, '~' keeps the DisposeTypeOrBitwiseNotExpression kind; in an
                // expression, it is bitwise not.
                parser.Current.Kind = isStatement ? SyntaxKind.DisposeTypeOrBitwiseNotExpression : SyntaxKind.BitwiseNotExpression;
                result = ParseExpression(parser, rule, left, false);
                break;

            case SyntaxKind.BodyExpression:
                // The node is made from the token first; the token is then set back to '{' so
                // ParseBlockBody can consume it.
                result = new SyntaxNode(parser.Current);
                parser.Current.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockBody(parser, rule, result);
                break;

            case SyntaxKind.SimpleAssignmentExpression:
            case SyntaxKind.AddAssignmentExpression:
            case SyntaxKind.SubtractAssignmentExpression:
            case SyntaxKind.MultiplyAssignmentExpression:
            case SyntaxKind.DivideAssignmentExpression:
            case SyntaxKind.ModuloAssignmentExpression:
            case SyntaxKind.AndAssignmentExpression:
            case SyntaxKind.ExclusiveOrAssignmentExpression:
            case SyntaxKind.OrAssignmentExpression:
            case SyntaxKind.LeftShiftAssignmentExpression:
            case SyntaxKind.RightShiftAssignmentExpression:
            case SyntaxKind.SimpleLambdaExpression:
                // Assignments and lambdas bind loosest, at precedence 1, and group to the right:
                // "a = b = c" is a = (b = c).
                result = ParseRightAssociativeBinary(parser, rule, left, 1);
                break;

            case SyntaxKind.CoalesceExpression:
                // '??' groups to the right at precedence 2.
                result = ParseRightAssociativeBinary(parser, rule, left, 2);
                break;

            // Precedence 2 gives the ternary the precedence of assignment-like right-associative
            // operators. The true branch is parsed up to ':'; the false branch is parsed as the
            // right operand, so nested ternaries group to the right.
            case SyntaxKind.ConditionalExpression:
            {
                SyntaxNode questionNode = new SyntaxNode(parser.Current) { Precedence = 2 };
                parser.MoveNext();
                SyntaxNode whenTrue = ParseExpressionNode(parser, ParseRule.ForKinds(new SyntaxKind[] { SyntaxKind.ColonToken }), false, null);
                parser.RequireCurrentKind(SyntaxKind.ColonToken, () => SyntaxErrors.CreateUnexpectedTokenError("Missing colon operator ':' for ternary expression at position {1} near \"{2}\".", parser.Current));
                // RequireCurrentKind checks for ':' without consuming it.
                // ParseRightAssociativeBinary then takes ':' as an operator joining the two
                // branches, and the '?' node is attached above it with the condition as left. For
                // "a ? b : c", both precedences are 2, so '?' becomes the root with ':' (b, c) as
                // its Body.
                SyntaxNode branches = ParseRightAssociativeBinary(parser, rule, whenTrue, 2);
                result = AttachRightAssociativeOperand(questionNode, left, branches);
                // AttachRightAssociativeOperand throws when left is null, so left is non-null
                // here.
                left.IsConsumed = true;
                break;
            }

            case SyntaxKind.ConditionalExpressionOrNullableTypeExpression:
            {
                // A cloned parser tries the ternary reading without moving the real one: the '?'
                // is skipped and an expression is parsed up to ':'.
                SyntaxParser lookahead = parser.CloneWithTokens();
                lookahead.Current.Kind = SyntaxKind.ConditionalExpression;
                lookahead.MoveNext();
                ParseExpressionNode(lookahead, ParseRule.ForKinds(new SyntaxKind[] { SyntaxKind.ColonToken }), false, null);
                // No ':' reached means no ternary, so the '?' is a nullable suffix; "a ? (b) : c"
                // reaches ':' and stays a ternary.
                if (!lookahead.IsCurrentKind(SyntaxKind.ColonToken))
                {
                    parser.Current.Kind = SyntaxKind.NullableTypeExpression;
                    result = ParseExpression(parser, rule, left, false);
                }
                else
                {
                    parser.Current.Kind = SyntaxKind.ConditionalExpression;
                    result = ParseExpression(parser, rule, left, false);
                }

                break;
            }

            case SyntaxKind.LogicalOrExpression:
                // Left-associative precedences, higher binding tighter: || 3, && 4, | 5, ^ 6, & 7,
                // == and != 8, relational 9, shifts 10, + and - 11, and *, / and % 12.
                result = ParseBinaryExpression(parser, rule, left, 3);
                break;

            case SyntaxKind.LogicalAndExpression:
                result = ParseBinaryExpression(parser, rule, left, 4);
                break;

            case SyntaxKind.BitwiseOrExpression:
                result = ParseBinaryExpression(parser, rule, left, 5);
                break;

            case SyntaxKind.ExclusiveOrExpression:
                // With UseCaretForExponent, '^' is a right-associative exponent at 13, so "2 ^ 3 ^
                // 2" is 2 ^ (3 ^ 2); otherwise it is exclusive or at 6.
                result = parser.Options.UseCaretForExponent ? ParseRightAssociativeBinary(parser, rule, left, 13) : ParseBinaryExpression(parser, rule, left, 6);
                break;

            case SyntaxKind.BitwiseAndExpression:
                result = ParseBinaryExpression(parser, rule, left, 7);
                break;

            case SyntaxKind.EqualsExpression:
            case SyntaxKind.NotEqualsExpression:
                result = ParseBinaryExpression(parser, rule, left, 8);
                break;

            case SyntaxKind.LessThanExpression:
            case SyntaxKind.LessThanOrEqualExpression:
            case SyntaxKind.GreaterThanExpression:
            case SyntaxKind.GreaterThanOrEqualExpression:
                result = ParseBinaryExpression(parser, rule, left, 9);
                break;

            case SyntaxKind.LeftShiftExpression:
            case SyntaxKind.RightShiftExpression:
                result = ParseBinaryExpression(parser, rule, left, 10);
                break;

            case SyntaxKind.AddExpression:
            case SyntaxKind.SubtractExpression:
                result = ParseBinaryExpression(parser, rule, left, 11);
                break;

            case SyntaxKind.MultiplyExpression:
            case SyntaxKind.DivideExpression:
            case SyntaxKind.ModuloExpression:
                result = ParseBinaryExpression(parser, rule, left, 12);
                break;

            case SyntaxKind.UnaryPlusExpression:
            case SyntaxKind.UnaryMinusExpression:
            case SyntaxKind.BitwiseNotExpression:
            case SyntaxKind.LogicalNotExpression:
            case SyntaxKind.PreIncrementExpression:
            case SyntaxKind.PreDecrementExpression:
                // Prefix operators take the operand that follows; a left operand here is an error.
                result = ParsePrefixOperator(parser, rule, left);
                break;

            case SyntaxKind.CastExpression:
                // The cast node in left is applied as a prefix to the next operand.
                result = ParseCastExpression(parser, rule, null, left);
                break;

            case SyntaxKind.PostIncrementExpression:
            case SyntaxKind.PostDecrementExpression:
            case SyntaxKind.NullableTypeExpression:
                // Postfix operators join the UnaryContainer of their operand.
                result = ParsePostfixOperator(parser, rule, left);
                break;

            case SyntaxKind.SimpleMemberAccessExpression:
                result = ParsePostfixOperator(parser, rule, left);
                // The member name after '.' is stored as the operator's Target.
                result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                break;

            case SyntaxKind.ConditionalMemberAccessExpression:
                // "?.name(" is a null-conditional call whose arguments are parsed with
                // named-argument support.
                if (parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.OpenParenToken)
                {
                    parser.Current.Kind = SyntaxKind.ConditionalMethodAccessExpression;
                    result = ParsePostfixOperator(parser, rule, left);
                    result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                    ParseParameterList(parser, rule, result.Body.Arguments.Last());
                }
                else
                {
                    // "?.name<T>(" is a null-conditional generic call.
                    if (parser.PeekAt(1) != null && parser.PeekAt(1).Kind == SyntaxKind.LessThanToken && IsGenericTypeArguments(parser, 2))
                    {
                        parser.Current.Kind = SyntaxKind.ConditionalMethodGenericAccessExpression;
                        result = ParsePostfixOperator(parser, rule, left);
                        result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                        ParseGenericArgumentList(parser, rule, result.Body.Arguments.Last());
                        // The generic arguments are copied to Arguments because ParseParameterList
                        // then replaces Condition with the call arguments.
                        result.Body.Arguments.Last().Arguments = result.Body.Arguments.Last().Condition.Arguments;
                        ParseParameterList(parser, rule, result.Body.Arguments.Last());
                        break;
                    }

                    result = ParsePostfixOperator(parser, rule, left);
                    result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                }

                break;

            case SyntaxKind.ConditionalIndexAccessExpression:
            case SyntaxKind.IndexAccessExpression:
                result = ParsePostfixOperator(parser, rule, left);
                // The bracketed arguments go into the Condition of the index operator just added.
                ParseIndexArguments(parser, rule, result.Body.Arguments.Last());
                break;

            case SyntaxKind.GenericTypeExpression:
                result = ParsePostfixOperator(parser, rule, left);
                // The '<' is consumed as a postfix operator, and the type arguments go into its
                // Condition.
                ParseGenericArgumentList(parser, rule, result.Body.Arguments.Last());
                break;

            case SyntaxKind.MethodAccessExpression:
                result = ParsePostfixOperator(parser, rule, left);
                result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                ParseParameterList(parser, rule, result.Body.Arguments.Last());
                break;

            case SyntaxKind.MethodGenericAccessExpression:
                result = ParsePostfixOperator(parser, rule, left);
                result.Body.Arguments.Last().Target = ParseLeafToken(parser);
                ParseGenericArgumentList(parser, rule, result.Body.Arguments.Last());
                // As in the null-conditional form, the generic arguments move to Arguments before
                // the parameters take Condition.
                result.Body.Arguments.Last().Arguments = result.Body.Arguments.Last().Condition.Arguments;
                ParseParameterList(parser, rule, result.Body.Arguments.Last());
                break;

            case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
            {
                result = left;
                SyntaxNode method = result;
                // When left is a container holding only a bare name, the call kind goes on that
                // name rather than on the container.
                if (result.Kind == SyntaxKind.UnaryContainer && left.Target.Kind == SyntaxKind.Literal && left.Body == null)
                {
                    method = result.Target;
                }

                method.Kind = parser.Current.Kind;
                // The token is set back to '(' so ParseArgumentList consumes it and stores the
                // arguments in method.Condition.
                parser.Current.Kind = SyntaxKind.OpenParenToken;
                left.IsConsumed = true;
                ParseArgumentList(parser, rule, method);
                break;
            }

            case SyntaxKind.HashToken:
            case SyntaxKind.ColonColonToken:
            case SyntaxKind.MinusGreaterThanToken:
                // '#', '::' and '->' are rejected.
                result = ThrowUnsupportedOperator(parser);
                break;

            case SyntaxKind.AnonymousBodyContainer:
                result = ParseLeafToken(parser);
                // ParseLeafToken moved past the '{'. Rewind steps back to it, and the token is set
                // back to '{' so ParseBlockBody can consume it as an opening brace.
                parser.Rewind();
                parser.Current.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockBody(parser, rule, result);
                break;

            case SyntaxKind.AnonymousBodyOrParameterExpression:
                result = ParseLeafToken(parser);
                parser.Rewind();
                parser.Current.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockBody(parser, rule, result);
                break;

            case SyntaxKind.DateTimeExpression:
            case SyntaxKind.TimeExpression:
                // Date and time literals are one-token leaves.
                result = ParseLeafToken(parser);
                break;

            case SyntaxKind.BreakAllKeyword:
                // Reached after "break all" or "break outer" retagged the second word.
                result = ParseBreakOrContinue(parser);
                break;

            case SyntaxKind.BreakOuterKeyword:
                result = ParseBreakOrContinue(parser);
                break;

            case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
            case SyntaxKind.ExponentAssignmentExpression:
                // These assignment forms bind like '=', at precedence 1.
                result = ParseRightAssociativeBinary(parser, rule, left, 1);
                break;

            case SyntaxKind.RangeArrayExpression:
                // The range operator groups to the right at precedence 2.
                result = ParseRightAssociativeBinary(parser, rule, left, 2);
                break;

            case SyntaxKind.ExclusiveOrAlternativeExpression:
                result = ParseBinaryExpression(parser, rule, left, 6);
                break;

            case SyntaxKind.ExponentExpression:
                // Exponent binds tightest, at 13, and groups to the right.
                result = ParseRightAssociativeBinary(parser, rule, left, 13);
                break;

            case SyntaxKind.DisposeTypeOrBitwiseNotExpression:
                result = ParsePrefixOperator(parser, rule, left);
                break;

            case SyntaxKind.ParameterExpression:
            {
                // Joins '{', the number and '}' into one ParameterExpression token: "{" + "0" +
                // "}" gives "{0}", starting at the offset of '{' and ending at the end index of
                // '}'.
                StringBuilder text = parser.Current.ParserText;
                int offset = parser.Current.Offset;
                string value = parser.Current.Value;
                parser.Advance();
                value += parser.Current.Value;
                parser.Advance();
                value += parser.Current.Value;
                int endIndex = parser.Current.EndIndex;
                parser.Advance();
                result = new SyntaxNode(new TokenInfo(SyntaxKind.ParameterExpression, value, text, offset, endIndex));
                break;
            }

            default:
                // Any kind without a case is an error.
                throw SyntaxErrors.CreateUnexpectedTokenError("Unsupported token \"{0}\" at position {1} near \"{2}\".", parser.Current);
        }

        return result;
    }

    /// <summary>
    /// Binary operators cannot bind yet because the right operand is not parsed. The operator is
    /// returned as a PendingExpression, and ParseExpressionNode calls the rewriter with the right
    /// operand later. precedence is stored in Precedence; a higher value binds tighter (3 for ||, 12
    /// for *).
    /// </summary>
    internal static SyntaxNode ParseBinaryExpression(SyntaxParser parser, ParseRule rule, SyntaxNode left, int precedence)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.Current) { Precedence = precedence };
        parser.MoveNext();
        // left is held by the closure; the right operand is whatever ParseExpressionNode holds
        // when it runs the rewriter.
        return new SyntaxNode(SyntaxKind.PendingExpression) { Rewriter = right => BindBinaryOperator(operatorNode, left, right) };
    }

    /// <summary>
    /// Builds or extends a BinaryContainer. In the container, Operand holds the root operator and Right
    /// holds the most recently added operator. Each operator's ParentOperator points to its parent
    /// operator, or, on an operand, to the operator that owns it. Because rewriters run right to
    /// left, the new operator is inserted into an existing chain by walking up ParentOperator links
    /// while its precedence is lower.
    /// </summary>
    internal static SyntaxNode BindBinaryOperator(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        if (right == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        operatorNode.Expression = left;
        left.IsConsumed = true;
        SyntaxNode container;
        // This is the first binding for the chain: right is a plain operand, so a new container
        // starts with this operator as both root and latest.
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer) { Operand = operatorNode, Right = operatorNode };
            operatorNode.Left = container;
            operatorNode.Body = right;
            right.ParentOperator = operatorNode;
            return container;
        }

        container = right;
        operatorNode.Left = container;
        // Climbs from the latest operator while the new one binds looser. For "a + b * c", '*' is
        // bound first with b and c. Then '+' (11) climbs past '*' (12) to null and becomes the
        // root with '*' as its Body, giving a + (b * c).
        SyntaxNode current = container.Right;
        container.Right = operatorNode;
        while (current != null && operatorNode.Precedence < current.Precedence)
        {
            current = current.ParentOperator;
        }

        if (current == null)
        {
            operatorNode.Body = container.Operand;
            container.Operand = operatorNode;
            operatorNode.Body.ParentOperator = operatorNode;
        }
        else
        {
            // Otherwise the new operator takes current's left operand as its own Body and becomes
            // current's left. For "a - b - c", the first '-' stops at the second, which has equal
            // precedence, takes b and becomes its left operand, giving (a - b) - c.
            operatorNode.ParentOperator = current;
            operatorNode.Body = current.Expression;
            current.Expression = operatorNode;
            operatorNode.Body.ParentOperator = operatorNode;
        }

        return container;
    }

    /// <summary>
    /// Unlike ParseBinaryExpression, the right operand is parsed immediately. Assignments and lambdas (1),
    /// coalesce, in and ternary (2), and exponent (13) therefore group to the right.
    /// </summary>
    internal static SyntaxNode ParseRightAssociativeBinary(SyntaxParser parser, ParseRule rule, SyntaxNode left, int precedence)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.Current);
        operatorNode.Precedence = precedence;
        parser.MoveNext();
        SyntaxNode right = ParseExpressionNode(parser, rule, false, null);
        return AttachRightAssociativeOperand(operatorNode, left, right);
    }

    /// <summary>
    /// Uses the same container layout as BindBinaryOperator, but right is already fully parsed, and
    /// the climb uses &lt;=, so an operator of equal precedence goes above the existing one.
    /// </summary>
    internal static SyntaxNode AttachRightAssociativeOperand(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        if (right == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        operatorNode.Expression = left;
        left.IsConsumed = true;
        SyntaxNode container;
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer) { Operand = operatorNode, Right = operatorNode };
            operatorNode.Left = container;
            operatorNode.Body = right;
            return container;
        }

        container = right;
        operatorNode.Left = container;
        SyntaxNode current = container.Right;
        container.Right = operatorNode;
        // For "a = b = c", right holds '=' (b, c); the new '=' climbs past it to null and becomes
        // the root. For "2 ^ 3 + 1" with exponent at 13, '+' (11) is lower, so '^' splices in as
        // the left of '+' and takes 3, giving (2 ^ 3) + 1.
        if (operatorNode.Precedence <= current.Precedence)
        {
            while (current.ParentOperator != null && operatorNode.Precedence <= current.Precedence)
            {
                current = current.ParentOperator;
            }

            // After the loop, current is the last operator the new one may not sit under; its
            // ParentOperator is where the splice happens.
            current = current.ParentOperator;
            // No operator above: the new one becomes the root, with the old root as its right
            // operand.
            if (current == null)
            {
                operatorNode.Body = container.Operand;
                container.Operand = operatorNode;
                return container;
            }
        }

        operatorNode.ParentOperator = current;
        operatorNode.Body = current.Expression;
        current.Expression = operatorNode;
        operatorNode.Body.ParentOperator = operatorNode;
        return container;
    }

    /// <summary>
    /// Parses "switch (x) { case 1: case 2: ... default: ... }". Each pass collects consecutive
    /// labels and then the statements up to the next label. Case sections go into Arguments with
    /// their body in Target, and the default body goes into Body.
    /// </summary>
    internal static SyntaxNode ParseSwitchStatement(SyntaxParser parser, ParseRule rule)
    {
        // caseRule stops a case value at ':'; caseBodyRule stops a body where the next label
        // starts.
        ParseRule caseRule = ParseRule.ForKinds(new SyntaxKind[] { SyntaxKind.ColonToken });
        ParseRule caseBodyRule = ParseRule.When(IsCaseLabelStart);
        SyntaxNode switchNode = ParseKeywordCall(parser, rule);
        switchNode.Arguments = new List<SyntaxNode>();
        parser.Expect(SyntaxKind.OpenBraceToken, false);
        bool hasDefault = false;
        while (true)
        {
            List<SyntaxNode> labels = new List<SyntaxNode>();
            bool isDefault = false;
            while (true)
            {
                if (parser.IsCurrentKind(SyntaxKind.CaseKeyword))
                {
                    SyntaxNode label = ParseKeywordWithValue(parser, caseRule);
                    parser.ExpectOrThrow(SyntaxKind.ColonToken, () => SyntaxErrors.CreateUnexpectedTokenError("Missing colon operator ':' for switch case expression at position {1} near \"{2}\".", parser.Current));
                    labels.Add(label);
                }
                else
                {
                    if (!parser.IsCurrentKind(SyntaxKind.DefaultKeyword))
                    {
                        break;
                    }

                    // A second default anywhere in the switch throws.
                    if (hasDefault)
                    {
                        throw SyntaxErrors.CreateUnexpectedTokenError("Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".", parser.Current);
                    }

                    isDefault = true;
                    hasDefault = true;
                    SyntaxNode defaultLabel = ParseLeafToken(parser);
                    parser.Expect(SyntaxKind.ColonToken, false);
                    labels.Add(defaultLabel);
                }
            }

            // No label at this point ends the sections, and '}' is expected next.
            if (labels.Count <= 0)
            {
                break;
            }

            SyntaxNode body = new SyntaxNode(SyntaxKind.ExpressionContainer, ParseExpressionList(parser, caseBodyRule));
            // A section that includes default keeps only its body, in Body.
            if (isDefault)
            {
                switchNode.Body = body;
            }
            else
            {
                SyntaxNode section = new SyntaxNode(SyntaxKind.ExpressionContainer, labels) { Target = body };
                switchNode.Arguments.Add(section);
            }
        }

        parser.Expect(SyntaxKind.CloseBraceToken, false);
        ConsumeSemicolon(parser, switchNode);
        return switchNode;
    }

    /// <summary>
    /// A keyword followed directly by a body, as for try, else, finally and do.
    /// </summary>
    internal static SyntaxNode ParseKeywordStatement(SyntaxParser parser, ParseRule rule)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        ParseBlockBody(parser, rule, node);
        return node;
    }

    /// <summary>
    /// With '{', all statements up to '}' form the BodyContainer; otherwise a single statement
    /// does.
    /// </summary>
    internal static void ParseBlockBody(SyntaxParser parser, ParseRule rule, SyntaxNode node)
    {
        if (parser.IsCurrentKind(SyntaxKind.OpenBraceToken))
        {
            parser.Expect(SyntaxKind.OpenBraceToken, false);
            ParseRule innerRule = null;
            // Only a 'new' initializer passes its rule inward. Every other block parses with no
            // rule, so outer stop checks, such as a ternary's ':', do not end statements inside
            // the braces.
            if (rule != null && rule.inInitializer && node.Kind == SyntaxKind.NewKeyword)
            {
                innerRule = rule;
            }

            node.Target = new SyntaxNode(SyntaxKind.BodyContainer, ParseExpressionList(parser, innerRule));
            // Unlike the opening brace, which was checked above, a missing closing brace
            // throws.
            parser.Expect(SyntaxKind.CloseBraceToken, true);
            return;
        }

        // Without braces, the single statement is parsed in statement mode, so it runs to its ';'
        // or to the end of input.
        node.Target = new SyntaxNode(SyntaxKind.BodyContainer, new List<SyntaxNode> { ParseExpressionNode(parser, rule, true, null) });
    }

    /// <summary>
    /// A keyword followed by one expression, stored in Target: return, throw, await and case.
    /// </summary>
    internal static SyntaxNode ParseKeywordWithValue(SyntaxParser parser, ParseRule rule)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        node.Target = ParseExpressionNode(parser, rule, false, null);
        return node;
    }

    /// <summary>
    /// typeof requires parentheses; the type inside is parsed up to ')' and stored as the only item
    /// of the Condition group.
    /// </summary>
    internal static SyntaxNode ParseTypeOfExpression(SyntaxParser parser, ParseRule rule)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        if (parser.IsCurrentKind(SyntaxKind.OpenParenToken))
        {
            parser.Expect(SyntaxKind.OpenParenToken, false);
            ParseRule typeRule = ParseRule.ForKinds(new SyntaxKind[] { SyntaxKind.CloseParenToken });
            node.Condition = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode> { ParseExpressionNode(parser, typeRule, false, null) });
            parser.Expect(SyntaxKind.CloseParenToken, false);
            return node;
        }

        // Without '(', typeof throws.
        throw new Exception("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}");
    }

    /// <summary>
    /// A keyword followed by an optional parenthesized list in Condition: default, nameof, sizeof,
    /// checked, switch, and the head of for, while, using and if.
    /// </summary>
    internal static SyntaxNode ParseKeywordCall(SyntaxParser parser, ParseRule rule)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        ParseArgumentList(parser, rule, node);
        return node;
    }

    internal static void ParseArgumentList(SyntaxParser parser, ParseRule rule, SyntaxNode node)
    {
        // No '(' gives an empty group, so callers can rely on Condition being set.
        if (!parser.IsCurrentKind(SyntaxKind.OpenParenToken))
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
            return;
        }

        parser.Expect(SyntaxKind.OpenParenToken, false);
        // Inside the parentheses the list parses with no rule, so outer stop checks do not apply;
        // a missing ')' throws.
        node.Condition = new SyntaxNode(SyntaxKind.GroupContainer, ParseExpressionList(parser, null));
        parser.Expect(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// Parses "&lt;...&gt;" into Condition. The list comes back as at most one expression, which is
    /// a CommaContainer when there are several arguments; its items become the group. A second
    /// top-level expression throws.
    /// </summary>
    internal static void ParseGenericArgumentList(SyntaxParser parser, ParseRule rule, SyntaxNode node)
    {
        parser.Expect(SyntaxKind.LessThanToken, false);
        ParseRule argumentRule = ParseRule.ForKinds(new SyntaxKind[] { SyntaxKind.GreaterThanToken });
        // inGenericArguments keeps a dotted name inside the list from being read as a generic
        // method call.
        argumentRule.inGenericArguments = true;
        List<SyntaxNode> arguments = ParseExpressionList(parser, argumentRule);
        if (arguments.Count > 1)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }

        if (arguments.Count == 0)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>());
        }
        else if (arguments[0].Arguments != null)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, arguments[0].Arguments);
        }
        else
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { arguments[0] });
        }

        parser.Expect(SyntaxKind.GreaterThanToken, true);
    }

    /// <summary>
    /// Has the same shape as ParseGenericArgumentList, but for "[...]", giving a
    /// GroupArrayContainer.
    /// </summary>
    internal static void ParseIndexArguments(SyntaxParser parser, ParseRule rule, SyntaxNode node)
    {
        parser.Expect(SyntaxKind.OpenBracketToken, false);
        List<SyntaxNode> arguments = ParseExpressionList(parser, null);
        if (arguments.Count > 1)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }

        if (arguments.Count == 0)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode>());
        }
        else if (arguments[0].Arguments != null)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupArrayContainer, arguments[0].Arguments);
        }
        else
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode> { arguments[0] });
        }

        parser.Expect(SyntaxKind.CloseBracketToken, true);
    }

    /// <summary>
    /// Parameters are parsed with inParameterList, so "name: value" forms are allowed inside.
    /// </summary>
    internal static void ParseParameterList(SyntaxParser parser, ParseRule rule, SyntaxNode node)
    {
        parser.Expect(SyntaxKind.OpenParenToken, false);
        // Has the same shape for a call's parentheses, giving a GroupParameterContainer.
        List<SyntaxNode> arguments = ParseExpressionList(parser, new ParseRule { inParameterList = true });
        if (arguments.Count > 1)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }

        if (arguments.Count == 0)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>());
        }
        else if (arguments[0].Arguments != null)
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, arguments[0].Arguments);
        }
        else
        {
            node.Condition = new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { arguments[0] });
        }

        parser.Expect(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// A keyword, a parenthesized head, then a body: for, foreach, while, using, if, catch and
    /// delegate.
    /// </summary>
    internal static SyntaxNode ParseKeywordBlock(SyntaxParser parser, ParseRule rule)
    {
        SyntaxNode node = ParseKeywordCall(parser, rule);
        ParseBlockBody(parser, rule, node);
        return node;
    }

    /// <summary>
    /// Parses a possibly dotted, possibly generic type or name. Any '?' after a segment is consumed
    /// and sets IsNullable on the node.
    /// </summary>
    internal static SyntaxNode ParseDottedName(SyntaxParser parser, ParseRule rule)
    {
        // A '?' after the first name or any later segment marks the node nullable, as in "int?".
        SyntaxNode node = ParseLeafToken(parser);
        if (parser.Current.Kind == SyntaxKind.QuestionToken)
        {
            parser.MoveNext();
            node.IsNullable = true;
        }

        while (parser.IsCurrentKind(SyntaxKind.DotToken))
        {
            // Each '.' is parsed as member access on the name so far.
            parser.Current.Kind = SyntaxKind.SimpleMemberAccessExpression;
            node = ParseExpression(parser, rule, node, false);
            if (parser.Current.Kind == SyntaxKind.QuestionToken)
            {
                parser.MoveNext();
                node.IsNullable = true;
            }
        }

        // A '<' at the end makes the whole name a generic type.
        if (parser.IsCurrentKind(SyntaxKind.LessThanToken))
        {
            parser.Current.Kind = SyntaxKind.GenericTypeExpression;
            node = ParseExpression(parser, rule, node, false);
        }

        return node;
    }

    /// <summary>
    /// Skips the keyword and takes an optional ';'.
    /// </summary>
    internal static SyntaxNode ParseBreakOrContinue(SyntaxParser parser)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.Advance();
        return ConsumeSemicolon(parser, node);
    }

    /// <summary>
    /// Unlike the Expect calls passing true, a missing ';' is not an error here. The node is marked
    /// complete either way, which stops ParseExpressionNode.
    /// </summary>
    internal static SyntaxNode ConsumeSemicolon(SyntaxParser parser, SyntaxNode node)
    {
        parser.Expect(SyntaxKind.SemicolonToken, false);
        node.IsComplete = true;
        return node;
    }

    /// <summary>
    /// Marks a declaration as used and as ending its statement, without looking for ';'.
    /// </summary>
    internal static SyntaxNode MarkStatementComplete(SyntaxParser parser, SyntaxNode node)
    {
        node.IsConsumed = true;
        node.IsComplete = true;
        return node;
    }

    /// <summary>
    /// A ';' in a statement completes left; with nothing before it, an empty statement node is made
    /// from the ';'.
    /// </summary>
    internal static SyntaxNode ParseEmptyOrSemicolon(SyntaxParser parser, SyntaxNode node)
    {
        if (node != null)
        {
            node.IsConsumed = true;
        }
        else
        {
            node = new SyntaxNode(parser.Current);
        }

        parser.MoveNext();
        node.IsComplete = true;
        return node;
    }

    /// <summary>
    /// Null makes ParseExpressionNode end the current operand and keep its previous result.
    /// </summary>
    internal static SyntaxNode ParseNoOperand(SyntaxParser parser)
    {
        return null;
    }

    /// <summary>
    /// Parses statement-mode expressions until one returns null, such as at a closing bracket or
    /// the end of input.
    /// </summary>
    internal static List<SyntaxNode> ParseExpressionList(SyntaxParser parser, ParseRule rule)
    {
        List<SyntaxNode> expressions = new List<SyntaxNode>();
        SyntaxNode expression;
        do
        {
            expression = ParseExpressionNode(parser, rule, true, null);
            if (expression != null)
            {
                expressions.Add(expression);
            }
        }
        while (expression != null);

        // A completed comma list with two adjacent numbers, as in "1, 2;", is rejected at the
        // second number's token.
        if (expressions.Any(IsCompleteComma))
        {
            TokenInfo token = expressions.First(IsMarkedComma).NumberListToken;
            throw SyntaxErrors.CreateTokenError("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}", ",", token);
        }

        return expressions;
    }

    /// <summary>
    /// Drives ParseExpression until no token remains, the result is marked complete (IsComplete),
    /// or ParseExpression returns null. A null result after a non-null one means the operand before
    /// it is finished. Binary operators leave a pending node and reset current to null, so the next
    /// call parses the right operand with no left side.
    /// </summary>
    internal static SyntaxNode ParseExpressionNode(SyntaxParser parser, ParseRule rule, bool isStatement, SyntaxNode current = null)
    {
        SyntaxNode previous = null;
        // allowStatement starts as isStatement and turns false once a binary operator is pending,
        // so the right operand is parsed as an expression and a ';' or ',' ends it instead of
        // attaching to it.
        bool allowStatement = isStatement;
        List<SyntaxNode> pendingRewriters = new List<SyntaxNode>();
        while (true)
        {
            bool isPending = false;
            previous = current;
            current = ParseExpression(parser, rule, current, allowStatement);
            // A binary operator: its rewriter waits, and current is cleared so the right operand
            // starts with no left side.
            if (current != null && current.Kind == SyntaxKind.PendingExpression)
            {
                allowStatement = false;
                pendingRewriters.Add(current);
                current = null;
                isPending = true;
            }
            else if (current == null && previous != null)
            {
                // The step returned null, so the operand ended with previous.
                current = previous;
                // Stops when nothing is pending, or in expression mode. In statement mode, pending
                // operators are bound now and parsing resumes with the whole binary as left, so "a
                // + b, c" gives a comma list of a + b and c.
                if (pendingRewriters.Count <= 0 || isStatement == allowStatement)
                {
                    break;
                }

                // Reversed so the rightmost operator is bound first, as BindBinaryOperator
                // expects.
                pendingRewriters.Reverse();
                foreach (SyntaxNode pending in pendingRewriters)
                {
                    current = pending.Rewriter.Invoke(current);
                }

                pendingRewriters.Clear();
                // Back in statement mode, the next token, such as ';' or ',', applies to the whole
                // binary expression.
                allowStatement = true;
            }
            else if (previous != null && !previous.IsConsumed)
            {
                // A new node appeared while the previous one was never used, as in "1 2" where the
                // second number ignores left.
                throw SyntaxErrors.CreateUnexpectedTokenError("Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".", previous.Token ?? current.Token);
            }

            // After a pending operator the loop always continues, to parse the right operand.
            if (!isPending)
            {
                if (current == null)
                {
                    break;
                }

                if (current.IsComplete)
                {
                    break;
                }

                if (!parser.HasCurrent)
                {
                    break;
                }
            }
        }

        // At the end of input, the last statement counts as complete even without ';'.
        if (!parser.HasCurrent && isStatement && current != null && !current.IsComplete)
        {
            current.IsComplete = true;
        }

        if (pendingRewriters.Count > 0)
        {
            // Operators still pending are bound here, rightmost first.
            pendingRewriters.Reverse();
            foreach (SyntaxNode pending in pendingRewriters)
            {
                current = pending.Rewriter.Invoke(current);
            }
        }

        return current;
    }

    /// <summary>
    /// Turns the current token into a node and moves past it.
    /// </summary>
    internal static SyntaxNode ParseLeafToken(SyntaxParser parser)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        return node;
    }

    /// <summary>
    /// Like ParseLeafToken, but an operand before the token becomes its Expression and is marked
    /// consumed.
    /// </summary>
    internal static SyntaxNode ParseTokenAfterOperand(SyntaxParser parser, SyntaxNode operand)
    {
        SyntaxNode node = new SyntaxNode(parser.Current);
        parser.MoveNext();
        if (operand != null)
        {
            node.Expression = operand;
            operand.IsConsumed = true;
        }

        return node;
    }

    internal static SyntaxNode ParsePostfixOperator(SyntaxParser parser, ParseRule rule, SyntaxNode operand)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.Current);
        parser.MoveNext();
        return AttachPostfixOperand(operand, operatorNode);
    }

    /// <summary>
    /// Postfix operators of one operand share a UnaryContainer: Target is the operand and Body
    /// lists the operators in order, so "a.b[0]++" gives Target a and a Body of '.b', '[0]' and
    /// '++'.
    /// </summary>
    internal static SyntaxNode AttachPostfixOperand(SyntaxNode operand, SyntaxNode operatorNode)
    {
        if (operand == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        SyntaxNode container;
        if (operand.Kind == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.Body == null)
            {
                container.Body = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());
            }

            container.Body.Arguments.Add(operatorNode);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer) { Target = operand, Body = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { operatorNode }) };
        }

        operatorNode.Left = container;
        // The operand is marked consumed so ParseExpressionNode does not report it as stray.
        operand.IsConsumed = true;
        return container;
    }

    internal static SyntaxNode ParsePrefixOperator(SyntaxParser parser, ParseRule rule, SyntaxNode left)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.Current);
        parser.MoveNext();
        // The operand is parsed by a single ParseExpression step, so only what directly follows is
        // taken; later postfix operators join the same container.
        SyntaxNode operand = ParseExpression(parser, rule, null, false);
        return AttachPrefixOperand(left, operatorNode, operand);
    }

    internal static SyntaxNode ParseCastExpression(SyntaxParser parser, ParseRule rule, SyntaxNode left, SyntaxNode castNode)
    {
        SyntaxNode operand = ParseExpression(parser, rule, null, false);
        return AttachPrefixOperand(left, castNode, operand);
    }

    /// <summary>
    /// Prefix operators collect in the container's Expression list. Nested prefixes add the inner
    /// one first, so "- -x" gives the inner '-' and then the outer '-'.
    /// </summary>
    internal static SyntaxNode AttachPrefixOperand(SyntaxNode left, SyntaxNode operatorNode, SyntaxNode operand)
    {
        if (left != null)
        {
            // A prefix operator after a complete operand, as in "a !b", is an error.
            throw SyntaxErrors.CreateUnexpectedTokenError("Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".", left.Token);
        }

        if (operand == null)
        {
            throw SyntaxErrors.CreateUnexpectedTokenError("Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        SyntaxNode container;
        if (operand.Kind == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.Expression == null)
            {
                container.Expression = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());
            }

            container.Expression.Arguments.Add(operatorNode);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer) { Target = operand, Expression = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { operatorNode }) };
            operatorNode.Left = container;
            operatorNode.IsConsumed = true;
        }

        return container;
    }

    internal static SyntaxNode ThrowUnsupportedKeyword(SyntaxParser parser)
    {
        throw SyntaxErrors.CreateErrorWithText("Unsupported keyword \"{0}\" at position {1} near \"{2}\".", parser.Current, parser.Current.Value);
    }

    internal static SyntaxNode ThrowUnsupportedOperator(SyntaxParser parser)
    {
        throw SyntaxErrors.CreateUnexpectedTokenError("Unsupported operator \"{0}\" at position {1} near \"{2}\".", parser.Current);
    }

    /// <summary>
    /// Kinds that make a parenthesized group a value rather than a type when deciding on a cast
    /// before '+' or '-'.
    /// </summary>
    private static bool IsLiteralOperand(SyntaxNode node)
    {
        return node.Kind == SyntaxKind.UnaryContainer || node.Kind == SyntaxKind.BinaryContainer || node.Kind == SyntaxKind.Hexadecimal || node.Kind == SyntaxKind.Number || node.Kind == SyntaxKind.Real || node.Kind == SyntaxKind.Char || node.Kind == SyntaxKind.String;
    }

    /// <summary>
    /// 'default' counts as a label only before ':', so "default(T)" inside a case body does not end
    /// that body.
    /// </summary>
    private static bool IsCaseLabelStart(SyntaxParser parser)
    {
        if (!parser.IsCurrentKind(SyntaxKind.CaseKeyword))
        {
            return parser.IsCurrentKind(SyntaxKind.DefaultKeyword) && parser.IsNextKind(SyntaxKind.ColonToken);
        }

        return true;
    }

    /// <summary>
    /// ParseExpressionList detects a rejected number list with this test and then finds it with
    /// IsMarkedComma, which tests the same condition.
    /// </summary>
    private static bool IsCompleteComma(SyntaxNode node)
    {
        if (node.Kind == SyntaxKind.CommaContainer && node.IsComplete)
        {
            return node.IsNumberList;
        }

        return false;
    }

    /// <summary>
    /// Picks the first rejected comma list so its NumberListToken can be reported.
    /// </summary>
    private static bool IsMarkedComma(SyntaxNode node)
    {
        if (node.Kind == SyntaxKind.CommaContainer && node.IsComplete)
        {
            return node.IsNumberList;
        }

        return false;
    }
}
