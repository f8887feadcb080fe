using Z.Expressions.CodeAnalysis;

/// <summary>
/// One item of the explicit stack that lowers a long chain of binary operators without recursion.
/// SecondNode is the parent operator; either FirstNode, its left operator, or ThirdNode, its right
/// operand, is set.
/// </summary>
internal class BinaryOperand
{
    internal SyntaxNode FirstNode;
    internal SyntaxNode SecondNode;
    internal SyntaxNode ThirdNode;
}
