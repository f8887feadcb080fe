/*
 * A parse-tree node as one mutable class, whose fields cover several node shapes: binary sides,
 * condition, target with arguments, operand and body. It also carries links to Parent and
 * ParentOperator, a slot for the compiled LINQ expression and a rewriter delegate. A node is built
 * from a kind alone, a kind with an argument list, or a token whose Kind it adopts. Clone shares
 * every reference, while CloneWithArguments gives the copy its own argument list and recursively
 * copies its Expression and Body nodes. A static helper maps integer kind codes through a fixed
 * table.
 */
namespace Z.Expressions.CodeAnalysis
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SyntaxNode
    {
        internal System.Collections.Generic.List<SyntaxNode> Arguments;
        internal SyntaxNode Target;
        internal SyntaxNode Left;
        internal SyntaxNode Right;
        internal SyntaxNode Condition;
        internal bool IsConsumed;
        internal bool IsComplete;
        internal SyntaxKind Kind;
        internal SyntaxNode Expression;
        internal SyntaxNode ParentOperator;
        internal int Precedence;
        internal SyntaxNode Body;
        internal SyntaxNode Operand;
        internal Z.Expressions.CodeAnalysis.CSharp.TokenInfo Token;
        internal SyntaxNode Parent;
        internal System.Linq.Expressions.Expression CompiledExpression;
        internal System.Func<SyntaxNode, SyntaxNode> Rewriter;
        internal bool IsNullable;
        internal bool IsNumberList;
        internal Z.Expressions.CodeAnalysis.CSharp.TokenInfo NumberListToken;
        internal SyntaxNode(SyntaxKind kind)
        {
            this.Kind = kind;
        }
        internal SyntaxNode(SyntaxKind kind, System.Collections.Generic.List<SyntaxNode> arguments)
        {
            this.Kind = kind;
            this.Arguments = arguments;
        }
        /// <summary>
        /// The token supplies the kind, so Kind and Token.Kind agree at construction.
        /// </summary>
        internal SyntaxNode(Z.Expressions.CodeAnalysis.CSharp.TokenInfo token)
        {
            this.Kind = token.Kind;
            this.Token = token;
        }
        /// <summary>
        /// Prefers the token's text form, and falls back to the enum name of Kind for nodes built
        /// without a token.
        /// </summary>
        public override string ToString()
        {
            return this.Token == null ? this.Kind.ToString() : this.Token.ToString();
        }
        /// <summary>
        /// Shallow copy: children, Arguments and Parent are shared with the source. IsNumberList and
        /// NumberListToken are not copied and start at their defaults.
        /// </summary>
        public SyntaxNode Clone()
        {
            // Kind is set by the constructor and again in the initializer, with the same value
            // both times.
            return new SyntaxNode(this.Kind)
            {
                Arguments = this.Arguments, Target = this.Target, Left = this.Left, Right = this.Right, Condition = this.Condition, IsConsumed = this.IsConsumed, IsComplete = this.IsComplete, Kind = this.Kind, Expression = this.Expression, ParentOperator = this.ParentOperator, Precedence = this.Precedence, Body = this.Body, Operand = this.Operand, Token = this.Token, Parent = this.Parent, CompiledExpression = this.CompiledExpression, Rewriter = this.Rewriter, IsNullable = this.IsNullable
            };
        }
        /// <summary>
        /// The copy gets a new Arguments list holding the same child nodes, and null stays null.
        /// Expression and Body are cloned by calling this method on them, so whole chains along
        /// those two links are copied. Target, Left, Right, Condition, Operand and Parent stay
        /// shared, and IsNumberList and NumberListToken start at their defaults.
        /// </summary>
        public SyntaxNode CloneWithArguments()
        {
            return new SyntaxNode(this.Kind)
            {
                Arguments = this.Arguments == null ? null : new System.Collections.Generic.List<SyntaxNode>(this.Arguments), Target = this.Target, Left = this.Left, Right = this.Right, Condition = this.Condition, IsConsumed = this.IsConsumed, IsComplete = this.IsComplete, Kind = this.Kind, Expression = this.Expression == null ? null : this.Expression.CloneWithArguments(), ParentOperator = this.ParentOperator, Precedence = this.Precedence, Body = this.Body == null ? null : this.Body.CloneWithArguments(), Operand = this.Operand, Token = this.Token, Parent = this.Parent, CompiledExpression = this.CompiledExpression, Rewriter = this.Rewriter, IsNullable = this.IsNullable
            };
        }
        /// <summary>
        /// Maps nine specific input codes to fixed results. Every other input, including negatives,
        /// returns -1.
        /// </summary>
        internal static int NormalizeKind(int kind)
        {
            switch (kind)
            {
                case 149:
                return 2;
                case 153:
                return -57;
                case 155:
                return -11;
                case 159:
                return -52;
                case 164:
                return -59;
                case 165:
                return 49;
                case 169:
                return -30;
                case 170:
                return -61;
                case 173:
                return 8;
                default:
                return -1;
            }
        }
    }
}
