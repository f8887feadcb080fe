using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Z.Expressions.Compiler.Shared;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Builds the expression for an assignment or declaration. The right-hand side comes from
    /// node.Body and the target from node.Expression. Array initializers and anonymous delegates
    /// are handled before the general case, because their right side needs the target's type.
    /// </summary>
    internal static System.Linq.Expressions.Expression CreateAssignment(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
	System.Linq.Expressions.Expression x;

	// After "=" in a statement braces are a body expression; for a declared array they initialize it.
	if (node.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.AnonymousBodyContainer || (node.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BodyExpression && node.Expression.Expression != null && ResolveTypeNode(scope, node.Expression.Expression, true)?.IsArray == true))
	{
		System.Linq.Expressions.Expression newExpr = null;
		if (node.Expression.Expression != null)
		{
			var newType = ResolveTypeNode(scope, node.Expression.Expression, true);
			newExpr = scope.CreateVariable(newType, node.Expression.Token.Value);
		}
		else
		{
			newExpr = node.Expression.Token != null ? scope.GetValueExpressionOrNull(scope, node.Expression.Token.Value, false) : BuildExpression(scope, node.Expression, null, false);
		}

		var list = new List<System.Linq.Expressions.Expression>();
		// The elements are one comma container, a single element or none.
	    foreach (var exprNode in node.Body.Target.Arguments.Count > 0 && node.Body.Target.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? node.Body.Target.Arguments[0].Arguments : node.Body.Target.Arguments)
	        list.Add(BuildExpression(scope, exprNode, null, false));

		// The element type comes from the target, so the target must have an array type. For any
		// other type GetElementType returns null and NewArrayInit throws.
		var arrayInit = System.Linq.Expressions.Expression.NewArrayInit(newExpr.Type.GetElementType(), list);
		x = System.Linq.Expressions.Expression.Assign(newExpr, arrayInit);
	}
	else if (node.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.DelegateKeyword)
	{
		System.Linq.Expressions.Expression delegateExpr = null;
		if (node.Expression.Expression != null)
		{
			var delegateType = ResolveTypeNode(scope, node.Expression.Expression, true);
			delegateExpr = scope.CreateVariable(delegateType, node.Expression.Token.Value);
		}
		else
		{
			delegateExpr = node.Expression.Token != null ? scope.GetValueExpressionOrNull(scope, node.Expression.Token.Value, false) : BuildExpression(scope, node.Expression, null, false);
		}

		// The delegate is built against the target's type, so the lambda's signature follows the
		// declared variable.
		x = BuildDelegateLambda(scope, delegateExpr.Type, node, ConversionKind.AnonymousDelegate, false);
		x = System.Linq.Expressions.Expression.Assign(delegateExpr, x);
	}
	else
	{
		// The expected type declares this target only. Names and assignments inside the value
		// are read and written as they are, so it is set aside while the value is built.
		var expectedType = scope.expectedType;
		scope.expectedType = null;
		var leftExpression = BuildExpression(scope, node.Body, null, false);
		scope.expectedType = expectedType;
		System.Linq.Expressions.Expression variable = null;


		if (node.Expression.Expression != null)
		{
			Type type;
			// With "var", the variable takes the type of the already built right-hand side.
			if (node.Expression.Expression.Token != null && node.Expression.Expression.Token.Value == "var")
			{
				type = leftExpression.Type;
			}
			else
			{
				type = ResolveTypeNode(scope, node.Expression.Expression, true);
			}
			
			if (type == null)
			{
				var evalException = ErrorMessages.CreateEvalException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);

				if (scope.outermostScope.IsLinq)
				{
					// The hint is added only when the message holds a single '=' and no '=='. In
					// LINQ text this usually means '=' was written for a comparison.
					if (evalException.Message.Contains("="))
					{
						if (!evalException.Message.Contains("=="))
						{
							throw EvalException.CloneWithPrefix("This error often occurs when you try to use the equal operators with '=' instead of '==' in a LINQ expression. ", evalException);
						}
					}

					throw evalException;
				}

				throw evalException;
			}
			variable = scope.CreateVariable(type, node.Expression.Token.Value);
		}
		else
		{
			// With no declared type, an expected type from the scope declares a new variable
			// before any existing name is looked up.
			if (scope.expectedType != null)
			{
				variable = scope.CreateVariable(scope.expectedType, node.Expression.Token.Value);
			}
			else if (node.Expression.Token != null)
			{
				variable = scope.GetValueExpressionOrNull(scope, node.Expression.Token.Value, false);
			}
			else
			{
				variable = BuildExpression(scope, node.Expression, null, false);
			}
		}


		ErrorMessages.RequireExpression(variable, node);

		// Conversion wrappers are stripped so the assignment targets the underlying variable or
		// member. Assign needs a writable left side, and a Convert node is not one.
		while (variable.NodeType == System.Linq.Expressions.ExpressionType.Convert || variable.NodeType == System.Linq.Expressions.ExpressionType.ConvertChecked)
			variable = ((UnaryExpression)variable).Operand;

		// The right side is built before the target's type is known. A null result here means it
		// needs that type, as with an array initializer or a lambda.
		if (leftExpression == null && node.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.AnonymousBodyContainer)
		{
			if (variable.Type.IsArray)
			{
				var list = new List<System.Linq.Expressions.Expression>();
				foreach (var exprNode in node.Body.Arguments[0].Arguments)
					list.Add(BuildExpression(scope, exprNode, null, false));

				leftExpression = System.Linq.Expressions.Expression.NewArrayInit(variable.Type.GetElementType(), list);
			}
		}
		else if (leftExpression == null && node.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.SimpleLambdaExpression)
		{
		    leftExpression = BuildDelegateLambda(scope, variable.Type, node.Body, ConversionKind.Lambda, false);
		}
		
		ErrorMessages.RequireExpression(leftExpression, node);

		if (leftExpression.Type != variable.Type)
		{
		    // A char constant assigned to a string becomes its text. Expression.Convert has no
		    // char-to-string conversion and would throw.
		    if (variable.Type == typeof(string) && leftExpression is ConstantExpression && leftExpression.Type == typeof(char))
		        leftExpression = System.Linq.Expressions.Expression.Constant(((ConstantExpression)leftExpression).Value.ToString());
		    else
		        leftExpression = System.Linq.Expressions.Expression.Convert(leftExpression, variable.Type);
		}

		// A DynamicIndex call can only read, and a late-bound member read is written late-bound.
		x = AssignOrFallback(scope, node, variable, leftExpression);
	}

		return x;
	}

	/// <summary>
	/// Folds a binary operator on two constant bools. It returns null for any kind it does not
	/// handle, so the caller can build a normal expression instead.
	/// </summary>
	internal static System.Linq.Expressions.Expression FoldBooleanOperator(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, bool left, bool right)
	{
		switch (node.Kind)
		{
			case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalAndExpression:
				// Both operands are already evaluated, so short-circuiting does not matter here;
				// && and & give the same value.
				return System.Linq.Expressions.Expression.Constant(left && right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalOrExpression:
				return System.Linq.Expressions.Expression.Constant(left || right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression:
				return System.Linq.Expressions.Expression.Constant(left & right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression:
				return System.Linq.Expressions.Expression.Constant(left | right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression:
				return System.Linq.Expressions.Expression.Constant(left ^ right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left == right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left != right);
		}

		return null;
	}

	internal static System.Linq.Expressions.Expression BuildNullExpression(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, bool left, int right)
	{
		return null;
	}

	internal static System.Linq.Expressions.Expression FoldLogicalNot(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, bool left)
	{
		if (node.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.LogicalNotExpression)
			return System.Linq.Expressions.Expression.Constant(!left);

		return null;
	}

	/// <summary>
	/// In C#, char operands are promoted to int. Arithmetic and bitwise results are therefore int
	/// constants, and comparisons are bool. For example, 'a' + 'b' folds to an int, not a char.
	/// </summary>
	internal static System.Linq.Expressions.Expression FoldCharOperator(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, char left, char right)
	{
		switch (node.Kind)
		{
			case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
				return System.Linq.Expressions.Expression.Constant(left + right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression:
				return System.Linq.Expressions.Expression.Constant(left & right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression:
				return System.Linq.Expressions.Expression.Constant(left | right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression:
				return System.Linq.Expressions.Expression.Constant(left ^ right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left == right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left != right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
				return System.Linq.Expressions.Expression.Constant(left < right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
				return System.Linq.Expressions.Expression.Constant(left > right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
				return System.Linq.Expressions.Expression.Constant(left <= right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
				return System.Linq.Expressions.Expression.Constant(left >= right);
		}

		return null;
	}

	/// <summary>
	/// The shift result is an int because the char is promoted first. Only the low five bits of
	/// right are used as the shift count.
	/// </summary>
	internal static System.Linq.Expressions.Expression FoldShiftOperator(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, char left, int right)
	{
		switch (node.Kind)
		{
			case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression:
				return System.Linq.Expressions.Expression.Constant(left << right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression:
				return System.Linq.Expressions.Expression.Constant(left >> right);
		}

		return null;
	}

	/// <summary>
	/// Both unary operators promote the char to int, so the folded constant has type int, not char.
	/// </summary>
	internal static System.Linq.Expressions.Expression FoldCharUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, char left)
	{
		switch (node.Kind)
		{
			case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression:
				return System.Linq.Expressions.Expression.Constant((int)left);
			case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression:
				return System.Linq.Expressions.Expression.Constant(-left);
		}

		return null;
	}

	/// <summary>
	/// Folds int? operands with lifted operators. Arithmetic, shift and bitwise results are null
	/// when either side is null. Relational operators give false when either side is null. Equality
	/// treats two nulls as equal.
	/// </summary>
	internal static System.Linq.Expressions.Expression FoldNullableIntOperator(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, int? left, int? right)
	{
		switch (node.Kind)
		{
			case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
				{
					// When IsFoldingChecked is false, arithmetic wraps, so int.MaxValue + 1 folds
					// to int.MinValue. Otherwise the checked form throws OverflowException while
					// the expression is being compiled.
					if (!scope.IsFoldingChecked)
						return System.Linq.Expressions.Expression.Constant(left + right);

					return System.Linq.Expressions.Expression.Constant(checked(left + right));
				}
			case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression:
				{
					if (!scope.IsFoldingChecked)
						return System.Linq.Expressions.Expression.Constant(left - right);

					return System.Linq.Expressions.Expression.Constant(checked(left - right));
				}
			case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression:
				{
					if (!scope.IsFoldingChecked)
						return System.Linq.Expressions.Expression.Constant(left * right);

					return System.Linq.Expressions.Expression.Constant(checked(left * right));
				}
			case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression:
				// In unchecked mode int.MinValue / -1 folds to int.MinValue instead of throwing.
				// Division by zero still throws DivideByZeroException here.
				return System.Linq.Expressions.Expression.Constant(!scope.IsFoldingChecked && left == int.MinValue && right == -1 ? int.MinValue : left / right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression:
				// Any value modulo -1 is 0. Returning 0 directly avoids the OverflowException that
				// int.MinValue % -1 raises at run time. A null left still gives null.
				return System.Linq.Expressions.Expression.Constant(left != null && right == -1 ? 0 : left % right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression:
				return System.Linq.Expressions.Expression.Constant(left << right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression:
				return System.Linq.Expressions.Expression.Constant(left >> right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression:
				return System.Linq.Expressions.Expression.Constant(left & right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression:
				return System.Linq.Expressions.Expression.Constant(left | right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression:
				return System.Linq.Expressions.Expression.Constant(left ^ right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left == right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
				return System.Linq.Expressions.Expression.Constant(left != right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
				return System.Linq.Expressions.Expression.Constant(left < right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
				return System.Linq.Expressions.Expression.Constant(left > right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
				return System.Linq.Expressions.Expression.Constant(left <= right);
			case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
				return System.Linq.Expressions.Expression.Constant(left >= right);
			// The power is computed in double, so the constant is a double. If either side is
			// null, the constant is an untyped null of type object.
			case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression:

				if (left != null && right != null)
					return System.Linq.Expressions.Expression.Constant(System.Math.Pow((double)left, (double)right));

				return System.Linq.Expressions.Expression.Constant(null);
		}

		return null;
	}
}
