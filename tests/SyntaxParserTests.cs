/*
 * Parses short code into syntax trees and checks their shape and the errors parsing raises. A
 * binary node keeps its left operand in Expression and its right in Body. Statements sit in the
 * Arguments of the Root node. A parse error is an EvalException carrying the zero-based index of
 * the offending token.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.Tests
{
    public class SyntaxParserTests
    {
        /// <summary>
        /// Empty alias tables, so no keyword or type aliases apply.
        /// </summary>
        private static readonly SyntaxParserOptions Options = new SyntaxParserOptions { AliasKeywords = new ConcurrentDictionary<string, string>(), AliasTypes = new ConcurrentDictionary<string, Type>() };

        [Fact]
        public void ParseText_BindsMultiplicationTighterThanAddition()
        {
            var root = SyntaxParser.ParseText(Options, "1 + 2 * 3");

            Assert.Equal(SyntaxKind.Root, root.Kind);
            // Root holds one argument, whose Operand is the whole expression.
            var add = Assert.Single(root.Arguments).Operand;
            Assert.Equal(SyntaxKind.AddExpression, add.Kind);
            Assert.Equal("1", add.Expression.Token.Value);
            Assert.Equal(SyntaxKind.MultiplyExpression, add.Body.Kind);
            Assert.Equal("3", add.Body.Body.Token.Value);
        }

        [Fact]
        public void ParseText_SubtractionIsLeftAssociative()
        {
            var subtract = SyntaxParser.ParseText(Options, "8 - 4 - 2").Arguments[0].Operand;

            Assert.Equal("2", subtract.Body.Token.Value);
            // Left associative: (8 - 4) - 2, with the inner subtraction on the left.
            Assert.Equal(SyntaxKind.SubtractExpression, subtract.Expression.Kind);
            Assert.Equal("8", subtract.Expression.Expression.Token.Value);
        }

        [Fact]
        public void ParseText_LambdaAndStatements()
        {
            var lambda = SyntaxParser.ParseText(Options, "x => x + 1").Arguments[0].Operand;
            Assert.Equal(SyntaxKind.SimpleLambdaExpression, lambda.Kind);
            // For a simple lambda, Expression holds the parameter and Body holds the body.
            Assert.Equal("x", lambda.Expression.Token.Value);
            Assert.Equal(SyntaxKind.AddExpression, lambda.Body.Kind);

            var statements = SyntaxParser.ParseText(Options, "var x = 1; if (x > 0) { return x; } else return 2;").Arguments;
            Assert.Equal(new[] { SyntaxKind.BinaryContainer, SyntaxKind.IfKeyword }, statements.Select(s => s.Kind));
            var ifNode = statements[1];
            // The if node keeps the condition in Condition, the then branch in Target, and the
            // else in Body.
            Assert.Equal(SyntaxKind.GreaterThanExpression, ifNode.Condition.Arguments[0].Operand.Kind);
            Assert.Equal(SyntaxKind.ReturnKeyword, ifNode.Target.Arguments[0].Kind);
            Assert.Equal(SyntaxKind.ElseKeyword, ifNode.Body.Kind);
        }

        [Fact]
        public void ParseText_NewWithGenericTypeAndInitializer()
        {
            var node = SyntaxParser.ParseText(Options, "new List<int> { 1, 2 }").Arguments[0];

            Assert.Equal(SyntaxKind.NewKeyword, node.Kind);
            // The type sits two levels into Body, and Target holds the initializer's two items.
            Assert.Equal(SyntaxKind.GenericTypeExpression, node.Body.Body.Arguments[0].Kind);
            Assert.Equal(2, node.Target.Arguments[0].Arguments.Count);
        }

        [Fact]
        public void ParseText_InterpolatedStringBecomesStringFormat()
        {
            var call = SyntaxParser.ParseText(Options, "$\"a{b}c\"").Arguments[0];

            // The interpolated string is rewritten as a string.Format call with the hole numbered
            // {0}.
            Assert.Equal(SyntaxKind.StringKeyword, call.Target.Kind);
            var format = Assert.Single(call.Body.Arguments);
            Assert.Equal("Format", format.Target.Token.Value);
            Assert.Equal("a{0}c", format.Condition.Arguments[0].Token.Value);
        }

        [Fact]
        public void ParseText_UnexpectedToken_GivesItsPosition()
        {
            var error = Assert.Throws<EvalException>(() => SyntaxParser.ParseText(Options, "1 + 2) * 3"));

            // The message has two spaces after "end" and must match exactly.
            Assert.Equal("Unexpected parser end  with unresolved token left \")\" at position 5 near \") * 3\".", error.Message);
            Assert.Equal(5, error.StartPosition);
        }

        [Fact]
        public void ParseText_UnclosedGroup_NamesTheMissingToken()
        {
            var error = Assert.Throws<EvalException>(() => SyntaxParser.ParseText(Options, "(1 + 2"));

            Assert.Equal("A token is missing \")\" at position 5 near \"2\".", error.Message);
        }

        [Fact]
        public void ParseText_MissingOperand()
        {
            var error = Assert.Throws<EvalException>(() => SyntaxParser.ParseText(Options, "1 +"));

            Assert.StartsWith("Missing right expression for binary keyword or operator \"+\" at position 2", error.Message);
        }

        [Fact]
        public void Tokenize_ForceCharAsString()
        {
            Assert.Equal(SyntaxKind.Char, SyntaxParser.Tokenize(new SyntaxParserOptions(), "'a'")[0].Kind);
            Assert.Equal(SyntaxKind.String, SyntaxParser.Tokenize(new SyntaxParserOptions { ForceCharAsString = true }, "'a'")[0].Kind);
        }
    }
}
