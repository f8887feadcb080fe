using Z.Expressions.CodeAnalysis;

/// <summary>
/// One item of the explicit stack that lowers a long chain of binary operators without recursion.
/// ParentNode is the parent operator; either LeftNode, its left operator, or RightNode, its right
/// operand, is set.
/// </summary>
internal class BinaryOperand
{
    internal SyntaxNode LeftNode;
    internal SyntaxNode ParentNode;
    internal SyntaxNode RightNode;
}
