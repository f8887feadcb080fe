/*
 * Carries one overload candidate through resolution: its reflection member, its kind, the state
 * left by comparing it with other candidates, and a parameter list pairing each method parameter
 * with the argument expressions matched to it. Once Parameters is filled, GetApplicableParameters
 * turns it into the final argument expressions for a call, one per parameter and in parameter
 * order. A params array is built from its expanded values, a null constant is given a type, and an
 * omitted optional parameter gets its default. CreateOutAssignmentVariable needs Parameters and
 * Scope to be set, and it swaps each out argument's value for a new scope variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using Z.Expressions.CodeAnalysis;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>Represents an applicable member.</summary>
    [ComVisible(false)]
    public class ApplicableMember
    {
        /// <summary>Is applicable member extension method.</summary>
        /// <value><c>true</c> if this instance is extension method; otherwise, <c>false</c>.</value>
        internal bool IsExtensionMember
        {
            // Derived from Kind, which IsApplicableDynamic sets, so it is only meaningful after
            // that step.
            get { return Kind == ApplicableMemberKind.Extension || Kind == ApplicableMemberKind.ExtensionGeneric; }
        }

        #region Members

        /// <summary>
        /// Set when comparison could not rank this candidate above another; RefreshGeneric clears
        /// it.
        /// </summary>
        internal bool IsTied;
        /// <summary>
        /// Defaults to true; DynamicBetterMember discards candidates that become invalid.
        /// </summary>
        internal bool IsValid = true;
        internal ApplicableMemberKind Kind;
        internal MemberInfo Member;
        internal MethodBase Method;
        internal PropertyInfo Property;
        internal List<ApplicableMemberParameter> ExpandableParameters = new List<ApplicableMemberParameter>();
        /// <summary>
        /// No initializer, so it stays null until resolution fills it; both methods below iterate
        /// it.
        /// </summary>
        internal List<ApplicableMemberParameter> Parameters;
        internal List<ApplicableMemberParameter> NormalParameters = new List<ApplicableMemberParameter>();
        internal ExpressionScope Scope;
        internal bool IsOptionalApplicable;
        internal bool IsAmbiguous;
        internal bool IsExpandable;
        internal Expression GlobalVariableTarget;
        internal Expression ReceiverExpression;
        internal Expression ReplacementTarget;

        #endregion

        /// <summary>
        /// Clears what an earlier comparison decided, so that the candidate is compared afresh.
        /// </summary>
        internal void RefreshGeneric()
        {
            // Only the comparison flags are reset; IsValid, Kind and the bound parameters are
            // kept.
            IsTied = false;
            IsAmbiguous = false;
        }

        /// <summary>(Experimental) Creates an out assignment variable for each out parameter.</summary>
        public void CreateOutAssignmentVariable()
        {
            // Any parameter with a value expression must also have FormNormalParameterExpression
            // set, because its IsOutAssignment flag is read here.
            var parameters = from x in this.Parameters where x.FormNormalValueExpression != null && x.FormNormalParameterExpression.IsOutAssignment select x;

            foreach (var p in parameters)
            {
                // An out parameter's type is a by-ref type (T&), so GetElementType gives T for the
                // variable, which is named after the argument.
                p.FormNormalValueExpression = this.Scope.CreateVariable(p.MethodParameter.ParameterType.GetElementType(),
                    p.FormNormalParameterExpression.ParameterName);
            }
        }

        /// <summary>(Experimental) Gets the applicable parameters.</summary>
        /// <param name="node">The node.</param>
        /// <returns>List&lt;Expression&gt;.</returns>
        public List<Expression> GetApplicableParameters(SyntaxNode node)
        {
            List<Expression> applicableParameterExpressionList = new List<Expression>();

            // Each parameter adds exactly one expression or throws, so the result lines up with
            // the method's parameters.
            foreach (ApplicableMemberParameter applicableMemberParameter in this.Parameters)
            {
                if (applicableMemberParameter.FormExpandableValueExpressions != null)
                {
                    List<Expression> applicableMemberParameterExpressions = new List<Expression>();

                    int j = 0;

                    // A params parameter is an array, so its element type is the type of each
                    // expanded value.
                    Type type = applicableMemberParameter.MethodParameter.ParameterType.GetElementType();

                    Expression[] values = applicableMemberParameter.FormExpandableValueExpressions;

                    while (j < values.Length)
                    {
                        Expression value = values[j];

                        ConstantExpression constantValue = value as ConstantExpression;
                        // An untyped null is converted to the element type; a null passed to
                        // params string[] becomes Convert(null, string).
                        if (constantValue != null
                            && constantValue.Value == null)
                        {
                            applicableMemberParameterExpressions.Add(Expression.Convert(value, type));
                        }
                        else
                        {
                            // Convert if different and not 'null'
                            applicableMemberParameterExpressions.Add((applicableMemberParameter.MethodParameter.ParameterType != type)
                                ? Expression.Convert(value, type)
                                : value);
                        }

                        j++;
                    }

                    // The expanded values become a single array argument; three values give a new
                    // T[] holding those three.
                    applicableParameterExpressionList.Add(Expression.NewArrayInit(type, applicableMemberParameterExpressions));
                }
                else if (applicableMemberParameter.FormNormalValueExpression != null)
                {
                    Type parameterType = applicableMemberParameter.MethodParameter.ParameterType;

                    ConstantExpression constantValue = applicableMemberParameter.FormNormalValueExpression as ConstantExpression;
                    // A null constant is converted to the parameter type, so a null for a string
                    // parameter becomes Convert(null, string).
                    if (constantValue != null
                        && constantValue.Value == null)
                    {
                        applicableParameterExpressionList.Add(Expression.Convert(applicableMemberParameter.FormNormalValueExpression, parameterType));
                    }
                    else
                    {
                        applicableParameterExpressionList.Add(applicableMemberParameter.FormNormalValueExpression);
                    }
                }
                else
                {
                    // A params parameter with no arguments receives an empty array of its element
                    // type.
                    if (applicableMemberParameter.MethodParameter.IsDefined(typeof(ParamArrayAttribute), false))
                    {
                        // Empty array
                        Type type = applicableMemberParameter.MethodParameter.ParameterType.GetElementType();
                        applicableParameterExpressionList.Add(Expression.NewArrayInit(type, new List<Expression>()));
                    }
                    else if (applicableMemberParameter.MethodParameter.IsOptional)
                    {
                        // A default of null, as with "= null" or default(T), is emitted as
                        // Expression.Default, so a value-type parameter gets its zero value rather
                        // than an untyped null. So is an [Optional] parameter with no default
                        // (Missing) other than object, as in C#.
                        if (applicableMemberParameter.MethodParameter.DefaultValue == null
                            || applicableMemberParameter.MethodParameter.DefaultValue is Missing && applicableMemberParameter.MethodParameter.ParameterType != typeof(object))
                        {
                            // Optional parameter not passed
                            applicableParameterExpressionList.Add(Expression.Default(applicableMemberParameter.MethodParameter.ParameterType));
                        }
                        else
                        {
                            // The runtime type of DefaultValue may differ from the parameter type,
                            // for example a nullable default stored as its underlying value, so
                            // the constant is converted to the parameter type.
                            applicableParameterExpressionList.Add(Expression.Convert(Expression.Constant(applicableMemberParameter.MethodParameter.DefaultValue), applicableMemberParameter.MethodParameter.ParameterType));
                        }
                    }
                    else
                    {
                        // A parameter that has no value and is neither params nor optional cannot
                        // be filled, so resolution stops with an error tied to the syntax node.
                        throw ErrorMessages.CreateEvalException(@"Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node);
                    }
                }
            }

            return applicableParameterExpressionList;
        }
    }
}
