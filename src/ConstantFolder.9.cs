using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

// ReSharper disable RedundantNameQualifier

#if !FEATURE_CSHARP_COMPILER
#region ConstantFolder
internal static partial class ConstantFolder
{
    #region BinaryNullableDouble
    internal static Expression BinaryNullableDouble(ExpressionScope scope, SyntaxNode unaryExpression, double? left, double? right)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.AddExpression

            case SyntaxKind.AddExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double?)(left + right));
                else
                    expression = Expression.Constant((double?)(left + right));

                break;

            #endregion

            #region SyntaxKind.SubtractExpression

            case SyntaxKind.SubtractExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double?)(left - right));
                else
                    expression = Expression.Constant((double?)(left - right));

                break;

            #endregion

            #region SyntaxKind.MultiplyExpression

            case SyntaxKind.MultiplyExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double?)(left * right));
                else
                    expression = Expression.Constant((double?)(left * right));

                break;

            #endregion

            #region SyntaxKind.DivideExpression

            case SyntaxKind.DivideExpression:

                expression = Expression.Constant((double?)(left / right));

                break;

            #endregion

            #region SyntaxKind.ModuloExpression

            case SyntaxKind.ModuloExpression:

                expression = Expression.Constant((double?)(left % right));

                break;

            #endregion

            #region SyntaxKind.EqualsExpression

            case SyntaxKind.EqualsExpression:

                expression = Expression.Constant((left == right));

                break;

            #endregion

            #region SyntaxKind.NotEqualsExpression

            case SyntaxKind.NotEqualsExpression:

                expression = Expression.Constant(!(left == right));

                break;

            #endregion

            #region SyntaxKind.LessThanExpression

            case SyntaxKind.LessThanExpression:

                expression = Expression.Constant((left < right));

                break;

            #endregion

            #region SyntaxKind.GreaterThanExpression

            case SyntaxKind.GreaterThanExpression:

                expression = Expression.Constant((left > right));
                break;

            #endregion

            #region SyntaxKind.LessThanOrEqualExpression

            case SyntaxKind.LessThanOrEqualExpression:

                expression = Expression.Constant((left <= right));
                break;

            #endregion

            #region SyntaxKind.GreaterThanOrEqualExpression

            case SyntaxKind.GreaterThanOrEqualExpression:

                expression = Expression.Constant((left >= right));
                break;

            #endregion

            #region SyntaxKind.ExponentExpression

            case SyntaxKind.ExponentExpression:

                if (left == null || right == null)
                    expression = Expression.Constant(null);
                else
                    expression = Expression.Constant(Math.Pow(left.Value, right.Value));

                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion

    #region BinaryDouble
    internal static Expression BinaryDouble(ExpressionScope scope, SyntaxNode unaryExpression, double left, double right)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.AddExpression

            case SyntaxKind.AddExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double)(left + right));
                else
                    expression = Expression.Constant((double)(left + right));

                break;

            #endregion

            #region SyntaxKind.SubtractExpression

            case SyntaxKind.SubtractExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double)(left - right));
                else
                    expression = Expression.Constant((double)(left - right));

                break;

            #endregion

            #region SyntaxKind.MultiplyExpression

            case SyntaxKind.MultiplyExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((double)(left * right));
                else
                    expression = Expression.Constant((double)(left * right));

                break;

            #endregion

            #region SyntaxKind.DivideExpression

            case SyntaxKind.DivideExpression:

                expression = Expression.Constant((double)(left / right));

                break;

            #endregion

            #region SyntaxKind.ModuloExpression

            case SyntaxKind.ModuloExpression:

                expression = Expression.Constant((double)(left % right));

                break;

            #endregion

            #region SyntaxKind.EqualsExpression

            case SyntaxKind.EqualsExpression:

                expression = Expression.Constant((left == right));

                break;

            #endregion

            #region SyntaxKind.NotEqualsExpression

            case SyntaxKind.NotEqualsExpression:

                expression = Expression.Constant(!(left == right));

                break;

            #endregion

            #region SyntaxKind.LessThanExpression

            case SyntaxKind.LessThanExpression:

                expression = Expression.Constant((left < right));

                break;

            #endregion

            #region SyntaxKind.GreaterThanExpression

            case SyntaxKind.GreaterThanExpression:

                expression = Expression.Constant((left > right));

                break;

            #endregion

            #region SyntaxKind.LessThanOrEqualExpression

            case SyntaxKind.LessThanOrEqualExpression:

                expression = Expression.Constant((left <= right));
                break;

            #endregion

            #region SyntaxKind.GreaterThanOrEqualExpression

            case SyntaxKind.GreaterThanOrEqualExpression:

                expression = Expression.Constant((left >= right));
                break;

            #endregion

            #region SyntaxKind.ExponentExpression

            case SyntaxKind.ExponentExpression:

                expression = Expression.Constant(Math.Pow(left, right));
                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion

    #region NullBoolIntOperationA
    internal static Expression NullBoolIntOperationA(ExpressionScope scope, SyntaxNode unaryExpression, bool left, int right)
    {
        return null;
    }
    #endregion

    #region UnaryDouble
    internal static Expression UnaryDouble(ExpressionScope scope, SyntaxNode unaryExpression, double left)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.UnaryMinusExpression

            case SyntaxKind.UnaryMinusExpression:

                expression = Expression.Constant((double)(-left));

                break;

            #endregion

            #region SyntaxKind.UnaryPlusExpression

            case SyntaxKind.UnaryPlusExpression:

                expression = Expression.Constant((double)left);

                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion

    #region BinaryNullableDecimal
    internal static Expression BinaryNullableDecimal(ExpressionScope scope, SyntaxNode unaryExpression, decimal? left, decimal? right)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.AddExpression

            case SyntaxKind.AddExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal?)(left + right));
                else
                    expression = Expression.Constant((decimal?)(left + right));

                break;

            #endregion

            #region SyntaxKind.SubtractExpression

            case SyntaxKind.SubtractExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal?)(left - right));
                else
                    expression = Expression.Constant((decimal?)(left - right));

                break;

            #endregion

            #region SyntaxKind.MultiplyExpression

            case SyntaxKind.MultiplyExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal?)(left * right));
                else
                    expression = Expression.Constant((decimal?)(left * right));

                break;

            #endregion

            #region SyntaxKind.DivideExpression

            case SyntaxKind.DivideExpression:

                expression = Expression.Constant((decimal?)(left / right));

                break;

            #endregion

            #region SyntaxKind.ModuloExpression

            case SyntaxKind.ModuloExpression:

                expression = Expression.Constant((decimal?)(left % right));

                break;

            #endregion

            #region SyntaxKind.EqualsExpression

            case SyntaxKind.EqualsExpression:

                expression = Expression.Constant((left == right));

                break;

            #endregion

            #region SyntaxKind.NotEqualsExpression

            case SyntaxKind.NotEqualsExpression:

                expression = Expression.Constant(!(left == right));

                break;

            #endregion

            #region SyntaxKind.LessThanExpression

            case SyntaxKind.LessThanExpression:

                expression = Expression.Constant((left < right));

                break;

            #endregion

            #region SyntaxKind.GreaterThanExpression

            case SyntaxKind.GreaterThanExpression:

                expression = Expression.Constant((left > right));

                break;

            #endregion

            #region SyntaxKind.LessThanOrEqualExpression

            case SyntaxKind.LessThanOrEqualExpression:

                expression = Expression.Constant((left <= right));
                break;

            #endregion

            #region SyntaxKind.GreaterThanOrEqualExpression

            case SyntaxKind.GreaterThanOrEqualExpression:

                expression = Expression.Constant((left >= right));
                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion

    #region BinaryDecimal
    internal static Expression BinaryDecimal(ExpressionScope scope, SyntaxNode unaryExpression, decimal left, decimal right)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.AddExpression

            case SyntaxKind.AddExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal)(left + right));
                else
                    expression = Expression.Constant((decimal)(left + right));

                break;

            #endregion

            #region SyntaxKind.SubtractExpression

            case SyntaxKind.SubtractExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal)(left - right));
                else
                    expression = Expression.Constant((decimal)(left - right));

                break;

            #endregion

            #region SyntaxKind.MultiplyExpression

            case SyntaxKind.MultiplyExpression:

                if (scope.IsFoldingChecked)
                    expression = Expression.Constant((decimal)(left * right));
                else
                    expression = Expression.Constant((decimal)(left * right));

                break;

            #endregion

            #region SyntaxKind.DivideExpression

            case SyntaxKind.DivideExpression:

                expression = Expression.Constant((decimal)(left / right));

                break;

            #endregion

            #region SyntaxKind.ModuloExpression

            case SyntaxKind.ModuloExpression:

                expression = Expression.Constant((decimal)(left % right));

                break;

            #endregion

            #region SyntaxKind.EqualsExpression

            case SyntaxKind.EqualsExpression:

                expression = Expression.Constant((left == right));

                break;

            #endregion

            #region SyntaxKind.NotEqualsExpression

            case SyntaxKind.NotEqualsExpression:

                expression = Expression.Constant(!(left == right));

                break;

            #endregion

            #region SyntaxKind.LessThanExpression

            case SyntaxKind.LessThanExpression:

                expression = Expression.Constant((left < right));

                break;

            #endregion

            #region SyntaxKind.GreaterThanExpression

            case SyntaxKind.GreaterThanExpression:

                expression = Expression.Constant((left > right));

                break;

            #endregion

            #region SyntaxKind.LessThanOrEqualExpression

            case SyntaxKind.LessThanOrEqualExpression:

                expression = Expression.Constant((left <= right));
                break;

            #endregion

            #region SyntaxKind.GreaterThanOrEqualExpression

            case SyntaxKind.GreaterThanOrEqualExpression:

                expression = Expression.Constant((left >= right));
                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion

    #region NullBoolIntOperationB
    internal static Expression NullBoolIntOperationB(ExpressionScope scope, SyntaxNode unaryExpression, bool left, int right)
    {
        return null;
    }
    #endregion

    #region UnaryDecimal
    internal static Expression UnaryDecimal(ExpressionScope scope, SyntaxNode unaryExpression, decimal left)
    {
        Expression expression;

        switch (unaryExpression.Kind)
        {
            #region SyntaxKind.UnaryMinusExpression

            case SyntaxKind.UnaryMinusExpression:

                expression = Expression.Constant((decimal)(-left));

                break;

            #endregion

            #region SyntaxKind.UnaryPlusExpression

            case SyntaxKind.UnaryPlusExpression:

                expression = Expression.Constant((decimal)left);

                break;

            #endregion

            default:
                expression = null;
                break;
        }

        return expression;
    }
    #endregion
}
#endregion
#endif
