using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>Represents an applicable member parameter.</summary>
    [ComVisible(false)]
    public class ApplicableMemberParameter
    {
        /// <summary>
        /// The type
        /// </summary>
        public Type ValueType;

        /// <summary>
        /// The original parameter
        /// </summary>
        public ParameterInfo MethodParameter;

        /// <summary>
        /// The value expression
        /// </summary>
        public Expression FormNormalValueExpression;

        /// <summary>
        /// The parameter expression
        /// </summary>
        public ParameterExpressionInfo FormNormalParameterExpression;

        /// <summary>
        /// The value expressions
        /// </summary>
        public Expression[] FormExpandableValueExpressions;

        /// <summary>
        /// The parameter expressions
        /// </summary>
        public ParameterExpressionInfo[] FormExpandableParameterExpressions;

        /// <summary>
        /// The power
        /// </summary>
        public int Power;

        /// <summary>
        /// The is nullable parameter
        /// </summary>
        public bool IsNullableParameter;

        /// <summary>
        /// True when the method parameter is generic, so that the most specific candidate is
        /// resolved again.
        /// </summary>
        public bool Generic;
    }
}
